namespace CynoVo.Models;

/// <summary>
/// What a tile's hero needs to show itself.
///
/// Two shapes, deliberately one record:
///
///  - a <b>series</b> of slices, each a labelled share of the whole (<see cref="Fraction"/>).
///  - a number compared with an earlier one — the headline, the direction it moved, and a line
///    of the same kind over time (<see cref="Trend"/>), shown as a sparkline.
///
/// Every number is decimal here, since at money scale a double is not safe.
///
/// <see cref="Frame"/> is the same data drawn directly rather than reduced to those two shapes;
/// <see cref="ChartFrames.Best"/> prefers it whenever it has a series.
/// </summary>
public sealed record WidgetData(
    string Headline,
    string Caption,
    string Delta,
    bool DeltaIsGood,
    bool HasDelta,
    IReadOnlyList<Slice> Slices,
    double Fraction,
    IReadOnlyList<decimal> Trend,
    bool HasData,
    string EmptyMessage)
{
    /// <summary>The full chart, empty unless one is set.</summary>
    private readonly ChartFrame _frame = ChartFrame.Empty;
    /// <summary>
    /// Kept out of the positional list, so a tile built without a frame carries ChartFrame.Empty
    /// and Best falls back to slices or trend. Set it with an object initializer or a
    /// with-expression.
    /// </summary>
    public ChartFrame Frame { get => _frame; init => _frame = value; }

    /// <summary>State with nothing in it — the reason stands in for the value on a tile that could not say.</summary>
    public static WidgetData Empty(string why) =>
        new WidgetData("—", "", "", false, false, Array.Empty<Slice>(), 0, Array.Empty<decimal>(), false, why);
}
