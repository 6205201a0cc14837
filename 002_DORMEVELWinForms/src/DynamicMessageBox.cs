using System;
using System.Drawing;
using System.Windows.Forms;

namespace EltavikAV.Win
{
    /// <summary>
    /// Modal message dialog with an icon, a message and one button per caption. After ShowDialog,
    /// SelectedActionIndex is the index of the button clicked, or -1 when the dialog was closed another way.
    /// </summary>
    public class DynamicMessageBox : Form
    {
        public int SelectedActionIndex { get; private set; } = -1;

        public DynamicMessageBox(string title, string message, string[] buttons, Image icon, Size size)
        {
            Text = title;
            ClientSize = size;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 10F);

            var picture = new PictureBox { Image = icon, SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(20, 25), Size = new Size(40, 40) };
            var label = new Label
            {
                Text = message,
                Location = new Point(75, 25),
                Size = new Size(size.Width - 95, size.Height - 95),
                ForeColor = Color.FromArgb(30, 41, 59)
            };
            // Right-to-left flow, filled from the last caption, shows the captions in their given order.
            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 55,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(10),
                BackColor = Color.FromArgb(241, 245, 249)
            };
            for (int i = buttons.Length - 1; i >= 0; i--)
            {
                int index = i;
                var button = new Button { Text = buttons[i], AutoSize = true, MinimumSize = new Size(90, 32), FlatStyle = FlatStyle.System };
                button.Click += (s, e) =>
                {
                    SelectedActionIndex = index;
                    DialogResult = DialogResult.OK;
                };
                bar.Controls.Add(button);
            }
            Controls.AddRange(new Control[] { picture, label, bar });
        }
    }
}
