// Stand-in for System.Windows.Forms.DataVisualization (the Chart control): Mono's assembly of that name is a shell
// (ChartAreas.Add and Series.Add throw NotImplementedException, an area's axes and a series' points are null).
// It has only the members this program uses: line series with markers over string X labels.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum SeriesChartType { Line }
    public enum MarkerStyle { None, Circle }

    public class Grid { public Color LineColor { get; set; } = Color.Gainsboro; }
    public class LabelStyle { public Color ForeColor { get; set; } = Color.Black; }

    public class Axis
    {
        public string Title { get; set; } = "";
        public double Interval { get; set; }
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;
        public Color LineColor { get; set; } = Color.Black;
        public Grid MajorGrid { get; } = new Grid();
        public LabelStyle LabelStyle { get; } = new LabelStyle();
    }

    public class ChartArea
    {
        public ChartArea(string name) { Name = name; }
        public string Name { get; set; }
        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
    }

    public class DataPoint
    {
        public double[] YValues { get; set; } = new double[1];
        public string AxisLabel { get; set; } = "";
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        /// <summary>The X value (a date's text) becomes the point's axis label; the point is placed by its index.</summary>
        public int AddXY(object xValue, params object[] yValue)
        {
            var point = new DataPoint { YValues = yValue.Select(Convert.ToDouble).ToArray(), AxisLabel = (string)xValue };
            Add(point);
            return Count - 1;
        }
    }

    public class Series
    {
        public Series(string name) { Name = name; }
        public string Name { get; set; }
        public SeriesChartType ChartType { get; set; }
        public Color Color { get; set; } = Color.SteelBlue;
        public int BorderWidth { get; set; } = 1;
        public MarkerStyle MarkerStyle { get; set; }
        public int MarkerSize { get; set; } = 5;
        public DataPointCollection Points { get; } = new DataPointCollection();
    }

    public class ChartAreaCollection : Collection<ChartArea> { }
    public class SeriesCollection : Collection<Series> { }

    /// <summary>Draws the first area: axes, grid, X labels, each series as a line with markers, and a legend.</summary>
    public class Chart : Control
    {
        public Chart()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        public ChartAreaCollection ChartAreas { get; } = new ChartAreaCollection();
        public SeriesCollection Series { get; } = new SeriesCollection();

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (ChartAreas.Count == 0) return;
            var area = ChartAreas[0];
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var plot = new Rectangle(60, 30, Math.Max(1, Width - 90), Math.Max(1, Height - 80));
            int count = Series.Count == 0 ? 0 : Series.Max(s => s.Points.Count);
            double min = double.IsNaN(area.AxisY.Minimum) ? 0 : area.AxisY.Minimum;
            double max = double.IsNaN(area.AxisY.Maximum) ? Math.Max(min + 1, Series.SelectMany(s => s.Points).Select(p => p.YValues[0]).DefaultIfEmpty(1).Max()) : area.AxisY.Maximum;
            float X(int i) => plot.Left + (count <= 1 ? plot.Width / 2f : plot.Width * i / (float)(count - 1));
            float Y(double v) => plot.Bottom - (float)((v - min) / (max - min) * plot.Height);

            using (var grid = new Pen(area.AxisY.MajorGrid.LineColor))
            using (var labels = new SolidBrush(area.AxisY.LabelStyle.ForeColor))
                for (int k = 0; k <= 4; k++)
                {
                    double v = min + (max - min) * k / 4;
                    g.DrawLine(grid, plot.Left, Y(v), plot.Right, Y(v));
                    g.DrawString(((int)v).ToString(), Font, labels, 5, Y(v) - 7);
                }
            using (var axisX = new Pen(area.AxisX.LineColor))
            using (var axisY = new Pen(area.AxisY.LineColor))
            {
                g.DrawLine(axisX, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
                g.DrawLine(axisY, plot.Left, plot.Top, plot.Left, plot.Bottom);
            }
            using (var labels = new SolidBrush(area.AxisX.LabelStyle.ForeColor))
            {
                var first = Series.FirstOrDefault(s => s.Points.Count == count);
                for (int i = 0; first != null && i < count; i++)
                    g.DrawString(first.Points[i].AxisLabel, Font, labels, X(i) - 20, plot.Bottom + 5);
                g.DrawString(area.AxisX.Title, Font, labels, plot.Left + plot.Width / 2f - 15, plot.Bottom + 25);
                g.DrawString(area.AxisY.Title, Font, labels, 5, 5);
            }

            float legendX = plot.Left;
            foreach (var s in Series)
            {
                using (var pen = new Pen(s.Color, s.BorderWidth))
                using (var brush = new SolidBrush(s.Color))
                {
                    var points = s.Points.Select((p, i) => new PointF(X(i), Y(p.YValues[0]))).ToArray();
                    if (points.Length > 1) g.DrawLines(pen, points);
                    if (s.MarkerStyle == MarkerStyle.Circle)
                        foreach (var p in points) g.FillEllipse(brush, p.X - s.MarkerSize / 2f, p.Y - s.MarkerSize / 2f, s.MarkerSize, s.MarkerSize);
                    g.FillRectangle(brush, legendX, Height - 18, 12, 12);
                    g.DrawString(s.Name, Font, Brushes.DimGray, legendX + 16, Height - 20);
                    legendX += g.MeasureString(s.Name, Font).Width + 40;
                }
            }
        }
    }
}
