/*
 * Reads and writes the SQLite tables behind documents and their tags, fields, entities, document
 * types, category rules, receipt items, vendor learning and asset transactions. Every method opens
 * its own connection with Open, sends parameterised SQL and maps the rows into lists, dictionaries
 * or tuples. The replace methods delete a document's or category's rows and insert the new set
 * inside one transaction, so a failure keeps the old set. The vendor alias, profile and
 * learned-item methods upsert on each correction, and the matching lookups and GetTrainingStats
 * read that data back.
 */
using Microsoft.Data.Sqlite;
using CynoVo.Models;

namespace CynoVo.Data;

public partial class Db
{
    // ---- links for a whole document kind

    /// <summary>All links of a kind, grouped by document id.</summary>
    public Dictionary<long, List<long>> GetAllDocTags(string kind)
    {
        // Builds a map from document id to its tag ids in reader order; documents with no links do
        // not appear. For example, rows (5,1), (5,3), (7,2) give {5: [1,3], 7: [2]}.
        using var c = Open();
        var map = new Dictionary<long, List<long>>();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT DocId, TagId FROM DocTags WHERE DocKind = $k;";
        cmd.Parameters.AddWithValue("$k", kind);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var doc = r.GetInt64(0);
            // The chained assignment stores the new list in the map and in the local, so the first
            // row of a document and later rows both add to the same list.
            if (!map.TryGetValue(doc, out var list)) map[doc] = list = new List<long>();
            list.Add(r.GetInt64(1));
        }
        return map;
    }

    // ---- document detail fields

    public Dictionary<long, string> GetDocFields(string kind, long docId)
    {
        // Returns field id to value for one document, or an empty map when it has none; a repeated
        // FieldId would keep the last row read.
        using var c = Open();
        var map = new Dictionary<long, string>();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT FieldId, Value FROM DocFields WHERE DocKind = $k AND DocId = $d;";
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.Parameters.AddWithValue("$d", docId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            map[r.GetInt64(0)] = r.GetString(1);
        return map;
    }

    /// <summary>Replaces a document's detail fields with the supplied values.</summary>
    public void SetDocFields(string kind, long docId, IEnumerable<KeyValuePair<long, string>> values)
    {
        using var c = Open();
        // The delete and all inserts share this transaction, so fields left out of values are
        // removed and the new ones are added as one change.
        using var tx = c.BeginTransaction();
        using (var del = c.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM DocFields WHERE DocKind = $k AND DocId = $d;";
            del.Parameters.AddWithValue("$k", kind);
            del.Parameters.AddWithValue("$d", docId);
            del.ExecuteNonQuery();
        }
        foreach (var kv in values)
        {
            using var ins = c.CreateCommand();
            ins.Transaction = tx;
            ins.CommandText = "INSERT OR REPLACE INTO DocFields (DocKind, DocId, FieldId, Value) " +
                              "VALUES ($k, $d, $f, $v);";
            ins.Parameters.AddWithValue("$k", kind);
            ins.Parameters.AddWithValue("$d", docId);
            ins.Parameters.AddWithValue("$f", kv.Key);
            // A null value is stored as an empty string, so reads give "" rather than a database
            // null.
            ins.Parameters.AddWithValue("$v", kv.Value ?? "");
            ins.ExecuteNonQuery();
        }
        // If any insert throws before this line, the transaction is disposed uncommitted and
        // rolled back, so the old fields survive.
        tx.Commit();
    }

    // ---- entities (shops and employers)

    public List<Entity> GetEntities()
    {
        using var c = Open();
        var list = new List<Entity>();
        using var cmd = c.CreateCommand();
        // Status is compared as text, descending, so 'Suggested' sorts above a status starting
        // with an earlier letter. Names within a status are compared ignoring ASCII case.
        cmd.CommandText = "SELECT Id, Name, Kind, Address, Notes, Status FROM Entities " +
                          "ORDER BY Status DESC, Name COLLATE NOCASE;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Entity
            {
                Id = r.GetInt64(0), Name = r.GetString(1), Kind = r.GetString(2),
                Address = r.GetString(3), Notes = r.GetString(4), Status = r.GetString(5)
            });
        return list;
    }

    public long SaveEntity(Entity e)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // An Id of 0 marks an unsaved entity. The insert branch returns the new rowid, and the
        // update branch returns the existing id through SELECT $id.
        if (e.Id == 0)
            cmd.CommandText = "INSERT INTO Entities (Name, Kind, Address, Notes, Status)\n" +
                              "VALUES ($n, $k, $a, $notes, $s); SELECT last_insert_rowid();";
        else
            cmd.CommandText = "UPDATE Entities SET Name=$n, Kind=$k, Address=$a, Notes=$notes, Status=$s\n" +
                              "WHERE Id=$id; SELECT $id;";
        cmd.Parameters.AddWithValue("$n", e.Name);
        cmd.Parameters.AddWithValue("$k", e.Kind);
        cmd.Parameters.AddWithValue("$a", e.Address);
        cmd.Parameters.AddWithValue("$notes", e.Notes);
        cmd.Parameters.AddWithValue("$s", e.Status);
        // $id is bound in both branches, although only the update text refers to it.
        cmd.Parameters.AddWithValue("$id", e.Id);
        // Writing the id back into e means saving the same object again takes the update branch
        // instead of inserting a duplicate.
        return e.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeleteEntity(long id) => Exec("DELETE FROM Entities WHERE Id = $id;", id);

    /// <summary>Records a store/employer as a suggestion if it isn't already known, so it
    /// shows up later for confirmation, editing or removal.</summary>
    public void EnsureEntity(string name, string kind)
    {
        // The name is trimmed first, so surrounding spaces neither create a separate entity nor
        // slip past the placeholder checks below.
        name = name.Trim();
        if (name.Length == 0 || name == "Unknown store" || name == "Unknown source") return;
        using var c = Open();
        using (var check = c.CreateCommand())
        {
            // The lower() on both sides makes "ACME" match an existing "Acme", and nothing is
            // added; SQLite's built-in lower folds only ASCII letters.
            check.CommandText = "SELECT COUNT(*) FROM Entities WHERE lower(Name) = lower($n);";
            check.Parameters.AddWithValue("$n", name);
            if ((long)check.ExecuteScalar()! > 0) return;
        }
        using var cmd = c.CreateCommand();
        // New entries start as 'Suggested' with empty address and notes.
        cmd.CommandText = "INSERT INTO Entities (Name, Kind, Address, Notes, Status) " +
                          "VALUES ($n, $k, '', '', 'Suggested');";
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.ExecuteNonQuery();
    }

    // ---- document types

    public List<TagDef> GetDocTypes()
    {
        using var c = Open();
        var list = new List<TagDef>();
        using var cmd = c.CreateCommand();
        // Types come back in Id order, not by name.
        cmd.CommandText = "SELECT Id, Name FROM DocTypes ORDER BY Id;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new TagDef { Id = r.GetInt64(0), Name = r.GetString(1) });
        return list;
    }

    public long AddDocType(string name)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // The trimmed name is inserted, and last_insert_rowid in the same command returns its new
        // id.
        cmd.CommandText = "INSERT INTO DocTypes (Name) VALUES ($n); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", name.Trim());
        return (long)cmd.ExecuteScalar()!;
    }

    public void RenameDocType(long id, string name)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // An id that matches no row changes nothing and raises no error.
        cmd.CommandText = "UPDATE DocTypes SET Name = $n WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$n", name.Trim());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public void DeleteDocType(long id) => Exec("DELETE FROM DocTypes WHERE Id = $id;", id);

    /// <summary>Tags a category should suggest automatically.</summary>
    public List<long> GetCategoryRuleTags(long categoryId)
    {
        using var c = Open();
        var ids = new List<long>();
        using var cmd = c.CreateCommand();
        // Returns an empty list when the category has no rules.
        cmd.CommandText = "SELECT TagId FROM CategoryRules WHERE CategoryId = $c;";
        cmd.Parameters.AddWithValue("$c", categoryId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            ids.Add(r.GetInt64(0));
        return ids;
    }

    /// <summary>Replaces the auto-suggestion tags for a category.</summary>
    public void SetCategoryRuleTags(long categoryId, IEnumerable<long> tagIds)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();

        // All earlier rules for the category are removed first, so a tag missing from tagIds stops
        // being suggested.
        using (var del = c.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM CategoryRules WHERE CategoryId = $c;";
            del.Parameters.AddWithValue("$c", categoryId);
            del.ExecuteNonQuery();
        }
        // Distinct drops repeats before inserting, so [4, 4, 9] issues two inserts; INSERT OR
        // IGNORE also skips any row the table's constraints reject.
        foreach (var tagId in tagIds.Distinct())
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT OR IGNORE INTO CategoryRules (CategoryId, TagId) VALUES ($c, $t);";
            cmd.Parameters.AddWithValue("$c", categoryId);
            cmd.Parameters.AddWithValue("$t", tagId);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // ---------- Items ----------

    /// <summary>Replaces a receipt's billed rows in one go. Rows arrive in document order;
    /// <paramref name="parentIndex"/>[i] is the index of the row whose subtotal contains row i,
    /// or -1 for a top-level row.</summary>
    public void ReplaceItems(long receiptId, IReadOnlyList<ReceiptItem> items,
                             IReadOnlyList<int> parentIndex)
    {
        // parentIndex must have one entry per item, and each parent must appear earlier than its
        // child. The child reads the parent's new id from inserted, and a slot that is not filled
        // yet still holds 0.
        using var c = Open();
        using var tx = c.BeginTransaction();

        using (var del = c.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM Items WHERE ReceiptId = $rid;";
            del.Parameters.AddWithValue("$rid", receiptId);
            del.ExecuteNonQuery();
        }

        // Maps each position in items to the database id its row received.
        var inserted = new long[items.Count];
        // With parentIndex [-1, 0, 0], row 0 is inserted first, say as id 51, and rows 1 and 2
        // then get ParentItemId 51.
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            // The caller's objects are changed in place: Id is cleared and ReceiptId and
            // ParentItemId are set before insertion.
            it.Id = 0;
            it.ReceiptId = receiptId;
            it.ParentItemId = parentIndex[i] >= 0 ? inserted[parentIndex[i]] : null;
            // InsertItem gets the same connection and transaction, so every row commits together
            // with the delete or none of them do.
            inserted[i] = InsertItem(c, tx, receiptId, it);
        }
        tx.Commit();
    }

    // ---------- Vendor aliases ----------
    //
    // What a store is called on the receipt depends on the reading, not the store.
    // Every time the user corrects the vendor, that reading is recorded here, so the
    // next receipt carrying it arrives already resolved.

    public void UpsertVendorAlias(string alias, string vendor)
    {
        // Blank aliases or vendors are ignored, so whitespace never becomes a lookup key.
        if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(vendor)) return;
        using var c = Open();
        using var cmd = c.CreateCommand();
        // The upsert needs a unique key on Alias. A later correction for the same alias replaces
        // the vendor, so the latest choice wins.
        cmd.CommandText = "INSERT INTO VendorAliases (Alias, Vendor) VALUES ($a, $v) " +
                          "ON CONFLICT(Alias) DO UPDATE SET Vendor = $v;";
        cmd.Parameters.AddWithValue("$a", alias);
        cmd.Parameters.AddWithValue("$v", vendor);
        cmd.ExecuteNonQuery();
    }

    public string? GetVendorByAlias(string alias)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Vendor FROM VendorAliases WHERE Alias = $a;";
        cmd.Parameters.AddWithValue("$a", alias);
        // ExecuteScalar gives null when no row matches and DBNull for a null Vendor, and the as
        // cast turns both into null.
        return cmd.ExecuteScalar() as string;
    }

    // ---------- Vendor profiles ----------
    //
    // The tax rate a shop charges, learned from the receipts of it already seen,
    // together with how many documents have trained the profile.

    public void TrainVendorProfile(string vendor, double? taxRate)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // TaxSamples counts only calls that supplied a rate, while TrainedDocs counts every call.
        // For example, a stored rate of 0.08 over 3 samples plus a new 0.10 becomes (0.24 + 0.10)
        // / 4 = 0.085. A profile with no samples yet gives (0 * 0 + r) / 1 = r, which is why
        // COALESCE treats a null rate as 0.
        cmd.CommandText =
            "INSERT INTO VendorProfiles (Vendor, TaxRate, TaxSamples, TrainedDocs, UpdatedAt)\n" +
            "VALUES ($v, $r, CASE WHEN $r IS NULL THEN 0 ELSE 1 END, 1, $t)\n" +
            "ON CONFLICT(Vendor) DO UPDATE SET\n" +
            // running average of the rate, so one odd receipt moves it rather than owns it
            "    TaxRate = CASE WHEN $r IS NULL THEN TaxRate\n" +
            "                   ELSE ((COALESCE(TaxRate,0) * TaxSamples) + $r) / (TaxSamples + 1) END,\n" +
            "    TaxSamples = TaxSamples + CASE WHEN $r IS NULL THEN 0 ELSE 1 END,\n" +
            "    TrainedDocs = TrainedDocs + 1,\n" +
            "    UpdatedAt = $t;";
        cmd.Parameters.AddWithValue("$v", vendor);
        // A null rate is bound as DBNull so that the SQL checks on $r IS NULL leave the stored
        // rate unchanged.
        cmd.Parameters.AddWithValue("$r", (object?)taxRate ?? DBNull.Value);
        // UpdatedAt is written from local time, passed through Iso.
        cmd.Parameters.AddWithValue("$t", Iso(DateTime.Now));
        cmd.ExecuteNonQuery();
    }

    /// <summary>(taxRate, trainedDocs) for a vendor, or null if never seen.</summary>
    public (double? TaxRate, int Docs)? GetVendorProfile(string vendor)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT TaxRate, TrainedDocs FROM VendorProfiles WHERE Vendor = $v;";
        cmd.Parameters.AddWithValue("$v", vendor);
        using var r = cmd.ExecuteReader();
        // A missing vendor gives null for the whole tuple, while a known vendor that never had a
        // rate gives a TaxRate of null.
        if (!r.Read()) return null;
        return (r.IsDBNull(0) ? null : r.GetDouble(0), r.GetInt32(1));
    }

    // ---------- Item ↔ category ----------
    //
    // A confident look-up on the exact normalised name, not a broad item search.

    public void LearnItem(string vendor, string normalizedName, string? category,
                          long? customCategoryId, string? scope)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // On a repeat (vendor, name), each field keeps its stored value unless the new argument is
        // non-null, and Count rises by one on every call.
        cmd.CommandText =
            "INSERT INTO LearnedItems (Vendor, Name, Category, CustomCategoryId, Scope, Count)\n" +
            "VALUES ($v, $n, $c, $cc, $s, 1)\n" +
            "ON CONFLICT(Vendor, Name) DO UPDATE SET\n" +
            "    Category = COALESCE($c, Category),\n" +
            "    CustomCategoryId = COALESCE($cc, CustomCategoryId),\n" +
            "    Scope = COALESCE($s, Scope),\n" +
            "    Count = Count + 1;";
        cmd.Parameters.AddWithValue("$v", vendor);
        cmd.Parameters.AddWithValue("$n", normalizedName);
        cmd.Parameters.AddWithValue("$c", (object?)category ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$cc", (object?)customCategoryId ?? DBNull.Value);
        // An empty scope is treated like null, so it cannot overwrite a scope already stored.
        cmd.Parameters.AddWithValue("$s", !string.IsNullOrEmpty(scope) ? scope! : DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>The most-seen category for a (vendor, normalised name), else null.</summary>
    public (string? Category, long? CustomCategoryId, string? Scope)? LookupLearnedItem(
        string vendor, string normalizedName)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Prefer this vendor's own record, then anyone's. String similarity could float a
        // near-name onto a different product, so only the exact key is used.
        cmd.CommandText =
            "SELECT Category, CustomCategoryId, Scope FROM LearnedItems\n" +
            "WHERE Name = $n ORDER BY (Vendor = $v) DESC, Count DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$v", vendor);
        cmd.Parameters.AddWithValue("$n", normalizedName);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        // Each column maps a database null to a C# null, and null for the whole result means no
        // row has this exact name.
        return (r.IsDBNull(0) ? null : r.GetString(0),
                r.IsDBNull(1) ? null : r.GetInt64(1),
                r.IsDBNull(2) ? null : r.GetString(2));
    }

    // ---------- Training inspection ----------
    //
    // Exposes what has been learnt: each vendor profile with how many documents trained
    // it, how many items were learned for that vendor, and its tax rate.

    public List<(string Vendor, int TrainedDocs, int Items, double? TaxRate)> GetTrainingStats()
    {
        using var c = Open();
        var rows = new List<(string, int, int, double?)>();
        using var cmd = c.CreateCommand();
        // The subquery counts learned items per profiled vendor. Vendors with learned items but no
        // profile row are not listed.
        cmd.CommandText =
            "SELECT p.Vendor, p.TrainedDocs,\n" +
            "       (SELECT COUNT(*) FROM LearnedItems li WHERE li.Vendor = p.Vendor),\n" +
            "       p.TaxRate\n" +
            "FROM VendorProfiles p ORDER BY p.TrainedDocs DESC, p.Vendor;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            rows.Add((r.GetString(0), r.GetInt32(1), r.GetInt32(2),
                      r.IsDBNull(3) ? null : r.GetDouble(3)));
        return rows;
    }

    // ---------- Document inspection ----------

    public List<DocSummary> GetAllDocuments()
    {
        using var c = Open();
        var list = new List<DocSummary>();
        using var cmd = c.CreateCommand();
        // A statement's comparable "amount" is its closing balance, else its portfolio value.
        cmd.CommandText =
            "SELECT 'Receipt', Id, Store, Total, PurchasedAt, CreatedAt, Scope, ImagePath FROM Receipts\n" +
            "UNION ALL\n" +
            "SELECT 'Income', Id, Source, Net, ReceivedAt, CreatedAt, Scope, ImagePath FROM Incomes\n" +
            "UNION ALL\n" +
            "SELECT 'Statement', Id, Institution, COALESCE(ClosingBalance, PortfolioValue, 0),\n" +
            "       StatementDate, CreatedAt, Scope, ImagePath FROM Statements\n" +
            "ORDER BY 5 DESC;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new DocSummary(r.GetString(0), r.GetInt64(1), r.GetString(2),
                (decimal)r.GetDouble(3), ParseIso(r.GetString(4)), ParseIso(r.GetString(5)),
                r.GetString(6), r.IsDBNull(7) ? null : r.GetString(7)));
        return list;
    }

    /// <summary>Edit the headline fields of a receipt, income or statement.</summary>
    public void UpdateDocSummary(string kind, long id, string title, DateTime when, decimal amount)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Any kind other than "Receipt" or "Statement", including "Income", updates Incomes. For a
        // statement the amount goes into ClosingBalance, which then takes priority over
        // PortfolioValue in GetAllDocuments.
        cmd.CommandText = kind switch
        {
            "Receipt" => "UPDATE Receipts SET Store = $t, PurchasedAt = $w, Total = $a WHERE Id = $id;",
            "Statement" => "UPDATE Statements SET Institution = $t, StatementDate = $w, " +
                           "ClosingBalance = $a WHERE Id = $id;",
            _ => "UPDATE Incomes SET Source = $t, ReceivedAt = $w, Net = $a WHERE Id = $id;"
        };
        cmd.Parameters.AddWithValue("$t", title);
        cmd.Parameters.AddWithValue("$w", Iso(when));
        // The decimal is stored as a double, matching how GetAllDocuments reads it back.
        cmd.Parameters.AddWithValue("$a", (double)amount);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public List<AssetTransaction> GetAssetTransactions(string? scope = null)
    {
        using var c = Open();
        var list = new List<AssetTransaction>();
        using var cmd = c.CreateCommand();
        cmd.CommandText =
            "SELECT Id, Scope, AssetClass, Symbol, Name, Sector, Action, Quantity, Price, Fees, At, Notes,\n" +
            "       StatementId, SourceRef\nFROM AssetTransactions\n" +
            "WHERE ($s IS NULL OR Scope = $s)\nORDER BY At;";
        // A null scope binds DBNull, which makes $s IS NULL true and returns every scope;
        // otherwise only rows whose Scope equals it match.
        cmd.Parameters.AddWithValue("$s", scope is null ? (object)DBNull.Value : scope);
        using var r = cmd.ExecuteReader();
        // Rows arrive ordered by At as stored text. Numeric columns are read as doubles and
        // converted to decimal.
        while (r.Read())
            list.Add(new AssetTransaction
            {
                Id = r.GetInt64(0), Scope = r.GetString(1), AssetClass = r.GetString(2),
                Symbol = r.GetString(3), Name = r.GetString(4), Sector = r.GetString(5),
                Action = r.GetString(6),
                Quantity = (decimal)r.GetDouble(7), Price = (decimal)r.GetDouble(8),
                Fees = (decimal)r.GetDouble(9), At = ParseIso(r.GetString(10)),
                Notes = r.GetString(11),
                StatementId = Long(r, "StatementId"), SourceRef = Str(r, "SourceRef")
            });
        return list;
    }
}
