using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using DORMEVEL.WinForms;
using Xunit;

namespace DORMEVEL.Tests
{
    public class ScheduleTests
    {
        const string ScheduleXml = @"C:\ProgramData\EltavikAV\ScanSchedule.xml";
        static readonly string PolicyJson = Path.Combine("server", "policy.json");

        static Control Row(MainForm main) =>
            Ui.All(main).FirstOrDefault(c => c.Tag as string == "Scheduled Scans" && c.GetType().Name == "RoundButton");

        static frmScheduleScan Open(MainForm main)
        {
            Ui.Run(() => Ui.Click(Row(main)));
            return Ui.Run(() => Ui.All(main).OfType<frmScheduleScan>().Single());
        }

        [Fact]
        public void The_users_schedule_is_saved_and_applied_and_the_servers_locked_schedule_starts_a_quick_scan_at_its_minute()
        {
            var main = App.Main;
            string policy = File.ReadAllText(PolicyJson);
            try
            {
                Ui.Until(() => Row(main)?.Text == "Off", "the server's policy without a schedule");

                // The user's weekly scan on the page, about three hours ahead (the picker goes in 5-minute steps).
                var now = DateTime.Now;
                var slot = now.Date.AddHours(now.Hour + 3).AddMinutes(now.Minute / 5 * 5);
                var page = Open(main);
                Ui.Run(() =>
                {
                    var combos = Ui.All(page).OfType<ComboBox>().ToList();
                    combos.Single(c => c.Items.Contains("Weekly")).SelectedItem = "Weekly";
                    combos.Single(c => c.Items.Contains("12")).SelectedItem = (slot.Hour % 12 == 0 ? 12 : slot.Hour % 12).ToString("D2");
                    combos.Single(c => c.Items.Contains("55")).SelectedItem = slot.Minute.ToString("D2");
                    Ui.All(page).OfType<RadioButton>().Single(r => r.Text == (slot.Hour < 12 ? "AM" : "PM")).Checked = true;
                    Ui.All(page).OfType<CheckBox>().ElementAt((int)slot.DayOfWeek).Checked = true;
                    ((Button)Ui.All(page).First(c => c.Text == "Apply")).PerformClick();
                });
                var root = XDocument.Parse(File.ReadAllText(ScheduleXml)).Root;
                Assert.Equal("true", root.Element("Enabled").Value);
                Assert.Equal(slot, DateTime.Parse(root.Element("NextScan").Value));
                Assert.Equal("Weekly", root.Element("CustomSchedule").Element("Frequency").Value);
                Assert.Equal(slot.ToString("HH:mm"), root.Element("CustomSchedule").Element("Time").Value);
                Assert.Equal(new[] { slot.DayOfWeek.ToString() }, root.Descendants("Day").Where(d => (string)d.Attribute("set") == "true").Select(d => (string)d.Attribute("name")));
                Assert.Contains($"Next scheduled scan: {slot:dddd, d MMMM yyyy h:mm tt}", Ui.Run(() => Ui.All(page).Select(c => c.Text).ToList()));
                Ui.Until(() => Row(main)?.Text == "On", "the user's schedule applied");

                // The server takes the schedule over: a daily scan at the next minute, not to be overridden.
                var at = DateTime.Now.AddMinutes(1);
                string locked = Regex.Replace(policy, "\"allowClientOverride\":\\s*true", "\"allowClientOverride\": false");
                locked = Regex.Replace(locked, "\"ScheduledScanType\":\\s*\"[^\"]*\"", "\"ScheduledScanType\": \"Daily\"");
                locked = Regex.Replace(locked, "\"ScheduledScanTime\":\\s*[^,]*", $"\"ScheduledScanTime\": \"{at:HH:mm}\"");
                File.WriteAllText(PolicyJson, locked);
                Ui.Until(() => main.ActivePolicy?.allowClientOverride == false, "the locked policy");
                // The page opened before the lock saves nothing on Apply.
                string before = File.ReadAllText(ScheduleXml);
                Ui.Run(() =>
                {
                    Ui.All(page).OfType<ComboBox>().Single(c => c.Items.Contains("Weekly")).SelectedItem = "Daily";
                    ((Button)Ui.All(page).First(c => c.Text == "Apply")).PerformClick();
                });
                Assert.True(Ui.Shown("does not allow custom scheduling"));
                Assert.Equal(before, File.ReadAllText(ScheduleXml));
                page = Open(main);
                Assert.Contains(Ui.Run(() => Ui.All(page).Select(c => c.Text).ToList()), t => t.Contains("managed by administrator policy"));
                Assert.False(Ui.Run(() => Ui.All(page).First(c => c.Text == "Apply").Enabled));

                lock (Ui.Dialogs) Ui.Dialogs.Clear();
                var pnlMain = Ui.Run(() => main.Controls.Find("pnlMain", true).Single());
                Ui.Until(() => pnlMain.Controls.OfType<frmScan>().Any(s => Ui.All(s).Any(c => c.Text == "Quick Scan")), "the scheduled quick scan", 100000);
                Assert.Equal(at.ToString("HH:mm"), DateTime.Now.ToString("HH:mm"));
                Ui.Until(() => Ui.Shown("Scan Completed!"), "the quick scan's result", 120000);
            }
            finally
            {
                File.WriteAllText(PolicyJson, policy);
                File.Delete(ScheduleXml);
            }
            Ui.Until(() => main.ActivePolicy?.allowClientOverride == true, "the policy unlocked again");
        }

