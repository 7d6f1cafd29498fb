/*
 * Stores and loads accounts, ledger entries and bills in SQLite, mapping each model to and from
 * its table row. Each public call opens its own connection and command, binds model fields as
 * named parameters, and reads rows back through a per-type reader helper. Enums are written as
 * their names and parsed back with a fallback value, decimals travel as doubles, and dates travel
 * as fixed-format invariant-culture text. Inserts hand the new row id back both as the return
 * value and on the model's Id. ReclassifyLedger ties the ledger methods together: it loads
 * entries, runs the classifier, and writes back only the rows whose classification moved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using CynoVo.Models;
using CynoVo.Services;

namespace CynoVo.Data;

public partial class Db
{
    // ============================================================
    // Accounts
    // ============================================================
    public long InsertAccount(Account a)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The trailing SELECT runs on the same connection right after the INSERT, so
        // last_insert_rowid() is the id of this row, and ExecuteScalar returns it because the
        // INSERT itself yields no rows.
        cmd.CommandText = @"INSERT INTO Accounts (Name, Institution, Kind, Last4, Scope, Currency, Balance,
                      CreditLimit, AprPercent, MinPayment, CardId, IsClosed, Notes, CreatedAt)
VALUES ($name, $inst, $kind, $last4, $scope, $cur, $bal,
        $limit, $apr, $min, $card, $closed, $notes, $created);
SELECT last_insert_rowid();";
        BindAccount(cmd, a);
        // The id is stored on the passed-in account as well as returned, so the caller's object
        // matches its row afterwards.
        return a.Id = (long)cmd.ExecuteScalar()!;
    }

    public void UpdateAccount(Account a)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // CreatedAt is not in the SET list, so it keeps the value written at insert even though
        // BindAccount also binds $created here.
        cmd.CommandText = @"UPDATE Accounts SET Name = $name, Institution = $inst, Kind = $kind, Last4 = $last4,
       Scope = $scope, Currency = $cur, Balance = $bal, CreditLimit = $limit,
       AprPercent = $apr, MinPayment = $min, CardId = $card, IsClosed = $closed,
       Notes = $notes
 WHERE Id = $id;";
        BindAccount(cmd, a);
        cmd.Parameters.AddWithValue("$id", a.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Shared by insert and update so both statements get the same parameter names. Nullable fields
    /// become DBNull so the columns hold SQL NULL, which Str, Dec and Long turn back into null when
    /// read.
    /// </summary>
    private static void BindAccount(SqliteCommand cmd, Account a)
    {
        cmd.Parameters.AddWithValue("$name", a.Name);
        cmd.Parameters.AddWithValue("$inst", a.Institution);
        // Stored as the enum member's name; ReadAccount parses that name back, so renaming an
        // AccountKind member changes how existing rows read.
        cmd.Parameters.AddWithValue("$kind", a.Kind.ToString());
        cmd.Parameters.AddWithValue("$last4", (object?)a.Last4 ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$scope", a.Scope);
        cmd.Parameters.AddWithValue("$cur", a.Currency);
        // Money goes in as a REAL via double and comes back through GetDouble, so the stored value
        // is the nearest double to the decimal.
        cmd.Parameters.AddWithValue("$bal", (double)a.Balance);
        cmd.Parameters.AddWithValue("$limit", (object?)ToDouble(a.CreditLimit) ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$apr", (object?)ToDouble(a.AprPercent) ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$min", (object?)ToDouble(a.MinPayment) ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$card", (object?)a.CardId ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$closed", a.IsClosed ? 1 : 0);
        cmd.Parameters.AddWithValue("$notes", a.Notes);
        cmd.Parameters.AddWithValue("$created", Iso(a.CreatedAt));
    }

    public List<Account> GetAccounts(bool includeClosed = false)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Ordering by Kind sorts on the stored enum name text, not on the enum's numeric value.
        cmd.CommandText = includeClosed
            ? "SELECT * FROM Accounts ORDER BY Kind, Name;"
            : "SELECT * FROM Accounts WHERE IsClosed = 0 ORDER BY Kind, Name;";
        using var r = cmd.ExecuteReader();
        var list = new List<Account>();
        while (r.Read()) list.Add(ReadAccount(r));
        return list;
    }

    /// <summary>
    /// Defaults to including closed accounts, unlike GetAccounts. Entries can still refer to a
    /// closed account, and the lookup must find it. The indexer assignment means a repeated Id
    /// keeps the last account read.
    /// </summary>
    public Dictionary<long, Account> GetAccountsById(bool includeClosed = true)
    {
        var dict = new Dictionary<long, Account>();
        foreach (var a in GetAccounts(includeClosed)) dict[a.Id] = a;
        return dict;
    }

    public void DeleteAccount(long id) => Exec("DELETE FROM Accounts WHERE Id = $id;", id);

    private static Account ReadAccount(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("Id")),
        Name = r.GetString(r.GetOrdinal("Name")),
        Institution = r.GetString(r.GetOrdinal("Institution")),
        Kind = System.Enum.TryParse<AccountKind>(r.GetString(r.GetOrdinal("Kind")), out var k) ? k : AccountKind.Checking,
        Last4 = Str(r, "Last4"),
        Scope = r.GetString(r.GetOrdinal("Scope")),
        Currency = r.GetString(r.GetOrdinal("Currency")),
        Balance = (decimal)r.GetDouble(r.GetOrdinal("Balance")),
        CreditLimit = Dec(r, "CreditLimit"),
        AprPercent = Dec(r, "AprPercent"),
        MinPayment = Dec(r, "MinPayment"),
        CardId = Long(r, "CardId"),
        IsClosed = r.GetInt64(r.GetOrdinal("IsClosed")) != 0,
        Notes = r.GetString(r.GetOrdinal("Notes")),
        CreatedAt = ParseIso(r.GetString(r.GetOrdinal("CreatedAt"))),
    };

    // ============================================================
    // Ledger entries
    // ============================================================
    public long InsertLedgerEntry(LedgerEntry e)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // A row whose SourceRef is already present is silently skipped instead of raising an
        // error. A null SourceRef never conflicts, so manual entries without one always insert.
        cmd.CommandText = @"INSERT INTO LedgerEntries (AccountId, PostedAt, Amount, Description, Merchant, Category,
                           Scope, Kind, KindConfidence, KindReason, KindSource,
                           TransferGroup, SourceKind, SourceId, SourceRef, IsPending, CreatedAt)
VALUES ($acct, $at, $amt, $desc, $merch, $cat,
        $scope, $kind, $conf, $reason, $ksrc,
        $tgroup, $skind, $sid, $sref, $pending, $created)
-- The WHERE clause is not optional. UX_Ledger_SourceRef is a PARTIAL index, and
-- SQLite only accepts a conflict target that reproduces the index's predicate as
-- well as its columns — without it every insert fails outright with ""ON CONFLICT
-- clause does not match any PRIMARY KEY or UNIQUE constraint"".
ON CONFLICT (SourceRef) WHERE SourceRef IS NOT NULL DO NOTHING;
SELECT changes(), last_insert_rowid();";
        BindEntry(cmd, e);
        // On a skipped duplicate this sets e.Id to 0, so callers must check for 0 to tell a skip
        // from a real insert.
        return e.Id = ReadInsertedId(cmd);
    }

    // `SELECT changes(), last_insert_rowid()` always returns its one row, so HasRows
    // says nothing about whether an insert happened. `changes()` is 0 when DO NOTHING
    // fired, and then no id is returned.
    private static long ReadInsertedId(SqliteCommand cmd)
    {
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return 0;
        // Column 0 is changes(), column 1 is last_insert_rowid(). Without the changes() check, a
        // skipped insert would return whatever rowid the connection last inserted instead of 0.
        return r.GetInt64(0) > 0 ? r.GetInt64(1) : 0;
    }

    public void UpdateLedgerEntry(LedgerEntry e)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Unlike the insert, there is no conflict clause here. A SourceRef already carried by
        // another row makes this statement fail on the unique index rather than be skipped.
        // CreatedAt is left untouched.
        cmd.CommandText = @"UPDATE LedgerEntries SET AccountId = $acct, PostedAt = $at, Amount = $amt,
       Description = $desc, Merchant = $merch, Category = $cat, Scope = $scope,
       Kind = $kind, KindConfidence = $conf, KindReason = $reason, KindSource = $ksrc,
       TransferGroup = $tgroup, SourceKind = $skind, SourceId = $sid,
       SourceRef = $sref, IsPending = $pending
 WHERE Id = $id;";
        BindEntry(cmd, e);
        cmd.Parameters.AddWithValue("$id", e.Id);
        cmd.ExecuteNonQuery();
    }

    private static void BindEntry(SqliteCommand cmd, LedgerEntry e)
    {
        cmd.Parameters.AddWithValue("$acct", (object?)e.AccountId ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$at", Iso(e.PostedAt));
        cmd.Parameters.AddWithValue("$amt", (double)e.Amount);
        cmd.Parameters.AddWithValue("$desc", e.Description);
        cmd.Parameters.AddWithValue("$merch", e.Merchant);
        cmd.Parameters.AddWithValue("$cat", e.Category);
        cmd.Parameters.AddWithValue("$scope", e.Scope);
        cmd.Parameters.AddWithValue("$kind", e.Kind.ToString());
        cmd.Parameters.AddWithValue("$conf", e.KindConfidence);
        cmd.Parameters.AddWithValue("$reason", e.KindReason);
        cmd.Parameters.AddWithValue("$ksrc", e.KindSource);
        cmd.Parameters.AddWithValue("$tgroup", (object?)e.TransferGroup ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$skind", e.SourceKind.ToString());
        cmd.Parameters.AddWithValue("$sid", (object?)e.SourceId ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$sref", (object?)e.SourceRef ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$pending", e.IsPending ? 1 : 0);
        cmd.Parameters.AddWithValue("$created", Iso(e.CreatedAt));
    }

    /// <summary>
    /// Pass from/to plus scope to get a filtered slice. A null bound means
    /// unbounded on that side. scope null means both scopes.
    /// </summary>
    public List<LedgerEntry> GetLedgerEntries(DateTime? from = null, DateTime? to = null, string? scope = null)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // PostedAt is compared as text, which orders correctly because Iso always writes the same
        // fixed-width layout. The lower bound is inclusive and the upper exclusive, so from the
        // first of one month to the first of the next yields exactly that month. Results are
        // newest first, with Id breaking ties.
        cmd.CommandText = @"SELECT * FROM LedgerEntries
 WHERE ($from IS NULL OR PostedAt >= $from)
   AND ($to   IS NULL OR PostedAt <  $to)
   AND ($scope IS NULL OR Scope = $scope)
 ORDER BY PostedAt DESC, Id DESC;";
        // Iso drops fractional seconds, so a bound of 10:00:00.700 is compared as 10:00:00.
        cmd.Parameters.AddWithValue("$from", from.HasValue ? Iso(from.Value) : System.DBNull.Value);
        cmd.Parameters.AddWithValue("$to", to.HasValue ? Iso(to.Value) : System.DBNull.Value);
        cmd.Parameters.AddWithValue("$scope", scope ?? (object)System.DBNull.Value);
        using var r = cmd.ExecuteReader();
        var list = new List<LedgerEntry>();
        while (r.Read()) list.Add(ReadEntry(r));
        return list;
    }

    /// <summary>The statement-sourced entries a given statement contributed — the basis of
    /// statement reconciliation.</summary>
    public List<LedgerEntry> GetLedgerEntriesForStatement(long statementId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The literal 'Statement' must equal the name BindEntry writes for LedgerSource.Statement.
        // Order is oldest first, the reverse of GetLedgerEntries.
        cmd.CommandText = @"SELECT * FROM LedgerEntries
 WHERE SourceKind = 'Statement' AND SourceId = $id
 ORDER BY PostedAt, Id;";
        cmd.Parameters.AddWithValue("$id", statementId);
        using var r = cmd.ExecuteReader();
        var list = new List<LedgerEntry>();
        while (r.Read()) list.Add(ReadEntry(r));
        return list;
    }

    public void DeleteLedgerEntry(long id) => Exec("DELETE FROM LedgerEntries WHERE Id = $id;", id);

    /// <summary>The ledger entry carrying the given SourceRef, or null.</summary>
    public LedgerEntry? GetLedgerEntryBySourceRef(string sourceRef)
    {
        // Blank input returns null without touching the database. An '=' comparison could never
        // match a NULL SourceRef anyway.
        if (string.IsNullOrWhiteSpace(sourceRef)) return null;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM LedgerEntries WHERE SourceRef = $ref LIMIT 1;";
        cmd.Parameters.AddWithValue("$ref", sourceRef);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadEntry(r) : null;
    }

    /// <summary>Removes every ledger entry carrying the given SourceRef.
    /// Returns the number of rows removed.</summary>
    public int DeleteLedgerEntryBySourceRef(string sourceRef)
    {
        if (string.IsNullOrWhiteSpace(sourceRef)) return 0;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM LedgerEntries WHERE SourceRef = $ref;";
        cmd.Parameters.AddWithValue("$ref", sourceRef);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>Removes every ledger entry whose SourceRef begins with the given prefix.
    /// Returns the number of rows removed.</summary>
    public int DeleteLedgerEntriesBySourcePrefix(string prefix)
    {
        // The guard matters here: an empty prefix would make the pattern a bare '%' and delete
        // every entry that has any SourceRef. Any % or _ inside the prefix acts as a LIKE
        // wildcard, and SQLite's default LIKE matches ASCII letters case-insensitively.
        if (string.IsNullOrWhiteSpace(prefix)) return 0;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM LedgerEntries WHERE SourceRef LIKE $prefix || '%';";
        cmd.Parameters.AddWithValue("$prefix", prefix);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>Re-runs the classifier over entries already in the ledger and writes back
    /// every entry whose Kind or TransferGroup changed.
    ///
    /// Classifies against BOTH scopes and writes back regardless of which one an entry
    /// lives in, so a transfer whose two sides sit in different scopes is paired as a whole.
    /// </summary>
    /// <returns>The number of entries actually updated.</returns>
    public int ReclassifyLedger(DateTime? from = null, DateTime? to = null)
    {
        // Closed accounts are included through GetAccountsById's default, so entries on closed
        // accounts still resolve their account during classification.
        var entries = GetLedgerEntries(from, to, scope: null);
        var acctById = GetAccountsById();

        // The snapshot is taken before ClassifyAll because the comparison afterwards reads Kind
        // and TransferGroup from the same entry objects. Without the copy there would be nothing
        // to compare against.
        var before = new Dictionary<long, (MoneyKind Kind, string? Group)>();
        foreach (var e in entries) before[e.Id] = (e.Kind, e.TransferGroup);

        MoneyClassifier.ClassifyAll(entries, acctById);

        int changed = 0;
        foreach (var e in entries)
        {
            var (kind, group) = before[e.Id];
            // Only Kind and TransferGroup decide whether to write. A change the classifier makes
            // to any other field, such as KindConfidence, is saved only when one of these two also
            // changed. The group comparison is by string value, and null equals null.
            if (kind == e.Kind && group == e.TransferGroup) continue;
            // Each write is a separate UpdateLedgerEntry call with its own connection. There is no
            // enclosing transaction here, so a failure partway leaves earlier rows already
            // updated.
            UpdateLedgerEntry(e);
            changed++;
        }
        return changed;
    }

    private static LedgerEntry ReadEntry(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("Id")),
        AccountId = Long(r, "AccountId"),
        PostedAt = ParseIso(r.GetString(r.GetOrdinal("PostedAt"))),
        Amount = (decimal)r.GetDouble(r.GetOrdinal("Amount")),
        Description = r.GetString(r.GetOrdinal("Description")),
        Merchant = r.GetString(r.GetOrdinal("Merchant")),
        Category = r.GetString(r.GetOrdinal("Category")),
        Scope = r.GetString(r.GetOrdinal("Scope")),
        Kind = System.Enum.TryParse<MoneyKind>(r.GetString(r.GetOrdinal("Kind")), out var k) ? k : MoneyKind.Ignore,
        KindConfidence = r.GetDouble(r.GetOrdinal("KindConfidence")),
        KindReason = r.GetString(r.GetOrdinal("KindReason")),
        KindSource = r.GetString(r.GetOrdinal("KindSource")),
        TransferGroup = Str(r, "TransferGroup"),
        SourceKind = System.Enum.TryParse<LedgerSource>(r.GetString(r.GetOrdinal("SourceKind")), out var s) ? s : LedgerSource.Manual,
        SourceId = Long(r, "SourceId"),
        SourceRef = Str(r, "SourceRef"),
        IsPending = r.GetInt64(r.GetOrdinal("IsPending")) != 0,
        CreatedAt = ParseIso(r.GetString(r.GetOrdinal("CreatedAt"))),
    };

    // ============================================================
    // shared
    // ============================================================
    private static string? Str(SqliteDataReader r, string column)
    {
        int o = r.GetOrdinal(column);
        return r.IsDBNull(o) ? null : r.GetString(o);
    }
    private static long? Long(SqliteDataReader r, string column)
    {
        int o = r.GetOrdinal(column);
        return r.IsDBNull(o) ? null : r.GetInt64(o);
    }
    private static decimal? Dec(SqliteDataReader r, string column)
    {
        int o = r.GetOrdinal(column);
        return r.IsDBNull(o) ? (decimal?)null : (decimal)r.GetDouble(o);
    }
    /// <summary>
    /// The format has no fraction and no offset: DateTime.Kind is discarded and anything below a
    /// second is lost. This fixed width is what makes the text range and ordering comparisons work.
    /// </summary>
    private static string Iso(DateTime dt) => dt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    /// <summary>
    /// DateTimeStyles.None yields an Unspecified-kind DateTime, and text not in a parseable date
    /// format throws FormatException.
    /// </summary>
    private static DateTime ParseIso(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.None);
    private static double? ToDouble(decimal? d) => d.HasValue ? (double)d.Value : null;

    // ============================================================
    // Bills (recurring charges, scope-partitioned)
    // ============================================================
    public List<Bill> GetBills(string? scope = null, bool includeMuted = true)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The WHERE clause and its $s parameter are both added only when a scope is given, so a
        // null scope returns bills of every scope.
        cmd.CommandText = "SELECT * FROM Bills" + (scope == null ? "" : " WHERE Scope = $s") +
                          " ORDER BY Name COLLATE NOCASE;";
        if (scope != null) cmd.Parameters.AddWithValue("$s", scope);
        using var r = cmd.ExecuteReader();
        var list = new List<Bill>();
        while (r.Read())
        {
            var b = ReadBill(r);
            // Muted bills are filtered here after reading, not in SQL, so every row is still read
            // and mapped.
            if (includeMuted || !b.IsMuted) list.Add(b);
        }
        return list;
    }

    public Bill? GetBillByMatchKey(string scope, string matchKey)
    {
        // Only the match key is checked for blank. The scope is passed through as given.
        if (string.IsNullOrWhiteSpace(matchKey)) return null;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Bills WHERE Scope = $s AND MatchKey = $k LIMIT 1;";
        cmd.Parameters.AddWithValue("$s", scope);
        cmd.Parameters.AddWithValue("$k", matchKey);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadBill(r) : null;
    }

    public long SaveBill(Bill b)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // An Id of 0 means the bill is new and gets inserted; any other Id updates that row. The
        // update branch ends with SELECT $id, so ExecuteScalar returns the Id either way, even
        // when no row has that Id.
        cmd.CommandText = b.Id == 0
            ? @"INSERT INTO Bills (Scope, Name, MatchKey, Category, Amount, Cadence, AnchorDate,
                   AccountId, IsAutoPay, IsMuted, Origin, Notes, CreatedAt)
VALUES ($scope, $name, $key, $cat, $amt, $cad, $anchor,
        $acct, $auto, $muted, $origin, $notes, $created);
SELECT last_insert_rowid();"
            : @"UPDATE Bills SET Scope = $scope, Name = $name, MatchKey = $key, Category = $cat,
       Amount = $amt, Cadence = $cad, AnchorDate = $anchor, AccountId = $acct,
       IsAutoPay = $auto, IsMuted = $muted, Origin = $origin, Notes = $notes
 WHERE Id = $id;
SELECT $id;";
        // Both branches bind the full parameter set. The insert ignores $id and the update ignores
        // $created, so an update keeps the original CreatedAt.
        cmd.Parameters.AddWithValue("$scope", b.Scope);
        cmd.Parameters.AddWithValue("$name", b.Name);
        cmd.Parameters.AddWithValue("$key", b.MatchKey);
        cmd.Parameters.AddWithValue("$cat", b.Category);
        cmd.Parameters.AddWithValue("$amt", (double)b.Amount);
        cmd.Parameters.AddWithValue("$cad", b.Cadence.ToString());
        cmd.Parameters.AddWithValue("$anchor", Iso(b.AnchorDate));
        cmd.Parameters.AddWithValue("$acct", (object?)b.AccountId ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$auto", b.IsAutoPay ? 1 : 0);
        cmd.Parameters.AddWithValue("$muted", b.IsMuted ? 1 : 0);
        cmd.Parameters.AddWithValue("$origin", b.Origin);
        cmd.Parameters.AddWithValue("$notes", b.Notes);
        cmd.Parameters.AddWithValue("$created", Iso(b.CreatedAt));
        cmd.Parameters.AddWithValue("$id", b.Id);
        return b.Id = (long)cmd.ExecuteScalar()!;
    }

    public void DeleteBill(long id) => Exec("DELETE FROM Bills WHERE Id = $id;", id);

    private static Bill ReadBill(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("Id")),
        Scope = r.GetString(r.GetOrdinal("Scope")),
        Name = r.GetString(r.GetOrdinal("Name")),
        MatchKey = r.GetString(r.GetOrdinal("MatchKey")),
        Category = r.GetString(r.GetOrdinal("Category")),
        Amount = (decimal)r.GetDouble(r.GetOrdinal("Amount")),
        Cadence = System.Enum.TryParse<Services.Cadence>(r.GetString(r.GetOrdinal("Cadence")), out var c)
                    ? c : Services.Cadence.Monthly,
        AnchorDate = ParseIso(r.GetString(r.GetOrdinal("AnchorDate"))),
        AccountId = Long(r, "AccountId"),
        IsAutoPay = r.GetInt64(r.GetOrdinal("IsAutoPay")) != 0,
        IsMuted = r.GetInt64(r.GetOrdinal("IsMuted")) != 0,
        Origin = r.GetString(r.GetOrdinal("Origin")),
        Notes = r.GetString(r.GetOrdinal("Notes")),
        CreatedAt = ParseIso(r.GetString(r.GetOrdinal("CreatedAt"))),
    };
}
