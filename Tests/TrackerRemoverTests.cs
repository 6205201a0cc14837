using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using DORMEVEL.WinForms;
using DORMEVEL.WinForms.UserControls;
using Xunit;

namespace DORMEVEL.Tests
{
    public class TrackerRemoverTests
    {
        const string ScheduleXml = @"C:\ProgramData\EltavikAV\TrackerRemoverSchedule.xml";

        /// <summary>Files of each item, where the cleaner looks for them: TMPDIR, HOME's trash and browser profiles.</summary>
        static Dictionary<string, string[]> Junk()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string firefox = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles", "k3x9.default-release");
            var junk = new Dictionary<string, string[]>
            {
                ["Temporary Files"] = new[] { Path.Combine(Path.GetTempPath(), "setup.log"), Path.Combine(Path.GetTempPath(), "cache", "page.tmp") },
                ["Recycle Bin"] = new[] { Path.Combine(local, "Trash", "files", "old-letter.txt") },
                ["History"] = new[] { Path.Combine(local, "Google", "Chrome", "User Data", "Default", "History"), Path.Combine(firefox, "places.sqlite") },
                ["Cookies"] = new[] { Path.Combine(local, "Microsoft", "Edge", "User Data", "Profile 1", "Network", "Cookies"), Path.Combine(firefox, "cookies.sqlite") },
            };
            foreach (var file in junk.Values.SelectMany(f => f))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "tracking data");
            }
            return junk;
        }

        [Fact]
        public void The_scheduled_run_and_clean_now_remove_the_chosen_items()
        {
            var main = App.Main;
            Ui.Run(() => Ui.Click(Ui.All(main).First(c => c.Tag as string == "Tracker Remover" && c.GetType().Name == "RoundButton")));
            var page = Ui.Run(() => Ui.All(main).OfType<frmTrackerRemover>().Single());
            Control toggle = Ui.Run(() => Ui.All(page).First(c => c.GetType().Name == "RoundedRadioButton"));
            var now = DateTime.Now;
            var slot = now.Date.AddHours(now.Hour).AddMinutes(now.Minute / 5 * 5 + 10); // a step of the picker, 5 to 10 minutes ahead
            try
            {
                // The schedule: on ("Turn On" is shown while it is on), temporary files and history, every week on the slot's day.
                Ui.Run(() =>
                {
                    if (toggle.Text == "Turn Off") Ui.Click(toggle);
                    var boxes = Ui.All(page).OfType<CheckBox>().ToList();
                    boxes.Single(b => b.Text == "Temporary files").Checked = true;
                    boxes.Single(b => b.Text == "Browser history").Checked = true;
                    var days = boxes.Where(b => b.Text.Length == 1).ToList();
                    for (int i = 0; i < 7; i++) days[i].Checked = i == (int)slot.DayOfWeek;
                    var combos = Ui.All(page).OfType<ComboBox>().ToList();
                    combos.Single(c => c.Items.Contains("Every week")).SelectedItem = "Every week";
                    combos.Single(c => c.Items.Contains("12")).SelectedItem = (slot.Hour % 12 == 0 ? 12 : slot.Hour % 12).ToString("D2");
                    combos.Single(c => c.Items.Contains("55")).SelectedItem = slot.Minute.ToString("D2");
                    Ui.All(page).OfType<RadioButton>().Single(r => r.Text == (slot.Hour < 12 ? "AM" : "PM")).Checked = true;
                    ((Button)Ui.All(page).First(c => c.Text == "Apply")).PerformClick();
                });
                string saved = File.ReadAllText(ScheduleXml);
                var root = XDocument.Parse(saved).Root;
                Assert.Equal("true", root.Element("Enabled").Value);
                Assert.Equal(slot, DateTime.Parse(root.Element("NextScan").Value));
                Assert.Equal(new[] { "true", "false", "true", "false" }, root.Element("DataRemoval").Elements().Select(e => e.Value));

                // Every other week at a time just gone today, as after a run: next in two weeks.
                var gone = now.Date.AddHours(now.Hour).AddMinutes(now.Minute / 5 * 5);
                Ui.Run(() =>
                {
                    var days = Ui.All(page).OfType<CheckBox>().Where(b => b.Text.Length == 1).ToList();
                    for (int i = 0; i < 7; i++) days[i].Checked = i == (int)gone.DayOfWeek;
                    var combos = Ui.All(page).OfType<ComboBox>().ToList();
                    combos.Single(c => c.Items.Contains("Every other week")).SelectedItem = "Every other week";
                    combos.Single(c => c.Items.Contains("12")).SelectedItem = (gone.Hour % 12 == 0 ? 12 : gone.Hour % 12).ToString("D2");
                    combos.Single(c => c.Items.Contains("55")).SelectedItem = gone.Minute.ToString("D2");
                    Ui.All(page).OfType<RadioButton>().Single(r => r.Text == (gone.Hour < 12 ? "AM" : "PM")).Checked = true;
                    ((Button)Ui.All(page).First(c => c.Text == "Apply")).PerformClick();
                });
                Assert.Equal(gone.AddDays(14), DateTime.Parse(XDocument.Parse(File.ReadAllText(ScheduleXml)).Root.Element("NextScan").Value));

                // The timed run: the page's timer ticks once a minute and runs when the minute is the saved one.
                // Rather than wait up to ten minutes for the slot, the saved time is moved to this minute and the
                // timer's Tick raised as the timer raises it.
                var junk = Junk();
                if (DateTime.Now.Second > 57) Thread.Sleep(3000);
                File.WriteAllText(ScheduleXml, saved.Replace(slot.ToString("s"), DateTime.Now.ToString("s")));
                Ui.Run(() => typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(typeof(frmTrackerRemover).GetField("autoScanTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(page), new object[] { EventArgs.Empty }));
                Ui.Until(() => junk["Temporary Files"].Concat(junk["History"]).All(f => !File.Exists(f)), "the scheduled cleanup");
                Assert.True(junk["Recycle Bin"].Concat(junk["Cookies"]).All(File.Exists));
                Ui.Until(() => File.ReadAllText(ScheduleXml).Contains("<NextScan>" + slot.ToString("s")), "the next run saved");

                // Clean now: the item selector, everything but history.
                junk = Junk();
                lock (Ui.Dialogs) Ui.Dialogs.Clear();
                Ui.Post(() => Ui.Click(Ui.All(page).First(c => c.Text == "Clean Now")));
                var selector = Ui.WaitForForm<frmItemSelector>();
                Ui.Run(() =>
                {
                    foreach (var box in Ui.All(selector).OfType<CheckBox>()) box.Checked = box.Text != "History";
                    Ui.All(selector).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
                });
                Ui.Until(() => Ui.Shown("Cleanup will proceed with selected items."), "the cleanup");
                Assert.All(junk.Where(j => j.Key != "History").SelectMany(j => j.Value), f => Assert.False(File.Exists(f), f));
                Assert.True(junk["History"].All(File.Exists));
            }
            finally
            {
                Ui.Run(() => { if (toggle.Text == "Turn On") Ui.Click(toggle); }); // the schedule off again
            }
            Assert.Equal("false", XDocument.Parse(File.ReadAllText(ScheduleXml)).Root.Element("Enabled").Value);
        }
    }
}
