/*
 * Reads and writes the app's smaller SQLite tables: settings, a time-stamped fetch cache, incomes,
 * name definitions and document tags, cards, widget tiles, planner and payday rows, gas stations,
 * errand stops, shopping items, receipt-derived lookups, merchant rules, classifier tokens and a
 * connection log. Every public method opens its own connection through Open, runs parameterized
 * SQL and maps each row by hand into a model object, so no connection or reader outlives a call.
 * The four Save methods share one rule: an Id of 0 inserts, any other Id updates, and the
 * resulting Id is written back onto the object passed in. The upserts rely on ON CONFLICT keys, so
 * saving the same key again replaces the row instead of adding one. Writes that touch many rows
 * run in one transaction, so they land whole or not at all.
 */
using CynoVo.Models;
using Microsoft.Data.Sqlite;

namespace CynoVo.Data;

/// <summary>
/// Settings, caches and the smaller stores: definitions and document tags, cards, widget tiles,
/// planner entries, paydays, gas stations, errand stops, shopping items, merchant rules and classifier tokens.
/// </summary>
public partial class Db
{
    /// <summary>Runs one statement whose only parameter is <c>$id</c>.</summary>
    private void Exec(string sql, long id)
    {
        // A fresh connection per call, as in every method here, so this helper can be used from
        // any of them without sharing state.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    // ---- settings and the fetch cache ---------------------------------------------

    /// <summary>The stored value, or <paramref name="fallback"/> when the key was never set.</summary>
    public string GetSetting(string key, string fallback)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM Settings WHERE Key = $k;";
        cmd.Parameters.AddWithValue("$k", key);
        // ExecuteScalar gives null when no row matches, and a stored NULL comes back as DBNull,
        // which `as string` also turns into null, so both cases yield the fallback.
        return cmd.ExecuteScalar() as string ?? fallback;
    }

    public void SetSetting(string key, string value)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO Settings (Key, Value) VALUES ($k, $v) ON CONFLICT (Key) DO UPDATE SET Value = excluded.Value;";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>A cached answer no older than <paramref name="maxAge"/>, or null.</summary>
    public string? GetCache(string key, TimeSpan maxAge)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Json FROM GeoCache WHERE Key = $k AND FetchedAt >= $since;";
        cmd.Parameters.AddWithValue("$k", key);
        // Freshness is tested in SQL: with a maxAge of one hour, a row fetched 90 minutes ago
        // fails FetchedAt >= now minus one hour, and the call returns null as if nothing were
        // cached. Stale rows are not deleted here; the next SetCache for the key overwrites them.
        cmd.Parameters.AddWithValue("$since", Iso(DateTime.Now - maxAge));
        return cmd.ExecuteScalar() as string;
    }

    public void SetCache(string key, string json)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Storing the key again replaces both the JSON and the timestamp, which restarts that
        // entry's age for GetCache.
        cmd.CommandText = @"INSERT INTO GeoCache (Key, Json, FetchedAt) VALUES ($k, $j, $at)
ON CONFLICT (Key) DO UPDATE SET Json = excluded.Json, FetchedAt = excluded.FetchedAt;";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$j", json);
        cmd.Parameters.AddWithValue("$at", Iso(DateTime.Now));
        cmd.ExecuteNonQuery();
    }

    // ---- incomes ------------------------------------------------------------------

    /// <summary>Incomes received in the half-open range, newest first; a null bound is open.</summary>
    public List<Income> GetIncomes(DateTime? from = null, DateTime? to = null)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // A null bound is passed as DBNull, which makes its `IS NULL` test true and disables that
        // side of the filter. With both bounds null, every income is returned.
        cmd.CommandText = @"SELECT * FROM Incomes
WHERE ($from IS NULL OR ReceivedAt >= $from)
  AND ($to   IS NULL OR ReceivedAt <  $to)
