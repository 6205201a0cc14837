using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DORMEVEL.WinForms.Editable
{
    /// <summary>
    /// Panel painted as a rounded rectangle: an optional drop shadow, a gradient (or BackColor) fill and a border.
    /// Everything is drawn in OnPaintBackground, so transparent children show the rounded fill behind them.
    /// </summary>
    public class RoundedPanel : Panel
    {
        public int BorderRadius { get; set; } = 10;
        public Color BorderColor { get; set; } = Color.Silver;
        public int BorderThickness { get; set; } = 1;
        public Color GradientStartColor { get; set; } = Color.Empty;
        public Color GradientEndColor { get; set; } = Color.Empty;
        public LinearGradientMode GradientMode { get; set; } = LinearGradientMode.Vertical;
        public Color ShadowColor { get; set; } = Color.Empty;
        public int ShadowSize { get; set; }

        public RoundedPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        internal static GraphicsPath RoundedPath(RectangleF r, float radius)
        {
            var path = new GraphicsPath();
            float d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
            if (d <= 0) { path.AddRectangle(r); return path; }
            path.AddArc(r.X, r.Y, d, d, 180, 90);
            path.AddArc(r.Right - d, r.Y, d, d, 270, 90);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
            path.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The corners outside the rounded shape take the colour of the first opaque ancestor.
            Control back = Parent;
            while (back != null && back.BackColor.A < 255) back = back.Parent;
            e.Graphics.Clear(back?.BackColor ?? SystemColors.Control);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            int shadow = ShadowColor.IsEmpty ? 0 : Math.Max(0, ShadowSize);
            float inset = BorderThickness / 2f;
            var body = new RectangleF(inset, inset, Width - shadow - BorderThickness - 1, Height - shadow - BorderThickness - 1);
            if (body.Width <= 0 || body.Height <= 0) return;

            if (shadow > 0)
            {
                var shadowRect = body;
                shadowRect.Offset(shadow, shadow);
                using (var path = RoundedPath(shadowRect, BorderRadius))
                using (var brush = new SolidBrush(ShadowColor))
                    e.Graphics.FillPath(brush, path);
            }

            using (var path = RoundedPath(body, BorderRadius))
            {
                bool gradient = !GradientStartColor.IsEmpty && !GradientEndColor.IsEmpty;
                using (Brush fill = gradient
                    ? new LinearGradientBrush(body, GradientStartColor, GradientEndColor, GradientMode)
                    : (Brush)new SolidBrush(BackColor))
                    e.Graphics.FillPath(fill, path);
                if (BorderThickness > 0)
                    using (var pen = new Pen(BorderColor, BorderThickness))
                        e.Graphics.DrawPath(pen, path);
            }
        }
    }
}
