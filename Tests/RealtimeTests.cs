using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using DORMEVEL.WinForms;
using Xunit;

namespace DORMEVEL.Tests
{
    public class RealtimeTests
    {
        const string QuarantineXml = @"C:\ProgramData\EltavikAV\QuarantineItems.xml";
        const string PolicyXml = @"C:\ProgramData\EltavikAV\RealtimePolicy.xml";

        static void WaitFor(Func<bool> condition, string what, int timeoutMs = 30000)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("waiting for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>A file of the tests' own; Tests/data/clamav/test.hdb names it Win.Trojan.Bokbot-Test, a name holding "ok".</summary>
        const string BokbotTestFile = "DORMEVEL test file: a signature name that holds ok";

        [Fact]
        public void New_files_in_the_users_folders_are_scanned_by_the_programs_guard_and_the_infected_ones_quarantined_reported_and_toasted()
        {
            var main = App.Main;
            Ui.Until(() => main.RealtimeEnabled, "protection on");
            TestEnv.ClamdSteady();
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop), id = Guid.NewGuid().ToString("N").Substring(0, 6);
            string infected = Path.Combine(desktop, $"invoice-{id}.txt"), bokbot = Path.Combine(desktop, $"notes-{id}.txt"), letter = Path.Combine(desktop, $"letter-{id}.txt");
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                File.WriteAllText(infected, TestEnv.Eicar);
                File.WriteAllText(bokbot, BokbotTestFile);
                File.WriteAllText(letter, "Dear reader");
                WaitFor(() => !File.Exists(infected) && !File.Exists(bokbot), "both infected files quarantined");
                WaitFor(() => output.ToString().Contains($"[toast] Threat Detected | invoice-{id}.txt") && output.ToString().Contains($"[toast] Threat Detected | notes-{id}.txt"), "the toasts");
            }
            finally { Console.SetOut(console); }

            Assert.True(File.Exists(letter));
            var item = QuarantineDatabase.GetAllItems().Single(i => i.OriginalLocation == infected);
            Assert.Equal(TestEnv.Eicar, File.ReadAllText(item.Location));
            Assert.Equal(TestEnv.EicarSignature, item.ThreatId);
            Assert.Equal("Win.Trojan.Bokbot-Test.UNOFFICIAL", QuarantineDatabase.GetAllItems().Single(i => i.OriginalLocation == bokbot).ThreatId);
            Assert.Contains(infected, File.ReadAllText(QuarantineXml));
            WaitFor(() => File.ReadLines("server/received.log").Any(l => l.Contains("POST /api/client/save-scan") && l.Contains($"\"fullPath\":\"{infected}\"")), "the save-scan post");
        }

