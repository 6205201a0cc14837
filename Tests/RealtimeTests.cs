using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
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

        static void WaitFor(Func<bool> condition, string what, int timeoutMs = 30000)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("waiting for " + what);
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void New_files_in_a_watched_folder_are_scanned_and_the_infected_one_quarantined()
        {
            QuarantineDatabase.Initialize();
            string dir = TestEnv.WorkFolder("watched");
            var results = new ConcurrentDictionary<string, (Verdict, string)>();
            using var guard = new RealtimeGuard { WatchRoots = new[] { dir } };
            guard.OnScanResult = (path, verdict, sig) => results[Path.GetFileName(path)] = (verdict, sig);
            guard.Start();

            string infected = Path.Combine(dir, "invoice.txt");
            File.WriteAllText(infected, TestEnv.Eicar);
            File.WriteAllText(Path.Combine(dir, "letter.txt"), "Dear reader");
            WaitFor(() => results.ContainsKey("invoice.txt") && results.ContainsKey("letter.txt"), "both scan results");

            Assert.Equal((Verdict.Infected, TestEnv.EicarSignature), results["invoice.txt"]);
            Assert.Equal(Verdict.Clean, results["letter.txt"].Item1);
            Assert.False(File.Exists(infected));
            var item = QuarantineDatabase.GetAllItems().Single(i => i.OriginalLocation == infected);
            Assert.Equal(TestEnv.Eicar, File.ReadAllText(item.Location));
            Assert.Equal(TestEnv.EicarSignature, item.ThreatId);
            Assert.Contains(infected, File.ReadAllText(QuarantineXml));
        }

        [Fact]
        public void Realtime_page_turns_protection_off_for_a_period_or_until_restart_and_on_again()
        {
            var main = App.Main;
            var page = OpenRealtimePage(main);
            Control toggle = Ui.Run(() => Ui.All(page).First(c => c.GetType().Name == "RoundedRadioButton"));
            const string pauseFile = @"C:\ProgramData\SecureNxG\realtime_pause.until";

            foreach (var (choice, expect) in new[] { ("In 30 minutes", "T"), ("Until I restart my PC", "restart") })
            {
                Ui.Post(() => Ui.Click(toggle));
                var options = Ui.WaitForForm<DORMEVEL.WinForms.Helper.frmRealtimeTurnOffOptions>();
                Ui.Run(() =>
                {
                    Ui.All(options).OfType<ComboBox>().Single().SelectedItem = choice;
                    Ui.All(options).OfType<Button>().Single(b => b.Text == "Turn off").PerformClick();
                });
                Ui.Until(() => !main.RealtimeEnabled && Ui.Shown("Real-time scanning turned off: " + choice), "protection off: " + choice);
                Assert.Contains(expect, File.ReadAllText(pauseFile));
                Assert.Equal("false", XDocument.Load(@"C:\ProgramData\EltavikAV\RealtimePolicy.xml").Root.Element("Enabled").Value);

                Ui.Run(() => Ui.Click(toggle));
                Ui.Until(() => main.RealtimeEnabled, "protection on again");
                Assert.False(File.Exists(pauseFile));
                Assert.Equal("true", XDocument.Load(@"C:\ProgramData\EltavikAV\RealtimePolicy.xml").Root.Element("Enabled").Value);
            }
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
