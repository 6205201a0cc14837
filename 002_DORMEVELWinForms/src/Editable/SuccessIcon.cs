using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DORMEVEL.WinForms.Editable
{
    /// <summary>
    /// A filled circle with a check mark drawn across it.
    /// </summary>
    public class SuccessIcon : Control
    {
        public enum CheckmarkStyle { SharpAngle }

        private Color outerCircleColor = Color.FromArgb(34, 197, 94);
        private Color checkmarkColor = Color.White;
        private CheckmarkStyle tickStyle = CheckmarkStyle.SharpAngle;

        public Color OuterCircleColor { get => outerCircleColor; set { outerCircleColor = value; Invalidate(); } }
        public Color CheckmarkColor { get => checkmarkColor; set { checkmarkColor = value; Invalidate(); } }
        public CheckmarkStyle TickStyle { get => tickStyle; set { tickStyle = value; Invalidate(); } }

        public SuccessIcon()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // The largest circle that fits, centred.
            float d = Math.Min(Width, Height) - 2;
            if (d <= 0) return;
            var circle = new RectangleF((Width - d) / 2f, (Height - d) / 2f, d, d);
            using (var brush = new SolidBrush(outerCircleColor))
                g.FillEllipse(brush, circle);

            // The tick: a short stroke down to the bottom point, then a long stroke up to the right.
            PointF[] tick =
            {
                new PointF(circle.X + d * 0.28f, circle.Y + d * 0.52f),
                new PointF(circle.X + d * 0.44f, circle.Y + d * 0.68f),
                new PointF(circle.X + d * 0.73f, circle.Y + d * 0.36f)
            };
            using (var pen = new Pen(checkmarkColor, Math.Max(2f, d * 0.08f)) { LineJoin = LineJoin.Miter })
                g.DrawLines(pen, tick);
        }
    }
}