        static XElement Saved() => XDocument.Parse(File.ReadAllText(ScheduleXml)).Root;

        static void Apply(Control page) => ((Button)Ui.All(page).First(c => c.Text == "Apply")).PerformClick();

        [Fact]
        public void Apply_saves_the_shown_default_time_a_preset_and_the_off_state_and_the_page_shows_the_saved_schedule_again()
        {
            var main = App.Main;
            try
            {
                // The default time, 04:00 AM.
                var page = Open(main);
                Ui.Run(() => Apply(page));
                Assert.Equal("04:00", Saved().Element("CustomSchedule").Element("Time").Value);
                // The switch, wider than its default size, draws its knob at the pill's right end.
                Ui.Run(() =>
                {
                    var toggle = Ui.All(page).First(c => c.Text == "Turn Off");
                    using var bmp = new Bitmap(toggle.Width, toggle.Height);
                    toggle.DrawToBitmap(bmp, new Rectangle(Point.Empty, toggle.Size));
                    Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(toggle.Width - 8, toggle.Height / 2).ToArgb());
                });

                // A preset: its day and time, weekly.
                Ui.Run(() =>
                {
                    Ui.All(page).OfType<RadioButton>().Single(r => r.Text == "Select preset schedule").Checked = true;
                    Ui.All(page).OfType<ComboBox>().Single(c => c.Items.Contains("Every Wednesday 4:00 AM")).SelectedItem = "Every Wednesday 4:00 AM";
                    Apply(page);
                });
                var wednesday = DateTime.Today.AddDays(((int)DayOfWeek.Wednesday - (int)DateTime.Today.DayOfWeek + 7) % 7).AddHours(4);
                if (wednesday <= DateTime.Now) wednesday = wednesday.AddDays(7);
                Assert.Equal(wednesday, DateTime.Parse(Saved().Element("NextScan").Value));
                Assert.Equal("Weekly", Saved().Element("CustomSchedule").Element("Frequency").Value);
                Assert.Equal("04:00", Saved().Element("CustomSchedule").Element("Time").Value);
                Assert.Equal(new[] { "Wednesday" }, Saved().Descendants("Day").Where(d => (string)d.Attribute("set") == "true").Select(d => (string)d.Attribute("name")));

                // A schedule of the user's own, shown again on the page opened anew, and applied again unchanged.
                int hour = (DateTime.Now.Hour + 6) % 24;
                Ui.Run(() =>
                {
                    Ui.All(page).OfType<RadioButton>().Single(r => r.Text == "Create my own schedule").Checked = true;
                    var combos = Ui.All(page).OfType<ComboBox>().ToList();
                    combos.Single(c => c.Items.Contains("Monthly")).SelectedItem = "Monthly";
                    combos.Single(c => c.Items.Contains("12")).SelectedItem = (hour % 12 == 0 ? 12 : hour % 12).ToString("D2");
                    combos.Single(c => c.Items.Contains("55")).SelectedItem = "35";
                    Ui.All(page).OfType<RadioButton>().Single(r => r.Text == (hour < 12 ? "AM" : "PM")).Checked = true;
                    var days = Ui.All(page).OfType<CheckBox>().ToList();
                    days[1].Checked = days[5].Checked = true;
                    Apply(page);
                });
                string saved = Saved().Element("CustomSchedule").ToString();
                page = Open(main);
                Ui.Run(() => Apply(page));
                Assert.Equal(saved, Saved().Element("CustomSchedule").ToString());

                // Turned off, and the off state applied.
                Ui.Run(() =>
                {
                    Ui.Click(Ui.All(page).First(c => c.Text == "Turn Off"));
                    Assert.True(Ui.All(page).First(c => c.Text == "Apply").Enabled);
                    Apply(page);
                });
                Assert.Equal("false", Saved().Element("Enabled").Value);
            }
            finally
            {
                File.Delete(ScheduleXml);
            }
            Ui.Until(() => Row(main)?.Text == "Off", "the server's policy without a schedule again");
        }
    }
}