ORDER BY ReceivedAt DESC;";
        cmd.Parameters.AddWithValue("$from", from.HasValue ? Iso(from.Value) : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$to", to.HasValue ? Iso(to.Value) : (object)DBNull.Value);
        // Net and BaseRate in GetCards are read with GetDouble and a cast, not through Dec, so a
        // NULL in those columns would throw while reading instead of producing a value.
        using var r = cmd.ExecuteReader();
        var list = new List<Income>();
        while (r.Read()) list.Add(new Income
        {
            Id = r.GetInt64(r.GetOrdinal("Id")),
            Source = r.GetString(r.GetOrdinal("Source")),
            DocType = r.GetString(r.GetOrdinal("DocType")),
            ReceivedAt = ParseIso(r.GetString(r.GetOrdinal("ReceivedAt"))),
            Gross = Dec(r, "Gross"),
            Net = (decimal)r.GetDouble(r.GetOrdinal("Net")),
            TaxFederal = Dec(r, "TaxFederal"),
            TaxState = Dec(r, "TaxState"),
            TaxSocialSecurity = Dec(r, "TaxSocialSecurity"),
            TaxMedicare = Dec(r, "TaxMedicare"),
            TaxOther = Dec(r, "TaxOther"),
            Scope = r.GetString(r.GetOrdinal("Scope")),
            ImagePath = Str(r, "ImagePath"),
            RawText = Str(r, "RawText"),
            Tags = Str(r, "Tags") ?? "",
            CustomFields = Str(r, "CustomFields") ?? "",
            CreatedAt = ParseIso(r.GetString(r.GetOrdinal("CreatedAt"))),
        });
        return list;
    }

    // ---- name definitions (Tags, FieldDefs, ItemCategories) and document tags --------

    public List<TagDef> GetDefs(string table)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // A table name cannot be a SQL parameter, so it is passed through DefTable and then
        // spliced into the text. The NOCASE collation sorts names regardless of letter case.
        cmd.CommandText = $"SELECT Id, Name, ParentId FROM {DefTable(table)} ORDER BY Name COLLATE NOCASE;";
        using var r = cmd.ExecuteReader();
        var list = new List<TagDef>();
        while (r.Read())
            list.Add(new TagDef { Id = r.GetInt64(0), Name = r.GetString(1), ParentId = r.IsDBNull(2) ? null : r.GetInt64(2) });
        return list;
    }

    /// <summary>The id of the definition with this name under this parent, made if it is new.</summary>
    public long EnsureDef(string table, string name, long? parentId)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        // The name is trimmed here before the lookup-or-insert overload runs, and the transaction
        // makes that lookup and the possible insert commit together.
        var id = EnsureDef(conn, tx, table, name.Trim(), parentId);
        tx.Commit();
        return id;
    }

    public void RenameDef(string table, long id, string name)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Trimmed like EnsureDef, so renaming to a padded name stores the same text EnsureDef
        // would match.
        cmd.CommandText = $"UPDATE {DefTable(table)} SET Name = $n WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$n", name.Trim());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Deletes a definition; its children go with it through the ParentId cascade.</summary>
    public void DeleteDef(string table, long id) => Exec($"DELETE FROM {DefTable(table)} WHERE Id = $id;", id);

    public List<long> GetDocTagIds(string kind, long docId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Tags are keyed by document kind and id together, so the same numeric id under two kinds
        // keeps separate tag sets.
        cmd.CommandText = "SELECT TagId FROM DocTags WHERE DocKind = $k AND DocId = $d;";
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.Parameters.AddWithValue("$d", docId);
        using var r = cmd.ExecuteReader();
        var list = new List<long>();
        while (r.Read()) list.Add(r.GetInt64(0));
        return list;
    }

    /// <summary>Replaces the tags on one document.</summary>
    public void SetDocTags(string kind, long docId, IEnumerable<long> tagIds)
    {
        // The delete and the inserts share one transaction. If any insert throws, the transaction
        // is disposed without Commit and the document keeps its old tags instead of being left
        // with none.
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        using (var clear = conn.CreateCommand())
        {
            clear.Transaction = tx;
            clear.CommandText = "DELETE FROM DocTags WHERE DocKind = $k AND DocId = $d;";
            clear.Parameters.AddWithValue("$k", kind);
            clear.Parameters.AddWithValue("$d", docId);
            clear.ExecuteNonQuery();
        }
        // An empty sequence leaves the document with no tags after the clear above.
        foreach (var tagId in tagIds)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // OR IGNORE turns a row that would break a table constraint into a no-op rather than
            // an error that would roll back the whole replacement.
            cmd.CommandText = "INSERT OR IGNORE INTO DocTags (DocKind, DocId, TagId) VALUES ($k, $d, $t);";
            cmd.Parameters.AddWithValue("$k", kind);
            cmd.Parameters.AddWithValue("$d", docId);
            cmd.Parameters.AddWithValue("$t", tagId);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // ---- cards ----------------------------------------------------------------------

    public List<Card> GetCards()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Cards ORDER BY Id;";
        using var r = cmd.ExecuteReader();
        var list = new List<Card>();
        while (r.Read()) list.Add(new Card
        {
            Id = r.GetInt64(r.GetOrdinal("Id")),
            Nickname = r.GetString(r.GetOrdinal("Nickname")),
            Bank = r.GetString(r.GetOrdinal("Bank")),
            Network = r.GetString(r.GetOrdinal("Network")),
            CardType = r.GetString(r.GetOrdinal("CardType")),
            Last4 = r.GetString(r.GetOrdinal("Last4")),
            CreditLimit = Dec(r, "CreditLimit"),
            RewardsProgram = Str(r, "RewardsProgram") ?? "",
            BaseRate = (decimal)r.GetDouble(r.GetOrdinal("BaseRate")),
            DiningRate = Dec(r, "DiningRate"),
            GroceryRate = Dec(r, "GroceryRate"),
            GasRate = Dec(r, "GasRate"),
            TravelRate = Dec(r, "TravelRate"),
            Notes = Str(r, "Notes") ?? "",
            CreatedAt = ParseIso(r.GetString(r.GetOrdinal("CreatedAt"))),
        });
        return list;
    }

    // ---- widget tiles -----------------------------------------------------------------

    public List<WidgetTile> GetWidgetTiles(string pageKey)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Ties in SortOrder fall back to Id, so tiles that share an order value still come out in
        // a stable sequence.
        cmd.CommandText = "SELECT * FROM WidgetTiles WHERE PageKey = $p ORDER BY SortOrder, Id;";
        cmd.Parameters.AddWithValue("$p", pageKey);
        using var r = cmd.ExecuteReader();
        var list = new List<WidgetTile>();
        // Kind and Visual are stored as enum member names. A name that no longer parses (for
        // example after an enum member is renamed) reads back as Metric or StatCard rather than
        // throwing. Width and Height are stored as their integer values and cast back directly.
        while (r.Read()) list.Add(new WidgetTile
        {
            Id = r.GetInt64(r.GetOrdinal("Id")),
            PageKey = r.GetString(r.GetOrdinal("PageKey")),
            Scope = r.GetString(r.GetOrdinal("Scope")),
            Kind = Enum.TryParse<WidgetKind>(r.GetString(r.GetOrdinal("Kind")), out var k) ? k : WidgetKind.Metric,
            ContentKey = r.GetString(r.GetOrdinal("ContentKey")),
            PrefabId = r.GetString(r.GetOrdinal("PrefabId")),
            Title = r.GetString(r.GetOrdinal("Title")),
            MetricId = r.GetString(r.GetOrdinal("MetricId")),
            Timeframe = r.GetString(r.GetOrdinal("Timeframe")),
            Visual = Enum.TryParse<VisualType>(r.GetString(r.GetOrdinal("Visual")), out var v) ? v : VisualType.StatCard,
            Width = (TileWidth)r.GetInt32(r.GetOrdinal("Width")),
            Height = (TileHeight)r.GetInt32(r.GetOrdinal("Height")),
            SortOrder = r.GetInt32(r.GetOrdinal("SortOrder")),
            NumbersOnly = r.GetInt64(r.GetOrdinal("NumbersOnly")) != 0,
        });
        return list;
    }

    /// <summary>Inserts a tile with Id 0, otherwise updates it; returns its Id.</summary>
    public long SaveWidgetTile(WidgetTile t)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Each branch ends in a SELECT, so ExecuteScalar returns the Id either way:
        // last_insert_rowid() for the new row, or the bound $id echoed back for an update.
        cmd.CommandText = t.Id == 0
            ? @"INSERT INTO WidgetTiles (Scope, PrefabId, Title, Visual, MetricId, Timeframe, Width, Height, SortOrder, NumbersOnly, PageKey, Kind, ContentKey)
