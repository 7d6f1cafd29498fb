namespace CynoVo.Services;

/// <summary>
/// Which accounts and which components are left out of the net worth figure.
///
/// The four components are <c>Cash</c>, <c>Debt</c>, <c>Invested</c> and
/// <c>Physical</c>. Component names are matched case-insensitively in <see cref="None"/>.
/// </summary>
public sealed record NetWorthFilter(
    ISet<long> ExcludedAccountIds,
    ISet<string> ExcludedComponents)
{
    public static readonly NetWorthFilter None = new(new HashSet<long>(), new HashSet<string>(StringComparer.OrdinalIgnoreCase));

    /// <summary>Every possible component.</summary>
    public static readonly string[] Components = { "Cash", "Debt", "Invested", "Physical" };

    public bool Excludes(long accountId) => ExcludedAccountIds.Contains(accountId);

    /// <summary>
    /// Matching follows the set's own comparer, so only None ignores case; a filter built with a
    /// default HashSet matches "cash" and "Cash" as different components.
    /// </summary>
    public bool ExcludesComponent(string component) => ExcludedComponents.Contains(component);

    public bool IsEmpty => ExcludedAccountIds.Count == 0 && ExcludedComponents.Count == 0;
}

/// <summary>One day's net worth, split into its four components.</summary>
public sealed record NetWorthPoint(DateTime On, decimal Cash, decimal Debt, decimal Invested, decimal Physical)
{
    /// <summary>Everything added together before the debt is taken off.</summary>
    public decimal Assets => Cash + Invested + Physical;

    /// <summary>
    /// Cash 1000, Invested 500, Physical 200, Debt 300 gives Assets 1700 and NetWorth 1400.
    /// </summary>
    public decimal NetWorth => Assets - Debt;
}

/// <summary>
/// The net worth history, with the earliest supported date, the number of anchors
/// it was built from, whether it holds any data and a description of its basis.
/// </summary>
public sealed record NetWorthSeries(
    IReadOnlyList<NetWorthPoint> Points,
    DateTime EarliestSupported,
    int AnchorCount,
    bool HasData,
    string Basis)
{
    /// <summary>The series used when there is nothing to total up.</summary>
    public static readonly NetWorthSeries Empty = new(
        Array.Empty<NetWorthPoint>(), DateTime.Today, 0, false,
        "No accounts or holdings yet, so there is nothing to total up.");

    /// <summary>
    /// Takes the last element rather than the latest date, so Points must be oldest first.
    /// </summary>
    public NetWorthPoint? Latest => Points.Count > 0 ? Points[^1] : null;

    public NetWorthPoint? Earliest => Points.Count > 0 ? Points[0] : null;

    /// <summary>
    /// Null, not zero, with fewer than two points. Only the two ends count: first 1000, last 1400
    /// gives 400, whatever lies between.
    /// </summary>
    public decimal? Change => Points.Count >= 2 ? Points[^1].NetWorth - Points[0].NetWorth : null;
}
