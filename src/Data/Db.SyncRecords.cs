/*
 * Immutable record shapes for syncing Db rows: rows keyed by Uuid with UpdatedAt and column
 * values, deletion tombstones, paged results, and enums naming apply outcomes.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace CynoVo.Data;

public partial class Db
{
    public sealed record SyncRow(string Uuid, string UpdatedAt, Dictionary<string, object?> Values);

    public sealed record SyncTombstone(string TableName, string RowUuid, string DeletedAt);

    /// <summary>
    /// Scanned is a separate count from Rows.Count, and LastUpdatedAt may be null.
    /// </summary>
    public sealed record SyncPage(IReadOnlyList<SyncRow> Rows, int Scanned, string? LastUpdatedAt, long LastId);

    private sealed record Twin(long Id, string Uuid, string UpdatedAt);

    public enum ApplyResult { Inserted, Updated, Adopted, Merged, NotNewer, Buried }

    public enum NaturalKeyMerge { TakeIncoming, KeepLocal }
}