VALUES ($scope, $prefab, $title, $visual, $metric, $tf, $w, $h, $order, $numbers, $page, $kind, $content);
SELECT last_insert_rowid();"
            : @"UPDATE WidgetTiles SET Scope = $scope, PrefabId = $prefab, Title = $title, Visual = $visual, MetricId = $metric,
       Timeframe = $tf, Width = $w, Height = $h, SortOrder = $order, NumbersOnly = $numbers, PageKey = $page,
       Kind = $kind, ContentKey = $content
 WHERE Id = $id;
SELECT $id;";
        cmd.Parameters.AddWithValue("$scope", t.Scope);
        cmd.Parameters.AddWithValue("$prefab", t.PrefabId);
        cmd.Parameters.AddWithValue("$title", t.Title);
        cmd.Parameters.AddWithValue("$visual", t.Visual.ToString());
        cmd.Parameters.AddWithValue("$metric", t.MetricId);
        cmd.Parameters.AddWithValue("$tf", t.Timeframe);
        // Width and Height go in as integers to match the casts in GetWidgetTiles. Visual and Kind
        // go in as names to match the TryParse calls there.
        cmd.Parameters.AddWithValue("$w", (int)t.Width);
        cmd.Parameters.AddWithValue("$h", (int)t.Height);
        cmd.Parameters.AddWithValue("$order", t.SortOrder);
        cmd.Parameters.AddWithValue("$numbers", t.NumbersOnly ? 1 : 0);
        cmd.Parameters.AddWithValue("$page", t.PageKey);
        cmd.Parameters.AddWithValue("$kind", t.Kind.ToString());
        cmd.Parameters.AddWithValue("$content", t.ContentKey);
        cmd.Parameters.AddWithValue("$id", t.Id);
        // The assignment writes the Id back onto the tile, so a tile saved once with Id 0 is
        // updated, not duplicated, the next time it is saved.
        return t.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeleteWidgetTile(long id) => Exec("DELETE FROM WidgetTiles WHERE Id = $id;", id);

    public void DeleteWidgetTilesFor(string pageKey)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM WidgetTiles WHERE PageKey = $p;";
        cmd.Parameters.AddWithValue("$p", pageKey);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Writes each tile's place in the given order as its SortOrder.</summary>
    public void SaveWidgetOrder(IEnumerable<WidgetTile> tiles)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        // Positions are renumbered from zero in enumeration order, and each tile object's
        // SortOrder is updated in memory too. Three tiles in the order C, A, B get 0, 1, 2. All
        // updates commit together.
        var order = 0;
        foreach (var tile in tiles)
        {
            tile.SortOrder = order++;
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE WidgetTiles SET SortOrder = $o WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$o", tile.SortOrder);
            cmd.Parameters.AddWithValue("$id", tile.Id);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // ---- planner entries and paydays --------------------------------------------------

    /// <summary>A scope's planner blocks dated in the half-open range, by date.</summary>
    public List<PlannerEntry> GetPlannerEntries(string scope, DateTime from, DateTime to)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Both bounds are cut to midnight first, so a call running from day 1 at 14:00 to day 8 at
        // 09:00 covers days 1 through 7 in full and excludes day 8.
        cmd.CommandText = "SELECT * FROM PlannerEntries WHERE Scope = $s AND Date >= $from AND Date < $to ORDER BY Date, Category;";
        cmd.Parameters.AddWithValue("$s", scope);
        cmd.Parameters.AddWithValue("$from", Iso(from.Date));
        cmd.Parameters.AddWithValue("$to", Iso(to.Date));
        using var r = cmd.ExecuteReader();
        var list = new List<PlannerEntry>();
        while (r.Read()) list.Add(new PlannerEntry
        {
            Id = r.GetInt64(r.GetOrdinal("Id")),
            Scope = r.GetString(r.GetOrdinal("Scope")),
            Date = ParseIso(r.GetString(r.GetOrdinal("Date"))),
            Category = r.GetString(r.GetOrdinal("Category")),
            Amount = (decimal)r.GetDouble(r.GetOrdinal("Amount")),
            CreatedAt = ParseIso(r.GetString(r.GetOrdinal("CreatedAt"))),
        });
        return list;
    }

    /// <summary>One block per scope, day and category: saving the same cell again replaces its amount.</summary>
    public long UpsertPlannerEntry(PlannerEntry e)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The ON CONFLICT target needs a uniqueness rule on (Scope, Date, Category). On conflict
        // only Amount changes, so the first save's CreatedAt stays.
        cmd.CommandText = @"INSERT INTO PlannerEntries (Scope, Date, Category, Amount, CreatedAt)
