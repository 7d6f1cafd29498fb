using System;
using System.Linq;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// The catalogue of things a tile can show, and the prefabs ready to place.
///
/// A *metric* is a thing the engine can measure — "money out, by category".
/// A *visual* is a way of showing it — a donut, a ring, bars. A *prefab* is a
/// ready-made tile: a metric, a visual, a size and a range, with the awkward
/// defaults already worked out.
///
/// Shape and Features are deliberately not part of any prefab. A tile's place
/// on the overview is decided by grouping into shaped rows and pinning, never
/// by a plugin (Part 14.4).
/// </summary>
public static class WidgetCatalog
{
    // Metric ids. One list, defined here, every window uses it.

    public const string SpendTotal = "spend.total";
    /// <summary>
    /// Find compares ids without regard to case. Keep every id unique even when case is ignored, or
    /// the later metric could never be found. Prefabs bind to these constants, so renaming an id
    /// changes which metric those tiles resolve to.
    /// </summary>
    public const string IncomeTotal = "income.total";
    public const string NetCashflow = "net.cashflow";
    public const string SpendByCategory = "spend.by_category";
    public const string SpendByMerchant = "spend.by_merchant";
    public const string IncomeBySource = "income.by_source";
    public const string SpendTrend = "spend.trend";
    public const string BudgetLeisure = "budget.leisure";
    public const string BudgetSplit = "budget.split";
    public const string BudgetCommitted = "budget.committed";
    public const string SavingsRate = "savings.rate";
    public const string SubscriptionLoad = "subs.monthly";
    public const string DocumentsFiled = "docs.filed";
    public const string WeekPlanner = "spend.week_planner";

    /// <summary>
    /// Each metric's last argument is its default visual, and every entry lists it among its
    /// suitable visuals. Keep it that way when adding a metric, so the default is always one of the
    /// visuals offered for it.
    /// </summary>
    public static readonly Metric[] Metrics =
    {
        new(SpendTotal, "Total spent", "Everything that went out, over the period.",
            new[] { VisualType.StatCard, VisualType.Trend, VisualType.Gauge }, VisualType.StatCard),
        new(IncomeTotal, "Total earned", "Everything that came in, over the period.",
            new[] { VisualType.StatCard, VisualType.Trend }, VisualType.StatCard),
        new(NetCashflow, "Kept vs spent", "What was left after everything went out.",
            new[] { VisualType.StatCard, VisualType.Split, VisualType.Donut }, VisualType.Split),
        new(SpendByCategory, "Spending by category", "Where the money actually goes.",
            new[] { VisualType.Donut, VisualType.Bars, VisualType.Ranking }, VisualType.Donut),
        new(SpendByMerchant, "Top places", "The shops and services taking the most.",
            new[] { VisualType.Ranking, VisualType.Bars }, VisualType.Ranking),
        new(IncomeBySource, "Income by source", "Who pays you, and how much of the total.",
            new[] { VisualType.Donut, VisualType.Bars, VisualType.Ranking }, VisualType.Donut),
        new(SpendTrend, "Spending over time", "The shape of the period, week by week.",
            new[] { VisualType.Trend, VisualType.Bars }, VisualType.Trend),
        new(BudgetLeisure, "Yours to enjoy", "What is left once needs and commitments are paid.",
            new[] { VisualType.StatCard, VisualType.Gauge, VisualType.Pictograph }, VisualType.StatCard),
        new(BudgetSplit, "Needs, wants, future", "The 50/30/20 split of your income.",
            new[] { VisualType.Split, VisualType.Donut, VisualType.Bars }, VisualType.Split),
        new(BudgetCommitted, "Already committed", "The share of income spoken for before you decide anything.",
            new[] { VisualType.Gauge, VisualType.Pictograph, VisualType.StatCard }, VisualType.Gauge),
        new(SavingsRate, "Savings rate", "How much of what you earn you keep.",
            new[] { VisualType.Gauge, VisualType.Pictograph, VisualType.StatCard }, VisualType.Gauge),
        new(SubscriptionLoad, "Subscription load", "What repeats every month whether you use it or not.",
            new[] { VisualType.StatCard, VisualType.Ranking, VisualType.Bars }, VisualType.Ranking),
        new(DocumentsFiled, "Documents filed", "How much of your paperwork is actually in here.",
            new[] { VisualType.StatCard, VisualType.Pictograph }, VisualType.Pictograph),
        new(WeekPlanner, "This week", "Each day of the week — money in, money out, what's left.",
            new[] { VisualType.WeekPlanner, VisualType.StackedColumns, VisualType.GroupedColumns },
            VisualType.WeekPlanner),
    };

