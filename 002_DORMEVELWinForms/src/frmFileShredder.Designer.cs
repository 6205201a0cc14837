using System;
using System.Drawing;
using System.Windows.Forms;
using DORMEVEL.WinForms.Editable;

namespace DORMEVEL.WinForms
{
    partial class frmFileShredder
    {
        // Main UI Controls
        private Label lblTitle;
        private Label lblDescription;
        private Label lblShredType;
        private Label lblStatus;
        private Label lblFolderPath;
        private PictureBox picLogo;

        private RoundedPanel grpFolderSelection;
        private RadioButton rbRecycleBin;
        private RadioButton rbTempFiles;
        private RadioButton rbCustomFolder;
        private Button btnBrowse;
        private RoundButton btnShred;
        private RoundButton btnCancel; // Cancel button for long operations
        private ComboBox cmbShredType;
        private ProgressBar progressBar;
        private CheckBox chkDarkMode;
        private Panel dragOverlay;

        private void InitializeComponent()
        {
            // UserControl properties
            Size = new Size(1035, 645);
            BackColor = Color.FromArgb(245, 248, 250);

            AllowDrop = true;

            // Use expression-bodied event handler / lambda for DragEnter to match pattern used elsewhere
            DragEnter += (s, e) =>
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop)) { e.Effect = DragDropEffects.Copy; dragOverlay.Visible = true; }
            };
            DragLeave += (s, e) => dragOverlay.Visible = false;
            DragDrop += FrmFileShredder_DragDrop;

            // Header Title
            lblTitle = new Label()
            {
                Text = "File Shredder",
                Font = new Font("Segoe UI Semibold", 20f),
                ForeColor = Color.FromArgb(45, 45, 45),
                Location = new Point(30, 10),
                AutoSize = true
            };
            Controls.Add(lblTitle);

            // Description Card
            var descPanel = new RoundedPanel()
            {
                Location = new Point(30, 55),
                Size = new Size(975, 105),
                BackColor = Color.White,
                BorderRadius = 16
            };
            lblDescription = new Label()
            {
                Text = "Files deleted normally can easily be recovered by unauthorized tools. " +
                       "Secure File Shredder uses military-grade multi-pass overwriting algorithms to overwrite file data " +
                       "with random patterns before removal, guaranteeing that deleted items cannot be restored.",
                Font = new Font("Segoe UI", 10f),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(20, 15),
                Size = new Size(935, 75)
            };
            descPanel.Controls.Add(lblDescription);
            Controls.Add(descPanel);

            // Shred Selection & Configuration Card
            grpFolderSelection = new RoundedPanel()
            {
                Location = new Point(30, 175),
                Size = new Size(975, 430),
                BackColor = Color.White,
                BorderRadius = 16
            };

            // Radio Buttons for target
            rbRecycleBin = new RadioButton()
            {
                Text = "Recycle Bin (Securely shred deleted system items)",
                Font = new Font("Segoe UI Semibold", 10.5f),
                ForeColor = Color.FromArgb(71, 85, 105),
                Location = new Point(30, 35),
                Size = new Size(420, 30),
                Checked = true
            };

            rbTempFiles = new RadioButton()
            {
                Text = "Temporary Internet Files (Clear browsers & offline cache)",
                Font = new Font("Segoe UI Semibold", 10.5f),
                ForeColor = Color.FromArgb(71, 85, 105),
                Location = new Point(30, 80),
                Size = new Size(420, 30)
            };

            rbCustomFolder = new RadioButton()
            {
                Text = "Custom Files or Folders (Choose target item manually)",
                Font = new Font("Segoe UI Semibold", 10.5f),
                ForeColor = Color.FromArgb(71, 85, 105),
                Location = new Point(30, 125),
                Size = new Size(420, 30)
            };

            btnBrowse = new Button()
            {
                Text = "Select Target...",
                Font = new Font("Segoe UI Semibold", 9.5f),
                Location = new Point(55, 170),
                Size = new Size(130, 35),
                Enabled = false,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(241, 245, 249),
                ForeColor = Color.FromArgb(71, 85, 105)
            };
            btnBrowse.FlatAppearance.BorderColor = Color.FromArgb(226, 232, 240);
            btnBrowse.Click += BtnBrowse_Click;

            rbCustomFolder.CheckedChanged += (s, e) =>
            {
                btnBrowse.Enabled = rbCustomFolder.Checked;
                btnBrowse.BackColor = rbCustomFolder.Checked ? Color.FromArgb(241, 245, 249) : Color.FromArgb(248, 250, 252);
            };

            lblFolderPath = new Label()
            {
                Text = "No file or folder selected",
                Font = new Font("Segoe UI Semibold", 9.5f),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(200, 178),
                AutoSize = true
            };

            // Overwrite parameters / settings panel
            lblShredType = new Label()
            {
                Text = "Security Shred Type:",
                Font = new Font("Segoe UI Semibold", 10.5f),
                ForeColor = Color.FromArgb(71, 85, 105),
                Location = new Point(500, 35),
                AutoSize = true
            };

            cmbShredType = new ComboBox()
            {
                Location = new Point(500, 65),
                Size = new Size(435, 35),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 10f)
            };
            cmbShredType.Items.Add("Quick - Overwrite data once (Fast)");
            cmbShredType.Items.Add("Secure - Overwrite data 3 times (Medium)");
            cmbShredType.Items.Add("Military Standard DoD 5220.22-M (5 Overwrites - Safe)");
            cmbShredType.SelectedIndex = 1;

            btnShred = new RoundButton()
            {
                Text = "Shred Now",
                Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold),
                BackColor = Color.FromArgb(220, 38, 38),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(815, 345),
                Size = new Size(130, 42),
                BorderThickness = 0
            };
            btnShred.Click += BtnShred_Click;

            btnCancel = new RoundButton()
            {
                Text = "Cancel",
                Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold),
                BackColor = Color.FromArgb(241, 245, 249),
                ForeColor = Color.FromArgb(71, 85, 105),
                FlatStyle = FlatStyle.Flat,
                Location = new Point(675, 345),
                Size = new Size(130, 42),
                Enabled = false,
                BorderThickness = 0
            };
            btnCancel.Click += BtnCancel_Click;

            // Progress Bar
            progressBar = new ProgressBar()
            {
                Location = new Point(30, 290),
                Size = new Size(440, 20),
                Style = ProgressBarStyle.Continuous,
                Visible = false
            };

            // Status label
            lblStatus = new Label()
            {
                Text = "Ready to shred...",
                Font = new Font("Segoe UI Semibold", 10f),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(30, 320),
                AutoSize = true
            };

            // Add controls into group panel
            grpFolderSelection.Controls.Add(rbRecycleBin);
            grpFolderSelection.Controls.Add(rbTempFiles);
            grpFolderSelection.Controls.Add(rbCustomFolder);
            grpFolderSelection.Controls.Add(btnBrowse);
            grpFolderSelection.Controls.Add(lblFolderPath);

            grpFolderSelection.Controls.Add(lblShredType);
            grpFolderSelection.Controls.Add(cmbShredType);
            grpFolderSelection.Controls.Add(btnShred);
            grpFolderSelection.Controls.Add(btnCancel);

            grpFolderSelection.Controls.Add(progressBar);
            grpFolderSelection.Controls.Add(lblStatus);

            Controls.Add(grpFolderSelection);


            // Drag overlay
            dragOverlay = new Panel()
            {
                Location = new Point(30, 175),
                Size = new Size(975, 430),
                BackColor = Color.FromArgb(235, 240, 253),
                Visible = false
            };
            dragOverlay.Paint += (s, e) =>
            {
                using (Pen dashedPen = new Pen(Color.FromArgb(3, 105, 161), 2.5f))
                {
                    dashedPen.DashPattern = new float[] { 5, 4 };
                    e.Graphics.DrawRectangle(dashedPen, 2, 2, dragOverlay.Width - 5, dragOverlay.Height - 5);
                }
            };

            Label dragText = new Label()
            {
                Text = "Drop files or folders here to shred",
                Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold),
                ForeColor = Color.FromArgb(3, 105, 161),
                AutoSize = true,
                Location = new Point(335, 180)
            };

            dragOverlay.Controls.Add(dragText);
            Controls.Add(dragOverlay);
            // Added last, the overlay would sit behind the same-sized settings card.
            dragOverlay.BringToFront();
        }
    }
}