VALUES ($s, $d, $c, $a, $created)
ON CONFLICT (Scope, Date, Category) DO UPDATE SET Amount = excluded.Amount;
SELECT Id FROM PlannerEntries WHERE Scope = $s AND Date = $d AND Category = $c;";
        cmd.Parameters.AddWithValue("$s", e.Scope);
        // The time of day is dropped so that saving the same cell at different times hits the same
        // key, and the value matches the midnight-based range in GetPlannerEntries.
        cmd.Parameters.AddWithValue("$d", Iso(e.Date.Date));
        cmd.Parameters.AddWithValue("$c", e.Category);
        cmd.Parameters.AddWithValue("$a", (double)e.Amount);
        cmd.Parameters.AddWithValue("$created", Iso(e.CreatedAt));
        return e.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeletePlannerEntry(long id) => Exec("DELETE FROM PlannerEntries WHERE Id = $id;", id);

    public List<PaydaySchedule> GetPaydaySchedules(string scope)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM PaydaySchedules WHERE Scope = $s ORDER BY Source COLLATE NOCASE;";
        cmd.Parameters.AddWithValue("$s", scope);
        using var r = cmd.ExecuteReader();
        var list = new List<PaydaySchedule>();
        while (r.Read()) list.Add(new PaydaySchedule
        {
            Id = r.GetInt64(r.GetOrdinal("Id")),
            Scope = r.GetString(r.GetOrdinal("Scope")),
            Source = r.GetString(r.GetOrdinal("Source")),
            Cadence = r.GetString(r.GetOrdinal("Cadence")),
            AnchorDate = ParseIso(r.GetString(r.GetOrdinal("AnchorDate"))),
            CreatedAt = ParseIso(r.GetString(r.GetOrdinal("CreatedAt"))),
        });
        return list;
    }

    /// <summary>One schedule per scope and income source: saving it again replaces it.</summary>
    public long UpsertPaydaySchedule(PaydaySchedule s)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Saving a schedule for an existing scope and source replaces Cadence and AnchorDate but
        // keeps the original CreatedAt. The Id is fetched by key for the same reason as in
        // UpsertPlannerEntry.
        cmd.CommandText = @"INSERT INTO PaydaySchedules (Scope, Source, Cadence, AnchorDate, CreatedAt)
