using System.Windows;
using System.Windows.Media;

namespace ViceLauncher.Controls;

/// <summary>
/// A small line chart of the last minute of samples, one added per second, drawn from the left
/// edge (oldest) to the right edge (newest) and scaled so Max reaches the top.
/// </summary>
public sealed class ChartSurface : FrameworkElement
{
    /// <summary>How many samples are kept: a minute at the console's one-second tick.</summary>
    private const int Capacity = 60;

    private readonly Queue<double> _values = new();

    /// <summary>The value drawn at the top edge. Larger values are drawn there too.</summary>
    public double Max { get; set; } = 100;

    /// <summary>The colour of the line.</summary>
    public Color Stroke { get; set; } = Colors.SteelBlue;

    /// <summary>The colour of the faint quarter lines behind it.</summary>
    public Color Grid { get; set; } = Colors.Gray;

    /// <summary>Adds one sample, drops the oldest past a minute, and redraws.</summary>
    public void Add(double value)
    {
        _values.Enqueue(double.IsFinite(value) ? value : 0);
        while (_values.Count > Capacity) _values.Dequeue();
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;

        var gridPen = new Pen(new SolidColorBrush(Grid), 1);
        gridPen.Freeze();
        // Lines at a quarter, half and three quarters; the 0.5 keeps a 1 px line sharp.
        for (int i = 1; i < 4; i++)
        {
            double y = Math.Round(h * i / 4) + 0.5;
            dc.DrawLine(gridPen, new Point(0, y), new Point(w, y));
        }

        if (_values.Count < 2 || Max <= 0) return;
        double step = w / (Capacity - 1);
        // The newest sample sits on the right edge, so a short history grows in from the right.
        double x = w - step * (_values.Count - 1);
        var line = new StreamGeometry();
        using (var g = line.Open())
        {
            bool first = true;
            foreach (double v in _values)
            {
                double y = h - Math.Clamp(v / Max, 0, 1) * (h - 1);
                if (first) { g.BeginFigure(new Point(x, y), false, false); first = false; }
                else g.LineTo(new Point(x, y), true, true);
                x += step;
            }
        }
        line.Freeze();
        var pen = new Pen(new SolidColorBrush(Stroke), 1.5) { LineJoin = PenLineJoin.Round };
        pen.Freeze();
        dc.DrawGeometry(null, pen, line);
    }
}
