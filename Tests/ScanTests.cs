using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DORMEVEL.WinForms;
using Xunit;

namespace DORMEVEL.Tests
{
    /// <summary>Scans as the user runs them: the scan page, the service, clamd and back.</summary>
    public class ScanTests
    {
        static frmScan Start(string button)
        {
            var main = App.Main;
            lock (Ui.Dialogs) Ui.Dialogs.Clear();
            var dashboard = Ui.Run(() => { var d = main.GetScanDashboardPage(); main.PageCall(d); d.ShowSelectors(); return d; });
            Ui.Run(() => ((Button)Ui.All(dashboard).First(c => c.Text == button)).PerformClick());
            System.Threading.Thread.Sleep(1000); // the page settles (its OnLoad hides the scan buttons after a delay)
            return Ui.Run(() => dashboard.Controls.OfType<frmScan>().Single());
        }

        static string WaitForResult(string title)
        {
            Ui.Until(() => Ui.Shown(title), title, 120000);
            lock (Ui.Dialogs) return Ui.Dialogs.Last(d => d.StartsWith(title));
        }

        /// <summary>A manual scan of 3000 files, paused once it runs: the page, its Pause button and the service's session.</summary>
        static (frmScan scan, Control pause, string session) PausedScan(string name)
        {
            string folder = TestEnv.WorkFolder(name);
            for (int i = 0; i < 3000; i++) File.WriteAllText(Path.Combine(folder, $"f{i}.txt"), "file " + i);
            var scan = Start("Run Manual Scan");
            Control pause = Ui.Run(() => Ui.All(scan).First(c => c.Text.Contains("Pause")));
            Ui.Post(() => ((Button)Ui.All(scan).First(c => c.Text.Contains("Scan Folder"))).PerformClick());
            Ui.ChooseFile(folder);
            Ui.Until(() => pause.Visible, "the scan to start");
            Ui.Run(() => ((Button)pause).PerformClick());
            string session = Ui.Run(() => Directory.GetFiles(@"C:\ProgramData\DORMEVEL\progress", "*_pause.txt").Single());
            return (scan, pause, Path.GetFileName(session).Replace("_pause.txt", ""));
        }

        static ListBox Infected(frmScan scan) => Ui.Run(() => Ui.All(scan).OfType<ListBox>().Single());
        static string[] Items(ListBox list) => Ui.Run(() => list.Items.Cast<string>().ToArray());

