/*
 * Tests the Db store methods against a fresh SQLite file for each test. They cover schema
 * creation, settings and cache, documents, accounts and ledger, planning data, widget tiles,
 * planner cells, gas stations and errands, and merchant rules. They also cover the sync
 * bookkeeping: update stamps, tombstones and incoming rows. Each test writes through some Db
 * methods and reads back through others. The sync tests use a second TempDb as another install,
 * and its ChangedSince rows are applied here with ApplyIncoming.
 */
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace CynoVo.Tests;

/// <summary>The stores the jobs use, through a real Db on a new file.</summary>
public class DataTests : IDisposable
{
    private readonly TempDb _t = new();
    private Db Db => _t.Db;
    public void Dispose() => _t.Dispose();

    [Fact]
    public void Init_creates_every_table_and_can_run_again()
    {
        Db.Init();   // a second start changes nothing and does not throw
        // A separate connection to the same file reads sqlite_master, so the check sees what is on
        // disk.
        using var conn = new SqliteConnection($"Data Source={_t.File}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table';";
        var tables = new HashSet<string>();
        using (var r = cmd.ExecuteReader()) while (r.Read()) tables.Add(r.GetString(0));
        // Every synced table and each listed table must be present after Init has run twice.
        foreach (var t in Models.Sync.SyncSchema.SyncedTables.Concat(["Settings", "GeoCache", "MerchantRules",
                     "ClassifierTokens", "DocTags", "DocFields", "Tombstones", "WatchdogSent", "Alerts",
                     "TransactionInstances", "VendorAliases", "LearnedItems"]))
            Assert.Contains(t, tables);
    }

    [Fact]
    public void Settings_and_cache_round_trip()
    {
        // The default is returned when the key is absent; a second SetSetting replaces the first
        // value.
        Assert.Equal("none", Db.GetSetting("k", "none"));
        Db.SetSetting("k", "a");
        Db.SetSetting("k", "b");
        Assert.Equal("b", Db.GetSetting("k", "none"));

        // With nothing stored, GetCache returns null.
        Assert.Null(Db.GetCache("geo", TimeSpan.FromDays(1)));
        Db.SetCache("geo", "{}");
        Assert.Equal("{}", Db.GetCache("geo", TimeSpan.FromDays(1)));
    }

    [Fact]
    public void Documents_round_trip_with_their_ranges()
    {
        var receipt = new Receipt { Store = "Corner Shop", PurchasedAt = new DateTime(2026, 3, 2, 10, 0, 0), Total = 9.5m,
            Items = { new ReceiptItem { Name = "MILK", Quantity = 2, LineTotal = 5m }, new ReceiptItem { Name = "BREAD", LineTotal = 4.5m } } };
        Db.InsertReceipt(receipt);
        Db.InsertIncome(new Income { Source = "Acme", Net = 2000m, ReceivedAt = new DateTime(2026, 3, 1) });
        Db.InsertIncome(new Income { Source = "Acme", Net = 2100m, ReceivedAt = new DateTime(2026, 4, 1) });
        Db.InsertStatement(new Statement { Institution = "First Bank", ClosingBalance = 1234m, StatementDate = new DateTime(2026, 3, 31) });

        var read = Assert.Single(Db.GetReceipts());
        Assert.Equal(["MILK", "BREAD"], read.Items.Select(i => i.Name));
        // GetIncomes returns the newest first: the April 2100 comes before the March 2000.
        Assert.Equal(2100m, Db.GetIncomes().First().Net);   // newest first
        // The range 1 March to 1 April returns only the 1 March income, so the end date is left
        // out.
        Assert.Equal(2000m, Assert.Single(Db.GetIncomes(new DateTime(2026, 3, 1), new DateTime(2026, 4, 1))).Net);
        Assert.Equal(1234m, Assert.Single(Db.GetStatements()).ClosingBalance);

        // The match ignores case and surrounding spaces, and a time later on the same date still
        // counts; the next day does not.
        Assert.True(Db.HasLikelyDuplicate(" corner shop", 9.5m, new DateTime(2026, 3, 2, 18, 0, 0)));
        Assert.False(Db.HasLikelyDuplicate("Corner Shop", 9.5m, new DateTime(2026, 3, 3)));
        // MILK has a line total of 5 for a quantity of 2, so its price is 2.5.
        Assert.Equal(2.5m, Db.GetPriceObservations().Single(o => o.Item == "MILK").Price);   // line total over quantity
        // Recent documents span all kinds: one receipt, two incomes and one statement make 4.
        Assert.Equal(4, Db.GetRecentDocuments(10).Count);
    }

    [Fact]
    public void Accounts_and_ledger_entries_round_trip()
    {
        var id = Db.InsertAccount(new Account { Name = "Everyday", Kind = AccountKind.Checking, Balance = 500m });
        Db.InsertLedgerEntry(new LedgerEntry { AccountId = id, PostedAt = new DateTime(2026, 3, 5), Amount = -42m,
            Description = "GROCER", SourceKind = LedgerSource.Csv, SourceRef = "csv:1" });

        Assert.Equal(AccountKind.Checking, Assert.Single(Db.GetAccounts()).Kind);
        var entry = Assert.Single(Db.GetLedgerEntries());
        Assert.Equal(-42m, entry.Amount);
        Assert.Equal(LedgerSource.Csv, entry.SourceKind);
        // An entry can be found by its SourceRef.
        Assert.NotNull(Db.GetLedgerEntryBySourceRef("csv:1"));
    }

    [Fact]
    public void Planning_stores_round_trip()
    {
        // The CustomDays text is read back as a CustomSchedule whose Repeat is Monthly.
        Db.SaveBill(new Bill { Name = "Rent", Amount = 1200m, Cadence = Cadence.Custom, CustomDays = "Monthly:2026-01-15" });
        Db.SaveBudget(new Budget { Category = "Dining", MonthlyLimit = 300m });
        Db.SaveGoal(new Goal { Name = "Trip", Target = 2000m });

        var bill = Assert.Single(Db.GetBills());
        Assert.Equal(Cadence.Custom, bill.Cadence);
        Assert.Equal(CustomRepeat.Monthly, bill.CustomSchedule.Repeat);
        // Budgets and goals saved without a scope are read back under "Personal".
        Assert.Equal(300m, Assert.Single(Db.GetBudgets("Personal")).MonthlyLimit);
        Assert.Equal("Trip", Assert.Single(Db.GetGoals("Personal")).Name);
    }

    [Fact]
    public void Widget_tiles_keep_their_page_order_and_shape()
    {
        var a = new WidgetTile { PageKey = "Dash:1", MetricId = "spend", Visual = VisualType.Donut, Width = TileWidth.Wide, Height = TileHeight.Tall };
        var b = new WidgetTile { PageKey = "Dash:1", MetricId = "income", Kind = WidgetKind.Content, SortOrder = 1 };
        Db.SaveWidgetTile(a);
        Db.SaveWidgetTile(b);
        // A tile on another page shows that reads and deletes stay within one PageKey.
        Db.SaveWidgetTile(new WidgetTile { PageKey = "Dash:2" });
        // Saving b before a reorders them, so income now comes first even though spend was saved
        // first.
        Db.SaveWidgetOrder([b, a]);

        var tiles = Db.GetWidgetTiles("Dash:1");
        Assert.Equal(["income", "spend"], tiles.Select(t => t.MetricId));
        Assert.Equal((VisualType.Donut, TileWidth.Wide, TileHeight.Tall), (tiles[1].Visual, tiles[1].Width, tiles[1].Height));
        Assert.Equal(WidgetKind.Content, tiles[0].Kind);

        Db.DeleteWidgetTilesFor("Dash:1");
        Assert.Empty(Db.GetWidgetTiles("Dash:1"));
        Assert.Single(Db.GetWidgetTiles("Dash:2"));
    }

    [Fact]
    public void Planner_entries_and_paydays_replace_their_cell()
    {
        var monday = new DateTime(2026, 3, 2);
        // Same date and category: the second upsert replaces the first, so 35 is kept.
        Db.UpsertPlannerEntry(new PlannerEntry { Date = monday.AddDays(1), Category = "Food", Amount = 20m });
        Db.UpsertPlannerEntry(new PlannerEntry { Date = monday.AddDays(1), Category = "Food", Amount = 35m });
        // Seven days on is outside the range that ends at monday plus seven days, so the week
        // holds one entry.
        Db.UpsertPlannerEntry(new PlannerEntry { Date = monday.AddDays(7), Category = "Food", Amount = 5m });
        var week = Db.GetPlannerEntries("Personal", monday, monday.AddDays(7));
        Assert.Equal(35m, Assert.Single(week).Amount);

        Db.UpsertPaydaySchedule(new PaydaySchedule { Source = "Acme", Cadence = PayCadence.Weekly, AnchorDate = monday });
        // One schedule per source: the Monthly schedule replaces the Weekly one.
        Db.UpsertPaydaySchedule(new PaydaySchedule { Source = "Acme", Cadence = PayCadence.Monthly, AnchorDate = monday });
        Assert.Equal(PayCadence.Monthly, Assert.Single(Db.GetPaydaySchedules("Personal")).Cadence);
    }

    [Fact]
    public void Gas_stations_and_errand_stops_round_trip()
    {
        var station = new GasStation { Brand = "Fuel Co", Name = "Main St", Zip = "10001", PricePerGal = 3.499m, DiscountCents = 10m };
        Db.SaveGasStation(station);
        station.PricePerGal = 3.299m;
        // Saving the same object again updates its row instead of adding one. The effective price
        // is 3.299 less 10 cents, which is 3.199.
        Db.SaveGasStation(station);
        Assert.Equal(3.199m, Assert.Single(Db.GetGasStations()).EffectivePrice);

        Db.SaveErrandStop(new ErrandStop { Label = "Bank", SortOrder = 1, Lat = 40.7, Lon = -74.0 });
        Db.SaveErrandStop(new ErrandStop { Label = "Post office", SortOrder = 0 });
        var stops = Db.GetErrandStops();
        // Stops come back by SortOrder, not in the order they were saved.
        Assert.Equal(["Post office", "Bank"], stops.Select(s => s.Label));
        Assert.Equal(40.7, stops[1].Lat);
        Db.DeleteErrandStop(stops[0].Id);
        Assert.Single(Db.GetErrandStops());
    }

    [Fact]
    public void Merchant_rules_keep_scope_and_category_apart()
    {
        Db.SetMerchantCategory("Corner Shop", "Groceries");
        // Setting a category does not set a scope, and scope lookup ignores case.
        Assert.Null(Db.GetMerchantScope("corner shop"));
        Db.SetMerchantScope("Corner Shop", "Business");
        Assert.Equal("Business", Db.GetMerchantScope("corner shop"));
        Assert.Equal("Groceries", Db.GetMerchantCategories()["Corner Shop"]);
    }

    [Fact]
    public void Writes_are_stamped_and_deletes_leave_tombstones()
    {
        var id = Db.SaveGasStation(new GasStation { Brand = "A", Name = "A", Zip = "1" });
        // Never as the since-stamp returns every row, each with a GUID uuid and an UpdatedAt that
        // SyncClock can parse.
        var first = Assert.Single(Db.ChangedSince("GasStations", SyncClock.Never, 10, 0));
        Assert.True(Guid.TryParse(first.Uuid, out _));
        Assert.True(SyncClock.TryParse(first.UpdatedAt, out _));

        // A short pause so the next stamp is strictly later than the first.
        Thread.Sleep(5);
        Db.SaveGasStation(new GasStation { Id = id, Brand = "B", Name = "A", Zip = "1" });
        var second = Assert.Single(Db.ChangedSince("GasStations", SyncClock.Never, 10, 0));
        // An update keeps the row's uuid and moves its stamp forward.
        Assert.Equal(first.Uuid, second.Uuid);
        Assert.True(SyncClock.IsNewer(second.UpdatedAt, first.UpdatedAt));

        Db.DeleteGasStation(id);
        // The delete leaves a tombstone naming the table and the row's uuid.
        var tomb = Assert.Single(Db.TombstonesSince(SyncClock.Never));
        Assert.Equal(("GasStations", first.Uuid), (tomb.TableName, tomb.RowUuid));
    }

    [Fact]
    public void A_row_from_another_install_applies_once_and_its_delete_leaves_no_tombstone()
    {
        using var other = new TempDb();
        other.Db.SaveGasStation(new GasStation { Brand = "Far", Name = "Far", Zip = "2" });
        var row = Assert.Single(other.Db.ChangedSince("GasStations", SyncClock.Never, 10, 0));

        // The first apply inserts the row; applying the same stamp again is NotNewer and changes
        // nothing.
        Assert.Equal(Db.ApplyResult.Inserted, Db.ApplyIncoming("GasStations", row.Uuid, row.UpdatedAt, row.Values));
        Assert.Equal(Db.ApplyResult.NotNewer, Db.ApplyIncoming("GasStations", row.Uuid, row.UpdatedAt, row.Values));
        Assert.Equal("Far", Assert.Single(Db.GetGasStations()).Brand);
        Assert.Empty(Db.TombstonesSince(SyncClock.Never));   // applying is not a local change to send back

        // A delete by uuid removes the applied row without writing a tombstone.
        Assert.True(Db.DeleteByUuid("GasStations", row.Uuid));
        Assert.Empty(Db.GetGasStations());
        Assert.Empty(Db.TombstonesSince(SyncClock.Never));
    }

    [Fact]
    public void A_planner_cell_from_another_install_merges_onto_the_local_one()
    {
        using var other = new TempDb();
        var day = new DateTime(2026, 3, 3);
        Db.UpsertPlannerEntry(new PlannerEntry { Date = day, Category = "Food", Amount = 10m });
        // The pause makes the other install's stamp the newer one.
        Thread.Sleep(5);
        other.Db.UpsertPlannerEntry(new PlannerEntry { Date = day, Category = "Food", Amount = 25m });
        var row = Assert.Single(other.Db.ChangedSince("PlannerEntries", SyncClock.Never, 10, 0));

        // The incoming row has its own uuid but the same date and category, so it merges onto the
        // local cell. Being newer, its 25 replaces the local 10.
        Assert.Equal(Db.ApplyResult.Merged, Db.ApplyIncoming("PlannerEntries", row.Uuid, row.UpdatedAt, row.Values));
        Assert.Equal(25m, Assert.Single(Db.GetPlannerEntries("Personal", day, day.AddDays(1))).Amount);
    }
}
