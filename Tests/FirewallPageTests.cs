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

        /// <summary>What the service logged since the test began: each fw command it took.</summary>
        static string NewLog(int from) => File.Exists(ServiceLog) ? File.ReadAllText(ServiceLog).Substring(from) : "";

        [Fact]
        public void Firewall_override_and_blocked_apps_go_to_the_service_and_its_rules_are_listed()
        {
            var main = App.Main;
            Ui.Until(() => main.ActivePolicy != null, "the server's policy, which allows the override");
            int logStart = File.Exists(ServiceLog) ? File.ReadAllText(ServiceLog).Length : 0;
            string exe = Path.Combine(TestEnv.WorkFolder("apps"), "chatter.exe");
            File.WriteAllText(exe, "MZ");
            File.Delete(RulesFile);

            try
            {
                Ui.Run(() => Ui.Click(Ui.All(main).First(c => c.Tag as string == "Advanced Firewall" && c.GetType().Name == "RoundButton")));
                var page = Ui.Run(() => Ui.All(main).OfType<frmAdvanceFirewall>().Single());
                var toggle = Ui.Find<CheckBox>(page, "chkFirewall");
                ListBox apps = Ui.Find<ListBox>(page, "lstBlockedApps"), rules = Ui.Find<ListBox>(page, "lstRules");
                string[] Items(ListBox l) => Ui.Run(() => l.Items.Cast<string>().ToArray());

                bool wasOn = Ui.Run(() => toggle.Checked);
                Assert.True(Ui.Run(() => toggle.Enabled) && main.IsFirewallOn() == wasOn);
                Ui.Run(() => Ui.Click(toggle));
                Assert.Equal(wasOn ? "Firewall: Off" : "Firewall: On", Ui.Run(() => toggle.Text));
                Assert.Equal(!wasOn, main.IsFirewallOn());
                Ui.Until(() => NewLog(logStart).Contains(wasOn ? "fw disable" : "fw enable"), "the service to take the override");

                Ui.Post(() => Ui.Click(Ui.Find<Button>(page, "btnAddApp")));
                Ui.ChooseFile(exe);
                Ui.Until(() => Items(apps).Contains("chatter.exe"), "the app listed as blocked");
                Ui.Until(() => NewLog(logStart).Contains("fw block Blocked_chatter " + exe), "the service to take the block command");

                // The service writes the firewall's rules back after each command (COM, so on Windows only).
                File.WriteAllText(RulesFile, "[{\"Name\":\"Blocked_chatter\",\"Action\":\"Block\"},{\"Name\":\"Allowed_editor\",\"Action\":\"Allow\"}]");
                Ui.Run(() => Ui.Click(Ui.Find<Button>(page, "btnRefresh")));
                Assert.Equal(new[] { "Blocked_chatter  —  Block", "Allowed_editor  —  Allow" }, Items(rules));
                Assert.Equal(new[] { "Blocked_chatter" }, Items(apps));

                Ui.Run(() =>
                {
                    apps.SelectedItem = "Blocked_chatter";
                    Ui.Click(Ui.Find<Button>(page, "btnRemoveApp"));
                });
                Assert.Empty(Items(apps));
                Ui.Until(() => NewLog(logStart).Contains("fw remove Blocked_chatter"), "the service to take the remove command");
                File.WriteAllText(RulesFile, "[{\"Name\":\"Allowed_editor\",\"Action\":\"Allow\"}]");
                Ui.Run(() => Ui.Click(Ui.Find<Button>(page, "btnRefresh")));
                Assert.Equal(new[] { "Allowed_editor  —  Allow" }, Items(rules));
                Assert.Empty(Items(apps));

                Ui.Run(() => Ui.Click(toggle));
                Assert.Equal(wasOn, main.IsFirewallOn());
                Ui.Until(() => NewLog(logStart).Contains("fw enable") && NewLog(logStart).Contains("fw disable"), "the service to take the override back");
            }
            finally { File.Delete(RulesFile); }
        }
    }
}
