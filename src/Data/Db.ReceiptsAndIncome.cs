/*
 * Stores receipts with their line items, and income records, in SQLite. It also holds schema
 * helpers: a one-time move of legacy comma tags and "Name: value" field text into the
 * DocTags/DocFields tables, a find-or-create lookup for name defs, and an idempotent column add.
 * Each public method opens its own connection through Open(), and a receipt plus its items are
 * written in one transaction. GetReceipts loads headers first, then attaches items from a second
 * query keyed by receipt id. Deletes read the image path before removing the row and every
 * DocKind-keyed side row, then hand that path to FileRetirement.Queue.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using CynoVo.Models;
using Microsoft.Data.Sqlite;

namespace CynoVo.Data;

public partial class Db
{
    /// <summary>One-time migration: fold the legacy comma <c>Tags</c> / multi-line <c>CustomFields</c>
    /// text into the normalized tables, once, guarded by a Settings marker. Additive only — it never
    /// deletes a legacy column, so anything not yet converted keeps reading fine.</summary>
    private static void MigrateCommaTags(SqliteConnection conn)
    {
        // ExecuteScalar returns null only when no marker row exists. A marker whose Value is NULL
        // comes back as DBNull, which still counts as migrated.
        using (var check = conn.CreateCommand())
        {
            check.CommandText = "SELECT Value FROM Settings WHERE Key = 'meta-migrated-v1';";
            if (check.ExecuteScalar() != null) return; // already migrated
        }
        // Every read, insert and the marker share this transaction. If anything throws, disposal
        // without Commit rolls it all back, the marker stays unset, and the migration runs again
        // next time.
        using var tx = conn.BeginTransaction();
        // Each doc: Tags is a comma string, CustomFields is a "Name: value" line per field.
        foreach (var (table, kind) in new[] { ("Receipts", "Receipt"), ("Incomes", "Income") })
        {
            // Rows are buffered so the reader is closed before the insert commands run on the same
            // connection.
            var docs = new List<(long Id, string Tags, string Fields)>();
            using (var s = conn.CreateCommand())
            {
                s.Transaction = tx;
                // The table name is interpolated, but it only ever comes from the fixed
                // Receipts/Incomes pair above.
                s.CommandText = $"SELECT Id, Tags, CustomFields FROM {table};";
                using var r = s.ExecuteReader();
                while (r.Read())
                    docs.Add((r.GetInt64(0), r.IsDBNull(1) ? "" : r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2)));
            }
            foreach (var (id, tags, fields) in docs)
            {
                // Splitting " food, ,Travel " yields "food" and "Travel". EnsureDef matches names
                // case-insensitively, so "Food" and "food" on one doc resolve to the same tag id.
                // INSERT OR IGNORE then drops any link row that breaks a DocTags constraint
                // instead of failing the migration.
                foreach (var piece in tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var tagId = EnsureDef(conn, tx, "Tags", piece, null);
                    using (var ins = conn.CreateCommand())
                    {
                        ins.Transaction = tx;
                        ins.CommandText = "INSERT OR IGNORE INTO DocTags (DocKind, DocId, TagId) VALUES ($k, $d, $t);";
                        ins.Parameters.AddWithValue("$k", kind); ins.Parameters.AddWithValue("$d", id);
                        ins.Parameters.AddWithValue("$t", tagId);
                        ins.ExecuteNonQuery();
                    }
                }
                // TrimEntries also strips a trailing '\r', so CRLF text splits cleanly into lines.
                foreach (var line in fields.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    // Only the first colon splits a line: "Time: 10:30" gives name "Time" and
                    // value "10:30". "Note" gives name "Note" with an empty value. A line starting
                    // with ':' has colon 0, so it is kept whole as the name.
                    var colon = line.IndexOf(':');
                    var name = (colon > 0 ? line[..colon] : line).Trim();
                    var val = colon > 0 ? line[(colon + 1)..].Trim() : "";
                    if (name.Length == 0) continue;
                    var defId = EnsureDef(conn, tx, "FieldDefs", name, null);
                    using var ins = conn.CreateCommand();
                    ins.Transaction = tx;
                    // OR REPLACE means that when a repeated field name conflicts on a DocFields
                    // constraint, the later line's value replaces the earlier one.
                    ins.CommandText = "INSERT OR REPLACE INTO DocFields (DocKind, DocId, FieldId, Value) VALUES ($k, $d, $f, $v);";
                    ins.Parameters.AddWithValue("$k", kind); ins.Parameters.AddWithValue("$d", id);
                    ins.Parameters.AddWithValue("$f", defId); ins.Parameters.AddWithValue("$v", val);
                    ins.ExecuteNonQuery();
                }
            }
        }
        // The marker is written in the same transaction, so it commits only together with the
        // converted data.
        using (var mark = conn.CreateCommand())
        {
            mark.Transaction = tx;
            mark.CommandText = "INSERT OR REPLACE INTO Settings (Key, Value) VALUES ('meta-migrated-v1', '1');";
            mark.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Returns the id of a name def (Tag / FieldDef / ItemCategory), creating it if absent.</summary>
    private static long EnsureDef(SqliteConnection conn, SqliteTransaction tx, string table, string name, long? parentId)
    {
        // Table names cannot be SQL parameters, so the name is checked against DefTable's fixed
        // list before it is interpolated.
        table = DefTable(table);
        using (var sel = conn.CreateCommand())
        {
            sel.Transaction = tx;
            // lower() on both sides makes the match case-insensitive; SQLite's built-in lower()
            // folds ASCII letters only. "ParentId IS $p" matches NULL to NULL, which "=" would
            // not, so a top-level def with a null parent is found.
            sel.CommandText = $"SELECT Id FROM {table} WHERE lower(Name) = lower($n) AND ParentId IS $p;";
            sel.Parameters.AddWithValue("$n", name); sel.Parameters.AddWithValue("$p", (object?)parentId ?? System.DBNull.Value);
            // With no matching row ExecuteScalar returns null, the pattern fails, and the code
            // falls through to create the def. SQLite integers arrive as long.
            if (sel.ExecuteScalar() is long existing) return existing;
        }
        using var ins = conn.CreateCommand();
        ins.Transaction = tx;
        // The INSERT returns no rows, so ExecuteScalar yields the new id from the trailing
        // last_insert_rowid() SELECT.
        ins.CommandText = $"INSERT INTO {table} (Name, ParentId) VALUES ($n, $p); SELECT last_insert_rowid();";
        ins.Parameters.AddWithValue("$n", name); ins.Parameters.AddWithValue("$p", (object?)parentId ?? System.DBNull.Value);
        return (long)ins.ExecuteScalar()!;
    }

    /// <summary>
    /// Maps each allowed def table to itself; any other name throws ArgumentException before SQL is
    /// built.
    /// </summary>
    private static string DefTable(string table) => table switch
    {
        "Tags" => "Tags",
        "FieldDefs" => "FieldDefs",
        "ItemCategories" => "ItemCategories",
        _ => throw new System.ArgumentException($"Unknown def table '{table}'."),
    };

    /// <summary>Additive, idempotent column add. SQLite has no "ADD COLUMN IF NOT EXISTS", so check
    /// <c>pragma_table_info</c> first — safe to run on a live database without bumping the version.</summary>
    private static void AddColumnIfMissing(SqliteConnection conn, string table, string column, string def)
    {
        using (var check = conn.CreateCommand())
        {
            check.CommandText = "SELECT COUNT(*) FROM pragma_table_info($table) WHERE name = $column;";
            check.Parameters.AddWithValue("$table", table);
            check.Parameters.AddWithValue("$column", column);
            if ((long)check.ExecuteScalar()! > 0) return;
        }
        using var add = conn.CreateCommand();
        // Table, column and definition are all interpolated as given, so callers must pass fixed
        // text.
        add.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {def};";
        add.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes the receipt header, then each item with the new receipt id, and commits once. If any
    /// item insert throws, the whole receipt is rolled back. r.Id and every item.Id are assigned on
    /// the passed objects. Tags and CustomFields go only into the legacy text columns; DocTags and
    /// DocFields are not touched here.
    /// </summary>
    public long InsertReceipt(Receipt r)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText =
@"INSERT INTO Receipts (Store, PurchasedAt, Subtotal, Tax, Total, PaymentMethod, CardLast4, ImagePath, RawText, Scope, CardId, Tags, CustomFields, Category, CreatedAt)
VALUES ($store, $at, $sub, $tax, $total, $pay, $last4, $img, $raw, $scope, $cardId, $tags, $cf, $category, $created);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$scope", r.Scope);
            cmd.Parameters.AddWithValue("$cardId", (object?)r.CardId ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("$tags", r.Tags);
            cmd.Parameters.AddWithValue("$cf", r.CustomFields);
            cmd.Parameters.AddWithValue("$category", r.Category);
            cmd.Parameters.AddWithValue("$store", r.Store);
            cmd.Parameters.AddWithValue("$at", Iso(r.PurchasedAt));
            cmd.Parameters.AddWithValue("$sub", ToDouble(r.Subtotal) ?? (object)System.DBNull.Value);
            cmd.Parameters.AddWithValue("$tax", ToDouble(r.Tax) ?? (object)System.DBNull.Value);
            cmd.Parameters.AddWithValue("$total", (double)r.Total);
            cmd.Parameters.AddWithValue("$pay", (object?)r.PaymentMethod ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("$last4", (object?)r.CardLast4 ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("$img", (object?)r.ImagePath ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("$raw", (object?)r.RawText ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("$created", Iso(r.CreatedAt));
            r.Id = (long)cmd.ExecuteScalar()!;
        }

        foreach (var item in r.Items)
            InsertItem(conn, tx, r.Id, item);

        tx.Commit();
        return r.Id;
    }

    /// <summary>
    /// Runs inside the caller's transaction and sets item.Id from the generated rowid.
    /// </summary>
    private static long InsertItem(SqliteConnection conn, SqliteTransaction tx, long receiptId, ReceiptItem item)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
@"INSERT INTO Items (ReceiptId, Name, Quantity, UnitPrice, LineTotal, Category, ParentItemId, Scope, CustomCategoryId)
VALUES ($rid, $name, $qty, $unit, $line, $cat, $parent, $scope, $ccat);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$rid", receiptId);
        cmd.Parameters.AddWithValue("$name", item.Name);
        cmd.Parameters.AddWithValue("$qty", (double)item.Quantity);
        cmd.Parameters.AddWithValue("$unit", ToDouble(item.UnitPrice) ?? (object)System.DBNull.Value);
        cmd.Parameters.AddWithValue("$line", (double)item.LineTotal);
        cmd.Parameters.AddWithValue("$cat", (object?)item.Category ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$parent", (object?)item.ParentItemId ?? System.DBNull.Value);
        // A null Scope is stored as "", matching the "" that GetReceipts substitutes when reading.
        cmd.Parameters.AddWithValue("$scope", item.Scope ?? "");
        cmd.Parameters.AddWithValue("$ccat", (object?)item.CustomCategoryId ?? System.DBNull.Value);
        item.Id = (long)cmd.ExecuteScalar()!;
        return item.Id;
    }

    /// <summary>
    /// Updates header columns only. ImagePath, RawText, CreatedAt and the Items rows keep their
    /// stored values. There is no transaction, and an unknown Id simply updates zero rows.
    /// </summary>
    public void UpdateReceipt(Receipt r)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
@"UPDATE Receipts SET
    Store = $store, PurchasedAt = $at, Subtotal = $sub, Tax = $tax,
    Total = $total, PaymentMethod = $pay, CardLast4 = $last4,
    Scope = $scope, CardId = $cardId, Tags = $tags, CustomFields = $cf, Category = $category
WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$scope", r.Scope);
        cmd.Parameters.AddWithValue("$category", r.Category);
        cmd.Parameters.AddWithValue("$cardId", (object?)r.CardId ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$tags", r.Tags);
        cmd.Parameters.AddWithValue("$cf", r.CustomFields);
        cmd.Parameters.AddWithValue("$store", r.Store);
        cmd.Parameters.AddWithValue("$at", Iso(r.PurchasedAt));
        cmd.Parameters.AddWithValue("$sub", ToDouble(r.Subtotal) ?? (object)System.DBNull.Value);
        cmd.Parameters.AddWithValue("$tax", ToDouble(r.Tax) ?? (object)System.DBNull.Value);
        cmd.Parameters.AddWithValue("$total", (double)r.Total);
        cmd.Parameters.AddWithValue("$pay", (object?)r.PaymentMethod ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$last4", (object?)r.CardLast4 ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$id", r.Id);
        cmd.ExecuteNonQuery();
    }

    public void DeleteReceipt(long id)
    {
        // The path is read first because the row no longer exists after the delete batch. This
        // lookup uses its own connection.
        var imagePath = ImagePathOf("Receipts", id);
        using (var conn = Open())
        using (var cmd = conn.CreateCommand())
        {
            // Tags / fields / verifications and cross-links from either end are purged with the receipt.
            cmd.CommandText =
@"DELETE FROM Receipts WHERE Id = $id;
DELETE FROM DocTags WHERE DocKind = 'Receipt' AND DocId = $id;
DELETE FROM DocFields WHERE DocKind = 'Receipt' AND DocId = $id;
DELETE FROM DocVerifications WHERE DocKind = 'Receipt' AND DocId = $id;
DELETE FROM DocumentLinks
 WHERE (LeftKind = 'Receipt' AND LeftId = $id) OR (RightKind = 'Receipt' AND RightId = $id);";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
            // imagePath is passed as-is, so it is null when the receipt had no image or the id was
            // not found.
            Services.Supabase.FileRetirement.Queue(this, new[] { imagePath });
        }
    }

    /// <summary>The stored <c>ImagePath</c> for a receipt / income, or null if it has none.</summary>
    private string? ImagePathOf(string table, long id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT ImagePath FROM {table} WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        // "as string" turns both a missing row (null) and a NULL column (DBNull) into null.
        return cmd.ExecuteScalar() as string;
    }

    public List<Receipt> GetReceipts(DateTime? from = null, DateTime? to = null)
    {
        using var conn = Open();
        var receipts = new List<Receipt>();
        var byId = new Dictionary<long, Receipt>();

        using (var cmd = conn.CreateCommand())
        {
            // from is inclusive and to is exclusive, each applied only when given. With from Jan 1
            // and to Feb 1, Jan 31 is included but Feb 1 at midnight is not. Bounds are compared
            // against the stored text produced by Iso.
            cmd.CommandText =
@"SELECT Id, Store, PurchasedAt, Subtotal, Tax, Total, PaymentMethod, CardLast4, ImagePath, RawText, CreatedAt, Scope, CardId, Tags, CustomFields, Category
FROM Receipts
WHERE ($from IS NULL OR PurchasedAt >= $from)
  AND ($to   IS NULL OR PurchasedAt <  $to)
ORDER BY PurchasedAt DESC;";
            cmd.Parameters.AddWithValue("$from", from.HasValue ? (object)Iso(from.Value) : System.DBNull.Value);
            cmd.Parameters.AddWithValue("$to", to.HasValue ? (object)Iso(to.Value) : System.DBNull.Value);
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                var rec = new Receipt
                {
                    Id = rdr.GetInt64(0),
                    Store = rdr.GetString(1),
                    PurchasedAt = ParseIso(rdr.GetString(2)),
                    Subtotal = rdr.IsDBNull(3) ? null : (decimal)rdr.GetDouble(3),
                    Tax = rdr.IsDBNull(4) ? null : (decimal)rdr.GetDouble(4),
                    Total = (decimal)rdr.GetDouble(5),
                    PaymentMethod = rdr.IsDBNull(6) ? null : rdr.GetString(6),
                    CardLast4 = rdr.IsDBNull(7) ? null : rdr.GetString(7),
                    ImagePath = rdr.IsDBNull(8) ? null : rdr.GetString(8),
                    RawText = rdr.IsDBNull(9) ? null : rdr.GetString(9),
                    CreatedAt = ParseIso(rdr.GetString(10)),
                    Scope = rdr.IsDBNull(11) ? "Personal" : rdr.GetString(11),
                    CardId = rdr.IsDBNull(12) ? (long?)null : rdr.GetInt64(12),
                    Tags = rdr.IsDBNull(13) ? "" : rdr.GetString(13),
                    CustomFields = rdr.IsDBNull(14) ? "" : rdr.GetString(14),
                    Category = rdr.IsDBNull(15) ? "" : rdr.GetString(15),
                };
                receipts.Add(rec);
            }
        }
        // With no receipts the item query is skipped entirely.
        if (receipts.Count == 0) return receipts;
        foreach (var rec in receipts) byId[rec.Id] = rec;

        // The ids are database longs joined straight into the IN list; receipts 7 and 3 give "IN
        // (7,3)".
        var ids = string.Join(",", byId.Keys);
        using (var c2 = conn.CreateCommand())
        {
            c2.CommandText =
                $"SELECT Id, ReceiptId, Name, Quantity, UnitPrice, LineTotal, Category, ParentItemId, Scope, CustomCategoryId FROM Items WHERE ReceiptId IN ({ids}) ORDER BY Id;";
            using var rdr = c2.ExecuteReader();
            while (rdr.Read())
            {
                var it = new ReceiptItem
                {
                    Id = rdr.GetInt64(0),
                    ReceiptId = rdr.GetInt64(1),
                    Name = rdr.GetString(2),
                    Quantity = (decimal)rdr.GetDouble(3),
                    UnitPrice = rdr.IsDBNull(4) ? null : (decimal)rdr.GetDouble(4),
                    LineTotal = (decimal)rdr.GetDouble(5),
                    Category = rdr.IsDBNull(6) ? "Other" : rdr.GetString(6),
                    ParentItemId = rdr.IsDBNull(7) ? null : rdr.GetInt64(7),
                    Scope = rdr.IsDBNull(8) ? "" : rdr.GetString(8),
                    CustomCategoryId = rdr.IsDBNull(9) ? null : rdr.GetInt64(9),
                };
                // Only items whose ReceiptId was loaded above are attached; anything else is
                // skipped.
                if (byId.TryGetValue(it.ReceiptId, out var rec))
                    rec.Items.Add(it);
            }
        }

        return receipts;
    }

    // ---------------------------------------------------------------------
    // Income (recurring paychecks, not item-based receipts)
    // ---------------------------------------------------------------------

    public long InsertIncome(Income i)
    {
        // Writes one Incomes row without a transaction and assigns i.Id from last_insert_rowid().
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
@"INSERT INTO Incomes (Source, DocType, ReceivedAt, Gross, Net, TaxFederal, TaxState, TaxSocialSecurity, TaxMedicare, TaxOther, Scope, ImagePath, RawText, Tags, CustomFields, CreatedAt)
VALUES ($src, $doc, $at, $gross, $net, $fed, $state, $ss, $med, $oth, $scope, $img, $raw, $tags, $cf, $created);
SELECT last_insert_rowid();";
        // BindIncome supplies every shared parameter; only $created is insert-specific.
        BindIncome(cmd, i);
        cmd.Parameters.AddWithValue("$created", Iso(i.CreatedAt));
        i.Id = (long)cmd.ExecuteScalar()!;
        return i.Id;
    }

    public void UpdateIncome(Income i)
    {
        // Unlike UpdateReceipt, this overwrites ImagePath and RawText too, but it leaves CreatedAt
        // unchanged.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
@"UPDATE Incomes SET Source = $src, DocType = $doc, ReceivedAt = $at, Gross = $gross, Net = $net,
    TaxFederal = $fed, TaxState = $state, TaxSocialSecurity = $ss, TaxMedicare = $med,
    TaxOther = $oth, Scope = $scope, ImagePath = $img, RawText = $raw,
    Tags = $tags, CustomFields = $cf
WHERE Id = $id;";
        BindIncome(cmd, i);
        cmd.Parameters.AddWithValue("$id", i.Id);
        cmd.ExecuteNonQuery();
    }

    private static void BindIncome(SqliteCommand cmd, Income i)
    {
        cmd.Parameters.AddWithValue("$src", i.Source);
        cmd.Parameters.AddWithValue("$doc", i.DocType);
        cmd.Parameters.AddWithValue("$at", Iso(i.ReceivedAt));
        cmd.Parameters.AddWithValue("$gross", ToDouble(i.Gross) ?? (object)System.DBNull.Value);
        cmd.Parameters.AddWithValue("$net", (double)i.Net);
        cmd.Parameters.AddWithValue("$fed", ToDouble(i.TaxFederal) ?? (object)System.DBNull.Value);
        cmd.Parameters.AddWithValue("$state", ToDouble(i.TaxState) ?? (object)System.DBNull.Value);
        cmd.Parameters.AddWithValue("$ss", ToDouble(i.TaxSocialSecurity) ?? (object)System.DBNull.Value);
        cmd.Parameters.AddWithValue("$med", ToDouble(i.TaxMedicare) ?? (object)System.DBNull.Value);
        cmd.Parameters.AddWithValue("$oth", ToDouble(i.TaxOther) ?? (object)System.DBNull.Value);
        cmd.Parameters.AddWithValue("$scope", i.Scope);
        cmd.Parameters.AddWithValue("$img", (object?)i.ImagePath ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$raw", (object?)i.RawText ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$tags", i.Tags);
        cmd.Parameters.AddWithValue("$cf", i.CustomFields);
    }

    public void DeleteIncome(long id)
    {
        // As with receipts, the image path is captured before the row is deleted.
        var imagePath = ImagePathOf("Incomes", id);
        using (var conn = Open())
        using (var cmd = conn.CreateCommand())
        {
            // Tags / fields / verifications and cross-links from either end are purged with the income.
            cmd.CommandText =
@"DELETE FROM Incomes WHERE Id = $id;
DELETE FROM DocTags WHERE DocKind = 'Income' AND DocId = $id;
DELETE FROM DocFields WHERE DocKind = 'Income' AND DocId = $id;
DELETE FROM DocVerifications WHERE DocKind = 'Income' AND DocId = $id;
DELETE FROM DocumentLinks
 WHERE (LeftKind = 'Income' AND LeftId = $id) OR (RightKind = 'Income' AND RightId = $id);";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
            // The path may be null here as well when the income had no image or did not exist.
            Services.Supabase.FileRetirement.Queue(this, new[] { imagePath });
        }
    }
}
