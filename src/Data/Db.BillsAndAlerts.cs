/*
 * Stores bills, daily account balance snapshots, paycheck allocation rules, per-scope alert rules
 * and raised alerts in SQLite, and maps each row back to its model object by column name. Most
 * methods open their own connection with Open and run one parameterized command. Save methods
 * write the new or matched row id back onto the object passed in and return it. Enums are stored
 * as their names and decimals as doubles; readers fall back to a default enum value when a stored
 * name does not parse. An alert is raised or refreshed by its AlertKey, later gets read, dismissed
 * or resolved timestamps, and GetAlerts by default shows only those neither dismissed nor
 * resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CynoVo.Models;
using Microsoft.Data.Sqlite;

namespace CynoVo.Data;

public partial class Db
{
    // ---- bills -------------------------------------------------------------------

    public List<Bill> GetBills(string? scope = null, bool includeMuted = true)
    {
        // A null scope reads bills from every scope. Muted bills are filtered in memory after the
        // read, not in SQL, so the query is the same either way. NOCASE ordering puts "electric"
        // before "Gas".
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Bills"
                          + (scope is null ? "" : " WHERE Scope = $s")
                          + " ORDER BY Name COLLATE NOCASE;";
        if (scope is not null) cmd.Parameters.AddWithValue("$s", scope);
        using var r = cmd.ExecuteReader();
        var list = new List<Bill>();
        while (r.Read())
        {
            var b = ReadBill(r);
            if (includeMuted || !b.IsMuted) list.Add(b);
        }
        return list;
    }

    public Bill? GetBillByMatchKey(string scope, string matchKey)
    {
        // A blank or whitespace key returns null without opening a connection, so an empty
        // MatchKey never matches a stored bill.
        if (string.IsNullOrWhiteSpace(matchKey)) return null;
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // LIMIT 1 means at most one bill is returned even if several rows in the scope share the
        // key.
        cmd.CommandText = "SELECT * FROM Bills WHERE Scope = $s AND MatchKey = $k LIMIT 1;";
        cmd.Parameters.AddWithValue("$s", scope);
        cmd.Parameters.AddWithValue("$k", matchKey);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadBill(r) : null;
    }

    public long SaveBill(Bill b)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // Id 0 marks a new bill and selects the INSERT. Any other id selects the UPDATE, which
        // leaves CreatedAt as first stored. Both statements end in a SELECT, so ExecuteScalar
        // returns an id on either path. For an update it echoes the given $id whether or not a row
        // matched.
        cmd.CommandText = b.Id == 0
            ? @"INSERT INTO Bills (Scope, Name, MatchKey, Category, Amount, Cadence, AnchorDate,
                   AccountId, IsAutoPay, IsMuted, Origin, Notes, CreatedAt, CustomDays)
VALUES ($scope, $name, $key, $cat, $amt, $cad, $anchor,
        $acct, $auto, $muted, $origin, $notes, $created, $days);
SELECT last_insert_rowid();"
            : @"UPDATE Bills SET Scope = $scope, Name = $name, MatchKey = $key, Category = $cat,
       Amount = $amt, Cadence = $cad, AnchorDate = $anchor, AccountId = $acct,
       IsAutoPay = $auto, IsMuted = $muted, Origin = $origin, Notes = $notes,
       CustomDays = $days
 WHERE Id = $id;
SELECT $id;";
        cmd.Parameters.AddWithValue("$scope", b.Scope);
        cmd.Parameters.AddWithValue("$name", b.Name);
        cmd.Parameters.AddWithValue("$key", b.MatchKey);
        cmd.Parameters.AddWithValue("$cat", b.Category);
        // Amount goes through double both here and in ReadBill, so the stored value is a REAL, not
        // an exact decimal.
        cmd.Parameters.AddWithValue("$amt", (double)b.Amount);
        // Cadence is stored as its enum name. ReadBill turns any name it cannot parse back into
        // Monthly.
        cmd.Parameters.AddWithValue("$cad", b.Cadence.ToString());
        cmd.Parameters.AddWithValue("$anchor", Iso(b.AnchorDate));
        // A null AccountId must become DBNull.Value to be written as SQL NULL; AddWithValue cannot
        // take a plain null.
        cmd.Parameters.AddWithValue("$acct", (object?)b.AccountId ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$auto", b.IsAutoPay ? 1 : 0);
        cmd.Parameters.AddWithValue("$muted", b.IsMuted ? 1 : 0);
        cmd.Parameters.AddWithValue("$origin", b.Origin);
        cmd.Parameters.AddWithValue("$notes", b.Notes);
        cmd.Parameters.AddWithValue("$created", Iso(b.CreatedAt));
        // A null CustomDays is saved as an empty string, and ReadBill also maps a NULL column to
        // "". Callers therefore always see a non-null string.
        cmd.Parameters.AddWithValue("$days", b.CustomDays ?? "");
        cmd.Parameters.AddWithValue("$id", b.Id);
        // The assignment stores the id on the bill and returns it. A new bill with Id 0 that
        // SQLite gives rowid 7 comes back with b.Id == 7.
        return b.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeleteBill(long id) => Exec("DELETE FROM Bills WHERE Id = $id;", id);

    /// <summary>
    /// Columns are looked up by name with GetOrdinal, so the column order of SELECT * does not
    /// matter. A renamed column fails here at read time.
    /// </summary>
    private static Bill ReadBill(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("Id")),
        Scope = r.GetString(r.GetOrdinal("Scope")),
        Name = r.GetString(r.GetOrdinal("Name")),
        MatchKey = r.GetString(r.GetOrdinal("MatchKey")),
        Category = r.GetString(r.GetOrdinal("Category")),
        Amount = (decimal)r.GetDouble(r.GetOrdinal("Amount")),
        Cadence = System.Enum.TryParse<Services.Cadence>(r.GetString(r.GetOrdinal("Cadence")), out var c)
            ? c : Services.Cadence.Monthly,
        AnchorDate = ParseIso(r.GetString(r.GetOrdinal("AnchorDate"))),
        AccountId = Long(r, "AccountId"),
        IsAutoPay = r.GetInt64(r.GetOrdinal("IsAutoPay")) != 0,
        IsMuted = r.GetInt64(r.GetOrdinal("IsMuted")) != 0,
        Origin = r.GetString(r.GetOrdinal("Origin")),
        Notes = r.GetString(r.GetOrdinal("Notes")),
        CreatedAt = ParseIso(r.GetString(r.GetOrdinal("CreatedAt"))),
        CustomDays = Str(r, "CustomDays") ?? "",
    };

    // ---- balance snapshots -------------------------------------------------------

    /// <summary>
    /// What an account held on a given day. One per account per day — logging
    /// again the same day replaces it rather than stacking duplicates.
    /// </summary>
    public List<BalanceSnapshot> GetBalanceSnapshots(long? accountId = null)
    {
        // A null accountId returns snapshots for all accounts. Rows are ordered by AsOf, oldest
        // first.
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT * FROM BalanceSnapshots"
                          + (accountId is null ? "" : " WHERE AccountId = $a")
                          + " ORDER BY AsOf;";
        if (accountId is not null) cmd.Parameters.AddWithValue("$a", accountId);
        using var r = cmd.ExecuteReader();
        var list = new List<BalanceSnapshot>();
        while (r.Read()) list.Add(new BalanceSnapshot
        {
            Id = r.GetInt64(r.GetOrdinal("Id")),
            AccountId = r.GetInt64(r.GetOrdinal("AccountId")),
            AsOf = ParseIso(r.GetString(r.GetOrdinal("AsOf"))),
            Balance = (decimal)r.GetDouble(r.GetOrdinal("Balance")),
            Source = r.GetString(r.GetOrdinal("Source")),
            CreatedAt = ParseIso(r.GetString(r.GetOrdinal("CreatedAt"))),
        });
        return list;
    }

    public long SaveBalanceSnapshot(BalanceSnapshot s)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // The upsert needs a unique index on (AccountId, AsOf); SQLite rejects ON CONFLICT without
        // one. On conflict only Balance and Source change, so CreatedAt and Id stay those of the
        // first save that day. The closing SELECT looks the Id up by key because last_insert_rowid
        // does not point at a row that was updated.
        cmd.CommandText = @"INSERT INTO BalanceSnapshots (AccountId, AsOf, Balance, Source, CreatedAt)
VALUES ($acct, $asof, $bal, $src, $created)
ON CONFLICT (AccountId, AsOf) DO UPDATE
    SET Balance = excluded.Balance, Source = excluded.Source;
SELECT Id FROM BalanceSnapshots WHERE AccountId = $acct AND AsOf = $asof;";
        cmd.Parameters.AddWithValue("$acct", s.AccountId);
        // AsOf is written as a date only, unlike the Iso timestamps. A morning save and an evening
        // save on the same day hit the same key, and the later one replaces the earlier.
        cmd.Parameters.AddWithValue("$asof", s.AsOf.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$bal", (double)s.Balance);
        cmd.Parameters.AddWithValue("$src", s.Source);
        cmd.Parameters.AddWithValue("$created", Iso(s.CreatedAt));
        return s.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeleteBalanceSnapshot(long id) =>
        Exec("DELETE FROM BalanceSnapshots WHERE Id = $id;", id);

    // ---- paycheck allocation -----------------------------------------------------

    public List<PaycheckAllocation> GetPaycheckAllocations(string scope)
    {
        // Allocations with the same SortOrder fall back to Id order, so ties keep their insertion
        // order.
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT * FROM PaycheckAllocations WHERE Scope = $s ORDER BY SortOrder, Id;";
        cmd.Parameters.AddWithValue("$s", scope);
        using var r = cmd.ExecuteReader();
        var list = new List<PaycheckAllocation>();
        while (r.Read()) list.Add(new PaycheckAllocation
        {
            Id = r.GetInt64(r.GetOrdinal("Id")),
            Scope = r.GetString(r.GetOrdinal("Scope")),
            Source = r.GetString(r.GetOrdinal("Source")),
            TargetKind = System.Enum.TryParse<AllocationTarget>(
                r.GetString(r.GetOrdinal("TargetKind")), out var tk) ? tk : AllocationTarget.Savings,
            Target = r.GetString(r.GetOrdinal("Target")),
            Mode = System.Enum.TryParse<AllocationMode>(
                r.GetString(r.GetOrdinal("Mode")), out var md) ? md : AllocationMode.Amount,
            Value = (decimal)r.GetDouble(r.GetOrdinal("Value")),
            SortOrder = (int)r.GetInt64(r.GetOrdinal("SortOrder")),
            CreatedAt = ParseIso(r.GetString(r.GetOrdinal("CreatedAt"))),
        });
        return list;
    }

    public long SavePaycheckAllocation(PaycheckAllocation a)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // As with bills, Id 0 inserts and anything else updates. The update never rewrites
        // CreatedAt, even though $created is always bound.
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
        cmd.Parameters.AddWithValue("$created", Iso(a.CreatedAt));
        cmd.Parameters.AddWithValue("$id", a.Id);
        return a.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeletePaycheckAllocation(long id) =>
        Exec("DELETE FROM PaycheckAllocations WHERE Id = $id;", id);

    // ---- alert rules -------------------------------------------------------------

    /// <summary>
    /// Alert rules are per-scope data. A scope that has never been asked about a kind
    /// gains its default rule the first time its rules are read.
    /// </summary>
    public List<AlertRule> GetAlertRules(string scope)
    {
        // Kinds are compared ignoring case. A stored "lowbalance" counts as present for a kind
        // spelled "LowBalance".
        var rules = ReadAlertRules(scope);

        // Top up any kind this scope has never been asked about and read the rules again.
        var missing = AlertKinds.All
            .Where(kind => !rules.Any(r => r.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // When every kind is already present, the first read is returned as is and the table is
        // not read a second time.
        if (missing.Count == 0) return rules;

        foreach (var kind in missing)
        {
            // Each missing kind is saved through the SaveAlertRule upsert, enabled and with that
            // kind's default threshold. For a scope holding rules for two of three kinds, exactly
            // one rule is inserted.
            SaveAlertRule(new AlertRule
            {
                Scope = scope,
                Kind = kind,
                IsEnabled = true,
                Threshold = AlertKinds.DefaultThreshold(kind),
            });
        }
        // The rules are read again so the returned list carries the database ids of the newly
        // inserted rules, still in Id order.
        return ReadAlertRules(scope);
    }

    private List<AlertRule> ReadAlertRules(string scope)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // Rows come back in Id order, which for seeded rules is the order of AlertKinds.All.
        cmd.CommandText = "SELECT * FROM AlertRules WHERE Scope = $s ORDER BY Id;";
        cmd.Parameters.AddWithValue("$s", scope);
        using var r = cmd.ExecuteReader();
        var list = new List<AlertRule>();
        while (r.Read()) list.Add(new AlertRule
        {
            Id = r.GetInt64(r.GetOrdinal("Id")),
            Scope = r.GetString(r.GetOrdinal("Scope")),
            Kind = r.GetString(r.GetOrdinal("Kind")),
            IsEnabled = r.GetInt64(r.GetOrdinal("IsEnabled")) != 0,
            Threshold = (decimal)r.GetDouble(r.GetOrdinal("Threshold")),
            CreatedAt = ParseIso(r.GetString(r.GetOrdinal("CreatedAt"))),
        });
        return list;
    }

    /// <summary>Keyed by Scope and Kind, so re-saving a kind's threshold edits in place.</summary>
    public long SaveAlertRule(AlertRule rule)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // The upsert needs a unique index on (Scope, Kind). The rule's own Id is ignored: on
        // conflict only IsEnabled and Threshold change, and Id and CreatedAt stay. The trailing
        // SELECT then fetches the row's Id on both paths.
        cmd.CommandText = @"INSERT INTO AlertRules (Scope, Kind, IsEnabled, Threshold, CreatedAt)
VALUES ($scope, $kind, $on, $threshold, $created)
ON CONFLICT (Scope, Kind) DO UPDATE
    SET IsEnabled = excluded.IsEnabled, Threshold = excluded.Threshold;
SELECT Id FROM AlertRules WHERE Scope = $scope AND Kind = $kind;";
        cmd.Parameters.AddWithValue("$scope", rule.Scope);
        cmd.Parameters.AddWithValue("$kind", rule.Kind);
        cmd.Parameters.AddWithValue("$on", rule.IsEnabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$threshold", (double)rule.Threshold);
        cmd.Parameters.AddWithValue("$created", Iso(rule.CreatedAt));
        return rule.Id = (long)cmd.ExecuteScalar()!;
    }

    // ---- alerts ------------------------------------------------------------------

    /// <summary>
    /// Newest first. The open-only filter is the default — a dismissed or resolved
    /// alert is done with.
    /// </summary>
    public List<Alert> GetAlerts(string? scope = null, bool openOnly = true)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // Filters are collected and joined with AND, so with both filters off the query has no
        // WHERE at all.
        var clauses = new List<string>();
        if (scope is not null) clauses.Add("Scope = $s");
        // Open means neither dismissed nor resolved; ReadAt plays no part, so a read alert is
        // still open.
        if (openOnly) clauses.Add("DismissedAt IS NULL AND ResolvedAt IS NULL");
        cmd.CommandText = "SELECT * FROM Alerts"
                          + (clauses.Count > 0 ? " WHERE " + string.Join(" AND ", clauses) : "")
                          + " ORDER BY RaisedAt DESC, Id DESC;";
        if (scope is not null) cmd.Parameters.AddWithValue("$s", scope);

        using var r = cmd.ExecuteReader();
        var list = new List<Alert>();
        while (r.Read()) list.Add(new Alert
        {
            Id = r.GetInt64(r.GetOrdinal("Id")),
            Scope = r.GetString(r.GetOrdinal("Scope")),
            Kind = r.GetString(r.GetOrdinal("Kind")),
            Severity = Enum.TryParse<AlertSeverity>(r.GetString(r.GetOrdinal("Severity")), out var s)
                ? s : AlertSeverity.Notice,
            AlertKey = r.GetString(r.GetOrdinal("AlertKey")),
            Title = r.GetString(r.GetOrdinal("Title")),
            Body = r.GetString(r.GetOrdinal("Body")),
            Amount = Dec(r, "Amount"),
            DueOn = Str(r, "DueOn") is { } d ? (DateTime?)ParseIso(d) : null,
            Route = r.GetString(r.GetOrdinal("Route")),
            RaisedAt = ParseIso(r.GetString(r.GetOrdinal("RaisedAt"))),
            ReadAt = Str(r, "ReadAt") is { } rd ? (DateTime?)ParseIso(rd) : null,
            DismissedAt = Str(r, "DismissedAt") is { } dd ? (DateTime?)ParseIso(dd) : null,
            ResolvedAt = Str(r, "ResolvedAt") is { } rv ? (DateTime?)ParseIso(rv) : null,
        });
        return list;
    }

    /// <summary>
    /// Raise-exactly-once, keyed by AlertKey. A fresh key is inserted; a key that already
    /// exists has its title, body, amount and severity refreshed in place.
    /// Returns whether a genuinely new alert was added.
    /// </summary>
    public bool RaiseAlert(Alert a)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // The upsert needs a unique index on AlertKey. A repeat raise changes only Title, Body,
        // Amount and Severity. RaisedAt, DueOn, Route and the read, dismissed and resolved stamps
        // are untouched, so a dismissed alert stays dismissed when its condition is raised again.
        cmd.CommandText = @"INSERT INTO Alerts (Scope, Kind, Severity, AlertKey, Title, Body, Amount, DueOn,
                    Route, RaisedAt)
VALUES ($scope, $kind, $sev, $key, $title, $body, $amt, $due, $route, $raised)
ON CONFLICT (AlertKey) DO UPDATE
    SET Title = excluded.Title, Body = excluded.Body,
        Amount = excluded.Amount, Severity = excluded.Severity;";
        cmd.Parameters.AddWithValue("$scope", a.Scope);
        cmd.Parameters.AddWithValue("$kind", a.Kind);
        cmd.Parameters.AddWithValue("$sev", a.Severity.ToString());
        cmd.Parameters.AddWithValue("$key", a.AlertKey);
        cmd.Parameters.AddWithValue("$title", a.Title);
        cmd.Parameters.AddWithValue("$body", a.Body);
        // A null Amount is written as SQL NULL; otherwise it is stored as a double.
        cmd.Parameters.AddWithValue("$amt", (object?)ToDouble(a.Amount) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$due", a.DueOn is { } d ? Iso(d) : DBNull.Value);
        cmd.Parameters.AddWithValue("$route", a.Route);
        cmd.Parameters.AddWithValue("$raised", Iso(a.RaisedAt));

        // The existence check has to run before the upsert. Afterwards the key would always exist
        // and every raise would look old.
        using var existing = cn.CreateCommand();
        existing.CommandText = "SELECT COUNT(*) FROM Alerts WHERE AlertKey = $k;";
        existing.Parameters.AddWithValue("$k", a.AlertKey);
        // COUNT of 0 means the key has not been seen, so this call is the one that inserts. A
        // second raise with the same key returns false.
        var wasNew = (long)existing.ExecuteScalar()! == 0;

        cmd.ExecuteNonQuery();
        return wasNew;
    }

    /// <summary>"I have seen this."</summary>
    public void MarkAlertRead(long id) => SetAlertTimestamp(id, "ReadAt");

    /// <summary>"I have dealt with this" — no longer an open alert.</summary>
    public void DismissAlert(long id) => SetAlertTimestamp(id, "DismissedAt");

    /// <summary>
    /// Closes every open alert of one kind whose key is NOT in the still-true set —
    /// the opposite of Dismiss: the condition cleared, not the user. Returns the count closed.
    /// </summary>
    public int ResolveAlertsExcept(string scope, string kind, IEnumerable<string> stillTrue)
    {
        // stillTrue is enumerated once, so the placeholder names and the bound values come from
        // the same list.
        var keep = stillTrue.ToList();
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // Each kept key gets its own numbered parameter. For keys ["a", "b"] the clause reads "AND
        // AlertKey NOT IN ($k0, $k1)", binding $k0 = "a" and $k1 = "b".
        var keepParams = keep.Select((_, i) => $"$k{i}").ToList();
        cmd.CommandText = $@"UPDATE Alerts SET ResolvedAt = $now
 WHERE Scope = $s AND Kind = $kind
   AND DismissedAt IS NULL AND ResolvedAt IS NULL
   {(keep.Count > 0 ? $"AND AlertKey NOT IN ({string.Join(", ", keepParams)})" : "")};";

        // The resolve time uses DateTime.Now, local time, like the other alert timestamps in this
        // file.
        cmd.Parameters.AddWithValue("$now", Iso(DateTime.Now));
        cmd.Parameters.AddWithValue("$s", scope);
        cmd.Parameters.AddWithValue("$kind", kind);
        for (var i = 0; i < keep.Count; i++)
            cmd.Parameters.AddWithValue($"$k{i}", keep[i]);
        // The count is the number of rows changed. Already dismissed or resolved alerts are
        // excluded, so they are not counted again.
        return cmd.ExecuteNonQuery();
    }

    /// <summary>"Clear all" — every unread alert marked read at once, nothing hidden.</summary>
    public int MarkAllAlertsRead(string? scope = null)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // Only rows with no ReadAt are stamped, so earlier read times are kept. Dismissed and
        // resolved alerts are included too, because the statement does not filter on them.
        cmd.CommandText = "UPDATE Alerts SET ReadAt = $now WHERE ReadAt IS NULL"
                          + (scope is null ? "" : " AND Scope = $s") + ";";
        cmd.Parameters.AddWithValue("$now", Iso(DateTime.Now));
        if (scope is not null) cmd.Parameters.AddWithValue("$s", scope);
        return cmd.ExecuteNonQuery();
    }

    private void SetAlertTimestamp(long id, string column)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // column is a literal from the two callers above, never user input
        cmd.CommandText = $"UPDATE Alerts SET {column} = $now WHERE Id = $id AND {column} IS NULL;";
        cmd.Parameters.AddWithValue("$now", Iso(DateTime.Now));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    // ---- claims helpers ----------------------------------------------------------

    public static string ClaimKey(string table, long id) => $"{table}:{id}";

    /// <summary>
    /// Looks the table name up in SeedTables.
    /// </summary>
    public static bool IsSeedTable(string table) => SeedTables.Contains(table);
}
