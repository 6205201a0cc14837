using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DORMEVEL.WinForms;
using Xunit;

namespace DORMEVEL.Tests
{
    public class WebProtectionTests
    {
        const string PolicyFile = "server/policy.json";

        /// <summary>
        /// The zone the service gave a site, read from Mono's files for HKCU (HOME is shared with the
        /// service): "2" trusted, "4" restricted, "" none. The files, not a key: Mono caches keys per process.
        /// </summary>
        internal static string Zone(string site)
        {
            string values = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".mono", "registry", "CurrentUser", "software",
                "microsoft", "windows", "currentversion", "internet settings", "zonemap", "domains", site, "values.xml");
            if (!File.Exists(values)) return "";
            string xml = File.ReadAllText(values);
            return xml.Contains(">2<") ? "2" : xml.Contains(">4<") ? "4" : "";
        }

        [Fact]
        public void Trusted_and_blocked_sites_are_saved_merged_or_locked_by_policy_and_applied_by_the_service()
        {
            var main = App.Main;
            string id = Guid.NewGuid().ToString("N").Substring(0, 6);
            string mine = $"mine-{id}.test", bad = $"bad-{id}.test", bad2 = $"bad2-{id}.test", admin = $"admin-{id}.test", adminBad = $"adminbad-{id}.test";
            string policy = File.ReadAllText(PolicyFile);
            string withLists = policy.Replace("\"trustedWebsitesList\": \"\"", $"\"trustedWebsitesList\": \"{admin}\"")
                                     .Replace("\"blockedWebsitesList\": \"\"", $"\"blockedWebsitesList\": \"{adminBad}\"");
            try
            {
                frmWebProtection Open()
                {
                    Ui.Run(() => Ui.Click(Ui.All(main).OfType<Button>().First(b => b.Tag is int i && i == 0)));
                    Ui.Run(() => Ui.Click(main.Controls.Find("tileWebProtection", true).Single()));
                    return Ui.Run(() => Ui.All(main).OfType<frmWebProtection>().Single());
                }
                var page = Open();
                ListBox trusted = Ui.Find<ListBox>(page, "lstTrusted"), blocked = Ui.Find<ListBox>(page, "lstBlocked");
                string[] Items(ListBox l) => Ui.Run(() => l.Items.Cast<string>().ToArray());
                bool Locked() => Ui.Run(() => Ui.All(page).OfType<Label>().Any(l => l.Text.StartsWith("🔒")));

                Ui.Run(() =>
                {
                    Ui.Find<TextBox>(page, "txtTrusted").Text = $"https://{mine}/welcome";
                    Ui.Click(Ui.Find<Button>(page, "btnAddTrusted"));
                    Ui.Find<TextBox>(page, "txtBlocked").Text = bad;
                    Ui.Click(Ui.Find<Button>(page, "btnAddBlocked"));
                    Ui.Find<TextBox>(page, "txtBlocked").Text = bad2;
                    Ui.Click(Ui.Find<Button>(page, "btnAddBlocked"));
                });
                Assert.Contains(mine, Items(trusted));
                Assert.Contains(bad, Items(blocked));
                string saved = File.ReadAllText(TestEnv.Bin("Tests", "WebTrustedBlocked.xml"));
                Assert.Contains($"<string>{mine}</string>", saved);
                Assert.Contains($"<string>{bad}</string>", saved);
                Ui.Until(() => Zone(mine) == "2" && Zone(bad) == "4", "the service to apply the page's lists");

                // The policy's lists join the user's while the user may override.
                File.WriteAllText(PolicyFile, withLists);
                Ui.Until(() => Items(trusted).Contains(admin) && Items(blocked).Contains(adminBad), "the policy's lists merged");
                Assert.Contains(mine, Items(trusted));
                Assert.False(Locked());
                Ui.Until(() => Zone(admin) == "2" && Zone(adminBad) == "4" && Zone(mine) == "2", "the service to apply the merged lists");

                // Remove on a policy's site, on the page opened again: the page sends the user's own
                // lists, and the policy's sites stay applied.
                page = Open();
                (trusted, blocked) = (Ui.Find<ListBox>(page, "lstTrusted"), Ui.Find<ListBox>(page, "lstBlocked"));
                Ui.Run(() =>
                {
                    blocked.SelectedItem = adminBad;
                    Ui.Click(Ui.Find<Button>(page, "btnRemoveBlocked"));
                });
                Ui.Until(() => Directory.GetFiles(@"C:\ProgramData\DORMEVEL\commands", "web_*").Length == 0, "the service to take the page's lists");
                System.Threading.Thread.Sleep(6000); // and a policy pass
                Assert.Equal(("2", "4", "2", "4"), (Zone(admin), Zone(adminBad), Zone(mine), Zone(bad)));

                // Locked: only the policy's lists, no editing.
                File.WriteAllText(PolicyFile, withLists.Replace("\"allowClientOverride\": true", "\"allowClientOverride\": false"));
                Ui.Until(() => Locked() && Items(trusted).SequenceEqual(new[] { admin }) && Items(blocked).SequenceEqual(new[] { adminBad }), "the lock");
                // The scanner drops the user's sites too: the blocked one passes, the trusted one is no longer trusted.
                var scanner = (DORMEVEL.WinForms.Halper.WebProtection)typeof(frmWebProtection).GetField("_scanner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(page);
                string allowed = null;
                Ui.Run(() => { scanner.OnAllowed += s => allowed = s; });
                Assert.True(Ui.Run(() => scanner.ScanUrlAsync(bad).Result && scanner.ScanUrlAsync(mine).Result));
                Assert.Equal(mine, allowed);
                Ui.Until(() => Zone(mine) == "" && Zone(bad) == "" && Zone(admin) == "2", "the service to drop the user's sites");

                // Unlocked again: the user's own lists come back, and a removed site leaves the zone lists.
                File.WriteAllText(PolicyFile, policy);
                Ui.Until(() => !Locked() && Items(trusted).Contains(mine) && !Items(trusted).Contains(admin), "the unlock");
                Ui.Until(() => Zone(mine) == "2" && Zone(bad) == "4" && Zone(admin) == "", "the service to restore the user's sites");

                // The site chosen stays chosen through a policy pass: Remove Selected takes that one.
                Ui.Run(() => blocked.SelectedItem = bad2);
                System.Threading.Thread.Sleep(6000);
                Ui.Run(() => Ui.Click(Ui.Find<Button>(page, "btnRemoveBlocked")));
                Assert.DoesNotContain(bad2, Items(blocked));
                Assert.Contains(bad, Items(blocked));
                Ui.Run(() =>
                {
                    trusted.SelectedItem = mine;
                    Ui.Click(Ui.Find<Button>(page, "btnRemoveTrusted"));
                    blocked.SelectedItem = bad;
                    Ui.Click(Ui.Find<Button>(page, "btnRemoveBlocked"));
                });
                Assert.DoesNotContain(mine, Items(trusted));
                Assert.DoesNotContain(bad, Items(blocked));
                saved = File.ReadAllText(TestEnv.Bin("Tests", "WebTrustedBlocked.xml"));
                Assert.DoesNotContain(mine, saved);
                Assert.DoesNotContain(bad, saved);
                Ui.Until(() => Zone(mine) == "" && Zone(bad) == "" && Zone(bad2) == "" && Zone(admin) == "", "the service to drop the removed sites");
            }
            finally { File.WriteAllText(PolicyFile, policy); }
        }
    }
}
