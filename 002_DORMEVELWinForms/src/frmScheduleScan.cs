/*
 * Lets the user pick a preset or custom scan schedule, saves it as XML and passes the chosen time,
 * frequency and days to the main form for its background timer. The constructor builds the
 * controls, wires Apply and Turn Off, and then loads any saved schedule into them. If the active
 * policy forbids client override, it disables both buttons and shows a red notice. Apply reads
 * frequency, days and time from the preset combo or the custom controls, works out the next run,
 * checks policy again, saves the XML and notifies the main form. The on/off state lives in
 * isScheduleEnabled, which Turn Off flips and the saved file restores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Xml.Linq;
using DORMEVEL.WinForms.Editable;

namespace DORMEVEL.WinForms
{
    public class frmScheduleScan : UserControl
    {
        /// <summary>
        /// Used for the policy check on Apply, for starting the scheduled scan and for refreshing
        /// policy afterwards.
        /// </summary>
        private MainForm _mainForm;
        private System.ComponentModel.IContainer components;
        private Panel pnlScheduledStatus;
        private Panel pnlScheduleConfig;
        private Panel pnlAmPm;
        private Label lblScheduledTitle;
        private Label lblScheduledDesc;
        private Label lblNextScan;
        private Label lblScheduleTitle;
        private Label lblScheduleDesc;
        private RadioButton rdoPreset;
        private RadioButton rdoCustom;
        private ComboBox cmbPresetSchedule;
        private ComboBox cmbFrequency;
        private ComboBox cmbHour;
        private ComboBox cmbMinute;
        /// <summary>
        /// Index 0 is AM and index 1 is PM; GetSelectedTime and LoadScanSchedule both rely on this
        /// order.
        /// </summary>
        private RadioButton[] rdoAmPm;
        /// <summary>
        /// Sunday first, so each index equals the (int)DayOfWeek value; LoadScanSchedule indexes
        /// the array by that number.
        /// </summary>
        private CheckBox[] dayCheckboxes;
        private RoundedRadioButton btnTurnOff;
        private RoundButton btnApply;
        private readonly string xmlPath = "C:\\ProgramData\\EltavikAV\\ScanSchedule.xml";
        /// <summary>
        /// Starts true to match the designer's "On" title. LoadScanSchedule overwrites it when a
        /// file exists, and Apply saves it as the Enabled element.
        /// </summary>
        private bool isScheduleEnabled = true;

        public frmScheduleScan(MainForm mainForm)
        {
            // Must run first: the handler wiring, LoadScanSchedule and the policy lock all touch
            // controls that are created here.
            InitializeComponent();
            _mainForm = mainForm; 
            btnApply.Click += btnApply_Click;
            btnTurnOff.Click += btnTurnOff_Click;
            // 🔹 Load saved schedule into UI
            LoadScanSchedule();

            // 🔹 Enforce policy lock
            if (mainForm.ActivePolicy != null &&
                mainForm.ActivePolicy.allowClientOverride == false)
            {
                btnApply.Enabled = false;
                btnTurnOff.Enabled = false;

                // Placed at the control's top-left over the status panel; BringToFront keeps it
                // drawn above that panel.
                Label lockLabel = new Label()
                {
                    Text = "🔒 Scheduled scans are managed by administrator policy",
                    ForeColor = System.Drawing.Color.Red,
                    Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold),
                    AutoSize = true,
                    Location = new System.Drawing.Point(10, 5)
                };

                this.Controls.Add(lockLabel);
                lockLabel.BringToFront();
            }
        }

        /// <summary>
        /// The next scan is computed before the policy check, but on denial nothing is saved, shown
        /// or sent to the main form.
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e)
        {
            // Check ON/OFF
            bool isEnabled = isScheduleEnabled;

            // Schedule type
            string scheduleType = rdoPreset.Checked ? "Preset" : "Custom";

            // Frequency
            string frequency = GetFrequency();

            // Days
            var selectedDays = GetSelectedDays();

            // Time
            TimeSpan selectedTime = GetSelectedTime();

            // Calculate next scan
            DateTime nextScan = CalculateNextScan(scheduleType, frequency, selectedDays, selectedTime);

            // 🔒 Policy restriction check 
            if (_mainForm.IsScheduledScanOverrideAllowed() == false)
            {
                MessageBox.Show(
                    "Your organization policy does not allow custom scheduling.",
                    "Policy Restriction",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return;
            }

            // Save XmlFile
            SaveScanScheduleXml(isEnabled, nextScan, scheduleType, frequency, selectedDays, selectedTime);

            // Update UI
            lblNextScan.Text = $"Next scheduled scan: {nextScan:dddd, d MMMM yyyy h:mm tt}";

            // Notify MainForm for background timer
            var activeDays = selectedDays.Where(d => d.Item2).Select(d => d.Item1.Substring(0, 3).ToUpper());
            // Days become upper-case three-letter codes, e.g. Monday and Friday checked gives
            // "MON,FRI"; with no day checked the string is empty.
            string daysString = string.Join(",", activeDays);
            _mainForm.StartScheduledScan(selectedTime, frequency, daysString);

            _mainForm.RefreshPolicy();
        }

        private TimeSpan GetSelectedTime()
        {
            // A preset gives its own time: 5:00 AM for the monthly one, else 4:00 AM.
            if (rdoPreset.Checked) return new TimeSpan(cmbPresetSchedule.SelectedIndex == 2 ? 5 : 4, 0, 0);
            // The hour items are "01" to "12", and the designer preselects "04", so parsing
            // succeeds while an item is selected.
            int hour = int.Parse(cmbHour.SelectedItem.ToString());
            int minute = int.Parse(cmbMinute.SelectedItem.ToString());

            bool isPM = rdoAmPm[1].Checked;

            // Converts the 12-hour picker to 24-hour time: 3 PM becomes 15, 12 PM stays 12, and 12
            // AM becomes 0. rdoAmPm[1] is the PM toggle.
            if (isPM && hour < 12) hour += 12;
            if (!isPM && hour == 12) hour = 0;

            return new TimeSpan(hour, minute, 0);
        }

        private List<(string, bool)> GetSelectedDays()
        {
            // The order must match dayCheckboxes (S M T W T F S, Sunday first). The names must
            // equal DayOfWeek member names because CalculateNextScan passes them to Enum.Parse.
            // A preset sets the day its label names.
            string[] days = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };

            List<(string, bool)> selectedDays = new List<(string, bool)>();
            // Runs seven times, because the checkbox array and the name array both have seven
            // entries in the same order.
            for (int i = 0; i < dayCheckboxes.Length; i++)
            {
                // For a preset, a day is set when its name appears in the preset label, e.g.
                // "Every Wednesday 4:00 AM" sets only Wednesday and "First Thursday every month
                // 5:00 AM" sets only Thursday.
                selectedDays.Add((days[i], rdoPreset.Checked ? $"{cmbPresetSchedule.SelectedItem}".Contains(days[i]) : dayCheckboxes[i].Checked));
            }

            return selectedDays;
        }

        private string GetFrequency()
        {
            // A preset is monthly for its first-Thursday item, else weekly. No selection counts as
            // Weekly; any text not listed falls to Daily.
            if (rdoPreset.Checked) return cmbPresetSchedule.SelectedIndex == 2 ? "Monthly" : "Weekly";
            string frequency = cmbFrequency.SelectedItem?.ToString() ?? "Weekly";
            return frequency switch
            {
                "Daily" => "Daily",
                "Weekly" => "Weekly",
                "Monthly" => "Monthly",
                _ => "Daily"
            };
        }

        /// <summary>
        /// Daily gives tomorrow at the chosen time, even when today's time is still ahead; e.g. at
        /// Monday 02:00 with 04:00 it returns Tuesday 04:00. Weekly and Monthly both take the next
        /// checked weekday.
        /// </summary>
        private DateTime CalculateNextScan(string scheduleType, string frequency, List<(string, bool)> selectedDays, TimeSpan time)
        {
            DateTime now = DateTime.Now;

            // Get active weekdays
            List<DayOfWeek> activeDays = selectedDays
                .Where(d => d.Item2)
                .Select(d => (DayOfWeek)Enum.Parse(typeof(DayOfWeek), d.Item1))
                .ToList();

            // Handle preset and frequency regardless of schedule type
            if (frequency == "Daily")
            {
                return now.Date.AddDays(1) + time;
            }
            else if (frequency == "Weekly")
            {
                return GetNextCustomDay(now, activeDays, time);
            }
            else if (frequency == "Monthly")
            {
                return GetNextCustomDay(now, activeDays, time);
            }

            // Default fallback
            return now.AddDays(1) + time;
        }

        /// <summary>
        /// Walks forward from today's date for up to 14 days and returns the first checked weekday
        /// whose date plus time is later than now. Example: on Wednesday at 10:00, with only
        /// Wednesday checked and a 04:00 time, today's 04:00 has passed, so i=7 gives next
        /// Wednesday. With no day checked, it returns tomorrow at the chosen time.
        /// </summary>
        private DateTime GetNextCustomDay(DateTime from, List<DayOfWeek> days, TimeSpan time)
        {
            for (int i = 0; i < 14; i++)
            {
                DateTime candidate = from.Date.AddDays(i);
                if (days.Contains(candidate.DayOfWeek))
                {
                    DateTime scanTime = candidate.Date + time;
                    if (scanTime > DateTime.Now)
                        return scanTime;
                }
            }

            // Fallback
            return from.AddDays(1).Date + time;
        }

        /// <summary>
        /// NextScan uses the sortable "s" format and Time uses 24-hour hh:mm. Each Day's set
        /// attribute is lower-case "true" or "false", because LoadScanSchedule compares against
        /// "true" exactly.
        /// </summary>
        private void SaveScanScheduleXml(bool enabled, DateTime nextScan, string scheduleType, string frequency, List<(string day, bool selected)> days, TimeSpan time)
        {
            try
            {
                // CreateDirectory also creates any missing parent folders of the target folder.
                string dir = Path.GetDirectoryName(Path.GetFullPath(xmlPath));
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                XElement root = new XElement("ScanSchedule",
                    new XElement("Enabled", enabled),
                    new XElement("NextScan", nextScan.ToString("s")),
                    new XElement("ScheduleType", scheduleType),
                    new XElement("CustomSchedule",
                        new XElement("Frequency", frequency),
                        new XElement("Days",
                            from d in days
                            select new XElement("Day",
                                new XAttribute("name", d.day),
                                new XAttribute("set", d.selected.ToString().ToLower())
                            )
                        ),
                        new XElement("Time", time.ToString(@"hh\:mm"))
                    )
                );

                XDocument doc = new XDocument(root);
                doc.Save(xmlPath);
            }
            catch (Exception ex)
            {
                // The failure is only reported. Apply then goes on to update the label and start
                // the scan timer.
                MessageBox.Show("Error saving schedule: " + ex.Message);
            }
        }

        /// <summary>
        /// Changes only the in-memory state and the UI; nothing is written until Apply. Disabling
        /// pnlAmPm as a child of the config panel also disables both AM/PM buttons inside it.
        /// </summary>
        private void btnTurnOff_Click(object sender, EventArgs e)
        {
            isScheduleEnabled = !isScheduleEnabled;
            btnTurnOff.Text = isScheduleEnabled ? "Turn Off" : "Turn On";
            lblScheduledTitle.Text = isScheduleEnabled ? "Scheduled Scans: On" : "Scheduled Scans: Off";
            // Apply stays usable, so the off state can be saved.
            foreach (Control c in pnlScheduleConfig.Controls) c.Enabled = isScheduleEnabled || c == btnApply;
        }

        /// <summary>
        /// XDocument.Load and the Parse calls are not wrapped, so an unreadable or malformed file
        /// throws out of the constructor.
        /// </summary>
        private void LoadScanSchedule()
        {
            // With no saved file, the designer defaults (on, 04:00 AM, no day) stay.
            if (!File.Exists(xmlPath))
                return;

            XDocument doc = XDocument.Load(xmlPath);
            var root = doc.Root;

            // Enabled
            bool enabled = bool.Parse(root.Element("Enabled")?.Value ?? "true");
            isScheduleEnabled = enabled;
            btnTurnOff.Text = enabled ? "Turn Off" : "Turn On";
            lblScheduledTitle.Text = enabled ? "Scheduled Scans: On" : "Scheduled Scans: Off";
            foreach (Control c in pnlScheduleConfig.Controls) c.Enabled = enabled || c == btnApply;
            // Next scan
            DateTime nextScan = DateTime.Parse(root.Element("NextScan")?.Value ?? DateTime.Now.ToString());
            // Shows the saved value as it is, even if that time has already passed. A missing
            // NextScan element falls back to the current time.
            lblNextScan.Text = $"Next scheduled scan: {nextScan:dddd, d MMMM yyyy h:mm tt}";
            // Saved frequency, days and time
            var custom = root.Element("CustomSchedule");
            // The combo has no default selection, so without a saved value GetFrequency treats it
            // as Weekly.
            cmbFrequency.SelectedItem = custom?.Element("Frequency")?.Value;
            // Each saved day name goes back through Enum.Parse to its DayOfWeek number, which is
            // also its checkbox index.
            foreach (var day in custom?.Element("Days")?.Elements("Day") ?? Enumerable.Empty<XElement>())
                dayCheckboxes[(int)Enum.Parse(typeof(DayOfWeek), (string)day.Attribute("name"))].Checked = (string)day.Attribute("set") == "true";
            if (TimeSpan.TryParse(custom?.Element("Time")?.Value, out TimeSpan time))
            {
                // Converts 24-hour time back to the 12-hour picker with two-digit items: 15
                // becomes "03" PM, 0 becomes "12" AM and 12 becomes "12" PM.
                cmbHour.SelectedItem = (time.Hours % 12 == 0 ? 12 : time.Hours % 12).ToString("D2");
                cmbMinute.SelectedItem = time.Minutes.ToString("D2");
                rdoAmPm[time.Hours < 12 ? 0 : 1].Checked = true;
            }
        }

        /// <summary>
        /// Releases the component container; the child controls are disposed through base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds two white panels: a status panel with the title, the next-scan label and the Turn
        /// Off toggle, and a config panel with the schedule controls. The config panel holds the
        /// preset and custom radios, the combos, the seven day toggles, the time pickers and Apply.
        /// The defaults are Custom, 04:00 and AM. The AM/PM buttons sit in their own panel, so they
        /// form a separate radio group from Preset and Custom.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.SuspendLayout();
            this.Size = new System.Drawing.Size(1035, 645);
            this.BackColor = System.Drawing.Color.Gainsboro;

            // Status panel
            pnlScheduledStatus = new Panel()
            {
                Size = new System.Drawing.Size(995, 150),
                Location = new System.Drawing.Point(20, 20),
                BackColor = System.Drawing.Color.White
            };

            lblScheduledTitle = new Label()
            {
                Text = "Scheduled Scans: On",
                Font = new System.Drawing.Font("Segoe UI", 14, System.Drawing.FontStyle.Bold),
                Location = new System.Drawing.Point(10, 10),
                AutoSize = true
            };

            lblScheduledDesc = new Label()
            {
                Text = "Choose when antivirus automatically scans your PC.",
                Font = new System.Drawing.Font("Segoe UI", 11),
                Location = new System.Drawing.Point(10, 45),
                Size = new System.Drawing.Size(600, 40)
            };

            lblNextScan = new Label()
            {
                Text = "Next scheduled scan:",
                Font = new System.Drawing.Font("Segoe UI", 11, System.Drawing.FontStyle.Bold),
                Location = new System.Drawing.Point(10, 90),
                AutoSize = true
            };

            btnTurnOff = new RoundedRadioButton()
            {
                Text = "Turn Off",
                Size = new System.Drawing.Size(90, 35),
                Location = new System.Drawing.Point(885, 10)
            };

            pnlScheduledStatus.Controls.Add(lblScheduledTitle);
            pnlScheduledStatus.Controls.Add(lblScheduledDesc);
            pnlScheduledStatus.Controls.Add(lblNextScan);
            pnlScheduledStatus.Controls.Add(btnTurnOff);

            // Configuration panel
            pnlScheduleConfig = new Panel()
            {
                Size = new System.Drawing.Size(995, 455),
                Location = new System.Drawing.Point(20, 190),
                BackColor = System.Drawing.Color.White
            };

            lblScheduleTitle = new Label()
            {
                Text = "Schedule your scan",
                Font = new System.Drawing.Font("Segoe UI", 14, System.Drawing.FontStyle.Bold),
                Location = new System.Drawing.Point(10, 20),
                AutoSize = true
            };

            lblScheduleDesc = new Label()
            {
                Text = "Decide how often and when antivirus will scan.",
                Font = new System.Drawing.Font("Segoe UI", 11),
                Location = new System.Drawing.Point(10, 60),
                AutoSize = true
            };

            rdoPreset = new RadioButton()
            {
                Text = "Select preset schedule",
                Location = new System.Drawing.Point(10, 100),
                Font = new System.Drawing.Font("Segoe UI", 11, System.Drawing.FontStyle.Bold)
            };

            cmbPresetSchedule = new ComboBox()
            {
                Location = new System.Drawing.Point(30, 130),
                Width = 350,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbPresetSchedule.Items.AddRange(new object[]
            {
                "Every Wednesday 4:00 AM",
                "Every second Sunday 4:00 AM",
                "First Thursday every month 5:00 AM"
            });

            rdoCustom = new RadioButton()
            {
                Text = "Create my own schedule",
                Location = new System.Drawing.Point(10, 170),
                Font = new System.Drawing.Font("Segoe UI", 11, System.Drawing.FontStyle.Bold),
                Checked = true
            };

            cmbFrequency = new ComboBox()
            {
                Location = new System.Drawing.Point(30, 200),
                Width = 200,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbFrequency.Items.AddRange(new object[] { "Daily", "Weekly", "Monthly" });

            // Weekday toggles
            string[] dayLabels = { "S", "M", "T", "W", "T", "F", "S" };
            dayCheckboxes = new CheckBox[7];
            for (int i = 0; i < 7; i++)
            {
                dayCheckboxes[i] = new CheckBox()
                {
                    Text = dayLabels[i],
                    Appearance = Appearance.Button,
                    Size = new System.Drawing.Size(28, 28),
                    Location = new System.Drawing.Point(30 + i * 32, 240),
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter
                };
                pnlScheduleConfig.Controls.Add(dayCheckboxes[i]);
            }

            cmbHour = new ComboBox()
            {
                Location = new System.Drawing.Point(260, 240),
                Width = 50,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbHour.Items.AddRange(new object[] { "01", "02", "03", "04", "05", "06", "07", "08", "09", "10", "11", "12" });
            cmbHour.SelectedIndex = 3;

            cmbMinute = new ComboBox()
            {
                Location = new System.Drawing.Point(320, 240),
                Width = 50,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbMinute.Items.AddRange(new object[] { "00", "05", "10", "15", "20", "25", "30", "35", "40", "45", "50", "55" });
            cmbMinute.SelectedIndex = 0;

            // AM / PM toggles
            pnlAmPm = new Panel()
            {
                Location = new System.Drawing.Point(380, 240),
                Size = new System.Drawing.Size(100, 30)
            };
            rdoAmPm = new RadioButton[2];
            string[] periodLabels = { "AM", "PM" };
            for (int i = 0; i < 2; i++)
            {
                rdoAmPm[i] = new RadioButton()
                {
                    Text = periodLabels[i],
                    Appearance = Appearance.Button,
                    Size = new System.Drawing.Size(45, 25),
                    Location = new System.Drawing.Point(i * 50, 0),
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                    Checked = i == 0
                };
                pnlAmPm.Controls.Add(rdoAmPm[i]);
            }

            btnApply = new RoundButton()
            {
                Text = "Apply",
                Location = new System.Drawing.Point(885, 385),
                Size = new System.Drawing.Size(80, 35),
                BackColor = System.Drawing.Color.SeaGreen,
                ForeColor = System.Drawing.Color.White
            };

            pnlScheduleConfig.Controls.Add(lblScheduleTitle);
            pnlScheduleConfig.Controls.Add(lblScheduleDesc);
            pnlScheduleConfig.Controls.Add(rdoPreset);
            pnlScheduleConfig.Controls.Add(cmbPresetSchedule);
            pnlScheduleConfig.Controls.Add(rdoCustom);
            pnlScheduleConfig.Controls.Add(cmbFrequency);
            pnlScheduleConfig.Controls.Add(cmbHour);
            pnlScheduleConfig.Controls.Add(cmbMinute);
            pnlScheduleConfig.Controls.Add(pnlAmPm);
            pnlScheduleConfig.Controls.Add(btnApply);

            this.Controls.Add(pnlScheduledStatus);
            this.Controls.Add(pnlScheduleConfig);
            this.ResumeLayout(false);
        }
    }
}
