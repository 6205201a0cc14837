using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Draws an on/off toggle pill with a sliding knob. A click flips Checked, which sets the knob's
/// target position, starts a 15 ms timer that moves the knob 3 px per tick, and raises
/// CheckedChanged. The control starts checked. A resize snaps the knob into place without
/// animation. When disabled, clicks are ignored and grey colors are used.
/// </summary>
internal class RoundedRadioButton : System.Windows.Forms.Control
{
    public bool Checked
    {
        get => _checked;
        set
        {
            // Assigning the current value does nothing: no animation and no event.
            if (_checked != value)
            {
                _checked = value;
                // The knob rests 4 px inside either end. At the default 80x35 size the checked
                // target is 80 - 35 + 4 = 49. A later resize moves the knob to its new end.
                targetKnobX = _checked ? (this.Width - this.Height) + 4 : 4;
                animationTimer.Start();
                OnCheckedChanged(EventArgs.Empty);
            }
        }
    }

    public event EventHandler CheckedChanged;


    protected virtual void OnCheckedChanged(EventArgs e)
    {
        CheckedChanged?.Invoke(this, e);
    }

    private bool _checked = true;

    public Color CheckedBackColor { get; set; } = Color.FromArgb(63, 215, 176);
    public Color UncheckedBackColor { get; set; } = Color.Black;
    public Color KnobColor { get; set; } = Color.White;
    public Color TextColor { get; set; } = Color.White;
    public bool ShowLabel { get; set; } = true;
    private float knobX;
    private float targetKnobX;
    private System.Windows.Forms.Timer animationTimer;

    public RoundedRadioButton()
    {
        this.Size = new Size(80, 35);
        this.BackColor = Color.WhiteSmoke;
        this.DoubleBuffered = true;
        this.Cursor = Cursors.Hand;

        // The knob starts at its resting position, so a new control does not animate.
        knobX = Checked ? (this.Width - this.Height + 4) : 4;
        targetKnobX = knobX;

        animationTimer = new System.Windows.Forms.Timer { Interval = 15 };
        animationTimer.Tick += (s, e) =>
        {
            // Example: moving from 4 to 49 takes 15 ticks of 3 px. The 16th tick finds no gap,
            // snaps and stops the timer. A gap under 3 px is closed in one step.
            float step = 3f;
            if (Math.Abs(knobX - targetKnobX) < step)
            {
                knobX = targetKnobX;
                animationTimer.Stop();
            }
            else
            {
                knobX += (knobX < targetKnobX) ? step : -step;
            }
            this.Invalidate();
        };
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Both the current and target positions jump to the new end, cancelling any slide in
        // progress.
        knobX = targetKnobX = Checked ? (this.Width - this.Height) + 4 : 4;
    }

    protected override void OnClick(EventArgs e)
    {
        // A disabled control returns before toggling, so base.OnClick is not called here.
        if (!this.Enabled) return;

        // The toggle happens before base.OnClick, so Click handlers already see the new Checked
        // value.
        Checked = !Checked;

        base.OnClick(e);
    }


    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var bounds = new Rectangle(0, 0, this.Width, this.Height);
        // The knob leaves a 4 px margin above and below, so at a height of 35 its diameter is 27
        // px.
        int knobSize = this.Height - 8;
        int knobY = 4;

        Color bgColor = Checked ? CheckedBackColor : UncheckedBackColor;

        if (!this.Enabled)
        {
            bgColor = Color.FromArgb(203, 213, 225);
        }

        using (GraphicsPath path = new GraphicsPath())
        {
            // Two half-circle arcs with a diameter equal to the height, one at each end and joined
            // by CloseFigure, form the pill outline.
            path.AddArc(bounds.X, bounds.Y, bounds.Height, bounds.Height, 90, 180);
            path.AddArc(bounds.Right - bounds.Height, bounds.Y, bounds.Height, bounds.Height, 270, 180);
            path.CloseFigure();

            using (SolidBrush brush = new SolidBrush(bgColor))
            {
                g.FillPath(brush, path);
            }
        }

        using (SolidBrush knobBrush = new SolidBrush(this.Enabled ? KnobColor : Color.FromArgb(241, 245, 249)))
        {
            g.FillEllipse(knobBrush, knobX, knobY, knobSize, knobSize);
        }

        if (ShowLabel)
        {
            string text = Checked ? "On" : "Off";
            Color textColor = this.Enabled ? TextColor : Color.FromArgb(148, 163, 184);

            // The font and brush are created and disposed on every paint.
            using (Font font = new Font("Segoe UI", 12f, FontStyle.Bold))
            using (Brush textBrush = new SolidBrush(textColor))
            {
                SizeF textSize = g.MeasureString(text, font);
                // The label sits on the side opposite the knob: "On" 10 px from the left when
                // checked, and "Off" right-aligned 10 px from the right edge otherwise.
                float textX = Checked ? 10 : this.Width - textSize.Width - 10;
                float textY = (this.Height - textSize.Height) / 2;

                g.DrawString(text, font, textBrush, textX, textY);
            }
        }
    }
}