VALUES ($s, $src, $cad, $anchor, $created)
ON CONFLICT (Scope, Source) DO UPDATE SET Cadence = excluded.Cadence, AnchorDate = excluded.AnchorDate;
SELECT Id FROM PaydaySchedules WHERE Scope = $s AND Source = $src;";
        cmd.Parameters.AddWithValue("$s", s.Scope);
        cmd.Parameters.AddWithValue("$src", s.Source);
        cmd.Parameters.AddWithValue("$cad", s.Cadence);
        // The anchor is stored as a bare date, without its time of day.
        cmd.Parameters.AddWithValue("$anchor", Iso(s.AnchorDate.Date));
        cmd.Parameters.AddWithValue("$created", Iso(s.CreatedAt));
        return s.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeletePaydaySchedule(long id) => Exec("DELETE FROM PaydaySchedules WHERE Id = $id;", id);

    // ---- gas stations and errand stops ---------------------------------------------------

    public List<GasStation> GetGasStations()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM GasStations ORDER BY Id;";
        using var r = cmd.ExecuteReader();
        var list = new List<GasStation>();
        while (r.Read()) list.Add(new GasStation
        {
            Id = r.GetInt64(r.GetOrdinal("Id")),
            Brand = r.GetString(r.GetOrdinal("Brand")),
            Name = r.GetString(r.GetOrdinal("Name")),
            Zip = r.GetString(r.GetOrdinal("Zip")),
            PricePerGal = (decimal)r.GetDouble(r.GetOrdinal("PricePerGal")),
            PriceUpdatedAt = Str(r, "PriceUpdatedAt") is { } at ? ParseIso(at) : null,
            Program = Str(r, "Program") ?? "",
            DiscountCents = (decimal)r.GetDouble(r.GetOrdinal("DiscountCents")),
            Notes = Str(r, "Notes") ?? "",
        });
        return list;
    }

    public long SaveGasStation(GasStation g)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = g.Id == 0
            ? @"INSERT INTO GasStations (Brand, Name, Zip, PricePerGal, PriceUpdatedAt, Program, DiscountCents, Notes)
VALUES ($brand, $name, $zip, $price, $at, $program, $discount, $notes);
SELECT last_insert_rowid();"
            : @"UPDATE GasStations SET Brand = $brand, Name = $name, Zip = $zip, PricePerGal = $price, PriceUpdatedAt = $at,
       Program = $program, DiscountCents = $discount, Notes = $notes
 WHERE Id = $id;
