/*
 * Builds, in code, a modal dialog that asks how long real-time scanning should stay off. The
 * caller shows it and then reads the public properties. Turn off copies the combo box text into
 * SelectedOption, sets TurnOffClicked and returns OK. Cancel returns Cancel, and closing from the
 * title bar also leaves TurnOffClicked false with the default option. SelectedOption carries the
 * display text itself, so the caller has to compare against these exact strings.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DORMEVEL.WinForms.Helper
{
    public class frmRealtimeTurnOffOptions : Form
    {
        /// <summary>
        /// Set only by the Turn off button, so any other way of closing leaves it false.
        /// </summary>
        public bool TurnOffClicked { get; private set; } = false;
        /// <summary>
        /// Matches the first combo item, so it is valid even when the user changes nothing.
        /// </summary>
        public string SelectedOption { get; private set; } = "In 15 minutes";

        public frmRealtimeTurnOffOptions()
        {
            this.Text = "Turn Off Real-Time Scanning";
            // The layout uses absolute coordinates within this fixed size. Resizing the form or
            // changing the border style means moving the controls too.
            this.Size = new Size(500, 320);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.White;
            this.ShowInTaskbar = false;

            Label lblHeader = new Label
            {
                Text = "How long do you want to turn off Real-Time Scanning?",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = Color.FromArgb(47, 55, 65),
                Location = new Point(24, 20),
                Size = new Size(440, 25),
                AutoSize = false
            };
            this.Controls.Add(lblHeader);

            Label lblWarning = new Label
            {
                Text = "Real-time Scanning protects your PC against viruses and other malware any time you use a file. If you turn it off, we recommend turning it back on as soon as possible.",
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.FromArgb(100, 110, 120),
                Location = new Point(24, 55),
                Size = new Size(440, 60),
                AutoSize = false
            };
            this.Controls.Add(lblWarning);

            ComboBox cmbOptions = new ComboBox
            {
                Font = new Font("Segoe UI", 10),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(24, 130),
                Size = new Size(436, 30)
            };
            cmbOptions.Items.AddRange(new object[] { "In 15 minutes", "In 30 minutes", "In 45 minutes", "In 60 minutes", "Until I restart my PC" });
            // Selecting index 0 keeps SelectedItem non-null, so the ToString call in the Turn off
            // handler has a value to read.
            cmbOptions.SelectedIndex = 0;
            this.Controls.Add(cmbOptions);

            // A 1-pixel-high label drawn as a horizontal divider above the buttons.
            Label lblDiv = new Label { BackColor = Color.FromArgb(230, 230, 230), Location = new Point(0, 190), Size = new Size(500, 1), AutoSize = false };
            this.Controls.Add(lblDiv);

            Button btnCancel = new Button
            {
                Text = "Cancel",
                Font = new Font("Segoe UI Semibold", 9.5f),
                ForeColor = Color.FromArgb(37, 99, 235),
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(100, 36),
                Location = new Point(220, 210),
                Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderSize = 0;
            // DialogResult tells the code that called ShowDialog which button ended the dialog.
            btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
            this.Controls.Add(btnCancel);

            Button btnTurnOff = new Button
            {
                Text = "Turn off",
                Font = new Font("Segoe UI Semibold", 9.5f),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(184, 29, 36),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(130, 36),
                Location = new Point(330, 210),
                Cursor = Cursors.Hand
            };
            btnTurnOff.FlatAppearance.BorderSize = 0;
            btnTurnOff.Click += (s, e) =>
            {
                // The properties are set before Close, so the caller sees them once ShowDialog
                // returns.
                SelectedOption = cmbOptions.SelectedItem.ToString();
                TurnOffClicked = true;
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            this.Controls.Add(btnTurnOff);
        }
    }
}
