namespace CynoVo.Services.Calculators;

/// <summary>
/// Result of a compound-growth simulation. Pure data: callers may compute
/// any per-month, per-year, or summary view from this without re-running
/// the simulation.
/// </summary>
public sealed record GrowthRun(
    IReadOnlyList<CalcMonth> Months,
    decimal FinalBalance,
    decimal TotalContributed,
    decimal TotalGrowth)
{
    /// <summary>
    /// Shared empty result with no months and zero totals; MonthReaching on it always returns null
    /// for any target, even zero or negative.
    /// </summary>
    public static readonly GrowthRun Nothing = new(Array.Empty<CalcMonth>(), 0m, 0m, 0m);

    /// <summary>
    /// The first month (1-based index) whose closing balance is at or above
    /// <paramref name="target"/>, or null if the target is unreachable in
    /// the simulated horizon.
    /// </summary>
    public int? MonthReaching(decimal target) =>
        Months.FirstOrDefault(m => m.Closing >= target)?.Index;
}
