using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using DORMEVEL.WinForms;
using DORMEVEL.WinForms.Helper;
using Xunit;

namespace DORMEVEL.Tests
{
    /// <summary>The jobs that talk to the management server stand-in (test.sh starts it; its data folder is work/server).</summary>
    public class ServerTests
    {
        const string Server = "server";
        const string Commands = @"C:\ProgramData\DORMEVEL\commands";
        const string ServiceLog = @"C:\DORMEVEL\service.log";
        static string Read(string file) => File.Exists(file) ? File.ReadAllText(file) : "";
        static string Received() => Read(Path.Combine(Server, "received.log"));

        [Fact]
        public void Activation_is_refused_and_the_form_shows_the_servers_message()
        {
            var form = Ui.Run(() => { var f = new FrmActivation(); f.Show(); return f; });
            try
            {
                Ui.Run(() =>
                {
                    Ui.All(form).OfType<TextBox>().Single().Text = "abcd1234efgh";
                    ((Button)Ui.All(form).First(c => c.Text.Contains("Activate"))).PerformClick();
                });
                Assert.Equal("SNXG-ABCD-1234-EFGH", Ui.Run(() => Ui.All(form).OfType<TextBox>().Single().Text));
                Ui.Until(() => Ui.All(form).OfType<Label>().Any(l => l.Text.StartsWith("Activation refused")), "the refusal");
                Assert.False(Ui.Run(() => form.DialogResult == DialogResult.OK));
                Assert.Contains("\"licenseKey\":\"SNXG-ABCD-1234-EFGH\"", Received());
                Assert.Equal(0, Program.ClientId);
                Assert.False(File.Exists(@"C:\ProgramData\SecureMelraRo\activation.dat"));
            }
            finally { Ui.Run(() => form.Close()); }
        }

