/*
 * Stops running clamd daemons in two stages: a polite request over TCP, then forced termination of
 * whatever is still running. The host and port come from the clamd config file when one is given,
 * with built-in defaults otherwise; a SHUTDOWN command goes to that endpoint. After a grace delay,
 * processes named clamd are killed, optionally only those whose executable path matches a given
 * path. Failures while reading the config or sending the command are swallowed, so the kill stage
 * still runs. Paths are compared after being normalized to trimmed, lower-cased full paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace DORMEVEL.WinForms
{
    public static class ClamdShutdown
    {
        /// <summary>
        /// The order matters: ask first, wait graceMs (4000 ms by default) for the daemon to exit,
        /// then kill what remains. A null clamdPath makes every clamd process a target.
        /// </summary>
        public static async Task CloseEarlierInstancesAsync(string clamdPath = null, string clamdConfPath = null, int graceMs = 4000)
        {
            var (host, port) = ReadHostPort(clamdConfPath);
            await TryShutdownTcpAsync(host, port);
            await Task.Delay(graceMs);
            KillClamdProcesses(clamdPath);
        }

        private static (string host, int port) ReadHostPort(string confPath)
        {
            string host = "127.0.0.1";
            // These defaults stand when the path is empty, the file is missing or unreadable, or
            // it lacks the keys.
            int port = 3311;
            try
            {
                if (!string.IsNullOrWhiteSpace(confPath) && File.Exists(confPath))
                {
                    foreach (var rawLine in File.ReadAllLines(confPath))
                    {
                        var line = rawLine.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;

                        // The line is split into at most two pieces at the first run of spaces or
                        // tabs, so the value keeps any inner spaces. For example, "TCPSocket 3310"
                        // gives key "TCPSocket" and value "3310".
                        var parts = line.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length < 2) continue;

                        var key = parts[0].Trim();
                        var value = parts[1].Trim();
                        // A later line overrides an earlier one. A TCPSocket value that isn't an
                        // integer leaves the port unchanged.
                        if (key.Equals("TCPSocket", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var parsedPort))
                        {
                            port = parsedPort;
                        }
                        else if (key.Equals("TCPAddr", StringComparison.OrdinalIgnoreCase))
                        {
                            host = value;
                        }
                    }
                }
            }
            catch
            {
            }
            return (host, port);
        }

        private static async Task TryShutdownTcpAsync(string host, int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // Only the command is sent and no reply is read. A failed connect or write,
                    // for example when nothing is listening, is swallowed.
                    client.ReceiveTimeout = 3000;
                    client.SendTimeout = 3000;
                    await client.ConnectAsync(host, port);
                    using (var stream = client.GetStream())
                    {
                        // The command is newline-terminated ASCII text.
                        byte[] command = Encoding.ASCII.GetBytes("SHUTDOWN\n");
                        await stream.WriteAsync(command, 0, command.Length);
                        await stream.FlushAsync();
                    }
                }
            }
            catch
            {
            }
        }

        private static void KillClamdProcesses(string onlyThisPath)
        {
            onlyThisPath = Normalize(onlyThisPath);
            // The lookup is by process name without the ".exe" extension.
            var processes = Process.GetProcessesByName("clamd");

            Dictionary<int, string> wmiPaths = null;
            try
            {
                // WMI supplies a second source of executable paths, used when reading MainModule
                // throws. If the query fails, wmiPaths stays null and such processes end up with
                // an empty path.
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE Name='clamd.exe'"))
                {
                    wmiPaths = searcher.Get()
                        .Cast<ManagementObject>()
                        .ToDictionary(
                            m => Convert.ToInt32(m["ProcessId"]),
                            m => m["ExecutablePath"] as string ?? "");
                }
            }
            catch
            {
            }

            foreach (var proc in processes)
            {
                try
                {
                    string exePath = "";
                    try
                    {
                        // MainModule can throw for processes this one cannot inspect; the catch
                        // then falls back to the WMI path.
                        exePath = proc.MainModule?.FileName ?? "";
                    }
                    catch
                    {
                        if (wmiPaths != null && wmiPaths.TryGetValue(proc.Id, out var wmiPath))
                        {
                            exePath = wmiPath ?? "";
                        }
                    }

                    exePath = Normalize(exePath);
                    // With a filter set, a process whose path could not be found normalizes to
                    // null, fails the comparison and is skipped.
                    if (onlyThisPath != null && !PathsEqual(exePath, onlyThisPath))
                        continue;

                    // If Kill or WaitForExit throws, the catch runs taskkill /F /IM clamd.exe,
                    // which force-ends every clamd.exe regardless of the path filter.
                    proc.Kill();
                    proc.WaitForExit(2000);
                }
                catch
                {
                    try
                    {
                        var psi = new ProcessStartInfo
                        {
                            FileName = "taskkill.exe",
                            Arguments = "/F /IM clamd.exe",
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        using (var killer = Process.Start(psi))
                        {
                            killer?.WaitForExit(2000);
                        }
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // The finally block also runs on the continue above, so every Process object
                    // is disposed, whether it was killed, skipped or failed.
                    try { proc.Dispose(); } catch { }
                }
            }
        }

        private static string Normalize(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return null;
            try
            {
                // For example, "C:\ClamAV\" becomes "c:\clamav". The trailing separator is dropped
                // so a path with and without it compares equal.
                return Path.GetFullPath(p).Trim().TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();
            }
            catch
            {
                // When GetFullPath throws, for example on invalid characters, the path is only
                // trimmed and lower-cased.
                return p.Trim().ToLowerInvariant();
            }
        }

        private static bool PathsEqual(string a, string b)
        {
            // Both sides are lower-cased first, so this ordinal comparison is in effect
            // case-insensitive.
            return string.Equals(Normalize(a), Normalize(b), StringComparison.Ordinal);
        }
    }
}
