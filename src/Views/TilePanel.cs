/*
 * Lays children out left to right in rows of equal-width columns, and the number of columns falls
 * as the available width shrinks. Each child's attached spans set the size of its slot.
 * MeasureOverride rebuilds the _slots list of rectangles, ArrangeOverride places children from it
 * by index, and IndexAt hit-tests against it. Arrange and hit-testing therefore reflect the most
 * recent measure pass. Skipped tiles still get an empty entry, which keeps every _slots index
 * matched to the same InternalChildren index.
 */
using System.Windows;
using System.Windows.Controls;

namespace CynoVo.Views
{
    /// <summary>
    /// 2D tile grid with attached ColumnSpan / RowSpan / AutoHeight.
    /// Columns shrink with available width, rows use a fixed unit (wide-short vs
    /// narrow-tall both fit), spans clamp instead of wrapping, and AutoHeight
    /// tiles grow with their content (text wrapping). Unmeasured or collapsed
    /// tiles are skipped entirely; IndexAt() drives drag-drop insertion points.
    /// </summary>
    public class TilePanel : Panel
    {
        /// <summary>
        /// The default span is 1. AffectsParentMeasure makes a change on any tile re-run this
        /// panel's measure pass, so the layout reflows.
        /// </summary>
        public static readonly System.Windows.DependencyProperty ColumnSpanProperty =
            System.Windows.DependencyProperty.RegisterAttached(
                "ColumnSpan", typeof(int), typeof(TilePanel),
                new System.Windows.FrameworkPropertyMetadata(
                    1, System.Windows.FrameworkPropertyMetadataOptions.AffectsParentMeasure));

        public static readonly System.Windows.DependencyProperty RowSpanProperty =
            System.Windows.DependencyProperty.RegisterAttached(
                "RowSpan", typeof(int), typeof(TilePanel),
                new System.Windows.FrameworkPropertyMetadata(
                    1, System.Windows.FrameworkPropertyMetadataOptions.AffectsParentMeasure));

        public static readonly System.Windows.DependencyProperty AutoHeightProperty =
            System.Windows.DependencyProperty.RegisterAttached(
                "AutoHeight", typeof(bool), typeof(TilePanel),
                new System.Windows.FrameworkPropertyMetadata(
                    false, System.Windows.FrameworkPropertyMetadataOptions.AffectsParentMeasure));

        public static int GetColumnSpan(System.Windows.DependencyObject o) => (int)o.GetValue(ColumnSpanProperty);

        public static void SetColumnSpan(System.Windows.DependencyObject o, int value) => o.SetValue(ColumnSpanProperty, value);

        public static int GetRowSpan(System.Windows.DependencyObject o) => (int)o.GetValue(RowSpanProperty);

        public static void SetRowSpan(System.Windows.DependencyObject o, int value) => o.SetValue(RowSpanProperty, value);

        public static bool GetAutoHeight(System.Windows.DependencyObject o) => (bool)o.GetValue(AutoHeightProperty);

        public static void SetAutoHeight(System.Windows.DependencyObject o, bool value) => o.SetValue(AutoHeightProperty, value);

