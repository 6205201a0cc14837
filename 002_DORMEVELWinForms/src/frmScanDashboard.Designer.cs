using System.Drawing;
using System.Windows.Forms;

namespace DORMEVEL.WinForms
{
    partial class frmScanDashboard
    {
        private System.ComponentModel.IContainer components = null;
        private DORMEVEL.WinForms.Editable.RoundedPanel pnlQuickScan;
        private DORMEVEL.WinForms.Editable.RoundedPanel pnlFullScan;
        private DORMEVEL.WinForms.Editable.RoundedPanel pnlManualScan;
        private Label lblQuickTitle, lblQuickDesc;
        private Label lblFullTitle, lblFullDesc;
        private Label lblManualTitle, lblManualDesc;
        private Button btnQuickScan;
        private Button btnFullScan;
        private Button btnManualScan;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            void StyleButton(Button b)
            {
                b.BackColor = Color.FromArgb(37, 99, 235);
                b.ForeColor = Color.White;
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderSize = 0;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(29, 78, 216);
                b.FlatAppearance.MouseDownBackColor = Color.FromArgb(30, 58, 138);
                b.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
                b.Size = new Size(200, 42);
                b.Cursor = Cursors.Hand;
                b.Paint += (s, e) =>
                {
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        int rad = 8;
                        path.AddArc(0, 0, rad, rad, 180, 90);
                        path.AddArc(b.Width - rad, 0, rad, rad, 270, 90);
                        path.AddArc(b.Width - rad, b.Height - rad, rad, rad, 0, 90);
                        path.AddArc(0, b.Height - rad, rad, rad, 90, 90);
                        path.CloseFigure();
                        b.Region = new Region(path);
                    }
                };
            }

            lblQuickTitle = new Label();
            lblQuickDesc = new Label();
            btnQuickScan = new Button();

            lblFullTitle = new Label();
            lblFullDesc = new Label();
            btnFullScan = new Button();

            lblManualTitle = new Label();
            lblManualDesc = new Label();
            btnManualScan = new Button();

            this.SuspendLayout();
            // 
            // frmScanDashboard
            // 
            this.BackColor = Color.FromArgb(245, 248, 250);
            this.Size = new Size(1035, 645);

            // 
            // pnlQuickScan
            // 
            pnlQuickScan = new DORMEVEL.WinForms.Editable.RoundedPanel
            {
                Location = new Point(20, 20),
                Size = new Size(995, 160),
                BorderRadius = 16,
                BorderColor = Color.FromArgb(226, 232, 240),
                GradientStartColor = Color.White,
                GradientEndColor = Color.White,
                GradientMode = System.Drawing.Drawing2D.LinearGradientMode.Vertical
            };
            
            lblQuickTitle.Text = "⚡  Quick Scan";
            lblQuickTitle.Font = new Font("Segoe UI Semibold", 16F, FontStyle.Bold);
            lblQuickTitle.ForeColor = Color.FromArgb(15, 23, 42);
            lblQuickTitle.AutoSize = true;
            lblQuickTitle.Location = new Point(30, 25);
            lblQuickTitle.BackColor = Color.White;

            lblQuickDesc.Text = "We'll scan the areas of your PC where active malware and system startup processes are most likely to hide. This check takes just a few minutes.";
            lblQuickDesc.Font = new Font("Segoe UI", 11F);
            lblQuickDesc.ForeColor = Color.FromArgb(100, 116, 139);
            lblQuickDesc.AutoSize = false;
            lblQuickDesc.Size = new Size(680, 65);
            lblQuickDesc.Location = new Point(30, 68);
            lblQuickDesc.BackColor = Color.White;

            StyleButton(btnQuickScan);
            btnQuickScan.Text = "Run Quick Scan";
            btnQuickScan.Location = new Point(765, 59);
            btnQuickScan.Click += btnQuickScan_Click;

