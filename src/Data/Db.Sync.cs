using CynoVo.Models.Sync;

namespace CynoVo.Data;

using Microsoft.Data.Sqlite;

public partial class Db
{
    // Pure merge decision for the natural-key path (no I/O, so it's directly unit-testable).
    // [localIsUnclaimedFirstSync] = the local twin is an unclaimed first-sync row: incoming wins.
    // Otherwise the newer UpdatedAt wins in both directions; on a tie the local row stays unless
    // the incoming Uuid sorts strictly before the local one.
    public static NaturalKeyMerge DecideNaturalKeyMerge(string incomingUpdatedAt, string incomingUuid,
        string localUpdatedAt, string localUuid, bool localIsUnclaimedFirstSync)
    {
        // This check comes before any stamp comparison, so an unclaimed first-sync twin is
        // overwritten even by an older incoming row.
        if (localIsUnclaimedFirstSync) return NaturalKeyMerge.TakeIncoming;
        if (SyncClock.IsNewer(incomingUpdatedAt, localUpdatedAt)) return NaturalKeyMerge.TakeIncoming;
        if (SyncClock.IsNewer(localUpdatedAt, incomingUpdatedAt)) return NaturalKeyMerge.KeepLocal;
        // Because the lower Uuid wins whichever side is local, two devices that compare the same
        // pair with equal stamps settle on the same row. Equal Uuids keep the local row.
        return string.CompareOrdinal(incomingUuid, localUuid) >= 0
            ? NaturalKeyMerge.KeepLocal : NaturalKeyMerge.TakeIncoming;
    }

    /// <summary>
    /// Every table name interpolated into SQL passes through here. An unknown name throws, whereas
    /// HasSyncTable returns false.
    /// </summary>
    private static string Safe(string table)
    {
        if (!SyncableTables.Contains(table))
            throw new ArgumentException($"'{table}' is not a synced table.", nameof(table));
        return table; // safe to interpolate: it is one of the known constants, no user input
    }

    // ----- Sync API -----