        [Fact]
        public async Task An_expired_heartbeat_locks_protection_down_and_renewal_resumes_it()
        {
            var main = App.Main;
            Ui.Until(() => main.RealtimeEnabled, "protection on");
            // A site the server's policy blocks, applied by the service before the lock-down.
            string policyFile = Path.Combine(Server, "policy.json"), policy = File.ReadAllText(policyFile);
            string site = "expiry-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".test";
            File.WriteAllText(policyFile, policy.Replace("\"blockedWebsitesList\": \"\"", $"\"blockedWebsitesList\": \"{site}\""));
            string Status(string feature) => FeatureSettingsManager.Load().Single(f => f.FeatureName == feature).Status;
            var flag = typeof(Program).GetProperty(nameof(Program.IsSubscriptionExpired));
            try
            {
                Ui.Until(() => WebProtectionTests.Zone(site) == "4", "the policy's blocked site applied");
                await Program.SendHeartbeat();
                Assert.True(Program.IsSubscriptionExpired);
                Ui.Until(() => !main.RealtimeEnabled && Ui.Shown("subscription has expired"), "the lock-down");
                Assert.NotEmpty(Directory.GetFiles(Commands, "camera_*"));
                Assert.Contains("POST /api/client/heartbeat", Received());
                Assert.Equal("Off", Status("Real-Time Scanning"));
                Ui.Until(() => WebProtectionTests.Zone(site) == "", "web filtering lifted");
            }
            finally
            {
                // Renewal: only this test's own call sets the flag back; the stand-in always answers expired.
                flag.SetValue(null, false);
                var changed = (Action<bool>)typeof(Program).GetField(nameof(Program.OnSubscriptionStatusChanged), BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                changed(false);
            }
            try
            {
                Ui.Until(() => main.RealtimeEnabled, "protection resumed");
                Assert.Equal("On", Status("Real-Time Scanning"));
                Ui.Until(() => WebProtectionTests.Zone(site) == "4" && Status("Web Protection") == "On", "web filtering back");
                // The firewall as the service's holds it after the lock-down's disable, and as shown.
                string lastFirewall = File.ReadLines(ServiceLog).Last(l => l.Contains(" fw "));
                Assert.EndsWith("(firewall off)", lastFirewall);
                Assert.False(main.IsFirewallOn());
                Ui.Until(() => Status("Advanced Firewall") == "Off", "the firewall shown as the service holds it");
            }
            finally { File.WriteAllText(policyFile, policy); }
        }

        [Fact]
        public void Server_commands_through_the_heartbeat_start_a_quick_scan_reported_done_and_leave_trigger_files()
        {
            var triggers = new[] { "vulnscan_", "patchscan_", "patch_", "tuneup_", "uninstall_" };
            foreach (var file in triggers.SelectMany(t => Directory.GetFiles(Commands, t + "*"))) File.Delete(file);
            // The program as Program.Main starts it after activation, heartbeat included, in a process of its own.
            int from = Received().Length, logFrom = Read(ServiceLog).Length, windows = Ui.Mapped("Eltavik Endpoint Manager");
            string New() => Received().Substring(from);
            using var program = TestEnv.StartMono(TestEnv.Bin("Tests", "DORMEVEL.Tests.exe"), "heartbeat", Environment.CurrentDirectory);
            try
            {
                Ui.Until(() => New().Contains("POST /api/client/heartbeat") && Ui.Mapped("Eltavik Endpoint Manager") > windows, "the program's first heartbeat and window", 60000);
                foreach (var kind in new[] { "scan", "vulnscan", "patchscan", "patchinstall", "tuneup", "uninstall" })
                    File.WriteAllText(Path.Combine(Server, "pending", kind), kind == "scan" ? "4242" : "77");

                Ui.Until(() => triggers.All(t => Directory.GetFiles(Commands, t + "*").Length > 0), "the next heartbeat's trigger files", 60000);
                Ui.Until(() => New().Contains("\"eventId\":4242,\"type\":\"SCAN\",\"severity\":\"DONE\""), "the quick scan's DONE event", 120000);
                Assert.Contains("\"eventId\":4242,\"type\":\"SCAN\",\"severity\":\"PROCESSING\"", New());
                Assert.Matches(@"scan \d+ Quick", Read(ServiceLog).Substring(logFrom));
                Assert.False(File.Exists(Path.Combine(Server, "pending", "scan")));
            }
            finally { program.Kill(); }
        }

        [Fact]
        public void A_newer_version_is_downloaded_and_handed_to_the_service_whose_updater_applies_it_and_restarts_it()
        {
            // The update holds the program's files, as a real one does.
            string program = Path.GetDirectoryName(TestEnv.Bin("002_DORMEVELWinForms", "Secure NxG.exe"));
            string zip = Path.Combine(Server, "files", "update.zip");
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (var file in Directory.GetFiles(program))
                    z.CreateEntryFromFile(file, Path.GetFileName(file));
            File.WriteAllText(Path.Combine(Server, "update.json"), "{ \"update\": true, \"version\": \"2.0.0\", \"fileUrl\": \"/files/update.zip\" }");
            string log = @"C:\ProgramData\SecureNxG\updater_log.txt";
            int logStart = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            string NewLog() => File.Exists(log) ? File.ReadAllText(log).Substring(logStart) : "";
            int servicePid = int.Parse(File.ReadAllText("SecureNxGService.lock").Trim());
            try
            {
                Assert.Equal(0, TestEnv.RunMono(TestEnv.Bin("Tests", "DORMEVEL.Tests.exe"), "", Environment.CurrentDirectory, 90000));
            }
            finally { File.WriteAllText(Path.Combine(Server, "update.json"), "{ \"update\": false }"); }

            Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(@"C:\ProgramData\SecureNxG/update.zip"));
            Assert.Contains("POST /api/updateclientversion?clientId=0&version=", Received());
            Ui.Until(() => NewLog().Contains("UPDATE COMPLETE"), "the updater", 60000);
            const string installed = @"C:\Program Files\SecureNxG/Secure NxG.exe";
            Assert.Equal(File.ReadAllBytes(Path.Combine(program, "Secure NxG.exe")), File.ReadAllBytes(installed));
            Assert.Contains("Starting UI app via  cmd...", NewLog());

            // The updater stopped the service and started it again; the new one takes commands.
            Ui.Until(() => File.Exists("SecureNxGService.lock") && int.TryParse(File.ReadAllText("SecureNxGService.lock").Trim(), out int pid)
                           && pid != servicePid && TestEnv.Running(pid), "the service to run again", 30000);
            File.WriteAllText(Path.Combine(Commands, $"usb_{DateTime.Now.Ticks}.txt"), "unblock");
            Ui.Until(() => Directory.GetFiles(Commands, "usb_*").Length == 0, "the restarted service to take commands");

            // The updated program runs again from the install folder.
            int Restarted() => Directory.GetDirectories("/proc").Where(d => int.TryParse(Path.GetFileName(d), out _))
                .Where(d => { try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains(installed); } catch { return false; } })
                .Select(d => int.Parse(Path.GetFileName(d))).FirstOrDefault();
            Ui.Until(() => Restarted() != 0, "the updated program to start", 60000);
            System.Threading.Thread.Sleep(3000);
            int restarted = Restarted();
            Assert.True(restarted != 0, "the updated program ended");
            System.Diagnostics.Process.GetProcessById(restarted).Kill();
        }

        [Fact]
        public void Uninstall_needs_the_servers_password()
        {
            File.WriteAllText(Path.Combine(Server, "uninstall-password.txt"), "s3cret");
            const string authFile = @"C:\ProgramData\SecureMelraRo\auth.ok";
            File.Delete(authFile);
            foreach (var (password, granted) in new[] { ("guess", false), ("s3cret", true) })
            {
                lock (Ui.Dialogs) Ui.Dialogs.Clear();
                var form = Ui.Run(() => { var f = new FrmUninstallAuth(); f.Show(); return f; });
                Ui.Run(() =>
                {
                    Ui.All(form).OfType<TextBox>().Single().Text = password;
                    ((Button)Ui.All(form).First(c => c.Text == "OK")).PerformClick();
                });
                Ui.Until(() => Ui.Shown(granted ? "Access Granted" : "Invalid Password"), password);
                Assert.Equal(granted, File.Exists(authFile));
                Assert.Equal(granted, FrmUninstallAuth.IsAuthorized);
                Assert.Equal(granted, Received().Contains("POST /api/client/uninstall clientId=0"));
                Ui.Run(() => { if (!form.IsDisposed) form.Close(); });
            }
        }
    }
}
