/*
 * Finds receipts whose items have no WatchdogSent record yet, records an outcome for items once
 * handled, and counts or clears those records; beside them sit static lookups of synced, seed and
 * document-kind tables and per-table natural keys. GetWatchdogCandidates and MarkWatchdogSent
 * share state only through the WatchdogSent table. An item UUID marked there drops out of every
 * later candidate query, and ClearWatchdogSent makes every UUID-bearing item a candidate again.
 * Each method opens its own connection.
 */
using System.Globalization;
using CynoVo.Models.Sync;
using CynoVo.Services;
using Microsoft.Data.Sqlite;

namespace CynoVo.Data;

public partial class Db
{
    public static readonly string[] SeedDocTypeNames =
        ["Pay stub", "Bank statement", "Invoice", "Other"];

    /// <summary>
    /// Like the other lookups here, this set compares ordinally, so a table name matches only with
    /// its exact case.
    /// </summary>
    private static readonly HashSet<string> SyncableTables =
        new(SyncSchema.SyncedTables, StringComparer.Ordinal);

    private static readonly HashSet<string> TransportedSet =
        new(SyncSchema.TransportedTables, StringComparer.Ordinal);

    /// <summary>
    /// Gives the DocKind value that DeleteByUuid uses to remove a deleted document's tags, fields,
    /// verifications and links; tables not listed get no such cleanup.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DocumentKinds =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Receipts"] = "Receipt",
            ["Incomes"] = "Income",
            ["Statements"] = "Statement",
        };

    private static readonly HashSet<string> SeedTables =
        new(["ItemCategories", "DocTypes"], StringComparer.Ordinal);

    /// <summary>
    /// Per table, the columns that identify a row by its content; only Bills and WidgetTiles carry
    /// SkipWhenEmpty.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, NaturalKey> NaturalKeys =
        new Dictionary<string, NaturalKey>(StringComparer.Ordinal)
        {
            ["AlertRules"] = new NaturalKey(["Scope", "Kind"]),
            ["PaydaySchedules"] = new NaturalKey(["Scope", "Source"]),
            ["PlannerEntries"] = new NaturalKey(["Scope", "Date", "Category"]),
            ["DocumentLinks"] = new NaturalKey(["LeftKind", "LeftId", "RightKind", "RightId"]),
            ["DocVerifications"] = new NaturalKey(["DocKind", "DocId", "Field"]),
            ["BalanceSnapshots"] = new NaturalKey(["AccountId", "AsOf"]),
            ["Bills"] = new NaturalKey(["Scope", "MatchKey"], SkipWhenEmpty: true),
            ["LedgerEntries"] = new NaturalKey(["SourceRef"]),
            ["AssetTransactions"] = new NaturalKey(["SourceRef"]),
            // Each install seeds a page's default tiles, one per prefab; sections (no prefab) never merge.
            ["WidgetTiles"] = new NaturalKey(["PageKey", "PrefabId"], SkipWhenEmpty: true),
        };

    private sealed record NaturalKey(string[] Columns, bool SkipWhenEmpty = false);

    /// <summary>
    /// Returns up to maxReceipts receipts purchased at or after sendFrom that still have at least
    /// one unsent item with a Uuid, each carrying only its unsent items; the cap counts receipts,
    /// not items.
    /// </summary>
    public List<WatchdogReceipt> GetWatchdogCandidates(DateTime sendFrom, int maxReceipts = 200)
    {
        using var conn = Open();

        var receipts = new List<(long Id, string Store, DateTime PurchasedAt)>();
        // The receipt list is read in full and its reader disposed before the per-receipt queries
        // run on the same connection.
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"SELECT r.Id, r.Store, r.PurchasedAt
  FROM Receipts r
 WHERE r.PurchasedAt >= $from
   AND EXISTS (SELECT 1 FROM Items i
                WHERE i.ReceiptId = r.Id
                  AND i.Uuid IS NOT NULL
                  AND NOT EXISTS (SELECT 1 FROM WatchdogSent s WHERE s.ItemUuid = i.Uuid))
 ORDER BY r.PurchasedAt, r.Id
 LIMIT $max;";
            // PurchasedAt is compared as text, so sendFrom is written in a fixed-width ISO form
            // without a zone, in which string order matches time order.
            cmd.Parameters.AddWithValue("$from", sendFrom.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$max", maxReceipts);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                receipts.Add((r.GetInt64(0), r.GetString(1), ParseIso(r.GetString(2))));
        }

        var result = new List<WatchdogReceipt>(receipts.Count);
        foreach (var (receiptId, store, purchasedAt) in receipts)
        {
            var items = new List<WatchdogItem>();
            using var cmd = conn.CreateCommand();
            // HasChildren is true when any item names this one as its ParentItemId; the Uuid and
            // unsent filters repeat the receipt query's, so the same items qualify.
            cmd.CommandText = @"SELECT i.Uuid, i.Name, i.Quantity, i.UnitPrice, i.LineTotal,
       EXISTS (SELECT 1 FROM Items c WHERE c.ParentItemId = i.Id) AS HasChildren
  FROM Items i
 WHERE i.ReceiptId = $id
   AND i.Uuid IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM WatchdogSent s WHERE s.ItemUuid = i.Uuid)
 ORDER BY i.Id;";
            cmd.Parameters.AddWithValue("$id", receiptId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Numeric columns arrive as double and are cast to decimal; UnitPrice alone is
                // allowed to be NULL.
                decimal? unitPrice = r.IsDBNull(3) ? null : (decimal)r.GetDouble(3);
                items.Add(new WatchdogItem(
                    r.GetString(0),
                    r.GetString(1),
                    (decimal)r.GetDouble(2),
                    unitPrice,
                    (decimal)r.GetDouble(4),
                    r.GetInt64(5) != 0));
            }
            result.Add(new WatchdogReceipt(receiptId, store, purchasedAt, items));
        }
        return result;
    }

    /// <summary>
    /// Records an outcome for each item UUID in one transaction; marking a UUID again replaces its
    /// time and outcome instead of adding a second row.
    /// </summary>
    public void MarkWatchdogSent(IEnumerable<(string ItemUuid, string Outcome)> lines)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"INSERT INTO WatchdogSent (ItemUuid, SentAt, Outcome) VALUES ($u, $at, $o)
