/*
 * Draws a time-series chart straight onto the drawing context, where every series' values line up
 * by index with one shared Times array. Set or the public fields supply the data, and OnRender
 * lays out the chart on each redraw. OnRender finds the value scale, either from YMin and YMax or
 * from the data through Nice, and the time range, either from From and To or from Times. It then
 * draws the grid, the time axis, each series as a broken line with an optional fill, the reference
 * lines, the legend and the hover readout. Mouse movement stores the pointer in _hover and asks
 * for a redraw, so the crosshair follows it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Volt.Core;

namespace Volt.Ui;

/// <summary>A curve with its own colour, optionally filled under.</summary>
public sealed class ChartSeries
{
    public string Name = "";
    public SolidColorBrush Stroke = Kit.Accent;
    /// <summary>
    /// Values[i] belongs to Times[i], and NaN marks a missing reading. Entries past the end of
    /// Times are never drawn.
    /// </summary>
    public double[] Values = System.Array.Empty<double>();
    /// <summary>
    /// When set, the area under the line is filled down to the bottom of the plot with the stroke
    /// colour at alpha 38.
    /// </summary>
    public bool Fill;
}

/// <summary>
/// A line chart drawn with geometry rather than controls. X is time, which is what the data is; a gap
/// in the series breaks the line, because a span with no reading is not a span where the value was something.
/// </summary>
public sealed class LineChart : FrameworkElement
{
    private static readonly Typeface Face = new("Segoe UI");

    public List<ChartSeries> Series = new();
    /// <summary>
    /// Times are in seconds, as GapSec and the axis steps assume. DrawHover binary-searches this
    /// array, so it must be ascending.
    /// </summary>
    public long[] Times = System.Array.Empty<long>();
    /// <summary>
    /// When To is not after From, OnRender takes the range from the first and last entries of Times
    /// instead.
    /// </summary>
    public long From, To;
    public double? YMin, YMax;         // null fits the data
    public Func<double, string> Format = v => v.ToString("0");
    /// <summary>
    /// Also limits how far the hover crosshair may snap to a reading.
    /// </summary>
    public double GapSec = 300;        // five minutes between readings and the line still connects
    public bool Markers;               // a dot on every point, for a chart of few readings
    public List<(double Value, string Label)> Refs = new();
    /// <summary>
    /// The last pointer position over the chart, or null once the mouse has left.
    /// </summary>
    private Point? _hover;

    public LineChart()
    {
        Height = 170;
        MouseMove += (_, e) => { _hover = e.GetPosition(this); InvalidateVisual(); };
        MouseLeave += (_, _) => { _hover = null; InvalidateVisual(); };
        // The chart redraws on a theme change because its brushes come from Kit.
        Kit.ThemeChanged += InvalidateVisual;
    }

    /// <summary>
    /// The passed array itself is kept, so later changes to it show on the next render.
    /// </summary>
    public void Set(long[] times, long from, long to, params ChartSeries[] series)
    {
        Times = times; From = from; To = to; Series = series.ToList();
        InvalidateVisual();
    }

    private FormattedText Text(string s, Brush brush, double size = 11) =>
        new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>A round scale step for a range of 0 to max, for example 1, 2, 5, 10 times a power of ten.</summary>
    private static double Nice(double max)
    {
        if (max <= 0 || double.IsNaN(max))
            return 1;
        // e is the power of ten at or below max. For max 37, e is 10 and the first step of at
        // least 37 is 5 × 10, so the result is 50.
        double e = System.Math.Pow(10, System.Math.Floor(System.Math.Log10(max)));
        foreach (var s in new[] { 1, 2, 2.5, 5, 10.0 })
            if (max <= s * e)
                return s * e;
        return 10 * e;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 20 || h < 12)
            return;
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

        double yMin = YMin ?? 0;
        // With no YMax, the top is a round step above the data, plus 10% headroom. A data maximum
        // of 37 with yMin 0 gives 50 × 1.1 = 55. With no data the maximum counts as 0, so the top
        // is 1.1.
        double yMax = YMax ?? yMin + Nice(Series.SelectMany(s => s.Values).Where(v => !double.IsNaN(v)).DefaultIfEmpty(0).Max() - yMin) * 1.1;
        // Keeps the divisor in Y positive when the explicit limits are equal or inverted.
        if (yMax <= yMin)
            yMax = yMin + 1;

        // The room the axis labels need.
        double top = 20, bottom = h - 20;
        // The left margin fits the wider of the top and middle labels.
        double left = System.Math.Max(Text(Format(yMax), Kit.Dim).Width, Text(Format((yMin + yMax) / 2), Kit.Dim).Width) + 10;
        double right = w - 6;
        double pw = right - left, ph = bottom - top;
        if (pw < 10 || ph < 10)
            return;

        long from = From, to = To;
        if (to <= from)
        {
            from = Times.Length > 0 ? Times[0] : 0;
            // A single reading still gives to = from + 1, so X never divides by zero.
            to = Times.Length > 0 ? System.Math.Max(Times[^1], from + 1) : 1;
        }

        double X(long t) => left + (double)(t - from) / (to - from) * pw;
        // Values outside the scale are clamped to the plot's edge rather than drawn outside it.
        double Y(double v) => bottom - System.Math.Clamp((v - yMin) / (yMax - yMin), 0, 1) * ph;

        // Horizontal rules with their labels.
        var rule = new Pen(Kit.Line, 1);
        // Five rules at quarter steps, including yMin and yMax.
        for (int i = 0; i <= 4; i++)
        {
            double v = yMin + (yMax - yMin) * i / 4;
            // Rounding and adding 0.5 centres a 1-pixel line on a pixel, so it stays sharp.
            double y = System.Math.Round(Y(v)) + 0.5;
            dc.DrawLine(rule, new Point(left, y), new Point(right, y));
            var t = Text(Format(v), Kit.Dim);
            dc.DrawText(t, new Point(left - t.Width - 8, y - t.Height / 2));
        }

        DrawTimeAxis(dc, from, to, X, bottom);

        foreach (var s in Series)
        {
            int n = System.Math.Min(s.Values.Length, Times.Length);
            if (n == 0)
                continue;
            var line = new StreamGeometry();
            var area = new StreamGeometry();
            using (var g = line.Open())
            using (var a = area.Open())
            {
                // Whether a figure is in progress in both geometries.
                bool open = false;
                double lastX = 0;
                long lastT = 0;
                for (int i = 0; i < n; i++)
                {
                    double v = s.Values[i];
                    long t = Times[i];
                    bool ok = !double.IsNaN(v) && t >= from && t <= to;
                    // A missing or out-of-range point, or a time jump above GapSec, ends the
                    // figure. With GapSec 300, readings at 1000 and 1400 are 400 apart, so the
                    // line breaks there.
                    if (open && (!ok || t - lastT > GapSec))
                    {
                        // The fill drops to the baseline at the last point before its figure ends.
                        if (s.Fill)
                            a.LineTo(new Point(lastX, bottom), false, false);
                        open = false;
                    }
                    if (!ok)
                        continue;
                    var p = new Point(X(t), Y(v));
                    if (!open)
                    {
                        g.BeginFigure(p, false, false);
                        if (s.Fill)
                        {
                            // Each fill figure starts on the baseline under its first point and is
                            // closed and filled.
                            a.BeginFigure(new Point(p.X, bottom), true, true);
                            a.LineTo(p, false, false);
                        }
                        open = true;
                    }
                    else
                    {
                        g.LineTo(p, true, true);
                        if (s.Fill)
                            a.LineTo(p, false, false);
                    }
                    lastX = p.X;
                    lastT = t;
                }
                if (open && s.Fill)
                    a.LineTo(new Point(lastX, bottom), false, false);
            }
            // Freezing makes the geometries read-only before drawing.
            line.Freeze();
            area.Freeze();
            if (s.Fill)
                dc.DrawGeometry(Kit.Alpha(s.Stroke, 38), null, area);
            dc.DrawGeometry(null, new Pen(s.Stroke, 1.8) { LineJoin = PenLineJoin.Round }, line);
            // Markers are skipped above 400 points and use the same filter as the line.
            if (Markers && n <= 400)
                for (int i = 0; i < n; i++)
                    if (!double.IsNaN(s.Values[i]) && Times[i] >= from && Times[i] <= to)
                        dc.DrawEllipse(s.Stroke, null, new Point(X(Times[i]), Y(s.Values[i])), 2.6, 2.6);
        }

        // Reference lines inside the range.
        foreach (var (v, label) in Refs.Where(r => r.Value > yMin && r.Value < yMax))
        {
            // Dashed 4 on, 4 off. Only values strictly inside the scale get a line.
            var pen = new Pen(Kit.Dim, 1) { DashStyle = new DashStyle(new[] { 4.0, 4 }, 0) };
            double y = System.Math.Round(Y(v)) + 0.5;
            dc.DrawLine(pen, new Point(left, y), new Point(right, y));
            var t = Text(label, Kit.Dim);
            // The label is right-aligned just above its line.
            dc.DrawText(t, new Point(right - t.Width - 2, y - t.Height - 2));
        }

        // The legend, top left.
        double x = left + 2;
        // Series without a name are left out of the legend.
        foreach (var s in Series.Where(s => s.Name != ""))
        {
            dc.DrawRoundedRectangle(s.Stroke, null, new Rect(x, 6, 10, 3), 1.5, 1.5);
            var t = Text(s.Name, Kit.Dim);
            dc.DrawText(t, new Point(x + 15, 0));
            x += t.Width + 32;
        }

        // This comes after the grid and legend, so an empty chart still shows its axes. The return
        // also keeps DrawHover from indexing an empty Times.
        if (Times.Length == 0)
        {
            var t = Text("Waiting for data", Kit.Faint, 12);
            dc.DrawText(t, new Point(left + (pw - t.Width) / 2, top + (ph - t.Height) / 2));
            return;
        }

        // The crosshair shows only while the pointer is within the plot's horizontal span.
        if (_hover is Point hp && hp.X >= left && hp.X <= right)
            DrawHover(dc, hp, from, to, left, right, top, bottom, X, Y);
    }

    private void DrawTimeAxis(DrawingContext dc, long from, long to, Func<long, double> x, double bottom)
    {
        long span = to - from;
        var steps = new long[] { 60, 300, 600, 1800, 3600, 10800, 21600, 43200, 86400,
                                 2 * 86400, 7 * 86400, 30 * 86400, 90 * 86400 };
        // Picks the smallest step that gives at most 7 intervals, or the largest step if none
        // does. A 6-hour span of 21600 seconds gives 3600, since 21600 / 3600 = 6.
        long step = steps.FirstOrDefault(s => span / s <= 7, steps[^1]);
        string fmt = step >= 30 * 86400 ? "MMM yyyy" : step >= 86400 ? "d MMM" : span > 86400 ? "ddd HH:mm" : "HH:mm";
        // The offset for the current moment is applied to the whole range.
        long off = (long)System.TimeZoneInfo.Local.GetUtcOffset(System.DateTime.Now).TotalSeconds;
        // Rounds from up to the next multiple of step in local time, so ticks land on local hours
        // or days. With step 3600, offset 3600 and from 10000, the first tick is 4 × 3600 − 3600 =
        // 10800.
        long first = (from + off + step - 1) / step * step - off;
        for (long t = first; t <= to; t += step)
        {
            var lab = Text(Fmt.Local(t).ToString(fmt), Kit.Dim);
            double lx = x(t) - lab.Width / 2;
            // Labels that would spill past either edge of the control are not drawn.
            if (lx >= 0 && lx + lab.Width <= ActualWidth)
                dc.DrawText(lab, new Point(lx, bottom + 4));
        }
    }

    /// <summary>The crosshair: a rule and the readings under it.</summary>
    private void DrawHover(DrawingContext dc, Point hp, long from, long to, double left, double right, double top, double bottom,
        Func<long, double> x, Func<double, double> y)
    {
        // Turns the pointer's x back into a time.
        long t = from + (long)((hp.X - left) / (right - left) * (to - from));
        // A miss returns the complement of the insertion index. The code then clamps it and steps
        // back if the previous reading is nearer.
        int i = System.Array.BinarySearch(Times, t);
        if (i < 0)
            i = ~i;
        if (i >= Times.Length)
            i = Times.Length - 1;
        if (i > 0 && System.Math.Abs(Times[i - 1] - t) < System.Math.Abs(Times[i] - t))
            i--;
        // The nearest reading must lie within the larger of GapSec and 1/50 of the span. Over a
        // day that is 1728 seconds.
        if (System.Math.Abs(Times[i] - t) > System.Math.Max(System.Math.Min(GapSec, 1e9), (to - from) / 50.0))
            return;
        double hx = x(Times[i]);
        dc.DrawLine(new Pen(Kit.Faint, 1), new Point(hx, top), new Point(hx, bottom));
        var lines = new List<(FormattedText Text, Brush? Dot)>();
        var when = Fmt.Local(Times[i]);
        lines.Add((Text(when.ToString(to - from > 30 * 86400 ? "d MMM yyyy" : to - from > 86400 ? "ddd d MMM HH:mm" : "HH:mm"), Kit.Dim), null));
        foreach (var s in Series)
            if (i < s.Values.Length && !double.IsNaN(s.Values[i]))
            {
                dc.DrawEllipse(s.Stroke, null, new Point(hx, y(s.Values[i])), 3.5, 3.5);
                lines.Add((Text((s.Name == "" ? "" : s.Name + "  ") + Format(s.Values[i]), Kit.Fg, 12), s.Stroke));
            }
        double boxW = lines.Max(l => l.Text.Width) + 32;
        double boxH = lines.Sum(l => l.Text.Height + 3) + 12;
        // The box flips to the left of the crosshair when it would pass the right edge.
        double bx = hx + 12 + boxW > right ? hx - 12 - boxW : hx + 12;
        // The box is centred on the pointer vertically and kept between top and bottom.
        double by = System.Math.Max(top, System.Math.Min(hp.Y - boxH / 2, bottom - boxH));
        dc.DrawRoundedRectangle(Kit.Panel2, new Pen(Kit.Line, 1), new Rect(bx, by, boxW, boxH), 6, 6);
        double ly = by + 6;
        foreach (var (lt, dot) in lines)
        {
            if (dot is not null)
                dc.DrawEllipse(dot, null, new Point(bx + 12, ly + lt.Height / 2), 3, 3);
            // Lines with a colour dot are indented past the dot.
            dc.DrawText(lt, new Point(bx + (dot is null ? 10 : 22), ly));
            ly += lt.Height + 3;
        }
    }
}
