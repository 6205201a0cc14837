/*
 * Polls the server for pending vulnerability-scan and patch-scan commands and turns each one it
 * finds into a trigger file in a shared commands folder. Both classes work the same way, differing
 * only in the endpoint and the file name and content. Each class has its own static flag, which is
 * set only after a command is found and stays set for a 5-second hold. Calls made during that hold
 * return at once. A null response, or a missing or false found field, writes nothing. Every
 * exception is swallowed after the flag is cleared.
 */
namespace DORMEVEL.WinForms.Helper
{
    using Newtonsoft.Json;
    using System;
    using System.IO;
    using System.Net.Http;
    using System.ServiceProcess;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    public static class VulnScanWatcher
    {
        /// <summary>
        /// True only during the 5-second hold after a trigger file is written.
        /// </summary>
        private static bool _running;

        public static async Task CheckCommand()
        {
            if (_running)
                return;

            try
            {
                var handler = new HttpClientHandler();
                using var http = new HttpClient(handler);

                // GetApiHost's result is joined to the path with no separator, so it has to end
                // with a slash.
                var url = $"{Program.GetApiHost()}api/client/vulnscan/next?clientId={Program.ClientId}";
                var json = await http.GetStringAsync(url);
                dynamic data = JsonConvert.DeserializeObject(json);

                if (data?.found == true)
                {
                    _running = true;

                    // Drop a command trigger file
                    string commandDir = @"C:\ProgramData\DORMEVEL\commands";
                    Directory.CreateDirectory(commandDir);
                    // Ticks counts 100-nanosecond steps, so each trigger gets its own name. The
                    // file content is the command word.
                    File.WriteAllText(Path.Combine(commandDir, $"vulnscan_{DateTime.Now.Ticks}.txt"), "vulnscan");

                    // Keeps the flag set so that polls arriving in the next 5 seconds do not drop
                    // a second trigger.
                    await Task.Delay(5000);
                    _running = false;
                }
            }
            catch { _running = false; /* ignore errors */ }
        }
    }

    public static class PatchScanWatcher
    {
        private static bool _running;

        public static async Task CheckCommand()
        {
            if (_running) return;

            try
            {
                var handler = new HttpClientHandler();
                using var http = new HttpClient(handler);

                var url = $"{Program.GetApiHost()}api/client/patchscan/next?clientId={Program.ClientId}";
                var json = await http.GetStringAsync(url);
                dynamic data = JsonConvert.DeserializeObject(json);

                if (data?.found == true)
                {
                    _running = true;

                    // Drop a command trigger file
                    string commandDir = @"C:\ProgramData\DORMEVEL\commands";
                    Directory.CreateDirectory(commandDir);
                    File.WriteAllText(Path.Combine(commandDir, $"patchscan_{DateTime.Now.Ticks}.txt"), "patchscan");

                    await Task.Delay(5000);
                    _running = false;
                }
            }
            catch { _running = false; } // silent
        }
    }
}
