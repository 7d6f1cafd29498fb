/*
 * Stores and reads investment transactions, account statements, links between pairs of documents,
 * per-field user sign-offs, physical assets and budgets in SQLite. Most methods open their own
 * connection with Open, run one parameterised command or batch, and dispose both before returning,
 * so calls share no connection or transaction. The save methods treat an Id of 0 as "insert" and
 * anything else as "update", then write the resulting row id back onto the object they were given.
 * Tables that describe documents identify one by a kind string plus a numeric id, which the bulk
 * readers flatten into case-insensitive "kind:id" keys. Decimal amounts are stored as doubles and
 * dates as strings produced by Iso and read back with ParseIso.
 */
using Microsoft.Data.Sqlite;
using CynoVo.Models;
using System.Collections.Generic;
using System.Data.Common;

namespace CynoVo.Data;

public partial class Db
{
    // ---------- Asset transactions ----------

    public long SaveAssetTransaction(AssetTransaction t)
    {
        // Inserts when Id is 0, otherwise updates the existing row. Either way, the same set of
        // parameters is bound below, so both SQL texts must keep using the same parameter names.
        using var c = Open(); using var cmd = c.CreateCommand();
        // changes() reports 0 when ON CONFLICT skipped a duplicate SourceRef. Returning it
        // alongside last_insert_rowid() lets ReadInsertedId see whether a row was actually
        // written.
        if (t.Id == 0)
        {
            // The partial unique index on SourceRef is the idempotency guarantee:
            // re-importing the same export is a no-op. Only imported rows carry a
            // SourceRef, so manually-entered transactions are never de-duplicated.
            cmd.CommandText = """
            INSERT INTO AssetTransactions (Scope, AssetClass, Symbol, Name, Sector, Action, Quantity, Price, Fees, At, Notes, StatementId, SourceRef)
            VALUES ($sc, $cl, $sy, $nm, $se, $ac, $q, $p, $f, $at, $no, $stmt, $ref)
            ON CONFLICT (SourceRef) WHERE SourceRef IS NOT NULL DO NOTHING;
            SELECT changes(), last_insert_rowid();
            """;
        }
        else
        {
            // The update has no conflict clause. Giving a row a SourceRef that another row already
            // holds therefore makes the statement fail against the unique index instead of being
            // skipped.
            cmd.CommandText = """
            UPDATE AssetTransactions SET Scope=$sc, AssetClass=$cl, Symbol=$sy, Name=$nm, Sector=$se,
                Action=$ac, Quantity=$q, Price=$p, Fees=$f, At=$at, Notes=$no,
                StatementId=$stmt, SourceRef=$ref WHERE Id=$id; SELECT $id;
            """;
        }
        cmd.Parameters.AddWithValue("$sc", t.Scope);
        cmd.Parameters.AddWithValue("$cl", t.AssetClass);
        cmd.Parameters.AddWithValue("$sy", t.Symbol);
        cmd.Parameters.AddWithValue("$nm", t.Name);
        cmd.Parameters.AddWithValue("$se", t.Sector);
        cmd.Parameters.AddWithValue("$ac", t.Action);
        // Quantity, Price and Fees are decimals stored as doubles, so digits beyond double
        // precision are lost on the round trip.
        cmd.Parameters.AddWithValue("$q", (double)t.Quantity);
        cmd.Parameters.AddWithValue("$p", (double)t.Price);
        cmd.Parameters.AddWithValue("$f", (double)t.Fees);
        cmd.Parameters.AddWithValue("$at", Iso(t.At));
        cmd.Parameters.AddWithValue("$no", t.Notes);
        // A null StatementId or SourceRef is stored as NULL. A NULL SourceRef is outside the
        // partial unique index, which is what keeps manual rows from being de-duplicated.
        cmd.Parameters.AddWithValue("$stmt", (object?)t.StatementId ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$ref", (object?)t.SourceRef ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$id", t.Id);
        // The insert batch yields two values, which ReadInsertedId interprets. The update batch
        // just echoes $id, so ExecuteScalar returns the caller's own id.
        var newId = t.Id == 0 ? ReadInsertedId(cmd) : (long)cmd.ExecuteScalar()!;
        // The id is written back so a caller that saves the same object again takes the update
        // path rather than inserting a second row.
        t.Id = newId;
        return newId;
    }

