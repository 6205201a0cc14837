using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DORMEVEL.WinForms.Helper;

namespace DORMEVEL.WinForms.UserControls
{
    /// <summary>
    /// Tracker Remover's "Clean now" dialog. OK cleans the checked items (in the same way as the
    /// scheduled run) and then closes with DialogResult.OK; Cancel closes with Cancel.
    /// </summary>
    public class frmItemSelector : Form
    {
        public frmItemSelector()
        {
            this.Text = "Tracker Remover";
            this.Size = new Size(360, 290);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.White;
            this.ShowInTaskbar = false;

            this.Controls.Add(new Label
            {
                Text = "Select the items to remove:",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(24, 16),
                AutoSize = true
            });

            // The check box texts are the item names the cleanup switches on.
            var items = new[] { "Temporary Files", "Recycle Bin", "History", "Cookies" };
            var boxes = new List<CheckBox>();
            for (int i = 0; i < items.Length; i++)
            {
                var box = new CheckBox
                {
                    Text = items[i],
                    Font = new Font("Segoe UI", 9.5f),
                    Location = new Point(30, 50 + i * 32),
                    AutoSize = true
                };
                boxes.Add(box);
                this.Controls.Add(box);
            }

            var btnCancel = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Size = new Size(90, 32),
                Location = new Point(134, 200)
            };
            var btnOK = new Button
            {
                Text = "OK",
                Size = new Size(90, 32),
                Location = new Point(234, 200),
                BackColor = Color.FromArgb(16, 185, 129),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnOK.Click += async (s, e) =>
            {
                var selected = boxes.Where(b => b.Checked).Select(b => b.Text).ToList();
                btnOK.Enabled = btnCancel.Enabled = false;
                this.Cursor = Cursors.WaitCursor;
                await Task.Run(() => Clean(selected));
                this.DialogResult = DialogResult.OK;
            };
            this.Controls.Add(btnCancel);
            this.Controls.Add(btnOK);
            this.CancelButton = btnCancel;
        }

        private static void Clean(List<string> selected)
        {
            SystemCleaner.Reset();
            // Browsers hold their history and cookie files open, so they are closed first.
            if (selected.Contains("History") || selected.Contains("Cookies"))
                ProcessUtils.CloseKnownBrowsers(true, 3000);

            foreach (var item in selected)
            {
                try
                {
                    switch (item)
                    {
                        case "Temporary Files": SystemCleaner.ClearTemp(); break;
                        case "Recycle Bin": SystemCleaner.ClearRecycleBin(); break;
                        case "History": SystemCleaner.ClearHistory(true); break;
                        case "Cookies": SystemCleaner.ClearCookies(true); break;
                    }
                }
                catch { }
            }
        }
    }
}
