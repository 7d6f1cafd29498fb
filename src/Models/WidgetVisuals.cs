using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoVo.Models;

/// <summary>One wedge of a breakdown.</summary>
public sealed record Slice(string Label, decimal Value, string ColorHex)
{
    /// <summary>The wedge as a fraction of the whole.</summary>
    public double Fraction { get; init; }
}

/// <summary>
/// One coloured line, bar series or stack of a chart, held to the labels of its frame.
/// A series that does not reach a label reaches zero.
/// </summary>
public sealed record ChartSeries(string Name, string ColorHex, IReadOnlyList<decimal> Values)
{
    /// <summary>
    /// Any index outside the list, including a negative one, reads as zero. This lets a series
    /// shorter than the labels still be stacked column by column.
    /// </summary>
    public decimal At(int index) => index < 0 || index >= Values.Count ? 0m : Values[index];

    /// <summary>
    /// An empty series gives 0 for both, where Max and Min on an empty sequence would throw.
    /// </summary>
    public decimal Max => Values.Count > 0 ? Values.Max() : 0m;
    public decimal Min => Values.Count > 0 ? Values.Min() : 0m;
    public decimal Sum => Values.Sum();
}

/// <summary>
/// A chart: labels across, series to draw.
/// </summary>
public sealed record ChartFrame(
    IReadOnlyList<string> Labels,
    IReadOnlyList<ChartSeries> Series,
    string ValueFormat = "C0")
{
    /// <summary>Nothing to show.</summary>
    public static readonly ChartFrame Empty = new(Array.Empty<string>(), Array.Empty<ChartSeries>());

    public ChartDirection Direction { get; init; }

    /// <summary>From this index onwards the data is a forecast rather than history.</summary>
    public int ForecastFromIndex { get; init; } = int.MaxValue;

    /// <summary>
    /// At the default of int.MaxValue this is false. For example, 9 with 12 labels marks the last
    /// three as forecast.
    /// </summary>
    public bool HasForecast => ForecastFromIndex < Labels.Count;

    /// <summary>Cells as (index, slot) pairs.</summary>
    public IReadOnlyList<(int Index, int Slot)> UserCells { get; init; } = Array.Empty<(int, int)>();

    /// <summary>
    /// Series without labels have no columns to draw.
    /// </summary>
    public bool HasSeries => Series.Count > 0 && Labels.Count > 0;

    /// <summary>The biggest value any series reaches.</summary>
    public decimal Peak => Series.Count > 0
        ? Series.Max(s => s.Values.Count > 0 ? s.Max : 0m) : 0m;

    /// <summary>The smallest value any series reaches, which is not always zero.</summary>
    public decimal Floor => Series.Count > 0
        ? Series.Min(s => s.Values.Count > 0 ? s.Min : 0m) : 0m;

    /// <summary>The tallest a stack gets, taken column by column since the segments add up rather than overlap.</summary>
    public decimal StackedPeak =>
        Labels.Count > 0
            ? Enumerable.Range(0, Labels.Count).Max(i => Series.Sum(s => Math.Max(0m, s.At(i))))
            : 0m;

    /// <summary>
    /// The current culture decides the text. With C0 under en-US, 1234.6 shows as $1,235.
    /// </summary>
    public string Format(decimal value) => value.ToString(ValueFormat);
}
