using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DORMEVEL.WinForms.Editable
{
    /// <summary>
    /// Radio button drawn as a ring (with a dot when checked) followed by its text. Clicking it checks it;
    /// the owner unchecks the others from CheckedChanged.
    /// </summary>
    public class DynamicRadioButton : Control
    {
        private bool isChecked;
        private int radioButtonSize = 16;
        private Color checkedColor = Color.DodgerBlue;
        private Color uncheckedColor = Color.Gray;
        private bool useDarkMode;

        public event EventHandler CheckedChanged;

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                Invalidate();
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public float FontSize
        {
            get => Font.Size;
            set => Font = new Font(Font.FontFamily, value, Font.Style);
        }
        public int RadioButtonSize { get => radioButtonSize; set { radioButtonSize = value; Invalidate(); } }
        public Color CheckedColor { get => checkedColor; set { checkedColor = value; Invalidate(); } }
        public Color UncheckedColor { get => uncheckedColor; set { uncheckedColor = value; Invalidate(); } }
        public bool UseDarkMode { get => useDarkMode; set { useDarkMode = value; Invalidate(); } }

        public DynamicRadioButton()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true);
            DoubleBuffered = true;
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }

        protected override void OnClick(EventArgs e)
        {
            Checked = true;
            base.OnClick(e);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            Invalidate();
            base.OnTextChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int size = Math.Min(radioButtonSize, Height - 2);
            var ring = new RectangleF(1, (Height - size) / 2f, size, size);
            Color color = isChecked ? checkedColor : uncheckedColor;
            using (var pen = new Pen(color, 2f))
                g.DrawEllipse(pen, ring);
            if (isChecked)
            {
                var dot = RectangleF.Inflate(ring, -size / 4f, -size / 4f);
                using (var brush = new SolidBrush(color))
                    g.FillEllipse(brush, dot);
            }

            var textRect = new Rectangle(size + 8, 0, Width - size - 8, Height);
            TextRenderer.DrawText(g, Text, Font, textRect, useDarkMode ? Color.WhiteSmoke : ForeColor,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