    /// <summary>
    /// Matching ignores case, and the first match in Metrics wins. An unknown id gives null, so
    /// callers must handle a metric that no longer exists.
    /// </summary>
    public static Metric? Find(string id) =>
        Metrics.FirstOrDefault(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The visuals worth offering for a metric.
    ///
    /// Composition metrics also take the sequence catalogue and the
    /// composition and series charts: the same slices can be a timeline,
    /// a tornado or a pyramid, and that is presentation, not arithmetic.</summary>
    public static VisualType[] VisualsFor(Metric metric)
    {
        // A metric counts as composition if any of its visuals is Donut, Bars, Split or Ranking.
        // This holds even when that visual is not its default. NetCashflow qualifies through
        // Split, and SubscriptionLoad qualifies through Ranking and Bars.
        var composition = metric.SuitableVisuals.Any(v => v is VisualType.Donut or VisualType.Bars
            or VisualType.Split or VisualType.Ranking);
        // A metric with no composition visual and no Trend gets its own array back, not a copy.
        // DocumentsFiled and WeekPlanner are examples. Callers must not modify the array they
        // receive, or they would change the catalogue itself.
        if (!composition && !metric.SuitableVisuals.Contains(VisualType.Trend))
            return metric.SuitableVisuals;

        // A time series gets the sequence charts; composition metrics also
        // get the composition charts and the grouped and stacked series.
        var extra = metric.SuitableVisuals.Concat(SequenceCharts);
        // The metric's own visuals come first, then the sequence charts. Composition metrics then
        // get the composition and series charts. A Trend-only metric such as SpendTotal gets only
        // its own visuals plus SequenceCharts.
        if (composition) extra = extra.Concat(CompositionCharts).Concat(SeriesCharts);
        // Distinct keeps the first copy of each visual, so the metric's own choices stay at the
        // front in their listed order. Any chart that is both a metric's own visual and in an
        // added list shows up only once. For example, WeekPlanner's GroupedColumns would not
        // repeat if it ever gained a composition visual.
        return extra.Distinct().ToArray();
    }

    /// <summary>The charts that suit a sequence of values.</summary>
    public static readonly VisualType[] SequenceCharts =
    {
        VisualType.Columns, VisualType.LineChart, VisualType.Spline,
        VisualType.SteppedLine, VisualType.Histogram, VisualType.CurvedBars,
        VisualType.TriangleBars, VisualType.CircularBars, VisualType.RadialHistogram, VisualType.Timeline};

    /// <summary>The charts that suit pieces of one whole.</summary>
    public static readonly VisualType[] CompositionCharts =
    {
        VisualType.Pie, VisualType.Tornado, VisualType.Pyramid, VisualType.HalfCircles,
        VisualType.Bubbles, VisualType.ProportionalArea, VisualType.PictorialFraction,
        VisualType.ProcessCycle, VisualType.RegionMap};

    /// <summary>The charts that suit several linked series at once.</summary>
    public static readonly VisualType[] SeriesCharts =
    {
        VisualType.GroupedColumns, VisualType.StackedColumns, VisualType.Combination};

    /// <summary>The shipped tile catalogue. Every entry binds a real metric.</summary>
    public static readonly PrefabWidget[] Prefabs =
    {
        new("spent_this_month", "Spent this month", "One big number and how it compares to last month.",
            SpendTotal, VisualType.StatCard, TileWidth.Small, TileHeight.Short, "30d", "Money"),

        new("earned_this_month", "Earned this month", "The other side of the same coin.",
            IncomeTotal, VisualType.StatCard, TileWidth.Small, TileHeight.Short, "30d", "Money"),

        new("kept_vs_spent", "Kept vs spent", "One bar showing what survived the month.",
            NetCashflow, VisualType.Split, TileWidth.Medium, TileHeight.Short, "30d", "Money"),

        new("spend_shape", "Spending over time", "The shape of the last twelve months.",
            SpendTrend, VisualType.Trend, TileWidth.Wide, TileHeight.Tall, "12m", "Money"),

        new("week_planner", "This week's calendar", "The week as a planner page — every day's in and out, and a forecast for the days still to come.",
            WeekPlanner, VisualType.WeekPlanner, TileWidth.Full, TileHeight.Tall, "week", "Money"),

        new("category_ring", "Where it goes", "A ring of your categories, biggest first.",
            SpendByCategory, VisualType.Donut, TileWidth.Medium, TileHeight.Tall, "30d", "Where it goes"),

        new("category_bars", "Category bars", "The same thing, as labelled bars.",
            SpendByCategory, VisualType.Bars, TileWidth.Medium, TileHeight.Tall, "30d", "Where it goes"),

        new("top_places", "Top places", "The shops and services taking the most.",
            SpendByMerchant, VisualType.Ranking, TileWidth.Medium, TileHeight.Tall, "90d", "Where it goes"),

        new("income_ring", "Who pays you", "Your income split by source.",
            IncomeBySource, VisualType.Donut, TileWidth.Medium, TileHeight.Tall, "12m", "Where it goes"),

        new("leisure_headline", "Yours to enjoy", "The number worth opening the app for.",
            BudgetLeisure, VisualType.StatCard, TileWidth.Medium, TileHeight.Short, "12m", "Budget"),

        new("fifty_thirty_twenty", "50 / 30 / 20", "Needs, wants and your future in one bar.",
            BudgetSplit, VisualType.Split, TileWidth.Full, TileHeight.Short, "12m", "Budget"),

        new("committed_dial", "Already committed", "How much of your income is spoken for.",
            BudgetCommitted, VisualType.Gauge, TileWidth.Small, TileHeight.Tall, "12m", "Budget"),

        new("savings_dial", "Savings rate", "The share of your income you keep.",
            SavingsRate, VisualType.Gauge, TileWidth.Small, TileHeight.Tall, "12m", "Budget"),

        new("savings_people", "Savings rate, in tenths", "The same figure as ten little coins.",
            SavingsRate, VisualType.Pictograph, TileWidth.Small, TileHeight.Short, "12m", "Budget"),

        new("subscription_list", "Subscription load", "What repeats every month, largest first.",
            SubscriptionLoad, VisualType.Ranking, TileWidth.Medium, TileHeight.Tall, "12m", "Housekeeping"),

        new("subscription_total", "Subscriptions a month", "The total, as one number.",
            SubscriptionLoad, VisualType.StatCard, TileWidth.Small, TileHeight.Short, "12m", "Housekeeping"),

        new("docs_filed", "Documents filed", "How much of your paperwork made it in.",
            DocumentsFiled, VisualType.Pictograph, TileWidth.Small, TileHeight.Short, "90d", "Housekeeping"),
    };

    /// <summary>What a new profile starts with: the prefabs you can reorder, remove or
    /// replace, rather than anything hard-wired. Referenced by id.</summary>
    public static readonly string[] DefaultLayout =
    {
        "leisure_headline",     // the number worth opening the app for
        "spent_this_month",     // alongside it, to decide what that number means
        "earned_this_month",
        "fifty_thirty_twenty",  // the one question worth answering weekly
        "week_planner",         // the current week, as a planner page
        "category_ring",        // this month
        "top_places",           //   (90 days, so categories stay interesting)
        "spend_shape",          // this year
        "committed_dial",
    };

    /// <summary>
    /// Chart palette — colour by category, not alarm (Part 12.2). Greens and greys,
    /// with amber reserved for "you are near a limit".
    /// </summary>
    public static readonly string[] Palette =
    {
        "#023D3E", // forest teal
        "#D2D758", // yellow
        "#C1B1DD", // lilac
        "#7FA9AA", // dusty teal
        "#E6DDC9", // sand
        "#0A5455", // deep teal
        "#A8AE3F", // olive
        "#9B87C4", // violet
        "#4E7A7B", // slate teal
        "#C4B79B", // warm grey
    };

    /// <summary>Colour for the i-th series or slice, wrapping around the palette.</summary>
    public static string ColorAt(int index) => Palette[Math.Abs(index) % Palette.Length];
}