SELECT $id;";
        cmd.Parameters.AddWithValue("$brand", g.Brand);
        cmd.Parameters.AddWithValue("$name", g.Name);
        cmd.Parameters.AddWithValue("$zip", g.Zip);
        cmd.Parameters.AddWithValue("$price", (double)g.PricePerGal);
        // A missing price time goes in as NULL. GetGasStations maps that back to a null
        // PriceUpdatedAt through the Str check.
        cmd.Parameters.AddWithValue("$at", g.PriceUpdatedAt is { } at ? Iso(at) : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$program", g.Program);
        cmd.Parameters.AddWithValue("$discount", (double)g.DiscountCents);
        cmd.Parameters.AddWithValue("$notes", g.Notes);
        cmd.Parameters.AddWithValue("$id", g.Id);
        return g.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeleteGasStation(long id) => Exec("DELETE FROM GasStations WHERE Id = $id;", id);

    /// <summary>Every stop, in route order.</summary>
    public List<ErrandStop> GetErrandStops()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM ErrandStops ORDER BY SortOrder, Id;";
        using var r = cmd.ExecuteReader();
        var list = new List<ErrandStop>();
        while (r.Read()) list.Add(new ErrandStop
        {
            Id = r.GetInt64(r.GetOrdinal("Id")),
            Label = r.GetString(r.GetOrdinal("Label")),
            Address = Str(r, "Address") ?? "",
            Lat = r.IsDBNull(r.GetOrdinal("Lat")) ? null : r.GetDouble(r.GetOrdinal("Lat")),
            Lon = r.IsDBNull(r.GetOrdinal("Lon")) ? null : r.GetDouble(r.GetOrdinal("Lon")),
            SortOrder = r.GetInt32(r.GetOrdinal("SortOrder")),
            Done = r.GetInt64(r.GetOrdinal("Done")) != 0,
        });
        return list;
    }

    public long SaveErrandStop(ErrandStop s)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // ErrandStops uses the same insert-or-update split as SaveWidgetTile. SortOrder is written
        // as given here; renumbering is left to the caller.
        cmd.CommandText = s.Id == 0
            ? @"INSERT INTO ErrandStops (Label, Address, Lat, Lon, SortOrder, Done)
VALUES ($label, $address, $lat, $lon, $order, $done);
SELECT last_insert_rowid();"
            : @"UPDATE ErrandStops SET Label = $label, Address = $address, Lat = $lat, Lon = $lon, SortOrder = $order, Done = $done
 WHERE Id = $id;
SELECT $id;";
        cmd.Parameters.AddWithValue("$label", s.Label);
        cmd.Parameters.AddWithValue("$address", s.Address);
        // Coordinates are optional: a null Lat or Lon is stored as NULL, and GetErrandStops reads
        // it back as null through its IsDBNull checks.
        cmd.Parameters.AddWithValue("$lat", (object?)s.Lat ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$lon", (object?)s.Lon ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$order", s.SortOrder);
        cmd.Parameters.AddWithValue("$done", s.Done ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", s.Id);
        return s.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeleteErrandStop(long id) => Exec("DELETE FROM ErrandStops WHERE Id = $id;", id);

    // ---- shopping items ------------------------------------------------------------------

    /// <summary>The shopping list, in the order the items were added.</summary>
    public List<ShoppingItem> GetShoppingItems()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM ShoppingItems ORDER BY Id;";
        using var r = cmd.ExecuteReader();
        var list = new List<ShoppingItem>();
        while (r.Read()) list.Add(new ShoppingItem
        {
            Id = r.GetInt64(r.GetOrdinal("Id")),
            Name = r.GetString(r.GetOrdinal("Name")),
            Quantity = (decimal)r.GetDouble(r.GetOrdinal("Quantity")),
            Done = r.GetInt64(r.GetOrdinal("Done")) != 0,
            CreatedAt = ParseIso(r.GetString(r.GetOrdinal("CreatedAt"))),
        });
        return list;
    }

    public long SaveShoppingItem(ShoppingItem s)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = s.Id == 0
            ? @"INSERT INTO ShoppingItems (Name, Quantity, Done, CreatedAt) VALUES ($name, $qty, $done, $at);
