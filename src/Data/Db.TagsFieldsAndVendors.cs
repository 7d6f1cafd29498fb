/*
 * Data-access methods on the Db partial class cover document tags, extended fields, entities,
 * document types, category rules, receipt items, vendor learning data, a combined document list
 * and asset transactions. Each method opens its own connection through Open, runs parameterized
 * SQLite commands and disposes everything before returning, so no state is held between calls. The
 * replace-style writers (SetDocFields, SetCategoryRuleTags, ReplaceItems) delete the old rows and
 * insert the new ones inside one transaction. TrainVendorProfile and LearnItem build up per-vendor
 * counters that GetVendorProfile, LookupLearnedItem and GetTrainingStats read back.
 */
using Microsoft.Data.Sqlite;
using CynoVo.Models;

namespace CynoVo.Data;

public partial class Db
{
    public void AddDocTag(string kind, long docId, long tagId)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        // INSERT OR IGNORE drops a row that would break a constraint on DocTags without raising an
        // error, so linking the same tag twice does not make the call fail.
        cmd.CommandText = "INSERT OR IGNORE INTO DocTags (DocKind, DocId, TagId) VALUES ($k, $d, $t);";
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.Parameters.AddWithValue("$d", docId);
        cmd.Parameters.AddWithValue("$t", tagId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>All tag ids keyed by document id, for one document kind.</summary>
    public Dictionary<long, List<long>> GetAllDocTags(string kind)
    {
        using var con = Open();
        var result = new Dictionary<long, List<long>>();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT DocId, TagId FROM DocTags WHERE DocKind = $k;";
        cmd.Parameters.AddWithValue("$k", kind);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            long docId = r.GetInt64(0);
            // The first row seen for a document creates its list. Documents with no tags are
            // absent from the result rather than mapped to empty lists; rows (5,1), (5,3), (7,1)
            // give {5: [1, 3], 7: [1]}.
            if (!result.TryGetValue(docId, out var list)) result[docId] = list = [];
            list.Add(r.GetInt64(1));
        }
        return result;
    }

    // --- extended document fields --------------------------------------

    /// <summary>Extended-field values for one document, keyed by field id.</summary>
    public Dictionary<long, string> GetDocFields(string kind, long docId)
    {
        using var con = Open();
        var result = new Dictionary<long, string>();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT FieldId, Value FROM DocFields WHERE DocKind = $k AND DocId = $d;";
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.Parameters.AddWithValue("$d", docId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) result[r.GetInt64(0)] = r.GetString(1);
        return result;
    }

