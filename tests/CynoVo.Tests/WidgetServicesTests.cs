/*
 * Checks the figures that dashboard tiles compute from ledger rows and planner entries, and the
 * tile layouts that pages start with. Each test gets an empty temporary database. Spend writes a
 * negative, back-dated ledger row, and Tile builds one metric over a timeframe ending today. The
 * layout test saves the default tiles and reads them back to confirm their order survives the
 * round trip.
 */
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using Xunit;

namespace CynoVo.Tests;

/// <summary>What tiles show and which tiles a page starts with, through a real Db.</summary>
public class WidgetServicesTests : IDisposable
{
    private readonly TempDb _t = new();
    private Db Db => _t.Db;
    private static readonly DateTime Today = DateTime.Today;
    public void Dispose() => _t.Dispose();

    private void Spend(int daysAgo, decimal amount, string category, string merchant = "SHOP") =>
        Db.InsertLedgerEntry(MoneyServicesTests.Row(Today.AddDays(-daysAgo), -amount, merchant, category));

    private WidgetData Tile(string metric, string timeframe = Timeframes.Days30) =>
        WidgetDataService.Build(Db, new WidgetTile { MetricId = metric, Timeframe = timeframe }, Today);

    [Fact]
    public void Spending_total_compares_with_the_period_before()
    {
        // With the default 30-day window, the 100 spent five days ago is in the current period.
        // The 60 spent forty days ago falls in the period before, which is what the delta compares
        // against.
        Spend(5, 100m, "Groceries");
        Spend(40, 60m, "Groceries");
        // The 400 of income gives the fraction asserted below: 100 / 400 = 0.25.
        Db.InsertLedgerEntry(MoneyServicesTests.Row(Today, 400m, "ACME", "Income", MoneyKind.Income));

        var data = Tile(WidgetCatalog.SpendTotal);

        Assert.Equal(100m.ToString("C0"), data.Headline);
        Assert.True(data.HasDelta);
        Assert.False(data.DeltaIsGood);                        // more went out than before
        Assert.Equal(0.25, data.Fraction);                     // of what came in
        // The trend sums to 100, so the older 60 is not counted in the current period's trend.
        Assert.Equal(100m, data.Trend.Sum());
    }

    [Fact]
    public void A_breakdown_keeps_the_biggest_and_folds_the_rest_into_other()
    {
        // Eight categories of 10 to 80 are spent inside the window, so only the five largest keep
        // their own slice.
        for (var i = 1; i <= 8; i++) Spend(i, i * 10m, "Cat" + i);

        var data = Tile(WidgetCatalog.SpendByCategory);

        Assert.Equal(["Cat8", "Cat7", "Cat6", "Cat5", "Cat4", "Other"], data.Slices.Select(s => s.Label));
        Assert.Equal(60m, data.Slices[^1].Value);              // 10 + 20 + 30
        Assert.Equal(1.0, data.Slices.Sum(s => s.Fraction), 6);
    }

    [Fact]
    public void The_week_planner_lays_out_days_income_categories_and_planned_blocks()
    {
        var monday = WidgetDataService.StartOfWeek(Today);
        Assert.Equal(DayOfWeek.Monday, monday.DayOfWeek);
        Db.InsertLedgerEntry(MoneyServicesTests.Row(Today, 1000m, "ACME", "Income", MoneyKind.Income));
        Spend(0, 50m, "Groceries");
        Db.UpsertPlannerEntry(new PlannerEntry { Date = monday, Category = "Fun", Amount = 20m });

        var week = WidgetDataService.Build(Db, new WidgetTile { MetricId = WidgetCatalog.WeekPlanner, Timeframe = Timeframes.ThisWeek }, Today);

        var frame = week.Frame;
        // day is today's column counted from Monday, 0 to 6, while the planned Fun amount sits in
        // column 0.
        var day = (Today - monday).Days;
        Assert.Equal(7, frame.Labels.Count);
        Assert.Equal("Income", frame.Series[0].Name);
        Assert.Equal(1000m, frame.Series[0].At(day));
        var fun = frame.Series.ToList().FindIndex(s => s.Name == "Fun");
        // The planned Monday amount is reported as a user cell in column 0 of the Fun series.
        Assert.Contains((0, fun), frame.UserCells);
        Assert.Equal(50m, frame.Series.Single(s => s.Name == "Groceries").At(day));
        // Columns after today's column start the forecast.
        Assert.Equal(day + 1, frame.ForecastFromIndex);
        // The headline is 1000 income − 50 groceries − 20 planned fun = 930, shown in whole
        // currency units.
        Assert.Equal(930m.ToString("C0"), week.Headline);
    }

    [Fact]
    public void Every_metric_builds_on_an_empty_book_without_failing()
    {
        // Every catalogue metric is built on an empty database, and only the read-failure message
        // counts as a failure, so any other empty message passes.
        foreach (var metric in WidgetCatalog.Metrics)
            Assert.NotEqual("Couldn't read the records for this widget.", Tile(metric.Id).EmptyMessage);
        Assert.False(Tile(WidgetCatalog.SpendTotal).HasData);
        Assert.True(Tile(WidgetCatalog.WeekPlanner, Timeframes.ThisWeek).HasData);   // an empty week is still a page to plan on
    }

    [Fact]
    public void Pages_start_with_their_layout_in_their_own_scope()
    {
        var tiles = PageLayouts.DefaultsFor("BizOverview");
        // Default tiles follow the catalogue's layout order, take the page key and the Business
        // scope, and get sort orders 0, 1, 2 and so on. Reading them back by page key gives the
        // same order.
        Assert.Equal(WidgetCatalog.DefaultLayout, tiles.Select(t => t.PrefabId));
        Assert.All(tiles, t => Assert.Equal(("BizOverview", "Business", WidgetKind.Metric), (t.PageKey, t.Scope, t.Kind)));
        Assert.Equal(Enumerable.Range(0, tiles.Count), tiles.Select(t => t.SortOrder));
        foreach (var t in tiles) Db.SaveWidgetTile(t);
        Assert.Equal(WidgetCatalog.DefaultLayout, Db.GetWidgetTiles("BizOverview").Select(t => t.PrefabId));

        // A "Dash:" page key maps to the Personal scope and the default dashboard name, and it is
        // offered every content block.
        Assert.Equal(("Personal", UserDashboard.DefaultName), (PageLayouts.ScopeFor("Dash:4"), PageLayouts.TitleFor("Dash:4")));
        Assert.Equal(PageLayouts.Content.Length, PageLayouts.ContentFor("Dash:4").Count());
        Assert.Equal("OverviewPlannerTemplate", PageLayouts.FindContent("overview.planner")?.TemplateKey);
        // The PerBills page gets neither default tiles nor content blocks.
        Assert.Empty(PageLayouts.DefaultsFor("PerBills"));
        Assert.Empty(PageLayouts.ContentFor("PerBills"));
    }
}
