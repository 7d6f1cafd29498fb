/*
 * Stores and reads budgets, savings goals with their checkpoints, deposits and fund locations,
 * dashboards, net-worth presets and the fused transaction-instance table in the local SQLite
 * database. It also counts and erases the stored financial documents. Each method opens its own
 * connection through Open and disposes it before returning. Changes that span several statements
 * run in one transaction, so they commit together or not at all. Money is written as double and
 * cast back to decimal on read, and dates are stored as text through Iso and read back with
 * ParseIso.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CynoVo.Models;

namespace CynoVo.Data;

/// <summary>
/// Local SQLite store.
/// </summary>
public partial class Db
{
    // ---------- Budgets ----------

    public long SaveBudget(Budget b)
    {
        // The connection lives only for this call; the using declarations dispose the command and
        // then the connection when the method returns.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Id 0 marks an unsaved budget. For example, a new budget runs the INSERT and the trailing
        // SELECT returns the new rowid, say 7. A later save with Id 7 runs the UPDATE and simply
        // echoes 7 back, even if no row with that id exists any more.
        cmd.CommandText = b.Id == 0
            ? @"INSERT INTO Budgets (Scope, Category, MonthlyLimit, Rollover) VALUES ($s, $c, $m, $r); SELECT last_insert_rowid();"
            : @"UPDATE Budgets SET Scope=$s, Category=$c, MonthlyLimit=$m, Rollover=$r WHERE Id=$id; SELECT $id;";
        cmd.Parameters.AddWithValue("$s", b.Scope);
        cmd.Parameters.AddWithValue("$c", b.Category);
        // The decimal limit is stored as a double, so values beyond about 15 significant digits
        // may not read back exactly.
        cmd.Parameters.AddWithValue("$m", (double)b.MonthlyLimit);
        // The bool is stored as the integer 1 or 0.
        cmd.Parameters.AddWithValue("$r", b.Rollover ? 1 : 0);
        // $id is bound in both branches, but only the UPDATE text refers to it.
        cmd.Parameters.AddWithValue("$id", b.Id);
        // ExecuteScalar yields the value of the final SELECT, which is a long in both branches.
        // Assigning it to b.Id means the caller's object is marked as saved and later saves update
        // it.
        return b.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeleteBudget(long id) => Exec("DELETE FROM Budgets WHERE Id = $id;", id);

    // ---------- Goals ----------

    public List<Goal> GetGoals(string scope)
    {
        using var conn = Open();
        var list = new List<Goal>();
        using var cmd = conn.CreateCommand();
        // Rows come back in the order of the CreatedAt text as stored by Iso.
        cmd.CommandText =
            "SELECT Id, Scope, Name, Icon, Target, Saved, TargetDate, CreatedAt, Why, Stakes, " +
            "MonthlyPlan FROM Goals WHERE Scope = $s ORDER BY CreatedAt;";
        cmd.Parameters.AddWithValue("$s", scope);
        using var r = cmd.ExecuteReader();
        // Target, Saved and CreatedAt are read without null checks. Why, Stakes and MonthlyPlan
        // fall back to "", "" and 0 when NULL.
        while (r.Read())
            list.Add(new Goal
            {
                Id = r.GetInt64(0),
                Scope = r.GetString(1),
                Name = r.GetString(2),
                Icon = r.GetString(3),
                Target = (decimal)r.GetDouble(4),
                Saved = (decimal)r.GetDouble(5),
                TargetDate = r.IsDBNull(6) ? (DateTime?)null : ParseIso(r.GetString(6)),
                CreatedAt = ParseIso(r.GetString(7)),
                Why = r.IsDBNull(8) ? "" : r.GetString(8),
                Stakes = r.IsDBNull(9) ? "" : r.GetString(9),
                MonthlyPlan = r.IsDBNull(10) ? 0m : (decimal)r.GetDouble(10),
            });
        return list;
    }

    public long SaveGoal(Goal g)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The UPDATE leaves CreatedAt alone, so a goal keeps its original creation time even
        // though $c is still bound.
        cmd.CommandText = g.Id == 0
            ? @"INSERT INTO Goals (Scope, Name, Icon, Target, Saved, TargetDate, CreatedAt, Why, Stakes, MonthlyPlan)
VALUES ($s, $n, $i, $t, $sv, $td, $c, $why, $stakes, $plan); SELECT last_insert_rowid();"
            : @"UPDATE Goals SET Scope=$s, Name=$n, Icon=$i, Target=$t, Saved=$sv, TargetDate=$td,
    Why=$why, Stakes=$stakes, MonthlyPlan=$plan WHERE Id=$id; SELECT $id;";
        cmd.Parameters.AddWithValue("$s", g.Scope);
        cmd.Parameters.AddWithValue("$n", g.Name);
        cmd.Parameters.AddWithValue("$i", g.Icon);
        cmd.Parameters.AddWithValue("$t", (double)g.Target);
        cmd.Parameters.AddWithValue("$sv", (double)g.Saved);
        // A goal without a target date is stored as NULL rather than as a formatted date.
        cmd.Parameters.AddWithValue("$td", g.TargetDate is { } d ? Iso(d) : DBNull.Value);
        cmd.Parameters.AddWithValue("$c", Iso(g.CreatedAt));
        cmd.Parameters.AddWithValue("$why", g.Why);
        cmd.Parameters.AddWithValue("$stakes", g.Stakes);
        cmd.Parameters.AddWithValue("$plan", (double)g.MonthlyPlan);
        cmd.Parameters.AddWithValue("$id", g.Id);
        return g.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeleteGoal(long id)
    {
        using var conn = Open();
        // Child rows in GoalCheckpoints, FundLocations and GoalContributions are removed before
        // the goal itself. If any statement throws, Commit is never reached and disposing the
        // transaction rolls every delete back.
        using var tx = conn.BeginTransaction();
        foreach (var sql in new[]
        {
            "DELETE FROM GoalCheckpoints WHERE GoalId = $id;",
            "DELETE FROM FundLocations WHERE GoalId = $id;",
            "DELETE FROM GoalContributions WHERE GoalId = $id;",
            "DELETE FROM Goals WHERE Id = $id;",
        })
        {
            // Each statement gets a fresh command, and every command is enlisted in the same
            // transaction.
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // ---------- Documents & ledger (Financial Document Ingestion Engine) ----------

    /// <summary>Total stored documents across receipts, income and statements — the vault's size.</summary>
    public int CountDocuments()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The three counts are added in a single statement. Unlike the methods below, there is no
        // try/catch here, so a missing table makes this throw.
        cmd.CommandText =
            @"SELECT (SELECT COUNT(*) FROM Receipts)
     + (SELECT COUNT(*) FROM Incomes)
     + (SELECT COUNT(*) FROM Statements);";
        // SQLite returns the sum as a 64-bit integer; Convert narrows it to int.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Every file a stored document's <c>ImagePath</c> points at — used to prune orphans from the vault.</summary>
    public List<string> GetAllImageReferences()
    {
        var refs = new List<string>();
        using var conn = Open();
        // The table names come from this fixed array, which is why they can be interpolated into
        // the SQL.
        foreach (var table in new[] { "Receipts", "Incomes", "Statements" })
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT ImagePath FROM {table} WHERE ImagePath IS NOT NULL AND ImagePath <> '';";
            // A failure on one table is swallowed so the other tables are still read. The list can
            // hold the same path more than once if several rows point at it.
            try
            {
                using var r = cmd.ExecuteReader();
                while (r.Read()) refs.Add(r.GetString(0));
            }
            catch { /* table may not exist on a fresh database */ }
        }
        return refs;
    }

    /// <summary>
    /// Empties every financial table in one transaction and returns how many documents
    /// and ledger entries were there before.
    /// </summary>
    public (int, int) EraseFinancialRecords()
    {
        // Dashboards and NetWorthPresets are not in this list, so erasing financial records leaves
        // them in place.
        var tables = new[]
        {
            "Items", "DocTags", "DocFields", "DocVerifications", "DocumentLinks", "TransactionInstances",
            "AssetTransactions", "PhysicalAssets", "LedgerEntries", "Accounts", "Receipts", "Incomes",
            "Statements", "Cards", "GoalCheckpoints", "FundLocations", "GoalContributions", "Goals", "Budgets", "MerchantRules",
            "LearnedItems", "VendorProfiles", "PriceObservations",
        };

        using var conn = Open();
        using var tx = conn.BeginTransaction();

        // This local function uses the outer connection and transaction. It reports 0 for a table
        // that cannot be counted, such as one that does not exist yet.
        int Count(string table)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = $"SELECT COUNT(*) FROM {table};";
            try
            {
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch
            {
                return 0;
            }
        }

        // The counts are taken inside the same transaction before any delete, so they match what
        // the loop below removes.
        var documents = Count("Receipts") + Count("Incomes") + Count("Statements");
        var ledgerEntries = Count("LedgerEntries");

        foreach (var table in tables)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Tables are emptied one by one in array order, and a failing table is skipped without
            // aborting the rest.
            cmd.CommandText = $"DELETE FROM {table};";
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch { /* table may not exist on a fresh database */ }
        }

        // Nothing is removed until this commit succeeds.
        tx.Commit();
        return (documents, ledgerEntries);
    }

    // ---------- Transaction instances (the fused, deduplicated ledger) ----------

    /// <summary>
    /// Replaces the whole <c>TransactionInstances</c> table with the supplied, already fused list.
    /// It is deleted and reinserted, never appended: every row in the table comes from the same
    /// rebuild, so a partial or repeated refresh can't leave a stale mix of old and new instances.
    /// </summary>
    public int ReplaceTransactionInstances(
        IEnumerable<(string Key, string Scope, DateTime OccurredAt, decimal Amount, string Merchant,
                     string Category, int EvidenceCount, string Sources)> rows)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        // The whole table is cleared first, inside the transaction, so readers see either the old
        // set or the new set.
        using (var clear = conn.CreateCommand())
        {
            clear.Transaction = tx;
            clear.CommandText = "DELETE FROM TransactionInstances;";
            clear.ExecuteNonQuery();
        }

        var count = 0;
        // Every row in the batch shares one CapturedAt value, taken from local time.
        var now = Iso(DateTime.Now);
        // Rows are enumerated inside the open transaction. An exception thrown while producing
        // them skips the commit, so the old table survives intact.
        foreach (var row in rows)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // ON CONFLICT handles duplicate keys within the supplied rows: a later row overwrites
            // an earlier one. For example, three rows where two share a Key leave two rows in the
            // table, but count still reaches 3.
            cmd.CommandText =
                @"INSERT INTO TransactionInstances
    (InstanceKey, Scope, OccurredAt, Amount, Merchant, Category, EvidenceCount, Sources, CapturedAt)
