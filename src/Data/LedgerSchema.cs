using Microsoft.Data.Sqlite;

namespace CynoVo.Data
{
    /// <summary>
    /// The ledger: the one place money movement lives.
    ///
    /// Everything downstream — the net-worth chart, the money map, the subscription
    /// detector, the spike detector, the income variance, every scorecard — is a
    /// query over LedgerEntries. They differ only in what they GROUP BY, which means
    /// the app is one model seen from different angles rather than twelve pages that
    /// each re-derived the totals differently.
    ///
    /// Magnitudes are stored SIGNED, always from the account's point of view:
    /// negative is money out, positive is money in. One convention everywhere means
    /// no caller has to remember whether a "debit" is positive in this table.
    /// </summary>
    public static class LedgerSchema
    {
        /// <summary>
        /// The tables the script below creates, in the order it creates them.
        /// </summary>
        public static readonly string[] Tables = { "Accounts", "LedgerEntries" };

        /// <summary>
        /// Runs inside the caller's transaction. Every statement is IF NOT EXISTS, so running it
        /// again on an existing database changes nothing. That also means a column or index added
        /// to this script later never reaches a database that already has the table.
        /// </summary>
        public static void Apply(SqliteConnection conn, SqliteTransaction tx)
        {
            using var cmd = conn.CreateCommand();
            // Microsoft.Data.Sqlite refuses to run a command on a connection with an open
            // transaction unless that transaction is set on the command.
            cmd.Transaction = tx;
            // One command holds the whole script, and ExecuteNonQuery runs its statements in
            // order. If one statement fails, the earlier ones stay applied until the caller rolls
            // back tx.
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
            cmd.ExecuteNonQuery();
        }
    }
}
