using Microsoft.Data.Sqlite;

namespace CynoVo.Models.Sync;

/// <summary>
/// What sync needs on the tables it carries between installs: a Uuid that names a row on every
/// install, an UpdatedAt stamp in <see cref="Data.SyncClock.Format"/> that every local write bumps,
/// and a row in Tombstones for every delete. Triggers keep all three, so the Db's own writes need
/// no sync code: an insert gets a Uuid and a stamp, an update that does not set UpdatedAt itself
/// gets a new stamp, and a delete of a row with a Uuid leaves a tombstone. An update that sets
/// UpdatedAt (an incoming change, or a stamp put back) keeps the stamp it set.
/// </summary>
public static class SyncSchema
{
    /// <summary>Every table sync stamps, parents before the tables that refer to them.</summary>
    public static readonly string[] SyncedTables =
    [
        "Cards", "Accounts", "Tags", "FieldDefs", "ItemCategories", "DocTypes", "Entities",
        "Receipts", "Items", "Incomes", "Statements", "AssetTransactions", "LedgerEntries",
        "DocumentLinks", "DocVerifications", "PhysicalAssets", "Budgets",
        "Goals", "GoalCheckpoints", "FundLocations", "GoalContributions",
        "Bills", "BalanceSnapshots", "PaycheckAllocations", "AlertRules", "BucketCommitments", "BucketPayments",
        "Scenarios", "PlannerEntries", "PaydaySchedules", "ShoppingItems", "GasStations", "ErrandStops",
        "WidgetTiles", "Dashboards", "NetWorthPresets",
    ];

    /// <summary>The synced tables whose rows travel to the other installs: all of them.</summary>
    public static readonly string[] TransportedTables = SyncedTables;

    /// <summary>The stamp SQLite writes for "now", the same text SyncClock.Stamp gives.</summary>
    private const string Now = "strftime('%Y-%m-%dT%H:%M:%fZ', 'now')";

    /// <summary>A random (version 4) UUID in its usual lower-case text form.</summary>
    private const string NewUuid =
        "lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-'"
        + " || substr('89AB', 1 + (abs(random()) % 4), 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))";

    /// <summary>
    /// Adds the sync columns, triggers and the Tombstones table, in one transaction of its own.
    /// Rows written before sync existed get a Uuid and a stamp here, so they travel on the first sync.
    /// </summary>
    public static void Apply(SqliteConnection conn)
    {
        using var tx = conn.BeginTransaction();
        Run(conn, tx, @"CREATE TABLE IF NOT EXISTS Tombstones (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    TableName TEXT NOT NULL,
    RowUuid   TEXT NOT NULL,
    DeletedAt TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS UX_Tombstones_Row ON Tombstones(TableName, RowUuid);
CREATE INDEX IF NOT EXISTS IX_Tombstones_DeletedAt ON Tombstones(DeletedAt);");

        foreach (var table in SyncedTables)
        {
            AddColumnIfMissing(conn, tx, table, "Uuid");
            AddColumnIfMissing(conn, tx, table, "UpdatedAt");
            // The table names are the constants above, never input.
            Run(conn, tx, $@"UPDATE {table} SET Uuid = COALESCE(Uuid, {NewUuid}), UpdatedAt = COALESCE(UpdatedAt, {Now})
 WHERE Uuid IS NULL OR UpdatedAt IS NULL;
CREATE UNIQUE INDEX IF NOT EXISTS UX_{table}_Uuid ON {table}(Uuid);
CREATE INDEX IF NOT EXISTS IX_{table}_UpdatedAt ON {table}(UpdatedAt, Id);
CREATE TRIGGER IF NOT EXISTS TR_{table}_SyncInsert AFTER INSERT ON {table}
 WHEN NEW.Uuid IS NULL OR NEW.UpdatedAt IS NULL
BEGIN
    UPDATE {table} SET Uuid = COALESCE(NEW.Uuid, {NewUuid}), UpdatedAt = COALESCE(NEW.UpdatedAt, {Now}) WHERE Id = NEW.Id;
END;
CREATE TRIGGER IF NOT EXISTS TR_{table}_SyncUpdate AFTER UPDATE ON {table}
 WHEN NEW.UpdatedAt IS OLD.UpdatedAt
BEGIN
    UPDATE {table} SET UpdatedAt = {Now} WHERE Id = NEW.Id;
END;
CREATE TRIGGER IF NOT EXISTS TR_{table}_SyncDelete AFTER DELETE ON {table}
 WHEN OLD.Uuid IS NOT NULL
BEGIN
    INSERT OR REPLACE INTO Tombstones (TableName, RowUuid, DeletedAt) VALUES ('{table}', OLD.Uuid, {Now});
END;");
        }
        tx.Commit();
    }

    private static void Run(SqliteConnection conn, SqliteTransaction tx, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static void AddColumnIfMissing(SqliteConnection conn, SqliteTransaction tx, string table, string column)
    {
        using var probe = conn.CreateCommand();
        probe.Transaction = tx;
        probe.CommandText = "SELECT COUNT(*) FROM pragma_table_info($t) WHERE name = $c;";
        probe.Parameters.AddWithValue("$t", table);
        probe.Parameters.AddWithValue("$c", column);
        if ((long)probe.ExecuteScalar()! == 0)
            Run(conn, tx, $"ALTER TABLE {table} ADD COLUMN {column} TEXT;");
    }
}
