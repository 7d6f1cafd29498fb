using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoVo.Services.Calculators;

/// <summary>
/// Record equality compares Months by reference, so runs with identical month values still differ
/// unless they share the list.
/// </summary>
public sealed record GrowthRun(
    IReadOnlyList<CalcMonth> Months,
    decimal                  FinalBalance,
    decimal                  TotalContributed,
    decimal                  TotalGrowth)
{
    /// <summary>
    /// With no months, MonthReaching returns null for every target, even zero or negative.
    /// </summary>
    public static readonly GrowthRun Nothing = new(
        Array.Empty<CalcMonth>(), 0m, 0m, 0m);

    /// <summary>First <see cref="CalcMonth.Index"/> at which the balance reaches
    /// <paramref name="target"/>. Null if never reached.</summary>
    public int? MonthReaching(decimal target) =>
        Months.FirstOrDefault(m => m.Closing >= target)?.Index;
}