VALUES ($k, $s, $at, $amt, $m, $c, $n, $src, $cap)
ON CONFLICT(InstanceKey) DO UPDATE SET
    Scope=$s, OccurredAt=$at, Amount=$amt, Merchant=$m, Category=$c,
    EvidenceCount=$n, Sources=$src, CapturedAt=$cap;";
            cmd.Parameters.AddWithValue("$k", row.Key);
            cmd.Parameters.AddWithValue("$s", row.Scope);
            cmd.Parameters.AddWithValue("$at", Iso(row.OccurredAt));
            cmd.Parameters.AddWithValue("$amt", (double)row.Amount);
            cmd.Parameters.AddWithValue("$m", row.Merchant);
            cmd.Parameters.AddWithValue("$c", row.Category);
            cmd.Parameters.AddWithValue("$n", row.EvidenceCount);
            cmd.Parameters.AddWithValue("$src", row.Sources);
            cmd.Parameters.AddWithValue("$cap", now);
            cmd.ExecuteNonQuery();
            count++;
        }

        tx.Commit();
        // The return value is the number of rows supplied, not the number of distinct instances
        // stored.
        return count;
    }

    public int CountTransactionInstances()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM TransactionInstances;";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    // ---------- Dashboards ----------

    public List<UserDashboard> GetDashboards(string scope)
    {
        using var conn = Open();
        var list = new List<UserDashboard>();
        using var cmd = conn.CreateCommand();
        // Id breaks ties between dashboards that share a SortOrder.
        cmd.CommandText = @"SELECT Id, Scope, Name, SortOrder, CreatedAt FROM Dashboards
WHERE Scope = $s ORDER BY SortOrder, Id;";
        cmd.Parameters.AddWithValue("$s", scope);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new UserDashboard
            {
                Id = r.GetInt64(0),
                Scope = r.GetString(1),
                Name = r.GetString(2),
                SortOrder = (int)r.GetInt64(3),
                CreatedAt = ParseIso(r.GetString(4)),
            });
        return list;
    }

    public long SaveDashboard(UserDashboard dashboard)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // As with goals, an update keeps the original CreatedAt.
        cmd.CommandText = dashboard.Id == 0
            ? "INSERT INTO Dashboards (Scope, Name, SortOrder, CreatedAt) VALUES ($s, $n, $o, $c); SELECT last_insert_rowid();"
            : "UPDATE Dashboards SET Scope=$s, Name=$n, SortOrder=$o WHERE Id=$id; SELECT $id;";
        cmd.Parameters.AddWithValue("$s", dashboard.Scope);
        cmd.Parameters.AddWithValue("$n", dashboard.Name);
        cmd.Parameters.AddWithValue("$o", dashboard.SortOrder);
        cmd.Parameters.AddWithValue("$c", Iso(dashboard.CreatedAt));
        cmd.Parameters.AddWithValue("$id", dashboard.Id);
        return dashboard.Id = (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// The tiles are removed first, then the dashboard row. These are two separate calls rather
    /// than one transaction.
    /// </summary>
    public void DeleteDashboard(long id, string pageKey)
    {
        // Removing a dashboard should not strand its tiles in the store forever.
        DeleteWidgetTilesFor(pageKey);
        Exec("DELETE FROM Dashboards WHERE Id = $id;", id);
    }

    // ---------- Goal checkpoints ----------

    public List<GoalCheckpoint> GetCheckpoints(long goalId)
    {
        using var conn = Open();
        var list = new List<GoalCheckpoint>();
        using var cmd = conn.CreateCommand();
        // Checkpoints sort by SortOrder, and by Amount when SortOrder ties.
        cmd.CommandText = @"SELECT Id, GoalId, Name, Amount, DueDate, SortOrder, ReachedAt
FROM GoalCheckpoints WHERE GoalId = $g ORDER BY SortOrder, Amount;";
        cmd.Parameters.AddWithValue("$g", goalId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new GoalCheckpoint
            {
                Id = r.GetInt64(0),
                GoalId = r.GetInt64(1),
                Name = r.GetString(2),
                Amount = (decimal)r.GetDouble(3),
                DueDate = r.IsDBNull(4) ? null : ParseIso(r.GetString(4)),
                SortOrder = (int)r.GetInt64(5),
                ReachedAt = r.IsDBNull(6) ? null : ParseIso(r.GetString(6)),
            });
        return list;
    }

    public long SaveCheckpoint(GoalCheckpoint c)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = c.Id == 0
            ? @"INSERT INTO GoalCheckpoints (GoalId, Name, Amount, DueDate, SortOrder, ReachedAt)
VALUES ($g, $n, $a, $d, $o, $r); SELECT last_insert_rowid();"
            : @"UPDATE GoalCheckpoints SET GoalId=$g, Name=$n, Amount=$a, DueDate=$d, SortOrder=$o, ReachedAt=$r
WHERE Id=$id; SELECT $id;";
        cmd.Parameters.AddWithValue("$g", c.GoalId);
        cmd.Parameters.AddWithValue("$n", c.Name);
        cmd.Parameters.AddWithValue("$a", (double)c.Amount);
        cmd.Parameters.AddWithValue("$d", c.DueDate is { } d ? Iso(d) : DBNull.Value);
        cmd.Parameters.AddWithValue("$o", c.SortOrder);
        // A checkpoint that has not been reached is stored with a NULL ReachedAt.
        cmd.Parameters.AddWithValue("$r", c.ReachedAt is { } ra ? Iso(ra) : DBNull.Value);
        cmd.Parameters.AddWithValue("$id", c.Id);
        return c.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeleteCheckpoint(long id) => Exec("DELETE FROM GoalCheckpoints WHERE Id = $id;", id);

    /// <summary>
    /// Removes every checkpoint of a goal while leaving the goal itself in place.
    /// </summary>
    public void DeleteCheckpointsFor(long goalId) =>
        Exec("DELETE FROM GoalCheckpoints WHERE GoalId = $id;", goalId);

    // ---------- Goal contributions (the deposit ledger) ----------

    public void AddGoalContribution(long goalId, decimal amount, DateTime at)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // This is append-only: each call adds a new row, and nothing merges or deduplicates
        // deposits.
        cmd.CommandText = "INSERT INTO GoalContributions (GoalId, Amount, At) VALUES ($g, $a, $t);";
        cmd.Parameters.AddWithValue("$g", goalId);
        cmd.Parameters.AddWithValue("$a", (double)amount);
        cmd.Parameters.AddWithValue("$t", Iso(at));
        cmd.ExecuteNonQuery();
    }

    public List<GoalContribution> GetGoalContributions(long goalId)
    {
        using var conn = Open();
        var list = new List<GoalContribution>();
        using var cmd = conn.CreateCommand();
        // Deposits are returned in the order of their stored At text.
        cmd.CommandText = "SELECT Id, GoalId, Amount, At FROM GoalContributions WHERE GoalId = $g ORDER BY At;";
        cmd.Parameters.AddWithValue("$g", goalId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new GoalContribution
            {
                Id = r.GetInt64(0),
                GoalId = r.GetInt64(1),
                Amount = (decimal)r.GetDouble(2),
                At = ParseIso(r.GetString(3)),
            });
        return list;
    }

    // ---------- Net-worth presets ----------

    public List<NetWorthPreset> GetNetWorthPresets(string scope)
    {
        using var conn = Open();
        var list = new List<NetWorthPreset>();
        using var cmd = conn.CreateCommand();
        // Both exclusion columns are read with GetString without a null check. SaveNetWorthPreset
        // always writes a string, which is "" when a set is empty.
        cmd.CommandText = "SELECT Id, Scope, Name, ExcludedAccounts, ExcludedComponents FROM NetWorthPresets WHERE Scope = $s ORDER BY Name;";
        cmd.Parameters.AddWithValue("$s", scope);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new NetWorthPreset
            {
                Id = r.GetInt64(0),
                Scope = r.GetString(1),
                Name = r.GetString(2),
                ExcludedAccountIds = ParseIdSet(r.GetString(3)),
                ExcludedComponents = ParseStringSet(r.GetString(4)),
            });
        return list;
    }

    public long SaveNetWorthPreset(NetWorthPreset p)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = p.Id == 0
            ? @"INSERT INTO NetWorthPresets (Scope, Name, ExcludedAccounts, ExcludedComponents)
