/*
 * Builds a settings page that schedules cleanup of temporary files, the Recycle Bin, browser
 * history and cookies, and stores that schedule in an XML file under ProgramData. The
 * constructor's order matters. It loads the feature settings first. InitializeComponent then
 * creates the header and the grpSchedule container, and SchedulerAdd fills that container.
 * LoadScanSchedule copies the XML into those controls, and only then does the one-minute timer
 * start. Apply turns the controls into a next-run time through GetFrequency, GetSelectedDays,
 * GetSelectedTime and CalculateNextScan, then rewrites the XML. Each timer tick rereads the XML,
 * runs the chosen cleaners when the current minute matches NextScan, and then reloads so that a
 * passed NextScan moves forward.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using DORMEVEL.WinForms.Editable;
using DORMEVEL.WinForms.Feature;
using DORMEVEL.WinForms.Helper;
using DORMEVEL.WinForms.UserControls;

namespace DORMEVEL.WinForms
{
    /// <summary>
    /// Page state lives in the control fields below; xmlPath, declared further down, is the one
    /// file that every schedule method reads or writes.
    /// </summary>
    public class frmTrackerRemover : UserControl
    {
        // Top panel
        private Timer autoScanTimer;
/// <summary>
/// This is the WinForms Timer, so Tick runs on the UI thread and can touch controls directly. It is
/// started last in the constructor, after LoadScanSchedule has filled the controls the tick path
/// relies on.
/// </summary>
private void InitializeAutoScanTimer()
{
    autoScanTimer = new Timer();
    autoScanTimer.Interval = 60000; // Check every 1 minute
    autoScanTimer.Tick += AutoScanTimer_Tick;
    autoScanTimer.Start();
}
        private RoundedPanel pnlHeader;
        private RoundedPanel grpSchedule;
        private RoundedPanel pnlScheduledStatus;
        private RoundedPanel pnlScheduleConfig;
        private Label lblTitle, lblDetails,lblSchedule;
        private RoundButton btnGetStarted, btnApply;
        private RoundedRadioButton btnTurnOff;
        private CheckBox chkTempFiles, chkCookies, chkRecycleBin, chkHistory;
        private Label lblScheduledTitle, lblNextScan, lblScheduleTitle, lblScheduleDesc;
        private RadioButton rdoPreset, rdoCustom;
        /// <summary>
        /// Index 0 is AM and index 1 is PM; GetSelectedTime reads only index 1.
        /// </summary>
        private RadioButton[] rdoAmPm;
        private ComboBox cmbSchedule, cmbPresetSchedule, cmbFrequency, cmbHour, cmbMinute;
        private List<FeatureSetting> _featureSettings;
        private MainForm _mainForm;
        /// <summary>
        /// Seven toggle buttons indexed Sunday (0) to Saturday (6), the same order GetSelectedDays
        /// and LoadScanSchedule use.
        /// </summary>
        private CheckBox[] dayCheckboxes;
        private Panel pnlAmPm;
        /// <summary>
        /// Each step appends a progress line to the log, so the last line before an error entry
        /// shows which step failed. The exception is rethrown after logging, so construction still
        /// fails.
        /// </summary>
        public frmTrackerRemover()
        {
            try
            {
                Directory.CreateDirectory(@"C:\DORMEVEL");
                File.AppendAllText(@"C:\DORMEVEL\stats.log", $"{DateTime.Now} TrackerRemover: Constructor entered\n");
                // Settings are seeded and loaded before SchedulerAdd, which reads _featureSettings
                // to choose the initial on/off button state.
                FeatureSettingsManager.SeedDefaultsIfMissing();
                File.AppendAllText(@"C:\DORMEVEL\stats.log", $"{DateTime.Now} TrackerRemover: Seed defaults done\n");
                _featureSettings = FeatureSettingsManager.Load();
                File.AppendAllText(@"C:\DORMEVEL\stats.log", $"{DateTime.Now} TrackerRemover: Load feature settings done\n");
                InitializeComponent();
                File.AppendAllText(@"C:\DORMEVEL\stats.log", $"{DateTime.Now} TrackerRemover: InitializeComponent done\n");
                // SchedulerAdd must follow InitializeComponent because it adds its panels to
                // grpSchedule. LoadScanSchedule must follow SchedulerAdd because it writes into
                // the checkboxes, combos and labels created there.
                SchedulerAdd();
                File.AppendAllText(@"C:\DORMEVEL\stats.log", $"{DateTime.Now} TrackerRemover: SchedulerAdd done\n");
                LoadScanSchedule();
                File.AppendAllText(@"C:\DORMEVEL\stats.log", $"{DateTime.Now} TrackerRemover: LoadScanSchedule done\n");
                InitializeAutoScanTimer();
                File.AppendAllText(@"C:\DORMEVEL\stats.log", $"{DateTime.Now} TrackerRemover: InitializeAutoScanTimer done\n");
                btnApply.Click += btnApply_Click;
                File.AppendAllText(@"C:\DORMEVEL\stats.log", $"{DateTime.Now} TrackerRemover: Event subscriptions done\n");
            }
            catch (Exception ex)
            {
                File.AppendAllText(@"C:\DORMEVEL\stats.log", $"{DateTime.Now} TrackerRemover Constructor Error: {ex}\n");
                throw;
            }
        }
        /// <summary>
        /// Returns without action when the file is missing, Enabled is not true, or NextScan does
        /// not parse. NextScan is stored with the s format and zero seconds, so a run happens only
        /// on a tick inside that exact minute: a NextScan of 04:00 matches ticks from 04:00:00 to
        /// 04:00:59 on that day.
        /// </summary>
        private void AutoScanTimer_Tick(object sender, EventArgs e)
{
    if (!File.Exists(xmlPath)) return;

    var doc = XDocument.Load(xmlPath);
    var root = doc.Root;
    if (!(bool.TryParse(root.Element("Enabled")?.Value, out bool enabled) && enabled)) return;
    if (!DateTime.TryParse(root.Element("NextScan")?.Value, out DateTime nextScan)) return;

    var now = DateTime.Now;
    if (now.Year == nextScan.Year && now.Month == nextScan.Month && now.Day == nextScan.Day &&
        now.Hour == nextScan.Hour && now.Minute == nextScan.Minute)
    {
        
            // The async void call is not awaited, so the tick handler returns while cleaning
            // continues on a pool thread.
            RunTrackRemoverFromXml(root);

    }
}
        /// <summary>
        /// Reads the DataRemoval flags from the document the tick already loaded. A missing element
        /// counts as false, while a value bool.Parse does not accept throws before any cleaning
        /// starts.
        /// </summary>
        private async void RunTrackRemoverFromXml(XElement root)
{
    var removalElem = root.Element("DataRemoval");
    bool removeTempFiles = bool.Parse(removalElem?.Element("TemporaryFiles")?.Value ?? "false");
    bool removeRecycleBin = bool.Parse(removalElem?.Element("RecycleBin")?.Value ?? "false");
    bool removeBrowserHistory = bool.Parse(removalElem?.Element("BrowserHistory")?.Value ?? "false");
    bool removeCookiesTrackers = bool.Parse(removalElem?.Element("CookiesAndTrackers")?.Value ?? "false");

    // Build selected items list
    var selected = new List<string>();
    // Items always run in this fixed order, whatever the element order in the file; the names
    // added here are the keys of the switch below.
    if (removeTempFiles) selected.Add("Temporary Files");
    if (removeRecycleBin) selected.Add("Recycle Bin");
    if (removeBrowserHistory) selected.Add("History");
    if (removeCookiesTrackers) selected.Add("Cookies");

    // The cleaners run on a thread-pool thread so the UI stays responsive. After the await,
    // execution resumes on the UI thread, which lets LoadScanSchedule update controls.
    await Task.Run(() =>
    {
        foreach (var item in selected)
        {
            // Each item has its own try, so a failure in one cleaner is swallowed and the
            // remaining items still run.
            try
            {
                // Reset is called once per item, before that item's own steps.
                SystemCleaner.Reset();
                // Browsers are closed only before the History and Cookies steps; Temporary Files
                // and Recycle Bin run without this call.
                if (item == "Cookies" || item == "History")
                    ProcessUtils.CloseKnownBrowsers(true, 3000);

                switch (item)
                {
                    case "Temporary Files":
                        SystemCleaner.ClearTemp();
                        break;
                    case "Recycle Bin":
                        SystemCleaner.ClearRecycleBin();
                        break;
                    case "History":
                        SystemCleaner.ClearHistory(true);
                        break;
                    case "Cookies":
                        SystemCleaner.ClearCookies(true);
                        break;
                }
            }
            catch { }
        }
    });

    // By now the clock is past the zero-second NextScan. LoadScanSchedule therefore sees an
    // enabled, passed schedule, computes the following run and saves it, and later ticks match the
    // new time.
    this.LoadScanSchedule();
}

        /// <summary>
        /// Shows the item selector as a modal dialog and shows a message only when it closes with
        /// OK; the using block disposes the dialog either way.
        /// </summary>
        private void btnGetStarted_Click(object sender, EventArgs e)
        {
            using (var selector = new frmItemSelector())
            {
                if (selector.ShowDialog() == DialogResult.OK)
                {
                    MessageBox.Show("Cleanup will proceed with selected items.", "Tracker Remover", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        private void BtnTurnOff_Click(object sender, EventArgs e)
        {
            btn_TurnON_OFF();
        }

        /// <summary>
        /// The button text holds the current state: "Turn On" means enabled, as LoadScanSchedule
        /// sets it, so a click turns the schedule off. "Turn Off" means disabled, so a click turns
        /// it on.
        /// </summary>
        private void btn_TurnON_OFF()
        {
            bool isTurningOff = btnTurnOff.Text != "Turn Off";
            // Turning off writes a file with only Enabled and CreatedOn, which replaces every
            // stored schedule and removal setting; later loads fall back to defaults for the
            // missing elements. Turning on writes nothing, so the schedule is active on disk only
            // after Apply.
            if (isTurningOff)
            {
                // Only save enabled=false immediately if turning off
                XDocument doc = new XDocument(
                    new XElement("ScanSchedule",
                        new XElement("Enabled", false),
                        new XElement("CreatedOn", DateTime.Now.ToString("s"))
                    )
                );
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(xmlPath)));
                doc.Save(xmlPath);
            }

            // Update UI
            string scheduleType = rdoPreset.Checked ? "Preset" : "Custom";
            // The next run is computed in both cases, though only the On branch below shows it.
            string frequency = GetFrequency();
            var selectedDays = GetSelectedDays();
            TimeSpan time = GetSelectedTime();
            DateTime nextScan = CalculateNextScan(scheduleType, frequency, selectedDays, time);

            lblScheduledTitle.Text = isTurningOff
                ? "Scheduled Tracker Remover: Off"
                : "Scheduled Tracker Remover: On";

            lblNextScan.Text = isTurningOff
                ? "Next scheduled scan: Disabled"
                : $"Next scheduled scan: {nextScan:dddd, d MMMM yyyy h:mm tt}";

            // Flips the text so the next click takes the other branch; btnApply_Click reads this
            // same text to decide which Enabled value to save.
            btnTurnOff.Text = isTurningOff ? "Turn Off" : "Turn On";

            // Don't save new schedule here!
            ToggleScheduleControls(isTurningOff);
        }

        /// <summary>
        /// Disabling the panel disables every control inside it, so the whole schedule editor locks
        /// while the schedule is off.
        /// </summary>
        private void ToggleScheduleControls(bool turningOff)
        {
            bool enableConfig = !turningOff;
            pnlScheduleConfig.Enabled = enableConfig;
        }


   

        /// <summary>
        /// Saves the full schedule from the current controls, Enabled included, which is true only
        /// while the button reads "Turn On". Only lblNextScan is refreshed; lblScheduledTitle keeps
        /// its text.
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e)
        {
            bool isScheduleEnabled = btnTurnOff.Text == "Turn On";
            string scheduleType = rdoPreset.Checked ? "Preset" : "Custom";
            string frequency = GetFrequency();
            List<(string, bool)> selectedDays = GetSelectedDays();
            TimeSpan time = GetSelectedTime();
            DateTime nextScan = CalculateNextScan(scheduleType, frequency, selectedDays, time);

            SaveScanScheduleXml(
                isScheduleEnabled,
                nextScan,
                scheduleType,
                frequency,
                selectedDays,
                time,
                chkTempFiles.Checked,
                chkRecycleBin.Checked,
                chkHistory.Checked,
                chkCookies.Checked
            );

            lblNextScan.Text = $"Next scheduled scan: {nextScan:dddd, d MMMM yyyy h:mm tt}";
        }
        /// <summary>
        /// Turns the 12-hour pickers into a 24-hour TimeSpan: 4 PM gives 16:00, 12 PM stays 12:00,
        /// and 12 AM becomes 00:00. It throws if either combo has no selected item.
        /// </summary>
        private TimeSpan GetSelectedTime()
        {
            int hour = int.Parse(cmbHour.SelectedItem.ToString());
            int minute = int.Parse(cmbMinute.SelectedItem.ToString());
            bool isPM = rdoAmPm[1].Checked;

            if (isPM && hour < 12) hour += 12;
            if (!isPM && hour == 12) hour = 0;

            return new TimeSpan(hour, minute, 0);
        }
        /// <summary>
        /// Pairs each day button with its full day name by index, Sunday first, and returns all
        /// seven entries, checked or not. The names must match DayOfWeek names, because
        /// CalculateNextScan parses them with Enum.Parse and LoadScanSchedule finds them with
        /// Array.IndexOf.
        /// </summary>
        private List<(string DayName, bool IsChecked)> GetSelectedDays()
        {
            string[] weekDays = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
            var selectedDays = new List<(string, bool)>();
            for (int i = 0; i < dayCheckboxes.Length; i++)
                selectedDays.Add((weekDays[i], dayCheckboxes[i].Checked));
            return selectedDays;
        }
        /// <summary>
        /// Maps the UI choice to the frequency codes that CalculateNextScan and the XML use. For a
        /// preset, only the first-Thursday label yields FirstWeek and the other presets report
        /// Weekly; CalculateNextScan takes preset dates from the label rather than from this code.
        /// Any custom text outside the four known ones, or no selection, becomes Weekly.
        /// </summary>
        private string GetFrequency()
        {
            if (rdoPreset.Checked)
            {
                var presetLabel = cmbPresetSchedule.SelectedItem?.ToString() ?? "";
                return presetLabel == "The first Thursday of each month at 5:20 AM" ? "FirstWeek" : "Weekly";
            }
            var freq = cmbFrequency.SelectedItem?.ToString() ?? "Every week";
            return freq switch
            {
                "The first week of each month" => "FirstWeek",
                "The second week of each month" => "SecondWeek",
                "Every week" => "Weekly",
                "Every other week" => "EveryOtherWeek",
                _ => "Weekly"
            };
        }
        /// <summary>
        /// Adding 7 before the modulo keeps daysToAdd in 0..6 when the target comes earlier in the
        /// week; from a Monday with target Wednesday it is (3 - 1 + 7) % 7 = 2. From Wednesday
        /// 10:00 with target Wednesday 04:24, daysToAdd is 0, and 04:24 today is not after from, so
        /// a week is added.
        /// </summary>
        private DateTime GetNextWeekday(DateTime from, DayOfWeek targetDay, TimeSpan time)
        {
            int daysToAdd = ((int)targetDay - (int)from.DayOfWeek + 7) % 7;
            var candidate = from.Date.AddDays(daysToAdd) + time;
            if (candidate <= from)
                candidate = candidate.AddDays(7);
            return candidate;
        }

        /// <summary>
        /// Presets are recognised by the day and time words in their label and use fixed times, so
        /// the time argument only affects custom schedules.
        /// </summary>
        private DateTime CalculateNextScan(string scheduleType, string frequency, List<(string, bool)> selectedDays, TimeSpan time)
        {
            DateTime now = DateTime.Now;

            if (scheduleType == "Preset")
            {
                string presetLabel = cmbPresetSchedule.SelectedItem?.ToString() ?? "";
                // Wednesday preset: the next Wednesday at 04:24, today included if that time is
                // still ahead.
                if (presetLabel.Contains("Wednesday") && presetLabel.Contains("4:24"))
                    return GetNextWeekday(now, DayOfWeek.Wednesday, new TimeSpan(4, 24, 0));
                // Sunday preset: the second Sunday of next month at 04:19.
                if (presetLabel.Contains("Sunday") && presetLabel.Contains("4:19"))
                    return GetNthWeekdayOfNextMonth(DayOfWeek.Sunday, 2, new TimeSpan(4, 19, 0));
                if (presetLabel.Contains("Thursday") && presetLabel.Contains("5:20"))
                    return GetNthWeekdayOfNextMonth(DayOfWeek.Thursday, 1, new TimeSpan(5, 20, 0));
                // A label matching none of the three, including no selection, gives tomorrow at
                // 04:24.
                return now.AddDays(1).Date + new TimeSpan(4, 24, 0);
            }

            // The list keeps the Sunday-first order of GetSelectedDays, so First() below is the
            // earliest checked day in that order; with Monday and Friday checked it is Monday.
            // With no day checked, the result is tomorrow at the chosen time.
            var checkedDays = selectedDays.Where(d => d.Item2).Select(d => (DayOfWeek)Enum.Parse(typeof(DayOfWeek), d.Item1)).ToList();
            if (checkedDays.Count == 0)
                return now.AddDays(1).Date + time;

            switch (frequency)
            {
                case "Weekly":
                    // Weekly begins its search today and can return a time later today, while
                    // EveryOtherWeek begins seven days from now, so a run is followed two weeks later.
                    return GetNextCustomDay(now, checkedDays, time);
                case "EveryOtherWeek":
                    return GetNextCustomDay(now.AddDays(7), checkedDays, time);
                case "FirstWeek":
                    // First and second week mean the first or second occurrence, in next month, of
                    // the earliest checked day; any other checked days are not used.
                    return GetNthWeekdayOfNextMonth(checkedDays.First(), 1, time);
                case "SecondWeek":
                    return GetNthWeekdayOfNextMonth(checkedDays.First(), 2, time);
                default:
                    // Unknown frequency codes fall back to tomorrow at the chosen time.
                    return now.AddDays(1).Date + time;
            }
        }
        private DateTime GetNextCustomDay(DateTime from, List<DayOfWeek> days, TimeSpan time)
        {
            // This looks two weeks ahead from from and returns the first checked day whose time is
            // after from. If none qualifies, it returns the day after from.
            for (int i = 0; i < 14; i++)
            {
                // Example: from Friday 09:00 with Friday checked and 04:00 chosen, i = 0 gives
                // Friday 04:00, which is not after from, so the search continues to the next
                // Friday 04:00 at i = 7.
                var date = from.Date.AddDays(i);
                if (days.Contains(date.DayOfWeek))
                {
                    var result = date.Date + time;
                    if (result > from)
                        return result;
                }
            }
            // Reached only when days is empty: for any listed weekday, its second occurrence
            // within the 14 days lies past from.
            return from.AddDays(1).Date + time;
        }
        /// <summary>
        /// Always searches the calendar month after the current one, even if this month's matching
        /// day is still ahead. Day 1 is built before AddMonths, so December rolls over to January
        /// of the next year. The fallback to the 1st is reached only when the month has fewer than
        /// weekNumber matching days, which cannot happen for 1 or 2.
        /// </summary>
        private DateTime GetNthWeekdayOfNextMonth(DayOfWeek targetDay, int weekNumber, TimeSpan time)
        {
            var firstOfNextMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(1);
            int count = 0;
            for (int i = 0; i < 31; i++)
            {
                var date = firstOfNextMonth.AddDays(i);
                // Stops at the first day of the following month, so the loop ends early in months
                // shorter than 31 days.
                if (date.Month != firstOfNextMonth.Month) break;
                if (date.DayOfWeek == targetDay)
                {
                    count++;
                    if (count == weekNumber)
                        return date.Date + time;
                }
            }
            return firstOfNextMonth.Date + time;
        }
        /// <summary>
        /// Writes a complete document each time and replaces the file. The parent folder is created
        /// first, so the very first save works.
        /// </summary>
        private void SaveScanScheduleXml(
            bool enabled, DateTime nextScan, string scheduleType, string frequency,
            List<(string DayName, bool IsChecked)> days, TimeSpan time,
            bool removeTempFiles, bool removeRecycleBin, bool removeBrowserHistory, bool removeCookiesTrackers)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(xmlPath)));

            XElement scheduleElem;
            if (scheduleType == "Preset")
            {
                // With no preset selected, the first-Thursday label is stored.
                string label = cmbPresetSchedule.SelectedItem?.ToString() ?? "The first Thursday of each month at 5:20 AM";
                scheduleElem = new XElement("PresetSchedule",
                    new XElement("Label", label),
                    new XElement("Time", time.ToString("hh\\:mm"))
                );
            }
            else
            {
                // All seven days are written with a lowercase set attribute, checked or not, so
                // LoadScanSchedule can restore every button.
                scheduleElem = new XElement("CustomSchedule",
                    new XElement("Frequency", frequency),
                    new XElement("Days",
                        days.Select(d => new XElement("Day",
                            new XAttribute("name", d.DayName),
                            new XAttribute("set", d.IsChecked.ToString().ToLower())))),
                    new XElement("Time", time.ToString("hh\\:mm"))
                );
            }

            // NextScan uses the sortable s format without an offset; the tick and LoadScanSchedule
            // parse it back and compare it directly with DateTime.Now. Time uses TimeSpan hours,
            // so 4:05 PM is written as 16:05.
            XDocument doc = new XDocument(
                new XElement("ScanSchedule",
                    new XElement("Enabled", enabled),
                    new XElement("NextScan", nextScan.ToString("s")),
                    new XElement("ScheduleType", scheduleType),
                    scheduleElem,
                    new XElement("DataRemoval",
                        new XElement("TemporaryFiles", removeTempFiles.ToString().ToLower()),
                        new XElement("RecycleBin", removeRecycleBin.ToString().ToLower()),
                        new XElement("BrowserHistory", removeBrowserHistory.ToString().ToLower()),
                        new XElement("CookiesAndTrackers", removeCookiesTrackers.ToString().ToLower())
                    ),
                    new XElement("CreatedOn", DateTime.Now.ToString("s"))
                )
            );
            doc.Save(xmlPath);
        }
        /// <summary>
        /// Copies the saved schedule into the controls. When an enabled schedule's NextScan has
        /// passed, it computes the next one and saves it. Runs from the constructor and after every
        /// automatic run.
        /// </summary>
        private void LoadScanSchedule()
        {
            // A missing file is first created with a disabled Custom weekly schedule on Sunday at
            // 04:00 and no removal items, so the load below always finds a file.
            if (!File.Exists(xmlPath))
            {
                var defaultNextScan = DateTime.Now.AddDays(1).Date + new TimeSpan(4, 0, 0);
                var defaultDays = new List<(string, bool)> {
            ("Sunday", true), ("Monday", false), ("Tuesday", false), ("Wednesday", false),
            ("Thursday", false), ("Friday", false), ("Saturday", false)
        };
                SaveScanScheduleXml(
                    false, defaultNextScan, "Custom", "Weekly", defaultDays,
                    new TimeSpan(4, 0, 0), false, false, false, false
                );
            }

            var doc = XDocument.Load(xmlPath);
            var root = doc.Root;
            bool enabled = bool.TryParse(root.Element("Enabled")?.Value, out bool parsedEnabled) && parsedEnabled;
            // A missing or unparsable NextScan becomes now, which the check at the end treats as
            // passed once the clock has moved on.
            DateTime nextScan = DateTime.TryParse(root.Element("NextScan")?.Value, out DateTime parsedNext) ? parsedNext : DateTime.Now;
            string scheduleType = root.Element("ScheduleType")?.Value ?? "Custom";

            // UI Initialization
            btnTurnOff.Text = enabled ? "Turn On" : "Turn Off";

            
            // These values replace the state SchedulerAdd took from the feature settings, so the
            // XML Enabled flag decides the button.
            btnTurnOff.Checked = enabled;

            // Set top human-readable title/time
            lblScheduledTitle.Text = enabled ? "Scheduled Tracker Remover: On" : "Scheduled Tracker Remover: Off";
            lblNextScan.Text = enabled
                ? $"Next scheduled Tracker Remover: {nextScan:dddd, d MMMM yyyy h:mm tt}"
                : "Next scheduled Tracker Remover: Disabled";

            // Set schedule option radio buttons
            rdoPreset.Checked = (scheduleType == "Preset");
            // Loading a Preset schedule changes rdoPreset to checked, which raises
            // RdoPreset_CheckedChanged and switches which controls are editable.
            rdoCustom.Checked = (scheduleType == "Custom");

            // Enable/disable schedule config panel
            pnlScheduleConfig.Enabled = enabled;

            // Always ensure dropdowns are populated before setting .SelectedItem or .SelectedIndex!
            cmbFrequency.Items.Clear();
            // Replaces the Daily/Weekly/Monthly items added by SchedulerAdd with the four texts
            // GetFrequency maps. This also clears the selection, which the Custom branch below
            // sets again.
            cmbFrequency.Items.AddRange(new string[] {
        "The first week of each month",
        "The second week of each month",
        "Every week",
        "Every other week"
    });

            // Removal checkboxes
            var removalElem = root.Element("DataRemoval");
            // Missing flags load as false; these checkboxes are what Apply saves next.
            chkTempFiles.Checked = bool.Parse(removalElem?.Element("TemporaryFiles")?.Value ?? "false");
            chkRecycleBin.Checked = bool.Parse(removalElem?.Element("RecycleBin")?.Value ?? "false");
            chkHistory.Checked = bool.Parse(removalElem?.Element("BrowserHistory")?.Value ?? "false");
            chkCookies.Checked = bool.Parse(removalElem?.Element("CookiesAndTrackers")?.Value ?? "false");

            // Schedule Config Initialization
            string timeStr = "04:00"; // default

            if (scheduleType == "Preset")
            {
                string presetLabel = root.Element("PresetSchedule")?.Element("Label")?.Value ?? "";
                // The stored preset time comes from the hour and minute pickers at save time, not
                // from the label.
                timeStr = root.Element("PresetSchedule")?.Element("Time")?.Value ?? "05:20";
                cmbPresetSchedule.SelectedItem = presetLabel;
                if (TimeSpan.TryParse(timeStr, out TimeSpan pTime))
                {
                    // Converts 24-hour time back to the 12-hour pickers: 16:05 gives "04", "05"
                    // and PM, and 00:30 gives "12" and AM.
                    int hour = pTime.Hours % 12; if (hour == 0) hour = 12;
                    cmbHour.SelectedItem = hour.ToString("D2");
                    cmbMinute.SelectedItem = pTime.Minutes.ToString("D2");
                    rdoAmPm[0].Checked = pTime.Hours < 12; rdoAmPm[1].Checked = pTime.Hours >= 12;
                }
                // Clear custom day selection UI
                foreach (var cb in dayCheckboxes) { cb.Checked = false; cb.BackColor = Color.White; cb.ForeColor = Color.Gray; }
            }
            else // Custom
            {
                string freqValue = root.Element("CustomSchedule")?.Element("Frequency")?.Value ?? "Weekly";
                timeStr = root.Element("CustomSchedule")?.Element("Time")?.Value ?? "04:00";

                var daysElem = root.Element("CustomSchedule")?.Element("Days")?.Elements("Day");
                // Reverses the GetFrequency mapping from stored codes to display texts; unknown
                // codes show as Every week.
                cmbFrequency.SelectedItem = freqValue switch

                {
                    "FirstWeek" => "The first week of each month",
                    "SecondWeek" => "The second week of each month",
                    "EveryOtherWeek" => "Every other week",
                    _ => "Every week"
                };

                if (TimeSpan.TryParse(timeStr, out TimeSpan cTime))
                {
                    int hour = cTime.Hours % 12; if (hour == 0) hour = 12;
                    cmbHour.SelectedItem = hour.ToString("D2");
                    cmbMinute.SelectedItem = cTime.Minutes.ToString("D2");
                    rdoAmPm[0].Checked = cTime.Hours < 12; rdoAmPm[1].Checked = cTime.Hours >= 12;
                }

                // Day selection UI
                string[] weekDays = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
                // Colours are set here by hand because the buttons' Click handlers repaint only on
                // user clicks, not when Checked is set in code. Unknown or missing day names are
                // skipped. Days absent from the file keep their current state, with Sunday checked
                // by default.
                foreach (var dayElem in daysElem ?? Enumerable.Empty<XElement>())
                {
                    string dayName = dayElem.Attribute("name")?.Value;
                    bool set = bool.Parse(dayElem.Attribute("set")?.Value ?? "false");
                    int idx = Array.IndexOf(weekDays, dayName);
                    if (idx >= 0 && idx < dayCheckboxes.Length)
                    {
                        dayCheckboxes[idx].Checked = set;
                        dayCheckboxes[idx].BackColor = set ? Color.FromArgb(16, 185, 129) : Color.White;
                        dayCheckboxes[idx].ForeColor = set ? Color.White : Color.Gray;
                    }
                }
            }

            // If nextScan passed, schedule the next one and update UI
            if (enabled && nextScan < DateTime.Now && TimeSpan.TryParse(timeStr, out TimeSpan scheduledTime)) 
            {
                // The controls were just filled from the file, so GetFrequency and GetSelectedDays
                // reflect it; the stored time is passed instead of the pickers. The result is
                // saved at once so the timer sees the new NextScan.
                string freq = GetFrequency();
                nextScan = CalculateNextScan(scheduleType, freq, GetSelectedDays(), scheduledTime);

                SaveScanScheduleXml(
                    enabled, nextScan, scheduleType, freq, GetSelectedDays(), scheduledTime,
                    chkTempFiles.Checked, chkRecycleBin.Checked, chkHistory.Checked, chkCookies.Checked
                );

                lblNextScan.Text = $"Next scheduled Tracker Remover: {nextScan:dddd, d MMMM yyyy h:mm tt}";
            }
        }


        /// <summary>
        /// Field initialisers run before the constructor body, so the path is set before
        /// LoadScanSchedule or the timer use it.
        /// </summary>
        private readonly string xmlPath = @"C:\ProgramData\EltavikAV\TrackerRemoverSchedule.xml";

        /// <summary>
        /// Builds only the header and the empty grpSchedule container, which SchedulerAdd fills
        /// afterwards. The header is docked at the top at 100 pixels high, and grpSchedule sits at
        /// y = 100 with a size of 1035 by 545, filling the rest of the 1035 by 645 control.
        /// </summary>
        private void InitializeComponent()
        {
            // Top panel
            pnlHeader = new RoundedPanel()
            {
                Dock = DockStyle.Top,
                Height = 100,
                BorderRadius = 16,
                GradientStartColor = Color.FromArgb(240, 253, 250),
                GradientEndColor = Color.White,
                GradientMode = LinearGradientMode.Vertical,
            };

            lblTitle = new Label()
            {
                Text = "Remove unwanted items",
                Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(20, 12),
                AutoSize = true,
                BackColor = Color.Transparent
            };

            lblDetails = new Label()
            {
                Text = "Tracker Remover gets rid of unwanted items like temporary files, history,\ncookies that sites could use to track you online and free up space on your PC.",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(71, 85, 105),
                Location = new Point(20, 46),
                AutoSize = true,
                MaximumSize = new Size(700, 0),
                BackColor = Color.Transparent
            };

            btnGetStarted = new RoundButton()
            {
                Text = "Clean Now",
                Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
                BackColor = Color.FromArgb(16, 185, 129),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(875, 28),
                Size = new Size(120, 40),
                BorderColor = Color.Transparent,
                BorderThickness = 0,
            };
            btnGetStarted.Click += btnGetStarted_Click;

            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Controls.Add(lblDetails);
            pnlHeader.Controls.Add(btnGetStarted);

            // GroupBox
            grpSchedule = new RoundedPanel()
            {
                Location = new Point(0, 100),
                Size = new Size(1035, 545),
                BorderRadius = 20,
                Padding = new Padding(20),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.Black,
                GradientStartColor = Color.Transparent,
                GradientEndColor = Color.Transparent,
                GradientMode = LinearGradientMode.Vertical,
                BackColor = Color.Transparent,
            };

            this.Size = new Size(1035, 645);
            this.Text = "Tracker Remover";
            this.Controls.Add(pnlHeader);
            this.Controls.Add(grpSchedule);

        }

        /// <summary>
        /// Creates the status panel and the schedule panel inside grpSchedule and wires their
        /// events. Texts and states set here are starting values that LoadScanSchedule later
        /// overwrites from the XML.
        /// </summary>
        private void SchedulerAdd()
        {
            pnlScheduledStatus = new RoundedPanel()
            {
                Size = new Size(995, 130),
                Location = new Point(20, 10),
                BorderRadius = 16,
                GradientStartColor = Color.White,
                GradientEndColor = Color.White,
                GradientMode = LinearGradientMode.Vertical,
            };

            lblScheduledTitle = new Label()
            {
                Text = "Scheduled Tracker Remover: On",
                Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold),
                Location = new Point(20, 15),
                ForeColor = Color.FromArgb(15, 23, 42),
                AutoSize = true,
                BackColor = Color.Transparent
            };

            lblNextScan = new Label()
            {
                Text = "Next scheduled Tracker Remover: Thursday, 6 November 2025 5:20 AM",
                Font = new Font("Segoe UI", 9.5f),
                Location = new Point(20, 48),
                ForeColor = Color.FromArgb(71, 85, 105),
                AutoSize = true,
                BackColor = Color.Transparent
            };
            string status = "";
            // Looks up the Tracker Remover status among settings whose category contains Web. The
            // break leaves only the inner loop, so a match in a later group would overwrite
            // status.
            var grouped = _featureSettings
             .GroupBy(f => f.Category)
             .ToList();
            foreach (var group in grouped)
            {
                if (group.Key != null && group.Key.Contains("Web"))
                {
                    foreach (var setting in group)
                    {
                        if (setting.FeatureName == "Tracker Remover")
                        {
                            status = setting.Status;
                            break;
                        }

                    }
                }
            }
            btnTurnOff = new RoundedRadioButton()
            {
                Location = new Point(885, 30),
                Checked = true,
                ForeColor = Color.White,
                Size = new Size(80, 35)
            };
            // Any status other than Off, including none found, starts the button checked and
            // reading Turn On.
            if (status == "Off")
            {
                btnTurnOff.Checked = false;
            }
            else { btnTurnOff.Checked = true;}
            btnTurnOff.Text = btnTurnOff.Checked ? "Turn On" : "Turn Off";
            btnTurnOff.Click += BtnTurnOff_Click;

            chkTempFiles = new CheckBox { Text = "Temporary files" };
            chkRecycleBin = new CheckBox { Text = "Recycle Bin items" };
            chkHistory = new CheckBox { Text = "Browser history" };
            chkCookies = new CheckBox { Text = "Browser cookies and trackers" };

            CheckBox[] checkboxes = { chkTempFiles, chkRecycleBin, chkHistory, chkCookies };
            for (int i = 0; i < checkboxes.Length; i++)
            {
                checkboxes[i].Font = new Font("Segoe UI", 9.5f);
                checkboxes[i].ForeColor = Color.FromArgb(51, 65, 85);
                checkboxes[i].BackColor = Color.Transparent;
                // Four checkboxes in one row at y = 85, 210 pixels apart: x = 30, 240, 450 and
                // 660.
                checkboxes[i].Location = new Point(30 + i * 210, 85);
                checkboxes[i].AutoSize = true;
                pnlScheduledStatus.Controls.Add(checkboxes[i]);
            }

            pnlScheduledStatus.Controls.Add(lblScheduledTitle);
            pnlScheduledStatus.Controls.Add(lblNextScan);
            pnlScheduledStatus.Controls.Add(btnTurnOff);
            grpSchedule.Controls.Add(pnlScheduledStatus);

            btnTurnOff.BackColor = Color.White;
            // Placed 10 pixels below the status panel: 10 + 130 + 10 gives y = 150.
            pnlScheduleConfig = new RoundedPanel()
            {
                Size = new Size(995, 375),
                Location = new Point(20, pnlScheduledStatus.Bottom + 10),
                BorderRadius = 16,
                GradientStartColor = Color.White,
                GradientEndColor = Color.White,
                GradientMode = LinearGradientMode.Vertical,

            };

            lblScheduleTitle = new Label()
            {
                Text = "Schedule your Track Remover",
                Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold),
                Location = new Point(20, 20),
                ForeColor = Color.FromArgb(15, 23, 42),
                AutoSize = true,
                BackColor = Color.Transparent
            };

            lblScheduleDesc = new Label()
            {
                Text = "Decide how often and when you want us to scan, then click Apply.",
                Font = new Font("Segoe UI", 9.5f),
                Location = new Point(20, 52),
                ForeColor = Color.FromArgb(71, 85, 105),
                AutoSize = true,
                BackColor = Color.Transparent
            };

            // Preset option
            rdoPreset = new RadioButton()
            {
                Text = "Select a schedule",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                Location = new Point(10, 100),
                AutoSize = true,
                BackColor = Color.Transparent
            };

            cmbPresetSchedule = new ComboBox()
            {
                Location = new Point(30, 135),
                Size = new Size(400, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.White
            };
            cmbPresetSchedule.Items.AddRange(new[]
            {
            "Every Wednesday at 4:24 AM",
            "Every second Sunday at 4:19 AM",
            "The first Thursday of each month at 5:20 AM"
        });

            // Custom option
            rdoCustom = new RadioButton()
            {
                Text = "Create my own Track Remover schedule",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                Location = new Point(10, 170),
                AutoSize = true,
                Checked = true,
                BackColor = Color.Transparent
            };

            cmbFrequency = new ComboBox()
            {
                Location = new Point(30, 200),
                Size = new Size(400, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.White
            };
            // These items last only until LoadScanSchedule, which runs after this method and
            // replaces them.
            cmbFrequency.Items.AddRange(new[] { "Daily", "Weekly", "Monthly" });
            cmbFrequency.SelectedIndex = 0;

            // Day Checkboxes 
            var weekDays = new[] { "S", "M", "T", "W", "T", "F", "S" };
            // The single letters are labels only; GetSelectedDays maps index 0 to Sunday through
            // index 6 to Saturday.
            dayCheckboxes = new CheckBox[weekDays.Length];
            for (int i = 0; i < weekDays.Length; i++)
            {
                dayCheckboxes[i] = new CheckBox()
                {
                    Text = weekDays[i],
                    Appearance = Appearance.Button,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Size = new Size(25, 25),
                    Location = new Point(30 + i * 28, 240),
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                    BackColor = i == 0 ? Color.FromArgb(16, 185, 129) : Color.White,
                    ForeColor = i == 0 ? Color.White : Color.Gray,
                    Checked = i == 0 // Sunday is checked by default

                };
                // Runs only on user clicks. By then the button-style checkbox has already toggled
                // Checked, so the colour follows the new state.
                dayCheckboxes[i].Click += (sender, e) =>
                {
                    var cb = sender as CheckBox;
                    if (cb.Checked)
                    {
                        cb.BackColor = Color.FromArgb(16, 185, 129);
                        cb.ForeColor = Color.White;
                    }
                    else
                    {
                        cb.BackColor = Color.White;
                        cb.ForeColor = Color.Gray;
                    }
                };
                pnlScheduleConfig.Controls.Add(dayCheckboxes[i]);
            }

            // Time Selection + Ticks inside panel
            cmbHour = new ComboBox
            {
                Font = new Font("Segoe UI", 10f),
                Location = new Point(240, 240),
                Size = new Size(40, 35),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbHour.Items.AddRange(new string[] { "01", "02", "03", "04", "05", "06", "07", "08", "09", "10", "11", "12" });
            // Index 3 is "04", so the default time is 04:00 AM, the same time the default file
            // uses.
            cmbHour.SelectedIndex = 3;

            cmbMinute = new ComboBox
            {
                Font = new Font("Segoe UI", 10f),
                Location = new Point(285, 240),
                Size = new Size(40, 35),
                DropDownStyle = ComboBoxStyle.DropDownList,
            };
            cmbMinute.Items.AddRange(new[] { "00", "05", "10", "15", "20", "25", "30", "35", "40", "45", "50", "55" });
            cmbMinute.SelectedIndex = 0;

            pnlAmPm = new Panel
            {
                Location = new Point(330, 240),
                Size = new Size(100, 30),
                BackColor = Color.Transparent
            };
            string[] amPm = { "AM", "PM" };
            rdoAmPm = new RadioButton[amPm.Length];
            for (int i = 0; i < amPm.Length; i++)
            {
                rdoAmPm[i] = new RadioButton
                {
                    Text = amPm[i],
                    Appearance = Appearance.Button,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Size = new Size(40, 25),
                    Location = new Point(i * 43, 0),
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9f),
                    BackColor = i == 0 ? Color.FromArgb(16, 185, 129) : Color.White,
                    ForeColor = i == 0 ? Color.White : Color.Gray,
                    Checked = i == 0,
                };
                // The AM and PM buttons share the AM/PM panel, so checking one unchecks the other
                // automatically. Only the colours need resetting. As with the day buttons, this
                // runs only on user clicks.
                rdoAmPm[i].Click += (sender, e) =>
                {
                    // Reset all buttons
                    for (int j = 0; j < amPm.Length; j++)
                    {
                        rdoAmPm[j].BackColor = Color.White;
                        rdoAmPm[j].ForeColor = Color.Gray;
                    }

                    // Highlight only the active button
                    ((RadioButton)sender).BackColor = Color.FromArgb(16, 185, 129);
                    ((RadioButton)sender).ForeColor = Color.White;
                };
                pnlAmPm.Controls.Add(rdoAmPm[i]);
            }
            pnlScheduleConfig.Controls.Add(pnlAmPm);

            // Apply Button
            btnApply = new RoundButton
            {
                Text = "Apply",
                Location = new Point(895, 320),
                Size = new Size(80, 35),
                FlatStyle = FlatStyle.Standard,
                BorderThickness = 0,
                BackColor = Color.FromArgb(16, 185, 129),
                ForeColor = Color.White,
                BorderColor = Color.Transparent,
                BorderRadius = 15,
                HoverBackColor = Color.FromArgb(4, 120, 87),
            };
            btnApply.Click += btnApply_Click;

            // Add to panel
            pnlScheduleConfig.Controls.Add(lblScheduleTitle);
            pnlScheduleConfig.Controls.Add(lblScheduleDesc);
            pnlScheduleConfig.Controls.Add(rdoPreset);
            pnlScheduleConfig.Controls.Add(cmbPresetSchedule);
            pnlScheduleConfig.Controls.Add(rdoCustom);
            pnlScheduleConfig.Controls.Add(cmbFrequency);
            pnlScheduleConfig.Controls.Add(cmbHour);
            pnlScheduleConfig.Controls.Add(cmbMinute);
            pnlScheduleConfig.Controls.Add(btnApply);

            grpSchedule.Controls.Add(pnlScheduleConfig);

            // "Turn Off" text means disabled here, so the panel starts disabled only when the
            // status was Off; LoadScanSchedule later sets Enabled from the file.
            pnlScheduleConfig.Enabled = btnTurnOff.Text != "Turn Off";

            // Subscribe to events
            rdoPreset.CheckedChanged += RdoPreset_CheckedChanged;
        }

        /// <summary>
        /// Switches editing between the preset combo alone and the frequency, hour, minute and day
        /// controls. The AM/PM buttons and Apply are left as they are.
        /// </summary>
        private void RdoPreset_CheckedChanged(object sender, EventArgs e)
        {
            bool isPreset = rdoPreset.Checked;

            if (isPreset)
            {
                cmbPresetSchedule.Enabled = true;
                cmbFrequency.Enabled = false;
                cmbHour.Enabled = false;
                cmbMinute.Enabled = false;
                foreach (var cb in dayCheckboxes) cb.Enabled = false;
            }
            else
            {
                cmbPresetSchedule.Enabled = false;
                cmbFrequency.Enabled = true;
                cmbHour.Enabled = true;
                cmbMinute.Enabled = true;
                foreach (var cb in dayCheckboxes) cb.Enabled = true;
            }
        }

    }
}