            pnlQuickScan.Controls.Add(lblQuickTitle);
            pnlQuickScan.Controls.Add(lblQuickDesc);
            pnlQuickScan.Controls.Add(btnQuickScan);

            // 
            // pnlFullScan
            // 
            pnlFullScan = new DORMEVEL.WinForms.Editable.RoundedPanel
            {
                Location = new Point(20, 200),
                Size = new Size(995, 160),
                BorderRadius = 16,
                BorderColor = Color.FromArgb(226, 232, 240),
                GradientStartColor = Color.White,
                GradientEndColor = Color.White,
                GradientMode = System.Drawing.Drawing2D.LinearGradientMode.Vertical
            };

            lblFullTitle.Text = "🛡\uFE0F  Full Scan";
            lblFullTitle.Font = new Font("Segoe UI Semibold", 16F, FontStyle.Bold);
            lblFullTitle.ForeColor = Color.FromArgb(15, 23, 42);
            lblFullTitle.AutoSize = true;
            lblFullTitle.Location = new Point(30, 25);
            lblFullTitle.BackColor = Color.White;

            lblFullDesc.Text = "A thorough scan of your entire local system, checking all active files, folders, and registry entries. We recommend running this once a week.";
            lblFullDesc.Font = new Font("Segoe UI", 11F);
            lblFullDesc.ForeColor = Color.FromArgb(100, 116, 139);
            lblFullDesc.AutoSize = false;
            lblFullDesc.Size = new Size(680, 65);
            lblFullDesc.Location = new Point(30, 68);
            lblFullDesc.BackColor = Color.White;

            StyleButton(btnFullScan);
            btnFullScan.Text = "Run Full Scan";
            btnFullScan.Location = new Point(765, 59);
            btnFullScan.Click += btnFullScan_Click;

            pnlFullScan.Controls.Add(lblFullTitle);
            pnlFullScan.Controls.Add(lblFullDesc);
            pnlFullScan.Controls.Add(btnFullScan);

            // 
            // pnlManualScan
            // 
            pnlManualScan = new DORMEVEL.WinForms.Editable.RoundedPanel
            {
                Location = new Point(20, 380),
                Size = new Size(995, 160),
                BorderRadius = 16,
                BorderColor = Color.FromArgb(226, 232, 240),
                GradientStartColor = Color.White,
                GradientEndColor = Color.White,
                GradientMode = System.Drawing.Drawing2D.LinearGradientMode.Vertical
            };

            lblManualTitle.Text = "📁  Manual Scan";
            lblManualTitle.Font = new Font("Segoe UI Semibold", 16F, FontStyle.Bold);
            lblManualTitle.ForeColor = Color.FromArgb(15, 23, 42);
            lblManualTitle.AutoSize = true;
            lblManualTitle.Location = new Point(30, 25);
            lblManualTitle.BackColor = Color.White;

            lblManualDesc.Text = "Choose a specific folder, drive, or local file path to run targeted threat checks. Drag and drop items here for instant validation.";
            lblManualDesc.Font = new Font("Segoe UI", 11F);
            lblManualDesc.ForeColor = Color.FromArgb(100, 116, 139);
            lblManualDesc.AutoSize = false;
            lblManualDesc.Size = new Size(680, 65);
            lblManualDesc.Location = new Point(30, 68);
            lblManualDesc.BackColor = Color.White;

            StyleButton(btnManualScan);
            btnManualScan.Text = "Run Manual Scan";
            btnManualScan.Location = new Point(765, 59);
            btnManualScan.Click += btnManualScan_Click;

            pnlManualScan.Controls.Add(lblManualTitle);
            pnlManualScan.Controls.Add(lblManualDesc);
            pnlManualScan.Controls.Add(btnManualScan);

            // Add panels to Control
            this.Controls.Add(pnlQuickScan);
            this.Controls.Add(pnlFullScan);
            this.Controls.Add(pnlManualScan);

            this.ResumeLayout(false);
        }
    }
}
