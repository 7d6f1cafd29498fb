/*
 * Drives MainViewModel over a temporary database the way the UI does. NavigateCommand or Navigate
 * switches Current to a page by key, list pages open detail view models, and Settings actions feed
 * the alerts page and its badge. The class belongs to the AppPaths collection, so it is grouped
 * with the other tests that share process-wide paths. Pages pick up rows when they are refreshed
 * or navigated to, so data can be seeded before or after the view model is built.
 */
using CynoVo.Models;
using CynoVo.Services;
using CynoVo.ViewModels;
using Xunit;

namespace CynoVo.Tests;

/// <summary>The start's view model: every page reachable by the keys the code routes to, and the details the lists open.</summary>
[Collection("AppPaths")]
public class MainViewModelTests : IDisposable
{
    private readonly TempDb _t = new();
    public void Dispose() => _t.Dispose();

    [Fact]
    public void Every_route_the_code_names_opens_its_page()
    {
        // A new MainViewModel starts on the dashboard.
        var main = new MainViewModel(_t.Db);
        Assert.Same(main.Dashboard, main.Current);

        // The route list joins the fixed keys with each lesson's NavPage; OfType drops lessons
        // whose NavPage is null. A lesson that points at a page with no entry makes this loop
        // fail.
        string[] routes = ["PerTx", "BizTx", "PerBudget", "BizBudget", "PerBills", "BizBills", "PerGoals", "PerAssets", "BizOverview",
            "Cards", "Debts", "Education", "Shopping", .. EducationLibrary.Lessons.Select(l => l.NavPage).OfType<string>(), "Subscriptions"];
        foreach (var route in routes)
        {
            main.NavigateCommand.Execute(route);
            // Each route must select the page entry with that key and make its Page the current
            // view.
            Assert.Equal(route, main.SelectedPage!.Key);
            Assert.Same(main.SelectedPage.Page, main.Current);
        }
        // An unknown key leaves the selection where it was, on the last route visited.
        main.Navigate("NoSuchPage");
        Assert.Equal("Subscriptions", main.SelectedPage!.Key);

        // A widget page's content tiles show the overview's cells in the page's own scope.
        var business = (WidgetsViewModel)main.Pages.Single(p => p.Key == "BizOverview").Page;
        // The content option is looked up by key in the BizOverview layout, so the tile added is
        // the planner cell.
        business.AddSectionCommand.Execute(PageLayouts.ContentFor("BizOverview").First(c => c.Key == "overview.planner"));
        var tile = business.Tiles.Last();
        Assert.Equal("OverviewPlannerTemplate", tile.ContentTemplateKey);
        Assert.True(Assert.IsType<DashboardViewModel>(tile.Host) is { ScopeFilter: "Business", ShowWeekPlanner: true });
    }

    [Fact]
    public void Lists_open_their_details_and_the_detail_goes_back()
    {
        var db = _t.Db;
        db.InsertIncome(new Income { Source = "Acme", Net = 1500m, ReceivedAt = DateTime.Today });
        db.InsertReceipt(new Receipt { Store = "Corner Shop", Total = 8m, PurchasedAt = DateTime.Today,
            Items = { new ReceiptItem { Name = "MILK", LineTotal = 8m } } });
        var main = new MainViewModel(db);

        // Refresh loads the single income row as a tile, which OpenCommand is then given.
        main.Income.Refresh();
        main.Income.OpenCommand.Execute(main.Income.Tiles.Single());
        var detail = Assert.IsType<IncomeDetailViewModel>(main.Current);
        // Back returns to the Income page entry rather than to the dashboard.
        detail.BackCommand.Execute(null);
        Assert.Equal("Income", main.SelectedPage!.Key);

        main.Receipts.Refresh();
        // A receipt tile opens the one-transaction detail, whose evidence holds the receipt record
        // itself.
        main.Receipts.OpenCommand.Execute(main.Receipts.Tiles.Single());
        var receipt = Assert.IsType<TransactionDetailViewModel>(main.Current);
        Assert.Contains(receipt.Instance.Evidence, e => e.Record is Receipt { Store: "Corner Shop" });
    }

    [Fact]
    public void The_alerts_badge_counts_unread_alerts_and_nothing_is_flushed_while_signed_out()
    {
        // A checking account holding 20 is enough to raise at least one alert once Refresh runs.
        _t.Db.InsertAccount(new Account { Name = "Everyday", Kind = AccountKind.Checking, Balance = 20m });
        var main = new MainViewModel(_t.Db);
        main.Alerts.Refresh();
        Assert.True(main.AlertCount > 0);
        // The Alerts page entry shows the unread count as its badge text.
        Assert.Equal(main.AlertCount.ToString(), main.Pages.Single(p => p.Key == "Alerts").Badge);

        _t.Db.InsertReceipt(new Receipt { Store = "Shop", Total = 1m });
        // No flush is wanted even though a receipt was just added, because no one is signed in.
        Assert.False(main.WantsBooksCloseFlush());
    }

    [Fact]
    public void A_page_shows_what_was_filed_since_and_a_check_reaches_the_alerts_list()
    {
        var db = _t.Db;
        var main = new MainViewModel(db);
        // These rows are added after the view model exists; navigating to each page must still
        // show them.
        db.SaveBill(new Bill { Name = "Rent", Amount = 1200m, AnchorDate = DateTime.Today.AddDays(3) });
        db.SaveEntity(new Entity { Name = "Corner Shop" });
        db.InsertReceipt(new Receipt { Store = "Corner Shop", Total = 8m, PurchasedAt = DateTime.Today });

        main.Navigate("Education");
        var learn = (EducationViewModel)main.Current!;
        // The second lesson is selected so the test can later check that the choice survives
        // leaving the page.
        var lesson = learn.Selected = learn.Lessons[1];
        main.Navigate("PerBills");
        Assert.Contains(((BillsViewModel)main.Current!).Bills, b => b.Name == "Rent");
        // Settings and Tools share one matching page, which lists the entity when it opens.
        main.Navigate("Entities");
        Assert.Same(main.Settings.Matching, main.Current);
        Assert.Contains(main.Settings.Matching.Entities, e => e.Name == "Corner Shop");

        main.Navigate("Receipts");
        Assert.Single(main.Receipts.Tiles);
        // The lesson being read is still open when Learn is shown again.
        main.Navigate("Education");
        Assert.Same(lesson, learn.Selected);

        db.InsertAccount(new Account { Name = "Everyday", Kind = AccountKind.Checking, Balance = 20m });
        // Check now evaluates alerts on demand. Its results must reach the Alerts rows and the
        // badge without a separate refresh.
        main.Settings.AlertSettings.CheckNowCommand.Execute(null);
        Assert.NotEmpty(main.Alerts.Rows);
        Assert.Equal(main.Alerts.UnreadCount.ToString(), main.Pages.Single(p => p.Key == "Alerts").Badge);
    }
}