    // True only if [table] is syncable and already exists in the local DB. An old local DB may
    // predate a newly syncable table; callers check this instead of querying a missing table.
    public bool HasSyncTable(string table)
    {
        if (!SyncableTables.Contains(table)) return false;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $t";
        cmd.Parameters.AddWithValue("$t", table);
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L) > 0;
    }

    // True for tables replicated by sync.
    public static bool IsTransported(string table) => TransportedSet.Contains(table);

    // Column names in declaration order for a synced table, read live from the DB, so a field
    // added later syncs with no protocol change.
    public IReadOnlyList<string> ColumnsOf(string table)
    {
        using var conn = Open();
        return ColumnsOf(conn, Safe(table));
    }

    private static List<string> ColumnsOf(SqliteConnection conn, string table,
        SqliteTransaction? tx = null)
    {
        var cols = new List<string>();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"PRAGMA table_info({table})"; // table_info exposes its columns via cid, name, type, notnull, dflt_value, pk
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) cols.Add(reader.GetString(1));
        return cols;
    }

    // Rows changed after `since`, oldest-first, capped to [limit] at [offset], as generic
    // column->value maps (Uuid/UpdatedAt ride in the map).
    public IReadOnlyList<SyncRow> ChangedSince(string table, string since, int limit, int offset)
    {
        var safe = Safe(table);
        var results = new List<SyncRow>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The table name comes from the static Safe(table) whitelist above.
        cmd.CommandText = $"SELECT * FROM {safe} WHERE UpdatedAt > $since ORDER BY UpdatedAt LIMIT $limit OFFSET $offset";
        cmd.Parameters.AddWithValue("$since", since);
        cmd.Parameters.AddWithValue("$limit", limit);
        cmd.Parameters.AddWithValue("$offset", offset);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var row = ReadSyncRow(reader);
            // Uuid-less rows are dropped after the LIMIT, so a page can hold fewer than limit rows
            // while more remain.
            if (row is not null) results.Add(row);
        }
        return results;
    }

    // Cursor-stable counterpart to [ChangedSince]: ordered by (UpdatedAt, Id) with a strict keyset
    // predicate, since many rows can share one UpdatedAt stamp and an OFFSET window over it can skip
    // or repeat rows at a page boundary. The returned cursor is the (UpdatedAt, Id) of the last
    // fetched row and stays unchanged on an empty page.
    public SyncPage ChangedAfter(string table, string since, string? afterUpdatedAt, long afterId, int limit)
    {
        var safe = Safe(table); // static whitelist → safe to interpolate, no user input
        var rows = new List<SyncRow>();
        int fetched = 0;
        string? newAfterTs = afterUpdatedAt;
        long newAfterId = afterId;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"""
                           SELECT * FROM {safe}
                            WHERE UpdatedAt > $since
                              AND ($after IS NULL OR UpdatedAt > $after OR (UpdatedAt = $after AND Id > $afterId))
                            ORDER BY UpdatedAt, Id
                            LIMIT $limit
                           """;
        cmd.Parameters.AddWithValue("$since", since);
        // A null afterUpdatedAt binds DBNull, which selects the first page; afterId is then
        // ignored.
        cmd.Parameters.AddWithValue("$after", (object?)afterUpdatedAt ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$afterId", afterId);
        cmd.Parameters.AddWithValue("$limit", limit);
        using var reader = cmd.ExecuteReader();
        // This fails if the table lacks an Id or an UpdatedAt column.
        int idOrd = reader.GetOrdinal("Id");
        int updatedOrd = reader.GetOrdinal("UpdatedAt");
        while (reader.Read())
        {
            // This is counted before the Uuid check, so fetched, not rows.Count, tells whether the
            // page came back full.
            fetched++;
            // The cursor must advance over EVERY fetched row, including a row
            // missing Uuid that [ReadSyncRow] skips from the returned list.
            newAfterId = reader.GetInt64(idOrd);
            newAfterTs = reader.IsDBNull(updatedOrd) ? newAfterTs : reader.GetString(updatedOrd);
            var row = ReadSyncRow(reader);
            if (row is not null) rows.Add(row);
        }
        return new SyncPage(rows, fetched, newAfterTs, newAfterId);
    }

    // Reads a SyncRow from the current position, or null when the row has no Uuid.
    // Shared by [ChangedSince] and [ChangedAfter] so both apply the same rule.
    private static SyncRow? ReadSyncRow(SqliteDataReader reader)
    {
        // Keys are ordinal, so the lookups below need "Uuid" and "UpdatedAt" spelt exactly as in
        // the schema.
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        for (int i = 0; i < reader.FieldCount; i++)
            values[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
        // A Uuid that is not text, or is empty, counts as missing. An absent UpdatedAt becomes "".
        var uuid = values.TryGetValue("Uuid", out var rawUuid) ? rawUuid as string : null;
        var updatedAt = values.TryGetValue("UpdatedAt", out var rawUpdated) ? rawUpdated as string : null;
        return string.IsNullOrEmpty(uuid) ? null : new SyncRow(uuid, updatedAt ?? "", values);
    }

    // All deletions newer than [since], limited to transported tables. A tombstone's RowUuid is
    // the deleted row's Uuid, recorded before the DELETE.
    public IReadOnlyList<SyncTombstone> TombstonesSince(string since)
    {
        var results = new List<SyncTombstone>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT TableName, RowUuid, DeletedAt FROM Tombstones WHERE DeletedAt > $since ORDER BY DeletedAt";
        cmd.Parameters.AddWithValue("$since", since);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var table = reader.GetString(0);
            if (!TransportedSet.Contains(table)) continue; // never shipped
            results.Add(new SyncTombstone(table, reader.GetString(1), reader.GetString(2)));
        }
        return results;
    }

    // Read-only local-change precheck: only answers whether there is anything unsent to transport.
    public bool HasLocalChangesSince(string since)
    {
        using var conn = Open();
        foreach (var table in SyncSchema.TransportedTables)
        {
            using (var exists = conn.CreateCommand())
            {
                exists.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $t";
                exists.Parameters.AddWithValue("$t", table);
                // A table missing from an older local DB is skipped rather than queried.
                if (Convert.ToInt64(exists.ExecuteScalar() ?? 0L) == 0) continue;
            }

            using var cmd = conn.CreateCommand();
            // LedgerEntries rows whose SourceKind is receipt or income, in any letter case, do not
            // count as local changes. A NULL SourceKind still counts.
            var sourceFilter = table == "LedgerEntries"
                ? " AND lower(COALESCE(SourceKind, '')) NOT IN ('receipt', 'income')"
                : "";
            // Safe throws here if a transported table is not also in SyncableTables, so
            // TransportedTables must stay a subset of it.
            cmd.CommandText = $"SELECT 1 FROM {Safe(table)} WHERE UpdatedAt > $since AND Uuid IS NOT NULL{sourceFilter} LIMIT 1";
            cmd.Parameters.AddWithValue("$since", since);
            if (cmd.ExecuteScalar() is not null) return true;
        }

        // Tombstones are looked at only once no table has a changed row.
        return TombstonesSince(since).Count > 0;
    }

    // Lightweight local-change signature: the newest UpdatedAt/DeletedAt and the count of changed
    // transported rows and tombstones since [since], or null when nothing changed.
    public string? LocalChangeMark(string since)
    {
        using var conn = Open();
        var maxUpdated = "";
        var count = 0L;
        foreach (var table in SyncSchema.TransportedTables)
        {
            using (var exists = conn.CreateCommand())
            {
                exists.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $t";
                exists.Parameters.AddWithValue("$t", table);
                if (Convert.ToInt64(exists.ExecuteScalar() ?? 0L) == 0) continue;
            }

            using var cmd = conn.CreateCommand();
            var sourceFilter = table == "LedgerEntries"
                ? " AND lower(COALESCE(SourceKind, '')) NOT IN ('receipt', 'income')"
                : "";
            cmd.CommandText = $"SELECT MAX(UpdatedAt), COUNT(*) FROM {Safe(table)} WHERE UpdatedAt > $since AND Uuid IS NOT NULL{sourceFilter}";
            cmd.Parameters.AddWithValue("$since", since);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) continue;
            var tableCount = reader.IsDBNull(1) ? 0L : reader.GetInt64(1);
            // Tables with no changes are skipped, so their NULL MAX never competes.
            if (tableCount == 0) continue;
            count += tableCount;
            var updated = reader.IsDBNull(0) ? "" : reader.GetString(0);
            // The newest stamp is chosen by ordinal string order across all tables and, below,
            // tombstones. For three changes whose newest stamp is S, the mark is "S#3".
            if (string.CompareOrdinal(updated, maxUpdated) > 0) maxUpdated = updated;
        }

        var tombstones = TombstonesSince(since);
        foreach (var tombstone in tombstones)
        {
            count++;
            if (string.CompareOrdinal(tombstone.DeletedAt, maxUpdated) > 0) maxUpdated = tombstone.DeletedAt;
        }

        return count == 0 ? null : $"{maxUpdated}#{count}";
    }

    // Resolves local ids → Uuid for a whitelisted [table]. Ids absent from the map (the row
    // is gone or has no Uuid yet) are simply omitted.
    public IReadOnlyDictionary<long, string> UuidsFor(string table, IReadOnlyCollection<long> ids)
    {
        var result = new Dictionary<long, string>();
        if (ids.Count == 0) return result;
        var safe = Safe(table);
        using var conn = Open();
        // Chunks of 500 keep each statement's bound parameters well below SQLite's host-parameter
        // limit. Duplicate ids simply collapse in the map.
        foreach (var chunk in ids.Chunk(500))
        {
            using var cmd = conn.CreateCommand();
            var ph = string.Join(",", chunk.Select((_, i) => $"$p{i}"));
            cmd.CommandText = $"SELECT Id, Uuid FROM {safe} WHERE Id IN ({ph})";
            for (int i = 0; i < chunk.Length; i++) cmd.Parameters.AddWithValue($"$p{i}", chunk[i]);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                if (!reader.IsDBNull(1)) result[reader.GetInt64(0)] = reader.GetString(1);
            }
        }
        return result;
    }

    // Resolves a [uuid] to a local id for a whitelisted [table]; null when no local row carries
    // that Uuid. Never falls back to the bare primary key.
    public long? IdForUuid(string table, string uuid)
    {
        var safe = Safe(table);
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT Id FROM {safe} WHERE Uuid = $u";
        cmd.Parameters.AddWithValue("$u", uuid);
        var scalar = cmd.ExecuteScalar();
        // If several rows share the Uuid, the Id of whichever row SQLite returns first is used.
        return (scalar is null or DBNull) ? null : Convert.ToInt64(scalar);
    }

    // Applies one row. Thin adapter over [ApplyIncoming] with no claimed ledger and a resolved
    // parent.
    public bool ApplyRow(string table, string uuid, string updatedAt, IReadOnlyDictionary<string, object?> values)
    {
        var result = ApplyIncoming(table, uuid, updatedAt, values);
        // Every ApplyResult whose value is at or below Buried counts as applied, so this depends
        // on the numeric order of ApplyResult.
        return result <= ApplyResult.Buried;
    }

    // Applies one incoming row:
    //   - an existing row with the same Uuid is updated when the incoming stamp is newer;
    //   - a local tombstone for the Uuid buries the row unless the incoming stamp is strictly newer,
    //     in which case the tombstone is dropped;
    //   - a natural-key twin is merged onto (or kept, per [DecideNaturalKeyMerge]);
    //   - with a [claimed] ledger, an unclaimed seed row of the same name is adopted;
    //   - otherwise the row is inserted.
    // [claimed] collects the ids of seed/natural-key rows resolved here.
    public ApplyResult ApplyIncoming(string table, string uuid, string updatedAt, IReadOnlyDictionary<string, object?> values,
        ISet<string>? claimed = null, bool parentIsNull = true)
    {
        var safe = Safe(table);
        // The normalised stamp is used for every comparison below and is the value written to
        // UpdatedAt.
        var incomingClaimed = SyncClock.Normalise(updatedAt);
        // Claim bookkeeping runs only when a ledger is passed; ApplyRow never passes one.
        bool isSeed = claimed is not null && (SeedTables.Contains(safe) || NaturalKeys.ContainsKey(safe));
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        // These names are read inside the transaction. They are the only column names later
        // interpolated into the INSERT and UPDATE statements.
        var columns = ColumnsOf(conn, safe, tx).ToHashSet(StringComparer.Ordinal);
        // Id, Uuid and UpdatedAt are never copied from the incoming values. Keys that are not
        // columns here are dropped, so a row carrying extra fields still applies the ones this
        // schema has.
        var writable = values
            .Where(kv => columns.Contains(kv.Key) && kv.Key != "Id" && kv.Key != "Uuid" && kv.Key != "UpdatedAt")
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);

        long? existingId = null;
        string? localClaimed = null;
        using (var find = conn.CreateCommand())
        {
            find.Transaction = tx;
            find.CommandText = $"SELECT Id, UpdatedAt FROM {safe} WHERE Uuid = $u";
            find.Parameters.AddWithValue("$u", uuid);
            using var r = find.ExecuteReader();
            if (r.Read()) { existingId = r.GetInt64(0); localClaimed = r.IsDBNull(1) ? null : r.GetString(1); }
        }
        if (existingId is not null)
        {
            // A seed/natural-key table (claimed enabled) always claims the Uuid-match branch's id.
            if (isSeed) claimed!.Add(ClaimKey(safe, existingId.Value));
            // With no writable columns the local stamp is left unchanged too, even when the
            // incoming stamp is newer.
            if (!SyncClock.IsNewer(incomingClaimed, localClaimed) || writable.Count == 0)
            {
                tx.Commit();
                return ApplyResult.NotNewer; // last write stands; nothing writable to change
            }
            UpdateRow(conn, tx, safe, existingId.Value, writable, uuid: null, incomingClaimed);
            tx.Commit();
            return ApplyResult.Updated;
        }

        // Tombstones are consulted only when no local row carries this Uuid.
        string? tombDeletedAt;
        using (var tomb = conn.CreateCommand())
        {
            tomb.Transaction = tx;
            tomb.CommandText = "SELECT DeletedAt FROM Tombstones WHERE TableName = $t AND RowUuid = $u";
            tomb.Parameters.AddWithValue("$t", safe);
            tomb.Parameters.AddWithValue("$u", uuid);
            // A DeletedAt that is not text reads as no tombstone.
            tombDeletedAt = tomb.ExecuteScalar() as string;
        }
        if (tombDeletedAt is not null)
        {
            if (!SyncClock.IsNewer(incomingClaimed, tombDeletedAt))
            {
                // The local tombstone stays; ties favour deletion.
                tx.Commit();
                return ApplyResult.Buried;
            }

            // A strictly newer incoming row re-opens the deleted member: drop the local tombstone.
            using (var dropTomb = conn.CreateCommand())
            {
                dropTomb.Transaction = tx;
                dropTomb.CommandText = "DELETE FROM Tombstones WHERE TableName = $t AND RowUuid = $u";
                dropTomb.Parameters.AddWithValue("$t", safe);
                dropTomb.Parameters.AddWithValue("$u", uuid);
                dropTomb.ExecuteNonQuery();
            }
        }

        // This runs only after the tombstone check, so a buried Uuid cannot come back through a
        // natural-key twin.
        if (NaturalKeys.TryGetValue(safe, out var key))
        {
            var merged = FindByNaturalKey(conn, tx, safe, key, writable);
            if (merged is not null)
            {
                var twinKey = ClaimKey(safe, merged.Id);
                // This is read before the Add below. Within one claimed batch, only the first
                // incoming row to reach a given twin wins outright; later ones fall back to
                // stamps. With no ledger this is always false, which gives a pure stamp
                // comparison.
                bool twinUnclaimed = claimed is not null && !claimed.Contains(twinKey);
                // The twin is claimed even when the local row stays, which also keeps it out of
                // seed adoption.
                if (claimed is not null) claimed.Add(twinKey);
                if (DecideNaturalKeyMerge(incomingClaimed, uuid, merged.UpdatedAt, merged.Uuid, twinUnclaimed)
                    == NaturalKeyMerge.KeepLocal)
                {
                    // The local twin stands.
                    tx.Commit();
                    return ApplyResult.NotNewer;
                }
                // The twin takes the incoming Uuid and drops its own, so later rows sent under
                // that Uuid find it on the Uuid path.
                UpdateRow(conn, tx, safe, merged.Id, writable, uuid, incomingClaimed);
                tx.Commit();
                return ApplyResult.Merged;
            }
        }

        // This is reached only when no natural-key twin was found. Adoption matches on the raw
        // Name in values, not on writable.
        if (claimed is not null && SeedTables.Contains(safe))
        {
            // Seed-child adoption: an unclaimed local seed row with the same name takes on the
            // incoming identity instead of a duplicate being inserted.
            var adoptId = FindAdoptableSeed(conn, tx, safe, values, parentIsNull, claimed);
            if (adoptId is not null)
            {
                UpdateRow(conn, tx, safe, adoptId.Value, writable, uuid, incomingClaimed);
                claimed.Add(ClaimKey(safe, adoptId.Value));
                tx.Commit();
                return ApplyResult.Adopted;
            }
        }

        // Plain insert: no matching row yet.
        using (var insert = conn.CreateCommand())
        {
            insert.Transaction = tx;
            // Dictionary Keys and Values enumerate in matching order, so $c0, $c1… line up with
            // the columns, and Uuid and UpdatedAt always take the last two slots. Two writable
            // columns give $c0 and $c1, then Uuid as $c2 and UpdatedAt as $c3.
            var cols = writable.Keys.ToList();
            cols.Add("Uuid");
            cols.Add("UpdatedAt");
            var ph = string.Join(", ", cols.Select((_, i) => $"$c{i}"));
            insert.CommandText = $"INSERT INTO {safe} ({string.Join(", ", cols)}) VALUES ({ph})";
            int ordering = 0;
            foreach (var value in writable.Values)
                insert.Parameters.AddWithValue($"$c{ordering++}", value ?? DBNull.Value);
            insert.Parameters.AddWithValue($"$c{ordering++}", uuid);
            insert.Parameters.AddWithValue($"$c{ordering}", incomingClaimed);
            insert.ExecuteNonQuery();
        }
        if (isSeed)
        {
            // A freshly inserted seed/natural-key row claims its own id.
            using var find = conn.CreateCommand();
            find.Transaction = tx;
            find.CommandText = $"SELECT Id FROM {safe} WHERE Uuid = $u";
            find.Parameters.AddWithValue("$u", uuid);
            // SQLite returns integers as Int64, so the pattern matches whenever the inserted row
            // is found.
            if (find.ExecuteScalar() is long insertedId) claimed!.Add(ClaimKey(safe, insertedId));
        }
        tx.Commit();
        return ApplyResult.Inserted;
    }

    private static void UpdateRow(SqliteConnection conn, SqliteTransaction tx, string table, long id,
        IReadOnlyDictionary<string, object?> writable, string? uuid, string updatedAt)
    {
        // When the row takes on a new Uuid, first clear its UpdatedAt if it already carries the
        // incoming stamp; the full update below then sets Uuid and UpdatedAt.
        if (uuid is not null)
        {
            using var stale = conn.CreateCommand();
            stale.Transaction = tx;
            stale.CommandText = $"UPDATE {table} SET UpdatedAt = NULL WHERE Id = $id AND UpdatedAt = $updated";
            stale.Parameters.AddWithValue("$id", id);
            stale.Parameters.AddWithValue("$updated", updatedAt);
            stale.ExecuteNonQuery();
        }
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Placeholders follow writable.Keys, matching the order Values is bound in below. The
        // names were filtered against the table's columns by the caller.
        var assignments = writable.Keys.Select((c, i) => $"{c} = $v{i}").ToList();
        // Uuid is rewritten only on merge or adoption. A plain update passes null and keeps the
        // row's Uuid.
        if (uuid is not null) assignments.Add("Uuid = $uuid");
        assignments.Add("UpdatedAt = $updated");
        cmd.CommandText = $"UPDATE {table} SET {string.Join(", ", assignments)} WHERE Id = $id";
        int ordering = 0;
        foreach (var value in writable.Values)
            cmd.Parameters.AddWithValue($"$v{ordering++}", value ?? DBNull.Value);
        if (uuid is not null) cmd.Parameters.AddWithValue("$uuid", uuid);
        cmd.Parameters.AddWithValue("$updated", updatedAt);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    // Seed lookup for ItemCategories/DocTypes: the first unclaimed local row whose trimmed name
    // equals the incoming name (case-insensitive); for ItemCategories the row must also match
    // whether the incoming row is a parent or a child. The caller claims the adopted Id.
    private static long? FindAdoptableSeed(SqliteConnection conn, SqliteTransaction tx, string table,
        IReadOnlyDictionary<string, object?> values, bool parentIsNull, ISet<string> claimed)
    {
        // A missing, non-text or blank Name disables adoption.
        if (values.GetValueOrDefault("Name") is not string name || name.Trim().Length == 0) return null;
        name = name.Trim();

        var isCategories = table == "ItemCategories";
        
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = isCategories
            ? "SELECT Id, Name, ParentId IS NULL FROM ItemCategories ORDER BY Id"
            : "SELECT Id, Name, 1 FROM DocTypes ORDER BY Id";

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var candidateId = reader.GetInt64(0);
            if (claimed.Contains(ClaimKey(table, candidateId))) continue; // claimed ≠ adoptable
            // ParentId IS NULL yields 1 or 0, so a root category only adopts a root and a child
            // only a child.
            if (isCategories && ((reader.GetInt64(2) == 1L) != parentIsNull)) continue;
            if (reader.IsDBNull(1)) continue;
            // Both sides are trimmed and compared ignoring case, so an incoming " Food " adopts a
            // local "food". With ORDER BY Id, the lowest matching Id wins.
            if (string.Equals(reader.GetString(1).Trim(), name, StringComparison.OrdinalIgnoreCase))
            {
                return candidateId;
            }
        }
        return null;
    }

    // Finds an existing local row matching every natural-key column of the incoming row's
    // writable values. Skips the match entirely if any key column is missing from the values,
    // is NULL, or (with SkipWhenEmpty) is an empty string. Rows without a Uuid never match.
    private static Twin? FindByNaturalKey(SqliteConnection conn, SqliteTransaction tx, string table,
        NaturalKey key, IReadOnlyDictionary<string, object?> writable)
    {
        foreach (var col in key.Columns)
        {
            if (!writable.TryGetValue(col, out var value) || value is null) return null;
            // With SkipWhenEmpty an empty string is treated like a missing value, so blank keys
            // never merge distinct rows.
            if (key.SkipWhenEmpty && value is string s && s.Length == 0) return null;
        }

        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // There is no ORDER BY, so when several rows match, whichever SQLite returns first becomes
        // the twin.
        cmd.CommandText = $"SELECT Id, Uuid, UpdatedAt FROM {table} WHERE "
            + string.Join(" AND ", key.Columns.Select((c, i) => $"{c} = $k{i}"))
            + " LIMIT 1";
        for (int i = 0; i < key.Columns.Length; i++)
            cmd.Parameters.AddWithValue($"$k{i}", writable[key.Columns[i]]!);

        using var reader = cmd.ExecuteReader();
        if (!reader.Read() || reader.IsDBNull(1)) return null;
        return new Twin(reader.GetInt64(0), reader.GetString(1),
            reader.IsDBNull(2) ? null : reader.GetString(2));
    }
}
