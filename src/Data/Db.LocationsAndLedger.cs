/*
 * Stores and loads a goal's fund locations, bank or card accounts and ledger entries in SQLite,
 * each public method opening its own connection through Open. Models are written through shared
 * binders (BindAccount, BindEntry) and rebuilt by matching readers (ReadAccount, ReadEntry), with
 * enums stored as their names, decimals as doubles and timestamps as second-precision invariant
 * text. Ledger inserts rely on a partial unique index over SourceRef, so a row whose SourceRef is
 * already stored is skipped and reports id 0. Imports can call ExistingSourceRefs first to see
 * which rows exist. ReclassifyLedger reads entries back, reruns MoneyClassifier over them and
 * writes only the rows whose Kind or TransferGroup changed.
 */
using System.Globalization;
using CynoVo.Models;
using CynoVo.Services;
using Microsoft.Data.Sqlite;

namespace CynoVo.Data;

public partial class Db
{
    // -------------------------------------------------------------- fund locations

    // Replace a goal's location list in one transaction (the detail view edits the whole
    // list at once, same shape as SaveOptionLegs).
    //
    // Rows without a positive share are dropped, and at most 20 rows are kept per goal.
    public int SaveFundLocations(long goalId, IEnumerable<FundLocation> locations)
    {
        // Filtering happens before the cap, so zero or negative shares never use up one of the 20
        // slots. Passing an empty sequence deletes every location of the goal.
        var list = locations.Where(l => l.Share > 0).Take(20).ToList();

        using var conn = Open();
        // If any insert throws before Commit, disposing the transaction rolls it back, so the goal
        // keeps its previous list rather than losing it to the DELETE.
        using var tx = conn.BeginTransaction();
        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM FundLocations WHERE GoalId = $g;";
            del.Parameters.AddWithValue("$g", goalId);
            del.ExecuteNonQuery();
        }
        for (var i = 0; i < list.Count; i++)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO FundLocations (GoalId, Kind, Name, Share, SortOrder, Note)\r\n" +
                              "VALUES ($g, $k, $n, $s, $o, $note);";
            cmd.Parameters.AddWithValue("$g", goalId);
            cmd.Parameters.AddWithValue("$k", list[i].Kind);
            cmd.Parameters.AddWithValue("$n", list[i].Name);
            cmd.Parameters.AddWithValue("$s", list[i].Share);
            // SortOrder is the position in the filtered list, not in the input. For shares 5, 0
            // and 3 the zero row is dropped and the other two get SortOrder 0 and 1, so stored
            // orders are always contiguous from zero.
            cmd.Parameters.AddWithValue("$o", i);
            cmd.Parameters.AddWithValue("$note", list[i].Note);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        return list.Count;
    }

    // ---------------------------------------------------------------- accounts

    public long InsertAccount(Account a)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "INSERT INTO Accounts (Name, Institution, Kind, Last4, Scope, Currency, Balance,\r\n" +
            "                      CreditLimit, AprPercent, MinPayment, CardId, IsClosed, Notes, CreatedAt)\r\n" +
            "VALUES ($name, $inst, $kind, $last4, $scope, $cur, $bal,\r\n" +
            "        $limit, $apr, $min, $card, $closed, $notes, $created);\r\n" +
            "SELECT last_insert_rowid();";
        BindAccount(cmd, a);
        // SQLite returns last_insert_rowid as a 64-bit integer, so the cast holds. The new id is
        // also written back into the passed account.
        return a.Id = (long)cmd.ExecuteScalar()!;
    }

    public void UpdateAccount(Account a)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // CreatedAt is bound by BindAccount but is not in the SET list, so an update keeps the
        // row's original creation time.
        cmd.CommandText =
            "UPDATE Accounts SET Name = $name, Institution = $inst, Kind = $kind, Last4 = $last4,\r\n" +
            "       Scope = $scope, Currency = $cur, Balance = $bal, CreditLimit = $limit,\r\n" +
            "       AprPercent = $apr, MinPayment = $min, CardId = $card, IsClosed = $closed,\r\n" +
            "       Notes = $notes\r\n" +
            " WHERE Id = $id;";
        BindAccount(cmd, a);
        cmd.Parameters.AddWithValue("$id", a.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Shared by insert and update, so both statements must use these parameter names. Nullable
    /// values become DBNull so the columns store NULL, and money values are stored as double, so
    /// decimal precision beyond a double's is not kept.
    /// </summary>
    private static void BindAccount(SqliteCommand cmd, Account a)
    {
        cmd.Parameters.AddWithValue("$name", a.Name);
        cmd.Parameters.AddWithValue("$inst", a.Institution);
        cmd.Parameters.AddWithValue("$kind", a.Kind.ToString());
        cmd.Parameters.AddWithValue("$last4", (object?)a.Last4 ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$scope", a.Scope);
        cmd.Parameters.AddWithValue("$cur", a.Currency);
        cmd.Parameters.AddWithValue("$bal", (double)a.Balance);
        cmd.Parameters.AddWithValue("$limit", (object?)ToDouble(a.CreditLimit) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$apr", (object?)ToDouble(a.AprPercent) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$min", (object?)ToDouble(a.MinPayment) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$card", (object?)a.CardId ?? DBNull.Value);
        // A null IsClosed is stored as 0, the same as false.
        cmd.Parameters.AddWithValue("$closed", a.IsClosed == true ? 1 : 0);
        cmd.Parameters.AddWithValue("$notes", a.Notes);
        cmd.Parameters.AddWithValue("$created", Iso(a.CreatedAt));
    }

    public List<Account> GetAccounts(bool includeClosed = false)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Kind holds the enum name, so ordering is alphabetical by name rather than by enum value.
        cmd.CommandText = includeClosed
            ? "SELECT * FROM Accounts ORDER BY Kind, Name;"
            : "SELECT * FROM Accounts WHERE IsClosed = 0 ORDER BY Kind, Name;";
        using var r = cmd.ExecuteReader();
        var list = new List<Account>();
        while (r.Read()) list.Add(ReadAccount(r));
        return list;
    }

    /// <summary>
    /// Unlike GetAccounts, this defaults to including closed accounts, so ledger rows that point at
    /// a closed account can still be resolved.
    /// </summary>
    public Dictionary<long, Account> GetAccountsById(bool includeClosed = true) =>
        GetAccounts(includeClosed).ToDictionary(a => a.Id);

    public void DeleteAccount(long id) => Exec("DELETE FROM Accounts WHERE Id = $id;", id);

    /// <summary>
    /// An unrecognised Kind name falls back to Checking instead of throwing. Nullable columns go
    /// through Str, Dec and Long, which turn NULL into null.
    /// </summary>
    private static Account ReadAccount(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("Id")),
        Name = r.GetString(r.GetOrdinal("Name")),
        Institution = r.GetString(r.GetOrdinal("Institution")),
        Kind = Enum.TryParse<AccountKind>(r.GetString(r.GetOrdinal("Kind")), out var k) ? k : AccountKind.Checking,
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
        CreatedAt = ParseIso(r.GetString(r.GetOrdinal("CreatedAt")))
    };

    // ---------------------------------------------------------------- ledger

    public long InsertLedgerEntry(LedgerEntry e)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "INSERT INTO LedgerEntries (AccountId, PostedAt, Amount, Description, Merchant, Category,\r\n" +
            "                           Scope, Kind, KindConfidence, KindReason, KindSource,\r\n" +
            "                           TransferGroup, SourceKind, SourceId, SourceRef, IsPending, CreatedAt)\r\n" +
            "VALUES ($acct, $at, $amt, $desc, $merch, $cat,\r\n" +
            "        $scope, $kind, $conf, $reason, $ksrc,\r\n" +
            "        $tgroup, $skind, $sid, $sref, $pending, $created)\r\n" +
            "-- The WHERE clause is not optional. UX_Ledger_SourceRef is a PARTIAL index, and\r\n" +
            "-- SQLite only accepts a conflict target that reproduces the index's predicate as\r\n" +
            "-- well as its columns — without it every insert fails outright with \"ON CONFLICT\r\n" +
            "-- clause does not match any PRIMARY KEY or UNIQUE constraint\".\r\n" +
            "ON CONFLICT (SourceRef) WHERE SourceRef IS NOT NULL DO NOTHING;\r\n" +
            "SELECT changes(), last_insert_rowid();";
        // A row with a null SourceRef is outside the partial index and never conflicts. A repeated
        // non-null SourceRef is skipped and sets e.Id to 0.
        BindEntry(cmd, e);
        return e.Id = ReadInsertedId(cmd);
    }

    // Bulk variant used by imports — one connection, one transaction, one command
    // re-bound per row.
    //
    // The "ON CONFLICT ... DO NOTHING" is what makes imports idempotent: UX_Ledger_SourceRef
    // is a unique index over SourceRef, so re-importing the same rows does not duplicate them.
    // A skipped row comes back with id 0 and is not counted.
    public int InsertLedgerEntries(IEnumerable<LedgerEntry> entries)
    {
        // A caller's list or array is used as is, without copying. Either way the Id of each
        // passed object is overwritten with its new rowid, or 0 if it was skipped.
        var list = entries as IReadOnlyList<LedgerEntry> ?? entries.ToList();
        if (list.Count == 0) return 0;

        using var conn = Open();
        using var tx = conn.BeginTransaction();
        var processed = 0;
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                "INSERT INTO LedgerEntries (AccountId, PostedAt, Amount, Description, Merchant, Category,\r\n" +
                "                           Scope, Kind, KindConfidence, KindReason, KindSource,\r\n" +
                "                           TransferGroup, SourceKind, SourceId, SourceRef, IsPending, CreatedAt)\r\n" +
                "VALUES ($acct, $at, $amt, $desc, $merch, $cat,\r\n" +
                "        $scope, $kind, $conf, $reason, $ksrc,\r\n" +
                "        $tgroup, $skind, $sid, $sref, $pending, $created)\r\n" +
                "-- Same partial-index conflict target as InsertLedgerEntry; the WHERE is not optional.\r\n" +
                "ON CONFLICT (SourceRef) WHERE SourceRef IS NOT NULL DO NOTHING;\r\n" +
                "SELECT changes(), last_insert_rowid();";
            var inserted = 0;
            var firstId = 0L;
            var lastId = 0L;
            foreach (var e in list)
            {
                // The one command is reused for every row, so the previous row's parameters must
                // be cleared first. Otherwise AddWithValue would add a second set with the same
                // names.
                cmd.Parameters.Clear();
                BindEntry(cmd, e);
                e.Id = ReadInsertedId(cmd);
                processed++;
                if (e.Id != 0L)
                {
                    inserted++;
                    // firstId is the first nonzero id and lastId the latest, and the stamp below
                    // uses them as the bounds of its id range.
                    if (firstId == 0L) firstId = e.Id;
                    lastId = e.Id;
                }
            }

            // Stamp the rows this batch wrote with the current UTC time.
            if (inserted > 0)
            {
                using var stamp = conn.CreateCommand();
                stamp.Transaction = tx;
                stamp.CommandText =
                    "UPDATE LedgerEntries SET UpdatedAt = strftime('%Y-%m-%dT%H:%M:%fZ', 'now') WHERE Id BETWEEN $first AND $last;";
                stamp.Parameters.AddWithValue("$first", firstId);
                stamp.Parameters.AddWithValue("$last", lastId);
                stamp.ExecuteNonQuery();
            }

            tx.Commit();
            return inserted;
        }
        catch
        {
            // Ids handed out by a transaction that rolled back are cleared again.
            for (int i = 0; i < processed; i++) list[i].Id = 0;
            throw;
        }
    }

    // Reads the changed-row count and rowid from the trailing SELECT; a row skipped on
    // conflict yields 0.
    private static long ReadInsertedId(SqliteCommand cmd)
    {
        // After DO NOTHING, last_insert_rowid still holds the id of an earlier insert on this
        // connection. That is why the changes() count is checked before the rowid is trusted.
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return 0;
        var changed = reader.GetInt64(0);
        return changed > 0 ? reader.GetInt64(1) : 0;
    }

    public void UpdateLedgerEntry(LedgerEntry e)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Neither CreatedAt nor UpdatedAt is set here. Changing SourceRef to one that already
        // exists on another row makes this UPDATE fail on the unique index, because ON CONFLICT
        // applies only to the inserts.
        cmd.CommandText =
            "UPDATE LedgerEntries SET AccountId = $acct, PostedAt = $at, Amount = $amt,\r\n" +
            "       Description = $desc, Merchant = $merch, Category = $cat, Scope = $scope,\r\n" +
            "       Kind = $kind, KindConfidence = $conf, KindReason = $reason, KindSource = $ksrc,\r\n" +
            "       TransferGroup = $tgroup, SourceKind = $skind, SourceId = $sid,\r\n" +
            "       SourceRef = $sref, IsPending = $pending\r\n" +
            " WHERE Id = $id;";
        BindEntry(cmd, e);
        cmd.Parameters.AddWithValue("$id", e.Id);
        cmd.ExecuteNonQuery();
    }

    private static void BindEntry(SqliteCommand cmd, LedgerEntry e)
    {
        cmd.Parameters.AddWithValue("$acct", (object?)e.AccountId ?? DBNull.Value);
        // PostedAt is stored as fixed-width yyyy-MM-ddTHH:mm:ss text, so comparing the strings
        // orders them by time, which the range filters in GetLedgerEntries depend on.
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
        cmd.Parameters.AddWithValue("$tgroup", (object?)e.TransferGroup ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$skind", e.SourceKind.ToString());
        cmd.Parameters.AddWithValue("$sid", (object?)e.SourceId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$sref", (object?)e.SourceRef ?? DBNull.Value);
        // A null IsPending is stored as 0.
        cmd.Parameters.AddWithValue("$pending", e.IsPending == true ? 1 : 0);
        cmd.Parameters.AddWithValue("$created", Iso(e.CreatedAt));
    }

    public List<LedgerEntry> GetLedgerEntries(DateTime? from = null, DateTime? to = null, string? scope = null)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Each filter is skipped when its parameter is NULL. from is inclusive and to is
        // exclusive, so passing the first instant of one month and of the next returns exactly
        // that month.
        cmd.CommandText =
            "SELECT * FROM LedgerEntries\r\n" +
            " WHERE ($from IS NULL OR PostedAt >= $from)\r\n" +
            "   AND ($to   IS NULL OR PostedAt <  $to)\r\n" +
            "   AND ($scope IS NULL OR Scope = $scope)\r\n" +
            " ORDER BY PostedAt DESC, Id DESC;";
        cmd.Parameters.AddWithValue("$from", from.HasValue ? Iso(from.Value) : DBNull.Value);
        cmd.Parameters.AddWithValue("$to", to.HasValue ? Iso(to.Value) : DBNull.Value);
        cmd.Parameters.AddWithValue("$scope", (object?)scope ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var list = new List<LedgerEntry>();
        while (r.Read()) list.Add(ReadEntry(r));
        return list;
    }

    // Rows posted by a given bank statement — the statement detail view lets the user
    // reassign the statement's bank account, which reassigns these.
    public List<LedgerEntry> GetLedgerEntriesForStatement(long statementId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT * FROM LedgerEntries\r\n" +
            " WHERE SourceKind = 'Statement' AND SourceId = $id\r\n" +
            " ORDER BY PostedAt, Id;";
        cmd.Parameters.AddWithValue("$id", statementId);
        using var r = cmd.ExecuteReader();
        var list = new List<LedgerEntry>();
        while (r.Read()) list.Add(ReadEntry(r));
        return list;
    }

    // Points every ledger row sourced from a statement at a (different) account. Only the
    // account linkage changes — Amount, AccountId-of-other-sources and all bank-feed rows
    // are untouched. Returns the number of rows rewritten.
    public int SetStatementLedgerAccount(long statementId, long? accountId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "UPDATE LedgerEntries SET AccountId = $acct\r\n" +
            " WHERE SourceKind = 'Statement' AND SourceId = $id AND AccountId IS NOT $acct;";
        cmd.Parameters.AddWithValue("$id", statementId);
        cmd.Parameters.AddWithValue("$acct", (object?)accountId ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    // Which of these source references already have a ledger row — one indexed probe instead
    // of a table scan per candidate row.
    public HashSet<string> ExistingSourceRefs(IEnumerable<string> references)
    {
        // Null and empty references are dropped and duplicates removed with ordinal comparison, so
        // the same string is probed only once and matches are case-sensitive.
        var refs = references.Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.Ordinal).ToList();
        var found = new HashSet<string>(StringComparer.Ordinal);
        if (refs.Count == 0) return found;

        using var conn = Open();
        // Probe in chunks to stay below SQLite's limit on parameters per statement.
        foreach (var chunk in refs.Chunk(400))
        {
            using var cmd = conn.CreateCommand();
            // The names $r0 to $r399 are reused for each chunk. For 1000 references the loop runs
            // three statements of 400, 400 and 200 parameters.
            var parameters = chunk.Select((_, i) => $"$r{i}").ToList();
            cmd.CommandText =
                "SELECT SourceRef FROM LedgerEntries WHERE SourceRef IN (" + string.Join(", ", parameters) + ");";
            for (int i = 0; i < chunk.Length; i++) cmd.Parameters.AddWithValue(parameters[i], chunk[i]);
            using var r = cmd.ExecuteReader();
            while (r.Read()) found.Add(r.GetString(0));
        }
        return found;
    }

    public void DeleteLedgerEntry(long id) => Exec("DELETE FROM LedgerEntries WHERE Id = $id;", id);

    // Single entry by its stable source key.
    public LedgerEntry? GetLedgerEntryBySourceRef(string sourceRef)
    {
        // Blank or whitespace-only references return null without querying.
        if (string.IsNullOrWhiteSpace(sourceRef)) return null;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM LedgerEntries WHERE SourceRef = $ref LIMIT 1;";
        cmd.Parameters.AddWithValue("$ref", sourceRef);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadEntry(r) : null;
    }

    public int DeleteLedgerEntryBySourceRef(string sourceRef)
    {
        if (string.IsNullOrWhiteSpace(sourceRef)) return 0;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM LedgerEntries WHERE SourceRef = $ref;";
        cmd.Parameters.AddWithValue("$ref", sourceRef);
        return cmd.ExecuteNonQuery();
    }

    public int DeleteLedgerEntriesBySourcePrefix(string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix)) return 0;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // SQLite's LIKE treats % and _ inside the prefix as wildcards and by default ignores ASCII
        // case. For example, the prefix abc removes SourceRefs starting with abc or ABC.
        cmd.CommandText = "DELETE FROM LedgerEntries WHERE SourceRef LIKE $prefix || '%';";
        cmd.Parameters.AddWithValue("$prefix", prefix);
        return cmd.ExecuteNonQuery();
    }

    // Re-derive Kind/TransferGroup for stored rows and write back those that changed.
    // Returns the number of rows rewritten.
    public int ReclassifyLedger(DateTime? from = null, DateTime? to = null)
    {
        // Entries from every scope within the range are loaded.
        var entries = GetLedgerEntries(from, to);
        // The accounts map includes closed accounts, so entries linked to them can still be
        // classified.
        var byId = GetAccountsById();
        // The Kind and TransferGroup values are snapshotted before ClassifyAll, which changes the
        // entries in place. Comparing against this snapshot is the only way to find which rows
        // changed.
        var before = entries.ToDictionary(e => e.Id, e => (e.Kind, e.TransferGroup));
        MoneyClassifier.ClassifyAll(entries, byId);
        int changed = 0;
        foreach (var e in entries)
        {
            var (kind, group) = before[e.Id];
            if (kind == e.Kind && group == e.TransferGroup) continue;
            // Each changed row is written through its own connection with no enclosing
            // transaction, so an error partway through leaves the earlier rewrites saved.
            UpdateLedgerEntry(e);
            changed++;
        }
        return changed;
    }

    /// <summary>
    /// An unknown Kind name falls back to MoneyKind.Unknown, and an unknown SourceKind falls back
    /// to LedgerSource.Manual, instead of throwing.
    /// </summary>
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
        Kind = Enum.TryParse<MoneyKind>(r.GetString(r.GetOrdinal("Kind")), out var k) ? k : MoneyKind.Unknown,
        KindConfidence = r.GetDouble(r.GetOrdinal("KindConfidence")),
        KindReason = r.GetString(r.GetOrdinal("KindReason")),
        KindSource = r.GetString(r.GetOrdinal("KindSource")),
        TransferGroup = Str(r, "TransferGroup"),
        SourceKind = Enum.TryParse<LedgerSource>(r.GetString(r.GetOrdinal("SourceKind")), out var sk) ? sk : LedgerSource.Manual,
        SourceId = Long(r, "SourceId"),
        SourceRef = Str(r, "SourceRef"),
        IsPending = r.GetInt64(r.GetOrdinal("IsPending")) != 0,
        CreatedAt = ParseIso(r.GetString(r.GetOrdinal("CreatedAt")))
    };

    // ---------------------------------------------------------------- helpers

    private static string? Str(SqliteDataReader r, string column)
    {
        var o = r.GetOrdinal(column);
        return r.IsDBNull(o) ? null : r.GetString(o);
    }

    private static long? Long(SqliteDataReader r, string column)
    {
        var o = r.GetOrdinal(column);
        return r.IsDBNull(o) ? null : r.GetInt64(o);
    }

    private static decimal? Dec(SqliteDataReader r, string column)
    {
        var o = r.GetOrdinal(column);
        return r.IsDBNull(o) ? null : (decimal)r.GetDouble(o);
    }

    /// <summary>
    /// The Kind and fractional seconds are dropped, so a value read back through ParseIso is
    /// truncated to the second.
    /// </summary>
    private static string Iso(DateTime dt) => dt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// With DateTimeStyles.None and no zone in the stored text, the parsed value has
    /// DateTimeKind.Unspecified.
    /// </summary>
    private static DateTime ParseIso(string s) =>
        DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.None);

    private static double? ToDouble(decimal? d) => d.HasValue ? (double)d.Value : null;
}
