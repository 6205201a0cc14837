using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace DORMEVEL.WinForms
{
    /// <summary>
    /// Firewall page built on MainForm's public firewall members: the on/off override, the blocked
    /// apps kept in blocked_apps.txt, and the rules the service writes back to firewall_rules.json.
    /// </summary>
    public class frmAdvanceFirewall : UserControl
    {
        private const string BlockedAppsFile = @"C:\ProgramData\DORMEVEL\blocked_apps.txt";
        private const string RulesFile = @"C:\ProgramData\DORMEVEL\firewall_rules.json";

        private readonly MainForm _main;
        private readonly CheckBox chkFirewall;
        private readonly Label lblPolicy;
        private readonly ListBox lstBlockedApps, lstRules;
        private readonly Button btnAddApp, btnRemoveApp, btnRefresh;
        private bool _loading;

        public frmAdvanceFirewall(MainForm main)
        {
            _main = main;
            Size = new Size(1035, 645);
            BackColor = Color.FromArgb(245, 248, 250);
            Font = new Font("Segoe UI", 9f);

            Controls.Add(new Label
            {
                Text = "Advanced Firewall",
                Font = new Font("Segoe UI Semibold", 20f),
                ForeColor = Color.FromArgb(45, 45, 45),
                Location = new Point(30, 10),
                AutoSize = true
            });

            var card = new Panel { Location = new Point(30, 55), Size = new Size(975, 70), BackColor = Color.White };
            chkFirewall = new CheckBox
            {
                Name = "chkFirewall",
                Font = new Font("Segoe UI Semibold", 12f),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(20, 10),
                AutoSize = true
            };
            chkFirewall.CheckedChanged += (s, e) =>
            {
                if (_loading) return;
                _main.SetUserFirewallOverride(chkFirewall.Checked);
                UpdateFirewallState();
            };
            lblPolicy = new Label
            {
                Text = "Your administrator's policy locks the firewall setting.",
                Font = new Font("Segoe UI", 10f),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(22, 40),
                AutoSize = true
            };
            card.Controls.Add(chkFirewall);
            card.Controls.Add(lblPolicy);
            Controls.Add(card);

            lstBlockedApps = AddList("lstBlockedApps", "Blocked applications", 30);
            lstRules = AddList("lstRules", "Firewall rules", 530);

            btnAddApp = AddButton("btnAddApp", "Add app", 30, Color.FromArgb(37, 99, 235));
            btnRemoveApp = AddButton("btnRemoveApp", "Remove", 170, Color.FromArgb(220, 38, 38));
            btnRefresh = AddButton("btnRefresh", "Refresh", 530, Color.FromArgb(37, 99, 235));
            btnAddApp.Click += (s, e) =>
            {
                using (var dlg = new OpenFileDialog { Filter = "Applications (*.exe)|*.exe", Title = "Select an application to block" })
                {
                    if (dlg.ShowDialog() == DialogResult.OK) AddBlockedApp(dlg.FileName);
                }
            };
            btnRemoveApp.Click += (s, e) => RemoveSelectedApp();
            btnRefresh.Click += (s, e) => RefreshLists();

            UpdateFirewallState();
            RefreshLists();
        }

        /// <summary>
        /// Adds the exe's file name to blocked_apps.txt and asks the service to block its path.
        /// </summary>
        public void AddBlockedApp(string exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath)) return;
            _main.AddBlockedAppLocal(Path.GetFileName(exePath));
            _main.SendFirewallCommand("block", "Blocked_" + Path.GetFileNameWithoutExtension(exePath), exePath);
            LoadBlockedApps();
        }

        /// <summary>
        /// Removes the selected app from blocked_apps.txt and asks the service to delete its rule.
        /// The service command word for deleting a rule is "remove" (FirewallHelper.RemoveRule).
        /// </summary>
        public void RemoveSelectedApp()
        {
            if (!(lstBlockedApps.SelectedItem is string app)) return;
            string ruleName = "Blocked_" + Path.GetFileNameWithoutExtension(app);
            _main.RemoveBlockedAppLocal(app);
            _main.SendFirewallCommand("remove", ruleName);
            LoadBlockedApps();
        }

        /// <summary>
        /// Syncs blocked_apps.txt from the service's rules file, then reloads both lists.
        /// </summary>
        public void RefreshLists()
        {
            _main.SyncBlockedAppsWithLocalRules();
            LoadBlockedApps();
            LoadRules();
        }

        private void UpdateFirewallState()
        {
            _loading = true;
            bool allowed = _main.IsFirewallOverrideAllowed();
            chkFirewall.Checked = _main.IsFirewallOn();
            chkFirewall.Text = chkFirewall.Checked ? "Firewall: On" : "Firewall: Off";
            chkFirewall.Enabled = allowed;
            lblPolicy.Visible = !allowed;
            _loading = false;
        }

        private void LoadBlockedApps()
        {
            lstBlockedApps.Items.Clear();
            if (!File.Exists(BlockedAppsFile)) return;
            foreach (var app in File.ReadAllLines(BlockedAppsFile).Select(s => s.Trim()).Where(s => s.Length > 0))
                lstBlockedApps.Items.Add(app);
        }

        private void LoadRules()
        {
            lstRules.Items.Clear();
            try
            {
                if (!File.Exists(RulesFile)) return;
                string json;
                using (var fs = new FileStream(RulesFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs))
                    json = sr.ReadToEnd();
                var rules = JsonConvert.DeserializeObject<List<FirewallRuleModel>>(json) ?? new List<FirewallRuleModel>();
                foreach (var r in rules)
                    lstRules.Items.Add(r.Name + "  —  " + r.Action);
            }
            catch (Exception ex)
            {
                lstRules.Items.Add("Could not read firewall rules: " + ex.Message);
            }
        }

        private ListBox AddList(string name, string title, int x)
        {
            Controls.Add(new Label
            {
                Text = title,
                Font = new Font("Segoe UI Semibold", 12f),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(x, 140),
                AutoSize = true
            });
            var list = new ListBox
            {
                Name = name,
                Font = new Font("Segoe UI", 10f),
                Location = new Point(x, 170),
                Size = new Size(475, 370),
                IntegralHeight = false,
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(list);
            return list;
        }

        private Button AddButton(string name, string text, int x, Color color)
        {
            var b = new Button
            {
                Name = name,
                Text = text,
                Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(x, 555),
                Size = new Size(130, 40),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            Controls.Add(b);
            return b;
        }
    }
}