SELECT last_insert_rowid();"
            : @"UPDATE ShoppingItems SET Name = $name, Quantity = $qty, Done = $done, CreatedAt = $at WHERE Id = $id;
SELECT $id;";
        cmd.Parameters.AddWithValue("$name", s.Name);
        cmd.Parameters.AddWithValue("$qty", (double)s.Quantity);
        cmd.Parameters.AddWithValue("$done", s.Done ? 1 : 0);
        cmd.Parameters.AddWithValue("$at", Iso(s.CreatedAt));
        cmd.Parameters.AddWithValue("$id", s.Id);
        return s.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeleteShoppingItem(long id) => Exec("DELETE FROM ShoppingItems WHERE Id = $id;", id);

    // ---- receipts: prices, duplicates, recent filings ---------------------------------------

    /// <summary>
    /// The price log the receipts make: each line's unit price (its total over its quantity where no
    /// unit price was read) at its store on the day of purchase. Lines with no positive price are left out.
    /// </summary>
    public List<PriceObservation> GetPriceObservations()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The price is UnitPrice when one was read, else LineTotal divided by Quantity when
        // Quantity is above zero, else NULL. For example, a line of 3 at 5.97 with no unit price
        // gives 1.99. A NULL price fails `Price > 0`, so such lines drop out. Rows come back
        // oldest purchase first.
        cmd.CommandText = @"SELECT r.Store, i.Name,
       COALESCE(i.UnitPrice, CASE WHEN i.Quantity > 0 THEN i.LineTotal / i.Quantity END) AS Price,
       r.PurchasedAt
  FROM Items i JOIN Receipts r ON r.Id = i.ReceiptId
 WHERE Price > 0
 ORDER BY r.PurchasedAt;";
        using var r = cmd.ExecuteReader();
        var list = new List<PriceObservation>();
        while (r.Read())
            list.Add(new PriceObservation(r.GetString(0), r.GetString(1), Math.Round((decimal)r.GetDouble(2), 2), ParseIso(r.GetString(3))));
        return list;
    }

    /// <summary>Whether a receipt from the same store, for the same total, on the same day is already filed.</summary>
    public bool HasLikelyDuplicate(string store, decimal total, DateTime purchasedAt)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The store match ignores surrounding spaces and letter case, so " Shop " matches "shop".
        // The totals match within half a cent, so 12.004 counts as 12.00. The day is a half-open
        // window from midnight to the next midnight.
        cmd.CommandText = @"SELECT 1 FROM Receipts
 WHERE lower(trim(Store)) = lower(trim($store)) AND abs(Total - $total) < 0.005
   AND PurchasedAt >= $day AND PurchasedAt < $next
 LIMIT 1;";
        cmd.Parameters.AddWithValue("$store", store);
        cmd.Parameters.AddWithValue("$total", (double)total);
        cmd.Parameters.AddWithValue("$day", Iso(purchasedAt.Date));
        cmd.Parameters.AddWithValue("$next", Iso(purchasedAt.Date.AddDays(1)));
        // Any returned row means a match; LIMIT 1 stops the scan at the first one.
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>The documents filed most recently, newest first.</summary>
    public List<(string Kind, long Id, string Title, decimal Total, DateTime FiledAt)> GetRecentDocuments(int count)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The three kinds are merged with UNION ALL and sorted by the fifth column, CreatedAt,
        // newest first. Statements show ClosingBalance, else PortfolioValue, else 0. The kind
        // strings are the same ones SyncReferences.TargetOfKind maps to tables.
        cmd.CommandText = @"SELECT 'Receipt', Id, Store, Total, CreatedAt FROM Receipts
