using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DORMEVEL.WinForms.Core
{
    /// <summary>
    /// Talks to clamd over TCP with its null-terminated ("z") commands, one connection per command.
    /// Files are sent with INSTREAM, so clamd needs no access to the path itself.
    /// </summary>
    public class ClamAvClient
    {
        private readonly string _host;
        private readonly int _port;

        public ClamAvClient(string host, int port)
        {
            _host = host;
            _port = port;
        }

        /// <summary>
        /// "stream: Name FOUND" gives (true, "Name"), "stream: OK" gives (false, null); any other
        /// reply, such as "... ERROR", throws, so an error is never taken for a clean file.
        /// </summary>
        public async Task<(bool infected, string signature)> ScanAndParseAsync(string path)
        {
            string reply;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                reply = await SendAsync("INSTREAM", fs, CancellationToken.None);

            string body = reply.StartsWith("stream:") ? reply.Substring(7).Trim() : reply;
            if (body.EndsWith(" FOUND"))
                return (true, body.Substring(0, body.Length - 6).Trim());
            if (body == "OK")
                return (false, null);
            throw new InvalidOperationException("clamd: " + reply);
        }

        public async Task<(string version, string stats)> GetVersionInfoAsync()
        {
            string version = await SendAsync("VERSION", null, CancellationToken.None);
            string stats = await SendAsync("STATS", null, CancellationToken.None);
            return (version, stats);
        }

        public Task<string> ReloadAsync(CancellationToken ct) => SendAsync("RELOAD", null, ct);

        private async Task<string> SendAsync(string command, Stream data, CancellationToken ct)
        {
            using (var tcp = new TcpClient())
            {
                await tcp.ConnectAsync(_host, _port);
                using (var s = tcp.GetStream())
                using (ct.Register(() => tcp.Close()))
                {
                    byte[] cmd = Encoding.ASCII.GetBytes("z" + command + "\0");
                    await s.WriteAsync(cmd, 0, cmd.Length, ct);

                    if (data != null)
                    {
                        // Each chunk goes with its length as a 4-byte big-endian integer; a zero
                        // length ends the stream.
                        var buf = new byte[64 * 1024];
                        int n;
                        while ((n = await data.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                        {
                            byte[] len = { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n };
                            await s.WriteAsync(len, 0, 4, ct);
                            await s.WriteAsync(buf, 0, n, ct);
                        }
                        await s.WriteAsync(new byte[4], 0, 4, ct);
                    }

                    var reply = new MemoryStream();
                    await s.CopyToAsync(reply, 4096, ct);
                    return Encoding.UTF8.GetString(reply.ToArray()).Replace("\0", "").Trim();
                }
            }
        }
    }
}
