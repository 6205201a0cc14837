using System;
using System.Drawing;
using System.Windows.Forms;

namespace DORMEVEL.WinForms
{
    /// <summary>
    /// Home page: a heading and three tiles. A tile click hands its key
    /// ("scan", "shredder", "web_protection") to OnNavigateTo, which MainForm turns into a page.
    /// </summary>
    public class frmHome : UserControl
    {
        public Action<string> OnNavigateTo { get; set; }

        public frmHome()
        {
            Size = new Size(1035, 645);
            BackColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Segoe UI", 9f);

            Controls.Add(new Label
            {
                Text = "Welcome to Secure NxG",
                Font = new Font("Segoe UI Semibold", 20f),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(30, 20),
                AutoSize = true
            });

            AddTile("tileScan", "Scan", "Run a quick, full or custom scan of your PC.", "scan", 30);
            AddTile("tileShredder", "File Shredder", "Erase files and folders beyond recovery.", "shredder", 360);
            AddTile("tileWebProtection", "Web Protection", "Manage trusted and blocked websites.", "web_protection", 690);
        }

        private void AddTile(string name, string title, string description, string key, int x)
        {
            var tile = new Button
            {
                Name = name,
                Text = title + Environment.NewLine + Environment.NewLine + description,
                TextAlign = ContentAlignment.TopLeft,
                Padding = new Padding(15),
                Font = new Font("Segoe UI Semibold", 12f),
                ForeColor = Color.FromArgb(15, 23, 42),
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(x, 130),
                Size = new Size(315, 160),
                Cursor = Cursors.Hand
            };
            tile.FlatAppearance.BorderColor = Color.FromArgb(226, 232, 240);
            tile.FlatAppearance.MouseOverBackColor = Color.FromArgb(241, 245, 249);
            tile.Click += (s, e) => OnNavigateTo?.Invoke(key);
            Controls.Add(tile);
        }
    }
}
