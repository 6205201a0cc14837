using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using DORMEVEL.WinForms.Helper;

namespace DORMEVEL.WinForms
{
    /// <summary>
    /// The desktop program's start: settings, the licence check against the management server,
    /// then the main window.
    /// </summary>
    public static class Program
    {
        private const string DataDir = @"C:\ProgramData\SecureMelraRo";
        private const string ActivationFile = @"C:\ProgramData\SecureMelraRo\activation.dat";

        public static AppConfig Config { get; private set; } = new AppConfig();
        public static int ClientId { get; private set; }
        public static bool IsSubscriptionExpired { get; private set; }
        public static string LastActivationError { get; private set; }

        /// <summary>Raised with the new state when a heartbeat answer changes IsSubscriptionExpired.</summary>
        public static event Action<bool> OnSubscriptionStatusChanged;

        [STAThread]
        static void Main(string[] args)
        {
            ApplicationConfiguration.Initialize();
            LoadConfig();

            if (args.Any(a => a.TrimStart('-', '/').Equals("uninstall", StringComparison.OrdinalIgnoreCase)))
            {
                ClientId = ReadActivation().clientId;
                Application.Run(new FrmUninstallAuth());
                Environment.Exit(FrmUninstallAuth.IsAuthorized ? 0 : 1);
            }

            string key = ReadActivation().key;
            bool active = false;
            try { active = !string.IsNullOrEmpty(key) && Task.Run(() => RegisterOrUpdateClientAPI(key)).GetAwaiter().GetResult(); }
            catch { }
            if (!active)
            {
                using (var activation = new FrmActivation())
                {
                    if (activation.ShowDialog() != DialogResult.OK)
                        return;
                }
            }

            QuarantineDatabase.Initialize();
            HeartbeatService.Start();

            bool startMinimized = args.Any(a => a.TrimStart('-', '/').Equals("minimized", StringComparison.OrdinalIgnoreCase));
            Application.Run(new MainForm(startMinimized));
        }

        /// <summary>
        /// Reads appsettings.json beside the program (the service runs from its own working folder); AppConfig's defaults stand for a missing file.
        /// </summary>
        public static void LoadConfig()
        {
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "appsettings.json");
                Config = File.Exists(path)
                    ? JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(path)) ?? new AppConfig()
                    : new AppConfig();
            }
            catch
            {
                Config = new AppConfig();
            }
        }

        /// <summary>
        /// The management server's base URL, ending in "/", from the api.url setting that
        /// FrmUninstallAuth reads too.
        /// </summary>
        public static string GetApiHost()
        {
            string apiUrl = "https://api.service.example/";
            try
            {
                string configPath = @"C:\ProgramData\SecureMelraRo\api.url";
                if (File.Exists(configPath) && File.ReadAllText(configPath).Trim() is string url && url.Length > 0)
                    apiUrl = url;
            }
            catch { }
            return apiUrl.EndsWith("/") ? apiUrl : apiUrl + "/";
        }

        /// <summary>
        /// Registers this device with the licence key. On success the client id and key are kept
        /// for the next start; otherwise LastActivationError holds the server's message.
        /// </summary>
        public static async Task<bool> RegisterOrUpdateClientAPI(string key)
        {
            LastActivationError = null;
            dynamic answer = await PostAsync("api/client/register", new
            {
                licenseKey = key,
                deviceId = HardwareInfoHelper.GenerateAgentId(),
                machineName = Environment.MachineName,
                version = Application.ProductVersion
            });

            if (answer?.success != true)
            {
                LastActivationError = (string)answer?.message;
                return false;
            }

            ClientId = (int)answer.clientId;
            IsSubscriptionExpired = answer.subscriptionExpired == true;
            Directory.CreateDirectory(DataDir);
            File.WriteAllLines(ActivationFile, new[] { ClientId.ToString(), key });
            return true;
        }

        /// <summary>
        /// Tells the server this client is alive; the answer carries the subscription state.
        /// </summary>
        public static async Task SendHeartbeat()
        {
            dynamic answer = await PostAsync("api/client/heartbeat", new
            {
                clientId = ClientId,
                deviceId = HardwareInfoHelper.GenerateAgentId(),
                version = Application.ProductVersion
            });
            if (answer?.subscriptionExpired == null)
                return;

            bool expired = answer.subscriptionExpired == true;
            if (expired != IsSubscriptionExpired)
            {
                IsSubscriptionExpired = expired;
                OnSubscriptionStatusChanged?.Invoke(expired);
            }
        }

        private static async Task<dynamic> PostAsync(string endpoint, object payload)
        {
            using (var http = new HttpClient())
            {
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var response = await http.PostAsync(GetApiHost() + endpoint, content);
                return JsonConvert.DeserializeObject(await response.Content.ReadAsStringAsync());
            }
        }

        private static (int clientId, string key) ReadActivation()
        {
            try
            {
                var lines = File.ReadAllLines(ActivationFile);
                return (int.Parse(lines[0]), lines[1]);
            }
            catch
            {
                return (0, null);
            }
        }
    }
}
