using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DORMEVEL.WinForms
{
    public class frmUpdateApp : UserControl
    {
        private Label lblTitle;
        private Label lblLastUpdated;
        private Label lblPrompt;
        private FluentButton btnCheckNow;
        private DORMEVEL.WinForms.Editable.RoundedPanel panelUpdate;

        public frmUpdateApp()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            // page background
            this.Size = new Size(650, 260);
            this.BackColor = Color.White;

            // Title
            lblTitle = new Label
            {
                Text = "Update app",
                Font = new Font("Segoe UI Semibold", 17f),
                ForeColor = Color.Black,
                Location = new Point(25, 20),
                AutoSize = true
            };

            // the card
            panelUpdate = new DORMEVEL.WinForms.Editable.RoundedPanel
            {
                Location = new Point(25, 70),
                Size = new Size(600, 150),
                BackColor = Color.White,
                BorderRadius = 18,
                ShadowColor = Color.FromArgb(60, 0, 0, 0),
                ShadowSize = 6,
                BorderColor = Color.LightGray,
                BorderThickness = 1,
                GradientStartColor = Color.LightGray,
                GradientEndColor = Color.White,
                GradientMode = LinearGradientMode.Horizontal
            };

            // last update label
            lblLastUpdated = new Label
            {
                Text = $"Last updated: {DateTime.Now:dddd, dd MMMM yyyy hh:mm tt}",
                Font = new Font("Segoe UI", 10.5f),
                ForeColor = Color.FromArgb(60, 60, 60),
                Location = new Point(20, 20),
                AutoSize = true
            };

            // prompt text
            lblPrompt = new Label
            {
                Text = "Check for the latest protection against new threats, and app enhancements that keep it running smoothly.",
                Font = new Font("Segoe UI", 9.8f),
                ForeColor = Color.FromArgb(90, 90, 90),
                Location = new Point(20, 50),
                Size = new Size(420, 60)
            };

            // blue button
            btnCheckNow = new FluentButton
            {
                Text = "Check now",
                Location = new Point(450, 55),
                Size = new Size(120, 45)
            };
            btnCheckNow.Click += BtnCheckNow_Click;


            // add things together
            panelUpdate.Controls.Add(lblLastUpdated);
            panelUpdate.Controls.Add(lblPrompt);
            panelUpdate.Controls.Add(btnCheckNow);

            // add to form
            this.Controls.Add(lblTitle);
            this.Controls.Add(panelUpdate);
        }

        private void BtnCheckNow_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Checking for updates...", "Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    // ====================== FLUENT BUTTON ======================
    public class FluentButton : Button
    {
        public FluentButton()
        {
            this.FlatStyle = FlatStyle.Flat;
            this.FlatAppearance.BorderSize = 0;
            this.BackColor = Color.FromArgb(45, 110, 220);
            this.ForeColor = Color.White;
            this.Font = new Font("Segoe UI Semibold", 10.5f);
            this.Cursor = Cursors.Hand;

            // rounded corners
            this.Region = Region.FromHrgn(CreateRoundRegion(0, 0, this.Width, this.Height, 10, 10));
            this.Resize += (s, e) =>
                this.Region = Region.FromHrgn(CreateRoundRegion(0, 0, this.Width, this.Height, 10, 10));
        }

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn(
            int nLeftRect, int nTopRect,
            int nRightRect, int nBottomRect,
            int nWidthEllipse, int nHeightEllipse);

        private static IntPtr CreateRoundRegion(int x, int y, int w, int h, int rx, int ry)
        {
            return CreateRoundRectRgn(x, y, x + w + 1, y + h + 1, rx, ry);
        }
    }
}
