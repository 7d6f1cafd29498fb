/*
 * Tests the places services (GeoService, RouteService, ProductImageService and PriceBook) along
 * with the gas and store catalogs. They run against a local StubHost whose URL replaces the
 * geocoder, Overpass, router and product search settings. Several tests shut the host down and
 * call again, so a repeated answer has to come from the service's cache. The class belongs to the
 * AppPaths collection, and the picture test points the profile at a temporary folder that it
 * deletes at the end.
 */
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CynoVo.Stubs;
using Xunit;

namespace CynoVo.Tests;

/// <summary>Errands, gas and shopping: the places services against the stand-in map and product hosts.</summary>
[Collection("AppPaths")]
public class PlacesTests : IDisposable
{
    private readonly TempDb _t = new();
    private Db Db => _t.Db;
    public void Dispose() => _t.Dispose();

    /// <summary>
    /// All four external service URLs point at one host, so a single StubHost answers geocoding,
    /// store lookup, routing and product search.
    /// </summary>
    private void PointAt(string url)
    {
        foreach (var setting in new[] { "GeocoderUrl", "OverpassUrl", "RouterUrl", "ProductSearchUrl" })
            Db.SetSetting(setting, url);
    }

    [Fact]
    public async Task Geocoding_finds_a_place_and_the_nearest_store_then_reuses_the_cached_answer()
    {
        var geo = new GeoService(Db);
        GeoPoint? home;
        await using (var host = await StubHost.StartAsync())
        {
            PointAt(host.Url);
            home = await geo.GeocodeAsync("27601, USA");
            Assert.Equal((35.7772, -78.6375), (home!.Lat, home.Lon));
            // Two Harris Teeters lie within 5 miles; the nearer is picked.
            Assert.StartsWith("Harris Teeter, 1200 Glenwood", (await geo.SearchNearAsync("Harris Teeter", home, 5))!.Label);
            // Nothing in the box: the wider search still finds it.
            Assert.StartsWith("Durham", (await geo.SearchNearAsync("Durham", home, 5))!.Label);
        }
        Assert.Equal(home, await geo.GeocodeAsync("27601, USA"));   // the host is gone: from the cache
        // A query never asked while the host was up has no cached answer, so with the host gone it
        // yields null.
        Assert.Null(await geo.GeocodeAsync("27603, USA"));
    }

    [Fact]
    public async Task Store_search_keeps_to_the_chosen_categories_and_the_radius()
    {
        await using var host = await StubHost.StartAsync();
        PointAt(host.Url);
        var geo = new GeoService(Db);
        var home = new GeoPoint(35.7772, -78.6375, "Home");
        // Only two categories are searched, so stores of other kinds inside the radius are left
        // out.
        var cats = StoreCatalog.Categories.Where(c => c.Name is "Supermarkets" or "Pharmacy & Health").ToList();

        var stores = await geo.FindStoresAsync(home, 10, cats);
        // The Durham Food Lion is too far; the bakery, hardware store and fuel station are other categories.
        Assert.Equal(["CVS Pharmacy", "Food Lion", "Harris Teeter", "Harris Teeter", "Lidl", "Trader Joe's", "Walgreens", "Walmart Supercenter"],
            stores.Select(s => s.Name).Order());
        // The store's Brand field maps back to a catalog entry whose name is shorter than the
        // store's label.
        Assert.Equal("Walmart", StoreCatalog.Match(stores.Single(s => s.Name == "Walmart Supercenter").Brand)?.Name);
        // Shrinking the radius to 1.2 miles and keeping just the first category leaves one store.
        Assert.Equal("Food Lion", Assert.Single(await geo.FindStoresAsync(home, 1.2, cats.Take(1).ToList())).Name);

        var joes = Assert.Single(await geo.FindBrandNearAsync("trader joe's", home, 5));
        // A lower-case brand query still finds the store, named as the map data spells it.
        Assert.Equal(new GeoPoint(35.813, -78.67, "Trader Joe's"), joes);
    }

