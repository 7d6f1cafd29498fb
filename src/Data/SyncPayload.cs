using System;
using System.Collections.Generic;

namespace CynoVo.Data
{
    /// <summary>
    /// Converts between a local row and the JSON a synced row carries, replacing every
    /// local id with the REFERENCED ROW'S UUID, since local integer ids mean nothing
    /// on another device.
    /// </summary>
    public static class SyncPayload
    {
        /// <summary>Resolves a referenced row's uuid from its id in its own table.</summary>
        public delegate string? UuidLookup(string table, long id);

        /// <summary>
        /// Resolves a uuid to a local id. Null means the row has not arrived yet.
        /// A reference must be DEFERRED, not nulled, when its parent is missing,
        /// so a row that arrives ahead of its parent can be repaired later.
        /// </summary>
        public delegate long? IdLookup(string table, string uuid);

        /// <summary>
        /// Builds a new dictionary and leaves row untouched. Keys compare ordinally, so column
        /// names must match the schema's case exactly.
        /// </summary>
        public static Dictionary<string, object?> ToPayload(
            string table,
            IReadOnlyDictionary<string, object?> row,
            UuidLookup uuidOf)
        {
            var payload = new Dictionary<string, object?>(row, StringComparer.Ordinal);
            // The local key travels nowhere; the receiving side keeps its own Id (FromPayload
            // skips it).
            payload.Remove("Id");

            if (SyncReferences.Simple.TryGetValue(table, out var simple))
            {
                foreach (var (column, target) in simple)
                {
                    // A missing, unparsable, zero or negative id, or one uuidOf cannot find, is
                    // sent as a null uuid. The receiver stores that as "no reference" rather than
                    // deferring it.
                    payload[SyncReferences.RefKey(column)] = Lookup(target, row.GetValueOrDefault(column), uuidOf);
                    // Removed so the raw local id never leaves the device.
                    payload.Remove(column);
                }
            }

            if (SyncReferences.Polymorphic.TryGetValue(table, out var polymorphic))
            {
                foreach (var polyRef in polymorphic)
                {
                    var target = SyncReferences.TargetOfKind(row.GetValueOrDefault(polyRef.KindColumn) as string);
                    if (target is null)
                    {
                        payload.Remove(polyRef.IdColumn);
                        continue;   // an unknown kind: carry nothing rather than a wrong id
                    }
                    payload[SyncReferences.RefKey(polyRef.IdColumn)] = Lookup(target, row.GetValueOrDefault(polyRef.IdColumn), uuidOf);
                    payload.Remove(polyRef.IdColumn);
                }
            }

            // Runs last, so file columns are trimmed after the reference columns have been
            // rewritten.
            NormaliseFileColumns(table, payload);
            return payload;
        }

        /// <summary>
        /// The file's own name, without the device-specific folder it sits in.
        /// </summary>
        public static string FileName(string reference)
        {
            // Both separators are checked because paths may come from Windows or from the phone.
            // For example, C:\x\a.jpg and docs/a.jpg both give a.jpg, text with no separator comes
            // back unchanged, and a path ending in a separator gives ''.
            var slash = reference.LastIndexOfAny(new[] { '/', '\\' });
            return slash < 0 ? reference : reference[(slash + 1)..];
        }

        private static void NormaliseFileColumns(string table, IDictionary<string, object?> row)
        {
            if (!SyncReferences.FileColumns.TryGetValue(table, out var columns))
            {
                return;
            }
            foreach (var column in columns)
            {
                // Only string values are trimmed; null or numeric values stay as they are.
                if (row.TryGetValue(column, out var value) && value is string path)
                {
                    row[column] = FileName(path);
                }
            }
        }

        /// <summary>
        /// Returns the row's columns as column→value pairs with every "Ref:"
        /// key resolved, plus whether any id could not be resolved yet.
        /// </summary>
        public static (Dictionary<string, object?> Values, bool Deferred) FromPayload(
            string table,
            IReadOnlyDictionary<string, object?> payload,
            IdLookup idOf,
            IReadOnlyCollection<string> localColumns)
        {
            // Only columns this build's schema has are kept. Anything else in the payload is
            // dropped, not rejected.
            var columns = new HashSet<string>(localColumns, StringComparer.Ordinal);
            var values = new Dictionary<string, object?>(StringComparer.Ordinal);
            var deferred = false;

            // A referenced column exists only when this build's schema has it, so
            // a payload from a newer device is not an error — its extra references
            // are simply dropped.
            void Resolve(string column, string target)
            {
                if (!columns.Contains(column))
                {
                    return;
                }
                var uuid = payload.GetValueOrDefault(SyncReferences.RefKey(column)) as string;
                // A missing or empty uuid is a real "no reference": stored as null and not
                // deferred.
                if (string.IsNullOrEmpty(uuid))
                {
                    values[column] = null;
                    return;
                }
                var id = idOf(target, uuid);
                if (id is null)
                {
                    // One unresolved parent is enough to mark the whole row deferred.
                    deferred = true;
                }
                values[column] = id;   // null here = parent not arrived; caller retries
            }

            foreach (var (raw, value) in payload)
            {
                // Id is skipped so a sender's key can never overwrite the local one. Ref: keys are
                // handled by Resolve, not copied as columns.
                if (raw.StartsWith("Ref:", StringComparison.Ordinal) || raw == "Id" || !columns.Contains(raw))
                {
                    continue;
                }
                values[raw] = value;
            }
            // Our local file name over the sending device's path, for each
            // file column this table has.
            NormaliseFileColumns(table, values);

            // Plain values are copied before references are resolved. The polymorphic branch reads
            // each kind column from values, so the kind has to be there already.
            if (SyncReferences.Simple.TryGetValue(table, out var simple))
            {
                foreach (var (column, target) in simple)
                {
                    Resolve(column, target);
                }
            }

            if (SyncReferences.Polymorphic.TryGetValue(table, out var polymorphic))
            {
                foreach (var polyRef in polymorphic)
                {
                    // The kind is read from the locally kept columns. If this build lacks the kind
                    // column, nothing is resolved for that reference.
                    var target = SyncReferences.TargetOfKind(values.GetValueOrDefault(polyRef.KindColumn) as string);
                    if (target is not null)
                    {
                        Resolve(polyRef.IdColumn, target);
                    }
                }
            }

            // Values are returned even when Deferred is true. In that case at least one reference
            // column is null only because its parent has not arrived.
            return (values, deferred);
        }

        /// <summary>
        /// Whether a LedgerEntries row is a PROJECTION of another table (Receipts, Income) and therefore must never travel:
        /// each device derives such rows itself.
        /// </summary>
        public static bool IsProjection(string table, IReadOnlyDictionary<string, object?> row)
        {
            // Compared ignoring case because the schema stores these kinds in lower case
            // ('receipt', 'income'). A row with no SourceKind, or a non-text one, is not a
            // projection.
            return table == "LedgerEntries"
                   && row.GetValueOrDefault("SourceKind") is string kind
                   && (kind.Equals("Receipt", StringComparison.OrdinalIgnoreCase)
                       || kind.Equals("Income", StringComparison.OrdinalIgnoreCase));
        }

        private static string? Lookup(string target, object? raw, UuidLookup uuidOf)
        {
            if (raw is null)
            {
                return null;
            }
            // Convert.ToString lets a boxed long, an int or numeric text all parse. Zero and
            // negative ids count as no reference.
            if (!long.TryParse(Convert.ToString(raw), out var id) || id <= 0)
            {
                return null;
            }
            return uuidOf(target, id);
        }
    }
}
