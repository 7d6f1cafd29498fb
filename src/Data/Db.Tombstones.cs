/*
 * Deletes rows while controlling what the deletion leaves behind. DeleteByUuid removes one row by
 * Uuid inside a single transaction. Before the delete it gathers the rows whose foreign keys null
 * or default on it. After the delete it restores those rows' UpdatedAt values and clears dangling
 * category references and document side rows. It then drops the row's tombstone and any tombstone
 * added during the call. The two RemoveUnclaimedSeed methods delete default document types or
 * categories that nothing claims or uses, also dropping their tombstones, and each method's reads
 * and writes share one transaction.
 */
using CynoVo.Models.Sync;
using CynoVo.Services;
using Microsoft.Data.Sqlite;

namespace CynoVo.Data;

public partial class Db
{
    /// <summary>
    /// Returns true only when a row with this Uuid existed and was deleted.
    /// </summary>
    public bool DeleteByUuid(string table, string uuid, string? deletedAt = null)
    {
        var tableName = Safe(table);
        using var conn = Open();
        using var tx = conn.BeginTransaction();

        long? rowId = null;
        string? rowUpdatedAt = null;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT Id, UpdatedAt FROM " + tableName + " WHERE Uuid = $u";
            cmd.Parameters.AddWithValue("$u", uuid);
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                rowId = r.GetInt64(0);
                rowUpdatedAt = r.IsDBNull(1) ? null : r.GetString(1);
            }
        }

        // With no such row, any tombstone for this table and Uuid is removed and committed, so the
        // call leaves neither row nor tombstone.
        if (rowId is null)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM Tombstones WHERE TableName = $t AND RowUuid = $u";
            cmd.Parameters.AddWithValue("$t", tableName);
            cmd.Parameters.AddWithValue("$u", uuid);
            cmd.ExecuteNonQuery();
            tx.Commit();
            return false;
        }

        // When SyncClock.IsNewer holds for the row's UpdatedAt against deletedAt, the row is kept;
        // the transaction is disposed uncommitted, though nothing has been written yet.
        if (deletedAt != null && SyncClock.IsNewer(rowUpdatedAt, deletedAt))
            return false;

        // The highest Tombstones Id taken here is a mark: any tombstone with a larger Id at the
        // end was added during this call. With no tombstones the mark is 0.
        long tombstoneMark;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT COALESCE(MAX(Id), 0) FROM Tombstones";
            tombstoneMark = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
        }

        // Children must be found before the delete, because afterwards their foreign-key columns
        // no longer hold the parent's Id.
        var children = SetNullChildren(conn, tx, tableName, rowId.Value);

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM " + tableName + " WHERE Id = $id";
            cmd.Parameters.AddWithValue("$id", rowId.Value);
            cmd.ExecuteNonQuery();
        }

        // Writes back each child's UpdatedAt as read before the delete, only where it now differs,
        // so the nulled reference does not leave the child with a new stamp; IS NOT also matches
        // when either side is NULL.
        foreach (var (childTable, childId, childUpdatedAt) in children)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE " + childTable + " SET UpdatedAt = $at WHERE Id = $id AND UpdatedAt IS NOT $at";
            cmd.Parameters.AddWithValue("$at", (object?)childUpdatedAt ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$id", childId);
            cmd.ExecuteNonQuery();
        }

        // Deleting a category also nulls the Items and LearnedItems references that point at no
        // existing category.
        if (tableName == "ItemCategories")
            ClearDanglingCategoryReferences(conn, tx);

        // DocKind plus the row Id key the side rows, and a link goes whichever side names the
        // document: deleting Receipts row 5 removes links with LeftKind 'Receipt' and LeftId 5, or
        // with RightKind 'Receipt' and RightId 5.
        if (DocumentKinds.TryGetValue(tableName, out var docKind))
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"DELETE FROM DocTags WHERE DocKind = $kind AND DocId = $id;
DELETE FROM DocFields WHERE DocKind = $kind AND DocId = $id;
DELETE FROM DocVerifications WHERE DocKind = $kind AND DocId = $id;
DELETE FROM DocumentLinks
 WHERE (LeftKind = $kind AND LeftId = $id) OR (RightKind = $kind AND RightId = $id);";
            cmd.Parameters.AddWithValue("$kind", docKind);
            cmd.Parameters.AddWithValue("$id", rowId.Value);
            cmd.ExecuteNonQuery();
        }

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // Example: with mark 40, tombstones 41 and 42 created during the call are removed, and
            // so is an older tombstone for this Uuid.
            cmd.CommandText = "DELETE FROM Tombstones WHERE Id > $before OR (TableName = $t AND RowUuid = $u)";
            cmd.Parameters.AddWithValue("$before", tombstoneMark);
            cmd.Parameters.AddWithValue("$t", tableName);
            cmd.Parameters.AddWithValue("$u", uuid);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
        return true;
    }

    private static List<(string Table, long Id, string? UpdatedAt)> SetNullChildren(
        SqliteConnection conn, SqliteTransaction tx, string table, long id)
    {
        var result = new List<(string Table, long Id, string? UpdatedAt)>();
        foreach (var childTable in SyncSchema.SyncedTables)
        {
            var fkColumns = new List<string>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "PRAGMA foreign_key_list(" + childTable + ")";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var parent = r.GetString(r.GetOrdinal("table"));
                    var onDelete = r.GetString(r.GetOrdinal("on_delete"));
                    if (string.Equals(parent, table, StringComparison.OrdinalIgnoreCase)
                        && (onDelete == "SET NULL" || onDelete == "SET DEFAULT"))
                        fkColumns.Add(r.GetString(r.GetOrdinal("from")));
                }
            }

            foreach (var column in fkColumns)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = $"SELECT Id, UpdatedAt FROM {childTable} WHERE {column} = $id";
                cmd.Parameters.AddWithValue("$id", id);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    result.Add((childTable, r.GetInt64(0), r.IsDBNull(1) ? null : r.GetString(1)));
            }
        }
        return result;
    }

    /// <summary>
    /// Nulls CustomCategoryId in Items and LearnedItems wherever it names no existing category, not
    /// only the category just deleted; a table without that column is skipped.
    /// </summary>
    private static void ClearDanglingCategoryReferences(SqliteConnection conn, SqliteTransaction tx)
    {
        foreach (var table in new[] { "Items", "LearnedItems" })
        {
            var columns = ColumnsOf(conn, table, tx);
            if (!columns.Contains("CustomCategoryId"))
                continue;

            // Without Id or UpdatedAt there is no stamp to keep, so one bulk update clears the
            // references.
            if (!columns.Contains("Id") || !columns.Contains("UpdatedAt"))
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE " + table + " SET CustomCategoryId = NULL WHERE CustomCategoryId IS NOT NULL AND CustomCategoryId NOT IN (SELECT Id FROM ItemCategories)";
                cmd.ExecuteNonQuery();
                continue;
            }

            // Affected rows are listed with their UpdatedAt first; each is then cleared and its
            // stamp written back, so the edit leaves UpdatedAt as it was.
            var dangling = new List<(long Id, string? UpdatedAt)>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT Id, UpdatedAt FROM " + table + " WHERE CustomCategoryId IS NOT NULL AND CustomCategoryId NOT IN (SELECT Id FROM ItemCategories)";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    dangling.Add((r.GetInt64(0), r.IsDBNull(1) ? null : r.GetString(1)));
            }

            foreach (var (rowId, rowUpdatedAt) in dangling)
            {
                using var clear = conn.CreateCommand();
                clear.Transaction = tx;
                clear.CommandText = "UPDATE " + table + " SET CustomCategoryId = NULL WHERE Id = $id";
                clear.Parameters.AddWithValue("$id", rowId);
                clear.ExecuteNonQuery();

                using var keepStamp = conn.CreateCommand();
                keepStamp.Transaction = tx;
                keepStamp.CommandText = "UPDATE " + table + " SET UpdatedAt = $at WHERE Id = $id AND UpdatedAt IS NOT $at";
                keepStamp.Parameters.AddWithValue("$at", (object?)rowUpdatedAt ?? DBNull.Value);
                keepStamp.Parameters.AddWithValue("$id", rowId);
                keepStamp.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Deletes DocTypes rows whose trimmed name is a seed name (case-insensitive), whose Id is not
    /// in claimed, and whose name no Incomes.DocType uses; returns the count. Example: with seed
    /// 'Invoice', an unclaimed row named 'invoice ' is deleted unless some income has DocType
    /// 'INVOICE'. Rows with a NULL name are kept.
    /// </summary>
    public int RemoveUnclaimedSeedDocTypes(IEnumerable<string> seedNames, IReadOnlySet<long> claimed)
    {
        var seeds = new HashSet<string>(seedNames.Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);
        using var conn = Open();
        using var tx = conn.BeginTransaction();

        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT DISTINCT DocType FROM Incomes WHERE DocType IS NOT NULL";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                usedNames.Add(r.GetString(0).Trim());
        }

        var doomed = new List<(long Id, string? Uuid)>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT Id, Name, Uuid FROM DocTypes";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var id = r.GetInt64(0);
                if (claimed.Contains(id) || r.IsDBNull(1))
                    continue;
                var name = r.GetString(1).Trim();
                if (seeds.Contains(name) && !usedNames.Contains(name))
                    doomed.Add((id, r.IsDBNull(2) ? null : r.GetString(2)));
            }
        }

        // Each removed row's tombstone is deleted too, so the removal leaves nothing in
        // Tombstones; a row without a Uuid has no tombstone to match.
        foreach (var (id, rowUuid) in doomed)
        {
            using var del = conn.CreateCommand();
            del.Transaction = tx;
            del.CommandText = "DELETE FROM DocTypes WHERE Id = $id";
            del.Parameters.AddWithValue("$id", id);
            del.ExecuteNonQuery();
            if (rowUuid == null)
                continue;

            using var tomb = conn.CreateCommand();
            tomb.Transaction = tx;
            tomb.CommandText = "DELETE FROM Tombstones WHERE TableName = 'DocTypes' AND RowUuid = $u";
            tomb.Parameters.AddWithValue("$u", rowUuid);
            tomb.ExecuteNonQuery();
        }

        tx.Commit();
        return doomed.Count;
    }

    /// <summary>
    /// Deletes unclaimed ItemCategories rows whose trimmed name is a seed name and that no item,
    /// child category, rule or learned item references; returns the count.
    /// </summary>
    public int RemoveUnclaimedSeedCategories(IEnumerable<string> seedNames, IReadOnlySet<long> claimed)
    {
        var seeds = new HashSet<string>(seedNames.Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);
        using var conn = Open();
        using var tx = conn.BeginTransaction();

        var conditions = new List<string>
        {
            "NOT EXISTS (SELECT 1 FROM Items i WHERE i.CustomCategoryId = c.Id)",
            "NOT EXISTS (SELECT 1 FROM ItemCategories k WHERE k.ParentId = c.Id)",
        };
        // CategoryRules and LearnedItems are checked only when ColumnsOf reports the referencing
        // column.
        if (ColumnsOf(conn, "CategoryRules", tx).Contains("CategoryId"))
            conditions.Add("NOT EXISTS (SELECT 1 FROM CategoryRules r WHERE r.CategoryId = c.Id)");
        if (ColumnsOf(conn, "LearnedItems", tx).Contains("CustomCategoryId"))
            conditions.Add("NOT EXISTS (SELECT 1 FROM LearnedItems l WHERE l.CustomCategoryId = c.Id)");

        // A category with children is kept, so a seed parent whose only child is also a seed
        // survives this call; only the child is removed, and a later call can then remove the
        // parent.
        var doomed = new List<(long Id, string? Uuid)>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT c.Id, c.Name, c.Uuid FROM ItemCategories c WHERE " + string.Join(" AND ", conditions);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var id = r.GetInt64(0);
                if (!claimed.Contains(id) && !r.IsDBNull(1) && seeds.Contains(r.GetString(1).Trim()))
                    doomed.Add((id, r.IsDBNull(2) ? null : r.GetString(2)));
            }
        }

        foreach (var (id, rowUuid) in doomed)
        {
            using var del = conn.CreateCommand();
            del.Transaction = tx;
            del.CommandText = "DELETE FROM ItemCategories WHERE Id = $id";
            del.Parameters.AddWithValue("$id", id);
            del.ExecuteNonQuery();
            if (rowUuid == null)
                continue;

            using var tomb = conn.CreateCommand();
            tomb.Transaction = tx;
            tomb.CommandText = "DELETE FROM Tombstones WHERE TableName = 'ItemCategories' AND RowUuid = $u";
            tomb.Parameters.AddWithValue("$u", rowUuid);
            tomb.ExecuteNonQuery();
        }

        tx.Commit();
        return doomed.Count;
    }
}
