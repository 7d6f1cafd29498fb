namespace CynoVo.Services;

/// <summary>
/// A charting question, as one value.
/// </summary>
public sealed record ChartQuery(
    ChartMeasure  Measure   = ChartMeasure.Spent,
    ChartDimension Dimension = ChartDimension.Category,
    ChartDimension SplitBy   = ChartDimension.None,
    string        Timeframe  = "12m",
    string        Scope      = "Personal",
    int           Top        = 8)
{
    /// <summary>
    /// A title readable enough to sit over the chart,
    /// "Spent by category, split by month."
    /// </summary>
    public string Title =>
        $"{Labels.Of(Measure)} by {Labels.Of(Dimension).ToLowerInvariant()}" +
        (SplitBy == ChartDimension.None ? "" : $", split by {Labels.Of(SplitBy).ToLowerInvariant()}");
}

/// <summary>
/// Reader-facing words for the chart vocabulary.
/// </summary>
public static class Labels
{
    /// <summary>
    /// Spent has no arm of its own. It and any measure not listed fall to the default and read
    /// "Spent".
    /// </summary>
    public static string Of(ChartMeasure measure) => measure switch
    {
        ChartMeasure.Earned         => "Earned",
        ChartMeasure.Net            => "Net",
        ChartMeasure.Count          => "Transactions",
        ChartMeasure.AverageSpend   => "Average spend",
        ChartMeasure.LargestSpend   => "Largest spend",
        _                           => "Spent",
    };

    /// <summary>
    /// None and any dimension not listed read "Everything". Title lowercases these, so Count by
    /// Merchant split by Month reads "Transactions by merchant, split by month".
    /// </summary>
    public static string Of(ChartDimension dimension) => dimension switch
    {
        ChartDimension.Month         => "Month",
        ChartDimension.Week          => "Week",
        ChartDimension.DayOfWeek     => "Day of week",
        ChartDimension.HourOfDay     => "Hour of day",
        ChartDimension.Category      => "Category",
        ChartDimension.Merchant      => "Merchant",
        ChartDimension.Account       => "Account",
        ChartDimension.PaymentMethod => "Payment method",
        ChartDimension.Scope         => "Personal / Business",
        ChartDimension.Source        => "Where it came from",
        ChartDimension.State         => "State",
        _                            => "Everything",
    };

    /// <summary>The axis/legend number format for a measure, C0 money vs N0 counts.</summary>
    public static string FormatFor(ChartMeasure measure) => measure == ChartMeasure.Count ? "N0" : "C0";

    /// <summary>Hour, day, week and month sort themselves; merchants and categories order by size.</summary>
    public static bool IsOrdered(ChartDimension dimension) =>
        dimension is ChartDimension.Month or ChartDimension.Week or ChartDimension.DayOfWeek or ChartDimension.HourOfDay;
}