UNION ALL
SELECT 'Income', Id, Source, Net, CreatedAt FROM Incomes
UNION ALL
SELECT 'Statement', Id, Institution, COALESCE(ClosingBalance, PortfolioValue, 0), CreatedAt FROM Statements
ORDER BY 5 DESC
LIMIT $n;";
        // The count is bound as the LIMIT. Zero returns an empty list, and in SQLite a negative
        // limit means no limit.
        cmd.Parameters.AddWithValue("$n", count);
        using var r = cmd.ExecuteReader();
        var list = new List<(string, long, string, decimal, DateTime)>();
        while (r.Read())
            list.Add((r.GetString(0), r.GetInt64(1), r.GetString(2), (decimal)r.GetDouble(3), ParseIso(r.GetString(4))));
        return list;
    }

    // ---- merchant rules ------------------------------------------------------------------

    /// <summary>Merchants whose category was taught, name to category.</summary>
    public Dictionary<string, string> GetMerchantCategories()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Rows with an empty category exist only to hold a scope (see SetMerchantCategory and
        // SetMerchantScope), so they are excluded.
        cmd.CommandText = "SELECT Merchant, Category FROM MerchantRules WHERE Category <> '';";
        using var r = cmd.ExecuteReader();
        // Lookups ignore case. If two stored merchants differ only in case, the row read later
        // overwrites the earlier one in the map.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (r.Read()) map[r.GetString(0)] = r.GetString(1);
        return map;
    }

    public void SetMerchantCategory(string merchant, string category)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // A merchant taught only a category has no scope yet: '' stands for none.
        cmd.CommandText = @"INSERT INTO MerchantRules (Merchant, Scope, Category) VALUES ($m, '', $c)
ON CONFLICT (Merchant) DO UPDATE SET Category = excluded.Category;";
        cmd.Parameters.AddWithValue("$m", merchant.Trim());
        cmd.Parameters.AddWithValue("$c", category);
        cmd.ExecuteNonQuery();
    }

    /// <summary>The scope remembered for a merchant, or null.</summary>
    public string? GetMerchantScope(string merchant)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Rows whose Scope is '' are category-only entries, so they count as having no scope and
        // the call returns null.
        cmd.CommandText = "SELECT Scope FROM MerchantRules WHERE Merchant = $m COLLATE NOCASE AND Scope <> '' LIMIT 1;";
        cmd.Parameters.AddWithValue("$m", merchant.Trim());
        return cmd.ExecuteScalar() as string;
    }

    public void SetMerchantScope(string merchant, string scope)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Only Scope is replaced on conflict, which keeps any category already taught for the
        // merchant.
        cmd.CommandText = @"INSERT INTO MerchantRules (Merchant, Scope) VALUES ($m, $s)
ON CONFLICT (Merchant) DO UPDATE SET Scope = excluded.Scope;";
        cmd.Parameters.AddWithValue("$m", merchant.Trim());
        cmd.Parameters.AddWithValue("$s", scope);
        cmd.ExecuteNonQuery();
    }

    // ---- document classifier tokens --------------------------------------------------------

    /// <summary>Counts one sighting of each token under a confirmed document type.</summary>
    public void LearnTokens(IEnumerable<string> tokens, string docType)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        // Tokens are counted as given: a token that appears twice in the sequence adds 2. The
        // whole batch commits in one transaction.
        foreach (var token in tokens)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO ClassifierTokens (Token, DocType, Count) VALUES ($t, $d, 1)
ON CONFLICT (Token, DocType) DO UPDATE SET Count = Count + 1;";
            cmd.Parameters.AddWithValue("$t", token);
            cmd.Parameters.AddWithValue("$d", docType);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Every learned token with its count per document type.</summary>
    public Dictionary<string, Dictionary<string, int>> GetTokenStats()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Token, DocType, Count FROM ClassifierTokens;";
        using var r = cmd.ExecuteReader();
        var stats = new Dictionary<string, Dictionary<string, int>>();
        // Rows are grouped into token, then type, then count. For example, rows (total, Receipt,
        // 3) and (total, Income, 1) give stats["total"] = {Receipt: 3, Income: 1}. Both
        // dictionaries use the default comparer, so case matters.
        while (r.Read())
        {
            if (!stats.TryGetValue(r.GetString(0), out var counts)) stats[r.GetString(0)] = counts = new();
            counts[r.GetString(1)] = r.GetInt32(2);
        }
        return stats;
    }

    // ---- connection log ---------------------------------------------------------------------

    public void AddConnectionEvent(string connector, string host, string outcome, string detail)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO ConnectionEvents (At, Connector, Host, Outcome, Detail) VALUES ($at, $c, $h, $o, $d);";
        // Each event is stamped with the local time at which it is written, not a time supplied by
        // the caller.
        cmd.Parameters.AddWithValue("$at", Iso(DateTime.Now));
        cmd.Parameters.AddWithValue("$c", connector);
        cmd.Parameters.AddWithValue("$h", host);
        cmd.Parameters.AddWithValue("$o", outcome);
        cmd.Parameters.AddWithValue("$d", detail);
        cmd.ExecuteNonQuery();
    }
}
