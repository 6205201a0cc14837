/*
 * Keeps the trusted and blocked site lists in step across four places: the saved config, the
 * scanner object, the two list boxes, and a JSON command file written to CommandDir. Add and
 * remove handlers edit _config, save it, write the command file, and then call
 * RefreshTrustedBlockedLists. That method rebuilds the displayed lists from the config and, when a
 * central policy is active, from the policy text, and feeds the result to the scanner.
 * ApplyLockStatus hides the manual edit controls when the policy forbids client override. _config
 * is loaded lazily, so each method here that reads it calls EnsureConfig first.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Application = System.Windows.Forms.Application;

namespace DORMEVEL.WinForms
{
    public partial class frmWebProtection : UserControl
    {
        // ==========  folder where commands for the service are dropped  =====
        private const string CommandDir = @"C:\ProgramData\DORMEVEL\commands";

        /// <summary>
        /// Created in InitializeRuntime and used here without null checks, so these methods need
        /// runtime initialization to have run.
        /// </summary>
        private Halper.WebProtection _scanner;
        private Halper.WebProtectionSettings _settings;
        /// <summary>
        /// Holds the locally saved trusted and blocked lists. It is null until InitializeRuntime or
        /// EnsureConfig loads it, and the import handler replaces it.
        /// </summary>
        private Halper.WebProtectionConfig _config;
        
        /// <summary>
        /// Loads only once. Later calls keep the in-memory instance, so edits made to it survive
        /// until ConfigManager.Save writes them.
        /// </summary>
        private void EnsureConfig()
        {
            if (_config == null)
                _config = Halper.ConfigManager.Load();
        }

        // ListBox item drawing for modern styling
        private void ListBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            // A ListBox can raise DrawItem with index -1 (for example when empty), and indexing
            // Items with -1 would throw.
            if (e.Index < 0) return;
            string text = ((ListBox)sender).Items[e.Index].ToString();
            bool selected = ((e.State & DrawItemState.Selected) == DrawItemState.Selected);

            // The background is filled first so the text and the separator line are drawn on top
            // of it.
            using (SolidBrush bgBrush = new SolidBrush(selected ? Color.FromArgb(224, 242, 254) : Color.White))
            {
                e.Graphics.FillRectangle(bgBrush, e.Bounds);
            }

            Color txtColor = selected ? Color.FromArgb(3, 105, 161) : Color.FromArgb(51, 65, 85);
            // A new font and brush are created and disposed for each item draw.
            using (Font itemFont = new Font("Segoe UI", 9.5F, FontStyle.Regular))
            using (SolidBrush txtBrush = new SolidBrush(txtColor))
            {
                // Inset of 10,4 inside the 26-pixel item height set in InitializeRuntime, which
                // roughly centres the 9.5pt text vertically.
                e.Graphics.DrawString(text, itemFont, txtBrush, e.Bounds.X + 10, e.Bounds.Y + 4);
            }

            using (Pen separatorPen = new Pen(Color.FromArgb(241, 245, 249), 1))
            {
                // Bounds.Bottom is one past the last row, so Bottom - 1 puts the separator on the
                // item's own last pixel row.
                e.Graphics.DrawLine(separatorPen, e.Bounds.X, e.Bounds.Bottom - 1, e.Bounds.Right, e.Bounds.Bottom - 1);
            }

            // Drawn last so the focus cue sits over the custom painting.
            e.DrawFocusRectangle();
        }

        // =====================================================
        // SYNC TRUSTED & BLOCKED LISTS FROM POLICY & LOCAL CONFIG
        // =====================================================
        private void RefreshTrustedBlockedLists()
        {
            try
            {
                EnsureConfig();

                // 1. Get client local lists
                List<string> localTrusted = _config.TrustedSites.Distinct().ToList();
                // This Distinct uses the default case-sensitive comparer, so "A.com" and "a.com"
                // both stay until the case-insensitive merge below.
                List<string> localBlocked = _config.BlockedSites.Distinct().ToList();

                // 2. Get central policy lists (if connected and contextually active)
                if (MainForm.Instance?.ActivePolicy != null)
                {
                    // Policy text is parsed freshly on every refresh, so changes to ActivePolicy
                    // show up on the next call.
                    var policy = MainForm.Instance.ActivePolicy;

                    List<string> policyBlocked = new List<string>();
                    if (!string.IsNullOrEmpty(policy.BlockedWebsitesList))
                    {
                        // Example: "Example.com; ads.net\r\n" splits into "Example.com", "
                        // ads.net" and "", then after trim, lowercase and filtering gives
                        // ["example.com", "ads.net"]. Entries made only of spaces are dropped by
                        // the Where after trimming.
                        policyBlocked = policy.BlockedWebsitesList
                            .Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => s.Trim().ToLower())
                            .Where(s => !string.IsNullOrEmpty(s))
                            .Distinct()
                            .ToList();
                    }

                    List<string> policyTrusted = new List<string>();
                    if (!string.IsNullOrEmpty(policy.TrustedWebsitesList))
                    {
                        // Parsed the same way as the blocked list.
                        policyTrusted = policy.TrustedWebsitesList
                            .Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => s.Trim().ToLower())
                            .Where(s => !string.IsNullOrEmpty(s))
                            .Distinct()
                            .ToList();
                    }

                    // Merge local and policy lists with distinct (case-insensitive) elements ONLY IF AllowOverride is enabled
                    if (policy.allowClientOverride)
                    {
                        // Local entries come first and keep their order. Example: local ["a.com"]
                        // and policy ["A.com", "b.com"] give ["a.com", "b.com"].
                        localBlocked = localBlocked.Concat(policyBlocked).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        localTrusted = localTrusted.Concat(policyTrusted).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    }
                    else
                    {
                        // Strict central management mode: Client local settings cannot override administrator exclusions
                        localBlocked = policyBlocked;
                        // Only the displayed and scanner lists are replaced. _config still holds
                        // the local entries, and they are saved and sent to the service as before.
                        localTrusted = policyTrusted;
                    }
                }

                // 3. Update backend scanner: the lists fed last time leave it first, so sites
                // missing from the new lists are no longer trusted or blocked.
                foreach (var site in lstTrusted.DataSource as List<string> ?? new List<string>())
                    _scanner.RemoveTrusted(site);
                // On the first call DataSource is null, so the fallback empty list means nothing
                // is removed.
                foreach (var site in lstBlocked.DataSource as List<string> ?? new List<string>())
                    _scanner.RemoveUntrusted(site);
                // Re-adding after the removals makes the scanner hold exactly the newly computed
                // lists.
                foreach (var site in localTrusted)
                {
                    _scanner.AddTrusted(site);
                }

                foreach (var site in localBlocked)
                {
                    _scanner.AddUntrusted(site);
                }

                // 4. Update UI ListBoxes, keeping the user's choice through the rebind
                object trustedChoice = lstTrusted.SelectedItem, blockedChoice = lstBlocked.SelectedItem;
                // Clearing DataSource before assigning the new list drops the old binding. The
                // rebind also resets the selection, which is why the choice is saved and restored.
                lstTrusted.DataSource = null;
                lstTrusted.DataSource = localTrusted;

                lstBlocked.DataSource = null;
                lstBlocked.DataSource = localBlocked;
                // Strings compare by content, so the same site is reselected in the newly built
                // list instance.
                if (trustedChoice != null) lstTrusted.SelectedItem = trustedChoice;
                if (blockedChoice != null) lstBlocked.SelectedItem = blockedChoice;
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the caller's later steps (clearing the text box and
                // so on) still run.
                AddLog("Syncing lists failed: " + ex.Message);
            }
        }

        public void RefreshPolicyExclusions()
        {
            // Invoke is synchronous, so a background caller waits until both the list refresh and
            // the lock update finish on the UI thread.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(RefreshPolicyExclusions));
                return;
            }

            // Lists are rebuilt before the lock state, so the lock layout applies to the final
            // contents.
            RefreshTrustedBlockedLists();
            ApplyLockStatus();
        }

        public void ApplyLockStatus()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(ApplyLockStatus));
                return;
            }

            // With no active policy, manual editing stays allowed.
            bool canOverride = true;
            if (MainForm.Instance?.ActivePolicy != null)
            {
                canOverride = MainForm.Instance.ActivePolicy.allowClientOverride;
            }

            // Same formula as InitializeRuntime so the heights match. Example: a split height of
            // 410 gives lists 270 pixels high and an input row at y = 332.
            int listBoxHeight = splitContainerMain.Height - 140;
            int inputRowY = 50 + listBoxHeight + 12;

            if (!canOverride)
            {
                // Hide local manual addition/removal textboxes and buttons
                txtTrusted.Visible = false;
                // Hidden rather than disabled, so the freed space can go to the lists.
                btnAddTrusted.Visible = false;
                btnRemoveTrusted.Visible = false;

                txtBlocked.Visible = false;
                btnAddBlocked.Visible = false;
                btnRemoveBlocked.Visible = false;

                // Expand ListBoxes to full height when input rows are hidden
                lstTrusted.Height = listBoxHeight + 80;
                lstBlocked.Height = listBoxHeight + 80;

                // Add or bring to front a sleek, professional lock notification label
                var existingLabel = groupBoxLists.Controls.OfType<Label>().FirstOrDefault(l => l.Text.StartsWith("🔒"));
                // The label is found by its lock-symbol prefix, so repeated calls never add a
                // second one.
                if (existingLabel == null)
                {
                    // Placed slightly below inputRowY, in the space the hidden input row used.
                    Label lblPolicyLock = new Label
                    {
                        Text = "🔒 Exclusions are managed by central administrative policy. Manual changes are disabled.",
                        ForeColor = Color.FromArgb(220, 38, 38), // red-600
                        Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
                        AutoSize = true,
                        Location = new Point(20, inputRowY + 10)
                    };
                    groupBoxLists.Controls.Add(lblPolicyLock);
                    lblPolicyLock.BringToFront();
                }
            }
            else
            {
                // Show manual addition/removal textboxes and buttons
                txtTrusted.Visible = true;
                btnAddTrusted.Visible = true;
                btnRemoveTrusted.Visible = true;

                txtBlocked.Visible = true;
                btnAddBlocked.Visible = true;
                btnRemoveBlocked.Visible = true;

                // Restore default ListBox height
                lstTrusted.Height = listBoxHeight;
                lstBlocked.Height = listBoxHeight;

                // Remove lock label if it exists
                var existingLabel = groupBoxLists.Controls.OfType<Label>().FirstOrDefault(l => l.Text.StartsWith("🔒"));
                if (existingLabel != null)
                {
                    // Removed and then disposed, because a control removed from Controls is not
                    // disposed with the form.
                    groupBoxLists.Controls.Remove(existingLabel);
                    existingLabel.Dispose();
                }
            }
        }

        private void SendWebPolicyToService()
        {
            try
            {
                EnsureConfig();

                // Only the local config lists are sent, never the policy lists. The anonymous
                // property names become the JSON keys.
                var policy = new
                {
                    is_manual = true,
                    trusted_sites = _config.TrustedSites,
                    blocked_sites = _config.BlockedSites
                };
                string json = JsonConvert.SerializeObject(policy, Formatting.Indented);
                // _lastPolicyHash starts as "", which never equals a number's string form, so the
                // first send in a session always writes a file.
                string currentHash = json.GetHashCode().ToString();
                if (_lastPolicyHash == currentHash)
                {
                    AddLog("No changes in web policy");
                    return;
                }

                _lastPolicyHash = currentHash;

                Directory.CreateDirectory(CommandDir);

                // Tick-based names make each command file distinct, so successive sends do not
                // overwrite one another.
                string file = Path.Combine(
                    CommandDir,
                    $"web_{DateTime.Now.Ticks}.json"
                );

                File.WriteAllText(file, json);
                AddLog("Web policy sent to service");
            }
            catch (Exception ex)
            {
                AddLog("Failed to send web policy: " + ex.Message);
            }
        }
        
        // ==================================================
        // SCAN BUTTON
        // ==================================================
        private async void btnScan_Click(object sender, EventArgs e)
        {
            string url = txtUrl.Text.Trim();
            if (string.IsNullOrEmpty(url))
            {
                MessageBox.Show("Enter a URL to scan.", "Validation",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Disabled during the await to prevent overlapping scans. The finally block re-enables
            // it even after an error.
            btnScan.Enabled = false;
            lblStatus.Text = "Scanning...";

            try
            {
                // The await resumes on the UI thread, so the label and lists can be updated
                // directly.
                bool allowed = await _scanner.ScanUrlAsync(url);
                lblStatus.Text = allowed ? "Allowed" : "Blocked";

                if (allowed)
                {
                    AddLog("ALLOW → " + url);
                    // The scan verdict is added to the matching list, which also saves it and
                    // sends it to the service.
                    Trusted(url);
                }
                else
                {
                    AddLog("BLOCK → " + url);
                    Blocked(url);
                }
            }
            catch (Exception ex)
            {
                AddLog("Scan error: " + ex.Message);
            }
            finally
            {
                btnScan.Enabled = true;
            }
        }

        // =========================
        // BLOCK SITE
        // =========================
        private void btnAddBlocked_Click(object sender, EventArgs e)
        {
            Blocked(txtBlocked.Text.Trim());
        }

        private void Blocked(string rawInput)
        {
            try
            {
                EnsureConfig();

                string domain = SanitizeDomain(rawInput);
                // Empty or unusable input returns quietly, with no message.
                if (string.IsNullOrEmpty(domain)) return;

                _scanner.AddUntrusted(domain);

                // The case-insensitive check avoids duplicates. Domains added here are already
                // lowercase because of SanitizeDomain.
                if (!_config.BlockedSites.Contains(domain, StringComparer.OrdinalIgnoreCase))
                    _config.BlockedSites.Add(domain);

                // Save, send, then refresh: the refresh reads _config, so it must come after the
                // edit.
                Halper.ConfigManager.Save(_config);
                SendWebPolicyToService();

                RefreshTrustedBlockedLists();
                txtBlocked.Clear();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Block failed: " + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        // =========================
        // TRUST SITE
        // =========================
        private void btnAddTrusted_Click(object sender, EventArgs e)
        {
            Trusted(txtTrusted.Text.Trim());
        }

        private void Trusted(string rawInput)
        {
            try
            {
                EnsureConfig();

                string domain = SanitizeDomain(rawInput);
                if (string.IsNullOrEmpty(domain)) return;

                _scanner.AddTrusted(domain);

                if (!_config.TrustedSites.Contains(domain, StringComparer.OrdinalIgnoreCase))
                    _config.TrustedSites.Add(domain);

                Halper.ConfigManager.Save(_config);
                SendWebPolicyToService();
                RefreshTrustedBlockedLists();
                txtTrusted.Clear();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Trust failed: " + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        // Hash of the last policy sent to the service
        private string _lastPolicyHash = "";

        private static string SanitizeDomain(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            input = input.Trim().ToLowerInvariant();

            if (input.StartsWith("http://"))
                input = input.Substring(7);
            else if (input.StartsWith("https://"))
                input = input.Substring(8);

            int slashIndex = input.IndexOf('/');
            if (slashIndex > 0)
                input = input.Substring(0, slashIndex);

            return input;
        }
        // =========================
        // REMOVE FROM LIST
        // =========================
        private void btnRemoveTrusted_Click(object sender, EventArgs e)
        {
            // Only runs when a string item is selected. List.Remove matches exact case. A site
            // shown only because of the policy is not in _config, so the refresh brings it back.
            if (lstTrusted.SelectedItem is string domain)
            {
                EnsureConfig();

                _scanner.RemoveTrusted(domain);
                _config.TrustedSites.Remove(domain);
                Halper.ConfigManager.Save(_config);
                SendWebPolicyToService();
                RefreshTrustedBlockedLists();
            }
        }

        private void btnRemoveBlocked_Click(object sender, EventArgs e)
        {
            // Same flow as removing a trusted site, applied to the blocked list.
            if (lstBlocked.SelectedItem is string domain)
            {
                EnsureConfig();

                _scanner.RemoveUntrusted(domain);
                _config.BlockedSites.Remove(domain);
                Halper.ConfigManager.Save(_config);
                SendWebPolicyToService();
                RefreshTrustedBlockedLists();
            }
        }
    }
}
