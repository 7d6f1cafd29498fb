using Microsoft.Data.Sqlite;

namespace CynoVo.Data
{
    /// <summary>
    /// Planning tables: bills, balance snapshots, and allocation rules.
    ///
    /// This is the data for turning the ledger from a record of the past into a plan
    /// for the future. A paycheck is the unit everyone actually works in, and a
    /// monthly budget alone cannot say "$1,400 of this paycheck belongs to rent and
    /// it leaves your account on the 1st, which is a week from now."
    /// </summary>
    public static class PlanningSchema
    {
        /// <summary>
        /// Neither the connection nor the transaction is committed, disposed or closed here; the
        /// caller opens both and decides whether the work sticks, so a failure partway through is
        /// undone only if the caller rolls back.
        /// </summary>
        public static void Apply(SqliteConnection conn, SqliteTransaction tx)
        {
            // This has to come before the column checks, since ALTER TABLE needs the table to
            // exist. On a fresh database the script already creates every column, so each
            // AddColumnIfMissing below finds its column and returns without altering anything. On
            // an older Bills table that lacks CustomDays, the probe counts 0 and the column is
            // added.
            CreateTables(conn, tx);

            // Columns added after a table first shipped. CREATE TABLE IF NOT EXISTS is a
            // no-op against an existing table, so a new column has to be added explicitly
            // for a database that predates it.
            AddColumnIfMissing(conn, tx, "Bills", "CustomDays", "TEXT NOT NULL DEFAULT ''");
            // The two BucketCommitments columns are checked one at a time, so a database that
            // already has Symbol but not Shares gains only Shares. Each definition carries a
            // DEFAULT because SQLite rejects adding a NOT NULL column without a non-null default,
            // and that default is what every existing row receives.
            AddColumnIfMissing(conn, tx, "BucketCommitments", "Symbol", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfMissing(conn, tx, "BucketCommitments", "Shares", "REAL NOT NULL DEFAULT 0");
        }

        /// <summary>
        /// PRAGMA table_info is the whole vocabulary here because SQLite has no
        /// ADD COLUMN IF NOT EXISTS, and guessing from the error text would be worse.
        /// </summary>
        private static void AddColumnIfMissing(
            SqliteConnection conn, SqliteTransaction tx, string table, string column, string definition)
        {
            // The probe is disposed at the end of this block, before the ALTER command is created,
            // so the two commands are never open at the same time.
            using (SqliteCommand probe = conn.CreateCommand())
            {
                // Microsoft.Data.Sqlite will not run a command on a connection with an open
                // transaction unless the command is enlisted in it, so each command here takes the
                // caller's transaction.
                probe.Transaction = tx;
                // The table name is written into the SQL text, while the column name is bound as
                // $c below. Every call in this file passes a table name written as a literal in
                // Apply.
                probe.CommandText = "SELECT COUNT(*) FROM pragma_table_info('" + table + "') WHERE name = $c;";
                probe.Parameters.AddWithValue("$c", column);
                // COUNT(*) always returns exactly one row, so the scalar is never null, and
                // Microsoft.Data.Sqlite reports an SQLite integer as a long. Any count above zero
                // means the column already exists.
                if ((long)probe.ExecuteScalar()! > 0)
                {
                    // Returning here is what makes repeated runs a no-op: without this check, a
                    // second ALTER for the same column would fail with a duplicate-column error
                    // and abort the caller's transaction.
                    return;
                }
            }
            // This is reached only when the probe counted zero. The column name and its definition
            // are written straight into the statement text, as ALTER TABLE takes them.
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // For example, the call for Bills.CustomDays becomes: ALTER TABLE Bills ADD COLUMN
                // CustomDays TEXT NOT NULL DEFAULT ''; after it runs, every existing bill reads ''
                // in that column.
                cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// This single script holds seven CREATE TABLE statements plus their indexes. Every
        /// statement uses IF NOT EXISTS, so it leaves existing tables, their data and their indexes
        /// untouched. For the same reason, a table that already exists does not gain new columns
        /// from this script, which is why Apply adds them afterwards.
        /// </summary>
        private static void CreateTables(SqliteConnection conn, SqliteTransaction tx)
        {
            using var cmd = conn.CreateCommand();
            // This command is enlisted in the same transaction as the column probes, so all of
            // Apply's changes commit or roll back together.
            cmd.Transaction = tx;
            // The SQL comments travel with the statements to SQLite, which ignores them. Several
            // statements share this one command text, and ExecuteNonQuery runs them in order.
            cmd.CommandText = @"-- ---------------------------------------------------------------
--  Bills
-- ---------------------------------------------------------------
--  A due-dated obligation, and the user's decisions about one the detector found.
--
--  Detected recurring charges are NOT stored here. They are worked out from the
--  ledger on every scan, because a stored copy would go stale the moment a
--  subscription's price changed or it stopped arriving. A row appears here only
--  when the user has said something the ledger cannot: ""this is a bill and it is
--  due on the 4th"", ""call it Rent, not RENTCAFE 4471"", or ""stop reminding me"".
--  MatchKey is what ties such a decision back to the detected series.
CREATE TABLE IF NOT EXISTS Bills (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    Scope       TEXT    NOT NULL DEFAULT 'Personal',
    Name        TEXT    NOT NULL,

    -- SubscriptionDetector.NormalizeMerchant of the merchant this belongs to, or
    -- empty for a bill with no history behind it yet (a new lease, say).
    MatchKey    TEXT    NOT NULL DEFAULT '',

    Category    TEXT    NOT NULL DEFAULT '',
    Amount      REAL    NOT NULL DEFAULT 0,

    -- One of Services.Cadence, stored by name — the same vocabulary the subscription
    -- detector already speaks, so a confirmed series keeps its cadence unchanged.
    -- Two names are bills' own and no detector produces them: Once (""One time pay"") and
    -- Custom (""Custom days"", the days in CustomDays below).
    Cadence     TEXT    NOT NULL DEFAULT 'Monthly',

    -- A known due date. The rhythm runs from it in both directions, the same way
    -- PaydaySchedule.AnchorDate works, so no ""day of month"" column is needed and a
    -- fortnightly bill is expressible. For Once it is the one due date; for Custom,
    -- the earliest picked day, so a reader that ignores CustomDays still sees a real
    -- date.
    AnchorDate  TEXT    NOT NULL,

    AccountId   INTEGER REFERENCES Accounts(Id) ON DELETE SET NULL,
    IsAutoPay   INTEGER NOT NULL DEFAULT 0,

    -- ""Do not remind me about this one."" Kept rather than deleting the row, so the
    -- detector cannot re-propose it next month as though it were new.
    IsMuted     INTEGER NOT NULL DEFAULT 0,

    -- manual | confirmed. A confirmed bill started as a detected series the user
    -- accepted; the distinction is what lets the Bills page say where a row came from.
    Origin      TEXT    NOT NULL DEFAULT 'manual',

    Notes       TEXT    NOT NULL DEFAULT '',
    CreatedAt   TEXT    NOT NULL,

    -- The days a Custom bill falls on, and whether they come round again:
    -- 'Monthly:2026-10-01,2026-10-15', 'Yearly:…', 'Never:…'. The grammar is shared
    -- with the phone — see Models.CustomDaySchedule. '' for every other cadence.
    -- A database that predates it gains it in Apply, after this script.
    CustomDays  TEXT    NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_Bills_Scope ON Bills(Scope, IsMuted);

-- Partial for the same reason the ledger's is: only rows that actually carry a match
-- key should collapse together, and SQLite treats '' as equal but NULL as distinct.
CREATE UNIQUE INDEX IF NOT EXISTS UX_Bills_Match
    ON Bills(Scope, MatchKey) WHERE MatchKey <> '';

-- ---------------------------------------------------------------
--  Balance snapshots
-- ---------------------------------------------------------------
--  What an account was actually worth on a day.
--
--  The ledger says how much moved; only a statement, a sync or the user says how much
--  was there. Without anchors a net-worth line can be shaped correctly and wrong in
--  absolute terms by whatever the ledger is missing, which is a graph that looks
--  authoritative and is not.
CREATE TABLE IF NOT EXISTS BalanceSnapshots (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    AccountId INTEGER NOT NULL REFERENCES Accounts(Id) ON DELETE CASCADE,
    AsOf      TEXT    NOT NULL,          -- date only, yyyy-MM-dd
    Balance   REAL    NOT NULL,          -- stored the way Accounts.Balance is: debt positive
    Source    TEXT    NOT NULL DEFAULT 'manual',  -- manual | sync | statement
    CreatedAt TEXT    NOT NULL
);
-- One reading per account per day. A second sync on the same day corrects the first
-- rather than adding a second point at the same x.
CREATE UNIQUE INDEX IF NOT EXISTS UX_BalanceSnapshots_Day
    ON BalanceSnapshots(AccountId, AsOf);
CREATE INDEX IF NOT EXISTS IX_BalanceSnapshots_AsOf ON BalanceSnapshots(AsOf);

-- ---------------------------------------------------------------
--  Paycheck allocations
-- ---------------------------------------------------------------
--  Where one paycheck goes, decided before it lands.
--
--  A monthly budget answers ""how much may I spend on this in a month"". It does not
--  answer ""the rent is due on the 1st and I am paid on the 5th"", which is the question
--  somebody paid fortnightly actually has. These rows are that answer, and like the
--  planner's blocks they are a plan: allocating money does not move it.
CREATE TABLE IF NOT EXISTS PaycheckAllocations (
    Id         INTEGER PRIMARY KEY AUTOINCREMENT,
    Scope      TEXT    NOT NULL DEFAULT 'Personal',

    -- Empty means ""every paycheck on this set of books"". Otherwise it matches one
    -- PaydaySchedule.Source, so a household with two incomes can split them.
    Source     TEXT    NOT NULL DEFAULT '',

    TargetKind TEXT    NOT NULL,              -- Category | Goal | Savings | Debt
    Target     TEXT    NOT NULL DEFAULT '',   -- category name, goal id, or account id

    Mode       TEXT    NOT NULL DEFAULT 'Amount',  -- Amount | Percent
    Value      REAL    NOT NULL DEFAULT 0,

    SortOrder  INTEGER NOT NULL DEFAULT 0,
    CreatedAt  TEXT    NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_PaycheckAllocations_Scope
    ON PaycheckAllocations(Scope, Source, SortOrder);

-- ---------------------------------------------------------------
--  Alert rules
-- ---------------------------------------------------------------
--  Which alerts to raise, and at what threshold. One row per kind per set of books.
CREATE TABLE IF NOT EXISTS AlertRules (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    Scope     TEXT    NOT NULL DEFAULT 'Personal',
    Kind      TEXT    NOT NULL,               -- one of Models.AlertKinds, by name
    IsEnabled INTEGER NOT NULL DEFAULT 1,
    Threshold REAL    NOT NULL DEFAULT 0,     -- meaning depends on the kind
    CreatedAt TEXT    NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS UX_AlertRules_Kind ON AlertRules(Scope, Kind);

-- ---------------------------------------------------------------
--  Alerts
-- ---------------------------------------------------------------
--  One thing the app noticed and thinks is worth saying.
CREATE TABLE IF NOT EXISTS Alerts (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    Scope       TEXT    NOT NULL DEFAULT 'Personal',
    Kind        TEXT    NOT NULL,
    Severity    TEXT    NOT NULL DEFAULT 'Notice',   -- Notice | Warning | Urgent

    -- Stable per OCCURRENCE, not per condition: 'bill.due:netflix:2026-08-14'.
    --
    -- This is the whole reason alerts can be evaluated on every launch without
    -- stacking. Keying on the condition alone would mean one Netflix reminder ever;
    -- keying on the moment of evaluation would mean a new one every time the app
    -- opened. The occurrence is the thing the user is actually being told about.
    AlertKey    TEXT    NOT NULL,

    Title       TEXT    NOT NULL,
    Body        TEXT    NOT NULL DEFAULT '',
    Amount      REAL,
    DueOn       TEXT,

    -- The navigation section this alert is about, so it can be acted on rather than
    -- merely read.
    Route       TEXT    NOT NULL DEFAULT '',

    RaisedAt    TEXT    NOT NULL,
    ReadAt      TEXT,
    DismissedAt TEXT,

    -- Set when the condition stopped being true — the balance recovered, the bill was
    -- paid. Distinct from dismissal: one is the app changing its mind, the other is
    -- the user telling it to be quiet, and conflating them would let a resolved alert
    -- re-raise itself forever.
    ResolvedAt  TEXT
);
CREATE UNIQUE INDEX IF NOT EXISTS UX_Alerts_Key ON Alerts(AlertKey);
CREATE INDEX IF NOT EXISTS IX_Alerts_Open ON Alerts(DismissedAt, RaisedAt);

-- ---------------------------------------------------------------
--  Budget buckets: commitments and payments
-- ---------------------------------------------------------------
--  The phone's Budget page has ten fixed buckets, keyed by id: housing, groceries,
--  utilities, insurance, subscriptions, transportation, debtPayoff, emergencyFund,
--  fun, investment. A commitment is the user's own note that money is set aside for
--  one and where it sits (""$150 for rent, in my checking account""); a payment is the
--  user checking a bucket's due date off (""I paid it"").
--
--  Neither moves money and neither is a ledger row. Same rule as the rest of this
--  file: no total anywhere counts them as spending or income. This desktop has no page
--  for them yet; it keeps them and carries them between devices, so a phone that is
--  replaced does not take them with it.
--
--  The shape is the phone's, column for column. No UNIQUE index beyond sync's Uuid:
--  two devices may check off the same date, a duplicate is harmless, and a unique
--  index would make the second device's pull fail on it. Bank is a text id and
--  Location is the user's words, so neither is a reference for sync to translate.
CREATE TABLE IF NOT EXISTS BucketCommitments (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    Scope       TEXT    NOT NULL DEFAULT 'Personal',
    Bank        TEXT    NOT NULL,              -- a bucket id from the list above
    Amount      REAL    NOT NULL DEFAULT 0,    -- positive: what the user says they set aside
    Location    TEXT    NOT NULL DEFAULT '',   -- where it sits, in the user's words (an account's name at the time, ""Cash"", ...)
    CommittedOn TEXT    NOT NULL,              -- yyyy-MM-dd, the day they set it aside
    DueOn       TEXT    NOT NULL DEFAULT '',   -- the bucket due date it counts toward (yyyy-MM-dd), or '' = the month of CommittedOn
    Note        TEXT    NOT NULL DEFAULT '',
    CreatedAt   TEXT    NOT NULL,
    -- The holding the money sits in when it is invested: a claim on the portfolio, sold
    -- when the bucket falls due. '' for money in an account or in cash. Added after the
    -- table first shipped, so a database that predates it gains it in Apply.
    Symbol      TEXT    NOT NULL DEFAULT '',
    -- For a goal's claim on the portfolio (Bank is 'goal:' and the goal's Uuid): the shares
    -- of Symbol that are the goal's, worth what the market says each day. 0 for a bucket's
    -- dollars. Added in Apply for a database that predates it, as Symbol was.
    Shares      REAL    NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS IX_BucketCommitments_Bank ON BucketCommitments(Scope, Bank, CommittedOn);

CREATE TABLE IF NOT EXISTS BucketPayments (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    Scope     TEXT    NOT NULL DEFAULT 'Personal',
    Bank      TEXT    NOT NULL,
    DueOn     TEXT    NOT NULL,                -- the due date checked off, yyyy-MM-dd
    PaidOn    TEXT    NOT NULL,                -- the day the user said so, yyyy-MM-dd
    Amount    REAL    NOT NULL DEFAULT 0,      -- what was due, for the history line
    Note      TEXT    NOT NULL DEFAULT '',
    CreatedAt TEXT    NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_BucketPayments_Bank ON BucketPayments(Scope, Bank, DueOn);";
            // The script runs in order, so an error in a later statement throws after the earlier
            // tables have already been created inside the transaction. Whether those earlier
            // tables remain then depends on the caller's rollback.
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// This lists six of the seven tables the script creates; Alerts is the one it leaves out.
        /// The names are spelled exactly as in the CREATE statements above, so any table rename
        /// there has to be made here as well.
        /// </summary>
        public static readonly string[] SyncedTables =
        {
            "Bills", "BalanceSnapshots", "PaycheckAllocations", "AlertRules", "BucketCommitments", "BucketPayments"
        };
    }
}
