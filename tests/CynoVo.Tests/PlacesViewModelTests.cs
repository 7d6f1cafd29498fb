using CynoVo.Data;
using CynoVo.ViewModels;
using Xunit;

namespace CynoVo.Tests;

/// <summary>The gas and errands pages, through their view models on a real Db and the stand-in map hosts.</summary>
public class PlacesViewModelTests : IDisposable
{
    private readonly TempDb _t = new();
    private Db Db => _t.Db;
    public void Dispose() => _t.Dispose();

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

        Assert.Equal(["Exxon / Mobil", "Costco", "Shell", "Wawa"], gas.Rows.Select(r => r.Station.Brand));
        Assert.True(gas.Rows[0].IsCheapest);
        Assert.Contains("Exxon / Mobil", gas.CheapestSummary);
        Assert.Equal(4, new GasViewModel(Db).Rows.Count);

        gas.DeleteStationCommand.Execute(gas.Rows[0]);
        Assert.Equal("Costco", Assert.Single(gas.Rows, r => r.IsCheapest).Station.Brand);
    }

    [Fact]
    public async Task Errand_stops_are_added_reordered_and_routed_from_home()
    {
        await using var host = await StubHost.StartAsync();
        foreach (var setting in new[] { "GeocoderUrl", "OverpassUrl", "RouterUrl" }) Db.SetSetting(setting, host.Url);
        var errands = new ErrandsViewModel(Db) { Zip = "27601" };
        string? map = null;
        errands.MapUpdated += json => map = json;

        await errands.BuildRouteCommand.ExecuteAsync(null);
        Assert.Equal("Add at least one stop to route.", errands.RouteStatus);

        errands.AddStop("Lidl", "");
        errands.NewStop = "food lion";
        errands.AddNewStopCommand.Execute(null);   // a known chain takes its catalog name
        errands.AddStop("Nowhere Emporium", "");
        errands.MoveUpCommand.Execute(errands.Rows[1]);
        Assert.Equal(["Food Lion", "Lidl", "Nowhere Emporium"], new ErrandsViewModel(Db).Rows.Select(r => r.Label));
        errands.Rows[2].Done = true;               // saved at once; a done stop is not routed

        await errands.BuildRouteCommand.ExecuteAsync(null);
        Assert.StartsWith("Route ready", errands.RouteStatus);
        Assert.Equal(2, errands.RouteLegs.Count);
        Assert.Contains("Home → Food Lion", errands.RouteLegs[0]);
        Assert.Contains("Food Lion → Lidl", errands.RouteLegs[1]);
        Assert.Contains("\"legs\"", map);

        errands.ClearDoneCommand.Execute(null);
        Assert.Equal([0, 1], Db.GetErrandStops().Select(s => s.SortOrder));
    }
}
