using CynoVo.Services;
using System.Collections.Generic;
using System.Linq;

namespace CynoVo.Models;

public static class ChartFrames
{
    // ---- Building from runtime data ---------------------------------------

    /// <summary>A single-series frame from donut slices.</summary>
    public static ChartFrame FromSlices(IReadOnlyList<Slice> slices, string format = "C0")
    {
        if (slices.Count == 0)
        {
            return ChartFrame.Empty;
        }
        return new ChartFrame(
            slices.Select(s => s.Label).ToList(),
            new[] { new ChartSeries("", slices[0].ColorHex, slices.Select(s => s.Value).ToList()) },
            format);
    }

    public static ChartFrame FromTrend(IReadOnlyList<decimal> trend, string colorHex, string format = "C0")
    {
        if (trend.Count == 0)
        {
            return ChartFrame.Empty;
        }
        return new ChartFrame(
            Enumerable.Range(1, trend.Count).Select(i => i.ToString()).ToList(),
            new[] { new ChartSeries("", colorHex, trend) },
            format);
    }

    /// <summary>The frame a widget should chart: its own frame, else derived from slices or trend.</summary>
    public static ChartFrame Best(WidgetData data, string fallbackColor = "#023D3E")
    {
        if (data.Frame.HasSeries)
        {
            return data.Frame;
        }
        // Slices win over the trend when both are present; an empty trend yields ChartFrame.Empty.
        return data.Slices.Count > 0 ? FromSlices(data.Slices, "C0") : FromTrend(data.Trend, fallbackColor);
    }

    // ---- Colouring --------------------------------------------------------

    /// <summary>
    /// Colour of a point: rise/fall per step when the frame asks for direction,
    /// the series colour when there are several series, else a palette colour per point.
    /// </summary>
    public static string ColorFor(ChartFrame frame, int seriesIndex, int pointIndex, bool allowDirection = true)
    {
        var serie = frame.Series[seriesIndex];
        if (allowDirection && frame.Direction == ChartDirection.RiseAndFall)
        {
            return DirectionColor(serie, pointIndex);
        }
        // With one series every point gets its own palette colour by point index, so donut slices
        // differ.
        if (frame.Series.Count > 1)
        {
            return serie.ColorHex;
        }
        return WidgetCatalog.ColorAt(pointIndex);
    }

    public static string DirectionColor(ChartSeries series, int index)
    {
        // The first point has no predecessor to compare with, so it is always Neutral; a negative
        // index also lands here.
        if (index <= 0)
        {
            return Neutral;
        }
        decimal previous = series.At(index - 1);
        decimal current = series.At(index);
        if (current > previous)
        {
            return Rise;
        }
        // An equal step returns Neutral, so a flat run between two points shows grey rather than
        // inheriting the previous direction.
        return current < previous ? Fall : Neutral;
    }

    public const string Rise = "#1B8F4C";
    public const string Fall = "#C0392B";
    public const string Neutral = "#7FA9AA";
}