    public void DeleteAssetTransaction(long id)
    {
        Exec("DELETE FROM AssetTransactions WHERE Id = $id;", id);
    }

    /// <summary>
    /// Deletes every transaction a statement produced. The import is re-runnable:
    /// the service's sweep removes the old rows and re-records from the current
    /// export, rather than creating duplicates.
    /// </summary>
    public int DeleteAssetTransactionsForStatement(long statementId)
    {
        // Returns the number of rows removed, which is 0 when the statement produced no
        // transactions.
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM AssetTransactions WHERE StatementId = $id;";
        cmd.Parameters.AddWithValue("$id", statementId);
        return cmd.ExecuteNonQuery();
    }

    // ---------- Statements ----------

    public long InsertStatement(Statement s)
    {
        // CreatedAt is bound only here. UpdateStatement never rewrites it, so a statement keeps
        // its original creation time across edits.
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = """
        INSERT INTO Statements (Institution, Kind, Category, AccountLabel, AccountLast4, PeriodStart, PeriodEnd,
                        StatementDate, OpeningBalance, ClosingBalance, PortfolioValue, Currency,
                        Scope, ImagePath, RawText, SourceFile, Tags, CustomFields,
                        LedgerCount, TradeCount, CreatedAt)
        VALUES ($inst, $kind, $category, $label, $last4, $from, $to, $date, $open, $close, $folio, $ccy,
                $scope, $img, $raw, $file, $tags, $cf, $ledger, $trades, $created);
        SELECT last_insert_rowid();
        """;
        BindStatement(cmd, s);
        cmd.Parameters.AddWithValue("$created", Iso(s.CreatedAt));
        // The assignment both stores the new rowid on the object and returns it.
        return s.Id = (long)cmd.ExecuteScalar()!;
    }

