/*
 * Loads and saves balance snapshots and paycheck allocation rules in SQLite, opening a fresh
 * connection per call through Open. Snapshots are keyed by account and calendar day, so saving
 * twice on one day replaces that day's balance. Allocations are saved by Id: an Id of zero inserts
 * a new row, and any other Id updates that row. Both save methods write the resulting Id back onto
 * the object they were given and return it.
 */
namespace CynoVo.Data;

/// Balance-history and paycheck-engine data access.
public partial class Db
{
    // ---------------------------------------------------------------
    //  Balance history
    // ---------------------------------------------------------------
    public List<Models.BalanceSnapshot> GetBalanceSnapshots(long? accountId = null)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // A null accountId returns snapshots for all accounts. Ordering by AsOf gives oldest
        // first, because SaveBalanceSnapshot stores AsOf in the sortable yyyy-MM-dd form.
        cmd.CommandText = "SELECT * FROM BalanceSnapshots"
            + (accountId.HasValue ? " WHERE AccountId = $a" : "")
            + " ORDER BY AsOf;";
        if (accountId.HasValue) cmd.Parameters.AddWithValue("$a", accountId.Value);

        using var reader = cmd.ExecuteReader();
        var list = new List<Models.BalanceSnapshot>();
        while (reader.Read())
            list.Add(new Models.BalanceSnapshot
            {
                Id = reader.GetInt64(reader.GetOrdinal("Id")),
                AccountId = reader.GetInt64(reader.GetOrdinal("AccountId")),
                AsOf = ParseIso(reader.GetString(reader.GetOrdinal("AsOf"))),
                Balance = (decimal)reader.GetDouble(reader.GetOrdinal("Balance")),
                Source = reader.GetString(reader.GetOrdinal("Source")),
                CreatedAt = ParseIso(reader.GetString(reader.GetOrdinal("CreatedAt"))),
            });
        return list;
    }

    public long SaveBalanceSnapshot(Models.BalanceSnapshot s)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO BalanceSnapshots (AccountId, AsOf, Balance, Source, CreatedAt)
VALUES ($acct, $asof, $bal, $src, $created)
ON CONFLICT (AccountId, AsOf) DO UPDATE
    SET Balance = excluded.Balance, Source = excluded.Source;
SELECT Id FROM BalanceSnapshots WHERE AccountId = $acct AND AsOf = $asof;";
        cmd.Parameters.AddWithValue("$acct", s.AccountId);
        // AsOf is cut to its date, so the upsert on (AccountId, AsOf) keeps one row per account
        // per day. A second save that day updates Balance and Source but keeps the row's Id and
        // CreatedAt, and the trailing SELECT returns that Id.
        cmd.Parameters.AddWithValue("$asof", s.AsOf.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$bal", (double)s.Balance);
        cmd.Parameters.AddWithValue("$src", s.Source);
        cmd.Parameters.AddWithValue("$created", Iso(s.CreatedAt));
        return s.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeleteBalanceSnapshot(long id) =>
        Exec("DELETE FROM BalanceSnapshots WHERE Id = $id;", id);

    // ---------------------------------------------------------------
    //  Paycheck Engine — allocation rules
    // ---------------------------------------------------------------
    public List<Models.PaycheckAllocation> GetPaycheckAllocations(string scope)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // SortOrder sets the listing order, and Id breaks ties between equal SortOrder values.
        cmd.CommandText = "SELECT * FROM PaycheckAllocations WHERE Scope = $s ORDER BY SortOrder, Id;";
        cmd.Parameters.AddWithValue("$s", scope);

        using var reader = cmd.ExecuteReader();
        var list = new List<Models.PaycheckAllocation>();
        // TargetKind and Mode text that does not parse as its enum falls back to the zero value.
        // Value goes from double to decimal, and SortOrder is narrowed from a 64-bit integer to
        // int.
        while (reader.Read())
            list.Add(new Models.PaycheckAllocation
            {
                Id = reader.GetInt64(reader.GetOrdinal("Id")),
                Scope = reader.GetString(reader.GetOrdinal("Scope")),
                Source = reader.GetString(reader.GetOrdinal("Source")),
                TargetKind = Enum.TryParse<Models.AllocationTarget>(
                    reader.GetString(reader.GetOrdinal("TargetKind")), out var tk) ? tk : 0,
                Target = reader.GetString(reader.GetOrdinal("Target")),
                Mode = Enum.TryParse<Models.AllocationMode>(
                    reader.GetString(reader.GetOrdinal("Mode")), out var md) ? md : 0,
                Value = (decimal)reader.GetDouble(reader.GetOrdinal("Value")),
                SortOrder = (int)reader.GetInt64(reader.GetOrdinal("SortOrder")),
                CreatedAt = ParseIso(reader.GetString(reader.GetOrdinal("CreatedAt"))),
            });
        return list;
    }

    public long SavePaycheckAllocation(Models.PaycheckAllocation a)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // An Id of zero means a new row, and the insert returns last_insert_rowid. Otherwise the
        // UPDATE rewrites every column except CreatedAt, and SELECT $id echoes the given Id back.
        cmd.CommandText = a.Id == 0
            ? @"INSERT INTO PaycheckAllocations (Scope, Source, TargetKind, Target, Mode, Value, SortOrder, CreatedAt)
VALUES ($scope, $src, $kind, $target, $mode, $value, $order, $created);
SELECT last_insert_rowid();"
            : @"UPDATE PaycheckAllocations SET Scope = $scope, Source = $src, TargetKind = $kind,
       Target = $target, Mode = $mode, Value = $value, SortOrder = $order
 WHERE Id = $id;
SELECT $id;";
        cmd.Parameters.AddWithValue("$scope", a.Scope);
        cmd.Parameters.AddWithValue("$src", a.Source);
        cmd.Parameters.AddWithValue("$kind", a.TargetKind.ToString());
        cmd.Parameters.AddWithValue("$target", a.Target);
        cmd.Parameters.AddWithValue("$mode", a.Mode.ToString());
        cmd.Parameters.AddWithValue("$value", (double)a.Value);
        cmd.Parameters.AddWithValue("$order", a.SortOrder);
        // Parameters for both statements are bound every time. $created is referenced only by the
        // insert text, and $id only by the update text.
        cmd.Parameters.AddWithValue("$created", Iso(a.CreatedAt));
        cmd.Parameters.AddWithValue("$id", a.Id);
        return a.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeletePaycheckAllocation(long id) =>
        Exec("DELETE FROM PaycheckAllocations WHERE Id = $id;", id);
}
