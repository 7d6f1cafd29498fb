/*
 * Drives the gas, errands and shopping view models against a fresh TempDb for each test. The
 * errand and shopping tests point the geocoder, place lookup, router and product search settings
 * at a local StubHost, so every network call is answered on this machine. The AppPaths collection
 * stops these tests from running in parallel with others in that collection that switch the
 * profile folder, as the shopping test does.
 */
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CynoVo.Stubs;
using CynoVo.ViewModels;
using Xunit;

namespace CynoVo.Tests;

/// <summary>The gas, errands and shopping pages, through their view models on a real Db and the stand-in map hosts.</summary>
[Collection("AppPaths")]
public class PlacesViewModelTests : IDisposable
{
    /// <summary>
    /// Each test gets its own TempDb, which Dispose removes, so rows never carry over from one test
    /// to the next.
    /// </summary>
    private readonly TempDb _t = new();
    private Db Db => _t.Db;
    public void Dispose() => _t.Dispose();

    /// <summary>
    /// Mirrors a user filling in the form: open it, set the brand, then set the price. Brand must
    /// come before price and discount because setting it overwrites the program and discount. A
    /// discount is only typed when one is given, so otherwise the brand's own discount stands.
    /// </summary>
    private static void Add(GasViewModel gas, string brand, string price, string? discount = null)
    {
        gas.ShowAddFormCommand.Execute(null);
        gas.Brand = brand;   // fills in the brand's program and its typical discount
        gas.PriceText = price;
        if (discount != null) gas.DiscountText = discount;
        gas.SaveStationCommand.Execute(null);
    }

    [Fact]
    public void Gas_stations_are_ranked_by_what_you_pay_after_rewards()
    {
        var gas = new GasViewModel(Db);
        Add(gas, "Costco", "3.199");        // member pricing: no discount
        Add(gas, "Shell", "3.259");         // Fuel Rewards: 5¢ off → 3.209
        Add(gas, "Wawa", "");               // no price logged
        Add(gas, "Exxon / Mobil", "3.259", "10");   // 10¢ off → 3.159

        // Ranked by price after rewards: Exxon / Mobil 3.259 − 0.10 = 3.159, then Costco 3.199,
        // then Shell 3.259 − 0.05 = 3.209. Wawa, with no price logged, comes last.
        Assert.Equal(["Exxon / Mobil", "Costco", "Shell", "Wawa"], gas.Rows.Select(r => r.Station.Brand));
        Assert.True(gas.Rows[0].IsCheapest);
        Assert.Contains("Exxon / Mobil", gas.CheapestSummary);
        // A second view model on the same Db sees all four stations, so every save reached the
        // database.
        Assert.Equal(4, new GasViewModel(Db).Rows.Count);

        // Deleting Exxon / Mobil moves the single IsCheapest flag to Costco, the next lowest at
        // 3.199.
        gas.DeleteStationCommand.Execute(gas.Rows[0]);
        Assert.Equal("Costco", Assert.Single(gas.Rows, r => r.IsCheapest).Station.Brand);
    }

    [Fact]
    public void The_add_form_takes_the_program_and_discount_of_the_brand_it_shows()
    {
        var gas = new GasViewModel(Db);
        gas.ShowAddFormCommand.Execute(null);
        // Saving without touching a field keeps the form's opening brand, which the assertions
        // below expect to be Shell with Fuel Rewards at 5 cents.
        gas.SaveStationCommand.Execute(null);       // Shell, saved as offered
        gas.EditStationCommand.Execute(gas.Rows[0]);
        gas.Program = "Own card";
        // Reopening the add form after an edit must refill Program and DiscountText from the shown
        // brand, not keep "Own card". The saved row stays as it was, because nothing was saved
        // after the edit.
        gas.ShowAddFormCommand.Execute(null);

        Assert.Equal(("Shell", "Fuel Rewards", 5m), (gas.Rows[0].Station.Brand, gas.Rows[0].Station.Program, gas.Rows[0].Station.DiscountCents));
        Assert.Equal(("Fuel Rewards", "5"), (gas.Program, gas.DiscountText));
    }

