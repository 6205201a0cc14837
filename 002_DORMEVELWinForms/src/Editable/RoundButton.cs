using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DORMEVEL.WinForms.Editable
{
    /// <summary>
    /// Button drawn as a rounded rectangle with an optional border, filled with HoverBackColor while the mouse is over it.
    /// </summary>
    public class RoundButton : Button
    {
        private int borderRadius = 10;
        private bool hovering;

        public int BorderRadius
        {
            get => borderRadius;
            set { borderRadius = value; UpdateRegion(); Invalidate(); }
        }
        public Color BorderColor { get; set; } = Color.Silver;
        public int BorderThickness { get; set; } = 1;
        public Color HoverBackColor { get; set; } = Color.Empty;

        public RoundButton()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        private void UpdateRegion()
        {
            // The region clips the corners so the parent shows through them.
            using (var path = RoundedPanel.RoundedPath(new RectangleF(0, 0, Width, Height), borderRadius))
                Region = new Region(path);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            UpdateRegion();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hovering = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hovering = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Color hover = !HoverBackColor.IsEmpty ? HoverBackColor : FlatAppearance.MouseOverBackColor;
            Color fill = hovering && Enabled && !hover.IsEmpty ? hover : BackColor;
            float inset = BorderThickness / 2f;
            var rect = new RectangleF(inset, inset, Width - BorderThickness - 1, Height - BorderThickness - 1);
            using (var path = RoundedPanel.RoundedPath(rect, borderRadius))
            {
                using (var brush = new SolidBrush(fill))
                    g.FillPath(brush, path);
                if (BorderThickness > 0 && BorderColor.A > 0)
                    using (var pen = new Pen(BorderColor, BorderThickness))
                        g.DrawPath(pen, path);
            }
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, Enabled ? ForeColor : SystemColors.GrayText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
