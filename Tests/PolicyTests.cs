using System;
using System.IO;
using System.Linq;
using DORMEVEL.WinForms;
using Xunit;

namespace DORMEVEL.Tests
{
    public class PolicyTests
    {
        const string Commands = @"C:\ProgramData\DORMEVEL\commands";
        static readonly string PolicyFile = Path.Combine("server", "policy.json");

        static string Status(string feature) => FeatureSettingsManager.Load().Single(f => f.FeatureName == feature).Status;
        static string ServiceLog() => File.Exists(@"C:\DORMEVEL\service.log") ? File.ReadAllText(@"C:\DORMEVEL\service.log") : "";

        [Fact]
        public void A_server_policy_is_applied_within_seconds_and_lifted_again()
        {
            var main = App.Main;
            File.Delete(@"C:\ProgramData\EltavikAV\RealtimePolicy.xml");      // no user choice overrides the server here
            File.Delete(@"C:\ProgramData\SecureNxG\realtime_pause.until");
            string original = File.ReadAllText(PolicyFile);
            int logStart = ServiceLog().Length;
            string at = DateTime.Today.AddHours(DateTime.Now.Hour).AddHours(12).ToString("s");
            File.WriteAllText(PolicyFile, original
                .Replace("\"realtimeEnabled\": true", "\"realtimeEnabled\": false")
                .Replace("\"firewallEnabled\": true", "\"firewallEnabled\": false")
                .Replace("\"ScheduledScanTime\": null", $"\"ScheduledScanTime\": \"{at}\"")
                .Replace("\"ScheduledScanType\": \"Disabled\"", "\"ScheduledScanType\": \"Daily\"")
                .Replace("\"usbAccessBlocked\": false", "\"usbAccessBlocked\": true")
                .Replace("\"cameraDisabled\": false", "\"cameraDisabled\": true")
                .Replace("\"screenCaptureBlocked\": false", "\"screenCaptureBlocked\": true")
                .Replace("\"blockAutorun\": false", "\"blockAutorun\": true")
                .Replace("\"allowClientOverride\": true", "\"allowClientOverride\": false")
                .Replace("\"blockedWebsitesList\": \"\"", "\"blockedWebsitesList\": \"https://bad.example/x;worse.example\"")
                .Replace("\"trustedWebsitesList\": \"\"", "\"trustedWebsitesList\": \"good.example\"")
                .Replace("\"blockedExecutablesList\": \"\"", "\"blockedExecutablesList\": \"evil.exe\""));
            try
            {
                Ui.Until(() => !main.RealtimeEnabled, "real-time off by policy");
                Ui.Until(() => ServiceLog().Substring(logStart).Contains("web 2 blocked, 1 trusted"), "the web policy applied by the service");
                Assert.Contains("usb block", ServiceLog().Substring(logStart));
                Assert.Contains("fw disable", ServiceLog().Substring(logStart));
                foreach (var device in new[] { "camera", "screen", "autorun" })
                    Assert.Contains(Directory.GetFiles(Commands, device + "_*"), f => File.ReadAllText(f) == "block");
                Assert.False(File.Exists(@"C:\ProgramData\DORMEVEL\blocked_apps.txt")); // no app list while the firewall is off
                // The service's zone entries, in Mono's registry files for HKCU (written a moment after the change).
                string zones = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".mono", "registry", "CurrentUser", "software", "microsoft",
                    "windows", "currentversion", "internet settings", "zonemap", "domains");
                string Zone(string site) => File.Exists(Path.Combine(zones, site, "values.xml")) ? File.ReadAllText(Path.Combine(zones, site, "values.xml")) : "";
                Ui.Until(() => Zone("bad.example").Contains(">4<") && Zone("good.example").Contains(">2<"), "the sites in the restricted and trusted zones");
                Assert.Equal("Off", Status("Real-Time Scanning"));
                Assert.Equal("Off", Status("Advanced Firewall"));
                Assert.Equal("On", Status("Scheduled Scans"));
                Assert.False(main.IsScheduledScanOverrideAllowed());
                Ui.Until(() => Ui.All(main).Any(c => c.Tag as string == "Real-Time Scanning" && c.GetType().Name == "RoundButton" && c.Text == "Off"), "the submenu row showing Off");
            }
            finally { File.WriteAllText(PolicyFile, original); }
            Ui.Until(() => main.RealtimeEnabled, "real-time back on");
            Ui.Until(() => Directory.GetFiles(Commands, "camera_*").Any(f => File.ReadAllText(f) == "unblock"), "the camera unblocked");
            Assert.Equal("On", Status("Real-Time Scanning"));
        }

        [Fact]
        public void A_users_firewall_choice_gives_way_when_the_server_withdraws_the_override()
        {
            var main = App.Main;
            string original = File.ReadAllText(PolicyFile);
            string off = original.Replace("\"firewallEnabled\": true", "\"firewallEnabled\": false");
            try
            {
                File.WriteAllText(PolicyFile, off);
                Ui.Until(() => main.ActivePolicy?.firewallEnabled == false, "the server's firewall off, still overridable");
                Ui.Run(() => main.SetUserFirewallOverride(true));
                File.WriteAllText(PolicyFile, off.Replace("\"allowClientOverride\": true", "\"allowClientOverride\": false"));
                Ui.Until(() => main.ActivePolicy?.allowClientOverride == false, "the override withdrawn");
                Assert.False(main.IsFirewallOn());
            }
            finally { File.WriteAllText(PolicyFile, original); }
            Ui.Until(() => main.ActivePolicy?.allowClientOverride == true, "the override allowed again");
            Ui.Run(() => main.SetUserFirewallOverride(true));
        }

        [Fact]
        public void Settings_that_cannot_be_written_load_as_the_defaults()
        {
            const string settings = @"C:\ProgramData\EltavikAV\FeatureSettings.xml";
            string saved = File.Exists(settings) ? File.ReadAllText(settings) : null;
            File.Delete(settings);
            Directory.CreateDirectory(settings);   // the path taken, so seeding the defaults cannot write
            try
            {
                var load = System.Threading.Tasks.Task.Run(() => FeatureSettingsManager.Load());
                Assert.True(load.Wait(10000), "the load to end");
                Assert.Equal(FeatureSettingsManager.GetDefaultSettingsList().Select(f => f.Status), load.Result.Select(f => f.Status));
            }
            finally { Directory.Delete(settings); if (saved != null) File.WriteAllText(settings, saved); }
        }
    }
}
