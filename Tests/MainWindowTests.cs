using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DORMEVEL.WinForms;
using Xunit;

namespace DORMEVEL.Tests
{
    public class MainWindowTests
    {
        static Control Page(MainForm main) => main.Controls.Find("pnlMain", true).Single().Controls.Cast<Control>().Last();
        static void Sidebar(MainForm main, int index) => Ui.Run(() => Ui.Click(Ui.All(main).OfType<Button>().First(b => b.Tag is int i && i == index)));

        [Fact]
        public void Sidebar_home_tiles_and_settings_submenu_open_their_pages()
        {
            var main = App.Main;
            foreach (var (tile, page) in new[] { ("tileScan", typeof(frmScanDashboard)), ("tileShredder", typeof(frmFileShredder)), ("tileWebProtection", typeof(frmWebProtection)) })
            {
                Sidebar(main, 0);
                Ui.Until(() => main.Visible && Page(main) is frmHome, "the home page");
                Ui.Run(() => ((Button)main.Controls.Find(tile, true).Single()).PerformClick());
                Assert.IsType(page, Ui.Run(() => Page(main)));
            }
            Sidebar(main, 1);
            Assert.IsType<frmScanDashboard>(Ui.Run(() => Page(main)));

            Sidebar(main, 2);
            var submenu = Ui.Run(() => Ui.All(main).OfType<Panel>().Single(p => p.Controls.OfType<Button>().Any(b => b.Text == "Run Scan")));
            Ui.Until(() => submenu.Width == 300, "the settings submenu to open");
            var rows = Ui.Run(() => Ui.All(submenu).Where(c => c.GetType().Name == "RoundButton").ToDictionary(c => (string)c.Tag, c => c.Text));
            foreach (var feature in FeatureSettingsManager.Load())
                Assert.True(rows.ContainsKey(feature.FeatureName), feature.FeatureName);
            Assert.Equal("View", rows["Security Report"]);
            Ui.Run(() => Ui.Click(Ui.All(submenu).First(c => c.Tag as string == "Quarantined Items" && c is Label)));
            Assert.IsType<frmQuarantine>(Ui.Run(() => Page(main)));
            Ui.Until(() => submenu.Width == 0, "the submenu to close");
        }

        [Fact]
        public void Tray_menu_and_window_buttons_minimise_close_to_tray_pause_and_scan()
        {
            var main = App.Main;
            var tray = (NotifyIcon)typeof(MainForm).GetField("_tray", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(main);
            ToolStripItem Item(string text) => tray.ContextMenuStrip.Items.Cast<ToolStripItem>().FirstOrDefault(i => i.Text == text) ?? throw new InvalidOperationException(text + " not in " + string.Join(",", tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text)));
            const string title = "Eltavik Endpoint Manager";
            lock (Ui.Errors) Ui.Errors.Clear();
            try
            {
                Assert.True(Ui.Run(() => tray.Visible));
                Ui.Run(() => ((Button)Ui.All(main).First(c => c.Text == "─")).PerformClick());
                Ui.Until(() => !main.Visible, "minimised to the tray");
                Ui.Run(() => Item("Open").PerformClick());
                Ui.Until(() => main.Visible && main.WindowState == FormWindowState.Normal, "opened from the tray");
                Ui.Run(() => ((Button)Ui.All(main).First(c => c.Text == "✕")).PerformClick());
                Ui.Until(() => !main.Visible, "closed to the tray");
                System.Threading.Thread.Sleep(1000);
                Assert.True(Ui.Mapped(title) == 0, "the closed window is still on the screen");
                Assert.False(main.IsDisposed);
                Ui.Run(() => Item("Open").PerformClick());
                Ui.Until(() => main.Visible, "opened again");
                System.Threading.Thread.Sleep(1000);
                Assert.Equal(1, Ui.Mapped(title));

                // After Open the Settings submenu opens in front of the page: a click on a row opens its page.
                Ui.XClick(Ui.Run(() => Ui.All(main).OfType<Button>().First(b => b.Tag is int i && i == 2)));
                var submenu = Ui.Run(() => Ui.All(main).OfType<Panel>().Single(p => p.Controls.OfType<Button>().Any(b => b.Text == "Run Scan")));
                Ui.Until(() => submenu.Width == 300, "the settings submenu to open");
                Ui.XClick(Ui.Run(() => Ui.All(submenu).First(c => c.Tag as string == "Quarantined Items" && c.GetType().Name == "RoundButton")));
                Ui.Until(() => Page(main) is frmQuarantine, "the row's page");

                // Pause holds through the policy sync until Resume; then the file written meanwhile is caught.
                Ui.Run(() => Item("Pause Protection").PerformClick());
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string threat = Path.Combine(desktop, "paused-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".com");
                File.WriteAllText(threat, TestEnv.Eicar);
                Ui.Until(() => !main.RealtimeEnabled, "the policy sync to keep protection off");
                System.Threading.Thread.Sleep(6000);
                Assert.True(File.Exists(threat));
                Assert.False(Ui.Run(() => main.RealtimeEnabled));
                TestEnv.ClamdSteady();
                Ui.Run(() => Item("Resume Protection").PerformClick());
                Ui.Until(() => !File.Exists(threat) && main.RealtimeEnabled, "protection back on, catching the file");
                Assert.Equal("Pause Protection", Ui.Run(() => Item("Pause Protection").Text));

                string file = Path.Combine(TestEnv.WorkFolder("scan-now"), "picked.txt");
                File.WriteAllText(file, "picked");
                File.SetLastWriteTime(file, new DateTime(2020, 1, 1));
                Ui.Post(() => Item("Scan Now").PerformClick());
                Ui.ChooseFile(file);
                Ui.Until(() => File.GetLastWriteTime(file) > DateTime.Now.AddMinutes(-1), "the picked file touched for the guard");
            }
            finally { Ui.Run(() => { if (!main.Visible) Item("Open").PerformClick(); }); }
            Assert.Empty(Ui.Errors);
        }

        [Fact]
        public void The_policy_poll_disposes_the_settings_rows_it_replaces()
        {
            var main = App.Main;
            var submenu = Ui.Run(() => Ui.All(main).OfType<Panel>().Single(p => p.Controls.OfType<Button>().Any(b => b.Text == "Run Scan")));
            var row = Ui.Run(() => submenu.Controls.Cast<Control>().Last());
            Ui.Until(() => row.Parent != submenu, "the next policy poll to fill the submenu again");
            Assert.True(Ui.Run(() => row.IsDisposed));
        }

        [Fact]
        public void Exit_from_the_tray_ends_the_program()
        {
            // 0: the window closed through the tray's Exit (AppHost).
            Assert.Equal(0, TestEnv.RunMono(TestEnv.Bin("Tests", "DORMEVEL.Tests.exe"), "exit", Environment.CurrentDirectory, 60000));
        }
    }
}
