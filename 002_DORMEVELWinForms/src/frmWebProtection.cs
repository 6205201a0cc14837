/*
 * Builds the web exclusion page at runtime. The constructor applies the designer layout and then,
 * outside design mode, InitializeRuntime creates the scanner, loads settings and config, and fills
 * the site and browser lists. It also hides the scanner, hosts, browser, config and log sections,
 * and rearranges the remaining panel into two side-by-side owner-drawn lists. Hosts-file, config
 * import/export and browser handlers stay wired to their hidden controls. AddLog appends
 * timestamped lines to lstLog, marshalling to the UI thread when needed, and the handlers report
 * through it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;

namespace DORMEVEL.WinForms
{
    public partial class frmWebProtection : UserControl
    {
        public frmWebProtection()
        {
            // Must come first, because InitializeRuntime repositions and restyles controls that
            // InitializeComponent creates.
            InitializeComponent();
            // Config loading, scanner creation and the layout rewrite run only outside the designer.
            // DesignMode is always false in a constructor, so the usage mode tells.
            if (System.ComponentModel.LicenseManager.UsageMode != System.ComponentModel.LicenseUsageMode.Designtime)
                InitializeRuntime();
        }

        // =========================
        // Runtime initialization
        // =========================
        private void InitializeRuntime()
        {
            // The scanner has to exist before RefreshTrustedBlockedLists, which removes and adds
            // sites on it.
            _scanner = new Halper.WebProtection();
            _settings = Halper.WebProtectionSettings.Instance;
            // Loading here means EnsureConfig later finds a non-null _config and does not reload.
            _config = Halper.ConfigManager.Load();

            // Scanner events may arrive off the UI thread. AddLog handles that by posting to the
            // UI thread.
            _scanner.OnAllowed += s => AddLog("ALLOWED: " + s);
            _scanner.OnBlocked += s => AddLog("BLOCKED: " + s);
            _scanner.OnError += s => AddLog("ERROR: " + s);

            // Fills the lists before the layout rewrite below. Only positions and drawing change
            // afterwards, not the bound data.
            RefreshTrustedBlockedLists();

            // Populate browsers
            PopulateBrowsers();

            // Set although groupBoxScanner is hidden just below.
            lblStatus.Text = "Ready";

            // Hide legacy or unneeded scanner, host, and log sections
            groupBoxScanner.Visible = false;
            // Hidden sections keep their handlers. AddLog still appends to the hidden lstLog, so
            // log lines build up unseen.
            groupBoxHosts.Visible = false;
            groupBoxBrowsers.Visible = false;
            btnExportConfig.Visible = false;
            btnImportConfig.Visible = false;
            lstLog.Visible = false;

            // Configure Title Label
            lbltop.Text = "Web Exclusion List";
            lbltop.Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold);
            // The title label was created by the designer with other text and styling, and is
            // restyled here.
            lbltop.ForeColor = Color.FromArgb(15, 23, 42);
            lbltop.Location = new Point(20, 15);
            lbltop.Size = new Size(860, 40);

            // Add description label below title
            var lblDesc = new Label
            {
                Text = "Add or view exempt websites and restricted domains managed by client or central security policy.",
                Font = new Font("Segoe UI", 9.5F, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(20, 50),
                Size = new Size(860, 25),
                AutoSize = true
            };
            // Added to the control's own Controls rather than the split container, and brought to
            // front so it draws above the other controls.
            this.Controls.Add(lblDesc);
            lblDesc.BringToFront();

            // Collapse Panel2 to fill 100% of width and height
            splitContainerMain.Panel2Collapsed = true;
            // Dock must be None first, otherwise DockStyle.Fill would override the Location and
            // Size set next.
            splitContainerMain.Dock = DockStyle.None;
            splitContainerMain.Location = new Point(20, 85);
            // Uses the current size, 900x520 from the designer, giving 860x410. The layout is
            // computed once and not redone on resize.
            splitContainerMain.Size = new Size(this.Width - 40, this.Height - 110);

            // The trusted and blocked lists fill the page
            groupBoxLists.Dock = DockStyle.Fill;
            // Emptying Text removes the group box caption. The labels added below act as headers
            // instead.
            groupBoxLists.Text = "";
            groupBoxLists.FlatStyle = FlatStyle.Flat;

            // Example: a split width of 860 gives (860 - 40) / 2 = 410 per list. Then 20 + 410 +
            // 20 + 410 = 860 fills the width exactly.
            int gbWidth = (splitContainerMain.Width - 40) / 2;
            // Subtracting 140 leaves room for the header row at the top and the input and remove
            // rows below each list.
            int listBoxHeight = splitContainerMain.Height - 140;

            // Add handcrafted group headers (names and emojis)
            var lblTrusted = new Label
            {
                Text = "✓ Trusted Websites (Always Allowed)",
                Font = new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(3, 105, 161),
                Location = new Point(20, 20),
                Size = new Size(300, 22),
                AutoSize = true
            };
            groupBoxLists.Controls.Add(lblTrusted);
            lblTrusted.BringToFront();

            // The x value 20 + gbWidth + 20 starts the second column: the left margin, the first
            // list, then a 20-pixel gap.
            var lblBlocked = new Label
            {
                Text = "✕ Restricted Websites (Always Blocked)",
                Font = new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(220, 38, 38),
                Location = new Point(20 + gbWidth + 20, 20),
                Size = new Size(300, 22),
                AutoSize = true
            };
            groupBoxLists.Controls.Add(lblBlocked);
            lblBlocked.BringToFront();

            // Restructure Trusted List UI
            lstTrusted.Location = new Point(20, 50);
            lstTrusted.Size = new Size(gbWidth, listBoxHeight);
            lstTrusted.BorderStyle = BorderStyle.FixedSingle;
            // OwnerDrawFixed is what makes DrawItem fire and lets ItemHeight 26 take effect.
            lstTrusted.DrawMode = DrawMode.OwnerDrawFixed;
            lstTrusted.ItemHeight = 26;
            lstTrusted.DrawItem += ListBox_DrawItem;

            // ApplyLockStatus recomputes this same value from the split container height, so the
            // two formulas must stay in step.
            int inputRowY = 50 + listBoxHeight + 12;

            txtTrusted.Location = new Point(20, inputRowY);
            // 110 pixels are left for the 100-pixel button plus a 10-pixel gap.
            txtTrusted.Size = new Size(gbWidth - 110, 28);
            txtTrusted.Font = new Font("Segoe UI", 10.5F, FontStyle.Regular);
            txtTrusted.BorderStyle = BorderStyle.FixedSingle;

            // x = 20 + gbWidth - 100 lines the button's right edge up with the list's right edge.
            // With gbWidth 410 that is 330, ending at 430. The y offset of -1 aligns it visually
            // with the text box.
            btnAddTrusted.Location = new Point(20 + gbWidth - 100, inputRowY - 1);
            btnAddTrusted.Size = new Size(100, 28);
            btnAddTrusted.Text = "+ Add Site";
            btnAddTrusted.FlatStyle = FlatStyle.Flat;
            btnAddTrusted.FlatAppearance.BorderSize = 0;
            btnAddTrusted.BackColor = Color.FromArgb(2, 132, 199);
            btnAddTrusted.ForeColor = Color.White;
            btnAddTrusted.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold);
            btnAddTrusted.Cursor = Cursors.Hand;
            // Hover colours are swapped by these handlers, since the flat style has no built-in
            // hover tint.
            btnAddTrusted.MouseEnter += (s, e) => btnAddTrusted.BackColor = Color.FromArgb(3, 105, 161);
            btnAddTrusted.MouseLeave += (s, e) => btnAddTrusted.BackColor = Color.FromArgb(2, 132, 199);

            // 38 pixels below the input row, just under the 28-pixel Add row.
            btnRemoveTrusted.Location = new Point(20, inputRowY + 38);
            btnRemoveTrusted.Size = new Size(160, 28);
            btnRemoveTrusted.Text = "🗑 Remove Selected";
            btnRemoveTrusted.FlatStyle = FlatStyle.Flat;
            btnRemoveTrusted.FlatAppearance.BorderSize = 1;
            btnRemoveTrusted.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            btnRemoveTrusted.BackColor = Color.White;
            btnRemoveTrusted.ForeColor = Color.FromArgb(71, 85, 105);
            btnRemoveTrusted.Font = new Font("Segoe UI", 9.0F, FontStyle.Regular);
            btnRemoveTrusted.Cursor = Cursors.Hand;
            // On hover the remove button switches to a red tint to mark it as destructive, and
            // MouseLeave restores the neutral colours.
            btnRemoveTrusted.MouseEnter += (s, e) =>
            {
                btnRemoveTrusted.BackColor = Color.FromArgb(254, 226, 226);
                btnRemoveTrusted.ForeColor = Color.FromArgb(220, 38, 38);
            };
            btnRemoveTrusted.MouseLeave += (s, e) =>
            {
                btnRemoveTrusted.BackColor = Color.White;
                btnRemoveTrusted.ForeColor = Color.FromArgb(71, 85, 105);
            };

            // Restructure Blocked List UI
            lstBlocked.Location = new Point(20 + gbWidth + 20, 50);
            lstBlocked.Size = new Size(gbWidth, listBoxHeight);
            lstBlocked.BorderStyle = BorderStyle.FixedSingle;
            lstBlocked.DrawMode = DrawMode.OwnerDrawFixed;
            lstBlocked.ItemHeight = 26;
            // Shares ListBox_DrawItem with the trusted list, which reads the text from whichever
            // ListBox is the sender.
            lstBlocked.DrawItem += ListBox_DrawItem;

            txtBlocked.Location = new Point(20 + gbWidth + 20, inputRowY);
            txtBlocked.Size = new Size(gbWidth - 110, 28);
            txtBlocked.Font = new Font("Segoe UI", 10.5F, FontStyle.Regular);
            txtBlocked.BorderStyle = BorderStyle.FixedSingle;

            // Right-aligns the button with the blocked list, as for the trusted column, one column
            // width plus a gap further right.
            btnAddBlocked.Location = new Point(20 + gbWidth + 20 + gbWidth - 100, inputRowY - 1);
            btnAddBlocked.Size = new Size(100, 28);
            btnAddBlocked.Text = "+ Block Site";
            btnAddBlocked.FlatStyle = FlatStyle.Flat;
            btnAddBlocked.FlatAppearance.BorderSize = 0;
            btnAddBlocked.BackColor = Color.FromArgb(220, 38, 38);
            btnAddBlocked.ForeColor = Color.White;
            btnAddBlocked.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold);
            btnAddBlocked.Cursor = Cursors.Hand;
            btnAddBlocked.MouseEnter += (s, e) => btnAddBlocked.BackColor = Color.FromArgb(185, 28, 28);
            btnAddBlocked.MouseLeave += (s, e) => btnAddBlocked.BackColor = Color.FromArgb(220, 38, 38);

            btnRemoveBlocked.Location = new Point(20 + gbWidth + 20, inputRowY + 38);
            btnRemoveBlocked.Size = new Size(160, 28);
            btnRemoveBlocked.Text = "🗑 Remove Selected";
            btnRemoveBlocked.FlatStyle = FlatStyle.Flat;
            btnRemoveBlocked.FlatAppearance.BorderSize = 1;
            btnRemoveBlocked.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            btnRemoveBlocked.BackColor = Color.White;
            btnRemoveBlocked.ForeColor = Color.FromArgb(71, 85, 105);
            btnRemoveBlocked.Font = new Font("Segoe UI", 9.0F, FontStyle.Regular);
            btnRemoveBlocked.Cursor = Cursors.Hand;
            btnRemoveBlocked.MouseEnter += (s, e) =>
            {
                btnRemoveBlocked.BackColor = Color.FromArgb(254, 226, 226);
                btnRemoveBlocked.ForeColor = Color.FromArgb(220, 38, 38);
            };
            btnRemoveBlocked.MouseLeave += (s, e) =>
            {
                btnRemoveBlocked.BackColor = Color.White;
                btnRemoveBlocked.ForeColor = Color.FromArgb(71, 85, 105);
            };

            // Apply lock state for local manual input based on Active Policy
            ApplyLockStatus();
        }

        // =========================
        // HOSTS MANAGER
        // =========================
        private void btnBackupHosts_Click(object sender, EventArgs e)
        {
            try
            {
                // Exceptions from the backup are logged. The block, unblock and restore handlers
                // below have no try/catch.
                Halper.HostsManager.EnsureBackup();
                AddLog("Hosts backup ensured.");
                MessageBox.Show("Hosts backup created/ensured.", "Backup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AddLog("Backup failed: " + ex.Message);
            }
        }

        private void btnBlockHost_Click(object sender, EventArgs e)
        {
            string domain = txtHostDomain.Text.Trim();
            if (string.IsNullOrEmpty(domain)) return;

            // The elevation check happens before any hosts operation. Without rights the user is
            // told and nothing changes.
            if (!Halper.HostsManager.IsElevated())
            {
                MessageBox.Show("Blocking hosts requires administrator rights.", "Permission", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A backup is ensured before every block, so a restore point exists. Unblocking skips
            // this step.
            Halper.HostsManager.EnsureBackup();
            Halper.HostsManager.BlockDomain(domain);
            AddLog("Hosts block added: " + domain);
            txtHostDomain.Clear();
        }

        private void btnUnblockHost_Click(object sender, EventArgs e)
        {
            string domain = txtHostDomain.Text.Trim();
            if (string.IsNullOrEmpty(domain)) return;

            if (!Halper.HostsManager.IsElevated())
            {
                MessageBox.Show("Unblocking hosts requires administrator rights.", "Permission", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Halper.HostsManager.UnblockDomain(domain);
            AddLog("Hosts block removed: " + domain);
            txtHostDomain.Clear();
        }

        private void btnRestoreHosts_Click(object sender, EventArgs e)
        {
            if (!Halper.HostsManager.IsElevated())
            {
                MessageBox.Show("Restoring hosts requires administrator rights.", "Permission", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Restore is checked for elevation but not for whether a backup exists.
            Halper.HostsManager.RestoreBackup();
            AddLog("Hosts restored from backup.");
        }

        // =========================
        // CONFIG OPERATIONS
        // =========================
        private void btnExportConfig_Click(object sender, EventArgs e)
        {
            // Exports by copying WebTrustedBlocked.xml from the application base directory,
            // overwriting the chosen file. A missing source is only logged.
            using (SaveFileDialog save = new SaveFileDialog { Filter = "XML files|*.xml|All files|*.*", FileName = "WebTrustedBlocked.xml" })
            {
                if (save.ShowDialog() != DialogResult.OK) return;
                try
                {
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebTrustedBlocked.xml"), save.FileName, true);
                    AddLog("Config exported: " + save.FileName);
                }
                catch (Exception ex)
                {
                    AddLog("Export failed: " + ex.Message);
                }
            }
        }

        private void btnImportConfig_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog open = new OpenFileDialog { Filter = "XML files|*.xml|All files|*.*" })
            {
                if (open.ShowDialog() != DialogResult.OK) return;
                try
                {
                    // Overwrites the file in the base directory, then reloads _config through
                    // ConfigManager.Load and rebuilds the lists.
                    File.Copy(open.FileName, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebTrustedBlocked.xml"), true);
                    _config = Halper.ConfigManager.Load();
                    RefreshTrustedBlockedLists();
                    AddLog("Config imported: " + open.FileName);
                }
                catch (Exception ex)
                {
                    AddLog("Import failed: " + ex.Message);
                }
            }
        }
        #region Browsers UI
        private void btnRefreshBrowsers_Click(object sender, EventArgs e)
        {
            PopulateBrowsers();
        }

        private void lstBrowsers_SelectedIndexChanged(object sender, EventArgs e)
        {
            // With no selection the cast gives null and the detail fields keep their previous
            // values.
            var selected = lstBrowsers.SelectedItem as Halper.WebProtectionSettings.BrowserInfo;
            if (selected != null)
            {
                txtBrowserName.Text = selected.Name;
                txtBrowserProgId.Text = selected.ProgId;
                // Setting Checked raises CheckedChanged, and its handler does nothing.
                chkBrowserDefault.Checked = selected.IsDefault;
            }
        }

        /// <summary>
        /// Sets the specified browser's ProgId as the default browser for HTTP/HTTPS protocols.
        /// </summary>
        private void SetDefaultBrowser(string progId)
        {
            try
            {
                // Opened writable. When the key is missing, OpenSubKey returns null and nothing is
                // written or logged.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice", true))
                {
                    if (key != null)
                    {
                        key.SetValue("ProgId", progId, RegistryValueKind.String);
                        AddLog("Default browser set to: " + progId);
                    }
                }
            }
            catch (Exception ex)
            {
                AddLog("SetDefaultBrowser failed: " + ex.Message);
            }
        }

        private void ClearDefaultBrowserIfMatches(string progId)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice", true))
            {
                // When the key is missing, current stays null. Only an exact ordinal match leads
                // to deleting the value.
                var current = key?.GetValue("ProgId")?.ToString();

                if (current == progId)
                {
                    key.DeleteValue("ProgId");
                    AddLog("Default browser cleared from: " + progId);
                }
            }
        }
        /// <summary>
        /// Populates the browser list with installed browsers via WebProtectionSettings.
        /// </summary>
        private void PopulateBrowsers()
        {
            // Cleared before the try, so a failure leaves the list empty rather than stale.
            lstBrowsers.Items.Clear();
            try
            {
                List<Halper.WebProtectionSettings.BrowserInfo> browsers = GetInstalledBrowsersForUi();

                // Items are BrowserInfo objects, so DisplayMember chooses which property is shown
                // as text.
                lstBrowsers.DisplayMember = "Name";   // Show browser name in ListBox
                lstBrowsers.ValueMember = "ProgId";   // But work with ProgId

                foreach (var b in browsers)
                    lstBrowsers.Items.Add(b);
            }
            catch (Exception ex)
            {
                AddLog("PopulateBrowsers failed: " + ex.Message);
            }
        }
        /// <summary>
        /// Returns a sanitized list of browsers from the private GetInstalledBrowsers().
        /// Falls back to _settings.Browsers if the private method fails.
        /// </summary>
        private List<Halper.WebProtectionSettings.BrowserInfo> GetInstalledBrowsersForUi()
        {
            // Any reflection or invocation failure falls through to the fallback, as does a
            // missing method (null) or a result of another type.
            try
            {
                // Use reflection to bypass private modifier
                var mi = _settings.GetType().GetMethod(
                    "GetInstalledBrowsers",
                    BindingFlags.Instance | BindingFlags.NonPublic);

                if (mi != null)
                {
                    // The as cast yields null when the method returns another list type, which
                    // also leads to the fallback.
                    var result = mi.Invoke(_settings, null) as
                        List<Halper.WebProtectionSettings.BrowserInfo>;
                    if (result != null)
                        return result;
                }
            }
            catch
            {
                // Ignore reflection errors; fallback will handle it
            }

            // Fallback: map _settings.Browsers to BrowserInfo for UI
            return _settings.Browsers
                .Select(b => new Halper.WebProtectionSettings.BrowserInfo
                {
                    Name = b.Name,
                    IsDefault = b.IsDefault,
                    IconPath = b.IconPath,
                    ProgId = b.Name // fallback ProgId
                })
                .ToList();
        }

        #endregion
        // =========================
        // UTIL
        // =========================
        private void AddLog(string text)
        {
            // BeginInvoke does not block the calling thread. Lines from other threads are appended
            // later, in posting order.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => AddLog(text)));
                return;
            }

            // Local time in 24-hour format, for example "[14:05:09] Web policy sent to service".
            string line = $"[{DateTime.Now:HH:mm:ss}] {text}";
            lstLog.Items.Add(line);
            // Scrolls so the newest line is the top visible item. Max guards against an index of
            // -1.
            lstLog.TopIndex = Math.Max(0, lstLog.Items.Count - 1);
        }
    }
}