        /// <summary>A folder of the user's profile, where the README's start and test.sh link it: C:\Users\NAME.</summary>
        static string UserFolder(string folder)
        {
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), folder));
            return Path.Combine(@"C:\Users", Environment.UserName, folder);
        }

        static ToolStripItem TrayItem(MainForm main, string text) =>
            ((NotifyIcon)typeof(MainForm).GetField("_tray", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(main))
                .ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text);

        [Fact]
        public void Quick_scan_finds_the_infected_files_in_the_users_folders_and_acts_on_them()
        {
            // Protection paused from the tray, or the real-time guard takes the threats first.
            var main = App.Main;
            Ui.Run(() => TrayItem(main, "Pause Protection").PerformClick());
            try
            {
                string desktopThreat = Path.Combine(UserFolder("Desktop"), "eicar-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".com");
                string downloadThreat = Path.Combine(UserFolder("Downloads"), "setup-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".com");
                File.WriteAllText(desktopThreat, TestEnv.Eicar);
                File.WriteAllText(downloadThreat, TestEnv.Eicar);
                File.WriteAllText(Path.Combine(UserFolder("Documents"), "report.txt"), "quarterly report");

                var scan = Start("Run Quick Scan");
                string result = WaitForResult("Scan Completed!");
                Assert.Contains("Threats Found: 2", result);
                var list = Infected(scan);
                Assert.Contains(desktopThreat, Items(list));
                Assert.Contains(downloadThreat, Items(list));

                // The actions of the detected file's menu.
                void Act(string file, string action) => Ui.Run(() =>
                {
                    list.SelectedItem = file;
                    list.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == action).PerformClick();
                });

                Act(desktopThreat, "Copy Path");
                Assert.Equal(desktopThreat, Ui.Run(() => Clipboard.GetText()));
                Act(desktopThreat, "Open Location");
                Act(desktopThreat, "Quarantine");
                Assert.False(File.Exists(desktopThreat));
                var item = QuarantineDatabase.GetAllItems().Single(i => i.OriginalLocation == desktopThreat);
                Assert.Equal(TestEnv.Eicar, File.ReadAllText(item.Location));
                Act(downloadThreat, "Delete");
                Assert.False(File.Exists(downloadThreat));
                Assert.DoesNotContain(downloadThreat, Items(list));
                Assert.True(Ui.Shown("File deleted."));
                Assert.False(Ui.Shown("Error"));
            }
            finally { Ui.Run(() => TrayItem(main, "Resume Protection").PerformClick()); }
        }

        [Fact]
        public void Full_scan_gathers_the_drives_files_scans_them_and_ends_on_cancel()
        {
            string resultsDir = @"C:\ProgramData\DORMEVEL\results";
            var before = Directory.Exists(resultsDir) ? Directory.GetFiles(resultsDir) : new string[0];
            var scan = Start("Run Full Scan");
            var itemsScanned = (Label)typeof(frmScan).GetField("lblItemsScanned", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(scan);
            Ui.Until(() => int.TryParse(itemsScanned.Text.Split('\n')[0], out int n) && n > 0, "files scanned", 300000);

            Ui.DynamicAnswer = "Yes, Cancel";
            try
            {
                Ui.Post(() => ((Button)Ui.All(scan).First(c => c.Text == "Cancel Scan")).PerformClick());
                Ui.Until(() => Ui.Shown("Scan Cancelled"), "the cancelled result");
            }
            finally { Ui.DynamicAnswer = "OK"; }
            string resultFile = null;
            Ui.Until(() => (resultFile = Directory.GetFiles(resultsDir).Except(before).FirstOrDefault()) != null, "the service to stop the scan", 120000);
            Assert.Contains("STATUS:cancelled", File.ReadAllText(resultFile));
        }

        [Fact]
        public void Custom_scan_of_a_chosen_folder_and_of_a_chosen_file()
        {
            string folder = TestEnv.WorkFolder("custom");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            string threat = Path.Combine(folder, "sub", "tool.com");
            File.WriteAllText(threat, TestEnv.Eicar);
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            File.WriteAllText(Path.Combine(folder, "b.txt"), "b");

            var scan = Start("Run Manual Scan");
            Ui.Post(() => ((Button)Ui.All(scan).First(c => c.Text.Contains("Scan Folder"))).PerformClick());
            Ui.ChooseFile(folder);
            string result = WaitForResult("Scan Completed!");
            Assert.Contains("Files Scanned: 3", result);
            Assert.Contains("Threats Found: 1", result);
            Assert.Equal(new[] { Path.GetFullPath(threat) }, Items(Infected(scan)).Select(Path.GetFullPath));
            // The page shows whole in the main window: its Take Action button lies inside the page area.
            var area = App.Main.Controls.Find("pnlMain", true).Single();
            var take = Ui.Run(() => Ui.All(scan).Single(c => c.Text == "Take Action"));
            Assert.True(Ui.Run(() => take.Visible && take.RectangleToScreen(take.ClientRectangle).Bottom <= Math.Min(
                area.RectangleToScreen(area.ClientRectangle).Bottom, scan.RectangleToScreen(scan.ClientRectangle).Bottom)));

            lock (Ui.Dialogs) Ui.Dialogs.Clear();
            string clean = Path.Combine(folder, "a.txt");
            Ui.Post(() => ((Button)Ui.All(scan).First(c => c.Text.Contains("Scan File"))).PerformClick());
            Ui.ChooseFile(clean);
            result = WaitForResult("Scan Completed!");
            Assert.Contains("Files Scanned: 1", result);
            Assert.Contains("Threats Found: 0", result);
        }

        [Fact]
        public void A_running_scan_pauses_resumes_and_cancels()
        {
            var (scan, pause, session) = PausedScan("many");
            Assert.Contains("Resume", Ui.Run(() => pause.Text));

            string progressDir = @"C:\ProgramData\DORMEVEL\progress";
            string progress = Path.Combine(progressDir, session + "_progress.txt");
            string resultFile = Path.Combine(@"C:\ProgramData\DORMEVEL\results", session + "_result.txt");
            System.Threading.Thread.Sleep(4000);
            string paused = File.Exists(progress) ? File.ReadAllText(progress).Split('|')[0] : "0";
            System.Threading.Thread.Sleep(2000);
            Assert.Equal(paused, File.Exists(progress) ? File.ReadAllText(progress).Split('|')[0] : "0");
            Assert.False(File.Exists(resultFile));

            Ui.Run(() => ((Button)pause).PerformClick());
            Ui.Until(() => File.Exists(resultFile) || File.Exists(progress) && File.ReadAllText(progress).Split('|')[0] != paused, "the scan to go on");

            // Paused again, then cancelled: the cancel ends the paused scan.
            Ui.Run(() => ((Button)pause).PerformClick());
            Ui.DynamicAnswer = "Yes, Cancel";
            try
            {
                Ui.Post(() => ((Button)Ui.All(scan).First(c => c.Text == "Cancel Scan")).PerformClick());
                Ui.Until(() => Ui.Shown("Scan Cancelled"), "the cancelled result");
            }
            finally { Ui.DynamicAnswer = "OK"; }
            Ui.Until(() => File.Exists(resultFile), "the service to stop the scan", 60000);
            string serviceResult = File.ReadAllText(resultFile);
            Assert.Contains("STATUS:cancelled", serviceResult);
            Assert.DoesNotContain("SCANNED:3000", serviceResult);
        }

        [Fact]
        public void A_result_cut_short_before_its_status_word_ends_the_scan()
        {
            var (_, _, session) = PausedScan("cut");

            // While the service's scan is paused, its result file appears as a write cut short leaves it.
            string progressDir = @"C:\ProgramData\DORMEVEL\progress";
            File.WriteAllText(Path.Combine(@"C:\ProgramData\DORMEVEL\results", session + "_result.txt"), "STATUS:compl");
            WaitForResult("Scan Error");
            File.WriteAllText(Path.Combine(progressDir, session + "_cancel.txt"), "cancel");
            Assert.False(MainForm.IsScanRunning);
        }

        [Fact]
        public void A_scan_without_a_reachable_scanner_ends_in_an_error_not_a_clean_result()
        {
            string settings = TestEnv.Bin("001_DORMEVELServiceWrapper", "appsettings.json"), saved = File.ReadAllText(settings);
            string folder = TestEnv.WorkFolder("unreachable");
            File.WriteAllText(Path.Combine(folder, "tool.com"), TestEnv.Eicar);
            File.WriteAllText(settings, saved.Replace("3311", "1")); // the service's scanner setting: a port where no clamd listens
            try
            {
                var scan = Start("Run Manual Scan");
                Ui.Post(() => ((Button)Ui.All(scan).First(c => c.Text.Contains("Scan Folder"))).PerformClick());
                Ui.ChooseFile(folder);
                Ui.Until(() => Ui.Shown("Scan Completed!") || Ui.Shown("Scan Error"), "the result", 120000);
                Assert.True(Ui.Shown("Scan Error"));
            }
            finally { File.WriteAllText(settings, saved); }
        }
    }
}
