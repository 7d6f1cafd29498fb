using Microsoft.Data.Sqlite;

namespace CynoVo.Data;

/// <summary>The price watchdog's local record of which receipt lines were sent, and how it went.</summary>
public static class WatchdogSchema
{
    public static void Apply(SqliteConnection conn, SqliteTransaction tx)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS WatchdogSent (
    ItemUuid TEXT PRIMARY KEY,
    SentAt   TEXT NOT NULL,
    Outcome  TEXT NOT NULL
);";
        cmd.ExecuteNonQuery();
    }
}
