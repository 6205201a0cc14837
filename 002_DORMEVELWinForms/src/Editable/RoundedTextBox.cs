using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DORMEVEL.WinForms.Editable
{
    /// <summary>
    /// A borderless TextBox inside a rounded box. With EnablePasswordToggle a Show/Hide link reveals the password;
    /// with EnableEmailValidation a non-empty text that is not an email address turns the border red.
    /// </summary>
    public class RoundedTextBox : UserControl
    {
        private const int Radius = 8, Pad = 10, ToggleWidth = 50;
        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        private readonly TextBox textBox = new TextBox { BorderStyle = BorderStyle.None };
        private readonly Label toggle = new Label { Text = "Show", Cursor = Cursors.Hand, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.DimGray, Visible = false };
        private bool enablePasswordToggle, enableEmailValidation, showBorder = true, invalidEmail;
        private Color borderColor = Color.Gray, backColorInner = Color.White;

        public bool UseSystemPasswordChar
        {
            get => textBox.UseSystemPasswordChar;
            set { textBox.UseSystemPasswordChar = value; toggle.Text = value ? "Show" : "Hide"; }
        }
        public bool EnablePasswordToggle
        {
            get => enablePasswordToggle;
            set { enablePasswordToggle = value; toggle.Visible = value; PerformLayout(); }
        }
        public bool EnableEmailValidation { get => enableEmailValidation; set { enableEmailValidation = value; CheckEmail(); } }
        public bool ShowBorder { get => showBorder; set { showBorder = value; Invalidate(); } }
        public Color BorderColor { get => borderColor; set { borderColor = value; Invalidate(); } }
        public Color BackColorInner
        {
            get => backColorInner;
            set { backColorInner = value; textBox.BackColor = toggle.BackColor = value; Invalidate(); }
        }
        public override string Text { get => textBox.Text; set => textBox.Text = value; }
        public string TextValue => textBox.Text;

        public RoundedTextBox()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            textBox.BackColor = toggle.BackColor = backColorInner;
            textBox.TextChanged += (s, e) => CheckEmail();
            toggle.Click += (s, e) => UseSystemPasswordChar = !UseSystemPasswordChar;
            Controls.Add(textBox);
            Controls.Add(toggle);
        }

        private void CheckEmail()
        {
            string text = textBox.Text.Trim();
            invalidEmail = enableEmailValidation && text.Length > 0 && !EmailPattern.IsMatch(text);
            Invalidate();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int toggleWidth = enablePasswordToggle ? ToggleWidth : 0;
            toggle.Bounds = new Rectangle(Width - Pad / 2 - ToggleWidth, 2, ToggleWidth, Math.Max(0, Height - 4));
            textBox.Location = new Point(Pad, (Height - textBox.Height) / 2);
            textBox.Width = Math.Max(0, Width - 2 * Pad - toggleWidth);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Control back = Parent;
            while (back != null && back.BackColor.A < 255) back = back.Parent;
            e.Graphics.Clear(back?.BackColor ?? SystemColors.Control);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = RoundedPanel.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 2, Height - 2), Radius))
            {
                using (var brush = new SolidBrush(backColorInner))
                    e.Graphics.FillPath(brush, path);
                if (showBorder || invalidEmail)
                    using (var pen = new Pen(invalidEmail ? Color.Red : borderColor, 1.5f))
                        e.Graphics.DrawPath(pen, path);
            }
        }
    }
}
