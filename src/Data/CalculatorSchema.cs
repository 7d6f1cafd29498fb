using Microsoft.Data.Sqlite;

namespace CynoVo.Data;

/// <summary>
/// Schema for the wealth calculators' saved scenarios.
///
/// These are <b>input sets</b>, not a figure: the inputs are saved and the figure is computed from
/// them, because a stored total goes stale the moment a better price or rate arrives.
/// </summary>
public static class CalculatorSchema
{
    public static void Apply(SqliteConnection conn, SqliteTransaction? tx)
    {
        using var create = conn.CreateCommand();
        // Microsoft.Data.Sqlite refuses a command on a connection with an open transaction unless
        // the command carries it, so tx is passed through. A null tx runs it outside any
        // transaction.
        create.Transaction = tx;
        // Both statements are IF NOT EXISTS, so this can run repeatedly without touching existing
        // rows. The index serves listing one calculator's scenarios within a scope, in Id order.
        create.CommandText = """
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
        create.ExecuteNonQuery();
    }

    /// <summary>
    /// Tables from this schema that sync moves between databases.
    /// </summary>
    public static readonly string[] SyncedTables = new[] { "Scenarios" };
}