ON CONFLICT (ItemUuid) DO UPDATE SET SentAt = excluded.SentAt, Outcome = excluded.Outcome;";
        var uuidParam = cmd.Parameters.Add("$u", SqliteType.Text);
        var outcomeParam = cmd.Parameters.Add("$o", SqliteType.Text);
        // The timestamp is taken once, so every line in a call gets the same UTC SentAt.
        cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
        foreach (var (itemUuid, outcome) in lines)
        {
            uuidParam.Value = itemUuid;
            outcomeParam.Value = outcome;
            cmd.ExecuteNonQuery();
        }
        // An exception from any insert skips the commit, so the disposed transaction rolls back
        // and none of the call's lines are kept.
        tx.Commit();
    }

    /// <summary>
    /// Keys are the distinct Outcome strings, matched case-sensitively; an empty table yields an
    /// empty dictionary.
    /// </summary>
    public Dictionary<string, int> CountWatchdogSent()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Outcome, COUNT(*) FROM WatchdogSent GROUP BY Outcome;";
        using var r = cmd.ExecuteReader();
        var counts = new Dictionary<string, int>();
        while (r.Read())
            counts[r.GetString(0)] = r.GetInt32(1);
        return counts;
    }

    /// <summary>
    /// Deleting every record makes each item with a Uuid a candidate again.
    /// </summary>
    public void ClearWatchdogSent()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM WatchdogSent;";
        cmd.ExecuteNonQuery();
    }
}