        [Fact]
        public void A_file_renamed_inside_a_subfolder_of_a_watched_folder_is_scanned()
        {
            string root = TestEnv.WorkFolder("watched"), sub = Path.Combine(root, "drafts");
            Directory.CreateDirectory(sub);
            string renamed = Path.Combine(sub, "report.txt");
            File.WriteAllText(renamed, TestEnv.Eicar);
            var guard = new RealtimeGuard { WatchRoots = new[] { root } };
            guard.Start();
            try
            {
                // Mono reports a rename as the new name's creation; Windows raises Renamed, with
                // names relative to the watched folder.
                var watcher = ((System.Collections.Generic.List<FileSystemWatcher>)typeof(RealtimeGuard).GetField("_watchers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(guard)).Single(w => w.Path == root);
                typeof(FileSystemWatcher).GetMethod("OnRenamed", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(watcher, new object[] { new RenamedEventArgs(WatcherChangeTypes.Renamed, root, Path.Combine("drafts", "report.txt"), Path.Combine("drafts", "report.tmp")) });
                WaitFor(() => !File.Exists(renamed), "the renamed file quarantined", 10000);
            }
            finally { guard.Stop(); }
        }

        [Fact]
        public void Realtime_page_turns_protection_off_for_a_period_or_until_restart_and_on_again()
        {
            var main = App.Main;
            var page = OpenRealtimePage(main);
            Control toggle = Ui.Run(() => Ui.All(page).First(c => c.GetType().Name == "RoundedRadioButton"));
            const string pauseFile = @"C:\ProgramData\SecureNxG\realtime_pause.until";

            string Saved() => File.Exists(PolicyXml) ? XDocument.Load(PolicyXml).Root.Element("Enabled").Value : "";
            void TurnOff(string choice)
            {
                Ui.Post(() => Ui.Click(toggle));
                var options = Ui.WaitForForm<DORMEVEL.WinForms.Helper.frmRealtimeTurnOffOptions>();
                Ui.Run(() =>
                {
                    Ui.All(options).OfType<ComboBox>().Single().SelectedItem = choice;
                    Ui.All(options).OfType<Button>().Single(b => b.Text == "Turn off").PerformClick();
                });
                Ui.Until(() => !main.RealtimeEnabled && Ui.Shown("Real-time scanning turned off: " + choice), "protection off: " + choice);
                // A pause, not a lasting setting.
                Assert.NotEqual("false", Saved());
            }

            TurnOff("In 15 minutes");
            Assert.True(DateTime.Parse(File.ReadAllText(pauseFile)) > DateTime.Now.AddMinutes(14));
            // The period runs out: its end moved to two seconds from now.
            File.WriteAllText(pauseFile, DateTime.Now.AddSeconds(2).ToString("o"));
            Ui.Until(() => main.RealtimeEnabled && !File.Exists(pauseFile), "protection back when the pause ends");

            TurnOff("Until I restart my PC");
            Assert.Equal("restart", File.ReadAllText(pauseFile));
            Ui.Run(() => Ui.Click(toggle));
            Ui.Until(() => main.RealtimeEnabled, "protection on again");
            Assert.False(File.Exists(pauseFile));
            Assert.Equal("true", Saved());
        }

        [Fact]
        public void An_excluded_file_is_not_scanned_until_its_exclusion_is_removed()
        {
            var main = App.Main;
            var page = OpenRealtimePage(main);
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            Directory.CreateDirectory(desktop);
            string excluded = Path.Combine(desktop, "tool-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".exe");
            File.WriteAllText(excluded, "placeholder");

            Ui.Post(() => Ui.Click(Ui.All(page).First(c => c.Text == "Add file")));
            Ui.ChooseFile(excluded);
            Ui.Until(() => File.Exists(@"C:\ProgramData\EltavikAV/ExcludedFiles.xml") && File.ReadAllText(@"C:\ProgramData\EltavikAV/ExcludedFiles.xml").Contains(excluded), "the exclusion saved");

            TestEnv.ClamdSteady();
            File.WriteAllText(excluded, TestEnv.Eicar);
            string other = Path.Combine(desktop, "other-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".exe");
            File.WriteAllText(other, TestEnv.Eicar);
            WaitFor(() => !File.Exists(other), "the other infected file to be quarantined");
            Thread.Sleep(2000);
            Assert.True(File.Exists(excluded));

            Ui.Run(() =>
            {
                var row = Ui.All(page).OfType<Panel>().Single(p => p.Tag as string == excluded);
                row.Controls.OfType<CheckBox>().Single().Checked = true;
                ((Button)Ui.All(page).First(c => c.Text == "Remove")).PerformClick();
            });
            Assert.DoesNotContain(excluded, File.ReadAllText(@"C:\ProgramData\EltavikAV/ExcludedFiles.xml"));
            File.SetLastWriteTime(excluded, DateTime.Now);
            WaitFor(() => !File.Exists(excluded), "the no longer excluded file to be quarantined");
        }

        static frmRealTimeScan OpenRealtimePage(MainForm main)
        {
            Ui.Run(() => Ui.Click(Ui.All(main).First(c => c.Tag as string == "Real-Time Scanning" && c.GetType().Name == "RoundButton")));
            return Ui.Run(() => Ui.All(main).OfType<frmRealTimeScan>().Single());
        }
    }
}
