using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DORMEVEL.WinForms;
using Xunit;

namespace DORMEVEL.Tests
{
    public class FirewallPageTests
    {
        const string ServiceLog = @"C:\DORMEVEL\service.log";
        const string RulesFile = @"C:\ProgramData\DORMEVEL\firewall_rules.json";
        const string BlockedAppsFile = @"C:\ProgramData\DORMEVEL\blocked_apps.txt";

        /// <summary>What the service logged since the test began: each fw command it took.</summary>
        static string NewLog(int from) => File.Exists(ServiceLog) ? File.ReadAllText(ServiceLog).Substring(from) : "";

        [Fact]
        public void Firewall_override_and_blocked_apps_go_to_the_service_and_its_rules_are_listed()
        {
            var main = App.Main;
            Ui.Until(() => main.ActivePolicy != null, "the server's policy, which allows the override");
            int logStart = File.Exists(ServiceLog) ? File.ReadAllText(ServiceLog).Length : 0;
            string folder = TestEnv.WorkFolder("apps"), chatter = Path.Combine(folder, "chatter.exe"), editor = Path.Combine(folder, "editor.exe");
            File.WriteAllText(chatter, "MZ");
            File.WriteAllText(editor, "MZ");
            File.Delete(RulesFile);

            try
            {
                Ui.Run(() => Ui.Click(Ui.All(main).First(c => c.Tag as string == "Advanced Firewall" && c.GetType().Name == "RoundButton")));
                var page = Ui.Run(() => Ui.All(main).OfType<frmAdvanceFirewall>().Single());
                var toggle = Ui.Find<CheckBox>(page, "chkFirewall");
                ListBox apps = Ui.Find<ListBox>(page, "lstBlockedApps"), rules = Ui.Find<ListBox>(page, "lstRules");
                string[] Items(ListBox l) => Ui.Run(() => l.Items.Cast<string>().ToArray());
                // The rules the service's firewall holds, as it wrote them back, then shown by Refresh.
                string[] ServiceRules(Func<string, bool> until)
                {
                    Ui.Until(() => File.Exists(RulesFile) && until(File.ReadAllText(RulesFile)), "the service to write its firewall's rules");
                    Ui.Run(() => Ui.Click(Ui.Find<Button>(page, "btnRefresh")));
                    return Items(rules);
                }

                bool wasOn = Ui.Run(() => toggle.Checked);
                Assert.True(Ui.Run(() => toggle.Enabled) && main.IsFirewallOn() == wasOn);
                Ui.Run(() => Ui.Click(toggle));
                Assert.Equal(wasOn ? "Firewall: Off" : "Firewall: On", Ui.Run(() => toggle.Text));
                Assert.Equal(!wasOn, main.IsFirewallOn());
                Ui.Until(() => NewLog(logStart).Contains(wasOn ? "(firewall off)" : "(firewall on)"), "the service's firewall to take the override");

                foreach (var exe in new[] { chatter, editor })
                {
                    Ui.Post(() => Ui.Click(Ui.Find<Button>(page, "btnAddApp")));
                    Ui.ChooseFile(exe);
                    Ui.Until(() => Items(apps).Contains(Path.GetFileName(exe)), "the app listed as blocked");
                }
                var listed = ServiceRules(json => json.Contains("chatter.exe") && json.Contains("editor.exe"));
                Assert.Contains("chatter.exe  —  Block", listed);
                Assert.Contains("editor.exe  —  Block", listed);
                Assert.Contains("fw block Blocked_chatter " + chatter, NewLog(logStart));
                // The policy pass rewrites blocked_apps.txt from the service's rules: the apps keep their names.
                string[] AfterPolicyPass()
                {
                    var since = DateTime.UtcNow;
                    Ui.Until(() => File.GetLastWriteTimeUtc(BlockedAppsFile) > since, "a policy pass to sync the blocked apps");
                    return File.ReadAllLines(BlockedAppsFile).Where(a => a.Contains("chatter") || a.Contains("editor")).ToArray();
                }
                Assert.Equal(new[] { "chatter.exe", "editor.exe" }, AfterPolicyPass());

                Ui.Run(() =>
                {
                    apps.SelectedItem = "chatter.exe";
                    Ui.Click(Ui.Find<Button>(page, "btnRemoveApp"));
                });
                Assert.DoesNotContain("chatter.exe", Items(apps));
                listed = ServiceRules(json => !json.Contains("chatter.exe"));
                Assert.Equal(new[] { "editor.exe" }, AfterPolicyPass());
                Assert.Equal(new[] { "editor.exe  —  Block" }, listed.Where(r => r.Contains("chatter") || r.Contains("editor")));
                Assert.Equal(new[] { "editor.exe" }, Items(apps).Where(a => a.Contains("chatter") || a.Contains("editor")));

                Ui.Run(() => Ui.Click(toggle));
                Assert.Equal(wasOn, main.IsFirewallOn());
                Ui.Until(() => NewLog(logStart).Contains("(firewall on)") && NewLog(logStart).Contains("(firewall off)"), "the service's firewall to take the override back");
            }
            finally { File.Delete(RulesFile); }
        }
    }
}
