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
    /// Files are scanned in place by their full path.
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
        /// "path: Name FOUND" gives (true, "Name"), "path: OK" gives (false, null); any other
        /// reply, such as "path: ... ERROR", throws, so an error is never taken for a clean file.
        /// </summary>
        public async Task<(bool infected, string signature)> ScanAndParseAsync(string path)
        {
            string reply = await SendAsync("SCAN " + Path.GetFullPath(path), CancellationToken.None);
            string verdict = reply.Substring(reply.LastIndexOf(": ") + 2);
            if (verdict.EndsWith(" FOUND"))
                return (true, verdict.Substring(0, verdict.Length - 6));
            if (verdict == "OK")
                return (false, null);
            throw new InvalidOperationException("clamd: " + reply);
        }

        public async Task<(string version, string stats)> GetVersionInfoAsync()
        {
            string version = await SendAsync("VERSION", CancellationToken.None);
            string stats = await SendAsync("STATS", CancellationToken.None);
            return (version, stats);
        }

        public Task<string> ReloadAsync(CancellationToken ct) => SendAsync("RELOAD", ct);

        private async Task<string> SendAsync(string command, CancellationToken ct)
        {
            using (var tcp = new TcpClient())
            {
                await tcp.ConnectAsync(_host, _port);
                using (var s = tcp.GetStream())
                using (ct.Register(() => tcp.Close()))
                {
                    byte[] cmd = Encoding.UTF8.GetBytes("z" + command + "\0");
                    await s.WriteAsync(cmd, 0, cmd.Length, ct);

                    var reply = new MemoryStream();
                    await s.CopyToAsync(reply, 4096, ct);
                    return Encoding.UTF8.GetString(reply.ToArray()).Replace("\0", "").Trim();
                }
            }
        }
    }
}
