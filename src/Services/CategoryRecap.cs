namespace CynoVo.Services;

/// <summary>
/// One category on the recap: what you spent this month, last month, and what a
/// typical household in your group spends per month.
/// </summary>
public sealed record CategoryRecap(
    string Category,
    decimal ThisMonth,
    decimal LastMonth,
    decimal CohortMonthly,
    BenchmarkBand Band,
    string Verdict)
{
    /// <summary>
    /// Positive means more spent this month: 150 vs 120 gives +30.
    /// </summary>
    public decimal MonthChange => ThisMonth - LastMonth;

    /// <summary>Percent change vs last month. 0 when last month had no spend at all — "% from zero"
    /// is not meaningful.</summary>
    public double MonthChangePercent => LastMonth > 0m
        ? (double)((ThisMonth - LastMonth) / LastMonth) * 100d
        : 0d;

    /// <summary>
    /// A cohort figure of zero or below counts as having no benchmark to compare against.
    /// </summary>
    public bool HasBenchmark => CohortMonthly > 0m;

    /// <summary>"+$42 vs last month" / "−$118 vs last month" / "new this month" (not "+0% / +∞").</summary>
    public string MonthChangeDisplay => LastMonth <= 0m
        ? "new this month"
        : MonthChange == 0m
            ? "no change"
            : $"{(MonthChange > 0m ? "+" : "−")}{Math.Abs(MonthChange):C} vs last month";
}