    [Fact]
    public async Task A_route_runs_through_every_stop_and_falls_back_to_straight_lines()
    {
        var stops = new List<GeoPoint>
        {
            new(35.7772, -78.6375, "Home"), new(35.7890, -78.6500, "Food Lion"),
            new(35.7600, -78.6200, "Lidl"), new(35.7800, -78.6420, "CVS"),
        };
        var routes = new RouteService(Db);
        RouteResult? route;
        await using (var host = await StubHost.StartAsync())
        {
            PointAt(host.Url);
            route = await routes.GetRouteAsync(stops);
        }
        // Four stops make three legs.
        Assert.Equal(3, route!.Legs.Count);
        for (int i = 0; i < 3; i++)
        {
            var (a, b) = (stops[i], stops[i + 1]);
            var leg = route.Legs[i];
            // Each leg first runs north or south along the start's longitude, then east or west
            // along the end's latitude, and its miles are the two runs added together.
            Assert.Equal([(a.Lat, a.Lon), (b.Lat, a.Lon), (b.Lat, b.Lon)], leg.Geometry);   // along the street grid
            var corner = new GeoPoint(b.Lat, a.Lon, "");
            Assert.Equal(RouteService.HaversineMiles(a, corner) + RouteService.HaversineMiles(corner, b), leg.Miles, 2);
            // Minutes assume 35 mph, miles / 35 × 60, so a 1-mile leg takes about 1.7 minutes.
            Assert.Equal(leg.Miles / 35 * 60, leg.Minutes, 1);
        }
        Assert.Equal(route.Legs.Select(l => l.Miles), (await routes.GetRouteAsync(stops))!.Legs.Select(l => l.Miles));   // cached

        // Three stops were never routed, so with no host there is no cached route and the call
        // returns null.
        Assert.Null(await routes.GetRouteAsync(stops.Take(3).ToList()));   // the router is down
        var estimate = RouteService.StraightLineFallback(stops);
        Assert.Equal(3, estimate.Legs.Count);
        // One degree of latitude at the equator measures about 69.09 miles by the haversine
        // formula.
        Assert.Equal(69.09, RouteService.HaversineMiles(new(0, 0, ""), new(1, 0, "")), 2);
        // A fallback leg is the straight haversine distance between its two stops, with no grid
        // corner.
        Assert.Equal(RouteService.HaversineMiles(stops[1], stops[2]), estimate.Legs[1].Miles);
        // The expected factors are 1.35 at 8:00, 1.15 at noon and 1.0 at 23:00 on one day, and 1.1
        // at 17:00 five days later.
        Assert.Equal([1.35, 1.15, 1.0, 1.1], new[] { new DateTime(2026, 3, 2, 8, 0, 0), new DateTime(2026, 3, 2, 12, 0, 0),
            new DateTime(2026, 3, 2, 23, 0, 0), new DateTime(2026, 3, 7, 17, 0, 0) }.Select(RouteService.TrafficFactor));
    }

    [Fact]
    public void A_gas_brand_brings_its_program_and_discount_to_the_effective_price()
    {
        var kroger = GasBrandCatalog.Brands.Single(b => b.Brand == "Kroger Fuel");
        Db.SaveGasStation(new GasStation { Brand = kroger.Brand, Name = "Kroger", PricePerGal = 3.299m,
            Program = kroger.Program, DiscountCents = kroger.TypicalDiscountCents });
        var station = Assert.Single(Db.GetGasStations());
        // The effective price is the pump price less the discount in cents: 3.299 - 0.10 = 3.199.
        Assert.Equal(("Kroger Fuel Points", 3.199m), (station.Program, station.EffectivePrice));
    }

    [Fact]
    public async Task A_products_picture_is_found_and_kept_for_later()
    {
        var profile = Path.Combine(Path.GetTempPath(), $"cynovo-places-{Guid.NewGuid():N}");
        AppPaths.UseProfile(profile, isLive: false);
        var products = new ProductImageService(Db);
        List<ProductOption> found;
        await using (var host = await StubHost.StartAsync())
        {
            PointAt(host.Url);
            found = await products.SearchAsync("Milk");
        }
        Assert.Equal([("Whole Milk", "Horizon Organic"), ("2% Reduced Fat Milk", "Great Value")], found.Select(p => (p.Name, p.Brand)));
        // The saved picture must be byte-for-byte the file the host served.
        Assert.Equal(File.ReadAllBytes(Path.Combine(StubServer.DataFolder, "product.png")), File.ReadAllBytes(found[0].ImagePath!));
        // A lower-case query hits the same cache entry once the host is gone, pictures included.
        Assert.Equal(found, await products.SearchAsync("milk"));   // the host is gone: cached answer and pictures
        Directory.Delete(profile, true);
    }

    [Fact]
    public void The_price_book_offers_each_stores_latest_price_cheapest_first()
    {
        void Buy(string store, int day, string item, decimal price) => Db.InsertReceipt(new Receipt
        {
            Store = store, PurchasedAt = new DateTime(2026, 3, day), Total = price,
            Items = { new ReceiptItem { Name = item, LineTotal = price } },
        });
        Buy("Food Lion", 1, "MILK 1 GAL", 3.19m);
        Buy("Food Lion", 8, "Milk, Whole 1 Gal", 3.59m);   // newer, so it stands though dearer
        Buy("Lidl", 5, "WHOLE MILK", 3.29m);
        Buy("Lidl", 5, "BUTTER", 4.00m);

        var book = new PriceBook(Db);
        // Differently spelled lines all match the query, and the butter line does not. Each store
        // offers only its newest matching line, so 3.59 stands over the same store's older 3.19,
        // and offers sort cheapest first.
        Assert.Equal([("Lidl", 3.29m), ("Food Lion", 3.59m)], book.OffersFor("Whole milk").Select(o => (o.Store, o.Price)));
        Assert.Equal("Lidl", book.Cheapest("milk 2 gal")!.Store);
        // A query made only of size words matches no item.
        Assert.Null(book.Cheapest("2 GAL"));
    }
}
