/*
 * Creates the Scenarios table and its index on the caller's connection, inside the caller's
 * transaction, so the schema commits or rolls back with the caller's other steps. IF NOT EXISTS
 * makes repeat calls leave existing objects untouched.
 */
using Microsoft.Data.Sqlite;

namespace CynoVo.Data;

public static class CalculatorSchema
{
    public static readonly string[] SyncedTables = {
        "Scenarios",
    };

    public static void Apply(SqliteConnection conn, SqliteTransaction tx)
    {
        using var cmd = conn.CreateCommand();
        // Microsoft.Data.Sqlite throws if a command runs without the connection's pending
        // transaction, so this assignment must come before execution.
        cmd.Transaction = tx;
        // The (Scope, Kind, Id) index lets lookups filtered by Scope and Kind read rows in Id
        // order straight from the index.
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS Scenarios (
    Id         INTEGER PRIMARY KEY AUTOINCREMENT,
    Scope      TEXT    NOT NULL DEFAULT 'Personal',

    -- One of Services.Calculators.CalculatorKinds, by name. Durable: renaming one
    -- orphans every scenario saved under it, so that class says to add rather than rename.
    Kind       TEXT    NOT NULL,

    Name       TEXT    NOT NULL,

    -- ScenarioInputs.Serialize(): one key=value per line, keys sorted, every figure in
    -- invariant culture. Text rather than JSON or a blob so the stored form is legible
    -- in a database browser and money never round-trips through a float.
    Inputs     TEXT    NOT NULL DEFAULT '',

    -- The scenario the others on this calculator are compared against. At most one per
    -- Scope + Kind; Db.SaveScenario clears the previous holder in the same transaction,
    -- which a partial unique index could enforce but not maintain.
    IsBaseline INTEGER NOT NULL DEFAULT 0,

    Notes      TEXT    NOT NULL DEFAULT '',
    CreatedAt  TEXT    NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_Scenarios_Kind ON Scenarios(Scope, Kind, Id);
""";
        // The single call runs both the table and index statements in order.
        cmd.ExecuteNonQuery();
    }
}