        /// <summary>
        /// Columns is the upper limit on columns. EffectiveColumns lowers it at narrow widths.
        /// </summary>
        public static readonly System.Windows.DependencyProperty ColumnsProperty =
            System.Windows.DependencyProperty.Register(
                "Columns", typeof(int), typeof(TilePanel),
                new System.Windows.FrameworkPropertyMetadata(
                    4, System.Windows.FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly System.Windows.DependencyProperty RowUnitProperty =
            System.Windows.DependencyProperty.Register(
                "RowUnit", typeof(double), typeof(TilePanel),
                new System.Windows.FrameworkPropertyMetadata(
                    158d, System.Windows.FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly System.Windows.DependencyProperty GapProperty =
            System.Windows.DependencyProperty.Register(
                "Gap", typeof(double), typeof(TilePanel),
                new System.Windows.FrameworkPropertyMetadata(
                    14d, System.Windows.FrameworkPropertyMetadataOptions.AffectsMeasure));

        public int Columns { get => (int)GetValue(ColumnsProperty); set => SetValue(ColumnsProperty, value); }
        public double RowUnit { get => (double)GetValue(RowUnitProperty); set => SetValue(RowUnitProperty, value); }
        public double Gap { get => (double)GetValue(GapProperty); set => SetValue(GapProperty, value); }

        /// <summary>
        /// Holds one rectangle per child, in child order, written by MeasureOverride and read by
        /// ArrangeOverride and IndexAt.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Windows.Rect> _slots = new System.Collections.Generic.List<System.Windows.Rect>();

        /// <summary>
        /// With Columns = 4, a width of 700 gives min(2, 4) = 2 and a width of 1000 gives 3. Below
        /// 520 there is always one column, however large Columns is.
        /// </summary>
        private int EffectiveColumns(double width)
        {
            if (width < 520) return 1;
            if (width < 820) return System.Math.Min(2, Columns);
            if (width < 1120) return System.Math.Min(3, Columns);
            return Columns;
        }

        protected override System.Windows.Size MeasureOverride(System.Windows.Size available)
        {
            _slots.Clear();
            // An infinite width, such as inside a horizontal scroller, is treated as 1200, which
            // falls through to the full Columns count.
            double width = double.IsInfinity(available.Width) ? 1200 : available.Width;
            int columns = System.Math.Max(1, EffectiveColumns(width));
            // For example, a width of 1200 with 4 columns and Gap 14 gives (1200 - 42) / 4 =
            // 289.5.
            double cellWidth = (width - (Gap * (columns - 1))) / columns;
            if (cellWidth <= 0) cellWidth = 1;

            // cursor is the next free column in the current row, y is that row's top edge, and
            // rowHeight is the tallest tile placed in it so far.
            int cursor = 0; var y = 0d; var rowHeight = 0d;
            foreach (System.Windows.UIElement child in InternalChildren)
            {
                // A span wider than the grid is clamped, so the tile fills one whole row instead
                // of overflowing.
                int columnSpan = System.Math.Clamp(GetColumnSpan(child), 1, columns);
                int rowSpan = System.Math.Max(1, GetRowSpan(child));
                bool autoHeight = GetAutoHeight(child);

                // A span of 2 at 289.5 gives 579 + 14 = 593, because the gap between the two cells
                // belongs to the tile.
                double slotWidth = (columnSpan * cellWidth) + ((columnSpan - 1) * Gap);
                // A row span of 2 with RowUnit 158 and Gap 14 gives 330.
                double slotHeight = (rowSpan * RowUnit) + ((rowSpan - 1) * Gap);

                // An infinite height lets an AutoHeight tile report its full content height in
                // DesiredSize.
                child.Measure(new System.Windows.Size(
                    slotWidth, autoHeight ? System.Double.PositiveInfinity : slotHeight));

                if (child.DesiredSize.Height <= 0 || child.Visibility == System.Windows.Visibility.Collapsed)
                {
                    _slots.Add(System.Windows.Rect.Empty);
                    continue;
                }

                // A tile that does not fit in the remaining columns starts a new row. The cells it
                // leaves behind stay empty, because later tiles never backfill them.
                if (cursor + columnSpan > columns)
                {
                    y += rowHeight + Gap;
                    cursor = 0;
                    rowHeight = 0;
                }

                // A fixed tile gets the full slot height even when its content is shorter.
                double height = autoHeight ? child.DesiredSize.Height : slotHeight;
                _slots.Add(new System.Windows.Rect(cursor * (cellWidth + Gap), y, slotWidth, height));
                // The next row starts below the tallest tile in this one.
                rowHeight = System.Math.Max(rowHeight, height);
                cursor += columnSpan;
            }

            // The returned width is always the full width, not just the width the tiles use.
            return new System.Windows.Size(width, InternalChildren.Count == 0 ? 0 : y + rowHeight);
        }

        protected override System.Windows.Size ArrangeOverride(System.Windows.Size final)
        {
            // The loop stops at the shorter of the two collections, so a child with no recorded
            // slot is not arranged.
            for (int i = 0; i < InternalChildren.Count && i < _slots.Count; i++)
                InternalChildren[i].Arrange(_slots[i].IsEmpty ? new System.Windows.Rect(0, 0, 0, 0) : _slots[i]);
            return final;
        }

        /// <summary>
        /// Insert-position index for dropping at <paramref name="point"/> in panel
        /// coordinates: the first slot that the point lies above or in the left
        /// half of, the slot after one whose right half contains the point, and
        /// otherwise one past the end.
        /// </summary>
        public int IndexAt(System.Windows.Point point)
        {
            for (int i = 0; i < _slots.Count; i++)
            {
                var slot = _slots[i];
                // Slots are checked in layout order, so the first slot the point is above or left
                // of the middle of wins. Empty slots match neither test.
                if (point.Y < slot.Bottom && point.X < slot.Left + (slot.Width / 2)) return i;
                // A point in a slot's right half inserts after that slot.
                if (slot.Contains(point)) return i + 1;
            }

            return _slots.Count;
        }
    }
}
