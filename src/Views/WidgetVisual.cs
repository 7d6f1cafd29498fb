/*
 * Draws small dashboard charts from a `WidgetData` value straight into a `DrawingContext`, with no
 * child controls. The abstract base holds the `Data` dependency property and shared helpers for
 * brushes, colours and text. Each sealed subclass passes its own size and `Data` from `OnRender`
 * to a static `Draw`, which can also be called with any rectangle. Every `Draw` reads only the
 * rectangle's width and height and draws from the context's origin. Each returns without drawing
 * when `data` is null, when the data it needs is empty, or when the area is too small.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace CynoVo.Views
{
    /// <summary>
    /// Common ground for the widgets the design calls "editorial" - drawn rather
    /// than card-shaped. Each subclass is a small Drawing-returning renderer so
    /// the dashboard's <c>ItemsControl</c> stays untouched.
    /// </summary>
    public abstract class WidgetVisual : FrameworkElement
    {
        /// <summary>
        /// Registered with `AffectsRender`, so assigning a different value to `Data` invalidates
        /// the element and `OnRender` runs again with the new value.
        /// </summary>
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register(
                nameof(Data), typeof(Models.WidgetData), typeof(WidgetVisual),
                new FrameworkPropertyMetadata(
                    null, FrameworkPropertyMetadataOptions.AffectsRender));

        public Models.WidgetData? Data
        {
            get => (Models.WidgetData?)GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

        /// <summary>
        /// Looks the key up through the application's resources. If there is no running
        /// application, the key is missing, or the resource is not a `Brush`, the fallback hex is
        /// parsed instead.
        /// </summary>
        protected static Brush Resource(string key, string fallback)
        {
            return Application.Current?.TryFindResource(key) as Brush ?? Parse(fallback);
        }

        /// <summary>
        /// Any colour string `ColorConverter` cannot read, including null or a malformed hex,
        /// yields a gray brush rather than an exception, so one bad slice colour never stops a
        /// render. A new brush is built on every call.
        /// </summary>
        protected static SolidColorBrush Parse(string hex)
        {
            try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
            catch { return new SolidColorBrush(Colors.Gray); }
        }

        /// <summary>
        /// Text is set in Segoe UI, left to right, in the current culture, with one pixel per
        /// device-independent unit.
        /// </summary>
        protected static FormattedText Text(string value, double size, Brush brush,
                                            bool bold = false)
        {
            return new FormattedText(
                value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                             bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                size, brush, 1.0);
        }
    }

    /// <summary>A ring, the headline figure in its middle, the slices as arcs.</summary>
    public sealed class DonutVisual : WidgetVisual
    {
        protected override void OnRender(DrawingContext dc)
            => Draw(dc, new Rect(0, 0, ActualWidth, ActualHeight), Data);

        public static void Draw(DrawingContext dc, Rect area, Models.WidgetData? data)
        {
            // A donut with no slices draws nothing at all, not even its headline.
            if (data == null || data.Slices.Count == 0) return;

            var dimension = Math.Min(area.Width, area.Height);
            if (dimension <= 8) return;

            var centre = new Point(area.Width / 2, area.Height / 2);
            // The ring stays 2px inside the smaller side of the area. For example, a 100×80 area
            // gives dimension 80 and outer 38.
            var outer = dimension / 2 - 2;

            // Thick rather than a hairline ring - the design's ring reads as a
            // band, and a thin one is lost at the size these tiles are drawn.
            var thickness = Math.Max(8.0, outer * 0.34);
            // The pen straddles its path, so the arc runs along the middle of the band. For outer
            // 38, thickness is max(8, 12.92) = 12.92 and radius is 31.54, so the band spans 25.08
            // to 38.
            var radius = outer - thickness / 2;

            // Angles are in radians, and in screen coordinates y grows downward, so -π/2 is the
            // top of the ring.
            var start = -Math.PI / 2;          // 12 o'clock

            foreach (var slice in data.Slices)
            {
                // Fractions are used as given and are not normalised. A fraction of 0.25 sweeps
                // π/2, a quarter of the ring. A zero or negative fraction is skipped.
                var sweep = slice.Fraction * Math.PI * 2;
                if (sweep <= 0) continue;
                // A full arc is a whole ring, which an arc segment cannot draw -
                // hold it just short, which is imperceptible.
                if (sweep >= Math.PI * 2) sweep = Math.PI * 2 - 0.001;

                var begin = new Point(centre.X + radius * Math.Cos(start),
                                      centre.Y + radius * Math.Sin(start));
                var finish = new Point(centre.X + radius * Math.Cos(start + sweep),
                                       centre.Y + radius * Math.Sin(start + sweep));

                var figure = new PathFigure { StartPoint = begin, IsClosed = false, IsFilled = false };
                // The large-arc flag is needed once a sweep passes π, because two endpoints alone
                // fit both the short and the long arc. Clockwise on screen carries the ring round
                // from 12 o'clock toward 3.
                figure.Segments.Add(new ArcSegment(
                    finish, new Size(radius, radius), 0,
                    sweep > Math.PI, SweepDirection.Clockwise, true));

                var geometry = new PathGeometry();
                geometry.Figures.Add(figure);
                geometry.Freeze();

                dc.DrawGeometry(null,
                    new Pen(Parse(slice.ColorHex), thickness),
                    geometry);

                // Each slice begins where the previous one ended, so the slices follow each other
                // in list order.
                start += sweep;
            }

            // The headline is drawn last, so it sits above the whole ring.
            var headline = Text(data.Headline, Math.Max(12, dimension * 0.14),
                                Resource("TextBrush", "#023D3E"), bold: true);
            dc.DrawText(headline, new Point(
                centre.X - headline.Width / 2,
                centre.Y - headline.Height / 2));
        }
    }

    /// <summary>A thick arc gauge, full track behind it, the figure above.</summary>
    public sealed class GaugeVisual : WidgetVisual
    {
        protected override void OnRender(DrawingContext dc)
            => Draw(dc, new Rect(0, 0, ActualWidth, ActualHeight), Data);

        public static void Draw(DrawingContext dc, Rect area, Models.WidgetData? data)
        {
            if (data == null) return;

            var width = area.Width;
            var height = area.Height;
            if (width <= 8 || height <= 8) return;

            // A half-circle arc: flat baseline, curve above.
            var outer = Math.Min(width / 2 - 4, height - 10);
            if (outer <= 4) return;

            var centre = new Point(width / 2, height / 2 + outer / 2);
            var thickness = Math.Max(8.0, outer * 0.26);
            var track = outer - thickness / 2;

            void Arc(double fraction, Brush brush)
            {
                // A fraction of zero or less draws no arc. Anything above 1 is clamped to a full
                // half circle.
                if (fraction <= 0) return;

                var sweep = Math.Clamp(fraction, 0, 1) * Math.PI;
                var begin = new Point(centre.X - track, centre.Y);
                // The arc starts at the left end of the baseline. A fraction of 0.5 gives sweep
                // π/2, which ends straight above the centre. A fraction of 1 ends at the right
                // end.
                var finish = new Point(centre.X - track * Math.Cos(sweep),
                                       centre.Y - track * Math.Sin(sweep));

                var figure = new PathFigure { StartPoint = begin, IsClosed = false, IsFilled = false };
                // Because the sweep is clamped to at most π, the large-arc flag here is false.
                figure.Segments.Add(new ArcSegment(
                    finish, new Size(track, track), 0,
                    sweep > Math.PI, SweepDirection.Clockwise, true));

                var geometry = new PathGeometry();
                geometry.Figures.Add(figure);
                geometry.Freeze();

                dc.DrawGeometry(null,
                    new Pen(brush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
                    geometry);
            }

            // The full track is drawn first and the value arc on top of it, in the lime colour
            // when `DeltaIsGood` and the dark teal otherwise.
            Arc(1.0, Resource("FieldBorderBrush", "#DBD0B4"));
            Arc(data.Fraction, Parse(data.DeltaIsGood ? "#D2D758" : "#023D3E"));

            var headline = Text(data.Headline, Math.Max(13, outer * 0.34),
                                Resource("TextBrush", "#023D3E"), bold: true);
            // The headline is centred horizontally, with its bottom 2px above the baseline, inside
            // the arch.
            dc.DrawText(headline, new Point(
                centre.X - headline.Width / 2,
                centre.Y - headline.Height - 2));
        }
    }

    /// <summary>Ranked horizontal bars with their value at the right.</summary>
    public sealed class BarsVisual : WidgetVisual
    {
        protected override void OnRender(DrawingContext dc)
            => Draw(dc, new Rect(0, 0, ActualWidth, ActualHeight), Data);

        public static void Draw(DrawingContext dc, Rect area, Models.WidgetData? data)
        {
            if (data == null || data.Slices.Count == 0) return;

            // Only as many rows as will read - seven, then it is a different widget.
            var rows = data.Slices.Take(7).ToList();
            var rowHeight = area.Height / rows.Count;
            // When rows would be under 12px, only as many as fit at 14px are kept. For example, a
            // height of 70 with seven rows gives 10px rows, so max(1, 5) = 5 rows are kept at 14px
            // each.
            if (rowHeight < 12)
            {
                rows = rows.Take(Math.Max(1, (int)(area.Height / 14))).ToList();
                rowHeight = area.Height / rows.Count;
            }

            // The largest value is at least 1, so the division below never divides by zero. Values
            // are decimals and are widened to double here.
            var largest = (double)Math.Max(1m, rows.Max(s => s.Value));
            // The label column takes 42% of the width, capped at 130px, and every bar starts at
            // its right edge.
            var labelWidth = Math.Min(area.Width * 0.42, 130);
            var track = Resource("TextDimBrush", "#5E7A7B");

            for (var i = 0; i < rows.Count; i++)
            {
                var slice = rows[i];
                var top = i * rowHeight;
                var bar = Math.Max(0, Math.Min(14.0, rowHeight - 6));

                var label = Text(Truncate(slice.Label, 20), 11, track);
                dc.DrawText(label, new Point(0, top + (rowHeight - label.Height) / 2));

                // For a width of 300, labelWidth is 126 and 170px are left, so a value half the
                // largest gives an 85px bar. The bar is never drawn narrower than 2px, even for
                // zero or negative values.
                var length = Math.Max(0, area.Width - labelWidth - 4) * ((double)slice.Value / largest);
                dc.DrawRoundedRectangle(
                    Parse(slice.ColorHex), null,
                    new Rect(labelWidth, top + (rowHeight - bar) / 2, Math.Max(2, length), bar),
                    3, 3);
            }
        }

        /// <summary>
        /// Only strings longer than `max` are cut, to `max - 1` characters plus an ellipsis. With
        /// 20, a 25-character label becomes 19 characters plus "…", and a 20-character label is
        /// kept whole.
        /// </summary>
        private static string Truncate(string value, int max)
            => value.Length > max ? value[..(max - 1)] + "…" : value;
    }

    /// <summary>An area line of the value over time.</summary>
    public sealed class TrendVisual : WidgetVisual
    {
        protected override void OnRender(DrawingContext dc)
            => Draw(dc, new Rect(0, 0, ActualWidth, ActualHeight), Data);

        public static void Draw(DrawingContext dc, Rect area, Models.WidgetData? data)
        {
            // At least two points are needed, because the step divides by `Count - 1`.
            if (data == null || data.Trend.Count < 2) return;

            const double pad = 4;
            var bottom = area.Height - pad;
            var height = bottom - pad;
            if (height <= 0) return;

            // Values are scaled against the peak, which is at least 1. A value equal to the peak
            // reaches y = pad, and zero sits on the baseline.
            var peak = (double)Math.Max(1m, data.Trend.Max());
            // For a width of 200 and five points, step is 50, so the points sit at x = 0, 50, 100,
            // 150 and 200, spanning the full width.
            var step = area.Width / (data.Trend.Count - 1);

            var points = data.Trend
                .Select((value, i) => new Point(i * step, bottom - height * ((double)value / peak)))
                .ToList();

            var line = new PathFigure { StartPoint = points[0], IsClosed = false, IsFilled = false };
            for (var i = 1; i < points.Count; i++)
                line.Segments.Add(new LineSegment(points[i], true));

            // The same line, closed down to the baseline and filled - the area
            // under it, carrying the accent at low opacity.
            var area2 = new PathFigure
            {
                StartPoint = new Point(0, bottom), IsClosed = true, IsFilled = true
            };
            // These segments are not stroked, so the closed shape from the bottom-left, through
            // every point, to the bottom-right shows only as fill.
            foreach (var p in points) area2.Segments.Add(new LineSegment(p, false));
            area2.Segments.Add(new LineSegment(new Point(area.Width, bottom), false));

            // The cast requires the `AccentBrush` resource to be a `SolidColorBrush`. The hex
            // fallback always is one.
            var accent = (SolidColorBrush)Resource("AccentBrush", "#023D3E");

            var fill = new PathGeometry();
            fill.Figures.Add(area2);
            fill.Freeze();
            // A fresh brush is built from the accent colour, so the 0.16 opacity applies only to
            // this fill and not to the shared resource brush.
            dc.DrawGeometry(new SolidColorBrush(accent.Color) { Opacity = 0.16 }, null, fill);

            var stroke = new PathGeometry();
            stroke.Figures.Add(line);
            stroke.Freeze();
            // The line is drawn after the fill so that it sits above the shaded area.
            dc.DrawGeometry(null, new Pen(accent, 2) { LineJoin = PenLineJoin.Round }, stroke);
        }
    }

    /// <summary>Pictographs - one circle per tenth, coloured up to the value.</summary>
    public sealed class PictographVisual : WidgetVisual
    {
        protected override void OnRender(DrawingContext dc)
            => Draw(dc, new Rect(0, 0, ActualWidth, ActualHeight), Data);

        public static void Draw(DrawingContext dc, Rect area, Models.WidgetData? data)
        {
            if (data == null) return;

            // `Math.Round` rounds halves to even. So 0.47 fills 5 circles, 0.25 gives 2.5 and
            // fills 2, and 0.35 gives 3.5 and fills 4.
            var filled = (int)Math.Round(Math.Clamp(data.Fraction, 0, 1) * 10);

            // Ten across, which is what reads as "ten" - the value is the count
            // of filled circles, not their size.
            const double gap = 5;
            // The diameter fits ten circles and nine 5px gaps across the width, and is no taller
            // than the area. A 200×30 area gives (200 - 45) / 10 = 15.5.
            var diameter = Math.Min((area.Width - gap * 9) / 10, area.Height);
            if (diameter <= 2) return;
            // The circles are centred vertically in the area.
            var top = (area.Height - diameter) / 2;

            var accent = Resource("AccentBrush", "#023D3E");
            var field = Resource("FieldBorderBrush", "#DBD0B4");

            for (var i = 0; i < 10; i++)
            {
                var x = i * (diameter + gap);
                dc.DrawEllipse(i < filled ? accent : field, null,
                               new Point(x + diameter / 2, top + diameter / 2),
                               diameter / 2, diameter / 2);
            }
        }
    }

    /// <summary>One bar, its length in proportion - the two sides side by side.</summary>
    public sealed class SplitVisual : WidgetVisual
    {
        protected override void OnRender(DrawingContext dc)
            => Draw(dc, new Rect(0, 0, ActualWidth, ActualHeight), Data);

        public static void Draw(DrawingContext dc, Rect area, Models.WidgetData? data)
        {
            if (data == null || data.Slices.Count == 0) return;

            var barHeight = Math.Min(26.0, area.Height * 0.45);
            var left = 0.0;
            var track = Resource("TextDimBrush", "#5E7A7B");

            foreach (var slice in data.Slices)
            {
                // Each slice's share of the width is its fraction, laid end to end from the left.
                // A slice with zero width is skipped and leaves no label.
                var width = area.Width * slice.Fraction;
                if (width <= 0) continue;

                dc.DrawRectangle(Parse(slice.ColorHex), null, new Rect(left, 0, width, barHeight));

                // P0 shows the fraction as a whole percentage in the current culture, so 0.35
                // shows as 35 percent.
                var label = Text($"{slice.Label}  {slice.Fraction:P0}", 11, track);
                // A label is drawn below its segment only while it overhangs that segment by less
                // than 24px, so narrow slices go unlabelled.
                if (label.Width < width + 24)
                    dc.DrawText(label, new Point(left, barHeight + 6));

                left += width;
            }
        }
    }

    /// <summary>Ranked rows, each with its value at the right.</summary>
    public sealed class RankingVisual : WidgetVisual
    {
        protected override void OnRender(DrawingContext dc)
            => Draw(dc, new Rect(0, 0, ActualWidth, ActualHeight), Data);

        public static void Draw(DrawingContext dc, Rect area, Models.WidgetData? data)
        {
            if (data == null || data.Slices.Count == 0) return;

            // One row per ~26px - past that the rows shrink until they collide.
            var rows = Math.Max(1, (int)(area.Height / 26));
            var shown = data.Slices.Take(rows).ToList();
            var rowHeight = area.Height / shown.Count;

            // The largest of the rows shown, but at least 1, sets the full-width bar, which keeps
            // the division defined.
            var largest = (double)Math.Max(1m, shown.Max(s => s.Value));

            var text = Resource("TextBrush", "#023D3E");
            var dim = Resource("TextDimBrush", "#5E7A7B");

            for (var i = 0; i < shown.Count; i++)
            {
                var slice = shown[i];
                var top = i * rowHeight;
                var bar = Math.Max(0, Math.Min(20.0, rowHeight - 4));

                // A faint bar behind the row, in proportion to its value.
                var color = Parse(slice.ColorHex);
                // The faint bar uses a fresh brush at 0.22 opacity, so the parsed colour brush
                // itself stays opaque.
                dc.DrawRoundedRectangle(
                    new SolidColorBrush(color.Color) { Opacity = 0.22 }, null,
                    new Rect(0, top + (rowHeight - bar) / 2, Math.Max(0, area.Width * ((double)slice.Value / largest)), bar),
                    4, 4);

                var label = Text(slice.Label, 11.5, text);
                // C0 formats the value as currency in the current culture, with no decimal places.
                var amount = Text(slice.Value.ToString("C0"), 11.5, dim, true);

                dc.DrawText(label, new Point(8, top + (rowHeight - label.Height) / 2));
                // The amount is right-aligned 6px from the edge, but never starts left of 8px. In
                // a narrow area it may overlap the label.
                dc.DrawText(amount, new Point(
                    Math.Max(8, area.Width - amount.Width - 6),
                    top + (rowHeight - amount.Height) / 2));
            }
        }
    }
}
