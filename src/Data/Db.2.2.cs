/*
 * Reads and writes alert rules and alert rows in SQLite, with each method opening its own
 * connection through Open. GetAlertRules tops up a scope's rules so every kind in AlertKinds.All
 * has a row: it saves defaults through SaveAlertRule, then reads again. RaiseAlert upserts by
 * AlertKey and reports whether the key was new. ResolveAlertsExcept closes the open alerts of one
 * scope and kind whose keys were not passed in. Reading, dismissing and resolving are recorded as
 * timestamps, and GetAlerts treats an alert as open only while DismissedAt and ResolvedAt are both
 * null.
 */
using CynoVo.Models;

namespace CynoVo.Data;

/// Alert rules and events.
public partial class Db
{
    // ---------------------------------------------------------------
    //  Alert rules
    // ---------------------------------------------------------------
    public List<Models.AlertRule> GetAlertRules(string scope)
    {
        var rules = ReadAlertRules(scope);

        // Every known kind without a row gets one, enabled and with its
        // default threshold, so the stored rules always cover all kinds.
        var missing = AlertKinds.All.Where(kind =>
            !rules.Any(r => r.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase))).ToList();
        // When nothing was missing, the first read is returned and no second query runs. Otherwise
        // the list is read again below, so the new rows come back with their database Ids and
        // stored values.
        if (missing.Count == 0) return rules;

        // Each missing kind goes through the upsert in SaveAlertRule. If the same scope and kind
        // were inserted meanwhile, that row is reset to enabled with the default threshold rather
        // than duplicated.
        foreach (var kind in missing)
            SaveAlertRule(new Models.AlertRule
            {
                Scope = scope,
                Kind = kind,
                IsEnabled = true,
                Threshold = Models.AlertKinds.DefaultThreshold(kind),
            });