    /// <summary>Replaces all extended-field values for one document.</summary>
    public void SetDocFields(string kind, long docId,
        IEnumerable<KeyValuePair<long, string>> values)
    {
        using var con = Open();
        // The delete and all inserts commit together. If any insert throws, the transaction is
        // disposed without Commit and rolls back, so the document keeps its previous field values.
        using var tx = con.BeginTransaction();
        using (var clear = con.CreateCommand())
        {
            // Microsoft.Data.Sqlite requires every command on a connection with an active
            // transaction to have that transaction set explicitly; leaving it off makes execution
            // throw.
            clear.Transaction = tx;
            clear.CommandText = "DELETE FROM DocFields WHERE DocKind = $k AND DocId = $d;";
            clear.Parameters.AddWithValue("$k", kind);
            clear.Parameters.AddWithValue("$d", docId);
            clear.ExecuteNonQuery();
        }
        // An empty sequence leaves the document with no extended fields at all, because the delete
        // above has already run.
        foreach (var kv in values)
        {
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT OR REPLACE INTO DocFields "
                + "(DocKind, DocId, FieldId, Value) VALUES ($k, $d, $f, $v);";
            cmd.Parameters.AddWithValue("$k", kind);
            cmd.Parameters.AddWithValue("$d", docId);
            cmd.Parameters.AddWithValue("$f", kv.Key);
            // A null value is stored as an empty string, so GetDocFields returns "" rather than
            // null for it.
            cmd.Parameters.AddWithValue("$v", kv.Value ?? "");
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // --- entities: companies / stores / sources ------------------------

    public List<Entity> GetEntities()
    {
        using var con = Open();
        var list = new List<Entity>();
        using var cmd = con.CreateCommand();
        // Status sorts descending as text, and names within a status sort case-insensitively, so
        // "Suggested" rows come before a status such as "Active".
        cmd.CommandText = "SELECT Id, Name, Kind, Address, Notes, Status FROM Entities "
            + "ORDER BY Status DESC, Name COLLATE NOCASE;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Entity
            {
                Id = r.GetInt64(0),
                Name = r.GetString(1),
                Kind = r.GetString(2),
                Address = r.GetString(3),
                Notes = r.GetString(4),
                Status = r.GetString(5),
            });
        return list;
    }

    public long SaveEntity(Entity e)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        // An Id of 0 marks a new entity. Both branches end in a SELECT so ExecuteScalar returns an
        // id either way: the new rowid after an insert, or the unchanged id after an update.
        if (e.Id == 0)
            cmd.CommandText = "INSERT INTO Entities (Name, Kind, Address, Notes, Status)\r\n"
                + "VALUES ($n, $k, $a, $notes, $s); SELECT last_insert_rowid();";
        else
            cmd.CommandText = "UPDATE Entities SET Name=$n, Kind=$k, Address=$a, Notes=$notes, Status=$s\r\n"
                + "WHERE Id=$id; SELECT $id;";
        cmd.Parameters.AddWithValue("$n", e.Name);
        cmd.Parameters.AddWithValue("$k", e.Kind);
        cmd.Parameters.AddWithValue("$a", e.Address);
        cmd.Parameters.AddWithValue("$notes", e.Notes);
        cmd.Parameters.AddWithValue("$s", e.Status);
        // $id is bound in both cases; the insert text simply does not use it.
        cmd.Parameters.AddWithValue("$id", e.Id);
        // Writing the id back into e means a second SaveEntity on the same object updates the row
        // instead of inserting a duplicate.
        return e.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeleteEntity(long id) => Exec("DELETE FROM Entities WHERE Id = $id;", id);

    /// <summary>Ensures a suggested entity exists for a store/source name.
    /// No-op for blank or placeholder names.</summary>
    public void EnsureEntity(string name, string kind)
    {
        // Trimming happens before the placeholder check, so " Unknown store " is skipped too. The
        // placeholder comparison is case-sensitive, so "unknown store" would still be inserted.
        name = name.Trim();
        if (name.Length == 0 || name == "Unknown store" || name == "Unknown source")
            return;
        using var con = Open();
        using (var check = con.CreateCommand())
        {
            // The existence check compares lower-cased names, so "ACME" and "acme" count as the
            // same entity. The check and the insert below are separate statements outside any
            // transaction.
            check.CommandText = "SELECT COUNT(*) FROM Entities WHERE lower(Name) = lower($n);";
            check.Parameters.AddWithValue("$n", name);
            if ((long)check.ExecuteScalar()! > 0) return;
        }
        using var cmd = con.CreateCommand();
        // Auto-created entities get empty Address and Notes and the status 'Suggested', which
        // GetEntities orders by.
        cmd.CommandText = "INSERT INTO Entities (Name, Kind, Address, Notes, Status) "
            + "VALUES ($n, $k, '', '', 'Suggested');";
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.ExecuteNonQuery();
    }

    // --- document types -------------------------------------------------

    public List<TagDef> GetDocTypes()
    {
        using var con = Open();
        var list = new List<TagDef>();
        using var cmd = con.CreateCommand();
        // Document types reuse TagDef and are returned in Id order.
        cmd.CommandText = "SELECT Id, Name FROM DocTypes ORDER BY Id;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new TagDef { Id = r.GetInt64(0), Name = r.GetString(1) });
        return list;
    }

    public long AddDocType(string name)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        // The name is trimmed before storage. ExecuteScalar yields the result of the trailing
        // SELECT, because the INSERT produces no rows.
        cmd.CommandText = "INSERT INTO DocTypes (Name) VALUES ($n); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", name.Trim());
        return (long)cmd.ExecuteScalar()!;
    }

    public void RenameDocType(long id, string name)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE DocTypes SET Name = $n WHERE Id = $id;";
        // The new name is trimmed the same way AddDocType trims, so renames and additions store
        // comparable text.
        cmd.Parameters.AddWithValue("$n", name.Trim());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public void DeleteDocType(long id) => Exec("DELETE FROM DocTypes WHERE Id = $id;", id);

    public List<long> GetCategoryRuleTags(long categoryId)
    {
        using var con = Open();
        var list = new List<long>();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT TagId FROM CategoryRules WHERE CategoryId = $c;";
        cmd.Parameters.AddWithValue("$c", categoryId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetInt64(0));
        return list;
    }

    /// <summary>Replaces the rule tags attached to a custom category.</summary>
    public void SetCategoryRuleTags(long categoryId, IEnumerable<long> tagIds)
    {
        using var con = Open();
        using var tx = con.BeginTransaction();
        using (var clear = con.CreateCommand())
        {
            clear.Transaction = tx;
            clear.CommandText = "DELETE FROM CategoryRules WHERE CategoryId = $c;";
            clear.Parameters.AddWithValue("$c", categoryId);
            clear.ExecuteNonQuery();
        }
        // Distinct removes repeated tag ids before inserting, and INSERT OR IGNORE skips any
        // remaining constraint conflicts. Disposal without Commit rolls back the delete as well.
        foreach (var tagId in tagIds.Distinct())
        {
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT OR IGNORE INTO CategoryRules (CategoryId, TagId) VALUES ($c, $t);";
            cmd.Parameters.AddWithValue("$c", categoryId);
            cmd.Parameters.AddWithValue("$t", tagId);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Replaces all item rows for a receipt. parentIndex[i] is the
    /// in-array index of line i's parent line (-1 for top-level lines).</summary>
    public void ReplaceItems(long receiptId, IReadOnlyList<ReceiptItem> items, IReadOnlyList<int> parentIndex)
    {
        using var con = Open();
        using var tx = con.BeginTransaction();
        using (var del = con.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM Items WHERE ReceiptId = $rid;";
            del.Parameters.AddWithValue("$rid", receiptId);
            del.ExecuteNonQuery();
        }
        // ids[i] holds the database id assigned to items[i]. A parent must appear earlier in the
        // list than its children; otherwise its slot is still 0 when the child reads it. For
        // example, items [A, B, C] with parentIndex [-1, 0, 0] inserts A first (say id 40), then B
        // and C with ParentItemId 40.
        var ids = new long[items.Count];
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            // The caller's item objects are modified in place: Id is cleared and ReceiptId is
            // overwritten before InsertItem, which receives this connection and transaction and
            // returns the new id.
            it.Id = 0;
            it.ReceiptId = receiptId;
            it.ParentItemId = parentIndex[i] < 0 ? null : ids[parentIndex[i]];
            ids[i] = InsertItem(con, tx, receiptId, it);
        }
        tx.Commit();
    }

    // --- vendor aliases + training profiles ----------------------------

    public void UpsertVendorAlias(string alias, string vendor)
    {
        // Blank or whitespace-only aliases and vendors are ignored without error.
        if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(vendor)) return;
        using var con = Open();
        using var cmd = con.CreateCommand();
        // ON CONFLICT(Alias) only works if Alias has a unique index. An existing alias is
        // repointed to the new vendor.
        cmd.CommandText = "INSERT INTO VendorAliases (Alias, Vendor) VALUES ($a, $v) "
            + "ON CONFLICT(Alias) DO UPDATE SET Vendor = $v;";
        cmd.Parameters.AddWithValue("$a", alias);
        cmd.Parameters.AddWithValue("$v", vendor);
        cmd.ExecuteNonQuery();
    }

    public string? GetVendorByAlias(string alias)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT Vendor FROM VendorAliases WHERE Alias = $a;";
        cmd.Parameters.AddWithValue("$a", alias);
        // ExecuteScalar returns null when no row matches, and the as-cast also gives null for a
        // non-text value, so callers get null for an unknown alias.
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>Folds one corrected/confirmed document into the vendor's
    /// profile - a running-average tax rate means a wrong scan skews slightly,
    /// not catastrophically.</summary>
    public void TrainVendorProfile(string vendor, double? taxRate)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        // The tax rate is a running mean over the samples that had a rate. With TaxRate 0.08 from
        // 3 samples, a new rate of 0.10 gives (0.08*3 + 0.10)/4 = 0.085 and TaxSamples 4. A null
        // rate leaves TaxRate and TaxSamples unchanged but still increments TrainedDocs.
        cmd.CommandText = "INSERT INTO VendorProfiles (Vendor, TaxRate, TaxSamples, TrainedDocs, UpdatedAt)\r\n"
            + "VALUES ($v, $r, CASE WHEN $r IS NULL THEN 0 ELSE 1 END, 1, $t)\r\n"
            + "ON CONFLICT(Vendor) DO UPDATE SET\r\n"
            + "    TaxRate = CASE WHEN $r IS NULL THEN TaxRate\r\n"
            + "                   ELSE ((COALESCE(TaxRate,0) * TaxSamples) + $r) / (TaxSamples + 1) END,\r\n"
            + "    TaxSamples = TaxSamples + CASE WHEN $r IS NULL THEN 0 ELSE 1 END,\r\n"
            + "    TrainedDocs = TrainedDocs + 1,\r\n"
            + "    UpdatedAt = $t;";
        cmd.Parameters.AddWithValue("$v", vendor);
        // A null rate must be bound as DBNull, because Microsoft.Data.Sqlite rejects a parameter
        // whose value is null; DBNull also lets the IS NULL tests in the SQL work.
        cmd.Parameters.AddWithValue("$r", (object?)taxRate ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$t", Iso(DateTime.Now));
        cmd.ExecuteNonQuery();
    }

    public (double? TaxRate, int TrainedDocs)? GetVendorProfile(string vendor)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT TaxRate, TrainedDocs FROM VendorProfiles WHERE Vendor = $v;";
        cmd.Parameters.AddWithValue("$v", vendor);
        using var r = cmd.ExecuteReader();
        // A null result means the vendor has never been trained, as distinct from a profile whose
        // TaxRate is null.
        if (!r.Read()) return null;
        return (r.IsDBNull(0) ? (double?)null : r.GetDouble(0), r.GetInt32(1));
    }

    public void LearnItem(string vendor, string normalizedName, string? category,
        long? customCategoryId, string? scope)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        // COALESCE keeps the stored Category, CustomCategoryId and Scope whenever the new argument
        // is null, so a later call never erases earlier learning. Count rises by one on each call
        // for the same vendor and name.
        cmd.CommandText = "INSERT INTO LearnedItems (Vendor, Name, Category, CustomCategoryId, Scope, Count)\r\n"
            + "VALUES ($v, $n, $c, $cc, $s, 1)\r\n"
            + "ON CONFLICT(Vendor, Name) DO UPDATE SET\r\n"
            + "    Category = COALESCE($c, Category),\r\n"
            + "    CustomCategoryId = COALESCE($cc, CustomCategoryId),\r\n"
            + "    Scope = COALESCE($s, Scope),\r\n"
            + "    Count = Count + 1;";
        cmd.Parameters.AddWithValue("$v", vendor);
        cmd.Parameters.AddWithValue("$n", normalizedName);
        cmd.Parameters.AddWithValue("$c", (object?)category ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$cc", (object?)customCategoryId ?? DBNull.Value);
        // An empty scope string is treated like null, so it cannot overwrite a stored scope.
        cmd.Parameters.AddWithValue("$s", !string.IsNullOrEmpty(scope) ? scope : DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>The most-used prior categorization for an item name, preferring
    /// the given vendor but falling back to any other vendor with the same line.</summary>
    public (string? Category, long? CustomCategoryId, string? Scope)? LookupLearnedItem(
        string vendor, string normalizedName)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        // (Vendor = $v) is 1 for rows of the asked vendor, so those sort first, then by Count. For
        // name "milk" with VendorA count 2 and VendorB count 9, asking for VendorA returns
        // VendorA's row; asking for VendorC returns VendorB's row.
        cmd.CommandText = "SELECT Category, CustomCategoryId, Scope FROM LearnedItems\r\n"
            + "WHERE Name = $n ORDER BY (Vendor = $v) DESC, Count DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$v", vendor);
        cmd.Parameters.AddWithValue("$n", normalizedName);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return (r.IsDBNull(0) ? null : r.GetString(0),
                r.IsDBNull(1) ? (long?)null : r.GetInt64(1),
                r.IsDBNull(2) ? null : r.GetString(2));
    }

    /// <summary>Learning counts per supplier.</summary>
    public List<(string Vendor, int TrainedDocs, int LearnedItems, double? TaxRate)>
        GetTrainingStats()
    {
        using var con = Open();
        var list = new List<(string, int, int, double?)>();
        using var cmd = con.CreateCommand();
        // The subquery counts learned items per vendor. Vendors that appear only in LearnedItems,
        // with no VendorProfiles row, are not listed.
        cmd.CommandText = "SELECT p.Vendor, p.TrainedDocs,\r\n"
            + "       (SELECT COUNT(*) FROM LearnedItems li WHERE li.Vendor = p.Vendor),\r\n"
            + "       p.TaxRate\r\nFROM VendorProfiles p ORDER BY p.TrainedDocs DESC, p.Vendor;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add((r.GetString(0), r.GetInt32(1), r.GetInt32(2),
                      r.IsDBNull(3) ? (double?)null : r.GetDouble(3)));
        return list;
    }

    // --- all documents --------------------------------------------------

    public List<DocSummary> GetAllDocuments()
    {
        using var con = Open();
        var list = new List<DocSummary>();
        using var cmd = con.CreateCommand();
        // The three tables are merged into one column layout, and ORDER BY 5 sorts by the date
        // column as stored text, newest first. A statement's amount is ClosingBalance, else
        // PortfolioValue, else 0.
        cmd.CommandText =
            "SELECT 'Receipt', Id, Store, Total, PurchasedAt, CreatedAt, Scope, ImagePath FROM Receipts\r\n"
            + "UNION ALL\r\n"
            + "SELECT 'Income', Id, Source, Net, ReceivedAt, CreatedAt, Scope, ImagePath FROM Incomes\r\n"
            + "UNION ALL\r\n"
            + "SELECT 'Statement', Id, Institution, COALESCE(ClosingBalance, PortfolioValue, 0),\r\n"
            + "       StatementDate, CreatedAt, Scope, ImagePath FROM Statements\r\n"
            + "ORDER BY 5 DESC;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new DocSummary(r.GetString(0), r.GetInt64(1), r.GetString(2),
                (decimal)r.GetDouble(3), ParseIso(r.GetString(4)), ParseIso(r.GetString(5)),
                r.GetString(6), r.IsDBNull(7) ? null : r.GetString(7)));
        return list;
    }

    /// <summary>Edits the key fields of any document.</summary>
    public void UpdateDocSummary(string kind, long id, string title, DateTime when, decimal amount)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        // Any kind other than "Receipt" or "Statement" updates Incomes. For a statement, the
        // amount goes into ClosingBalance, which the COALESCE in GetAllDocuments then prefers over
        // PortfolioValue.
        cmd.CommandText = kind switch
        {
            "Receipt" => "UPDATE Receipts SET Store = $t, PurchasedAt = $w, Total = $a WHERE Id = $id;",
            "Statement" => "UPDATE Statements SET Institution = $t, StatementDate = $w, ClosingBalance = $a WHERE Id = $id;",
            _ => "UPDATE Incomes SET Source = $t, ReceivedAt = $w, Net = $a WHERE Id = $id;",
        };
        cmd.Parameters.AddWithValue("$t", title);
        cmd.Parameters.AddWithValue("$w", Iso(when));
        // The decimal amount is stored as a double, matching how GetAllDocuments reads it back.
        cmd.Parameters.AddWithValue("$a", (double)amount);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    // --- asset transactions (trades, dividends, interest, ...) ---------

    public List<AssetTransaction> GetAssetTransactions(string? scope = null)
    {
        using var con = Open();
        var list = new List<AssetTransaction>();
        using var cmd = con.CreateCommand();
        // A null scope binds as NULL, making the WHERE clause true for every row; any other value
        // returns only that scope. Rows come back ordered by At as stored text.
        cmd.CommandText = "SELECT Id, Scope, AssetClass, Symbol, Name, Sector, Action, Quantity, Price, Fees, At, Notes,\r\n"
            + "       StatementId, SourceRef\r\n"
            + "FROM AssetTransactions\r\n"
            + "WHERE ($s IS NULL OR Scope = $s)\r\n"
            + "ORDER BY At;";
        cmd.Parameters.AddWithValue("$s", (object?)scope ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new AssetTransaction
            {
                Id = r.GetInt64(0),
                Scope = r.GetString(1),
                AssetClass = r.GetString(2),
                Symbol = r.GetString(3),
                Name = r.GetString(4),
                Sector = r.GetString(5),
                Action = r.GetString(6),
                Quantity = (decimal)r.GetDouble(7),
                Price = (decimal)r.GetDouble(8),
                Fees = (decimal)r.GetDouble(9),
                At = ParseIso(r.GetString(10)),
                Notes = r.GetString(11),
                StatementId = Long(r, "StatementId"),
                SourceRef = Str(r, "SourceRef"),
            });
        return list;
    }
}
