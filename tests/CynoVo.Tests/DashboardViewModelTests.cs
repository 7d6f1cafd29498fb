/*
 * Drives DashboardViewModel and WidgetsViewModel against a temporary Db that is filled through its
 * insert methods. The dashboard fact checks totals, counts, top merchant and cash flow as the mode
 * and scope filters change, and checks what a refresh does with insurance spending. The widget
 * fact adds, resizes and moves a tile, then reopens the page to show the layout was stored.
 * Resetting the layout brings back the default tiles.
 */
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CynoVo.ViewModels;
using Xunit;

namespace CynoVo.Tests;

/// <summary>The dashboard and the widget pages, through their view models on a real Db.</summary>
public class DashboardViewModelTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose afterwards, so every test gets
    /// its own empty database.
    /// </summary>
    private readonly TempDb _t = new();
    private Db Db => _t.Db;
    private static readonly DateTime Today = DateTime.Today;
    public void Dispose() => _t.Dispose();

    [Fact]
    public void The_figures_after_a_refresh_count_spending_and_income_but_not_a_card_payment()
    {
        Db.InsertLedgerEntry(MoneyServicesTests.Row(Today.AddDays(-3), -60m, "GROCER", "Groceries"));
        Db.InsertLedgerEntry(MoneyServicesTests.Row(Today.AddDays(-2), -15m, "CAFE", "Dining"));
        Db.InsertLedgerEntry(MoneyServicesTests.Row(Today.AddDays(-1), -25m, "GROCER", "Groceries"));
        Db.InsertLedgerEntry(MoneyServicesTests.Row(Today.AddDays(-1), -200m, "CARD PAYMENT", "Payments", MoneyKind.Debt));
        Db.InsertLedgerEntry(MoneyServicesTests.Row(Today.AddDays(-5), 1000m, "ACME", "Income", MoneyKind.Income));

        var dash = new DashboardViewModel(Db);
        // Spending is 60 + 15 + 25 = 100 over three rows, and GROCER leads with 85. The 200
        // debt-kind card payment is left out.
        Assert.Equal((100m.ToString("C"), "3", "GROCER"), (dash.TotalDisplay, dash.CountDisplay, dash.TopDisplay));

        dash.DataMode = "Income";
        Assert.Equal((1000m.ToString("C"), "ACME", "Total earned"), (dash.TotalDisplay, dash.TopDisplay, dash.TotalLabel));

        dash.ScopeFilter = "Personal";
        Assert.True(dash.HasCashFlow);
        // 1,000 in less 100 out leaves 900.
        Assert.Equal($"{1000m:C0} in · {100m:C0} out · {900m:C0} left to save", dash.CashFlowCaption);

        // A monthly insurance premium filed under Insurance is a need, so it leaves leisure whole.
        foreach (var d in new[] { 1, 31, 62, 92 })
            Db.InsertLedgerEntry(MoneyServicesTests.Row(Today.AddDays(-d), -100m, "STATE MUTUAL", "Insurance"));
        // Four premiums about a month apart are added, and Refresh reloads the figures.
        dash.Refresh();
        Assert.Equal(dash.WantsMonthly, dash.LeisureMonthly);
        Assert.NotEqual(0m.ToString("C"), dash.LeisureMonthly);
    }

    [Fact]
    public void A_widget_is_added_resized_and_moved_and_the_layout_reset()
    {
        var page = new WidgetsViewModel(Db, "PerOverview");
        Assert.Equal(WidgetCatalog.DefaultLayout.Length, page.Tiles.Count);

        // This picks a prefab not already on the default layout, so adding it makes one more tile.
        var prefab = WidgetCatalog.Prefabs.First(p => !WidgetCatalog.DefaultLayout.Contains(p.Id));
        page.AddPrefabCommand.Execute(prefab);
        var tile = page.Tiles[^1];
        var width = tile.Tile.Width;
        page.CycleWidthCommand.Execute(tile);
        page.Move(tile, 0);

        // A new view model on the same database shows what was stored.
        var reopened = new WidgetsViewModel(Db, "PerOverview").Tiles;
        Assert.Equal(WidgetCatalog.DefaultLayout.Length + 1, reopened.Count);
        Assert.Equal(prefab.Id, reopened[0].Tile.PrefabId);
        Assert.NotEqual(width, reopened[0].Tile.Width);

        page.ResetLayoutCommand.Execute(null);
        // Reset brings back the default tiles in their default order.
        Assert.Equal(WidgetCatalog.DefaultLayout, new WidgetsViewModel(Db, "PerOverview").Tiles.Select(t => t.Tile.PrefabId));
    }
}
