// Stand-in for the CircularProgressBar and WinFormAnimation packages, which are not served here.
// It has only the members this program uses.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WinFormAnimation
{
    public enum KnownAnimationFunctions { Cubic_EaseOut }
}

namespace CircularProgressBar
{
    /// <summary>
    /// Ring progress control: an OuterColor track with a ProgressColor arc for Value of Maximum, an InnerColor disc,
    /// Text in the centre and optional superscript/subscript texts in SecondaryFont. A change of Value is animated
    /// over AnimationSpeed milliseconds with AnimationFunction.
    /// </summary>
    public class CircularProgressBar : Control
    {
        private readonly Timer timer = new Timer { Interval = 15 };
        private readonly Stopwatch clock = new Stopwatch();
        private int value, maximum = 100;
        private float shown, from;

        public WinFormAnimation.KnownAnimationFunctions AnimationFunction { get; set; }
        public int AnimationSpeed { get; set; } = 500;
        public Color InnerColor { get; set; } = Color.White;
        public Color OuterColor { get; set; } = Color.Gainsboro;
        public Color ProgressColor { get; set; } = Color.DodgerBlue;
        public int ProgressWidth { get; set; } = 10;
        public Font SecondaryFont { get; set; } = new Font("Segoe UI", 10F);
        public string SubscriptText { get; set; } = "";
        public string SuperscriptText { get; set; } = "";

        public int Maximum
        {
            get => maximum;
            set { maximum = Math.Max(1, value); Value = this.value; Invalidate(); }
        }

        public int Value
        {
            get => value;
            set
            {
                this.value = Math.Max(0, Math.Min(maximum, value));
                from = shown;
                clock.Restart();
                timer.Start();
            }
        }

        public CircularProgressBar()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true);
            DoubleBuffered = true;
            BackColor = Color.Transparent;
            timer.Tick += (s, e) =>
            {
                double t = AnimationSpeed <= 0 ? 1 : Math.Min(1, clock.ElapsedMilliseconds / (double)AnimationSpeed);
                double eased = AnimationFunction == WinFormAnimation.KnownAnimationFunctions.Cubic_EaseOut ? 1 - Math.Pow(1 - t, 3) : t;
                shown = (float)(from + (value - from) * eased);
                if (t >= 1) timer.Stop();
                Invalidate();
            };
        }

        protected override void OnTextChanged(EventArgs e)
        {
            Invalidate();
            base.OnTextChanged(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            float d = Math.Min(Width, Height) - ProgressWidth - 2;
            if (d <= 0) return;
            var ring = new RectangleF((Width - d) / 2f, (Height - d) / 2f, d, d);
            using (var inner = new SolidBrush(InnerColor))
                g.FillEllipse(inner, ring);
            using (var track = new Pen(OuterColor, ProgressWidth))
                g.DrawEllipse(track, ring);
            float sweep = 360f * shown / maximum;
            if (sweep > 0)
                using (var arc = new Pen(ProgressColor, ProgressWidth) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(arc, ring, -90, sweep);

            // The main text is centred; the superscript sits above its right end and the subscript below it.
            SizeF main = g.MeasureString(Text, Font);
            var centre = new PointF(Width / 2f, Height / 2f);
            using (var brush = new SolidBrush(ForeColor))
            {
                g.DrawString(Text, Font, brush, centre.X - main.Width / 2, centre.Y - main.Height / 2);
                if (!string.IsNullOrEmpty(SuperscriptText))
                    g.DrawString(SuperscriptText, SecondaryFont, brush, centre.X + main.Width / 2, centre.Y - main.Height / 2);
                if (!string.IsNullOrEmpty(SubscriptText))
                    g.DrawString(SubscriptText, SecondaryFont, brush, centre.X + main.Width / 2,
                        centre.Y + main.Height / 2 - g.MeasureString(SubscriptText, SecondaryFont).Height);
            }
        }
    }
}
