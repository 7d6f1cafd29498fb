/*
 * Stores and loads receipts (with their line items) and incomes in SQLite, and holds the schema
 * helpers used when the database is set up: a one-time move of text tags and custom fields into
 * definition and join tables, find-or-create for definition rows, conditional column adds and
 * default seeding. Each public method opens its own connection through Open() and disposes it on
 * return. The private helpers instead work on a connection, and where given a transaction, that
 * the caller owns. Money and quantities are stored as doubles and dates as text through Iso and
 * ParseIso, and they are converted back on read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using CynoVo.Models;

namespace CynoVo.Data;

public partial class Db
{
    /// <summary>
    /// One-time migration: extract legacy comma-separated Tags and newline
    /// "key: value" CustomFields into the normalized structure. Runs once per
    /// database and is recorded via a Settings flag.
    /// </summary>
    private static void MigrateCommaTags(SqliteConnection conn)
    {
        // Settings key that marks the migration as done. Any row for this key, whatever its Value,
        // makes later calls return at once.
        const string flag = "meta-migrated-v1";
        using (var c = conn.CreateCommand())
        {
            c.CommandText = "SELECT Value FROM Settings WHERE Key = $k;";
            c.Parameters.AddWithValue("$k", flag);
            // ExecuteScalar yields null only when no row exists. A row whose Value is NULL comes
            // back as DBNull, which also counts as migrated.
            if (c.ExecuteScalar() != null) return; // Already migrated.
        }

        // Every tag, field and the flag row commit together. If any statement throws, the using
        // disposes the transaction without Commit, so nothing is kept and the next run starts
        // over.
        using var tx = conn.BeginTransaction();
        // Pairs each source table with the DocKind text written into the join rows, so Receipts
        // rows are stored under "Receipt" and Incomes rows under "Income".
        foreach (var (table, kind) in new[] { ("Receipts", "Receipt"), ("Incomes", "Income") })
        {
            // Gather rows first; we cannot execute other statements while a
            // reader over the same connection is open.
            var rows = new System.Collections.Generic.List<(long Id, string Tags, string Custom)>();
            using (var q = conn.CreateCommand())
            {
                // Microsoft.Data.Sqlite throws if a command runs on a connection with a pending
                // transaction without this property set, so every command in the migration assigns
                // it.
                q.Transaction = tx;
                // The table name is interpolated only from the two literals in the array above.
                q.CommandText = $"SELECT Id, Tags, CustomFields FROM {table};";
                using var r = q.ExecuteReader();
                // A NULL Tags or CustomFields value is read as "", which splits to zero entries,
                // so such a row adds no join rows.
                while (r.Read())
                    rows.Add((r.GetInt64(0),
                              r.IsDBNull(1) ? "" : r.GetString(1),
                              r.IsDBNull(2) ? "" : r.GetString(2)));
            }

            // Example: Tags " food, ,Work " splits to ["food", "Work"], because TrimEntries trims
            // each piece and RemoveEmptyEntries drops the blank one.
            foreach (var (id, tags, custom) in rows)
            {
                // Tags: comma-separated -> tag definitions + join rows.
                var tagNames = tags.Split(',',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var name in tagNames)
                {
                    // EnsureDef matches names case-insensitively, so "Food" on one row and "food"
                    // on another share one tag id. The stored name keeps the casing it was first
                    // created with.
                    var tagId = EnsureDef(conn, tx, "Tags", name, null);
                    using var ins = conn.CreateCommand();
                    ins.Transaction = tx;
                    // OR IGNORE turns a constraint conflict on DocTags into a no-op instead of an
                    // error, so a name that maps to the same tag twice cannot abort the migration.
                    ins.CommandText =
                        "INSERT OR IGNORE INTO DocTags (DocKind, DocId, TagId) VALUES ($k, $d, $t);";
                    ins.Parameters.AddWithValue("$k", kind);
                    ins.Parameters.AddWithValue("$d", id);
                    ins.Parameters.AddWithValue("$t", tagId);
                    ins.ExecuteNonQuery();
                }

                // CustomFields: "key: value" lines -> field definitions + join rows.
                var fieldLines = custom.Split('\n',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Splitting on '\n' with TrimEntries also strips a trailing '\r', so CRLF text
                // gives the same lines as LF text.
                foreach (var line in fieldLines)
                {
                    // Only the first colon splits the line. "Warranty: 2 years: extended" gives
                    // key "Warranty" and value "2 years: extended". "Notes" gives key "Notes" and
                    // value "". ":x" has idx 0, so the whole line ":x" becomes the key.
                    var idx = line.IndexOf(':');
                    var key   = (idx > 0 ? line[..idx] : line).Trim();
                    var value = idx > 0 ? line[(idx + 1)..].Trim() : "";
                    if (key.Length == 0) continue;

                    var fieldId = EnsureDef(conn, tx, "FieldDefs", key, null);
                    using var ins = conn.CreateCommand();
                    ins.Transaction = tx;
                    // OR REPLACE deletes a conflicting DocFields row and inserts this one. Where
                    // the same key appears twice on one document and a constraint covers it, the
                    // later line's value is the one kept.
                    ins.CommandText =
                        "INSERT OR REPLACE INTO DocFields (DocKind, DocId, FieldId, Value) VALUES ($k, $d, $f, $v);";
                    ins.Parameters.AddWithValue("$k", kind);
                    ins.Parameters.AddWithValue("$d", id);
                    ins.Parameters.AddWithValue("$f", fieldId);
                    ins.Parameters.AddWithValue("$v", value);
                    ins.ExecuteNonQuery();
                }
            }
        }

        using (var f = conn.CreateCommand())
        {
            f.Transaction = tx;
            // The flag is written inside the same transaction, so it exists only if all the join
            // rows above were committed with it.
            f.CommandText = "INSERT OR REPLACE INTO Settings (Key, Value) VALUES ('" + flag + "', '1');";
            f.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Returns the id of a definition row with this name (case-insensitive) and
    /// parent, creating it if absent. <paramref name="table"/> must be one of
    /// Tags / FieldDefs / ItemCategories.
    /// </summary>
    private static long EnsureDef(SqliteConnection conn, SqliteTransaction tx,
        string table, string name, long? parentId)
    {
        // DefTable returns one of three literal names or throws ArgumentException, so only those
        // names reach the interpolated SQL below.
        var allowed = DefTable(table); // Whitelist; throws on anything unexpected.
        using (var sel = conn.CreateCommand())
        {
            sel.Transaction = tx;
            // "IS" treats NULL as equal to NULL, unlike "=", so a null parentId matches top-level
            // rows. SQLite's built-in lower() folds only ASCII letters, so "Café" and "CAFÉ" do
            // not match each other.
            sel.CommandText = $"SELECT Id FROM {allowed} WHERE lower(Name) = lower($n) AND ParentId IS $p;";
            sel.Parameters.AddWithValue("$n", name);
            sel.Parameters.AddWithValue("$p", (object?)parentId ?? System.DBNull.Value);
            // Microsoft.Data.Sqlite returns INTEGER values as long. With no matching row the
            // result is null, the pattern fails and the method falls through to the insert.
            if (sel.ExecuteScalar() is long existingId) return existingId;
        }
        using var ins = conn.CreateCommand();
        ins.Transaction = tx;
        // The command holds two statements. The INSERT returns no rows, so ExecuteScalar takes the
        // value from the SELECT. last_insert_rowid() is per connection, so it gives the id of the
        // row just inserted here.
        ins.CommandText =
            $"INSERT INTO {allowed} (Name, ParentId) VALUES ($n, $p); SELECT last_insert_rowid();";
        ins.Parameters.AddWithValue("$n", name);
        ins.Parameters.AddWithValue("$p", (object?)parentId ?? System.DBNull.Value);
        return (long)ins.ExecuteScalar()!;
    }

    /// <summary>Whitelists a definition table name used for dynamic SQL.</summary>
    private static string DefTable(string table) => table switch
    {
        "Tags" => "Tags",
        "FieldDefs" => "FieldDefs",
        "ItemCategories" => "ItemCategories",
        _ => throw new System.ArgumentException($"Unknown def table '{table}'."),
    };

    private static void AddColumnIfMissing(SqliteConnection conn, string table, string column, string def)
    {
        using var check = conn.CreateCommand();
        check.CommandText =
            $"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name = '{column}';";
        if ((long)(check.ExecuteScalar()!) > 0) return;

        using var add = conn.CreateCommand();
        add.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {def};";
        add.ExecuteNonQuery();
    }

    // ---------------------------------------------------------------- Receipts

    public long InsertReceipt(Receipt r)
    {
        // Each call gets its own connection from Open(). The receipt and all its items commit
        // together. If any item insert throws, disposing the uncommitted transaction rolls back
        // the receipt row as well.
        using var conn = Open();
        using var tx = conn.BeginTransaction();

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO Receipts (Store, PurchasedAt, Subtotal, Tax, Total, PaymentMethod, CardLast4, ImagePath, RawText, Scope, CardId, Tags, CustomFields, Category, CreatedAt)
                VALUES ($store, $at, $sub, $tax, $total, $pay, $last4, $img, $raw, $scope, $cardId, $tags, $cf, $category, $created);
                SELECT last_insert_rowid();
                """;
            cmd.Parameters.AddWithValue("$scope", r.Scope);
            cmd.Parameters.AddWithValue("$cardId", (object?)r.CardId ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("$tags", r.Tags);
            cmd.Parameters.AddWithValue("$cf", r.CustomFields);
            cmd.Parameters.AddWithValue("$category", r.Category);
            cmd.Parameters.AddWithValue("$store", r.Store);
            cmd.Parameters.AddWithValue("$at", Iso(r.PurchasedAt));
            cmd.Parameters.AddWithValue("$sub", (object?)ToDouble(r.Subtotal) ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("$tax", (object?)ToDouble(r.Tax) ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("$total", (double)r.Total);
            cmd.Parameters.AddWithValue("$pay", (object?)r.PaymentMethod ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("$last4", (object?)r.CardLast4 ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("$img", (object?)r.ImagePath ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("$raw", (object?)r.RawText ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("$created", Iso(r.CreatedAt));
            // The new id is written back onto the caller's Receipt before the items are inserted,
            // because each item row needs it. If an item insert later throws, r.Id keeps this
            // value even though the row is rolled back.
            r.Id = (long)cmd.ExecuteScalar()!;
        }

        // Items are inserted in list order. ParentItemId is written as given and is not remapped
        // to ids created in this loop.
        foreach (var item in r.Items)
            InsertItem(conn, tx, r.Id, item);

        tx.Commit();
        return r.Id;
    }

    /// <summary>
    /// Inserts one item row under the caller's transaction, sets item.Id from last_insert_rowid()
    /// and returns that id.
    /// </summary>
    private static long InsertItem(SqliteConnection conn, SqliteTransaction tx, long receiptId, ReceiptItem item)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO Items (ReceiptId, Name, Quantity, UnitPrice, LineTotal, Category, ParentItemId, Scope, CustomCategoryId)
            VALUES ($rid, $name, $qty, $unit, $line, $cat, $parent, $scope, $ccat);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("$rid", receiptId);
        cmd.Parameters.AddWithValue("$name", item.Name);
        cmd.Parameters.AddWithValue("$qty", (double)item.Quantity);
        cmd.Parameters.AddWithValue("$unit", (object?)ToDouble(item.UnitPrice) ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$line", (double)item.LineTotal);
        cmd.Parameters.AddWithValue("$cat", (object?)item.Category ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$parent", (object?)item.ParentItemId ?? System.DBNull.Value);
        // A null Scope is stored as "", not NULL.
        cmd.Parameters.AddWithValue("$scope", item.Scope ?? "");
        cmd.Parameters.AddWithValue("$ccat", (object?)item.CustomCategoryId ?? System.DBNull.Value);
        var id = (long)cmd.ExecuteScalar()!;
        item.Id = id;
        return id;
    }

    /// <summary>
    /// Runs a single statement without a transaction. ImagePath, RawText, CreatedAt and the Items
    /// rows are not part of the SET list, so they keep their stored values. An unknown Id updates
    /// zero rows and raises no error.
    /// </summary>
    public void UpdateReceipt(Receipt r)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE Receipts SET
                Store = $store, PurchasedAt = $at, Subtotal = $sub, Tax = $tax,
                Total = $total, PaymentMethod = $pay, CardLast4 = $last4,
                Scope = $scope, CardId = $cardId, Tags = $tags, CustomFields = $cf, Category = $category
            WHERE Id = $id;
            """;
        cmd.Parameters.AddWithValue("$scope", r.Scope);
        cmd.Parameters.AddWithValue("$category", r.Category);
        cmd.Parameters.AddWithValue("$cardId", (object?)r.CardId ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$tags", r.Tags);
        cmd.Parameters.AddWithValue("$cf", r.CustomFields);
        cmd.Parameters.AddWithValue("$store", r.Store);
        cmd.Parameters.AddWithValue("$at", Iso(r.PurchasedAt));
        cmd.Parameters.AddWithValue("$sub", (object?)ToDouble(r.Subtotal) ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$tax", (object?)ToDouble(r.Tax) ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$total", (double)r.Total);
        cmd.Parameters.AddWithValue("$pay", (object?)r.PaymentMethod ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$last4", (object?)r.CardLast4 ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$id", r.Id);
        cmd.ExecuteNonQuery();
    }

    public void DeleteReceipt(long id)
    {
        // Tag, field, verification and link rows for the receipt are cleared
        // explicitly together with the receipt itself.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // One command carries five statements, and each removes rows keyed by DocKind 'Receipt'
        // and this id, including links where the receipt is on either side.
        cmd.CommandText =
            "DELETE FROM Receipts WHERE Id = $id;" +
            "DELETE FROM DocTags WHERE DocKind = 'Receipt' AND DocId = $id;" +
            "DELETE FROM DocFields WHERE DocKind = 'Receipt' AND DocId = $id;" +
            "DELETE FROM DocVerifications WHERE DocKind = 'Receipt' AND DocId = $id;" +
            "DELETE FROM DocumentLinks" +
            " WHERE (LeftKind = 'Receipt' AND LeftId = $id) OR (RightKind = 'Receipt' AND RightId = $id);";
        // The single $id parameter is bound once and used by every statement in the batch.
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns receipts newest first. A non-null from is an inclusive lower bound and a non-null to
    /// is an exclusive upper bound on the stored PurchasedAt text.
    /// </summary>
    public List<Receipt> GetReceipts(System.DateTime? from = null, System.DateTime? to = null)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT Id, Store, PurchasedAt, Subtotal, Tax, Total, PaymentMethod, CardLast4, ImagePath, RawText, CreatedAt, Scope, CardId, Tags, CustomFields, Category
            FROM Receipts
            WHERE ($from IS NULL OR PurchasedAt >= $from)
              AND ($to   IS NULL OR PurchasedAt <  $to)
            ORDER BY PurchasedAt DESC;
            """;
        // A null bound is sent as DBNull, which makes "$from IS NULL" true and disables that side
        // of the filter. With from = Jan 1 and to = Feb 1, a purchase at Feb 1 00:00 is left out.
        cmd.Parameters.AddWithValue("$from", (object?)(from is null ? null : Iso(from.Value)) ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$to", (object?)(to is null ? null : Iso(to.Value)) ?? System.DBNull.Value);

        var receipts = new List<Receipt>();
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                // NULL columns map to defaults: Scope becomes "Personal", and Tags, CustomFields
                // and Category become "". The other optional fields stay null.
                receipts.Add(new Receipt
                {
                    Id            = reader.GetInt64(0),
                    Store         = reader.GetString(1),
                    PurchasedAt   = ParseIso(reader.GetString(2)),
                    Subtotal      = reader.IsDBNull(3) ? null : (decimal)reader.GetDouble(3),
                    Tax           = reader.IsDBNull(4) ? null : (decimal)reader.GetDouble(4),
                    Total         = (decimal)reader.GetDouble(5),
                    PaymentMethod = reader.IsDBNull(6) ? null : reader.GetString(6),
                    CardLast4     = reader.IsDBNull(7) ? null : reader.GetString(7),
                    ImagePath     = reader.IsDBNull(8) ? null : reader.GetString(8),
                    RawText       = reader.IsDBNull(9) ? null : reader.GetString(9),
                    CreatedAt     = ParseIso(reader.GetString(10)),
                    Scope         = reader.IsDBNull(11) ? "Personal" : reader.GetString(11),
                    CardId        = reader.IsDBNull(12) ? null : reader.GetInt64(12),
                    Tags          = reader.IsDBNull(13) ? "" : reader.GetString(13),
                    CustomFields  = reader.IsDBNull(14) ? "" : reader.GetString(14),
                    Category      = reader.IsDBNull(15) ? "" : reader.GetString(15),
                });
            }
        }

        // With no receipts there are no ids to list, so the item query is skipped.
        if (receipts.Count == 0) return receipts;

        // Attach the items in one pass rather than re-querying per receipt.
        var byId = receipts.ToDictionary(r => r.Id);
        // The ids are longs read from the database, joined as text such as "12,7,3" for the IN
        // list.
        var ids = string.Join(",", byId.Keys);
        // The receipt reader is already disposed at this point, so the same connection can run a
        // second query.
        using var itemCmd = conn.CreateCommand();
        itemCmd.CommandText = "SELECT Id, ReceiptId, Name, Quantity, UnitPrice, LineTotal, Category, ParentItemId, Scope, CustomCategoryId FROM Items WHERE ReceiptId IN (" + ids + ") ORDER BY Id;";
        using var ir = itemCmd.ExecuteReader();
        while (ir.Read())
        {
            // A NULL item Category reads as "Other" and a NULL Scope reads as "".
            var it = new ReceiptItem
            {
                Id = ir.GetInt64(0),
                ReceiptId = ir.GetInt64(1),
                Name = ir.GetString(2),
                Quantity = (decimal)ir.GetDouble(3),
                UnitPrice = ir.IsDBNull(4) ? null : (decimal)ir.GetDouble(4),
                LineTotal = (decimal)ir.GetDouble(5),
                Category = ir.IsDBNull(6) ? "Other" : ir.GetString(6),
                ParentItemId = ir.IsDBNull(7) ? (long?)null : ir.GetInt64(7),
                Scope = ir.IsDBNull(8) ? "" : ir.GetString(8),
                CustomCategoryId = ir.IsDBNull(9) ? (long?)null : ir.GetInt64(9),
            };
            // Every item goes flat into its receipt's Items list in Id order. ParentItemId is only
            // carried on the item, and no nesting is built here.
            if (byId.TryGetValue(it.ReceiptId, out var parent))
                parent.Items.Add(it);
        }

        return receipts;
    }

    // ------------------------------------------------------------- Incomes

    public long InsertIncome(Income i)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO Incomes (Source, DocType, ReceivedAt, Gross, Net, TaxFederal, TaxState, TaxSocialSecurity, TaxMedicare, TaxOther, Scope, ImagePath, RawText, Tags, CustomFields, CreatedAt)
            VALUES ($src, $doc, $at, $gross, $net, $fed, $state, $ss, $med, $oth, $scope, $img, $raw, $tags, $cf, $created);
            SELECT last_insert_rowid();
            """;
        // BindIncome supplies every parameter shared with UpdateIncome. $created is added only
        // here, so an update never changes CreatedAt.
        BindIncome(cmd, i);
        cmd.Parameters.AddWithValue("$created", Iso(i.CreatedAt));
        i.Id = (long)cmd.ExecuteScalar()!;
        return i.Id;
    }

    public void UpdateIncome(Income i)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Unlike UpdateReceipt, this statement also rewrites ImagePath and RawText from the passed
        // Income.
        cmd.CommandText = """
            UPDATE Incomes SET Source = $src, DocType = $doc, ReceivedAt = $at, Gross = $gross, Net = $net,
                TaxFederal = $fed, TaxState = $state, TaxSocialSecurity = $ss, TaxMedicare = $med,
                TaxOther = $oth, Scope = $scope, ImagePath = $img, RawText = $raw,
                Tags = $tags, CustomFields = $cf
            WHERE Id = $id;
            """;
        BindIncome(cmd, i);
        cmd.Parameters.AddWithValue("$id", i.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Gross and the five tax amounts are nullable and stored as NULL when absent. Net is required
    /// and is cast straight to double.
    /// </summary>
    private static void BindIncome(SqliteCommand cmd, Income i)
    {
        cmd.Parameters.AddWithValue("$src", i.Source);
        cmd.Parameters.AddWithValue("$doc", i.DocType);
        cmd.Parameters.AddWithValue("$at", Iso(i.ReceivedAt));
        cmd.Parameters.AddWithValue("$gross", (object?)ToDouble(i.Gross) ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$net", (double)i.Net);
        cmd.Parameters.AddWithValue("$fed", (object?)ToDouble(i.TaxFederal) ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$state", (object?)ToDouble(i.TaxState) ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$ss", (object?)ToDouble(i.TaxSocialSecurity) ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$med", (object?)ToDouble(i.TaxMedicare) ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$oth", (object?)ToDouble(i.TaxOther) ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$scope", i.Scope);
        cmd.Parameters.AddWithValue("$img", (object?)i.ImagePath ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$raw", (object?)i.RawText ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$tags", i.Tags);
        cmd.Parameters.AddWithValue("$cf", i.CustomFields);
    }

    public void DeleteIncome(long id)
    {
        // Same as DeleteReceipt: clear the related rows explicitly.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Mirrors DeleteReceipt with DocKind 'Income', and the one $id parameter serves every
        // statement.
        cmd.CommandText =
            "DELETE FROM Incomes WHERE Id = $id;" +
            "DELETE FROM DocTags WHERE DocKind = 'Income' AND DocId = $id;" +
            "DELETE FROM DocFields WHERE DocKind = 'Income' AND DocId = $id;" +
            "DELETE FROM DocVerifications WHERE DocKind = 'Income' AND DocId = $id;" +
            "DELETE FROM DocumentLinks" +
            " WHERE (LeftKind = 'Income' AND LeftId = $id) OR (RightKind = 'Income' AND RightId = $id);";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Seeds default DocType names into the DocTypes table when it is empty.
    /// </summary>
    private static void SeedDocTypes(SqliteConnection conn)
    {
        // Seeding happens only when DocTypes has no rows at all. A single existing row, of any
        // name, skips every default.
        using var c = conn.CreateCommand();
        c.CommandText = "SELECT COUNT(*) FROM DocTypes;";
        if ((long)(c.ExecuteScalar()!) > 0) return;

        var defaults = new[] { "Pay stub", "Bank statement", "Invoice", "Other" };
        foreach (var name in defaults)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO DocTypes (Name) VALUES ($n);";
            cmd.Parameters.AddWithValue("$n", name);
            cmd.ExecuteNonQuery();
        }
    }

    private static void SeedItemCategories(SqliteConnection conn)
    {
        using var c = conn.CreateCommand();
        c.CommandText = "SELECT COUNT(*) FROM ItemCategories;";
        if ((long)(c.ExecuteScalar()!) > 0) return;
        // Category names from Categorizer.Categories are stored as top-level rows with NULL
        // ParentId, the same shape EnsureDef looks up when called with a null parentId. As with
        // DocTypes, any existing row skips the seeding.
        foreach (var name in CynoVo.Services.Categorizer.Categories)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO ItemCategories (Name, ParentId) VALUES ($n, NULL);";
            cmd.Parameters.AddWithValue("$n", name);
            cmd.ExecuteNonQuery();
        }
    }
}
