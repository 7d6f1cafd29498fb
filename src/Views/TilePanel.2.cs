/*
 * Places child tiles left to right on a grid of equal-width columns and starts a new row when a
 * tile's column span no longer fits. MeasureOverride works out one rectangle per child, in child
 * order, and stores it in _slots. ArrangeOverride and IndexAt then read those stored rectangles by
 * index, so both depend on an earlier measure pass. The number of columns shrinks as the available
 * width gets smaller.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CynoVo.Views;

// Panel of tiles laid out in responsive columns. Each tile asks for a column/row
// span via attached properties; a span-2 tile takes exactly 2x the width (and 2x
// the height in row units). A tile with AutoHeight keeps its natural height.
public class TilePanel : Panel
{
    public static readonly DependencyProperty ColumnSpanProperty =
        DependencyProperty.RegisterAttached("ColumnSpan", typeof(int), typeof(TilePanel),
            new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static readonly DependencyProperty RowSpanProperty =
        DependencyProperty.RegisterAttached("RowSpan", typeof(int), typeof(TilePanel),
            new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static readonly DependencyProperty AutoHeightProperty =
        DependencyProperty.RegisterAttached("AutoHeight", typeof(bool), typeof(TilePanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static int GetColumnSpan(DependencyObject o) => (int)o.GetValue(ColumnSpanProperty);
    public static void SetColumnSpan(DependencyObject o, int value) => o.SetValue(ColumnSpanProperty, value);
    public static int GetRowSpan(DependencyObject o) => (int)o.GetValue(RowSpanProperty);
    public static void SetRowSpan(DependencyObject o, int value) => o.SetValue(RowSpanProperty, value);
    public static bool GetAutoHeight(DependencyObject o) => (bool)o.GetValue(AutoHeightProperty);
    public static void SetAutoHeight(DependencyObject o, bool value) => o.SetValue(AutoHeightProperty, value);

    public static readonly DependencyProperty ColumnsProperty =
        DependencyProperty.Register(nameof(Columns), typeof(int), typeof(TilePanel),
            new FrameworkPropertyMetadata(4, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty RowUnitProperty =
        DependencyProperty.Register(nameof(RowUnit), typeof(double), typeof(TilePanel),
            new FrameworkPropertyMetadata(158d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register(nameof(Gap), typeof(double), typeof(TilePanel),
            new FrameworkPropertyMetadata(14d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public int Columns { get => (int)GetValue(ColumnsProperty); set => SetValue(ColumnsProperty, value); }
    public double RowUnit { get => (double)GetValue(RowUnitProperty); set => SetValue(RowUnitProperty, value); }
    public double Gap { get => (double)GetValue(GapProperty); set => SetValue(GapProperty, value); }

    /// <summary>
    /// Below 520 wide the panel uses 1 column and below 820 it uses 2, whatever Columns is set to.
    /// Below 1120 it uses at most 3. For example, a width of 900 with Columns = 4 gives 3 columns.
    /// </summary>
    int EffectiveColumns(double width) =>
        width < 520 ? 1 : width < 820 ? 2 : width < 1120 ? Math.Min(3, Columns) : Columns;

    /// <summary>
    /// Holds one rectangle per child, at the same index as the child in InternalChildren.
    /// </summary>
    readonly List<Rect> _slots = new();

    protected override Size MeasureOverride(Size available)
    {
        _slots.Clear();
        // An unbounded width, such as inside a horizontally scrolling host, is treated as 1200.
        double width = double.IsInfinity(available.Width) ? 1200 : available.Width;
        // Makes sure there is at least one column, even when Columns is zero or negative.
        int cols = Math.Max(1, EffectiveColumns(width));
        // With width 1000, Gap 14 and 3 columns, each column is (1000 - 28) / 3 = 324.
        double colW = (width - Gap * (cols - 1)) / cols;
        if (colW <= 0) colW = 1;

        double x = 0, y = 0, rowBottom = 0;
        int col = 0;

        foreach (UIElement child in InternalChildren)
        {
            // A span wider than the grid is clamped so the tile fills one whole row.
            int span = Math.Clamp(GetColumnSpan(child), 1, cols);
            int rowSpan = Math.Max(1, GetRowSpan(child));
            bool autoHeight = GetAutoHeight(child);
            // The width includes the gaps the tile spans. A span of 2 gives 2 * 324 + 14 = 662.
            double w = span * colW + (span - 1) * Gap;
            double fixedH = rowSpan * RowUnit + (rowSpan - 1) * Gap;

            // Auto-height tiles get unlimited height, so DesiredSize reports their natural height.
            child.Measure(new Size(w, autoHeight ? double.PositiveInfinity : fixedH));
            // Skipped tiles still get an entry so the indices stay aligned. They do not use up a
            // column.
            if (child.DesiredSize.Height <= 0 || child.Visibility == Visibility.Collapsed)
            {
                _slots.Add(Rect.Empty);
                continue;
            }

            // The new row starts below the tallest tile of the current row plus one gap.
            if (col + span > cols)
            {
                y += rowBottom + Gap;
                col = 0;
                rowBottom = 0;
            }
            double h = autoHeight ? child.DesiredSize.Height : fixedH;
            _slots.Add(new Rect(col * (colW + Gap), y, w, h));
            rowBottom = Math.Max(rowBottom, h);
            col += span;
        }

        // The panel's height is the top of the last row plus that row's tallest tile.
        return new Size(width, InternalChildren.Count == 0 ? 0 : y + rowBottom);
    }

    protected override Size ArrangeOverride(Size final)
    {
        for (int i = 0; i < InternalChildren.Count && i < _slots.Count; i++)
            InternalChildren[i].Arrange(_slots[i].IsEmpty ? new Rect(0, 0, 0, 0) : _slots[i]);
        return final;
    }

    // Index of the tile to insert before, given a point.
    public int IndexAt(Point point)
    {
        // Slots from skipped tiles are Rect.Empty and pass neither test below.
        for (int i = 0; i < _slots.Count; i++)
        {
            Rect rect = _slots[i];
            // A point above a slot's bottom edge and left of its horizontal middle means "insert
            // before this tile".
            if (point.Y < rect.Bottom && point.X < rect.Left + rect.Width / 2) return i;
            if (rect.Contains(point)) return i + 1;
        }
        // A point past every slot means "append at the end".
        return _slots.Count;
    }
}
