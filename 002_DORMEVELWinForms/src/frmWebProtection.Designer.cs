using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DORMEVEL.WinForms
{
    partial class frmWebProtection
    {
        private SplitContainer splitContainerMain;
        private GroupBox groupBoxScanner;
        private TextBox txtUrl;
        private Button btnScan;
        private Label lblStatus;
        private Label lbltop;

        private GroupBox groupBoxLists;
        private ListBox lstTrusted;
        private ListBox lstBlocked;
        private TextBox txtTrusted;
        private TextBox txtBlocked;
        private Button btnAddTrusted;
        private Button btnAddBlocked;
        private Button btnRemoveTrusted;
        private Button btnRemoveBlocked;
        private GroupBox groupBoxHosts;
        private TextBox txtHostDomain;
        private Button btnBlockHost;
        private Button btnUnblockHost;
        private Button btnBackupHosts;
        private Button btnRestoreHosts;

        private GroupBox groupBoxBrowsers;
        private ListBox lstBrowsers;
        private Button btnRefreshBrowsers;
        private TextBox txtBrowserName;
        private TextBox txtBrowserProgId;
        private CheckBox chkBrowserDefault;

        private Button btnExportConfig;
        private Button btnImportConfig;
        private ListBox lstLog;

        // =========================
        // DESIGN-TIME UI
        // =========================
        private void InitializeComponent()
        {
            this.splitContainerMain = new SplitContainer();
            this.groupBoxScanner = new GroupBox();
            this.txtUrl = new TextBox();
            this.btnScan = new Button();
            this.lblStatus = new Label();
            this.lbltop = new Label();
            this.groupBoxLists = new GroupBox();
            this.lstTrusted = new ListBox();
            this.lstBlocked = new ListBox();
            this.txtTrusted = new TextBox();
            this.txtBlocked = new TextBox();
            this.btnAddTrusted = new Button();
            this.btnAddBlocked = new Button();
            this.btnRemoveTrusted = new Button();
            this.btnRemoveBlocked = new Button();
            this.groupBoxHosts = new GroupBox();
            this.txtHostDomain = new TextBox();
            this.btnBlockHost = new Button();
            this.btnUnblockHost = new Button();
            this.btnBackupHosts = new Button();
            this.btnRestoreHosts = new Button();
            this.groupBoxBrowsers = new GroupBox();
            this.lstBrowsers = new ListBox();
            this.btnRefreshBrowsers = new Button();
            this.txtBrowserName = new TextBox();
            this.txtBrowserProgId = new TextBox();
            this.chkBrowserDefault = new CheckBox();
            this.btnExportConfig = new Button();
            this.btnImportConfig = new Button();
            this.lstLog = new ListBox();
            
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerMain)).BeginInit();
            this.splitContainerMain.Panel1.SuspendLayout();
            this.splitContainerMain.Panel2.SuspendLayout();
            this.splitContainerMain.SuspendLayout();
            this.groupBoxScanner.SuspendLayout();
            this.groupBoxLists.SuspendLayout();
            this.groupBoxHosts.SuspendLayout();
            this.groupBoxBrowsers.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainerMain
            // 
            this.splitContainerMain.Dock = DockStyle.Fill;
            this.splitContainerMain.Location = new Point(0, 80);
            this.splitContainerMain.Name = "splitContainerMain";

            // Panel1 layout
            this.splitContainerMain.Panel1.Controls.Add(this.groupBoxScanner);
            this.splitContainerMain.Panel1.Controls.Add(this.groupBoxLists);
            this.splitContainerMain.Panel1.Controls.Add(this.groupBoxHosts);

            // Panel2 layout
            this.splitContainerMain.Panel2.Controls.Add(this.groupBoxBrowsers);
            this.splitContainerMain.Panel2.Controls.Add(this.btnExportConfig);
            this.splitContainerMain.Panel2.Controls.Add(this.btnImportConfig);
            this.splitContainerMain.Panel2.Controls.Add(this.lstLog);



            this.splitContainerMain.Size = new Size(900, 520);
            this.splitContainerMain.SplitterDistance = 560;
            this.splitContainerMain.TabIndex = 0;
            // 
            // lbltop
            // 
            this.lbltop.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.lbltop.Location = new System.Drawing.Point(5, 5);
            this.lbltop.Name = "groupBoxScanner";
            this.lbltop.Size = new System.Drawing.Size(900, 70);

            this.lbltop.Text = "Web Protection Setup";
            this.lbltop.Font = new Font("Segoe UI", 20f, FontStyle.Bold);
            this.lbltop.ForeColor = System.Drawing.Color.DarkGreen;

            // 
            // groupBoxScanner
            // 
            this.groupBoxScanner.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)));
            this.groupBoxScanner.Controls.Add(this.txtUrl);
            this.groupBoxScanner.Controls.Add(this.btnScan);
            this.groupBoxScanner.Controls.Add(this.lblStatus);
            this.groupBoxScanner.Location = new System.Drawing.Point(12, 72);
            this.groupBoxScanner.Name = "groupBoxScanner";
            this.groupBoxScanner.Size = new System.Drawing.Size(580, 70);
            this.groupBoxScanner.TabIndex = 0;
            this.groupBoxScanner.TabStop = false;
            this.groupBoxScanner.Text = "URL Scanner";
            // 
            // txtUrl
            // 
            this.txtUrl.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtUrl.Location = new System.Drawing.Point(12, 28);
            this.txtUrl.Name = "txtUrl";
            this.txtUrl.Size = new System.Drawing.Size(340, 23);
            this.txtUrl.TabIndex = 0;
            // 
            // btnScan
            // 
            this.btnScan.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnScan.Location = new System.Drawing.Point(362, 26);
            this.btnScan.Name = "btnScan";
            this.btnScan.Size = new System.Drawing.Size(60, 26);
            this.btnScan.TabIndex = 1;
            this.btnScan.Text = "Scan";
            this.btnScan.UseVisualStyleBackColor = true;
            this.btnScan.Click += new System.EventHandler(this.btnScan_Click);
            // 
            // lblStatus
            // 
            this.lblStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblStatus.Location = new System.Drawing.Point(430, 28);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(66, 23);
            this.lblStatus.TabIndex = 2;
            this.lblStatus.Text = "-";
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // groupBoxLists
            // 
            this.groupBoxLists.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.groupBoxLists.Controls.Add(this.lstTrusted);
            this.groupBoxLists.Controls.Add(this.lstBlocked);
            this.groupBoxLists.Controls.Add(this.txtTrusted);
            this.groupBoxLists.Controls.Add(this.txtBlocked);
            this.groupBoxLists.Controls.Add(this.btnAddTrusted);
            this.groupBoxLists.Controls.Add(this.btnAddBlocked);
            this.groupBoxLists.Controls.Add(this.btnRemoveTrusted);
            this.groupBoxLists.Controls.Add(this.btnRemoveBlocked);
            this.groupBoxLists.Location = new System.Drawing.Point(12, 148);
            this.groupBoxLists.Name = "groupBoxLists";
            this.groupBoxLists.Size = new System.Drawing.Size(580, 220);
            this.groupBoxLists.TabIndex = 1;
            this.groupBoxLists.TabStop = false;
            this.groupBoxLists.Text = "Trusted / Blocked Sites";
            // 
            // lstTrusted
            // 
            this.lstTrusted.FormattingEnabled = true;
            this.lstTrusted.ItemHeight = 15;
            this.lstTrusted.Location = new System.Drawing.Point(12, 22);
            this.lstTrusted.Name = "lstTrusted";
            this.lstTrusted.Size = new System.Drawing.Size(270, 200);
            this.lstTrusted.TabIndex = 0;
            // 
            // lstBlocked
            // 
            this.lstBlocked.FormattingEnabled = true;
            this.lstBlocked.ItemHeight = 15;
            this.lstBlocked.Location = new System.Drawing.Point(290, 22);
            this.lstBlocked.Name = "lstBlocked";
            this.lstBlocked.Size = new System.Drawing.Size(270, 200);
            this.lstBlocked.TabIndex = 1;
            // 
            // txtTrusted
            // 
            this.txtTrusted.Location = new System.Drawing.Point(12, 230);
            this.txtTrusted.Name = "txtTrusted";
            this.txtTrusted.Size = new System.Drawing.Size(188, 23);
            this.txtTrusted.TabIndex = 2;
            // 
            // txtBlocked
            // 
            this.txtBlocked.Location = new System.Drawing.Point(290, 230);
            this.txtBlocked.Name = "txtBlocked";
            this.txtBlocked.Size = new System.Drawing.Size(188, 23);
            this.txtBlocked.TabIndex = 3;
            // 
            // btnAddTrusted
            // 
            this.btnAddTrusted.Location = new System.Drawing.Point(205, 230);
            this.btnAddTrusted.Name = "btnAddTrusted";
            this.btnAddTrusted.Size = new System.Drawing.Size(74, 24);
            this.btnAddTrusted.TabIndex = 4;
            this.btnAddTrusted.Text = "Add";
            this.btnAddTrusted.UseVisualStyleBackColor = true;
            this.btnAddTrusted.Click += new System.EventHandler(this.btnAddTrusted_Click);
            // 
            // btnAddBlocked
            // 
            this.btnAddBlocked.Location = new System.Drawing.Point(483, 230);
            this.btnAddBlocked.Name = "btnAddBlocked";
            this.btnAddBlocked.Size = new System.Drawing.Size(74, 24);
            this.btnAddBlocked.TabIndex = 5;
            this.btnAddBlocked.Text = "Add";
            this.btnAddBlocked.UseVisualStyleBackColor = true;
            this.btnAddBlocked.Click += new System.EventHandler(this.btnAddBlocked_Click);
            // 
            // btnRemoveTrusted
            // 
            this.btnRemoveTrusted.Location = new System.Drawing.Point(12, 264);
            this.btnRemoveTrusted.Name = "btnRemoveTrusted";
            this.btnRemoveTrusted.Size = new System.Drawing.Size(120, 24);
            this.btnRemoveTrusted.TabIndex = 6;
            this.btnRemoveTrusted.Text = "Remove Selected";
            this.btnRemoveTrusted.UseVisualStyleBackColor = true;
            this.btnRemoveTrusted.Click += new System.EventHandler(this.btnRemoveTrusted_Click);
            // 
            // btnRemoveBlocked
            // 
            this.btnRemoveBlocked.Location = new System.Drawing.Point(290, 264);
            this.btnRemoveBlocked.Name = "btnRemoveBlocked";
            this.btnRemoveBlocked.Size = new System.Drawing.Size(120, 24);
            this.btnRemoveBlocked.TabIndex = 7;
            this.btnRemoveBlocked.Text = "Remove Selected";
            this.btnRemoveBlocked.UseVisualStyleBackColor = true;
            this.btnRemoveBlocked.Click += new System.EventHandler(this.btnRemoveBlocked_Click);
            // 
            // groupBoxHosts
            // 
            this.groupBoxHosts.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxHosts.Controls.Add(this.txtHostDomain);
            this.groupBoxHosts.Controls.Add(this.btnBlockHost);
            this.groupBoxHosts.Controls.Add(this.btnUnblockHost);
            this.groupBoxHosts.Controls.Add(this.btnBackupHosts);
            this.groupBoxHosts.Controls.Add(this.btnRestoreHosts);
            this.groupBoxHosts.Location = new System.Drawing.Point(12, 372);
            this.groupBoxHosts.Name = "groupBoxHosts";
            this.groupBoxHosts.Size = new System.Drawing.Size(536, 135);
            this.groupBoxHosts.TabIndex = 2;
            this.groupBoxHosts.TabStop = false;
            this.groupBoxHosts.Text = "Hosts Manager";
            // 
            // txtHostDomain
            // 
            this.txtHostDomain.Location = new System.Drawing.Point(12, 26);
            this.txtHostDomain.Name = "txtHostDomain";
            this.txtHostDomain.Size = new System.Drawing.Size(336, 23);
            this.txtHostDomain.TabIndex = 0;
            // 
            // btnBlockHost
            // 
            this.btnBlockHost.Location = new System.Drawing.Point(354, 25);
            this.btnBlockHost.Name = "btnBlockHost";
            this.btnBlockHost.Size = new System.Drawing.Size(80, 24);
            this.btnBlockHost.TabIndex = 1;
            this.btnBlockHost.Text = "Block";
            this.btnBlockHost.UseVisualStyleBackColor = true;
            this.btnBlockHost.Click += new System.EventHandler(this.btnBlockHost_Click);
            // 
            // btnUnblockHost
            // 
            this.btnUnblockHost.Location = new System.Drawing.Point(440, 25);
            this.btnUnblockHost.Name = "btnUnblockHost";
            this.btnUnblockHost.Size = new System.Drawing.Size(80, 24);
            this.btnUnblockHost.TabIndex = 2;
            this.btnUnblockHost.Text = "Unblock";
            this.btnUnblockHost.UseVisualStyleBackColor = true;
            this.btnUnblockHost.Click += new System.EventHandler(this.btnUnblockHost_Click);
            // 
            // btnBackupHosts
            // 
            this.btnBackupHosts.Location = new System.Drawing.Point(12, 66);
            this.btnBackupHosts.Name = "btnBackupHosts";
            this.btnBackupHosts.Size = new System.Drawing.Size(120, 28);
            this.btnBackupHosts.TabIndex = 3;
            this.btnBackupHosts.Text = "Ensure Backup";
            this.btnBackupHosts.UseVisualStyleBackColor = true;
            this.btnBackupHosts.Click += new System.EventHandler(this.btnBackupHosts_Click);
            // 
            // btnRestoreHosts
            // 
            this.btnRestoreHosts.Location = new System.Drawing.Point(138, 66);
            this.btnRestoreHosts.Name = "btnRestoreHosts";
            this.btnRestoreHosts.Size = new System.Drawing.Size(120, 28);
            this.btnRestoreHosts.TabIndex = 4;
            this.btnRestoreHosts.Text = "Restore Backup";
            this.btnRestoreHosts.UseVisualStyleBackColor = true;
            this.btnRestoreHosts.Click += new System.EventHandler(this.btnRestoreHosts_Click);
            // 
            // groupBoxBrowsers
            // 
            this.groupBoxBrowsers.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.groupBoxBrowsers.Controls.Add(this.lstBrowsers);
            this.groupBoxBrowsers.Controls.Add(this.btnRefreshBrowsers);
            this.groupBoxBrowsers.Controls.Add(this.txtBrowserName);
            this.groupBoxBrowsers.Controls.Add(this.txtBrowserProgId);
            this.groupBoxBrowsers.Controls.Add(this.chkBrowserDefault);
            this.groupBoxBrowsers.Location = new System.Drawing.Point(8, 72);
            this.groupBoxBrowsers.Name = "groupBoxBrowsers";
            this.groupBoxBrowsers.Size = new System.Drawing.Size(350, 264);
            this.groupBoxBrowsers.TabIndex = 0;
            this.groupBoxBrowsers.TabStop = false;
            this.groupBoxBrowsers.Text = "Browsers";
            // 
            // lstBrowsers
            // 
            this.lstBrowsers.FormattingEnabled = true;
            this.lstBrowsers.ItemHeight = 15;
            this.lstBrowsers.Location = new System.Drawing.Point(12, 22);
            this.lstBrowsers.Name = "lstBrowsers";
            this.lstBrowsers.Size = new System.Drawing.Size(326, 199);
            this.lstBrowsers.TabIndex = 0;
            this.lstBrowsers.SelectedIndexChanged += new System.EventHandler(this.lstBrowsers_SelectedIndexChanged);
            // 
            // btnRefreshBrowsers
            // 
            this.btnRefreshBrowsers.Location = new System.Drawing.Point(12, 227);
            this.btnRefreshBrowsers.Name = "btnRefreshBrowsers";
            this.btnRefreshBrowsers.Size = new System.Drawing.Size(120, 28);
            this.btnRefreshBrowsers.TabIndex = 1;
            this.btnRefreshBrowsers.Text = "Refresh";
            this.btnRefreshBrowsers.UseVisualStyleBackColor = true;
            this.btnRefreshBrowsers.Click += new System.EventHandler(this.btnRefreshBrowsers_Click);
            // 
            // txtBrowserName
            // 
            this.txtBrowserName.Location = new System.Drawing.Point(12, 261);
            this.txtBrowserName.Name = "txtBrowserName";
            this.txtBrowserName.Size = new System.Drawing.Size(326, 23);
            this.txtBrowserName.TabIndex = 2;
            this.txtBrowserName.Enabled = false;
            // 
            // txtBrowserProgId
            // 
            this.txtBrowserProgId.Location = new System.Drawing.Point(12, 290);
            this.txtBrowserProgId.Name = "txtBrowserProgId";
            this.txtBrowserProgId.Size = new System.Drawing.Size(326, 23);
            this.txtBrowserProgId.TabIndex = 3;
            this.txtBrowserProgId.Enabled = false;
            // 
            // chkBrowserDefault
            // 
            this.chkBrowserDefault.AutoSize = true;
            this.chkBrowserDefault.Location = new System.Drawing.Point(12, 319);
            this.chkBrowserDefault.Name = "chkBrowserDefault";
            this.chkBrowserDefault.Size = new System.Drawing.Size(87, 19);
            this.chkBrowserDefault.TabIndex = 4;
            this.chkBrowserDefault.Text = "Is Default";
            this.chkBrowserDefault.UseVisualStyleBackColor = true;
            this.chkBrowserDefault.CheckedChanged += new System.EventHandler(this.ChkBrowserDefault_CheckedChanged);
            this.chkBrowserDefault.Enabled = false;
            // 
            // btnExportConfig
            // 
            this.btnExportConfig.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnExportConfig.Location = new System.Drawing.Point(28, 348);
            this.btnExportConfig.Name = "btnExportConfig";
            this.btnExportConfig.Size = new System.Drawing.Size(120, 28);
            this.btnExportConfig.TabIndex = 1;
            this.btnExportConfig.Text = "Export Config";
            this.btnExportConfig.UseVisualStyleBackColor = true;
            this.btnExportConfig.Click += new System.EventHandler(this.btnExportConfig_Click);
            // 
            // btnImportConfig
            // 
            this.btnImportConfig.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnImportConfig.Location = new System.Drawing.Point(154, 348);
            this.btnImportConfig.Name = "btnImportConfig";
            this.btnImportConfig.Size = new System.Drawing.Size(120, 28);
            this.btnImportConfig.TabIndex = 2;
            this.btnImportConfig.Text = "Import Config";
            this.btnImportConfig.UseVisualStyleBackColor = true;
            this.btnImportConfig.Click += new System.EventHandler(this.btnImportConfig_Click);
            // 
            // lstLog
            // 
            this.lstLog.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lstLog.FormattingEnabled = true;
            this.lstLog.ItemHeight = 15;
            this.lstLog.Location = new System.Drawing.Point(8, 382);
            this.lstLog.Name = "lstLog";
            this.lstLog.Size = new System.Drawing.Size(366, 124);
            this.lstLog.TabIndex = 3;
            // 
            // frmWebProtection
            // 
            this.Controls.Add(this.lbltop);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.splitContainerMain);
            this.Name = "frmWebProtection";
            this.Size = new System.Drawing.Size(900, 520);
            this.splitContainerMain.Panel1.ResumeLayout(false);
            this.splitContainerMain.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerMain)).EndInit();
            this.splitContainerMain.ResumeLayout(false);
            this.groupBoxScanner.ResumeLayout(false);
            this.groupBoxScanner.PerformLayout();
            this.groupBoxLists.ResumeLayout(false);
            this.groupBoxLists.PerformLayout();
            this.groupBoxHosts.ResumeLayout(false);
            this.groupBoxHosts.PerformLayout();
            this.groupBoxBrowsers.ResumeLayout(false);
            this.groupBoxBrowsers.PerformLayout();
            this.ResumeLayout(false);
        }

        private void ChkBrowserDefault_CheckedChanged(object sender, EventArgs e)
        {
        }

        
        /// <summary>
        /// Sets a browser as default.
        /// Writes directly to Windows registry for simplicity.
        /// </summary>
        private void SetBrowserAsDefault(Halper.WebProtectionSettings.BrowserInfo browser)
        {
            try
            {
                string progId = browser.ProgId;
                if (string.IsNullOrWhiteSpace(progId))
                {
                    AddLog("Missing ProgId for browser.");
                    return;
                }

                // - Update file extensions
                string[] exts = new[] { ".htm", ".html", ".shtml", ".xht", ".xhtml" };
                string[] protocols = new[] { "http", "https" };

                // Update file associations
                foreach (var ext in exts)
                {
                    Registry.SetValue(
                        $@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{ext}\OpenWithProgids",
                        progId,
                        0,
                        RegistryValueKind.DWord
                    );
                }

                // Update URL protocols
                foreach (var proto in protocols)
                {
                    Registry.SetValue(
                        $@"HKEY_CURRENT_USER\Software\Microsoft\Windows\Shell\Associations\URLAssociations\{proto}\UserChoice",
                        "ProgId",
                        progId
                    );
                }

                AddLog($"Browser set as default via registry: {browser.Name}");
            }
            catch (Exception ex)
            {
                AddLog("Registry error: " + ex.Message);
            }
        }
    }
}
