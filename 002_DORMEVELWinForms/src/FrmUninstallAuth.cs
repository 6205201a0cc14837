using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DORMEVEL.WinForms
{
    public partial class FrmUninstallAuth : Form
    {
        public static bool IsAuthorized = false;

        public FrmUninstallAuth()
        {
            InitializeComponent();
        }

        private async void btnOK_Click(object sender, EventArgs e)
        {
            string password = txtPassword.Text;

            if (string.IsNullOrWhiteSpace(password))
            {
                MessageBox.Show("Enter password");
                return;
            }

            if (await VerifyPassword(password))
            {
                IsAuthorized = true;
                
                // Set authorization flag file
                string authFlagFile = @"C:\ProgramData\SecureMelraRo\auth.ok";
                System.IO.Directory.CreateDirectory(@"C:\ProgramData\SecureMelraRo");
                System.IO.File.WriteAllText(authFlagFile, "ok");
                
                // Log uninstall event
                await SendUninstallEvent();
                
                MessageBox.Show("Access Granted");
                this.Close();
            }
            else
            {
                MessageBox.Show("Invalid Password");
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            IsAuthorized = false;
            this.Close();
        }

        // Read API URL from file or use default
        private string GetApiUrl(string endpoint)
        {
            string apiUrl = "https://api.service.example/";
            
            // Try to read from configuration file
            try
            {
                string configPath = @"C:\ProgramData\SecureMelraRo\api.url";
                if (System.IO.File.Exists(configPath))
                {
                    string configUrl = System.IO.File.ReadAllText(configPath).Trim();
                    if (!string.IsNullOrEmpty(configUrl))
                    {
                        apiUrl = configUrl;
                    }
                }
            }
            catch { }
            
            // Ensure apiUrl ends with /
            if (!apiUrl.EndsWith("/"))
                apiUrl += "/";
                
            return apiUrl + endpoint;
        }

        private async Task<bool> VerifyPassword(string password)
        {
            try
            {
                var handler = new HttpClientHandler();

                using var client = new HttpClient(handler);

                int clientId = Program.ClientId;

                var data = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("password", password),
                    new KeyValuePair<string, string>("clientId", clientId.ToString())
                });

                var response = await client.PostAsync(GetApiUrl("api/client/verify-uninstall"), data);
                var result = await response.Content.ReadAsStringAsync();

                dynamic obj = JsonConvert.DeserializeObject(result);
                return obj?.success == true;
            }
            catch
            {
                return false;
            }
        }

        private async Task SendUninstallEvent()
        {
            try
            {
                var handler = new HttpClientHandler();

                using var client = new HttpClient(handler);

                int clientId = Program.ClientId;

                var data = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("clientId", clientId.ToString())
                });

                await client.PostAsync(GetApiUrl("api/client/uninstall"), data);
            }
            catch { }
        }
    }
}
