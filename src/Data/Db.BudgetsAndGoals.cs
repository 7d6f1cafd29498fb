/*
 * Maps budgets, savings goals (with their checkpoints, contributions and fund locations),
 * dashboards and net-worth presets between SQLite tables and model objects, each call opening its
 * own connection through Open. Every Save method inserts when Id is 0 and updates otherwise,
 * returns the row id and writes it back onto the object. Money values are bound as double and read
 * back with GetDouble, then cast to decimal. Multi-row writes (goal deletion, erasing records,
 * rebuilding the transaction-instance index) run in one transaction, so an exception before Commit
 * leaves all of that call's changes undone when the transaction is disposed.
 */
using Microsoft.Data.Sqlite;
using CynoVo.Models;

namespace CynoVo.Data;

/// <summary>Repository over a single SQLite document DB.</summary>
public partial class Db
{
    // ------------------------------------------------------------------ budgets
    public List<Budget> GetBudgets(string scope)
    {
        using var conn = Open();
        var list = new List<Budget>();
        using var cmd = conn.CreateCommand();
        // COLLATE NOCASE makes the category order ignore letter case.
        cmd.CommandText = "SELECT Id, Scope, Category, MonthlyLimit, Rollover FROM Budgets WHERE Scope = $s ORDER BY Category COLLATE NOCASE;";
        cmd.Parameters.AddWithValue("$s", scope);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Budget
            {
                Id = r.GetInt64(0),
                Scope = r.GetString(1),
                Category = r.GetString(2),
                MonthlyLimit = (decimal)r.GetDouble(3),
                Rollover = r.GetInt64(4) != 0,
            });
        return list;
    }

    /// <summary>
    /// Inserts when Id is 0, otherwise updates the row with that Id; either way the resulting id is
    /// assigned to b.Id and returned.
    /// </summary>
    public long SaveBudget(Budget b)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        if (b.Id == 0)
            cmd.CommandText = "INSERT INTO Budgets (Scope, Category, MonthlyLimit, Rollover) VALUES ($s, $c, $m, $r); SELECT last_insert_rowid();";
        else
            cmd.CommandText = "UPDATE Budgets SET Scope=$s, Category=$c, MonthlyLimit=$m, Rollover=$r WHERE Id=$id; SELECT $id;";
        cmd.Parameters.AddWithValue("$s", b.Scope);
        cmd.Parameters.AddWithValue("$c", b.Category);
        cmd.Parameters.AddWithValue("$m", (double)b.MonthlyLimit);
        cmd.Parameters.AddWithValue("$r", b.Rollover ? 1 : 0);
        // $id is bound in both branches, though only the UPDATE text uses it.
        cmd.Parameters.AddWithValue("$id", b.Id);
        return b.Id = (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Removes only the budget row; no other table is touched.
    /// </summary>
    public void DeleteBudget(long id) => Exec("DELETE FROM Budgets WHERE Id = $id;", id);

    // -------------------------------------------------------------------- goals
    public List<Goal> GetGoals(string scope)
    {
        using var conn = Open();
        var list = new List<Goal>();
        using var cmd = conn.CreateCommand();
        // Goals come back oldest first; CreatedAt is stored as text, so the order follows that
        // text.
        cmd.CommandText = "SELECT Id, Scope, Name, Icon, Target, Saved, TargetDate, CreatedAt, Why, Stakes, MonthlyPlan FROM Goals WHERE Scope = $s ORDER BY CreatedAt;";
        cmd.Parameters.AddWithValue("$s", scope);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Goal
            {
                Id = r.GetInt64(0),
                Scope = r.GetString(1),
                Name = r.GetString(2),
                Icon = r.GetString(3),
                Target = (decimal)r.GetDouble(4),
                Saved = (decimal)r.GetDouble(5),
                TargetDate = r.IsDBNull(6) ? null : ParseIso(r.GetString(6)),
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
        // The UPDATE leaves CreatedAt alone, so it keeps the value written at insert even though
        // $c is bound on both paths.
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
        // A missing target date is written as SQL NULL, which GetGoals reads back as null.
        cmd.Parameters.AddWithValue("$td", g.TargetDate is { } d ? Iso(d) : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$c", Iso(g.CreatedAt));
        cmd.Parameters.AddWithValue("$why", g.Why);
        cmd.Parameters.AddWithValue("$stakes", g.Stakes);
        cmd.Parameters.AddWithValue("$plan", (double)g.MonthlyPlan);
        cmd.Parameters.AddWithValue("$id", g.Id);
        return g.Id = (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Deletes the goal's checkpoints, fund locations and contributions before the goal itself, all
    /// in one transaction, so a failure in any statement commits none of them.
    /// </summary>
    public void DeleteGoal(long id)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        foreach (var sql in new[]
        {
            "DELETE FROM GoalCheckpoints WHERE GoalId = $id;",
            "DELETE FROM FundLocations WHERE GoalId = $id;",
            "DELETE FROM GoalContributions WHERE GoalId = $id;",
            "DELETE FROM Goals WHERE Id = $id;",
        })
        {
            // Each statement gets its own command, which must be enlisted in tx before it
            // executes.
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // ------------------------------------------------------------------- stats

    public int CountDocuments()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Sums the row counts of the three document tables in one query, e.g. 4 receipts, 2
        // incomes and 1 statement give 7.
        cmd.CommandText = @"SELECT (SELECT COUNT(*) FROM Receipts)
     + (SELECT COUNT(*) FROM Incomes)
     + (SELECT COUNT(*) FROM Statements);";
        // SQLite returns COUNT as a 64-bit value, so Convert narrows it to int.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Image paths any document rows still reference (null/empty ImagePath rows ignored).</summary>
    public List<string> GetAllImageReferences()
    {
        var list = new List<string>();
        using var conn = Open();
        // The table names come from this fixed array, which is why they can be interpolated into
        // the SQL.
        foreach (var table in new[] { "Receipts", "Incomes", "Statements" })
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT ImagePath FROM {table} WHERE ImagePath IS NOT NULL AND ImagePath <> '';";
            // An error on one table is swallowed and the loop moves on, so the result holds
            // whatever the other tables returned; duplicates across rows are kept.
            try
            {
                using var r = cmd.ExecuteReader();
                while (r.Read()) list.Add(r.GetString(0));
            }
            catch { }
        }
        return list;
    }

    /// <summary>Removes document, ledger, account, goal and budget records; returns how many documents
    /// and ledger entries there were.</summary>
    public (int Statements, int LedgerEntries) EraseFinancialRecords()
    {
        // Dependent tables such as Items, DocTags and LedgerEntries come before the document and
        // account tables they relate to; tables not named here, such as Dashboards and
        // NetWorthPresets, get no delete from this method.
        string[] tables =
        {
            "Items", "DocTags", "DocFields", "DocVerifications", "DocumentLinks",
            "TransactionInstances", "AssetTransactions", "PhysicalAssets", "LedgerEntries", "Accounts",
            "Receipts", "Incomes", "Statements", "Cards", "GoalCheckpoints", "FundLocations", "GoalContributions", "Goals", "Budgets", "MerchantRules", "LearnedItems",
            "VendorProfiles", "PriceObservations",
        };

        using var conn = Open();
        using var tx = conn.BeginTransaction();
        // Counts run inside the same transaction as the deletes; a table that cannot be counted
        // contributes 0.
        int Count(string table)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = $"SELECT COUNT(*) FROM {table};";
            try { return Convert.ToInt32(cmd.ExecuteScalar()); } catch { return 0; }
        }

        // The first returned value sums all three document tables, e.g. 5 receipts, 3 incomes and
        // 2 statements give 10.
        var statements = Count("Receipts") + Count("Incomes") + Count("Statements");
        var ledger = Count("LedgerEntries");

        // A failing delete is ignored so the remaining tables are still cleared before the commit.
        foreach (var table in tables)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = $"DELETE FROM {table};";
            try { cmd.ExecuteNonQuery(); } catch { }
        }

        tx.Commit();
        return (statements, ledger);
    }

    /// <summary>Replaces the transaction-instance index with the given rows.</summary>
    public int ReplaceTransactionInstances(IEnumerable<(string Key, string Scope, DateTime OccurredAt, decimal Amount, string Merchant, string Category, int EvidenceCount, string Sources)> rows)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        // Empties the whole index, every scope included, before reinserting.
        using (var clear = conn.CreateCommand())
        {
            clear.Transaction = tx;
            clear.CommandText = "DELETE FROM TransactionInstances;";
            clear.ExecuteNonQuery();
        }

        var count = 0;
        // Taken once, so every row written by this call shares the same CapturedAt.
        var captured = Iso(DateTime.Now);
        // rows is enumerated inside the transaction; if enumeration or an insert throws, the
        // delete above is rolled back too.
        foreach (var row in rows)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Since the table was just cleared, the upsert only fires when the input repeats a
            // key; the later row then overwrites the earlier one.
            cmd.CommandText = @"INSERT INTO TransactionInstances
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
            cmd.Parameters.AddWithValue("$cap", captured);
            cmd.ExecuteNonQuery();
            // Counts every input row, duplicates included: keys A, B, A return 3 while only 2 rows
            // are stored, A holding the third row's values.
            count++;
        }

        tx.Commit();
        return count;
    }

    /// <summary>
    /// Counts instance rows across all scopes.
    /// </summary>
    public int CountTransactionInstances()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM TransactionInstances;";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public List<UserDashboard> GetDashboards(string scope)
    {
        using var conn = Open();
        var list = new List<UserDashboard>();
        using var cmd = conn.CreateCommand();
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
        // As in SaveGoal, an update does not rewrite CreatedAt.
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
    /// Clears the widget tiles keyed by pageKey first, then the dashboard row; the two deletes are
    /// separate calls, not one transaction.
    /// </summary>
    public void DeleteDashboard(long id, string pageKey)
    {
        DeleteWidgetTilesFor(pageKey);
        Exec("DELETE FROM Dashboards WHERE Id = $id;", id);
    }

    // --------------------------------------------------------------- checkpoints

    public List<GoalCheckpoint> GetCheckpoints(long goalId)
    {
        using var conn = Open();
        var list = new List<GoalCheckpoint>();
        using var cmd = conn.CreateCommand();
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

    /// <summary>
    /// Inserts when Id is 0, otherwise rewrites every column, including GoalId, so a checkpoint can
    /// be moved to another goal.
    /// </summary>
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
        cmd.Parameters.AddWithValue("$d", c.DueDate is { } d ? Iso(d) : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$o", c.SortOrder);
        cmd.Parameters.AddWithValue("$r", c.ReachedAt is { } r ? Iso(r) : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$id", c.Id);
        return c.Id = (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Removes a single checkpoint by its own id.
    /// </summary>
    public void DeleteCheckpoint(long id) => Exec("DELETE FROM GoalCheckpoints WHERE Id = $id;", id);

    /// <summary>
    /// Removes every checkpoint of one goal, leaving the goal itself.
    /// </summary>
    public void DeleteCheckpointsFor(long goalId) => Exec("DELETE FROM GoalCheckpoints WHERE GoalId = $id;", goalId);

    // ------------------------------------------------------------ contributions

    public void AddGoalContribution(long goalId, decimal amount, DateTime at)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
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
        // Contributions come back in the order of their At text.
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

    // ------------------------------------------------- net-worth presets

    public List<NetWorthPreset> GetNetWorthPresets(string scope)
    {
        using var conn = Open();
        var list = new List<NetWorthPreset>();
        using var cmd = conn.CreateCommand();
        // The excluded accounts and components are stored as comma-joined text and parsed back
        // into sets.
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
        // Joined with commas and split again on read, so a component name containing a comma comes
        // back as several entries.
        cmd.Parameters.AddWithValue("$a", string.Join(",", p.ExcludedAccountIds));
        cmd.Parameters.AddWithValue("$c", string.Join(",", p.ExcludedComponents));
        cmd.Parameters.AddWithValue("$id", p.Id);
        return p.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeleteNetWorthPreset(long id) => Exec("DELETE FROM NetWorthPresets WHERE Id = $id;", id);

    /// <summary>
    /// Splits comma-separated text into ids, dropping empty parts and parts that do not parse: "3,
    /// x,,7" gives {3, 7}; an empty string gives an empty set.
    /// </summary>
    private static HashSet<long> ParseIdSet(string csv)
    {
        var set = new HashSet<long>();
        foreach (var part in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (long.TryParse(part, out var v)) set.Add(v);
        return set;
    }

    /// <summary>
    /// Comparison ignores case, so "Cash,cash" yields one entry.
    /// </summary>
    private static HashSet<string> ParseStringSet(string csv) =>
        new(csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase);

    // --------------------------------------------------------- fund locations

    public List<FundLocation> GetFundLocations(long goalId)
    {
        using var conn = Open();
        var list = new List<FundLocation>();
        using var cmd = conn.CreateCommand();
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
}
