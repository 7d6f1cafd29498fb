/*
 * Reads and writes SQLite rows for asset transactions, financial statements, links between
 * documents, per-field proof records and physical assets, as one slice of the partial Db class.
 * Each method opens its own connection through Open, runs one parameterized command (sometimes a
 * batch of several statements) and disposes both before it returns, so calls share no connection
 * or transaction. The save methods insert when the object's Id is 0 and update otherwise, then
 * write the resulting id back onto the object. Documents from different tables are named by a kind
 * string plus an id, and the link and proof readers expose them as case-insensitive "kind:id"
 * keys.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using CynoVo.Models;

namespace CynoVo.Data;

public partial class Db
{
    // === Financial statements ===
    public long SaveAssetTransaction(AssetTransaction t)
    {
        // Appended only to the INSERT. When a row with the same non-null SourceRef already exists,
        // the new row is silently dropped and changes() reports 0. A row whose SourceRef is NULL
        // falls outside the index predicate, so it never conflicts and is always inserted.
        const string SelfHeal = @" ON CONFLICT (SourceRef) WHERE SourceRef IS NOT NULL DO NOTHING;";
        using var cn = Open();
        using var cmd = cn.CreateCommand();

        // Id 0 marks a new transaction. The INSERT ends with SELECT changes(),
        // last_insert_rowid(), which hands ReadInsertedId both the inserted-row count and the new
        // rowid. The UPDATE ends with SELECT $id, which echoes the caller's id back.
        if (t.Id == 0)
            cmd.CommandText = @"INSERT INTO AssetTransactions (Scope, AssetClass, Symbol, Name, Sector, Action, Quantity, Price, Fees, At, Notes, StatementId, SourceRef)
VALUES ($sc, $cl, $sy, $nm, $se, $ac, $q, $p, $f, $at, $no, $stmt, $ref)" + SelfHeal + @"
SELECT changes(), last_insert_rowid();";
        else
            cmd.CommandText = @"UPDATE AssetTransactions SET Scope=$sc, AssetClass=$cl, Symbol=$sy, Name=$nm, Sector=$se,
    Action=$ac, Quantity=$q, Price=$p, Fees=$f, At=$at, Notes=$no,
    StatementId=$stmt, SourceRef=$ref WHERE Id=$id; SELECT $id;";

        cmd.Parameters.AddWithValue("$sc", t.Scope);
        cmd.Parameters.AddWithValue("$cl", t.AssetClass);
        cmd.Parameters.AddWithValue("$sy", t.Symbol);
        cmd.Parameters.AddWithValue("$nm", t.Name);
        cmd.Parameters.AddWithValue("$se", t.Sector);
        cmd.Parameters.AddWithValue("$ac", t.Action);
        // Quantity, price and fees are decimals in the model but are bound as doubles, so they are
        // stored as REAL values.
        cmd.Parameters.AddWithValue("$q", (double)t.Quantity);
        cmd.Parameters.AddWithValue("$p", (double)t.Price);
        cmd.Parameters.AddWithValue("$f", (double)t.Fees);
        cmd.Parameters.AddWithValue("$at", Iso(t.At));
        cmd.Parameters.AddWithValue("$no", t.Notes);
        // A null StatementId or SourceRef is bound as DBNull so the column holds SQL NULL. A null
        // SourceRef therefore never triggers the conflict clause above.
        cmd.Parameters.AddWithValue("$stmt", (object?)t.StatementId ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$ref", (object?)t.SourceRef ?? System.DBNull.Value);
        // Bound on both paths so one parameter set serves either command text.
        cmd.Parameters.AddWithValue("$id", t.Id);

        // On the update path the result is the echoed $id, so the caller's id comes back even when
        // no row had that Id.
        var id = t.Id == 0 ? ReadInsertedId(cmd) : (long)cmd.ExecuteScalar()!;
        t.Id = id;
        return id;
    }

    public void DeleteAssetTransaction(long id) => Exec("DELETE FROM AssetTransactions WHERE Id = $id;", id);

    /// <summary>Undo for the share estimate: once the real figure is known, the extracted row is
    /// rewritten in place as a share row sized from the verified value. The SourceRef is left
    /// intact, so the extractor can never mint a second (estimated) row for the same line.</summary>
    public bool CorrectShareRow(string sourceRef, string action, decimal quantity)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // Matches only a row still shaped like an extracted estimate: Action 'Buy' with zero Price
        // and zero Fees. Only Action and Quantity change, so Price, Fees and SourceRef stay as
        // they were. If the new action is not 'Buy', a repeated call finds no matching row and
        // returns false.
        cmd.CommandText = @"UPDATE AssetTransactions SET Action = $ac, Quantity = $q
WHERE SourceRef = $ref AND Action = 'Buy' AND Price = 0 AND Fees = 0;";
        cmd.Parameters.AddWithValue("$ac", action);
        cmd.Parameters.AddWithValue("$q", (double)quantity);
        cmd.Parameters.AddWithValue("$ref", sourceRef);
        return cmd.ExecuteNonQuery() > 0;               // false = no extracted row to correct
    }

    public int DeleteAssetTransactionsForStatement(long statementId)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // Returns the number of transactions removed. Rows whose StatementId is NULL never match.
        cmd.CommandText = "DELETE FROM AssetTransactions WHERE StatementId = $id;";
        cmd.Parameters.AddWithValue("$id", statementId);
        return cmd.ExecuteNonQuery();
    }

    public long InsertStatement(Statement s)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // CreatedAt is written only here. The UPDATE in UpdateStatement leaves it out, so a
        // statement keeps its first creation time across edits.
        cmd.CommandText = @"INSERT INTO Statements (Institution, Kind, Category, AccountLabel, AccountLast4, PeriodStart, PeriodEnd,
                        StatementDate, OpeningBalance, ClosingBalance, PortfolioValue, Currency,
                        Scope, ImagePath, RawText, SourceFile, Tags, CustomFields,
                        LedgerCount, TradeCount, CreatedAt)
VALUES ($inst, $kind, $category, $label, $last4, $from, $to, $date, $open, $close, $folio, $ccy,
        $scope, $img, $raw, $file, $tags, $cf, $ledger, $trades, $created);
SELECT last_insert_rowid();";
        // BindStatement fills every parameter the INSERT and the UPDATE share. $created and $id
        // are added separately by each caller.
        BindStatement(cmd, s);
        cmd.Parameters.AddWithValue("$created", Iso(s.CreatedAt));
        // The assignment stores the new rowid on s and also supplies the return value.
        return s.Id = (long)cmd.ExecuteScalar()!;
    }

    public void UpdateStatement(Statement s)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // An Id that matches no row updates nothing and raises no error, because the affected-row
        // count is discarded.
        cmd.CommandText = @"UPDATE Statements SET Institution = $inst, Kind = $kind, Category = $category, AccountLabel = $label,
       AccountLast4 = $last4, PeriodStart = $from, PeriodEnd = $to, StatementDate = $date,
       OpeningBalance = $open, ClosingBalance = $close, PortfolioValue = $folio,
       Currency = $ccy, Scope = $scope, ImagePath = $img, RawText = $raw,
       SourceFile = $file, Tags = $tags, CustomFields = $cf,
       LedgerCount = $ledger, TradeCount = $trades
 WHERE Id = $id;";
        BindStatement(cmd, s);
        cmd.Parameters.AddWithValue("$id", s.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Both statement commands depend on these exact parameter names. Adding a column means adding
    /// it to both SQL texts and binding it once here.
    /// </summary>
    private static void BindStatement(SqliteCommand cmd, Statement s)
    {
        cmd.Parameters.AddWithValue("$inst", s.Institution);
        cmd.Parameters.AddWithValue("$kind", s.Kind);
        cmd.Parameters.AddWithValue("$category", s.Category);
        cmd.Parameters.AddWithValue("$label", s.AccountLabel);
        cmd.Parameters.AddWithValue("$last4", (object?)s.AccountLast4 ?? System.DBNull.Value);
        // Optional dates and texts become DBNull when absent, and present dates are written
        // through Iso. ReadStatement reverses this with Date and Str.
        cmd.Parameters.AddWithValue("$from", s.PeriodStart is { } ps ? Iso(ps) : System.DBNull.Value);
        cmd.Parameters.AddWithValue("$to", s.PeriodEnd is { } pe ? Iso(pe) : System.DBNull.Value);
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
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // Because of $scope IS NULL, one statement serves both the filtered query and the
        // unfiltered one. Newest StatementDate comes first, and Id DESC keeps statements with the
        // same date in a fixed order, newest insert first.
        cmd.CommandText = @"SELECT * FROM Statements
 WHERE ($scope IS NULL OR Scope = $scope)
 ORDER BY StatementDate DESC, Id DESC;";
        cmd.Parameters.AddWithValue("$scope", (object?)scope ?? System.DBNull.Value);
        using var r = cmd.ExecuteReader();
        var list = new List<Statement>();
        while (r.Read()) list.Add(ReadStatement(r));
        return list;
    }

    public void DeleteStatement(long id)
    {
        // Retire the file twin BEFORE the DELETE: afterwards the ImagePath is gone and the
        // retirement row with it. The StatementImage BLOB rides the row itself.
        var img = ImagePathOf("Statements", id);
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // One command runs five DELETEs in order. The statement row goes first, then its tags,
        // custom fields and proof rows keyed by DocKind 'Statement', and then every link where the
        // statement sits on either side.
        cmd.CommandText = @"DELETE FROM Statements WHERE Id = $id;
DELETE FROM DocTags   WHERE DocKind = 'Statement' AND DocId = $id;
DELETE FROM DocFields WHERE DocKind = 'Statement' AND DocId = $id;
DELETE FROM DocVerifications WHERE DocKind = 'Statement' AND DocId = $id;
DELETE FROM DocumentLinks
 WHERE (LeftKind = 'Statement' AND LeftId = $id) OR (RightKind = 'Statement' AND RightId = $id);";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        // The path read before the deletes is handed on as a one-element array, since the row
        // holding it no longer exists at this point.
        Services.Supabase.FileRetirement.Queue(this, new[] { img });
    }

    /// <summary>
    /// Columns are found by name, so the SELECT * in GetStatements works whatever the table's
    /// column order. Nullable columns go through the Str, Date and Dec helpers. The counts are read
    /// as Int64 and narrowed to int.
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
    /// Returns null for a NULL column and otherwise parses the stored ISO text. The statement and
    /// link readers both use it for optional dates.
    /// </summary>
    private static System.DateTime? Date(SqliteDataReader r, string column)
    {
        var i = r.GetOrdinal(column);
        return r.IsDBNull(i) ? null : ParseIso(r.GetString(i));
    }

    // === Cross-document linking ===
    /// <summary>Records a detected cross-document relationship. On first proposal it is
    /// <c>suggested</c>; the user sets <c>confirmed</c>, or <c>rejected</c> to
    /// suppress. A rejected link is never proposed again: the INSERT no-ops on an existing
    /// pair and the stored row's id is returned.</summary>
    public long ProposeLink(DocumentLink link)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // The conflict key is the ordered pair (LeftKind, LeftId, RightKind, RightId). Proposing
        // the same pair again leaves the stored Status, Score and Reason untouched, and the SELECT
        // returns the existing Id. A pair given in reverse order counts as a different key for
        // this clause. DecidedAt starts as NULL.
        cmd.CommandText = @"INSERT INTO DocumentLinks (LeftKind, LeftId, RightKind, RightId, Status, Score, Reason,
                           SecondsApart, AmountDelta, DetectedAt, DecidedAt)
VALUES ($lk, $li, $rk, $ri, $status, $score, $reason, $secs, $delta, $at, NULL)
ON CONFLICT (LeftKind, LeftId, RightKind, RightId) DO NOTHING;
SELECT Id FROM DocumentLinks
 WHERE LeftKind = $lk AND LeftId = $li AND RightKind = $rk AND RightId = $ri;";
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
        // link.Id receives the stored row's id, whether the row was just inserted or already
        // existed.
        return link.Id = (long)cmd.ExecuteScalar()!;
    }

    /// <summary>Records the user's decision on a proposed link.</summary>
    public void DecideLink(long id, string status)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // The status string is stored exactly as given. DecidedAt takes the local clock time of
        // the call, so deciding again overwrites the earlier decision time.
        cmd.CommandText = "UPDATE DocumentLinks SET Status = $s, DecidedAt = $at WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$s", status);
        cmd.Parameters.AddWithValue("$at", Iso(System.DateTime.Now));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>All links, or only those in one status: <c>suggested</c> is the review queue,
    /// <c>confirmed</c> is the graph the consistency checks read.</summary>
    public List<DocumentLink> GetLinks(string? status = null)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // Links are returned highest Score first, and ascending Id breaks ties.
        cmd.CommandText = @"SELECT * FROM DocumentLinks
 WHERE ($s IS NULL OR Status = $s)
 ORDER BY Score DESC, Id;";
        cmd.Parameters.AddWithValue("$s", (object?)status ?? System.DBNull.Value);
        using var r = cmd.ExecuteReader();
        var list = new List<DocumentLink>();
        while (r.Read()) list.Add(ReadLink(r));
        return list;
    }

    /// <summary>Every document side of a <b>confirmed</b> link, as <c>kind:id</c> keys: a statement
    /// linked to a purchase is the same event and belongs in its group. Suggested links don't
    /// count—confirm them first.</summary>
    public HashSet<string> GetConfirmedLinkKeys()
    {
        // Keys are compared without regard to case. A document that appears in several confirmed
        // links shows up once.
        var keys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT LeftKind, LeftId, RightKind, RightId FROM DocumentLinks WHERE Status = 'confirmed';";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Both ends of each confirmed row are added. For example, a row linking Statement 5 to
            // Statement 8 yields "Statement:5" and "Statement:8".
            keys.Add($"{r.GetString(0)}:{r.GetInt64(1)}");
            keys.Add($"{r.GetString(2)}:{r.GetInt64(3)}");
        }
        return keys;
    }

    public int DeleteLinksFor(string kind, long id)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // Removes links where the document appears on either side and returns how many rows went.
        cmd.CommandText = @"DELETE FROM DocumentLinks
 WHERE (LeftKind = $k AND LeftId = $id) OR (RightKind = $k AND RightId = $id);";
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// AmountDelta is bound as a double, so it reads back as a REAL and is cast to decimal.
    /// DecidedAt is NULL until DecideLink runs.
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

    // === Field-level proof ===
    // One row per proven (document, field); proving a field twice only refreshes its time,
    // so "count verified fields" is a single database fact.
    public System.Collections.Generic.HashSet<string> GetVerifiedFields(string docKind, long docId)
    {
        // Field names compare case-insensitively. The method returns an empty set when nothing is
        // proven for the document.
        var set = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT Field FROM DocVerifications WHERE DocKind = $k AND DocId = $id;";
        cmd.Parameters.AddWithValue("$k", docKind);
        cmd.Parameters.AddWithValue("$id", docId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) set.Add(r.GetString(0));
        return set;
    }

    /// <summary>All verified fields in one query, keyed as <c>kind:id</c>.</summary>
    public System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>
        GetAllVerifiedFields()
    {
        // A document gets an entry only when it has at least one proof row, so callers must handle
        // a missing key as "nothing verified".
        var map = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>(
            System.StringComparer.OrdinalIgnoreCase);
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT DocKind, DocId, Field FROM DocVerifications;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // The key uses the same "kind:id" shape as GetConfirmedLinkKeys, so the two results
            // can be matched against each other.
            var key = $"{r.GetString(0)}:{r.GetInt64(1)}";
            if (!map.TryGetValue(key, out var set))
                map[key] = set = new(System.StringComparer.OrdinalIgnoreCase);
            set.Add(r.GetString(2));
        }
        return map;
    }

    public void SetFieldVerified(string docKind, long docId, string field, bool verified)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // Verifying upserts the row: proving a field a second time only moves VerifiedAt.
        // Unverifying deletes the row and is a no-op if none exists.
        if (verified)
        {
            cmd.CommandText = @"INSERT INTO DocVerifications (DocKind, DocId, Field, VerifiedAt)
VALUES ($k, $id, $f, $at)
ON CONFLICT (DocKind, DocId, Field) DO UPDATE SET VerifiedAt = $at;";
            cmd.Parameters.AddWithValue("$at", Iso(System.DateTime.Now));
        }
        else
        {
            cmd.CommandText = "DELETE FROM DocVerifications WHERE DocKind = $k AND DocId = $id AND Field = $f;";
        }
        // Bound after the branch because both SQL texts use $k, $id and $f. Only the insert text
        // also needs $at.
        cmd.Parameters.AddWithValue("$k", docKind);
        cmd.Parameters.AddWithValue("$id", docId);
        cmd.Parameters.AddWithValue("$f", field);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Proves every proof field defined for the document kind.</summary>
    public void VerifyAllFields(string docKind, long docId)
    {
        // Each field goes through SetFieldVerified on its own connection, so a failure partway
        // through leaves the earlier fields proven.
        foreach (var f in CynoVo.Models.ProofFields.For(docKind))
            SetFieldVerified(docKind, docId, f, true);
    }

    /// <summary>Removes every verification of one document.</summary>
    public int DeleteVerificationsFor(string docKind, long docId)
    {
        // Returns the number of proof rows removed for the document.
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "DELETE FROM DocVerifications WHERE DocKind = $k AND DocId = $id;";
        cmd.Parameters.AddWithValue("$k", docKind);
        cmd.Parameters.AddWithValue("$id", docId);
        return cmd.ExecuteNonQuery();
    }

    // === Physical assets ===
    public List<PhysicalAsset> GetPhysicalAssets(string? scope = null)
    {
        using var cn = Open();
        var list = new List<PhysicalAsset>();
        using var cmd = cn.CreateCommand();
        // The reader below uses ordinals 0 to 7, so this column list and those indices must change
        // together. Assets come newest PurchasedAt first.
        cmd.CommandText = @"SELECT Id, Scope, Name, Category, RetailPrice, PurchasedAt, PurchasedFrom, Notes
FROM PhysicalAssets
WHERE ($s IS NULL OR Scope = $s)
ORDER BY PurchasedAt DESC;";
        cmd.Parameters.AddWithValue("$s", (object?)scope ?? System.DBNull.Value);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new PhysicalAsset
            {
                Id = r.GetInt64(0), Scope = r.GetString(1), Name = r.GetString(2), Category = r.GetString(3),
                RetailPrice = (decimal)r.GetDouble(4), PurchasedAt = ParseIso(r.GetString(5)),
                PurchasedFrom = r.GetString(6), Notes = r.GetString(7),
            });
        return list;
    }

    public long SavePhysicalAsset(PhysicalAsset a)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // Same insert-or-update choice as SaveAssetTransaction. There is no conflict clause here,
        // so every save with Id 0 adds a new row.
        if (a.Id == 0)
            cmd.CommandText = @"INSERT INTO PhysicalAssets (Scope, Name, Category, RetailPrice, PurchasedAt, PurchasedFrom, Notes)
VALUES ($sc, $nm, $ca, $rp, $pa, $pf, $no); SELECT last_insert_rowid();";
        else
            cmd.CommandText = @"UPDATE PhysicalAssets SET Scope=$sc, Name=$nm, Category=$ca, RetailPrice=$rp,
    PurchasedAt=$pa, PurchasedFrom=$pf, Notes=$no WHERE Id=$id; SELECT $id;";
        cmd.Parameters.AddWithValue("$sc", a.Scope);
        cmd.Parameters.AddWithValue("$nm", a.Name);
        cmd.Parameters.AddWithValue("$ca", a.Category);
        cmd.Parameters.AddWithValue("$rp", (double)a.RetailPrice);
        cmd.Parameters.AddWithValue("$pa", Iso(a.PurchasedAt));
        cmd.Parameters.AddWithValue("$pf", a.PurchasedFrom);
        cmd.Parameters.AddWithValue("$no", a.Notes);
        cmd.Parameters.AddWithValue("$id", a.Id);
        // On the update path SELECT $id echoes the caller's id back, and the assignment stores it
        // on the asset as well as returning it.
        return a.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeletePhysicalAsset(long id) => Exec("DELETE FROM PhysicalAssets WHERE Id = $id;", id);
}
