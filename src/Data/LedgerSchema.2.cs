/*
 * Creates the ledger's Accounts and LedgerEntries tables and their indexes inside a transaction
 * the caller supplies. Apply sends one batch of CREATE TABLE and CREATE INDEX statements, each
 * guarded by IF NOT EXISTS. Running it against a database that already has them therefore changes
 * nothing, and existing tables are never altered. Tables lists the two table names this batch
 * creates.
 */
using Microsoft.Data.Sqlite;

namespace CynoVo.Data;

/// <summary>
/// Tables for the unified ledger: one place every dollar movement is recorded,
/// whether it came from a receipt, a W-2, a CSV, a PDF statement, or a bank feed.
///
/// Applied with CREATE TABLE IF NOT EXISTS, so it is safe against an existing
/// database.
/// </summary>
public static class LedgerSchema
{
    // ---------------------------------------------------------------
    //  Apply — idempotent, so it can run on every startup
    // ---------------------------------------------------------------
    public static void Apply(SqliteConnection conn, SqliteTransaction tx)
    {
        // The command must be enlisted in the caller's transaction, because Microsoft.Data.Sqlite
        // refuses to run a command on a connection with an open transaction unless Transaction is
        // set. Enlisting also ties these statements to the caller's commit or rollback.
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Doubled quotes in this verbatim string become single double-quote characters inside the
        // SQL comments. When foreign keys are enforced, ON DELETE SET NULL on Accounts.CardId and
        // LedgerEntries.AccountId leaves referring rows in place with only the link cleared.
        // CreatedAt has no default in either table, so inserting code must supply it.
        // IX_Ledger_Account on (AccountId, PostedAt) serves per-account reads in date order.
        cmd.CommandText = @"-- ---------------------------------------------------------------
--  Accounts
-- ---------------------------------------------------------------
--  Kind drives classification: money arriving in a Savings account is saving,
--  money leaving Checking toward a CreditCard is debt service rather than
--  spending, and only Credit/Loan accounts carry an APR.
CREATE TABLE IF NOT EXISTS Accounts (
    Id           INTEGER PRIMARY KEY AUTOINCREMENT,
    Name         TEXT    NOT NULL,
    Institution  TEXT    NOT NULL DEFAULT '',
    Kind         TEXT    NOT NULL,              -- Checking|Savings|Cash|CreditCard|Loan|Investment
    Last4        TEXT,
    Scope        TEXT    NOT NULL DEFAULT 'Personal',
    Currency     TEXT    NOT NULL DEFAULT 'USD',

    -- Balance is stored as the user/bank states it: positive means ""you have this
    -- much"" for depository accounts, and ""you owe this much"" for credit and loans.
    -- Storing debt as a negative number reads as a bug to anyone comparing the
    -- screen against a statement.
    Balance      REAL    NOT NULL DEFAULT 0,
    CreditLimit  REAL,
    AprPercent   REAL,                          -- Credit/Loan only
    MinPayment   REAL,

    CardId       INTEGER REFERENCES Cards(Id) ON DELETE SET NULL,
    IsClosed     INTEGER NOT NULL DEFAULT 0,
    Notes        TEXT    NOT NULL DEFAULT '',
    CreatedAt    TEXT    NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_Accounts_Kind ON Accounts(Kind, IsClosed);

-- ---------------------------------------------------------------
--  Ledger entries
-- ---------------------------------------------------------------
CREATE TABLE IF NOT EXISTS LedgerEntries (
    Id           INTEGER PRIMARY KEY AUTOINCREMENT,
    AccountId    INTEGER REFERENCES Accounts(Id) ON DELETE SET NULL,
    PostedAt     TEXT    NOT NULL,

    -- Signed, always from the account's point of view: negative is money out,
    -- positive is money in. One convention everywhere means no caller has to
    -- remember whether a ""debit"" is positive in this table.
    Amount       REAL    NOT NULL,

    Description  TEXT    NOT NULL DEFAULT '',
    Merchant     TEXT    NOT NULL DEFAULT '',   -- normalized, for matching and dedupe
    Category     TEXT    NOT NULL DEFAULT '',
    Scope        TEXT    NOT NULL DEFAULT 'Personal',

    -- Classification: Income | Expense | Debt | Savings | Transfer | Unknown
    Kind         TEXT    NOT NULL DEFAULT 'Unknown',
    KindConfidence REAL  NOT NULL DEFAULT 0,
    KindReason   TEXT    NOT NULL DEFAULT '',
    -- 'auto' may be recomputed freely; 'user' must never be overwritten.
    KindSource   TEXT    NOT NULL DEFAULT 'auto',

    -- Both halves of a transfer share this, so the pair can be netted to zero
    -- instead of counted as an expense plus an income.
    TransferGroup TEXT,

    SourceKind   TEXT    NOT NULL DEFAULT 'manual', -- receipt|income|csv|pdf|plaid|manual
    SourceId     INTEGER,                            -- row id in that source table
    -- Stable id from the provider (Plaid transaction_id, or a hash of a CSV row).
    -- Unique so re-importing the same statement cannot duplicate anything.
    SourceRef    TEXT,

    IsPending    INTEGER NOT NULL DEFAULT 0,
    CreatedAt    TEXT    NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_Ledger_PostedAt ON LedgerEntries(PostedAt);
CREATE INDEX IF NOT EXISTS IX_Ledger_Account  ON LedgerEntries(AccountId, PostedAt);
CREATE INDEX IF NOT EXISTS IX_Ledger_Kind     ON LedgerEntries(Kind, PostedAt);
CREATE INDEX IF NOT EXISTS IX_Ledger_Source   ON LedgerEntries(SourceKind, SourceId);
CREATE INDEX IF NOT EXISTS IX_Ledger_Transfer ON LedgerEntries(TransferGroup);

-- Partial unique index: dedupe applies only to rows that actually carry a
-- provider reference. A plain UNIQUE would collapse every manual entry, since
-- SQLite treats NULLs as distinct but empty strings as equal.
CREATE UNIQUE INDEX IF NOT EXISTS UX_Ledger_SourceRef
    ON LedgerEntries(SourceRef) WHERE SourceRef IS NOT NULL;";
        // ExecuteNonQuery runs the statements in the text one after another. If one fails, the
        // later ones do not run and the exception reaches the caller, who can then roll back the
        // transaction.
        cmd.ExecuteNonQuery();
    }

    /// The tables this schema creates.
    public static readonly string[] Tables =
    {
        "Accounts",
        "LedgerEntries",
    };
}