        return ReadAlertRules(scope);
    }

    private List<Models.AlertRule> ReadAlertRules(string scope)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM AlertRules WHERE Scope = $s ORDER BY Id;";
        cmd.Parameters.AddWithValue("$s", scope);

        using var reader = cmd.ExecuteReader();
        var list = new List<Models.AlertRule>();
        // IsEnabled is true for any nonzero integer. Threshold is stored as REAL and cast from
        // double to decimal. CreatedAt must be a string ParseIso accepts.
        while (reader.Read())
            list.Add(new Models.AlertRule
            {
                Id = reader.GetInt64(reader.GetOrdinal("Id")),
                Scope = reader.GetString(reader.GetOrdinal("Scope")),
                Kind = reader.GetString(reader.GetOrdinal("Kind")),
                IsEnabled = reader.GetInt64(reader.GetOrdinal("IsEnabled")) != 0,
                Threshold = (decimal)reader.GetDouble(reader.GetOrdinal("Threshold")),
                CreatedAt = ParseIso(reader.GetString(reader.GetOrdinal("CreatedAt"))),
            });
        return list;
    }

    public long SaveAlertRule(Models.AlertRule rule)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // This is an upsert keyed on Scope and Kind: an existing rule keeps its Id and CreatedAt,
        // and only IsEnabled and Threshold change. The trailing SELECT gives ExecuteScalar the
        // row's Id whether it was inserted or updated, and that Id is also written back onto the
        // passed rule.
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

    // ---------------------------------------------------------------
    //  Alerts
    // ---------------------------------------------------------------
    public List<Models.Alert> GetAlerts(string? scope = null, bool openOnly = true)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();

        // Conditions are collected and joined with AND. With a null scope and openOnly false, the
        // query has no WHERE and returns every alert, newest RaisedAt first.
        var where = new List<string>();
        if (scope != null) where.Add("Scope = $s");
        if (openOnly) where.Add("DismissedAt IS NULL AND ResolvedAt IS NULL");

        cmd.CommandText = "SELECT * FROM Alerts"
            + (where.Count > 0 ? $" WHERE {string.Join(" AND ", where)}" : "")
            + " ORDER BY RaisedAt DESC, Id DESC;";
        // The $s parameter is added under the same condition as its clause, so the SQL text and
        // its parameters stay in step.
        if (scope != null) cmd.Parameters.AddWithValue("$s", scope);

        using var reader = cmd.ExecuteReader();
        var list = new List<Models.Alert>();
        // Severity text that does not parse falls back to the enum's zero value. Nullable columns
        // are read through Str and parsed only when a value is present.
        while (reader.Read())
            list.Add(new Models.Alert
            {
                Id = reader.GetInt64(reader.GetOrdinal("Id")),
                Scope = reader.GetString(reader.GetOrdinal("Scope")),
                Kind = reader.GetString(reader.GetOrdinal("Kind")),
                Severity = Enum.TryParse<Models.AlertSeverity>(
                    reader.GetString(reader.GetOrdinal("Severity")), out var sv) ? sv : 0,
                AlertKey = reader.GetString(reader.GetOrdinal("AlertKey")),
                Title = reader.GetString(reader.GetOrdinal("Title")),
                Body = reader.GetString(reader.GetOrdinal("Body")),
                Amount = Dec(reader, "Amount"),
                DueOn = Str(reader, "DueOn") is { } due ? ParseIso(due) : null,
                Route = reader.GetString(reader.GetOrdinal("Route")),
                RaisedAt = ParseIso(reader.GetString(reader.GetOrdinal("RaisedAt"))),
                ReadAt = Str(reader, "ReadAt") is { } rd ? ParseIso(rd) : null,
                DismissedAt = Str(reader, "DismissedAt") is { } dm ? ParseIso(dm) : null,
                ResolvedAt = Str(reader, "ResolvedAt") is { } rs ? ParseIso(rs) : null,
            });
        return list;
    }

    /// Raises an alert once. Returns true only when this call created it, so
    /// the caller knows whether to count it as new.
    public bool RaiseAlert(Models.Alert a)
    {
        using var conn = Open();

        // The key is the dedupe identity: a rule that is still breached on the
        // next run must not open a second copy of the same alert.
        using var cmd = conn.CreateCommand();
        // On a repeated key, only Title, Body, Amount and Severity are refreshed. RaisedAt,
        // ReadAt, DismissedAt and ResolvedAt keep their stored values, so a dismissed or resolved
        // alert stays closed and is not reopened under the same key.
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
        // A null Amount or DueOn is stored as SQL NULL.
        cmd.Parameters.AddWithValue("$amt", (object?)ToDouble(a.Amount) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$due", a.DueOn.HasValue ? Iso(a.DueOn.Value) : DBNull.Value);
        cmd.Parameters.AddWithValue("$route", a.Route);
        cmd.Parameters.AddWithValue("$raised", Iso(a.RaisedAt));

        // SQLite has no "was this row inserted or updated" from a single call,
        // so ask first.
        using var before = conn.CreateCommand();
        before.CommandText = "SELECT COUNT(*) FROM Alerts WHERE AlertKey = $k;";
        before.Parameters.AddWithValue("$k", a.AlertKey);
        // The count must run before the upsert. Afterwards the key always exists, so every call
        // would report false.
        var existed = (long)before.ExecuteScalar()! > 0;

        cmd.ExecuteNonQuery();
        return !existed;
    }

    public void MarkAlertRead(long id) => SetAlertTimestamp(id, "ReadAt");
    public void DismissAlert(long id) => SetAlertTimestamp(id, "DismissedAt");

    /// Closes open alerts of a given kind whose condition cleared, keeping
    /// those whose AlertKeys are still considered true.
    public int ResolveAlertsExcept(string scope, string kind, IEnumerable<string> stillTrue)
    {
        // stillTrue is enumerated once, then counted and indexed from the list while placeholders
        // and parameters are built.
        var keep = stillTrue.ToList();
        using var conn = Open();
        using var cmd = conn.CreateCommand();

        // There is one numbered placeholder per kept key, so two keys give "AND AlertKey NOT IN
        // ($k0, $k1)". An empty list drops the clause, so every open alert of that scope and kind
        // is resolved.
        var keepClause = keep.Count > 0
            ? "AND AlertKey NOT IN (" + string.Join(", ", keep.Select((_, i) => $"$k{i}")) + ")"
            : "";
        cmd.CommandText = $@"UPDATE Alerts SET ResolvedAt = $now
 WHERE Scope = $s AND Kind = $kind
   AND DismissedAt IS NULL AND ResolvedAt IS NULL
   {keepClause};";
        cmd.Parameters.AddWithValue("$now", Iso(DateTime.Now));
        cmd.Parameters.AddWithValue("$s", scope);
        cmd.Parameters.AddWithValue("$kind", kind);
        for (int i = 0; i < keep.Count; i++)
            cmd.Parameters.AddWithValue($"$k{i}", keep[i]);

        // Returns the number of alerts closed by this call.
        return cmd.ExecuteNonQuery();
    }

    public int MarkAllAlertsRead(string? scope = null)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Only unread alerts are stamped, so earlier read times are kept. A null scope marks
        // alerts in every scope.
        cmd.CommandText = "UPDATE Alerts SET ReadAt = $now WHERE ReadAt IS NULL"
            + (scope != null ? " AND Scope = $s" : "") + ";";
        cmd.Parameters.AddWithValue("$now", Iso(DateTime.Now));
        if (scope != null) cmd.Parameters.AddWithValue("$s", scope);
        return cmd.ExecuteNonQuery();
    }

    private void SetAlertTimestamp(long id, string column)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // A column name cannot be a SQL parameter, so it is placed in the text; the callers here
        // pass only ReadAt or DismissedAt. The IS NULL guard keeps the first timestamp, so
        // repeating a call changes nothing.
        cmd.CommandText = $"UPDATE Alerts SET {column} = $now WHERE Id = $id AND {column} IS NULL;";
        cmd.Parameters.AddWithValue("$now", Iso(DateTime.Now));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }
}
