/*
 * Shows the real-time scanning status with an on/off switch, and keeps a list of excluded files
 * stored in ExcludedFiles.xml. The constructor loads the feature settings, builds the controls and
 * fills the exclusion list from the XML file. It then lines the switch up with the main form's
 * current state. Turning the switch off writes a pause file with an expiry; turning it on deletes
 * that file and saves the policy XML. Both paths update the feature status and ask the main form
 * to re-apply the policy. Adding or removing an exclusion changes the XML file, the `filePanels`
 * list and the visible panels together, then tells the guard to reload its paths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Toolkit.Uwp.Notifications;
using DORMEVEL.WinForms.Editable;
using DORMEVEL.WinForms.Feature;

namespace DORMEVEL.WinForms
{
    public class frmRealTimeScan : UserControl
    {
        // ========== REAL-TIME GUARD ==========
        private RealtimeGuard _realtimeGuard;

        // ========== FIELDS ==========
        private List<FeatureSetting> _featureSettings;
        /// <summary>
        /// Owner form, used to read the current real-time state and to trigger the policy re-apply
        /// after the switch changes.
        /// </summary>
        private MainForm _mainForm;
        private Label lblMainTitle;
        private Label lblRealTimeTitle;
        private Label lblRealTimeDesc;
        private RoundedRadioButton btnTurnOff;
        private Panel pnlRealTimeStatus;
        private Label lblExcludedTitle;
        private Panel pnlExclusionsWarning;
        private Label lblWarningIcon;
        private Label lblExclusionsInfo;
        private FlowLayoutPanel flpExcludedFiles;
        private RoundButton btnAddFile;
        private RoundButton btnRemoveFile;
        readonly string xmlFilePath = Path.Combine(@"C:\ProgramData\EltavikAV", "ExcludedFiles.xml");
        /// <summary>
        /// One panel per excluded file, kept in step with `flpExcludedFiles.Controls`; each panel's
        /// Tag holds the file's full path.
        /// </summary>
        List<Panel> filePanels = new List<Panel>();

        public frmRealTimeScan(RealtimeGuard guard, MainForm mainForm)
        {
            // Settings are seeded and loaded before `InitializeComponent` because that method
            // reads `_featureSettings` to set the switch's first state.
            FeatureSettingsManager.SeedDefaultsIfMissing();
            _featureSettings = FeatureSettingsManager.Load();

            InitializeComponent();
            _mainForm = mainForm;
            _realtimeGuard = guard;
            LoadExcludedFilesFromXml();
            // Runs last so the main form's live state replaces the switch state that was read from
            // the saved settings.
            UpdateRealtimeUI(mainForm.RealtimeEnabled);
        }

        /// <summary>
        /// Only sets the switch and the text; it writes no files and calls nothing else.
        /// </summary>
        public void UpdateRealtimeUI(bool enabled)
        {
            btnTurnOff.Checked = enabled;
            if (enabled)
            {
                lblRealTimeTitle.Text = "Real-Time Scanning: On";
                lblRealTimeDesc.Text = "Real-time protection is currently enabled.";
                btnTurnOff.Text = "Turn Off";
            }
            else
            {
                lblRealTimeTitle.Text = "Real-Time Scanning: Off";
                lblRealTimeDesc.Text = "Real-time protection is disabled.";
                btnTurnOff.Text = "Turn On";
            }
        }        
        // ================= SAVE STATE =================
        private void SaveRealtimeXml(bool enabled)
        {
            try
            {
                string path = @"C:\ProgramData\EltavikAV\RealtimePolicy.xml";

                var doc = new XDocument(
                    new XElement("RealtimePolicy",
                        new XElement("Enabled", enabled)
                    )
                );

                doc.Save(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save realtime settings: " + ex.Message);
            }
        }

        // ================= BUTTON CLICK =================
        private void BtnTurnOff_Click(object sender, EventArgs e)
        {
            // The branch depends on the switch's Checked value when the handler runs: false starts
            // the turn-off flow and true starts the turn-on flow.
            if (!btnTurnOff.Checked)
            {
                using (var pauseOptions = new DORMEVEL.WinForms.Helper.frmRealtimeTurnOffOptions())
                {
                    // The turn-off only happens when the dialog returns OK and its turn-off button
                    // was pressed; any other close drops to the else branch.
                    if (pauseOptions.ShowDialog(this) == DialogResult.OK && pauseOptions.TurnOffClicked)
                    {
                        string choice = pauseOptions.SelectedOption;
                        string pausePath = @"C:\ProgramData\SecureNxG\realtime_pause.until";
                        // Only the five listed options give a value. Timed options are stored as
                        // round-trip ("o") timestamps, so "In 30 minutes" chosen at 10:00 local
                        // time stores 10:30 with its offset.
                        string expiry = "";
                        if (choice == "In 15 minutes")
                            expiry = DateTime.Now.AddMinutes(15).ToString("o");
                        else if (choice == "In 30 minutes")
                            expiry = DateTime.Now.AddMinutes(30).ToString("o");
                        else if (choice == "In 45 minutes")
                            expiry = DateTime.Now.AddMinutes(45).ToString("o");
                        else if (choice == "In 60 minutes")
                            expiry = DateTime.Now.AddMinutes(60).ToString("o");
                        else if (choice == "Until I restart my PC")
                            expiry = "restart";
                        // Errors while writing the pause file are swallowed, so the status update
                        // and the policy re-apply below still run.
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pausePath)));
                            File.WriteAllText(pausePath, expiry);
                        }
                        catch { }
                        // The pause file alone keeps protection off: the saved setting stays, so
                        // protection comes back when the pause ends or at the next start.
                        FeatureSettingsManager.UpdateStatus("Real-Time Scanning", "Off");
                        _mainForm.InvokeApplyRealtimePolicy();
                        MessageBox.Show("Real-time scanning turned off: " + choice, "SecureNxG", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        // User cancelled, revert switch
                        btnTurnOff.Checked = true;
                    }
                }
            }
            else
            {
                // Remove pause file if it exists
                string pausePath = @"C:\ProgramData\SecureNxG\realtime_pause.until";
                // Deleting the pause file ends any pause that is still running; a failed delete is
                // ignored.
                try { if (File.Exists(pausePath)) File.Delete(pausePath); } catch { }
                SaveRealtimeXml(true);
                FeatureSettingsManager.UpdateStatus("Real-Time Scanning", "On");
                _mainForm.InvokeApplyRealtimePolicy();
                MessageBox.Show("Real-time scanning turned on.", "SecureNxG", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        // ========== TOAST ==========
        private void ShowToast(string title, string message)
        {
            new ToastContentBuilder()
                .AddText(title)
                .AddText(message)
                .Show();
        }

        // ========== XML ==========
        private void LoadExcludedFilesFromXml()
        {
            // With no file there are no exclusions. Parse errors are not caught here, so they
            // reach the constructor's caller.
            if (!File.Exists(xmlFilePath)) return;

            XDocument doc = XDocument.Parse(File.ReadAllText(xmlFilePath));
            foreach (var file in doc.Root.Elements("File"))
            {
                string filePath = file.Attribute("Path")?.Value;
                // `File` elements with no Path, or an empty one, are skipped without a panel.
                if (!string.IsNullOrEmpty(filePath))
                {
                    string fileName = Path.GetFileName(filePath);
                    var panel = CreateFileEntry(fileName, filePath);
                    filePanels.Add(panel);
                    flpExcludedFiles.Controls.Add(panel);
                }
            }
        }

        /// <summary>
        /// Creates the folder and the `ExcludedFiles` root when they are missing. The new element
        /// is appended only if no `File` element has exactly the same Path string, and the file is
        /// written only when something was added.
        /// </summary>
        private void SaveFileToXml(string filePath)
        {
            string dir = Path.GetDirectoryName(xmlFilePath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            XDocument doc;
            if (File.Exists(xmlFilePath))
                doc = XDocument.Parse(File.ReadAllText(xmlFilePath));
            else
                doc = new XDocument(new XElement("ExcludedFiles"));

            if (!doc.Root.Elements("File").Any(x => (string)x.Attribute("Path") == filePath))
            {
                doc.Root.Add(new XElement("File", new XAttribute("Path", filePath)));
                doc.Save(xmlFilePath);
            }
        }

        // ========== ADD ==========
        private void BtnAddFile_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "Select a file to exclude";
                // The first filter shows only .exe and .dll files; "All files" lets any other file
                // be picked.
                ofd.Filter = "Executable or DLL files (*.exe;*.dll)|*.exe;*.dll|All files (*.*)|*.*";
                ofd.Multiselect = false;

                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    string filePath = ofd.FileName;
                    string fileName = Path.GetFileName(filePath);

                    // Duplicates are checked against the panels' Tag paths in memory, using exact,
                    // case-sensitive string equality.
                    if (filePanels.Any(p => p.Tag?.ToString() == filePath))
                    {
                        MessageBox.Show("This file is already excluded.", "Duplicate Entry",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Save exclusion to XML
                    try { SaveFileToXml(filePath); }
                    catch (Exception ex) { MessageBox.Show("Failed to save exclusion: " + ex.Message); return; }

                    // The panel is added only after the XML save succeeds, so a failed write
                    // leaves the list unchanged.
                    Panel panel = CreateFileEntry(fileName, filePath);
                    filePanels.Add(panel);
                    flpExcludedFiles.Controls.Add(panel);

                    // Reload exclusions in RealtimeGuard
                    _realtimeGuard?.LoadExcludedPaths();
                }
            }
        }

        // ========== REMOVE ==========
        private void BtnRemoveFile_Click(object sender, EventArgs e)
        {
            // A panel counts as selected when its first CheckBox, the select box added by
            // `CreateFileEntry`, is checked. `ToList` takes a snapshot, so the loop below can
            // remove items from `filePanels` without breaking the enumeration.
            var selectedPanels = filePanels.Where(p =>
            {
                var checkBox = p.Controls.OfType<CheckBox>().FirstOrDefault();
                return checkBox != null && checkBox.Checked;
            }).ToList();

            if (selectedPanels.Count == 0)
            {
                MessageBox.Show("No files selected for removal.",
                    "Remove File", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            foreach (Panel p in selectedPanels)
            {
                // A panel whose Tag path is null or empty is still removed from the screen, but
                // nothing is removed from the XML.
                string path = p.Tag?.ToString();
                if (!string.IsNullOrEmpty(path))
                {
                    RemoveFileFromXml(path);
                }

                flpExcludedFiles.Controls.Remove(p);
                filePanels.Remove(p);
                // Removed panels are disposed because they are no longer held by any container.
                p.Dispose();
            }

            // Reload exclusions after removal
            _realtimeGuard?.LoadExcludedPaths();
        }

        /// <summary>
        /// Removes only the first `File` element whose Path matches exactly, and saves only when a
        /// match was found.
        /// </summary>
        private void RemoveFileFromXml(string filePath)
        {
            if (!File.Exists(xmlFilePath)) return;

            XDocument doc = XDocument.Parse(File.ReadAllText(xmlFilePath));
            var match = doc.Root.Elements("File")
                                .FirstOrDefault(x => (string)x.Attribute("Path") == filePath);

            if (match != null)
            {
                match.Remove();
                doc.Save(xmlFilePath);
            }
        }

        // ========== FILE ENTRY ==========
        private Panel CreateFileEntry(string fileName, string filePath)
        {
            // Storing the full path in Tag lets the duplicate check and the removal code find the
            // file this panel belongs to.
            Panel pnl = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Tag = filePath,
                Margin = new Padding(5)
            };

            CheckBox chkSelect = new CheckBox
            {
                Location = new Point(5, 10),
                Size = new Size(20, 20)
            };

            Label lblFileName = new Label
            {
                Text = fileName,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new Point(30, 10),
                AutoSize = true
            };

            Button btnExpand = new Button
            {
                Text = "▼",
                Font = new Font("Segoe UI", 8F),
                Location = new Point(870, 10),
                Size = new Size(25, 25),
                FlatStyle = FlatStyle.Flat
            };

            // The details start hidden and only the expand button's handler below shows them.
            Panel pnlDetails = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Location = new Point(10, 40),
                Visible = false
            };

            Label lblFilePath = new Label
            {
                Text = "Location: " + filePath,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                MaximumSize = new Size(880, 0),
                AutoSize = true
            };

            Label lblFileNameDetail = new Label
            {
                Text = "File name: " + fileName,
                Font = new Font("Segoe UI", 10F),
                MaximumSize = new Size(880, 0),
                Location = new Point(0, lblFilePath.Location.Y + lblFilePath.Size.Height + 15),
                AutoSize = true
            };

            pnlDetails.Controls.Add(lblFilePath);
            pnlDetails.Controls.Add(lblFileNameDetail);

            pnl.Controls.Add(chkSelect);
            pnl.Controls.Add(lblFileName);
            pnl.Controls.Add(btnExpand);
            pnl.Controls.Add(pnlDetails);

            lblFilePath.BringToFront();
            lblFileNameDetail.BringToFront();

            // Each click flips the details panel's visibility and shows ▲ when it is open and ▼
            // when it is closed.
            btnExpand.Click += (s, e) =>
            {
                pnlDetails.Visible = !pnlDetails.Visible;
                btnExpand.Text = pnlDetails.Visible ? "▲" : "▼";
            };

            return pnl;
        }

        // ========== UI ==========
        private void InitializeComponent()
        {
            this.BackColor = Color.FromArgb(248, 250, 252);
            this.AutoScroll = true;

            this.Size = new Size(1035, 645);

            // Main Title
            lblMainTitle = new Label
            {
                Text = "Antivirus",
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 41, 59),
                Location = new Point(20, 15),
                AutoSize = true
            };
            this.Controls.Add(lblMainTitle);

            // Real-Time Scanning Status Panel
            pnlRealTimeStatus = new Panel
            {
                Size = new Size(995, 130),
                Location = new Point(20, 55),
                BackColor = Color.White
            };

            lblRealTimeTitle = new Label
            {
                Text = "Real-Time Scanning: On",
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(15, 15),
                AutoSize = true
            };

            lblRealTimeDesc = new Label
            {
                Text = "Real-time Scanning continuously protects your PC against viruses and other malware any time you use a file, so it’s a good idea to keep it turned on.",
                Font = new Font("Segoe UI", 10F),
                ForeColor = Color.FromArgb(71, 85, 105),
                Location = new Point(15, 45),
                Size = new Size(780, 70)
            };

            // Load actual status from FeatureSettingsManager
            string realtimeStatus = "On";
            var settingGroups = _featureSettings.GroupBy(f => f.Category).ToList();
            foreach (var group in settingGroups)
            {
                if (group.Key.ToString() == "\U0001F4BB  Device")
                {
                    foreach (var setting in group)
                    {
                        if (setting.FeatureName == "Real-Time Scanning")
                        {
                            realtimeStatus = setting.Status;
                            break;
                        }
                    }
                }
            }

            btnTurnOff = new RoundedRadioButton
            {
                Location = new Point(890, 45),
                Size = new Size(80, 35),
                CheckedBackColor = Color.FromArgb(47, 91, 238),
                UncheckedBackColor = Color.FromArgb(148, 163, 184),
                KnobColor = Color.White,
                TextColor = Color.White
            };
            btnTurnOff.Checked = realtimeStatus == "On";
            btnTurnOff.Click += BtnTurnOff_Click;

            pnlRealTimeStatus.Controls.Add(lblRealTimeTitle);
            pnlRealTimeStatus.Controls.Add(lblRealTimeDesc);
            pnlRealTimeStatus.Controls.Add(btnTurnOff);
            this.Controls.Add(pnlRealTimeStatus);

            // Excluded Files Section
            lblExcludedTitle = new Label
            {
                Text = "Excluded Files",
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(20, 205),
                AutoSize = true
            };
            this.Controls.Add(lblExcludedTitle);

            // Warning Panel
            pnlExclusionsWarning = new Panel
            {
                Location = new Point(20, 235),
                Size = new Size(995, 85),
                BackColor = Color.FromArgb(241, 245, 249),
                BorderStyle = BorderStyle.None
            };

            lblWarningIcon = new Label
            {
                Text = "⚠",
                Font = new Font("Segoe UI", 18F, FontStyle.Bold),
                ForeColor = Color.FromArgb(79, 70, 229),
                Location = new Point(12, 22),
                Size = new Size(30, 30),
                TextAlign = ContentAlignment.MiddleCenter
            };

            lblExclusionsInfo = new Label
            {
                Text = "If you have files you don't want us to scan for threats, add them here. But keep in mind excluded files won't be checked for viruses or other malware that could seriously harm your PC. Add it back only if you are sure it's safe.",
                Font = new Font("Segoe UI", 9.5F),
                ForeColor = Color.FromArgb(71, 85, 105),
                Location = new Point(48, 10),
                Size = new Size(930, 65)
            };

            pnlExclusionsWarning.Controls.Add(lblWarningIcon);
            pnlExclusionsWarning.Controls.Add(lblExclusionsInfo);
            this.Controls.Add(pnlExclusionsWarning);

            // Files List Container
            flpExcludedFiles = new FlowLayoutPanel
            {
                Location = new Point(20, 330),
                Size = new Size(995, 250),
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Color.White
            };
            this.Controls.Add(flpExcludedFiles);

            // Buttons
            btnRemoveFile = new RoundButton
            {
                Text = "Remove",
                Location = new Point(20, 595),
                Size = new Size(110, 36),
                FlatStyle = FlatStyle.Standard,
                BorderThickness = 0,
                BackColor = Color.FromArgb(226, 232, 240),
                ForeColor = Color.FromArgb(71, 85, 105),
                BorderColor = Color.Transparent,
                BorderRadius = 18,
                HoverBackColor = Color.FromArgb(203, 213, 225)
            };
            btnRemoveFile.Click += BtnRemoveFile_Click;

            btnAddFile = new RoundButton
            {
                Text = "Add file",
                Location = new Point(905, 595),
                Size = new Size(110, 36),
                FlatStyle = FlatStyle.Standard,
                BackColor = Color.FromArgb(47, 91, 238),
                ForeColor = Color.White,
                BorderThickness = 0,
                BorderColor = Color.Transparent,
                BorderRadius = 18,
                HoverBackColor = Color.FromArgb(37, 76, 207)
            };
            btnAddFile.Click += BtnAddFile_Click;

            this.Controls.Add(btnRemoveFile);
            this.Controls.Add(btnAddFile);
        }
    }
}