    public void UpdateStatement(Statement s)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // If no row has this Id, the UPDATE matches nothing and the call completes without error.
        cmd.CommandText = """
        UPDATE Statements SET Institution = $inst, Kind = $kind, Category = $category, AccountLabel = $label,
               AccountLast4 = $last4, PeriodStart = $from, PeriodEnd = $to, StatementDate = $date,
               OpeningBalance = $open, ClosingBalance = $close, PortfolioValue = $folio,
               Currency = $ccy, Scope = $scope, ImagePath = $img, RawText = $raw,
               SourceFile = $file, Tags = $tags, CustomFields = $cf,
               LedgerCount = $ledger, TradeCount = $trades
         WHERE Id = $id;
        """;
        BindStatement(cmd, s);
        cmd.Parameters.AddWithValue("$id", s.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Shared by insert and update so both write exactly the same columns. Optional values become
    /// DBNull so the columns hold SQL NULL rather than a default.
    /// </summary>
    private static void BindStatement(SqliteCommand cmd, Statement s)
    {
        cmd.Parameters.AddWithValue("$inst", s.Institution);
        cmd.Parameters.AddWithValue("$kind", s.Kind);
        cmd.Parameters.AddWithValue("$category", s.Category);
        cmd.Parameters.AddWithValue("$label", s.AccountLabel);
        cmd.Parameters.AddWithValue("$last4", (object?)s.AccountLast4 ?? System.DBNull.Value);
        // A missing period bound is stored as NULL, and ReadStatement turns it back into null
        // through Date.
        cmd.Parameters.AddWithValue("$from", s.PeriodStart.HasValue ? Iso(s.PeriodStart.Value) : System.DBNull.Value);
        cmd.Parameters.AddWithValue("$to", s.PeriodEnd.HasValue ? Iso(s.PeriodEnd.Value) : System.DBNull.Value);
        cmd.Parameters.AddWithValue("$date", Iso(s.StatementDate));
        cmd.Parameters.AddWithValue("$open", (object?)ToDouble(s.OpeningBalance) ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$close", (object?)ToDouble(s.ClosingBalance) ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$folio", (object?)ToDouble(s.PortfolioValue) ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$ccy", s.Currency);
        cmd.Parameters.AddWithValue("$scope", s.Scope);
        cmd.Parameters.AddWithValue("$img", (object?)s.ImagePath ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$raw", (object?)s.RawText ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$file", s.SourceFile);
        cmd.Parameters.AddWithValue("$tags", s.Tags);
        cmd.Parameters.AddWithValue("$cf", s.CustomFields);
        cmd.Parameters.AddWithValue("$ledger", s.LedgerCount);
        cmd.Parameters.AddWithValue("$trades", s.TradeCount);
    }

    public List<Statement> GetStatements(string? scope = null)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // Binding $scope as NULL makes the first condition true for every row, so a null scope
        // returns statements from all scopes. Newest statement date comes first, and among
        // statements with the same date the higher Id comes first.
        cmd.CommandText = """
        SELECT * FROM Statements
         WHERE ($scope IS NULL OR Scope = $scope)
         ORDER BY StatementDate DESC, Id DESC;
        """;
        cmd.Parameters.AddWithValue("$scope", (object?)scope ?? System.DBNull.Value);
        using var r = cmd.ExecuteReader();
        var list = new List<Statement>();
        while (r.Read()) list.Add(ReadStatement(r));
        return list;
    }

    /// <summary>
    /// Deleting a statement leaves its extracted asset transactions behind, so
    /// re-importing the same export doesn't create duplicates.
    /// Verification and link rows are keyed on the document, so they go with it.
    /// The image file on disk is intentionally kept: an archive shouldn't
    /// silently destroy a receipt the user filed under Documents.
    /// </summary>
    public void DeleteStatement(long id)
    {
        // One batch removes the statement together with its tags, custom fields, verifications and
        // any link on either side that names it. Asset transactions pointing at this statement
        // through StatementId are not touched.
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = """
        DELETE FROM Statements WHERE Id = $id;
        DELETE FROM DocTags   WHERE DocKind = 'Statement' AND DocId = $id;
        DELETE FROM DocFields WHERE DocKind = 'Statement' AND DocId = $id;
        DELETE FROM DocVerifications WHERE DocKind = 'Statement' AND DocId = $id;
        DELETE FROM DocumentLinks
         WHERE (LeftKind = 'Statement' AND LeftId = $id) OR (RightKind = 'Statement' AND RightId = $id);
        """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Columns are read by name, so the SELECT * column order does not matter. Columns read with
    /// GetString must never be NULL, while nullable ones go through Str, Date and Dec.
    /// </summary>
    private static Statement ReadStatement(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("Id")),
        Institution = r.GetString(r.GetOrdinal("Institution")),
        Kind = r.GetString(r.GetOrdinal("Kind")),
        Category = r.GetString(r.GetOrdinal("Category")),
        AccountLabel = r.GetString(r.GetOrdinal("AccountLabel")),
        AccountLast4 = Str(r, "AccountLast4"),
        PeriodStart = Date(r, "PeriodStart"),
        PeriodEnd = Date(r, "PeriodEnd"),
        StatementDate = ParseIso(r.GetString(r.GetOrdinal("StatementDate"))),
        OpeningBalance = Dec(r, "OpeningBalance"),
        ClosingBalance = Dec(r, "ClosingBalance"),
        PortfolioValue = Dec(r, "PortfolioValue"),
        Currency = r.GetString(r.GetOrdinal("Currency")),
        Scope = r.GetString(r.GetOrdinal("Scope")),
        ImagePath = Str(r, "ImagePath"),
        RawText = Str(r, "RawText"),
        SourceFile = r.GetString(r.GetOrdinal("SourceFile")),
        Tags = r.GetString(r.GetOrdinal("Tags")),
        CustomFields = r.GetString(r.GetOrdinal("CustomFields")),
        LedgerCount = (int)r.GetInt64(r.GetOrdinal("LedgerCount")),
        TradeCount = (int)r.GetInt64(r.GetOrdinal("TradeCount")),
        CreatedAt = ParseIso(r.GetString(r.GetOrdinal("CreatedAt"))),
    };

    /// <summary>
    /// Maps a NULL column to null and otherwise parses the stored ISO text. It is shared with
    /// ReadLink for DecidedAt.
    /// </summary>
    private static System.DateTime? Date(SqliteDataReader r, string column)
    {
        var i = r.GetOrdinal(column);
        return r.IsDBNull(i) ? null : ParseIso(r.GetString(i));
    }

    // ---------- Document links ----------

    /// <summary>Upsert a pair. Re-detection must not disturb a user's decision.</summary>
    public long ProposeLink(DocumentLink link)
    {
        // DO NOTHING leaves an existing pair's Status, Score and DecidedAt exactly as they were.
        // The following SELECT returns the Id whether the row was just inserted or already
        // existed. The key is ordered, so (A,B) and (B,A) are separate rows.
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = """
        INSERT INTO DocumentLinks (LeftKind, LeftId, RightKind, RightId, Status, Score, Reason,
                           SecondsApart, AmountDelta, DetectedAt, DecidedAt)
        VALUES ($lk, $li, $rk, $ri, $status, $score, $reason, $secs, $delta, $at, NULL)
        ON CONFLICT (LeftKind, LeftId, RightKind, RightId) DO NOTHING;
        SELECT Id FROM DocumentLinks
         WHERE LeftKind = $lk AND LeftId = $li AND RightKind = $rk AND RightId = $ri;
        """;
        cmd.Parameters.AddWithValue("$lk", link.LeftKind);
        cmd.Parameters.AddWithValue("$li", link.LeftId);
        cmd.Parameters.AddWithValue("$rk", link.RightKind);
        cmd.Parameters.AddWithValue("$ri", link.RightId);
        cmd.Parameters.AddWithValue("$status", link.Status);
        cmd.Parameters.AddWithValue("$score", link.Score);
        cmd.Parameters.AddWithValue("$reason", link.Reason);
        cmd.Parameters.AddWithValue("$secs", link.SecondsApart);
        cmd.Parameters.AddWithValue("$delta", (double)link.AmountDelta);
        cmd.Parameters.AddWithValue("$at", Iso(link.DetectedAt));
        // ExecuteScalar returns the value of the trailing SELECT, which always finds the row
        // because the INSERT either created it or found it already present.
        return link.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DecideLink(long id, string status)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // Any status string is accepted. GetConfirmedLinkKeys only counts rows whose Status is
        // exactly 'confirmed', and SQL = on text is case-sensitive by default.
        cmd.CommandText = "UPDATE DocumentLinks SET Status = $s, DecidedAt = $at WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$s", status);
        // DecidedAt is stamped with local time, not UTC.
        cmd.Parameters.AddWithValue("$at", Iso(System.DateTime.Now));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public List<DocumentLink> GetLinks(string? status = null)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // A null status returns every link. The highest Score comes first, and ties are ordered by
        // ascending Id.
        cmd.CommandText = """
        SELECT * FROM DocumentLinks
         WHERE ($s IS NULL OR Status = $s)
         ORDER BY Score DESC, Id;
        """;
        cmd.Parameters.AddWithValue("$s", (object?)status ?? System.DBNull.Value);
        using var r = cmd.ExecuteReader();
        var list = new List<DocumentLink>();
        while (r.Read()) list.Add(ReadLink(r));
        return list;
    }