    [Fact]
    public async Task Errand_stops_are_added_reordered_and_routed_from_home()
    {
        await using var host = await StubHost.StartAsync();
        // All three map services share the one stub URL, so geocoding the ZIP, finding stops and
        // routing all stay local.
        foreach (var setting in new[] { "GeocoderUrl", "OverpassUrl", "RouterUrl" }) Db.SetSetting(setting, host.Url);
        var errands = new ErrandsViewModel(Db) { Zip = "27601" };
        string? map = null;
        errands.MapUpdated += json => map = json;

        await errands.BuildRouteCommand.ExecuteAsync(null);
        // With no stops, the command only sets this status and never calls a service.
        Assert.Equal("Add at least one stop to route.", errands.RouteStatus);

        errands.AddStop("Lidl", "");
        errands.NewStop = "food lion";
        errands.AddNewStopCommand.Execute(null);   // a known chain takes its catalog name
        errands.AddStop("Nowhere Emporium", "");
        // Rows[1] is Food Lion, so moving it up swaps it with Lidl. The order is read back through
        // a new view model to show that it was stored.
        errands.MoveUpCommand.Execute(errands.Rows[1]);
        Assert.Equal(["Food Lion", "Lidl", "Nowhere Emporium"], new ErrandsViewModel(Db).Rows.Select(r => r.Label));
        // Rows[2] is Nowhere Emporium.
        errands.Rows[2].Done = true;               // saved at once; a done stop is not routed

        await errands.BuildRouteCommand.ExecuteAsync(null);
        Assert.StartsWith("Route ready", errands.RouteStatus);
        // Only Food Lion and Lidl are routed, giving two legs that start from home. The done stop
        // adds none.
        Assert.Equal(2, errands.RouteLegs.Count);
        Assert.Contains("Home → Food Lion", errands.RouteLegs[0]);
        Assert.Contains("Food Lion → Lidl", errands.RouteLegs[1]);
        // The JSON passed to MapUpdated carries the route's legs.
        Assert.Contains("\"legs\"", map);

        errands.ClearDoneCommand.Execute(null);
        // After the done stop is cleared, the two stops left hold sort orders 0 and 1.
        Assert.Equal([0, 1], Db.GetErrandStops().Select(s => s.SortOrder));
    }

    [Fact]
    public async Task A_shopping_item_shows_its_cheapest_price_and_its_products_picture()
    {
        var profile = Path.Combine(Path.GetTempPath(), $"cynovo-shop-{Guid.NewGuid():N}");
        // Switches to a new non-live profile folder under the temp path, deleted at the end of the
        // test.
        AppPaths.UseProfile(profile, isLive: false);
        // The two receipts spell the milk line differently, and the item "Whole milk" must match
        // both.
        Db.InsertReceipt(new Receipt { Store = "Food Lion", PurchasedAt = new DateTime(2026, 3, 1), Total = 3.59m,
            Items = { new ReceiptItem { Name = "MILK WHOLE 1 GAL", LineTotal = 3.59m } } });
        Db.InsertReceipt(new Receipt { Store = "Lidl", PurchasedAt = new DateTime(2026, 3, 5), Total = 3.29m,
            Items = { new ReceiptItem { Name = "WHOLE MILK", LineTotal = 3.29m } } });
        await using var host = await StubHost.StartAsync();
        Db.SetSetting("ProductSearchUrl", host.Url);

        var shopping = new ShoppingViewModel(Db) { NewItem = "Whole milk" };
        await shopping.AddCommand.ExecuteAsync(null);
        var row = Assert.Single(shopping.Rows);
        // Offers are listed cheapest first: Lidl at 3.29, then Food Lion at 3.59.
        Assert.Equal(["Lidl", "Food Lion"], row.Offers.Select(o => o.Store));
        Assert.Contains("3.29 at Lidl", row.BestPrice);
        Assert.Equal("Whole Milk · Horizon Organic", row.Product);
        // The picture written to disk must hold exactly the bytes of the stub server's
        // product.png.
        Assert.Equal(File.ReadAllBytes(Path.Combine(StubServer.DataFolder, "product.png")), File.ReadAllBytes(row.Picture!));

        row.Done = true;   // saved at once
        await shopping.ClearDoneCommand.ExecuteAsync(null);
        // Clearing done items deletes the row from the database, not just from Rows.
        Assert.Empty(Db.GetShoppingItems());
        Directory.Delete(profile, true);
    }
}
