/*
 * Polls the server for a pending patch-install command. When one is found, it writes an
 * install_patches trigger file to the commands folder and keeps its flag set for 5 seconds so that
 * repeated polls skip. Unlike the scan watchers, it appends exceptions to a log file instead of
 * dropping them.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DORMEVEL.WinForms.Helper
{
    public static class PatchInstallWatcher
    {
        private static bool _patchInstallRunning;

        public static async Task CheckCommand()
        {
            if (_patchInstallRunning)
                return;

            try
            {
                var handler = new HttpClientHandler();
                using var http = new HttpClient(handler);

                string url = $"{Program.GetApiHost()}api/client/patchinstall/next?clientId={Program.ClientId}";

                var json = await http.GetStringAsync(url);
                dynamic data = JsonConvert.DeserializeObject(json);

                if (data?.found == true)
                {
                    _patchInstallRunning = true;
                    // If eventId is missing or cannot convert to int, the dynamic conversion
                    // throws before any file is written, and the catch clears the flag.
                    int eventId = data.eventId;

                    // Drop a command trigger file
                    string commandDir = @"C:\ProgramData\DORMEVEL\commands";
                    Directory.CreateDirectory(commandDir);
                    File.WriteAllText(Path.Combine(commandDir, $"patch_{DateTime.Now.Ticks}.txt"), "install_patches");

                    await Task.Delay(5000);
                    _patchInstallRunning = false;
                }
            }
            catch (Exception ex)
            {
                _patchInstallRunning = false;
                File.AppendAllText(@"C:\DORMEVEL\patch_install_cmd.log", ex.ToString());
            }
        }
    }
}
