using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DORMEVEL.WinForms.Core
{
    /// <summary>
    /// Runs freshclam with the program's own config and reports each output line.
    /// </summary>
    public static class FreshclamProcess
    {
        private const string FreshclamExe = @"C:\Program Files\ClamAV\freshclam.exe";
        private const string ConfigPath = @"C:\ProgramData\Eltavik\SEM\freshclam.conf";

        public static async Task<FreshclamResult> RunAsync(IProgress<string> progress, CancellationToken ct)
        {
            var log = new StringBuilder();
            var downloaded = new List<string>();
            // freshclam names each database it fetched, e.g. "daily.cvd updated (version: ...)".
            var updated = new Regex(@"(\S+\.c[vl]d) (updated|database available)", RegexOptions.IgnoreCase);

            var psi = new ProcessStartInfo
            {
                FileName = File.Exists(FreshclamExe) ? FreshclamExe : "freshclam",
                Arguments = $"--config-file=\"{ConfigPath}\" --stdout",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using (var p = new Process { StartInfo = psi, EnableRaisingEvents = true })
            {
                var exited = new TaskCompletionSource<bool>();
                DataReceivedEventHandler onLine = (s, e) =>
                {
                    if (e.Data == null) return;
                    lock (log) log.AppendLine(e.Data);
                    var m = updated.Match(e.Data);
                    if (m.Success) lock (downloaded) downloaded.Add(m.Groups[1].Value);
                    progress?.Report(e.Data);
                };
                p.OutputDataReceived += onLine;
                p.ErrorDataReceived += onLine;
                p.Exited += (s, e) => exited.TrySetResult(true);

                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                using (ct.Register(() => { try { p.Kill(); } catch { } }))
                    await exited.Task;
                p.WaitForExit();

                return new FreshclamResult(p.ExitCode, downloaded, log.ToString());
            }
        }
    }
}
