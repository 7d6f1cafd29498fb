using System;
using System.Linq;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// A measurement the app can draw for you. A metric is <b>what</b> is measured;
/// the <see cref="SuitableVisuals"/> are the ways there is to draw it. Keeping the
/// two apart is what lets a single metric render as a donut, a ranking or a
/// column chart without the metric knowing anything about any of those.
/// </summary>
public sealed record Metric(
    string Id,
    string Name,
    string Blurb,
    VisualType[] SuitableVisuals,
    VisualType Default);

/// <summary>
/// The small set of numbers worth measuring about your money, and the widgets
/// built out of them.
///
/// A metric is the <b>what</b>; a <see cref="PrefabWidget"/> is the <i>what
/// plus how it is drawn plus how much space it takes</i> — so a prefab is what
/// the end user rearranges on their dashboard, and a metric is what they put
/// into one.
/// </summary>
public static class WidgetCatalog
{
    // ── Metrics ───────────────────────────────────────────────────────────────

    public const string SpendTotal = "spend.total";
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
    /// In every entry here, Default is one of that entry's SuitableVisuals, and it is always the
    /// first or the one listed first for drawing. Prefabs refer to these entries only through the
    /// id constants above, via their metric field.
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
    /// Ids match ignoring case, and the first match in Metrics wins. That means two ids differing
    /// only in case would leave the later one unreachable. An unknown id, or null, finds nothing
    /// and returns null.
    /// </summary>
    public static Metric? Find(string id) =>
        Metrics.FirstOrDefault(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    // ── Visual groups ─────────────────────────────────────────────────────────
    // Small named sets of chart kinds, so a metric can be offered a whole family
    // of charts rather than enumerating every member.

    /// <summary>
    /// Charts laid along a time axis — offered to any metric that can be drawn
    /// as a trend or as parts of a whole.
    /// </summary>
    public static readonly VisualType[] SequenceCharts =
    {
        VisualType.Columns, VisualType.LineChart, VisualType.Spline,
        VisualType.SteppedLine, VisualType.Histogram,
        VisualType.CurvedBars, VisualType.TriangleBars, VisualType.CircularBars,
        VisualType.RadialHistogram, VisualType.Timeline,
    };

    /// <summary>
    /// Charts of parts of a whole — offered only to metrics that can already be
    /// drawn as a donut, bars, a split or a ranking.
    /// </summary>
    public static readonly VisualType[] CompositionCharts =
    {
        VisualType.Pie, VisualType.Tornado, VisualType.Pyramid,
        VisualType.HalfCircles, VisualType.Bubbles, VisualType.ProportionalArea,
        VisualType.PictorialFraction, VisualType.ProcessCycle, VisualType.RegionMap,
    };

    /// <summary>
    /// Charts of a value measured in two or more things at once.
    /// </summary>
    public static readonly VisualType[] SeriesCharts =
        { VisualType.GroupedColumns, VisualType.StackedColumns, VisualType.Combination };

    /// <summary>
    /// The ways a measurement can be drawn — <paramref name="metric"/>'s own
    /// <see cref="Metric.SuitableVisuals"/>, widened by the sequence charts when it
    /// suits a trend or parts of a whole, and by the composition and series charts
    /// when it suits parts of a whole.
    /// </summary>
    public static VisualType[] VisualsFor(Metric metric)
    {
        // Having any one of these four kinds marks the metric as parts of a whole. That earns it
        // the composition and series families as well as the sequence family.
        bool takesParts = metric.SuitableVisuals.Any(v => v is VisualType.Donut or VisualType.Bars
            or VisualType.Split or VisualType.Ranking);
        // A metric with neither a parts kind nor Trend gets back its own SuitableVisuals array
        // itself, not a copy. WeekPlanner is such a metric and gets exactly its three kinds.
        if (!takesParts && !metric.SuitableVisuals.Contains(VisualType.Trend))
            return metric.SuitableVisuals;

        // The metric's own kinds go first, so they lead the offered list ahead of any family
        // member. For example, SpendTotal (which has Trend) gets its 3 kinds plus the 10 sequence
        // charts, 13 in all.
        var all = metric.SuitableVisuals.Concat(SequenceCharts);
        if (takesParts)
            all = all.Concat(CompositionCharts).Concat(SeriesCharts);
        // Distinct keeps the first occurrence of each kind, so the metric's own ordering survives
        // when one of its kinds is also in a family. SpendByCategory has no overlap and ends up
        // with 3 + 10 + 9 + 3 = 25 kinds.
        return all.Distinct().ToArray();
    }

    // ── Prefabs ───────────────────────────────────────────────────────────────
    // Ready-made widgets. Each one pairs a metric with a way of drawing it, a
    // tile size, a period and the group it is listed under.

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

    /// <summary>
    /// What a fresh database shows. An ordered shelf — note that single facts
    /// lead: a number you can act on comes before a chart of a distribution.
    /// </summary>
    public static readonly string[] DefaultLayout =
    {
        "leisure_headline", "spent_this_month", "earned_this_month",
        "fifty_thirty_twenty", "week_planner", "category_ring", "top_places", "spend_shape",
        "committed_dial",
    };

    /// <summary>
    /// Ten colours; ColorAt cycles through them in this order, so the 11th series reuses the first
    /// colour.
    /// </summary>
    public static readonly string[] Palette =
    {
        "#023D3E", "#D2D758", "#C1B1DD", "#7FA9AA", "#E6DDC9",
        "#0A5455", "#A8AE3F", "#9B87C4", "#4E7A7B", "#C4B79B",
    };

    /// <summary>
    /// Indices wrap round the ten palette entries, and negative indices use their absolute value.
    /// For example, 12 gives Palette[2] and -3 gives Palette[3], so -3 and 3 share a colour.
    /// </summary>
    public static string ColorAt(int index) => Palette[Math.Abs(index) % Palette.Length];
}
