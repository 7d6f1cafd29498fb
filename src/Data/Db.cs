/*
 * Stores and loads scenarios in one SQLite file, with each call opening its own connection through
 * Open and disposing it before it returns. Reads build an optional WHERE clause and map rows with
 * ReadScenario, which parses the stored Inputs text back into ScenarioInputs. SaveScenario writes
 * inside one transaction, so moving the baseline flag within a scope and kind happens atomically.
 */
using Microsoft.Data.Sqlite;

namespace CynoVo.Data;

using CynoVo.Models;
using CynoVo.Services;
using CynoVo.Services.Calculators;

/// <summary>
/// Data access layer over a single SQLite file.
/// </summary>
public partial class Db
{
    private readonly string _connString;
    public Db(string dbFile) { _connString = $"Data Source={dbFile}"; }

    /// <summary>
    /// SQLite turns foreign key enforcement off by default and keeps the setting per connection, so
    /// each connection opened here sets it before use.
    /// </summary>
    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_connString);
        c.Open();
        using var pragma = c.CreateCommand();
        pragma.CommandText = "PRAGMA foreign_keys = ON;";
        pragma.ExecuteNonQuery();
        return c;
    }

    // ── Scenarios ───────────────────────────────────────────────

    /// <summary>
    /// Filters by optional scope and kind. Ordered with the baseline first.
    /// </summary>
    public List<Scenario> GetScenarios(string? scope = null, string? kind = null)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        var where = new List<string>();
        if (scope is not null) where.Add("Scope = $s");
        if (kind is not null) where.Add("Kind = $k");
        // Filters are bound as parameters, never concatenated as values. With both arguments null
        // there is no WHERE clause and every scenario is returned. IsBaseline DESC puts flagged
        // rows (1) before the others (0), and names then sort case-insensitively.
        cmd.CommandText = "SELECT * FROM Scenarios"
            + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "")
            + " ORDER BY IsBaseline DESC, Name COLLATE NOCASE;";
        if (scope is not null) cmd.Parameters.AddWithValue("$s", scope);
        if (kind is not null) cmd.Parameters.AddWithValue("$k", kind);
        using var r = cmd.ExecuteReader();
        var list = new List<Scenario>();
        while (r.Read()) list.Add(ReadScenario(r));
        return list;
    }

    public Scenario? GetScenario(long id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Scenarios WHERE Id = $id LIMIT 1;";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // An unknown id yields null rather than throwing.
        return r.Read() ? ReadScenario(r) : null;
    }

    /// <summary>
    /// Saves (insert or update) a scenario. If <see cref="Scenario.IsBaseline"/> is
    /// set, it also clears the baseline flag on every other scenario of the same
    /// scope + kind, keeping one default per section.
    /// </summary>
    public long SaveScenario(Scenario s)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        // The clearing update runs before the save in the same transaction. For a new scenario Id
        // is 0, so "Id <> 0" excludes no stored row and every existing baseline in that section is
        // cleared.
        if (s.IsBaseline)
        {
            using var clr = conn.CreateCommand();
            clr.Transaction = tx;
            clr.CommandText = "UPDATE Scenarios SET IsBaseline = 0 WHERE Scope = $scope AND Kind = $kind AND Id <> $id;";
            clr.Parameters.AddWithValue("$scope", s.Scope);
            clr.Parameters.AddWithValue("$kind", s.Kind);
            clr.Parameters.AddWithValue("$id", s.Id);
            clr.ExecuteNonQuery();
        }
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Id 0 means not yet stored, so the row is inserted and last_insert_rowid() is returned.
        // Otherwise the row is updated and $id is echoed back, so ExecuteScalar yields the id on
        // both paths. CreatedAt is written only on insert, although $created is always bound.
        cmd.CommandText = s.Id == 0
            ? @"INSERT INTO Scenarios (Scope, Kind, Name, Inputs, IsBaseline, Notes, CreatedAt)
VALUES ($scope, $kind, $name, $inputs, $baseline, $notes, $created);
SELECT last_insert_rowid();"
            : @"UPDATE Scenarios SET Scope = $scope, Kind = $kind, Name = $name, Inputs = $inputs,
       IsBaseline = $baseline, Notes = $notes
 WHERE Id = $id;
SELECT $id;";
        cmd.Parameters.AddWithValue("$scope", s.Scope);
        cmd.Parameters.AddWithValue("$kind", s.Kind);
        cmd.Parameters.AddWithValue("$name", s.Name);
        cmd.Parameters.AddWithValue("$inputs", s.Inputs.Serialize());
        cmd.Parameters.AddWithValue("$baseline", s.IsBaseline ? 1 : 0);
        cmd.Parameters.AddWithValue("$notes", s.Notes);
        cmd.Parameters.AddWithValue("$created", Iso(s.CreatedAt));
        cmd.Parameters.AddWithValue("$id", s.Id);
        // The id is written back into the caller's object before the commit, so a newly inserted
        // scenario carries its key afterwards.
        s.Id = (long)cmd.ExecuteScalar()!;
        tx.Commit();
        return s.Id;
    }

    public void DeleteScenario(long id) => Exec("DELETE FROM Scenarios WHERE Id = $id;", id);

    /// <summary>The baseline scenario for a scope + kind, if one is flagged.</summary>
    public Scenario? GetBaselineScenario(string scope, string kind) =>
        GetScenarios(scope, kind).FirstOrDefault(s => s.IsBaseline);

    /// <summary>
    /// Columns are looked up by name, so the column order of SELECT * does not matter. Any non-zero
    /// IsBaseline counts as true.
    /// </summary>
    private static Scenario ReadScenario(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("Id")),
        Scope = r.GetString(r.GetOrdinal("Scope")),
        Kind = r.GetString(r.GetOrdinal("Kind")),
        Name = r.GetString(r.GetOrdinal("Name")),
        Inputs = ScenarioInputs.Parse(r.GetString(r.GetOrdinal("Inputs"))),
        IsBaseline = r.GetInt64(r.GetOrdinal("IsBaseline")) != 0,
        Notes = r.GetString(r.GetOrdinal("Notes")),
        CreatedAt = ParseIso(r.GetString(r.GetOrdinal("CreatedAt"))),
    };
}
