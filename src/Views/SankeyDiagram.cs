/*
 * Draws a column-based flow diagram onto the Root canvas. It clears and rebuilds every shape
 * whenever Data is replaced or the control is resized. Nodes are grouped by Column, stacked
 * vertically and scaled so that column 0's total value fills the usable height; column 1's total
 * is used instead when column 0 sums to at most 1. Each link becomes a filled curved band from its
 * source node to its target node, and bands stack inside each node by running offsets. Node
 * rectangles and their value labels are added after the bands so they draw on top.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using CynoVo.Models;

namespace CynoVo.Views;

/// <summary>
/// Generic column Sankey: node columns connected by smooth S-shaped bands whose width is
/// proportional to flow value. Bound to <see cref="SankeyData"/>.
/// </summary>
public partial class SankeyDiagram : UserControl
{
    /// <summary>
    /// Any change to Data rebuilds the whole drawing through this property-changed callback.
    /// </summary>
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(SankeyData), typeof(SankeyDiagram),
            new PropertyMetadata(null, (d, _) => ((SankeyDiagram)d).Redraw()));

    public SankeyData? Data
    {
        get => (SankeyData?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public SankeyDiagram()
    {
        InitializeComponent();
        // The layout depends on ActualWidth and ActualHeight, so it must be rebuilt on every
        // resize; before the first layout pass both are zero and Redraw exits early.
        SizeChanged += (_, _) => Redraw();
    }

    private const double NodeWidth = 15, Gap = 10;

    private Brush TextBrush => FindBrush("TextBrush", Colors.White);
    private Brush DimBrush => FindBrush("TextDimBrush", Color.FromRgb(148, 163, 184));

    /// <summary>
    /// Looks up the resource key from this control first, then from application resources, and
    /// creates a solid brush of the fallback colour when neither gives a Brush.
    /// </summary>
    private Brush FindBrush(string key, Color fallback) =>
        TryFindResource(key) as Brush ?? Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);

    private void Redraw()
    {
        Root.Children.Clear();
        var data = Data;
        double w = ActualWidth, h = ActualHeight;
        // The canvas is always cleared first, so missing data or a size under 40 pixels in either
        // direction leaves it empty.
        if (data == null || !data.HasData || w < 40 || h < 40) return;

        var nodes = data.Nodes;
        int maxCol = nodes.Max(n => n.Column);
        // The clamp to at least 1 keeps the later division by columnTotal from dividing by zero.
        double columnTotal = System.Math.Max(1.0, (double)nodes.Where(n => n.Column == 0).Sum(n => n.Value));
        if (columnTotal <= 1 && nodes.Any(n => n.Column == 1))
            columnTotal = System.Math.Max(1.0, (double)nodes.Where(n => n.Column == 1).Sum(n => n.Value));

        // The most crowded column decides how many inter-node gaps are reserved out of the height.
        int tallest = Enumerable.Range(0, maxCol + 1).Select(c => nodes.Count(n => n.Column == c)).DefaultIfEmpty(1).Max();
        const double pad = 8; const double pad2 = 8;
        // Example: with h = 300 and tallest = 3, usable = 300 - 16 - 20 = 264; with columnTotal =
        // 1200, scale = 0.22 pixels per unit.
        double usable = System.Math.Max(20, h - pad - pad2 - (tallest - 1) * Gap);
        double scale = usable / columnTotal;
        // The last column's x is 6 + maxCol * colGap = w - NodeWidth - 6, so the columns span the
        // width with a 6-pixel margin on both sides.
        double colGap = maxCol > 0 ? (w - NodeWidth - 12) / maxCol : 0;

        // Keyed by node Id, so a node with a repeated Id overwrites the earlier entry's position.
        var pos = new Dictionary<string, (double x, double y, double height, SankeyNode node)>();
        for (int c = 0; c <= maxCol; c++)
        {
            var col = nodes.Where(n => n.Column == c).ToList();
            if (col.Count == 0) continue;
            double columnHeight = col.Sum(n => (double)n.Value) * scale + (col.Count - 1) * Gap;
            // Centres each column vertically; a column taller than the space starts at the top
            // padding instead.
            double y = pad + System.Math.Max(0, (h - pad - pad2 - columnHeight) / 2);
            double x = 6 + c * colGap;
            foreach (var n in col)
            {
                // The 2-pixel minimum keeps zero-value nodes visible, and the next node is placed
                // below this clamped height.
                double nodeHeight = System.Math.Max(2, (double)n.Value * scale);
                pos[n.Id] = (x, y, nodeHeight, n);
                y += nodeHeight + Gap;
            }
        }

        // Record how much of each node's outgoing (right) and incoming (left) edge bands already
        // occupy, so bands from the same node stack in Links order instead of overlapping.
        var outUsed = new Dictionary<string, double>();
        var inUsed = new Dictionary<string, double>();
        foreach (var link in data.Links)
        {
            // Links whose source or target node was not laid out are skipped.
            if (!pos.TryGetValue(link.FromId, out var src) || !pos.TryGetValue(link.ToId, out var dst)) continue;
            double bandH = System.Math.Max(1.5, (double)link.Value * scale);
            double sy = src.y + (outUsed.GetValueOrDefault(link.FromId)), ey = dst.y + (inUsed.GetValueOrDefault(link.ToId));
            double sx = src.x + NodeWidth, ex = dst.x;
            // Stores the previous offset plus this band's height; the 1.5-pixel minimum band can
            // push stacked bands past the node's bottom.
            outUsed[link.FromId] = sy - src.y + bandH;
            inUsed[link.ToId] = ey - dst.y + bandH;
            // Both Bezier control points share this midpoint x, giving horizontal tangents at each
            // end and the S shape.
            double mx = (sx + ex) / 2;

            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                // The outline runs along the top edge to the target, down the band's height, back
                // along the bottom edge, and closes at the start.
                ctx.BeginFigure(new Point(sx, sy), isFilled: true, isClosed: true);
                ctx.BezierTo(new Point(mx, sy), new Point(mx, ey), new Point(ex, ey), true, false);
                ctx.LineTo(new Point(ex, ey + bandH), true, false);
                ctx.BezierTo(new Point(mx, ey + bandH), new Point(mx, sy + bandH), new Point(sx, sy + bandH), true, false);
                ctx.LineTo(new Point(sx, sy), true, false);
            }
            // Freezing makes the geometry read-only.
            g.Freeze();
            // Alpha 102 makes bands translucent; they are added before the node rectangles so
            // those cover the band ends.
            Root.Children.Add(new Path { Data = g, Fill = new SolidColorBrush(ParseColor(link.Color, 102)) });
        }

        foreach (var (_, (x, y, height, n)) in pos)
        {
            Root.Children.Add(new Rectangle { Width = NodeWidth, Height = height, RadiusX = 3, RadiusY = 3,
                Fill = new SolidColorBrush(ParseColor(n.Color, 255)) });
            // ^1 is the rectangle just added.
            Canvas.SetLeft(Root.Children[^1], x); Canvas.SetTop(Root.Children[^1], y);

            // Labels sit right of first-column nodes and left of last-column nodes; other labels go above the node.
            bool toRight = n.Column == 0;
            bool onRight = n.Column == maxCol;
            // C0 formats the value as currency with no decimals in the current culture; long
            // labels are cut with an ellipsis at MaxWidth.
            var label = new TextBlock { Text = $"{n.Label}  {n.Value:C0}",
                Foreground = (n.Column == maxCol || n.Column == 0) ? TextBrush : TextBrush,
                FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                MaxWidth = System.Math.Max(60, colGap - NodeWidth - 12), TextTrimming = TextTrimming.CharacterEllipsis };
            // Measuring with unbounded size fills DesiredSize, which the vertical centring and the
            // left-side placement both need.
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double textY = y + height / 2 - label.DesiredSize.Height / 2;
            Root.Children.Add(label);
            // Last-column labels go left of the node. First-column labels go right of it when there is
            // more than one column. Otherwise the label goes above the node, 18 pixels up.
            if (onRight && !toRight) Canvas.SetLeft(label, x - 6 - label.DesiredSize.Width);
            else if (toRight && maxCol > 0) Canvas.SetLeft(label, x + NodeWidth + 6);
            else { Canvas.SetLeft(label, x - 4); textY = y - 18; }
            Canvas.SetTop(label, textY);
        }
    }

    /// <summary>
    /// Any parse exception yields a fixed fallback colour; the caller's alpha always replaces the
    /// parsed alpha.
    /// </summary>
    private static Color ParseColor(string hex, byte alpha)
    {
        try
        {
            var c = (Color)ColorConverter.ConvertFromString(hex);
            return Color.FromArgb(alpha, c.R, c.G, c.B);
        }
        catch { return Color.FromArgb(alpha, 124, 108, 255); }
    }
}