VALUES ($s, $n, $a, $c); SELECT last_insert_rowid();"
            : @"UPDATE NetWorthPresets SET Scope=$s, Name=$n, ExcludedAccounts=$a, ExcludedComponents=$c
WHERE Id=$id; SELECT $id;";
        cmd.Parameters.AddWithValue("$s", p.Scope);
        cmd.Parameters.AddWithValue("$n", p.Name);
        // Stored as comma-separated lists.
        cmd.Parameters.AddWithValue("$a", string.Join(",", p.ExcludedAccountIds));
        // A component name that contains a comma comes back as separate entries when
        // ParseStringSet splits it.
        cmd.Parameters.AddWithValue("$c", string.Join(",", p.ExcludedComponents));
        cmd.Parameters.AddWithValue("$id", p.Id);
        return p.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeleteNetWorthPreset(long id) => Exec("DELETE FROM NetWorthPresets WHERE Id = $id;", id);

    /// <summary>Parses a comma-separated list of ids, dropping anything non-numeric.</summary>
    static HashSet<long> ParseIdSet(string csv)
    {
        // Blank and non-numeric parts are skipped, and repeats collapse. For example, " 3, x,,7
        // ,3" yields {3, 7}.
        var set = new HashSet<long>();
        foreach (var part in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (long.TryParse(part, out var id)) set.Add(id);
        return set;
    }

    /// <summary>
    /// Matching ignores case, so "Cash,cash" becomes a single entry, and "" becomes an empty set.
    /// </summary>
    static HashSet<string> ParseStringSet(string csv) =>
        new(csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase);

    // ---------- Fund locations ----------
    // The ranked answer to "where is this goal's money held." Always replaces the
    // goal's whole breakdown in one transaction: a partial save could leave two
    // different breakdowns blended into one.

    public List<FundLocation> GetFundLocations(long goalId)
    {
        using var conn = Open();
        var list = new List<FundLocation>();
        using var cmd = conn.CreateCommand();
        // Locations sort by SortOrder, and by larger Share first when SortOrder ties.
        cmd.CommandText = @"SELECT Id, GoalId, Kind, Name, Share, SortOrder, Note
FROM FundLocations WHERE GoalId = $g ORDER BY SortOrder, Share DESC;";
        cmd.Parameters.AddWithValue("$g", goalId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new FundLocation
            {
                Id = r.GetInt64(0),
                GoalId = r.GetInt64(1),
                Kind = r.GetString(2),
                Name = r.GetString(3),
                Share = r.GetDouble(4),
                SortOrder = (int)r.GetInt64(5),
                Note = r.GetString(6),
            });
        return list;
    }

    public int SaveFundLocations(long goalId, IEnumerable<FundLocation> locations)
    {
        // Only locations with a positive share are kept, at most 20 of them.
        var rows = locations.Where(l => l.Share > 0).Take(20).ToList();

        using var conn = Open();
        // The delete and the inserts share this transaction, so a failed insert leaves the
        // previous breakdown untouched.
        using var tx = conn.BeginTransaction();

        // All existing locations for the goal are removed, whether or not they appear in the new
        // list.
        using (var clear = conn.CreateCommand())
        {
            clear.Transaction = tx;
            clear.CommandText = "DELETE FROM FundLocations WHERE GoalId = $g;";
            clear.Parameters.AddWithValue("$g", goalId);
            clear.ExecuteNonQuery();
        }

        for (var i = 0; i < rows.Count; i++)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO FundLocations (GoalId, Kind, Name, Share, SortOrder, Note)
VALUES ($g, $k, $n, $s, $o, $note);";
            cmd.Parameters.AddWithValue("$g", goalId);
            cmd.Parameters.AddWithValue("$k", rows[i].Kind);
            cmd.Parameters.AddWithValue("$n", rows[i].Name);
            cmd.Parameters.AddWithValue("$s", rows[i].Share);
            // SortOrder is renumbered 0, 1, 2 and so on from the list position, so any incoming
            // SortOrder values are ignored.
            cmd.Parameters.AddWithValue("$o", i);
            cmd.Parameters.AddWithValue("$note", rows[i].Note);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
        // An empty or all-zero input clears the goal's breakdown and returns 0.
        return rows.Count;
    }
}
