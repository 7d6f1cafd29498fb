/*
 * Draws one dashboard widget as a chart straight onto a WPF DrawingContext, choosing the chart
 * type from the Visual dependency property. OnRender reads the widget's data, builds a ChartFrame
 * from it with ChartFrames.Best, writes a short note when the frame has no series, and otherwise
 * switches on the visual type. A few types pass the raw data to separate static visual classes,
 * and the rest are drawn here from the frame's labels, series, peak and formatting. Those drawers
 * share layout helpers (Plot, Scale, Baseline, Ticks, Fit) and geometry builders that return
 * frozen paths. The class keeps no state between renders, so every pass rebuilds every shape and
 * brush from the current data and size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CynoVo.Models;
using CynoVo.Services;

namespace CynoVo.Views;

/// <summary>
/// One widget drawn as one visual. Every visual is laid out in code and drawn
/// as vectors, so it stays sharp at any size. Each visual draws within the
/// area of the tile.
/// </summary>
public sealed class ChartVisual : WidgetVisual
{
    /// <summary>
    /// Height in device-independent pixels kept free for text. Plot removes it from the bottom of
    /// the axis charts, several round and pictorial visuals reserve it under their shapes, and
    /// RegionMap writes state codes only when a cell is at least this big.
    /// </summary>
    private const double LabelBand = 16;

    /// <summary>
    /// Registered with AffectsRender, so assigning a new visual type invalidates the control and
    /// OnRender runs again through the new branch. Columns is the value used when nothing is set.
    /// </summary>
    public static readonly DependencyProperty VisualProperty =
        DependencyProperty.Register(nameof(Visual), typeof(VisualType), typeof(ChartVisual),
            new FrameworkPropertyMetadata(VisualType.Columns,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public VisualType Visual
    {
        get => (VisualType)GetValue(VisualProperty);
        set => SetValue(VisualProperty, value);
    }

    /// <summary>
    /// Runs on every render pass. It gives up without drawing when there is no data or the control
    /// is under 24 pixels in either direction. Every case after that works inside the same inset
    /// rectangle.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        var data = Data;
        if (data == null) return;

        var width = ActualWidth;
        var height = ActualHeight;
        if (width < 24 || height < 24) return;

        // The frame is rebuilt on every pass. All the drawers in this class read labels, series,
        // peaks and colours from it rather than from the raw data.
        var frame = ChartFrames.Best(data, "#023D3E");
        // Leaves a one-pixel margin all round. Each drawing method treats this rectangle as its
        // whole canvas.
        var area = new Rect(1, 1, width - 2, height - 2);

        // The check comes before the switch, so even StatCard and the delegated visuals, which
        // only read the raw data, are skipped when the frame has no series. The message tells
        // apart data that exists but has no breakdown from no data at all.
        if (!frame.HasSeries)
        {
            Note(dc, area, data.HasData ? "No breakdown to chart." : data.EmptyMessage);
            return;
        }

        switch (Visual)
        {
            // StatCard and the next eight cases draw from the raw widget data. From Columns
            // onward, each case draws from the frame with a method of this class.
            case VisualType.StatCard:
                StatCard(dc, area, data);
                break;

            case VisualType.Donut:
                DonutVisual.Draw(dc, area, data);
                break;

            case VisualType.Gauge:
                GaugeVisual.Draw(dc, area, data);
                break;

            case VisualType.Bars:
                BarsVisual.Draw(dc, area, data);
                break;

            case VisualType.Trend:
                TrendVisual.Draw(dc, area, data);
                break;

            case VisualType.Pictograph:
                PictographVisual.Draw(dc, area, data);
                break;

            case VisualType.Split:
                SplitVisual.Draw(dc, area, data);
                break;

            case VisualType.Ranking:
                RankingVisual.Draw(dc, area, data);
                break;

            case VisualType.WeekPlanner:
                WeekPlannerVisual.Draw(dc, area, data);
                break;

            case VisualType.Columns:
                Columns(dc, area, frame, ColumnStyle.Rounded);
                break;

            case VisualType.TriangleBars:
                Columns(dc, area, frame, ColumnStyle.Triangle);
                break;

            case VisualType.CurvedBars:
                Columns(dc, area, frame, ColumnStyle.Bell);
                break;

            case VisualType.Histogram:
                Histogram(dc, area, frame);
                break;

            case VisualType.GroupedColumns:
                Grouped(dc, area, frame);
                break;

            case VisualType.StackedColumns:
                Stacked(dc, area, frame);
                break;

            case VisualType.Combination:
                Combination(dc, area, frame);
                break;

            case VisualType.CircularBars:
                CircularBars(dc, area, frame);
                break;

            case VisualType.RadialHistogram:
                RadialHistogram(dc, area, frame);
                break;

            case VisualType.Tornado:
                Tornado(dc, area, frame);
                break;

            case VisualType.Pyramid:
                Pyramid(dc, area, frame);
                break;

            case VisualType.Pie:
                Pie(dc, area, frame);
                break;

            case VisualType.HalfCircles:
                HalfCircles(dc, area, frame);
                break;

            case VisualType.Bubbles:
                Bubbles(dc, area, frame);
                break;

            case VisualType.ProportionalArea:
                ProportionalArea(dc, area, frame);
                break;

            case VisualType.LineChart:
                Lines(dc, area, frame, LineStyle.Straight);
                break;

            case VisualType.SteppedLine:
                Lines(dc, area, frame, LineStyle.Stepped);
                break;

            case VisualType.Spline:
                Lines(dc, area, frame, LineStyle.Curved);
                break;

            case VisualType.Timeline:
                Timeline(dc, area, frame);
                break;

            case VisualType.ProcessCycle:
                ProcessCycle(dc, area, frame);
                break;

            case VisualType.PictorialFraction:
                PictorialFraction(dc, area, frame);
                break;

            case VisualType.RegionMap:
                RegionMap(dc, area, frame);
                break;

            // Any enum value without its own case falls back to the same rounded columns as
            // Columns.
            default:
                Columns(dc, area, frame, ColumnStyle.Rounded);
                break;
        }
    }

    // ------------------------------------------------------------------
    // StatCard — one figure, named
    // ------------------------------------------------------------------
    private void StatCard(DrawingContext dc, Rect area, WidgetData data)
    {
        // The headline font size is 30% of the area height, held between 14 and 34. For example,
        // an area 80 tall gives 24, and one 200 tall gives 34. The caption is cut to 28
        // characters.
        var headline = Text(data.Headline, Math.Max(14, Math.Min(34, area.Height * 0.30)),
                            Resource("TextBrush", "#023D3E"), bold: true);
        var caption = Text(Shorten(data.Caption, 28), 10.5, Resource("TextDimBrush", "#5E7A7B"), bold: false);

        // Centres the two lines together as a block, with 4 pixels between them. Both lines start
        // at the left edge of the area.
        var top = area.Y + (area.Height - headline.Height - caption.Height - 4) / 2;
        dc.DrawText(headline, new Point(area.X, top));
        dc.DrawText(caption, new Point(area.X, top + headline.Height + 4));
    }

    // ------------------------------------------------------------------
    // Columns / TriangleBars / CurvedBars — one series, run on top of its height
    // ------------------------------------------------------------------
    private enum ColumnStyle { Rounded, Triangle, Bell }

    /// <summary>
    /// Draws one bar per category from the first series only. The three styles share the same slot,
    /// the same height rule and the same colours, and differ only in the outline built for each
    /// box.
    /// </summary>
    private void Columns(DrawingContext dc, Rect area, ChartFrame frame, ColumnStyle style)
    {
        var plot = Plot(area);
        var series = frame.Series[0];
        // Labels and the first series may have different lengths, so only the shorter run is
        // drawn. Zero categories draws nothing, not even the baseline.
        var count = Math.Min(frame.Labels.Count, series.Values.Count);
        if (count == 0) return;

        // Scale adds 6% headroom, so the tallest bar never touches the top. For example, a peak of
        // 100 becomes 106, and a bar of 50 in a plot 84 tall stands about 39.6 high.
        var peak = Scale(frame.Peak);
        var slot = plot.Width / count;
        // Bell shapes use 90% of the slot because their sides taper to the base, while the other
        // styles use 58%. Either way a bar is never narrower than 2 pixels, even when many
        // categories share a narrow plot.
        var barWidth = Math.Max(2, slot * (style == ColumnStyle.Bell ? 0.9 : 0.58));

        Baseline(dc, plot);

        for (var index = 0; index < count; index++)
        {
            // Heights use the absolute value, so a negative reading stands as tall as a positive
            // one of the same size. A peak of zero or below gives every bar zero height.
            var height = peak <= 0 ? 0 : plot.Height * (double)Math.Abs(series.Values[index]) / peak;
            // A one-pixel floor keeps a zero reading visible as a sliver on the baseline.
            height = Math.Max(height, 1);

            // Each bar is centred in its slot. For example, with a plot 300 wide and 5 categories,
            // each slot is 60 and the centres fall at 30, 90, 150 and so on from the plot's left
            // edge.
            var cx = plot.X + slot * (index + 0.5);
            var brush = Parse(ChartFrames.ColorFor(frame, 0, index, diverging: true));

            var box = new Rect(cx - barWidth / 2, plot.Bottom - height, barWidth, height);

            switch (style)
            {
                case ColumnStyle.Triangle:
                    // A triangle whose peak is the bar's top and whose base the baseline,
                    // so height still carries the value.
                    dc.DrawGeometry(brush, null, Polygon(
                        new Point(cx, box.Top),
                        new Point(box.Right, box.Bottom),
                        new Point(box.Left, box.Bottom)));
                    break;

                case ColumnStyle.Bell:
                    dc.DrawGeometry(brush, null, Bell(box));
                    break;

                default:
                    dc.DrawGeometry(brush, null, TopRounded(box, Math.Min(barWidth / 2, 5)));
                    break;
            }
        }

        // The labels go under the slot centres, thinned out when slots are narrow, after all the
        // bars are drawn.
        Ticks(dc, plot, frame.Labels, slot);
    }

    // ------------------------------------------------------------------
    // Histogram — bars run together
    // ------------------------------------------------------------------
    private void Histogram(DrawingContext dc, Rect area, ChartFrame frame)
    {
        // Like Columns, but the bars fill whole slots and draw as plain rectangles, with the same
        // absolute-value scaling against the frame's peak.
        var plot = Plot(area);
        var series = frame.Series[0];
        var count = Math.Min(frame.Labels.Count, series.Values.Count);
        if (count == 0) return;

        var peak = Scale(frame.Peak);
        var width = plot.Width / count;   // abutting, the whole width used

        Baseline(dc, plot);

        for (var index = 0; index < count; index++)
        {
            var height = peak <= 0 ? 0 : plot.Height * (double)Math.Abs(series.Values[index]) / peak;
            // One pixel is taken off each bar's width, which leaves a hairline gap between
            // neighbours. Both the width and the height are kept to at least 1.
            var box = new Rect(plot.X + width * index, plot.Bottom - Math.Max(1, height), Math.Max(1, width - 1), Math.Max(1, height));

            dc.DrawRectangle(Parse(ChartFrames.ColorFor(frame, 0, index, diverging: true)), null, box);
        }

        // Only the two ends are labelled; in the middle it would crowd.
        Tick(dc, frame.Labels[0], plot.X + width / 2, plot.Bottom);
        // With a single category, the first label already names it, so the second is not drawn.
        if (count > 1) Tick(dc, frame.Labels[^1], plot.Right - width / 2, plot.Bottom);
    }

    // ------------------------------------------------------------------
    // GroupedColumns / StackedColumns / Combination — more than one series
    // ------------------------------------------------------------------
    private void Grouped(DrawingContext dc, Rect area, ChartFrame frame)
    {
        var plot = Plot(area);
        var categories = frame.Labels.Count;
        // Treated as at least one, so the bar-width division below never divides by zero.
        var series = Math.Max(1, frame.Series.Count);
        if (categories == 0) return;

        var peak = Scale(frame.Peak);
        var slot = plot.Width / categories;
        // 72% of each slot is shared among the series. For example, a slot of 60 with 3 series
        // gives bars 14.4 wide, which make a group 43.2 wide.
        var barWidth = Math.Max(1.5, (slot * 0.72) / series);

        Baseline(dc, plot);

        for (var category = 0; category < categories; category++)
        {
            // Centres the group in its slot. In the example above, the group starts 8.4 pixels
            // into the slot.
            var start = plot.X + slot * category + (slot - barWidth * series) / 2;

            for (var index = 0; index < series; index++)
            {
                // Reads the value through At by category index, so each series is addressed by
                // category rather than walked by its own length.
                var value = (double)Math.Abs(frame.Series[index].At(category));
                var height = peak <= 0 ? 0 : plot.Height * value / peak;
                var box = new Rect(start + barWidth * index, plot.Bottom - Math.Max(1, height),
                                   Math.Max(1, barWidth - 1), Math.Max(1, height));

                dc.DrawGeometry(Parse(ChartFrames.ColorFor(frame, index, category, diverging: true)),
                                null, TopRounded(box, Math.Min(box.Width / 2, 3)));
            }
        }

        Ticks(dc, plot, frame.Labels, slot);
    }

    /// <summary>
    /// Stacks every series in each category from the baseline upward, in series order. Each layer
    /// is coloured by its series rather than by its category.
    /// </summary>
    private void Stacked(DrawingContext dc, Rect area, ChartFrame frame)
    {
        var plot = Plot(area);
        var categories = frame.Labels.Count;
        if (categories == 0) return;

        // Scaled against the frame's stacked peak, not its single-value peak, so a full stack fits
        // the plot height.
        var peak = Scale(frame.StackedPeak);
        var slot = plot.Width / categories;
        var barWidth = Math.Max(2, slot * 0.56);

        Baseline(dc, plot);

        for (var category = 0; category < categories; category++)
        {
            var x = plot.X + slot * (category + 0.5);
            var bottom = plot.Bottom;

            for (var index = 0; index < frame.Series.Count; index++)
            {
                // Negative values are treated as zero here, unlike the other bar charts, which
                // take the absolute value. A stack only ever grows upward.
                var value = Math.Max(0, (double)frame.Series[index].At(category));
                var height = peak <= 0 ? 0 : plot.Height * value / peak;
                // A layer under half a pixel is skipped and does not move the running bottom, so
                // it leaves no visible seam.
                if (height < 0.5) continue;

                // Moves the running bottom up by this layer's height, so the next series starts on
                // top of it.
                bottom -= height;
                dc.DrawRectangle(Parse(frame.Series[index].ColorHex), null,
                                 new Rect(x - barWidth / 2, bottom, barWidth, height));
            }
        }

        Ticks(dc, plot, frame.Labels, slot);
    }

    /// <summary>
    /// Draws the first series as rounded bars and every further series as a dashed line with dots
    /// over them. All of them share one peak, so bars and lines read on the same scale.
    /// </summary>
    private void Combination(DrawingContext dc, Rect area, ChartFrame frame)
    {
        var plot = Plot(area);
        var categories = frame.Labels.Count;
        if (categories == 0) return;

        var peak = Scale(frame.Peak);
        var slot = plot.Width / categories;
        var barWidth = Math.Max(2, slot * 0.5);

        Baseline(dc, plot);

        // Only the first series becomes bars; the loop further down starts at series 1.
        var bars = frame.Series[0];
        for (var index = 0; index < categories; index++)
        {
            var height = peak <= 0 ? 0 : plot.Height * (double)Math.Abs(bars.At(index)) / peak;
            var box = new Rect(plot.X + slot * (index + 0.5) - barWidth / 2,
                               plot.Bottom - Math.Max(1, height), barWidth, Math.Max(1, height));

            dc.DrawGeometry(Parse(ChartFrames.ColorFor(frame, 0, index, diverging: true)),
                            null, TopRounded(box, Math.Min(barWidth / 2, 4)));
        }

        Ticks(dc, plot, frame.Labels, slot);

        // The remaining series go over the bars as dashed lines with a dot at each point.
        for (var extra = 1; extra < frame.Series.Count; extra++)
        {
            // Each point sits over the centre of its category's bar, at the height the bar for
            // that value would have. The absolute value is used here as well.
            var points = Enumerable.Range(0, categories).Select(index => new Point(
                plot.X + slot * (index + 0.5),
                plot.Bottom - (peak <= 0 ? 0 : plot.Height * (double)Math.Abs(frame.Series[extra].At(index)) / peak))).ToList();

            // A 2-pixel pen with a 3-on, 2-off dash pattern and round joins, in the series' own
            // colour.
            var stroke = new Pen(Parse(frame.Series[extra].ColorHex), 2)
            {
                LineJoin = PenLineJoin.Round,
                DashStyle = new DashStyle(new[] { 3d, 2d }, 0)
            };

            dc.DrawGeometry(null, stroke, Polyline(points));
            foreach (var point in points)
                dc.DrawEllipse(Parse(frame.Series[extra].ColorHex), null, point, 2.5, 2.5);
        }
    }

    // ------------------------------------------------------------------
    // CircularBars / RadialHistogram — a ring per bar, each value an arc
    // ------------------------------------------------------------------
    private void CircularBars(DrawingContext dc, Rect area, ChartFrame frame)
    {
        var series = frame.Series[0];
        var count = Math.Min(6, Math.Min(frame.Labels.Count, series.Values.Count));
        if (count == 0) return;

        // The names run down the left, so the rings take the space that is left.
        var listWidth = Math.Min(76, area.Width * 0.36);
        // The ring area is kept at least 10 wide, even when the list takes most of a narrow tile.
        var ringArea = new Rect(area.X + listWidth, area.Y, Math.Max(10, area.Width - listWidth), area.Height);

        var centre = new Point(ringArea.X + ringArea.Width / 2, ringArea.Y + ringArea.Height / 2);
        var outer = Math.Min(ringArea.Width, ringArea.Height) / 2 - 3;
        // Too small to draw rings that can be read, so nothing is drawn, and this includes the
        // legend.
        if (outer < 12) return;

        var peak = Scale(frame.Peak);
        // Splits the radius into count plus 1.2 bands, which leaves an empty core. For example,
        // with an outer radius of 60 and 4 values, each band is about 11.5 and each stroke about
        // 7.2 thick.
        var band = outer / (count + 1.2);
        var thickness = Math.Max(3, band * 0.62);

        for (var index = 0; index < count; index++)
        {
            // Steps inward one band per value, with the stroke centred on the radius. Once the
            // radius would fall under 3, the remaining values are dropped.
            var radius = outer - band * index - thickness / 2;
            if (radius < 3) break;

            var fraction = peak <= 0 ? 0 : (double)Math.Abs(series.Values[index]) / peak;
            fraction = Math.Clamp(fraction, 0.02, 0.97);   // never a closed ring, never nothing

            var colour = Parse(ChartFrames.ColorFor(frame, 0, index, diverging: true));

            // The whole ring in its own colour faded back, the value drawn over it.
            dc.DrawGeometry(null, new Pen(Fade(colour, 0.16), thickness), Ring(centre, radius, 0, Math.PI * 2 * 0.9995));
            // The value arc starts at twelve o'clock (minus a quarter turn) and runs clockwise.
            // Round caps give its ends a soft finish.
            dc.DrawGeometry(null, new Pen(colour, thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            }, Ring(centre, radius, -Math.PI / 2, fraction * Math.PI * 2));
        }

        // The legend gets the strip left of the rings, less 6 pixels, and lists the same count of
        // entries in the same colours.
        Legend(dc, new Rect(area.X, area.Y, listWidth - 6, area.Height), frame, count);
    }

    /// <summary>
    /// Draws one spoke per value, radiating from an inner circle. Each spoke's length past the
    /// circle shows the value against the scaled peak, and the series total is written in the
    /// middle.
    /// </summary>
    private void RadialHistogram(DrawingContext dc, Rect area, ChartFrame frame)
    {
        var series = frame.Series[0];
        var count = Math.Min(frame.Labels.Count, series.Values.Count);
        if (count == 0) return;

        var centre = new Point(area.X + area.Width / 2, area.Y + area.Height / 2);
        var outer = Math.Min(area.Width, area.Height) / 2 - 4;
        // The inner circle takes 34% of the outer radius. Spokes grow only in the band between the
        // two radii.
        var inner = outer * 0.34;
        if (outer < 14) return;

        var peak = Scale(frame.Peak);
        var slice = Math.PI * 2 / count;
        // Each spoke is as thick as half its share of the inner circle's circumference, held
        // between 2 and 7. For example, an inner radius of 20 with 10 spokes gives about 6.3.
        var weight = Math.Clamp(Math.PI * 2 * inner / Math.Max(1, count) * 0.5, 2, 7);

        for (var index = 0; index < count; index++)
        {
            // The first spoke points straight up, and the rest follow clockwise at equal angles.
            var angle = -Math.PI / 2 + slice * index;
            var value = (outer - inner) * (peak <= 0 ? 0 : Math.Abs((double)series.Values[index]) / peak);
            if (value < 1) value = 1;

            var from = new Point(centre.X + inner * Math.Cos(angle), centre.Y + inner * Math.Sin(angle));
            var to = new Point(centre.X + (inner + value) * Math.Cos(angle), centre.Y + (inner + value) * Math.Sin(angle));

            dc.DrawLine(new Pen(Parse(ChartFrames.ColorFor(frame, 0, index, diverging: true)), weight)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            }, from, to);
        }

        // The total sits in the middle.
        dc.DrawEllipse(Resource("CardBrush", "#FFFFFF"),
                       new Pen(Resource("FieldBorderBrush", "#DBD0B4"), 1), centre, inner - 1, inner - 1);

        // The font size grows with the inner circle. The total is written only when it is narrower
        // than 1.9 times the inner radius, so it stays inside the disc.
        var total = Text(frame.Format(series.Sum), Math.Max(8, inner * 0.34),
                         Resource("TextBrush", "#023D3E"), bold: true);
        if (total.Width < inner * 1.9)
            dc.DrawText(total, new Point(centre.X - total.Width / 2, centre.Y - total.Height / 2));
    }

    // ------------------------------------------------------------------
    // Pie / HalfCircles / Bubbles / ProportionalArea — fill or scale
    // ------------------------------------------------------------------
    private void Pie(DrawingContext dc, Rect area, ChartFrame frame)
    {
        // Draws every value of the first series, with no cap on the count, as wedges proportional
        // to its absolute value. Each slice is coloured by its index without diverging colours.
        var series = frame.Series[0];
        var total = series.Values.Sum(v => (double)Math.Abs(v));
        // A series that sums to zero draws nothing, because no share can be computed from it.
        if (total <= 0) return;

        var centre = new Point(area.X + area.Width / 2, area.Y + area.Height / 2);
        // A 12-pixel margin is kept round the pie. A radius under 8 draws nothing.
        var radius = Math.Min(area.Width, area.Height) / 2 - 12;
        if (radius < 8) return;

        var start = -Math.PI / 2;
        var cream = Resource("OnAccentBrush", "#F9F6ED");

        for (var index = 0; index < series.Values.Count; index++)
        {
            var fraction = Math.Abs((double)series.Values[index]) / total;
            var sweep = fraction * Math.PI * 2;
            // Zero-sized slices are skipped. They do not advance the start angle, and they have no
            // width to advance it by.
            if (sweep <= 0.001) continue;

            dc.DrawGeometry(Parse(ChartFrames.ColorFor(frame, 0, index, diverging: false)), null,
                            Wedge(centre, radius, start, sweep));

            // The share is named only where there is room for it.
            if (fraction > 0.07)
            {
                var mid = start + sweep / 2;
                // Written as a whole percentage in the cream brush, sized to 16% of the radius, at
                // no less than 8.
                var label = Text($"{fraction:P0}", Math.Max(8, radius * 0.16), cream, bold: true);
                dc.DrawText(label, new Point(
                    centre.X + radius * 0.62 * Math.Cos(mid) - label.Width / 2,
                    centre.Y + radius * 0.62 * Math.Sin(mid) - label.Height / 2));
            }

            // Wedges run clockwise from twelve o'clock, each starting where the last one ended.
            start += sweep;
        }
    }

    private void HalfCircles(DrawingContext dc, Rect area, ChartFrame frame)
    {
        var series = frame.Series[0];
        var count = Math.Min(6, Math.Min(frame.Labels.Count, series.Values.Count));
        if (count == 0) return;

        // One row for up to three, two rows beyond that.
        var columns = count <= 3 ? count : (count + 1) / 2;
        // Ceiling division. For example, 5 values give 3 columns and 2 rows, 4 values give 2 by 2,
        // and 3 values give one row of 3.
        var rows = (count + columns - 1) / columns;
        var cellWidth = area.Width / columns;
        var cellHeight = area.Height / rows;
        // The radius fits both the cell width and the cell height left after the label band, but
        // is never under 5. On a very cramped tile the circles may overlap.
        var radius = Math.Max(5, Math.Min(cellWidth / 2 - 4, (cellHeight - LabelBand) / 2 - 2));

        var peak = Scale(frame.Peak);

        for (var index = 0; index < count; index++)
        {
            var row = index / columns;
            var column = index % columns;
            // Each circle sits near the top of its cell, so the label written under it falls
            // inside the same cell.
            var centre = new Point(area.X + cellWidth * (column + 0.5), area.Y + cellHeight * row + radius + 3);

            var brush = Parse(ChartFrames.ColorFor(frame, 0, index, diverging: false));
            var fraction = peak <= 0 ? 0 : Math.Abs((double)series.Values[index]) / peak;

            // The upper half faded, then the value as the lower half.
            dc.DrawGeometry(Fade(brush, 0.22), null, HalfDisc(centre, radius, up: true));
            // The lower half shrinks with the value's share of the peak, but is never smaller than
            // a quarter of the radius, so low values still show.
            dc.DrawGeometry(brush, null, HalfDisc(centre, radius * Math.Max(0.25, fraction), up: false));

            // The label goes under the bottom of the full circle and is fitted to the cell width
            // less 6.
            Tick(dc, frame.Labels[index], centre.X, centre.Y + radius, labelWidth: cellWidth - 6);
        }
    }

    private void Bubbles(DrawingContext dc, Rect area, ChartFrame frame)
    {
        var series = frame.Series[0];
        var count = Math.Min(5, Math.Min(frame.Labels.Count, series.Values.Count));
        if (count == 0) return;

        // Ranks up to five values from largest to smallest. The largest is drawn first, and each
        // smaller bubble lands on top of the ones already drawn.
        var ranked = Enumerable.Range(0, count)
            .OrderByDescending(index => Math.Abs((double)series.Values[index]))
            .Select(index => (Index: index, Value: Math.Abs((double)series.Values[index])))
            .ToList();

        // The largest value becomes the peak. The tiny floor keeps an all-zero series from
        // dividing by zero.
        var peak = Math.Max(1e-9, ranked[0].Value);
        var span = Math.Min(area.Width / 2, area.Height / 2) - 3;
        if (span < 10) return;

        var baselineX = area.X + area.Width / 2;
        // Every bubble shares one bottom point, so the bubbles nest upward from a common base.
        var baselineY = area.Y + area.Height / 2 + span;
        var cream = Resource("OnAccentBrush", "#F9F6ED");

        var placed = double.NegativeInfinity;   // top edge of the last bubble named

        foreach (var item in ranked)
        {
            // The area, not the diameter, carries the value.
            var radius = span * Math.Sqrt(item.Value / peak);
            // The radii never increase down the ranking, so once one bubble is under 3 pixels,
            // every later one is skipped as well.
            if (radius < 3) continue;

            // The centre is raised by the radius, so the bubble's bottom rests on the shared base.
            var centre = new Point(baselineX, baselineY - radius);
            dc.DrawEllipse(Parse(ChartFrames.ColorFor(frame, 0, item.Index, diverging: false)), null, centre, radius, radius);

            // Where a name would crowd the one above it, it is left unwritten.
            if (centre.Y - radius - placed < 18) continue;
            // Records the top of this bubble. Smaller bubbles have lower tops, and each next name
            // needs at least 18 pixels of clearance below this one.
            placed = centre.Y - radius;

            // The name is fitted to 1.7 times the radius and written just inside the bubble's top
            // edge.
            var label = Fit(frame.Labels[item.Index], radius * 1.7, cream);
            if (label != null)
                dc.DrawText(label, new Point(centre.X - label.Width / 2, centre.Y - radius + 3));
        }
    }

    private void ProportionalArea(DrawingContext dc, Rect area, ChartFrame frame)
    {
        var series = frame.Series[0];
        var count = Math.Min(4, Math.Min(frame.Labels.Count, series.Values.Count));
        if (count == 0) return;

        // Only the first four values are compared, and the largest of them sets the full size. The
        // floor guards against an all-zero run.
        var peak = Math.Max(1e-9, series.Values.Take(count).Max(v => Math.Abs((double)v)));
        var slot = area.Width / count;
        // The largest circle's radius is limited by the slot width and by half the height left
        // after two label bands.
        var unit = Math.Min(slot * 0.44, (area.Height - LabelBand * 2) / 2);
        if (unit < 5) return;

        // Every circle rests its bottom on this line. The two label bands below it hold the names.
        var sitting = area.Bottom - LabelBand * 2;
        var cream = Resource("OnAccentBrush", "#F9F6ED");

        for (var index = 0; index < count; index++)
        {
            // The radius grows with the square root of the share, so area carries the value. For
            // example, a value a quarter of the peak gets half the radius. The radius is never
            // under 3.
            var extent = unit * Math.Sqrt(Math.Abs((double)series.Values[index]) / peak);
            if (extent < 3) extent = 3;

            var centre = new Point(area.X + slot * (index + 0.5), sitting - extent);
            dc.DrawEllipse(Parse(ChartFrames.ColorFor(frame, 0, index, diverging: false)), null, centre, extent, extent);

            // The figure inside the shape for as long as there is room.
            var figure = Text(frame.Format(series.Values[index]), Math.Max(8, extent * 0.34), cream, bold: true);
            // The figure is written only while it is narrower than 1.8 times the radius, which
            // keeps it inside the circle.
            if (figure.Width < extent * 1.8)
                dc.DrawText(figure, new Point(centre.X - figure.Width / 2, centre.Y - figure.Height / 2));

            // Named under where it sits.
            Tick(dc, frame.Labels[index], centre.X, sitting + LabelBand, labelWidth: slot - 6);
        }
    }

    // ------------------------------------------------------------------
    // Tornado — two horizontal bars per category either side of a shared
    // vertical axis: the first series to the left, the second to the right.
    // Categories run top to bottom, each with a short label.
    // ------------------------------------------------------------------
    private void Tornado(DrawingContext dc, Rect area, ChartFrame frame)
    {
        // Shows at most six categories. The first series is always read, and the second only when
        // it exists.
        var categories = Math.Min(6, frame.Labels.Count);
        if (categories == 0) return;

        var up = frame.Series[0];
        var down = frame.Series.Count > 1 ? frame.Series[1] : null;

        // The scale comes from the largest absolute value across both series' first rows.
        // DefaultIfEmpty keeps an empty series from making Max throw.
        var top = Math.Max(
            up.Values.Take(categories).DefaultIfEmpty(0m).Max(v => Math.Abs(v)),
            down != null ? down.Values.Take(categories).DefaultIfEmpty(0m).Max(v => Math.Abs(v)) : 0m);

        var peak = Scale(top);

        // The axis and the two bars either side of it.
        var rowHeight = area.Height / categories;
        // Bars take 52% of each row, with at least 3 pixels of height. The rest of the row holds
        // the label under the pair.
        var barHeight = Math.Max(3, rowHeight * 0.52);
        var axisX = area.X + area.Width / 2;
        // 18 pixels are kept back at each outer edge, so the longest bar stops short of the tile's
        // side.
        var halfWidth = area.Width / 2 - 18;

        var labelBrush = Resource("TextDimBrush", "#5E7A7B");

        for (var i = 0; i < categories; i++)
        {
            var y = area.Y + rowHeight * i + (rowHeight - barHeight) / 2;

            // Left bar — the first series, going left from the axis.
            var positive = peak <= 0 ? 0 : halfWidth * (double)Math.Abs(up.At(i)) / peak;
            // With only one series, each left bar gets its own category colour. With two, each
            // side takes its series colour, so colour tells the sides apart.
            dc.DrawRoundedRectangle(
                Parse(down == null ? ChartFrames.ColorFor(frame, 0, i, diverging: true) : up.ColorHex), null,
                new Rect(axisX - 3 - positive, y, Math.Max(1, positive), barHeight), 2, 2);

            // Right bar — the second series, going right from the axis, where there is one.
            if (down != null)
            {
                var negative = peak <= 0 ? 0 : halfWidth * (double)Math.Abs(down.At(i)) / peak;
                dc.DrawRoundedRectangle(Parse(down.ColorHex), null,
                                       new Rect(axisX + 3, y, Math.Max(1, negative), barHeight), 2, 2);
            }

            // Category label beneath the pair, so each row is identifiable.
            var name = Text(Shorten(frame.Labels[i], 6), 9.5, labelBrush, bold: false);
            dc.DrawText(name, new Point(axisX - name.Width / 2, y + barHeight + 1));
        }
    }

    // ------------------------------------------------------------------
    // Pyramid — one band per category, widening from an apex at the top,
    // drawn as a stack of trapezoids and named at their right edge.
    // ------------------------------------------------------------------
    private void Pyramid(DrawingContext dc, Rect area, ChartFrame frame)
    {
        // Draws up to six stacked trapezoids. Band widths depend only on their position, not on
        // the series values; the values only set how many bands appear.
        var series = frame.Series[0];
        var count = Math.Min(6, Math.Min(frame.Labels.Count, series.Values.Count));
        if (count == 0) return;

        // The bands share the height, less the label band.
        var rowHeight = (area.Height - LabelBand) / count;
        // The half-width keeps 20 pixels at each side and is never larger than the area height.
        var halfWidth = Math.Min(area.Width / 2 - 20, area.Height);
        var centre = area.X + area.Width / 2;
        var labelBrush = Resource("TextDimBrush", "#5E7A7B");

        for (var index = 0; index < count; index++)
        {
            var top = area.Y + rowHeight * index;

            // The same inset left and right, narrowing toward the top.
            var topInset = halfWidth * (index / (double)count);
            // For example, with 4 bands and a half-width of 80, the top band runs from a point to
            // a half-width of 20, and the bottom band from 60 to 80.
            var bottomInset = halfWidth * ((index + 1) / (double)count);

            // One pixel is taken off each band's height, which leaves a thin gap between bands.
            var path = Polygon(
                new Point(centre - topInset, top),
                new Point(centre + topInset, top),
                new Point(centre + bottomInset, top + rowHeight - 1),
                new Point(centre - bottomInset, top + rowHeight - 1));

            dc.DrawGeometry(Parse(ChartFrames.ColorFor(frame, 0, index, diverging: false)), null, path);

            // Each band's label at its own right edge.
            var rangeLabel = Fit(frame.Labels[index], area.Right - (centre + bottomInset + 5), labelBrush);
            if (rangeLabel != null)
                dc.DrawText(rangeLabel, new Point(centre + bottomInset + 5, top + (rowHeight - rangeLabel.Height) / 2));
        }
    }

    // ------------------------------------------------------------------
    // LineChart / SteppedLine / Spline — a progression across the categories
    // ------------------------------------------------------------------
    private enum LineStyle { Straight, Stepped, Curved }

    /// <summary>
    /// Draws every series as a line across the categories on a shared scale. The first and last
    /// categories sit on the plot's edges.
    /// </summary>
    private void Lines(DrawingContext dc, Rect area, ChartFrame frame, LineStyle style)
    {
        var plot = Plot(area);
        var categories = frame.Labels.Count;
        // A line needs two points, so a single category is drawn as a rounded column instead.
        if (categories < 2) { Columns(dc, area, frame, ColumnStyle.Rounded); return; }

        var peak = Scale(frame.Peak);
        // Divides by the gaps rather than the points. For example, 5 categories on a plot 300 wide
        // are 75 apart.
        var step = plot.Width / (categories - 1);

        Baseline(dc, plot);

        for (var series = 0; series < frame.Series.Count; series++)
        {
            var theSeries = frame.Series[series];

            var seriesPoints = Enumerable.Range(0, categories).Select(index => new Point(
                plot.X + step * index,
                plot.Bottom - (peak <= 0 ? 0 : plot.Height * (double)Math.Abs(theSeries.At(index)) / peak))).ToList();

            // A lone series takes the catalogue colour for index 0. With several series, each uses
            // its own colour so the lines can be told apart.
            var brush = Parse(frame.Series.Count > 1 ? theSeries.ColorHex
                                                     : WidgetCatalog.ColorAt(series));
            var stroke = new Pen(brush, 2) { LineJoin = PenLineJoin.Round };

            Geometry path = style switch
            {
                LineStyle.Stepped => Stepped(seriesPoints),
                LineStyle.Curved => Curve(seriesPoints),
                _ => Polyline(seriesPoints)
            };

            // Straight and stepped lines are drawn a segment at a time in the colour ChartFrames
            // gives for that step's direction. The curved path is still drawn whole, in one
            // colour.
            if (frame.Direction == ChartDirection.RiseAndFall && style != LineStyle.Curved)
            {
                // Each segment takes the colour of its direction.
                for (var index = 1; index < seriesPoints.Count; index++)
                {
                    // The colour is taken for the point the segment ends on, and the dot drawn
                    // there uses the same colour.
                    var segment = Parse(ChartFrames.DirectionColor(theSeries, index));
                    var pen = new Pen(segment, 2.2) { LineJoin = PenLineJoin.Round };

                    if (style == LineStyle.Stepped)
                    {
                        // One horizontal step followed by its vertical drop — never the diagonal
                        // a point connector would draw, which would contradict "stepped".
                        var corner = new Point(seriesPoints[index].X, seriesPoints[index - 1].Y);
                        // For the stepped style, the line runs flat at the earlier value, then
                        // straight up or down to the next one.
                        dc.DrawLine(pen, seriesPoints[index - 1], corner);
                        dc.DrawLine(pen, corner, seriesPoints[index]);
                    }
                    else
                    {
                        dc.DrawLine(pen, seriesPoints[index - 1], seriesPoints[index]);
                    }

                    dc.DrawEllipse(segment, null, seriesPoints[index], 2.6, 2.6);
                }

                dc.DrawEllipse(Parse("#7FA9AA"), null, seriesPoints[0], 2.6, 2.6);   // first point is neither
            }
            else
            {
                dc.DrawGeometry(null, stroke, path);

                if (style != LineStyle.Curved)
                {
                    // A dot at every point.
                    foreach (var point in seriesPoints)
                        dc.DrawEllipse(brush, null, point, 2.6, 2.6);
                }
            }
        }

        // The labels go under the points themselves, starting at the plot's left edge, rather than
        // under slot centres.
        Ticks(dc, plot, frame.Labels, step, plot.X);
    }

    // ------------------------------------------------------------------
    // Timeline — an event per category along a line
    // ------------------------------------------------------------------
    private void Timeline(DrawingContext dc, Rect area, ChartFrame frame)
    {
        // Draws up to six events spread evenly along a horizontal line. Each one gets a marker
        // with the label's initials above the line and the formatted value below it.
        var series = frame.Series[0];
        var count = Math.Min(6, frame.Labels.Count);
        if (count == 0) return;

        // The line sits at 62% of the height, which leaves most of the room above it for the
        // markers.
        var lineY = area.Y + area.Height * 0.62;
        var step = area.Width / count;

        dc.DrawLine(new Pen(Resource("FieldBorderBrush", "#DBD0B4"), 1.5),
                    new Point(area.X, lineY), new Point(area.Right, lineY));

        for (var index = 0; index < count; index++)
        {
            var cx = area.X + step * (index + 0.5);
            // Alternate the marker heights, the way a roadmap staggers its events.
            var above = index % 2 == 0 ? 34 : 20;
            // The marker radius is 14% of the height, but never more than 11.
            var markerRadius = Math.Min(11, area.Height * 0.14);
            // Even-numbered events stand 34 pixels above the line and odd ones 20, measured from
            // the marker's bottom edge.
            var markerCentre = new Point(cx, lineY - above - markerRadius);

            var brush = Parse(ChartFrames.ColorFor(frame, 0, index, diverging: true));

            // A stem from the line up to the marker, and a dot on the line.
            dc.DrawLine(new Pen(Fade(brush, 0.5), 1), new Point(cx, lineY), new Point(cx, markerCentre.Y + markerRadius));
            dc.DrawEllipse(brush, null, markerCentre, markerRadius, markerRadius);
            dc.DrawEllipse(brush, null, new Point(cx, lineY), 3, 3);

            // The first two characters of the trimmed label, in upper case, sized to the marker.
            var mark = Text(Initials(frame.Labels[index], 2), Math.Max(7, markerRadius * 0.85),
                            Resource("OnAccentBrush", "#F9F6ED"), bold: true);
            dc.DrawText(mark, new Point(markerCentre.X - mark.Width / 2, markerCentre.Y - mark.Height / 2));

            // The value sits under the line.
            var figure = Text(frame.Format(series.At(index)), 9,
                              Resource("TextDimBrush", "#5E7A7B"), bold: false);
            // Centred under the event, but clamped so it never starts left of the area or runs
            // past its right edge. The Max stops the clamp bounds from crossing when the text is
            // wider than the area.
            dc.DrawText(figure, new Point(Math.Clamp(cx - figure.Width / 2, area.X, Math.Max(area.X, area.Right - figure.Width)), lineY + 6));
        }
    }

    // ------------------------------------------------------------------
    // ProcessCycle — a closed loop, each step marked around it
    // ------------------------------------------------------------------
    private void ProcessCycle(DrawingContext dc, Rect area, ChartFrame frame)
    {
        // Draws a ring cut into up to six equal arcs, one per label, each with the label's first
        // letter on it. The values are not read at all.
        var count = Math.Min(6, frame.Labels.Count);
        if (count == 0) return;

        var centre = new Point(area.X + area.Width / 2, area.Y + area.Height / 2);
        var radius = Math.Min(area.Width, area.Height) / 2 - 4;
        if (radius < 14) return;

        // The stroke is 42% of the radius, and its centre line sits half a stroke in from the
        // outer edge.
        var thickness = radius * 0.42;
        var ring = radius - thickness / 2;
        var slice = Math.PI * 2 / count;
        var gap = Math.Min(0.14, slice * 0.16);   // a thin break so the pieces read as steps
        var cream = Resource("OnAccentBrush", "#F9F6ED");

        for (var index = 0; index < count; index++)
        {
            // For example, 4 steps make quarter-turn slices of about 1.57 radians. Sixteen percent
            // of that is above 0.14, so the gap is 0.14 and each arc is centred in its slice.
            var start = -Math.PI / 2 + slice * index + gap / 2;
            var sweep = slice - gap;

            // Flat caps end each arc exactly at its angle. Round caps would reach into the gaps
            // and close them.
            dc.DrawGeometry(null, new Pen(Parse(ChartFrames.ColorFor(frame, 0, index, diverging: false)), thickness)
            {
                StartLineCap = PenLineCap.Flat,
                EndLineCap = PenLineCap.Flat
            }, Ring(centre, ring, start, sweep));

            // The initial sits on the ring at the middle of its step.
            var middle = start + sweep / 2;
            // The letter is sized to 40% of the stroke, at no less than 8, and centred on the
            // ring's centre line.
            var label = Text(Initials(frame.Labels[index], 1), Math.Max(8, thickness * 0.4), cream, bold: true);
            dc.DrawText(label, new Point(
                centre.X + ring * Math.Cos(middle) - label.Width / 2,
                centre.Y + ring * Math.Sin(middle) - label.Height / 2));
        }
    }

    // ------------------------------------------------------------------
    // PictorialFraction — a figure per category, scaled to its value
    // ------------------------------------------------------------------
    private void PictorialFraction(DrawingContext dc, Rect area, ChartFrame frame)
    {
        // Draws up to four person figures whose heights grow with their values against the largest
        // of them, each with its formatted value underneath.
        var series = frame.Series[0];
        var count = Math.Min(4, Math.Min(frame.Labels.Count, series.Values.Count));
        if (count == 0) return;

        var peak = Math.Max(1e-9, series.Values.Take(count).Max(v => Math.Abs((double)v)));
        var slot = area.Width / count;
        // 32 pixels are kept for the value text and margin. Anything smaller than 12 is not drawn.
        var figureHeight = area.Height - 32;
        if (figureHeight < 12) return;

        // Every figure stands on this line, one label band above the bottom.
        var floor = area.Bottom - LabelBand;
        var muted = Resource("TextDimBrush", "#5E7A7B");

        for (var index = 0; index < count; index++)
        {
            // The figure scaled against the largest value.
            var fraction = Math.Abs((double)series.Values[index]) / peak;

            // The figure's height carries the value, and never starts too small to draw.
            var scaled = Math.Max(10, figureHeight * (0.35 + 0.65 * fraction));

            // The figure in its one colour.
            var filled = Parse(ChartFrames.ColorFor(frame, 0, index, diverging: false));
            // Heights run from 35% of the room for a zero value to all of it for the peak. For
            // example, with 100 pixels of room, half the peak gives 67.5. Each figure is 0.6 times
            // as wide as it is tall and centred in its slot.
            var box = new Rect(area.X + slot * index + slot * 0.5 - scaled * 0.3,
                               floor - scaled, scaled * 0.6, scaled);

            dc.DrawGeometry(filled, null, Figure(box));

            // The value under the figure.
            var figure = Text(frame.Format(series.Values[index]), 9.5, muted, bold: true);
            dc.DrawText(figure, new Point(box.Left + box.Width / 2 - figure.Width / 2, floor + 1));
        }
    }

    /// <summary>
    /// Builds a frozen person outline inside the box: a circular head, plus one closed path for
    /// shoulders, arms and legs. Both are filled with the same brush.
    /// </summary>
    private static Geometry Figure(Rect box)
    {
        // A head above a shoulder line, then the trunk.
        double bottomMid(double top, double height) => top + height * 0.72;

        // The head's radius is 28% of the box width, and the head touches the box's top edge.
        var radius = box.Width * 0.28;
        var centre = new Point(box.X + box.Width / 2, box.Y + radius);

        var head = new EllipseGeometry(centre, radius, radius);

        // The body starts a little below the head. Everything under it is measured as fractions of
        // the remaining height.
        var top = box.Y + radius * 2.3;
        var body = Math.Max(1, box.Bottom - top);

        var trunk = new PathGeometry();
        var figure = new PathFigure
        {
            StartPoint = new Point(box.X, top + body * 0.42),
            IsClosed = true,
            IsFilled = true
        };

        // Shoulders across the top, a waist, then legs that part at the bottom.
        figure.Segments.Add(new LineSegment(new Point(box.X, top + body * 0.12), true));
        // The shoulders are an elliptical arc from the left edge to the right, curving upward over
        // the body's top.
        figure.Segments.Add(new ArcSegment(new Point(box.Right, top + body * 0.12),
                                           new Size(box.Width / 2, body * 0.18), 0, false, SweepDirection.Clockwise, true));
        figure.Segments.Add(new LineSegment(new Point(box.Right, top + body * 0.42), true));
        // From the right side, the outline steps in to the right leg, runs down to the bottom,
        // rises to the fork between the legs, drops again, and comes back up the left leg. Closing
        // the figure returns it to the start on the left edge.
        figure.Segments.Add(new LineSegment(new Point(box.Right - box.Width * 0.28, top + body * 0.42), true));
        figure.Segments.Add(new LineSegment(new Point(box.Right - box.Width * 0.28, box.Bottom), true));
        figure.Segments.Add(new LineSegment(new Point(box.X + box.Width * 0.58, box.Bottom), true));
        // The fork between the legs is at 72% of the body height, taken from bottomMid.
        figure.Segments.Add(new LineSegment(new Point(box.X + box.Width * 0.5, bottomMid(top, body)), true));
        figure.Segments.Add(new LineSegment(new Point(box.X + box.Width * 0.42, box.Bottom), true));
        figure.Segments.Add(new LineSegment(new Point(box.X + box.Width * 0.28, box.Bottom), true));
        figure.Segments.Add(new LineSegment(new Point(box.X + box.Width * 0.28, top + body * 0.42), true));
        trunk.Figures.Add(figure);

        var group = new GeometryGroup();
        group.Children.Add(head);
        group.Children.Add(trunk);
        // Frozen like the other geometries, so it cannot be changed after it is built.
        group.Freeze();
        return group;
    }

    // ------------------------------------------------------------------
    // RegionMap — States already in the records, coloured by what they hold
    //
    // A real state outline is not something code can conjure, and wrong
    // borders would be worse than no map — so the drawing is a cartogram
    // of the States instead: one cell per State, in a geographic grid,
    // brightness against the figure being broken down.
    // ------------------------------------------------------------------
    internal static class StateGrid
    {
        /// <summary>
        /// A fixed 11 by 8 grid. Each cell listed below gives a two-letter state code and its
        /// column and row.
        /// </summary>
        public const int Columns = 11;
        public const int Rows = 8;

        // State, column, row — col from the west, row from the north.
        public static readonly (string State, int Col, int Row)[] Cells =
        {
            ("ME", 10, 0),
            ("VT", 9, 1), ("NH", 10, 1),
            ("WA", 0, 2), ("ID", 1, 2), ("MT", 2, 2), ("ND", 3, 2), ("MN", 4, 2),
            ("IL", 5, 2), ("WI", 6, 2), ("MI", 7, 2), ("NY", 8, 2), ("MA", 9, 2), ("RI", 10, 2),
            ("OR", 0, 3), ("NV", 1, 3), ("WY", 2, 3), ("SD", 3, 3), ("IA", 4, 3),
            ("IN", 5, 3), ("OH", 6, 3), ("PA", 7, 3), ("NJ", 8, 3), ("CT", 9, 3),
            ("CA", 0, 4), ("UT", 1, 4), ("CO", 2, 4), ("NE", 3, 4), ("MO", 4, 4),
            ("KY", 5, 4), ("WV", 6, 4), ("VA", 7, 4), ("MD", 8, 4), ("DE", 9, 4),
            ("AZ", 1, 5), ("NM", 2, 5), ("KS", 3, 5), ("AR", 4, 5), ("TN", 5, 5),
            ("NC", 6, 5), ("SC", 7, 5), ("DC", 8, 5),
            ("OK", 3, 6), ("LA", 4, 6), ("MS", 5, 6), ("AL", 6, 6), ("GA", 7, 6),
            ("HI", 0, 7), ("AK", 1, 7), ("TX", 3, 7), ("FL", 8, 7),
        };
    }

    /// <summary>
    /// Maps values from the first series onto the fixed state grid by their two-letter labels. Each
    /// cell is shaded by its share of the largest value, and states with no value are shown faded.
    /// </summary>
    private void RegionMap(DrawingContext dc, Rect area, ChartFrame frame)
    {
        var series = frame.Series[0];

        // State field → value, whatever the case or padding of the label.
        var byState = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < Math.Min(frame.Labels.Count, series.Values.Count); index++)
        {
            // Labels are trimmed and upper-cased. Only two-character results are kept as state
            // keys; longer names are ignored.
            var key = frame.Labels[index].Trim().ToUpperInvariant();
            // If the same code appears twice, the later value replaces the earlier one. Values are
            // stored as absolute amounts.
            if (key.Length == 2) byState[key] = Math.Abs(series.Values[index]);
        }

        if (byState.Count == 0)
        {
            // An empty grid would look like a finding, so it states what is missing instead.
            Note(dc, area, "No state on these records — break the data down by State to fill this in.");
            return;
        }

        // Cells are square, sized to whichever of width or height is tighter. Under 5 pixels,
        // nothing is drawn.
        var cell = Math.Min(area.Width / StateGrid.Columns, area.Height / StateGrid.Rows);
        if (cell < 5) return;

        // Centred in the tile.
        var left = area.X + (area.Width - cell * StateGrid.Columns) / 2;
        // The grid is centred both ways within the area.
        var top = area.Y + (area.Height - cell * StateGrid.Rows) / 2;

        var peak = byState.Count == 0 ? 0m : byState.Values.Max();
        var accent = Resource("AccentBrush", "#023D3E") as SolidColorBrush ?? Parse("#023D3E");
        var empty = Resource("FieldBorderBrush", "#DBD0B4");
        var onAccent = Resource("OnAccentBrush", "#F9F6ED");

        foreach (var (state, col, row) in StateGrid.Cells)
        {
            var box = new Rect(left + col * cell + 1, top + row * cell + 1,
                               Math.Max(1, cell - 2), Math.Max(1, cell - 2));

            bool reported;
            decimal value;
            // A state counts as reported only when it has a value and the peak is positive. This
            // keeps the division below safe.
            reported = byState.TryGetValue(state, out value) && peak > 0;

            // A floor brighter than the frame, so a small amount is still legible.
            var share = reported ? 0.22 + 0.78 * (double)(value / peak) : 0;
            // For example, a value a quarter of the peak shades at 0.22 plus 0.78 times 0.25,
            // which is about 0.42 of the accent colour.
            dc.DrawRoundedRectangle(reported ? Fade(accent, share) : Fade(empty, 0.35), null, box, 2, 2);

            // The abbreviation only where the tile is big enough to bear it.
            if (cell >= LabelBand)
            {
                // Light text is used only above a share of 0.55, which means about 42% of the peak
                // or more. Paler cells get the dim brush.
                var code = Text(state, cell * 0.36, reported && share > 0.55
                    ? onAccent : Resource("TextDimBrush", "#5E7A7B"), bold: false);
                dc.DrawText(code, new Point(box.X + (box.Width - code.Width) / 2,
                                            box.Y + (box.Height - code.Height) / 2));
            }
        }
    }

    // ------------------------------------------------------------------
    // Layout helpers
    // ------------------------------------------------------------------
    /// <summary>The drawing surface, with the band under it kept for the axis labels.</summary>
    private static Rect Plot(Rect area) =>
        new(area.X, area.Y, area.Width, Math.Max(4, area.Height - LabelBand));

    /// <summary>A little headroom above the tallest reading, so the column is not flush.</summary>
    private static double Scale(decimal peak) => (double)Math.Abs(peak) * 1.06;

    /// <summary>
    /// A one-pixel rule half a pixel below the plot, across its full width, so the line lands on
    /// whole pixels.
    /// </summary>
    private void Baseline(DrawingContext dc, Rect plot) =>
        dc.DrawLine(new Pen(Resource("FieldBorderBrush", "#DBD0B4"), 1),
                    new Point(plot.X, plot.Bottom + 0.5), new Point(plot.Right, plot.Bottom + 0.5));

    /// <summary>
    /// Puts each label under the centre of its slot.
    /// </summary>
    private void Ticks(DrawingContext dc, Rect plot, IReadOnlyList<string> labels, double slot)
        => Ticks(dc, plot, labels, slot, plot.X + slot / 2);

    /// <summary>
    /// Places labels under evenly spaced positions starting at firstX. When neighbours would crowd,
    /// it shows only every n-th label, cuts each one to fit its share of the width, and drops any
    /// that would still overlap.
    /// </summary>
    private void Ticks(DrawingContext dc, Rect plot, IReadOnlyList<string> labels, double step, double firstX)
    {
        // A zero or negative step would stop skip from ever reaching the 46-pixel spacing, so
        // nothing is drawn.
        if (labels.Count == 0 || step <= 0) return;

        var brush = Resource("TextDimBrush", "#5E7A7B");

        // Thin the labels out rather than let them run into each other.
        var skip = 1;
        while (skip < labels.Count && step * skip < 46) skip++;

        // For example, a step of 20 gives a skip of 3, so every third label is shown, each with 56
        // pixels of room.
        var room = step * skip - 4;
        var lastEnd = double.NegativeInfinity;

        for (var index = 0; index < labels.Count; index += skip)
        {
            var label = Fit(labels[index], room, brush);
            if (label == null) continue;

            // Keeps each label within the plot's width. A label clamped against an edge may move
            // toward its neighbour, which is why the collision test follows.
            var x = Math.Clamp(firstX + step * index - label.Width / 2, plot.X,
                               Math.Max(plot.X, plot.Right - label.Width));

            if (x < lastEnd + 4) continue;   // would still collide — leave the gap rather than overlap

            dc.DrawText(label, new Point(x, plot.Bottom + 3));
            lastEnd = x + label.Width;
        }
    }

    /// <summary>One label centred under a point — for the visuals with no axis to hang them on.</summary>
    private void Tick(DrawingContext dc, string label, double centreX, double baselineY, double labelWidth = 64)
    {
        // Defaults to 64 pixels of room. When even a three-letter cut does not fit, nothing is
        // drawn.
        var text = Fit(label, labelWidth, Resource("TextDimBrush", "#5E7A7B"));
        if (text != null)
            dc.DrawText(text, new Point(centreX - text.Width / 2, baselineY + 3));
    }

    /// <summary>The label cut down until it fits, or null when even three letters (or a shorter label whole) will not.</summary>
    private static FormattedText? Fit(string label, double room, Brush brush)
    {
        // Tries lengths from 14 characters down to 3, or from the label's own length when it is
        // shorter. An empty label never enters the loop and returns null.
        for (var max = Math.Min(label.Length, 14); max >= Math.Max(1, Math.Min(3, label.Length)); max--)
        {
            var fitted = Text(Shorten(label, max), 9.5, brush, bold: false);
            if (fitted.Width <= room) return fitted;
        }

        return null;
    }

    /// <summary>
    /// Writes one colour swatch and a name, cut to 8 characters, per row of 12 pixels. It stops
    /// when the next row would pass the area's bottom, even if entries remain.
    /// </summary>
    private void Legend(DrawingContext dc, Rect area, ChartFrame frame, int count)
    {
        var muted = Resource("TextDimBrush", "#5E7A7B");
        var y = area.Y + 2;

        for (var index = 0; index < count && y + 12 < area.Bottom; index++, y += 12)
        {
            var swatch = new Rect(area.X, y + 2, 7, 7);
            dc.DrawRoundedRectangle(Parse(ChartFrames.ColorFor(frame, 0, index, diverging: true)),
                                    null, swatch, 1.5, 1.5);

            var name = Text(Shorten(frame.Labels[index], 8), 9, muted, bold: false);
            dc.DrawText(name, new Point(area.X + 11, y));
        }
    }

    /// <summary>
    /// Writes a centred, wrapped message in the dim text brush. A blank message draws nothing.
    /// </summary>
    private void Note(DrawingContext dc, Rect area, string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;

        var line = Text(message, 10.5, Resource("TextDimBrush", "#5E7A7B"), bold: false);
        // Lets the text wrap within the area's width and be cut off at its height. Both limits
        // have floors, so a tiny area still gets some room.
        line.MaxTextWidth = Math.Max(20, area.Width);
        line.MaxTextHeight = Math.Max(12, area.Height);
        line.TextAlignment = TextAlignment.Center;

        dc.DrawText(line, new Point(area.X, area.Y + Math.Max(0, (area.Height - line.Height) / 2)));
    }

    /// <summary>
    /// Cuts to max minus one characters and adds an ellipsis, so the result has max characters. For
    /// example, "Quarterly" with a max of 5 becomes "Quar…".
    /// </summary>
    private static string Shorten(string value, int max) =>
        value.Length > max ? value[..Math.Max(1, max - 1)] + "…" : value;

    /// <summary>
    /// Trims the value and upper-cases its first count characters. A blank value gives "?".
    /// </summary>
    private static string Initials(string value, int count)
    {
        var trimmed = value.Trim();
        return trimmed.Length == 0 ? "?" : trimmed[..Math.Min(count, trimmed.Length)].ToUpperInvariant();
    }

    // ------------------------------------------------------------------
    // Geometry
    // ------------------------------------------------------------------
    private static SolidColorBrush Fade(Brush brush, double opacity)
    {
        // Copies the colour of a solid brush into a new brush with the given opacity. Any other
        // kind of brush comes back as gray.
        var solid = brush as SolidColorBrush;
        var faded = new SolidColorBrush(solid?.Color ?? Colors.Gray)
        {
            Opacity = Math.Clamp(opacity, 0, 1)
        };
        // Freezing makes the brush read-only, which lets WPF skip change tracking for it.
        faded.Freeze();
        return faded;
    }

    /// <summary>
    /// A closed, filled outline through the points in order. It needs at least one point.
    /// </summary>
    private static Geometry Polygon(params Point[] points)
    {
        var figure = new PathFigure { StartPoint = points[0], IsClosed = true, IsFilled = true };
        for (var index = 1; index < points.Length; index++)
            figure.Segments.Add(new LineSegment(points[index], true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        geometry.Freeze();
        return geometry;
    }

    private static Geometry Polyline(IReadOnlyList<Point> points)
    {
        // An open, unfilled path used for strokes only. It needs at least one point.
        var figure = new PathFigure { StartPoint = points[0], IsClosed = false, IsFilled = false };
        for (var index = 1; index < points.Count; index++)
            figure.Segments.Add(new LineSegment(points[index], true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// For each next point, goes across at the previous height and then up or down. This is the
    /// same shape Lines draws a segment at a time.
    /// </summary>
    private static Geometry Stepped(IReadOnlyList<Point> points)
    {
        var figure = new PathFigure { StartPoint = points[0], IsClosed = false, IsFilled = false };
        for (var index = 1; index < points.Count; index++)
        {
            figure.Segments.Add(new LineSegment(new Point(points[index].X, points[index - 1].Y), true));
            figure.Segments.Add(new LineSegment(points[index], true));
        }

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>Catmull-Rom through the points, as cubic Béziers, so the curve passes through each one.</summary>
    private static Geometry Curve(IReadOnlyList<Point> points)
    {
        // Two points leave no neighbours to shape a curve, so a straight line is drawn instead.
        if (points.Count < 3) return Polyline(points);

        var figure = new PathFigure { StartPoint = points[0], IsClosed = false, IsFilled = false };

        for (var index = 0; index < points.Count - 1; index++)
        {
            // At the ends, the missing neighbour is replaced by the end point itself, which gives
            // the first and last pieces a one-sided slope.
            var before = points[Math.Max(0, index - 1)];
            var current = points[index];
            var next = points[index + 1];
            var after = points[Math.Min(points.Count - 1, index + 2)];

            // Each control point sits one sixth of the way along the line between the neighbours
            // on either side, the Catmull-Rom tangent over three. For example, with points at x
            // values 0, 75 and 150, the first control point after 75 is at 100.
            var control1 = new Point(current.X + (next.X - before.X) / 6,
                                     current.Y + (next.Y - before.Y) / 6);
            var control2 = new Point(next.X - (after.X - current.X) / 6,
                                     next.Y - (after.Y - current.Y) / 6);

            figure.Segments.Add(new BezierSegment(control1, control2, next, true));
        }

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// A filled hump spanning the box. The two cubic curves meet at the top centre.
    /// </summary>
    private static Geometry Bell(Rect box)
    {
        var figure = new PathFigure
        {
            StartPoint = new Point(box.Left, box.Bottom),
            IsClosed = true,
            IsFilled = true
        };

        // Up, over and down — the curve passes through the apex, so the rim reads as a hump.
        figure.Segments.Add(new BezierSegment(
            new Point(box.Left + box.Width * 0.28, box.Bottom),
            new Point(box.Left + box.Width * 0.34, box.Top),
            new Point(box.Left + box.Width * 0.5, box.Top), true));
        // This mirrors the first curve. Both have their control points at the top, so the peak is
        // a smooth crest, and both have control points on the base, so the sides meet the base
        // flat.
        figure.Segments.Add(new BezierSegment(
            new Point(box.Left + box.Width * 0.66, box.Top),
            new Point(box.Left + box.Width * 0.72, box.Bottom),
            new Point(box.Right, box.Bottom), true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        geometry.Freeze();
        return geometry;
    }

    private static Geometry TopRounded(Rect box, double radius)
    {
        // The corner radius is limited to half the width and the full height, so the arcs never
        // cross over. A radius of zero gives a plain rectangle.
        radius = Math.Max(0, Math.Min(radius, Math.Min(box.Width / 2, box.Height)));

        var figure = new PathFigure { StartPoint = new Point(box.Left, box.Bottom), IsClosed = true, IsFilled = true };
        figure.Segments.Add(new LineSegment(new Point(box.Left, box.Top + radius), true));
        if (radius > 0) figure.Segments.Add(new ArcSegment(new Point(box.Left + radius, box.Top),
                                                           new Size(radius, radius), 0, false, SweepDirection.Clockwise, true));
        figure.Segments.Add(new LineSegment(new Point(box.Right - radius, box.Top), true));
        if (radius > 0) figure.Segments.Add(new ArcSegment(new Point(box.Right, box.Top + radius),
                                                           new Size(radius, radius), 0, false, SweepDirection.Clockwise, true));
        figure.Segments.Add(new LineSegment(new Point(box.Right, box.Bottom), true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>An open arc, stroked to draw a ring or a piece of one.</summary>
    private static Geometry Ring(Point centre, double radius, double start, double sweep)
    {
        // Keeps the sweep just inside one full turn. A full circle would end where it starts and
        // draw nothing, and zero would give no arc.
        sweep = Math.Clamp(sweep, 0.001, Math.PI * 2 - 0.001);
        var from = new Point(centre.X + radius * Math.Cos(start), centre.Y + radius * Math.Sin(start));
        var to = new Point(centre.X + radius * Math.Cos(start + sweep), centre.Y + radius * Math.Sin(start + sweep));

        var figure = new PathFigure { StartPoint = from, IsClosed = false, IsFilled = false };
        // Beyond half a turn the large-arc flag is set. With only the two end points and the
        // radius, WPF would otherwise take the shorter way round.
        figure.Segments.Add(new ArcSegment(to, new Size(radius, radius), 0,
                                           isLargeArc: sweep > Math.PI, sweepDirection: SweepDirection.Clockwise, isStroked: true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>A pie wedge, from the centre round through the given sweep.</summary>
    private static Geometry Wedge(Point centre, double radius, double start, double sweep)
    {
        // The sweep is clamped the same way as in Ring, so a single value filling the whole pie is
        // drawn just short of a full circle.
        sweep = Math.Clamp(sweep, 0.001, Math.PI * 2 - 0.001);
        var from = new Point(centre.X + radius * Math.Cos(start), centre.Y + radius * Math.Sin(start));
        var to = new Point(centre.X + radius * Math.Cos(start + sweep), centre.Y + radius * Math.Sin(start + sweep));

        // Starts at the centre, goes out to the rim, round the arc, and closes back to the centre.
        var figure = new PathFigure { StartPoint = centre, IsClosed = true, IsFilled = true };
        figure.Segments.Add(new LineSegment(from, true));
        figure.Segments.Add(new ArcSegment(to, new Size(radius, radius), 0,
                                           isLargeArc: sweep > Math.PI, sweepDirection: SweepDirection.Clockwise, isStroked: true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>Half a disc, opening up or down, for the circles that are split across their diameter.</summary>
    private static Geometry HalfDisc(Point centre, double radius, bool up)
    {
        // The radius is kept to at least half a pixel, so the arc never has a zero size.
        radius = Math.Max(0.5, radius);
        var left = new Point(centre.X - radius, centre.Y);
        var right = new Point(centre.X + radius, centre.Y);

        // Clockwise on screen, left to right passes over the top and right to left passes under
        // the bottom. The flag alone chooses the half, since both arcs are exactly half a turn.
        var figure = new PathFigure { StartPoint = up ? left : right, IsClosed = true, IsFilled = true };
        figure.Segments.Add(new ArcSegment(up ? right : left, new Size(radius, radius), 0, false,
                                           SweepDirection.Clockwise, true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        geometry.Freeze();
        return geometry;
    }
}
