using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DORMEVEL.WinForms.Helper
{
    /// <summary>
    /// Polls the server for a pending uninstall and leaves a trigger file in the commands folder.
    /// </summary>
    public static class UninstallCommandWatcher
    {
        private static bool _running;

        public static async Task CheckCommand()
        {
            if (_running) return;

            try
            {
                using (var http = new HttpClient(new HttpClientHandler()))
                {
                    string url = $"{Program.GetApiHost()}api/client/uninstall/next?clientId={Program.ClientId}";
                    dynamic cmd = JsonConvert.DeserializeObject(await http.GetStringAsync(url));

                    if (cmd?.found == true)
                    {
                        _running = true;

                        string dir = @"C:\ProgramData\DORMEVEL\commands";
                        Directory.CreateDirectory(dir);
                        File.WriteAllText(Path.Combine(dir, $"uninstall_{DateTime.Now.Ticks}.txt"), "uninstall");

                        await Task.Delay(5000);
                        _running = false;
                    }
                }
            }
            catch { }
        }
    }
}