    /// <summary>
    /// Keys ("kind:id") of documents that have at least one confirmed link. Built
    /// in one query rather than one per row — the Proof grid colours rows as they
    /// bind, so an N+1 lookup would gate its first paint on database round-trips.
    /// </summary>
    public HashSet<string> GetConfirmedLinkKeys()
    {
        // Keys are compared ignoring case, so a caller looking up "statement:4" matches a stored
        // "Statement:4".
        var keys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT LeftKind, LeftId, RightKind, RightId FROM DocumentLinks WHERE Status = 'confirmed';";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Both ends of each confirmed pair are added. For example, a confirmed row with
            // LeftKind "Statement" and LeftId 4 contributes "Statement:4", and the right side
            // contributes its own key. A document in several confirmed links appears only once
            // because the set drops duplicates.
            keys.Add($"{r.GetString(0)}:{r.GetInt64(1)}");
            keys.Add($"{r.GetString(2)}:{r.GetInt64(3)}");
        }
        return keys;
    }

    /// <summary>
    /// Removes every pair touching a document. Run on document delete so the
    /// Links tab doesn't fill up with pairs pointing at nothing.
    /// </summary>
    public int DeleteLinksFor(string kind, long id)
    {
        // Matches the document on either side of a pair and returns how many pairs were removed.
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = """
        DELETE FROM DocumentLinks
         WHERE (LeftKind = $k AND LeftId = $id) OR (RightKind = $k AND RightId = $id);
        """;
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// AmountDelta comes back from a double, so it carries the same precision limit as the stored
    /// value. DecidedAt stays null until DecideLink sets it.
    /// </summary>
    private static DocumentLink ReadLink(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("Id")),
        LeftKind = r.GetString(r.GetOrdinal("LeftKind")),
        LeftId = r.GetInt64(r.GetOrdinal("LeftId")),
        RightKind = r.GetString(r.GetOrdinal("RightKind")),
        RightId = r.GetInt64(r.GetOrdinal("RightId")),
        Status = r.GetString(r.GetOrdinal("Status")),
        Score = r.GetDouble(r.GetOrdinal("Score")),
        Reason = r.GetString(r.GetOrdinal("Reason")),
        SecondsApart = (int)r.GetInt64(r.GetOrdinal("SecondsApart")),
        AmountDelta = (decimal)r.GetDouble(r.GetOrdinal("AmountDelta")),
        DetectedAt = ParseIso(r.GetString(r.GetOrdinal("DetectedAt"))),
        DecidedAt = Date(r, "DecidedAt"),
    };

    // ---------- User verifications ----------

    /// <summary>The set of fields a user has signed off for one document.</summary>
    public HashSet<string> GetVerifiedFields(string docKind, long docId)
    {
        // The returned set ignores case, but the SQL match on DocKind and Field is case-sensitive.
        // A document with no sign-offs yields an empty set.
        var set = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Field FROM DocVerifications WHERE DocKind = $k AND DocId = $id;";
        cmd.Parameters.AddWithValue("$k", docKind);
        cmd.Parameters.AddWithValue("$id", docId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) set.Add(r.GetString(0));
        return set;
    }

    /// <summary>All verified fields, grouped per document — one round trip for the Proof grid.</summary>
    public Dictionary<string, HashSet<string>> GetAllVerifiedFields()
    {
        // Keys use the same "kind:id" form as GetConfirmedLinkKeys, so one lookup key works for
        // both. Documents with no sign-offs have no entry at all rather than an empty set.
        var map = new Dictionary<string, HashSet<string>>(System.StringComparer.OrdinalIgnoreCase);
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT DocKind, DocId, Field FROM DocVerifications;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var key = $"{r.GetString(0)}:{r.GetInt64(1)}";
            // The per-document set is created the first time a key is seen. Later rows for the
            // same document add to that same set.
            if (!map.TryGetValue(key, out var set))
                map[key] = set = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            set.Add(r.GetString(2));
        }
        return map;
    }

    public void SetFieldVerified(string docKind, long docId, string field, bool verified)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // Signing off upserts the row, so verifying an already verified field only refreshes
        // VerifiedAt. Clearing deletes the row, which is a no-op if none exists.
        if (verified)
        {
            cmd.CommandText = """
            INSERT INTO DocVerifications (DocKind, DocId, Field, VerifiedAt)
            VALUES ($k, $id, $f, $at)
            ON CONFLICT (DocKind, DocId, Field) DO UPDATE SET VerifiedAt = $at;
            """;
            // $at is bound only in this branch because only the upsert uses it.
            cmd.Parameters.AddWithValue("$at", Iso(System.DateTime.Now));
        }
        else
        {
            cmd.CommandText = "DELETE FROM DocVerifications WHERE DocKind = $k AND DocId = $id AND Field = $f;";
        }
        cmd.Parameters.AddWithValue("$k", docKind);
        cmd.Parameters.AddWithValue("$id", docId);
        cmd.Parameters.AddWithValue("$f", field);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Mark every sign-off field for a document verified in one go.</summary>
    public void VerifyAllFields(string docKind, long docId)
    {
        // Each field goes through its own SetFieldVerified call and connection, with no enclosing
        // transaction. A failure partway through leaves the earlier fields signed off.
        foreach (var field in ProofFields.For(docKind))
            SetFieldVerified(docKind, docId, field, true);
    }

    /// <summary>Called on document delete so verifications don't orphan.</summary>
    public int DeleteVerificationsFor(string docKind, long docId)
    {
        // Returns the number of sign-offs removed.
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM DocVerifications WHERE DocKind = $k AND DocId = $id;";
        cmd.Parameters.AddWithValue("$k", docKind);
        cmd.Parameters.AddWithValue("$id", docId);
        return cmd.ExecuteNonQuery();
    }

    // ---------- Physical assets (houses, cars...) ----------

    public List<PhysicalAsset> GetPhysicalAssets(string? scope = null)
    {
        using var c = Open();
        var list = new List<PhysicalAsset>();
        using var cmd = c.CreateCommand();
        // A null scope returns assets from every scope, with the most recent PurchasedAt first.
        cmd.CommandText = """
        SELECT Id, Scope, Name, Category, RetailPrice, PurchasedAt, PurchasedFrom, Notes
        FROM PhysicalAssets
        WHERE ($s IS NULL OR Scope = $s)
        ORDER BY PurchasedAt DESC;
        """;
        cmd.Parameters.AddWithValue("$s", (object?)scope ?? System.DBNull.Value);
        using var r = cmd.ExecuteReader();
        // Values are read by position, so the indexes here must follow the SELECT column list
        // above whenever either one changes.
        while (r.Read()) list.Add(new PhysicalAsset
        {
            Id = r.GetInt64(0), Scope = r.GetString(1), Name = r.GetString(2), Category = r.GetString(3),
            RetailPrice = (decimal)r.GetDouble(4), PurchasedAt = ParseIso(r.GetString(5)),
            PurchasedFrom = r.GetString(6), Notes = r.GetString(7)
        });
        return list;
    }

    /// <summary>
    /// Follows the same Id-0 insert or update pattern as SaveAssetTransaction, but without any
    /// duplicate detection. Every insert creates a new row.
    /// </summary>
    public long SavePhysicalAsset(PhysicalAsset a)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        if (a.Id == 0)
        {
            cmd.CommandText = """
            INSERT INTO PhysicalAssets (Scope, Name, Category, RetailPrice, PurchasedAt, PurchasedFrom, Notes)
            VALUES ($sc, $nm, $ca, $rp, $pa, $pf, $no); SELECT last_insert_rowid();
            """;
        }
        else
        {
            cmd.CommandText = """
            UPDATE PhysicalAssets SET Scope=$sc, Name=$nm, Category=$ca, RetailPrice=$rp,
                PurchasedAt=$pa, PurchasedFrom=$pf, Notes=$no WHERE Id=$id; SELECT $id;
            """;
        }
        cmd.Parameters.AddWithValue("$sc", a.Scope);
        cmd.Parameters.AddWithValue("$nm", a.Name);
        cmd.Parameters.AddWithValue("$ca", a.Category);
        cmd.Parameters.AddWithValue("$rp", (double)a.RetailPrice);
        cmd.Parameters.AddWithValue("$pa", Iso(a.PurchasedAt));
        cmd.Parameters.AddWithValue("$pf", a.PurchasedFrom);
        cmd.Parameters.AddWithValue("$no", a.Notes);
        cmd.Parameters.AddWithValue("$id", a.Id);
        // ExecuteScalar returns the trailing SELECT: the new rowid on insert, or the caller's own
        // id on update. It is assigned back onto the asset.
        return a.Id = (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Deletes by id through the shared Exec helper, like DeleteAssetTransaction.
    /// </summary>
    public void DeletePhysicalAsset(long id) => Exec("DELETE FROM PhysicalAssets WHERE Id = $id;", id);

    // ---------- Budgets ----------

    public List<Budget> GetBudgets(string scope)
    {
        using var c = Open();
        var list = new List<Budget>();
        using var cmd = c.CreateCommand();
        // Unlike the other list queries, this one has no null-scope shortcut, so only budgets for
        // the given scope are returned. Results are sorted by category ignoring case.
        cmd.CommandText = "SELECT Id, Scope, Category, MonthlyLimit, Rollover FROM Budgets WHERE Scope = $s ORDER BY Category COLLATE NOCASE;";
        cmd.Parameters.AddWithValue("$s", scope);
        using var r = cmd.ExecuteReader();
        // Rollover is stored as an integer, and any non-zero value reads as true.
        while (r.Read()) list.Add(new Budget { Id = r.GetInt64(0), Scope = r.GetString(1), Category = r.GetString(2),
            MonthlyLimit = (decimal)r.GetDouble(3), Rollover = r.GetInt64(4) != 0 });
        return list;
    }
}
