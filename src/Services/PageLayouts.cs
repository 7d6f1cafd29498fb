using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// The pages tiles are pinned to: the scope each page writes under, its title, the built-in
/// cells it offers as content tiles, and the tiles it starts with. A page key is a built-in
/// page's route ("PerOverview", "BizOverview") or a user's dashboard (<see cref="UserDashboard.KeyFor"/>).
/// </summary>
public static class PageLayouts
{
    /// <summary>Stands in a cell's page list for every dashboard the user makes.</summary>
    private const string Dashboards = "Dash";

    private static readonly string[] Overviews = { "PerOverview", "BizOverview", Dashboards };

    /// <summary>The overview's own cells, each of which a page can also pin as a content tile.</summary>
    public static readonly ContentWidget[] Content =
    {
        new("overview.figures", "The figures", "Total, count and top place over the timeframe, with the chart.",
            "OverviewFiguresTemplate", TileWidth.Full, TileHeight.Tall, Overviews),
        new("overview.categories", "By category", "Spending by category, or income by source.",
            "OverviewCategoriesTemplate", TileWidth.Medium, TileHeight.Tall, Overviews),
        new("overview.cashflow", "Cash flow", "Where the money came from and where it went.",
            "OverviewCashflowTemplate", TileWidth.Full, TileHeight.Tall, Overviews),
        new("overview.planner", "This week", "The week planner, with planned blocks and paydays.",
            "OverviewPlannerTemplate", TileWidth.Full, TileHeight.Tall, Overviews),
        new("overview.budget", "Your budget", "Needs, wants and future, and where leisure money goes.",
            "OverviewBudgetTemplate", TileWidth.Wide, TileHeight.Tall, Overviews),
        new("overview.tax", "Tax so far", "Withholding against the year's estimate.",
            "OverviewTaxTemplate", TileWidth.Medium, TileHeight.Tall, Overviews),
    };

    private static readonly Dictionary<string, string> Titles = new(StringComparer.Ordinal)
    {
        ["PerOverview"] = "Overview",
        ["BizOverview"] = "Business overview",
    };

    /// <summary>Business pages start "Biz"; every other page, a dashboard included, starts Personal.</summary>
    public static string ScopeFor(string pageKey) =>
        pageKey.StartsWith("Biz", StringComparison.Ordinal) ? "Business" : "Personal";

    public static string TitleFor(string pageKey) =>
        UserDashboard.IsDashboardKey(pageKey) ? UserDashboard.DefaultName : Titles.GetValueOrDefault(pageKey, pageKey);

    /// <summary>The cells a page offers, in catalogue order.</summary>
    public static IEnumerable<ContentWidget> ContentFor(string pageKey)
    {
        var page = UserDashboard.IsDashboardKey(pageKey) ? Dashboards : pageKey;
        return Content.Where(c => c.Pages.Contains(page));
    }

    public static ContentWidget? FindContent(string contentKey) =>
        Content.FirstOrDefault(c => c.Key.Equals(contentKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A page's first layout: a dashboard or an overview starts with <see cref="WidgetCatalog.DefaultLayout"/>;
    /// a page of any other kind starts empty.
    /// </summary>
    public static List<WidgetTile> DefaultsFor(string pageKey)
    {
        if (!UserDashboard.IsDashboardKey(pageKey) && !Titles.ContainsKey(pageKey)) return new List<WidgetTile>();
        return WidgetCatalog.DefaultLayout
            .Select(id => WidgetCatalog.Prefabs.First(p => p.Id == id))
            .Select((p, i) => new WidgetTile
            {
                PageKey = pageKey, Scope = ScopeFor(pageKey), Kind = WidgetKind.Metric, PrefabId = p.Id, Title = p.Name,
                MetricId = p.MetricId, Visual = p.Visual, Timeframe = p.Timeframe, Width = p.Width, Height = p.Height,
                SortOrder = i,
            })
            .ToList();
    }
}
