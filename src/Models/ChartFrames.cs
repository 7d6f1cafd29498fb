using CynoVo.Services;

namespace CynoVo.Models;

/// <summary>
/// Turns <see cref="WidgetData"/>s into <see cref="ChartFrame"/>s, and holds the colours those
/// frames are drawn in.
/// </summary>
public static class ChartFrames
{
    public const string Rise = "#1B8F4C";
    public const string Fall = "#C0392B";
    public const string Neutral = "#7FA9AA";

    /// <summary>
    /// Listed slices as data: one series of the slices' values, labelled by each slice and
    /// coloured by the first one.
    /// </summary>
    public static ChartFrame FromSlices(IReadOnlyList<Slice> slices, string format = "C0") => slices.Count == 0
        ? ChartFrame.Empty
        : new ChartFrame(
            Labels: slices.Select(s => s.Label).ToList(),
            Series: new[] { new ChartSeries("", slices[0].ColorHex, slices.Select(s => s.Value).ToList()) },
            ValueFormat: format);

    /// <summary>
    /// One coloured line over the points themselves, in order, labelled 1 to n.
    /// </summary>
    public static ChartFrame FromTrend(IReadOnlyList<decimal> trend, string colorHex, string format = "C0") => trend.Count == 0
        ? ChartFrame.Empty
        : new ChartFrame(
            Labels: Enumerable.Range(1, trend.Count).Select(i => i.ToString()).ToList(),
            Series: new[] { new ChartSeries("", colorHex, trend) },
            ValueFormat: format);

    /// <summary>
    /// The richest chart the data has: its own frame when that has a series, otherwise its
    /// slices, otherwise its trend drawn in <paramref name="fallbackColor"/>.
    /// </summary>
    public static ChartFrame Best(WidgetData data, string fallbackColor = "#023D3E")
    {
        // A frame with no series falls through rather than drawing an empty chart.
        if (data.Frame.HasSeries)
            return data.Frame;
        // Slices win over the trend. When both are empty, FromTrend returns ChartFrame.Empty.
        return data.Slices.Count > 0 ? FromSlices(data.Slices) : FromTrend(data.Trend, fallbackColor);
    }

    /// <summary>
    /// The colour a point is drawn in: by direction when the frame asks for it and
    /// <paramref name="diverging"/> permits, the series' own colour where there are several
    /// series, otherwise the catalogue's colour for the point.
    /// </summary>
    public static string ColorFor(ChartFrame frame, int seriesIndex, int pointIndex, bool diverging = true)
    {
        // seriesIndex must index frame.Series, and nothing here clamps it.
        ChartSeries series = frame.Series[seriesIndex];
        if (diverging && frame.Direction == ChartDirection.RiseAndFall)
            return DirectionColor(series, pointIndex);
        // With one series, each point takes the catalogue colour for its position, so the bars
        // differ. With several, each series keeps its own colour so the series stay apart.
        return frame.Series.Count > 1
            ? series.ColorHex!
            : WidgetCatalog.ColorAt(pointIndex);
    }

    /// <summary>
    /// Green as the series moves up, red as it moves down — neutral where there is no previous
    /// point to compare with, or no change.
    /// </summary>
    public static string DirectionColor(ChartSeries series, int index)
    {
        // Index 0 has no previous point, and negative indexes land here too rather than reading
        // before the start.
        if (index <= 0)
            return Neutral;

        decimal previous = series.At(index - 1);
        decimal current = series.At(index);
        if (current > previous)
            return Rise;
        // Equal neighbours stay neutral: 100 then 120 is Rise, 120 then 90 is Fall, and 90 then 90
        // is Neutral.
        return current < previous ? Fall : Neutral;
    }
}
