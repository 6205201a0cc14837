/*
 * Draws a percentage progress bar: a gray background, a teal-to-green gradient fill whose width
 * follows Value, a light border and right-aligned percentage text; setting Value triggers a
 * repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DORMEVEL.WinForms;

internal class MetroProgress : Control
{
    private int _value;
    public int Value
    {
        get => _value;
        set
        {
            // Clamps to 0–100 so the fill never goes negative or past the control, e.g. 150
            // becomes 100 and -5 becomes 0.
            _value = Math.Max(0, Math.Min(100, value));
            Invalidate();
        }
    }

    public MetroProgress()
    {
        DoubleBuffered = true;
        Height = 20;
        BackColor = Color.FromArgb(230, 230, 230);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        Rectangle bounds = ClientRectangle;
        using (SolidBrush bg = new SolidBrush(BackColor))
            g.FillRectangle(bg, bounds);

        // Fill width is the truncated share of the client width, e.g. 45% of 200 pixels gives 90.
        Rectangle fill = new Rectangle(bounds.X, bounds.Y, (int)(bounds.Width * (Value / 100.0)), bounds.Height);
        // At Value 0 the fill is zero-width, so no gradient brush is built.
        if (fill.Width > 0 && fill.Height > 0)
        {
            using (LinearGradientBrush brush = new LinearGradientBrush(fill,
                Color.FromArgb(0, 150, 136), Color.FromArgb(0, 200, 83), 0f)) // teal gradient
            {
                g.FillRectangle(brush, fill);
            }
        }

        // Minus one keeps the right and bottom border edges inside the client area.
        using (Pen borderPen = new Pen(Color.FromArgb(200, 200, 200)))
            g.DrawRectangle(borderPen, 0, 0, bounds.Width - 1, bounds.Height - 1);

        // Percentage text overlay
        using (Font font = new Font("Segoe UI", 9f))
        {
            string text = $"{Value}%";
            SizeF textSize = g.MeasureString(text, font);
            g.DrawString(text, font, Brushes.Black,
                bounds.Width - textSize.Width - 6,
                (bounds.Height - textSize.Height) / 2);
        }
    }
}
