using CynoVo.Models.Sync;
using Microsoft.Data.Sqlite;

namespace CynoVo.Data;

/// <summary>
/// Creates and migrates the SQLite schema the app reads and writes.
/// </summary>
public partial class Db
{
    /// <summary>
    /// Runs at every start against a database that may be new or from any earlier schema. Every
    /// statement in this method uses IF NOT EXISTS or AddColumnIfMissing, so rerunning them on an
    /// up-to-date file changes nothing.
    /// </summary>
    public void Init()
    {
        using var conn = Open();
        // WAL so the DB cannot be corrupted by a crash or a hard power-off. No
        // synchronous backup: no writes-per-second requirement, and the extra
        // durability of synchronous=FULL costs 30-150 ms per commit, i.e. seconds
        // across a ~30-field inference transaction. PRAGMA does not belong in a
        // transaction, so this runs on its own.
        using (var wal = conn.CreateCommand())
        {
            wal.CommandText = "PRAGMA journal_mode = WAL;";
            wal.ExecuteNonQuery();
        }
        using var cmd = conn.CreateCommand();
        // CREATE TABLE IF NOT EXISTS never touches a table that already exists, so a column added
        // to this text reaches only new databases; existing ones get it only through an
        // AddColumnIfMissing call below. No transaction is open here, so each statement commits on
        // its own. A failure part-way leaves the earlier tables in place, and the next start
        // creates the rest.
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS Receipts (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    Store         TEXT NOT NULL,
    PurchasedAt   TEXT NOT NULL,
    Subtotal      REAL,
    Tax           REAL,
    Total         REAL NOT NULL,
    PaymentMethod TEXT,
    CardLast4     TEXT,
    ImagePath     TEXT,
    RawText       TEXT,
    CreatedAt     TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS Items (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    ReceiptId INTEGER NOT NULL REFERENCES Receipts(Id) ON DELETE CASCADE,
    Name      TEXT NOT NULL,
    Quantity  REAL NOT NULL DEFAULT 1,
    UnitPrice REAL,
    LineTotal REAL NOT NULL,
    Category  TEXT
);
CREATE INDEX IF NOT EXISTS IX_Receipts_PurchasedAt ON Receipts(PurchasedAt);
CREATE INDEX IF NOT EXISTS IX_Items_ReceiptId ON Items(ReceiptId);
CREATE TABLE IF NOT EXISTS Incomes (
    Id                INTEGER PRIMARY KEY AUTOINCREMENT,
    Source            TEXT NOT NULL,
    DocType           TEXT NOT NULL,
    ReceivedAt        TEXT NOT NULL,
    Gross             REAL,
    Net               REAL NOT NULL,
    TaxFederal        REAL,
    TaxState          REAL,
    TaxSocialSecurity REAL,
    TaxMedicare       REAL,
    TaxOther          REAL,
    Scope             TEXT NOT NULL DEFAULT 'Personal',
    ImagePath         TEXT,
    RawText           TEXT,
    CreatedAt         TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS Cards (
    Id             INTEGER PRIMARY KEY AUTOINCREMENT,
    Nickname       TEXT NOT NULL,
    Bank           TEXT NOT NULL,
    Network        TEXT NOT NULL,
    CardType       TEXT NOT NULL,
    Last4          TEXT NOT NULL,
    CreditLimit    REAL,
    RewardsProgram TEXT,
    BaseRate       REAL NOT NULL DEFAULT 1,
    DiningRate     REAL,
    GroceryRate    REAL,
    GasRate        REAL,
    TravelRate     REAL,
    Notes          TEXT,
    CreatedAt      TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS ClassifierTokens (
    Token   TEXT NOT NULL,
    DocType TEXT NOT NULL,
    Count   INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (Token, DocType)
);
CREATE TABLE IF NOT EXISTS MerchantRules (
    Merchant TEXT PRIMARY KEY,
    Scope    TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS Settings (
    Key   TEXT PRIMARY KEY,
    Value TEXT NOT NULL
);
-- One row per tile on a customised dashboard. Rows rather than a JSON blob in
-- Settings: a layout is a list that gets reordered constantly, and reordering a blob
-- means rewriting all of it on every drag.
CREATE TABLE IF NOT EXISTS WidgetTiles (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    Scope       TEXT NOT NULL DEFAULT 'Personal',
    PrefabId    TEXT NOT NULL DEFAULT '',
    Title       TEXT NOT NULL DEFAULT '',
    Visual      TEXT NOT NULL DEFAULT 'StatCard',
    MetricId    TEXT NOT NULL DEFAULT '',
    Timeframe   TEXT NOT NULL DEFAULT '30d',
    Width       INTEGER NOT NULL DEFAULT 1,
    Height      INTEGER NOT NULL DEFAULT 1,
    SortOrder   INTEGER NOT NULL DEFAULT 0,
    NumbersOnly INTEGER NOT NULL DEFAULT 0,
    PageKey     TEXT NOT NULL DEFAULT '',
    Kind        TEXT NOT NULL DEFAULT 'Metric',
    ContentKey  TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS ShoppingItems (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    Name      TEXT NOT NULL,
    Quantity  REAL NOT NULL DEFAULT 1,
    Done      INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS GasStations (
    Id             INTEGER PRIMARY KEY AUTOINCREMENT,
    Brand          TEXT NOT NULL,
    Name           TEXT NOT NULL,
    Zip            TEXT NOT NULL,
    PricePerGal    REAL NOT NULL DEFAULT 0,
    PriceUpdatedAt TEXT,
    Program        TEXT,
    DiscountCents  REAL NOT NULL DEFAULT 0,
    Notes          TEXT
);
CREATE TABLE IF NOT EXISTS GeoCache (
    Key       TEXT PRIMARY KEY,
    Json      TEXT NOT NULL,
    FetchedAt TEXT NOT NULL
);
-- Hand-written planner blocks: what the user says was or will be spent, per day and
-- category. A planning layer only — nothing here enters the ledger or the totals
-- outside the planner. One block per (Scope, Date, Category).
CREATE TABLE IF NOT EXISTS PlannerEntries (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    Scope     TEXT NOT NULL DEFAULT 'Personal',
    Date      TEXT NOT NULL,
    Category  TEXT NOT NULL,
    Amount    REAL NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS IX_PlannerEntries_Cell
    ON PlannerEntries(Scope, Date, Category);
-- When each income source pays, by the user's own word. Feeds the planner's income
-- forecast; never invents an amount — those come from the source's own history.
CREATE TABLE IF NOT EXISTS PaydaySchedules (
    Id         INTEGER PRIMARY KEY AUTOINCREMENT,
    Scope      TEXT NOT NULL DEFAULT 'Personal',
    Source     TEXT NOT NULL,
    Cadence    TEXT NOT NULL,
    AnchorDate TEXT NOT NULL,
    CreatedAt  TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS IX_PaydaySchedules_Source
    ON PaydaySchedules(Scope, Source);
-- Every attempt the app makes to reach the outside world, allowed or refused.
-- Local on purpose: an audit of what left the device that itself left the device
-- would be a joke at the user's expense.
CREATE TABLE IF NOT EXISTS ConnectionEvents (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    At        TEXT NOT NULL,
    Connector TEXT NOT NULL,
    Host      TEXT NOT NULL DEFAULT '',
    Outcome   TEXT NOT NULL,
    Detail    TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS Tags (
    Id       INTEGER PRIMARY KEY AUTOINCREMENT,
    Name     TEXT NOT NULL,
    ParentId INTEGER REFERENCES Tags(Id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS FieldDefs (
    Id       INTEGER PRIMARY KEY AUTOINCREMENT,
    Name     TEXT NOT NULL,
    ParentId INTEGER REFERENCES FieldDefs(Id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS DocTags (
    DocKind TEXT NOT NULL,
    DocId   INTEGER NOT NULL,
    TagId   INTEGER NOT NULL REFERENCES Tags(Id) ON DELETE CASCADE,
    PRIMARY KEY (DocKind, DocId, TagId)
);
CREATE TABLE IF NOT EXISTS DocFields (
    DocKind TEXT NOT NULL,
    DocId   INTEGER NOT NULL,
    FieldId INTEGER NOT NULL REFERENCES FieldDefs(Id) ON DELETE CASCADE,
    Value   TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (DocKind, DocId, FieldId)
);
CREATE TABLE IF NOT EXISTS Entities (
    Id      INTEGER PRIMARY KEY AUTOINCREMENT,
    Name    TEXT NOT NULL,
    Kind    TEXT NOT NULL DEFAULT 'Merchant',
    Address TEXT NOT NULL DEFAULT '',
    Notes   TEXT NOT NULL DEFAULT '',
    Status  TEXT NOT NULL DEFAULT 'Suggested'
);
CREATE TABLE IF NOT EXISTS ItemCategories (
    Id       INTEGER PRIMARY KEY AUTOINCREMENT,
    Name     TEXT NOT NULL,
    ParentId INTEGER REFERENCES ItemCategories(Id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS DocTypes (
    Id   INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS CategoryRules (
    CategoryId INTEGER NOT NULL REFERENCES ItemCategories(Id) ON DELETE CASCADE,
    TagId      INTEGER NOT NULL REFERENCES Tags(Id) ON DELETE CASCADE,
    PRIMARY KEY (CategoryId, TagId)
);
CREATE TABLE IF NOT EXISTS ErrandStops (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    Label     TEXT NOT NULL,
    Address   TEXT,
    SortOrder INTEGER NOT NULL DEFAULT 0,
    Done      INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS AssetTransactions (
    Id         INTEGER PRIMARY KEY AUTOINCREMENT,
    Scope      TEXT NOT NULL DEFAULT 'Personal',
    AssetClass TEXT NOT NULL DEFAULT 'Stock',
    Symbol     TEXT NOT NULL,
    Name       TEXT NOT NULL DEFAULT '',
    Sector     TEXT NOT NULL DEFAULT '',
    Action     TEXT NOT NULL DEFAULT 'Buy',
    Quantity   REAL NOT NULL DEFAULT 1,
    Price      REAL NOT NULL DEFAULT 0,
    Fees       REAL NOT NULL DEFAULT 0,
    At         TEXT NOT NULL,
    Notes      TEXT NOT NULL DEFAULT ''
);
-- A statement is a filing card for a document from an institution. Its numbers are
-- NOT copied onto it: the transactions it contained live in LedgerEntries and its
-- trades live in AssetTransactions, so nothing is counted twice.
CREATE TABLE IF NOT EXISTS Statements (
    Id             INTEGER PRIMARY KEY AUTOINCREMENT,
    Institution    TEXT NOT NULL,
    Kind           TEXT NOT NULL DEFAULT 'Bank statement',
    AccountLabel   TEXT NOT NULL DEFAULT '',
    AccountLast4   TEXT,
    PeriodStart    TEXT,
    PeriodEnd      TEXT,
    StatementDate  TEXT NOT NULL,
    OpeningBalance REAL,
    ClosingBalance REAL,
    PortfolioValue REAL,
    Currency       TEXT NOT NULL DEFAULT 'USD',
    Scope          TEXT NOT NULL DEFAULT 'Personal',
    ImagePath      TEXT,
    RawText        TEXT,
    SourceFile     TEXT NOT NULL DEFAULT '',
    Tags           TEXT NOT NULL DEFAULT '',
    CustomFields   TEXT NOT NULL DEFAULT '',
    LedgerCount    INTEGER NOT NULL DEFAULT 0,
    TradeCount     INTEGER NOT NULL DEFAULT 0,
    CreatedAt      TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_Statements_Date ON Statements(StatementDate);
CREATE INDEX IF NOT EXISTS IX_Statements_Institution ON Statements(Institution);

-- Two documents describing one movement of money: a scanned receipt and the bank
-- line that actually paid for it. Rejected pairs are kept, not deleted, so the
-- matcher cannot propose the same wrong pair again next time it runs.
CREATE TABLE IF NOT EXISTS DocumentLinks (
    Id           INTEGER PRIMARY KEY AUTOINCREMENT,
    LeftKind     TEXT    NOT NULL,
    LeftId       INTEGER NOT NULL,
    RightKind    TEXT    NOT NULL,
    RightId      INTEGER NOT NULL,
    Status       TEXT    NOT NULL DEFAULT 'proposed',
    Score        REAL    NOT NULL DEFAULT 0,
    Reason       TEXT    NOT NULL DEFAULT '',
    SecondsApart INTEGER NOT NULL DEFAULT 0,
    AmountDelta  REAL    NOT NULL DEFAULT 0,
    DetectedAt   TEXT    NOT NULL,
    DecidedAt    TEXT
);
CREATE UNIQUE INDEX IF NOT EXISTS UX_DocumentLinks_Pair
    ON DocumentLinks(LeftKind, LeftId, RightKind, RightId);
CREATE INDEX IF NOT EXISTS IX_DocumentLinks_Status ON DocumentLinks(Status);
CREATE INDEX IF NOT EXISTS IX_DocumentLinks_Left  ON DocumentLinks(LeftKind, LeftId);
CREATE INDEX IF NOT EXISTS IX_DocumentLinks_Right ON DocumentLinks(RightKind, RightId);

-- One row per field the user has physically checked against the page. Absence means
-- ""never looked at"", which is what lets the proofreader tell an unchecked scan from
-- a verified one instead of assuming silence means correct.
CREATE TABLE IF NOT EXISTS DocVerifications (
    Id         INTEGER PRIMARY KEY AUTOINCREMENT,
    DocKind    TEXT    NOT NULL,
    DocId      INTEGER NOT NULL,
    Field      TEXT    NOT NULL,
    VerifiedAt TEXT    NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS UX_DocVerifications_Field
    ON DocVerifications(DocKind, DocId, Field);

CREATE TABLE IF NOT EXISTS PhysicalAssets (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    Scope         TEXT NOT NULL DEFAULT 'Personal',
    Name          TEXT NOT NULL,
    Category      TEXT NOT NULL DEFAULT '',
    RetailPrice   REAL NOT NULL DEFAULT 0,
    PurchasedAt   TEXT NOT NULL,
    PurchasedFrom TEXT NOT NULL DEFAULT '',
    Notes         TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS Budgets (
    Id           INTEGER PRIMARY KEY AUTOINCREMENT,
    Scope        TEXT NOT NULL DEFAULT 'Personal',
    Category     TEXT NOT NULL,
    MonthlyLimit REAL NOT NULL DEFAULT 0,
    Rollover     INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Goals (
    Id         INTEGER PRIMARY KEY AUTOINCREMENT,
    Scope      TEXT NOT NULL DEFAULT 'Personal',
    Name       TEXT NOT NULL,
    Icon       TEXT NOT NULL DEFAULT '🎯',
    Target     REAL NOT NULL DEFAULT 0,
    Saved      REAL NOT NULL DEFAULT 0,
    TargetDate TEXT,
    CreatedAt  TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS GoalCheckpoints (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    GoalId    INTEGER NOT NULL,
    Name      TEXT NOT NULL DEFAULT '',
    Amount    REAL NOT NULL DEFAULT 0,
    DueDate   TEXT,
    SortOrder INTEGER NOT NULL DEFAULT 0,
    ReachedAt TEXT
);
CREATE INDEX IF NOT EXISTS IxCheckpointGoal ON GoalCheckpoints(GoalId);
CREATE TABLE IF NOT EXISTS FundLocations (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    GoalId    INTEGER NOT NULL,
    Kind      TEXT NOT NULL DEFAULT 'Bank account',
    Name      TEXT NOT NULL DEFAULT '',
    Share     REAL NOT NULL DEFAULT 0,
    SortOrder INTEGER NOT NULL DEFAULT 0,
    Note      TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IxFundLocationGoal ON FundLocations(GoalId);
CREATE TABLE IF NOT EXISTS GoalContributions (
    Id     INTEGER PRIMARY KEY AUTOINCREMENT,
    GoalId INTEGER NOT NULL,
    Amount REAL NOT NULL DEFAULT 0,
    At     TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IxGoalContributionGoal ON GoalContributions(GoalId);
CREATE TABLE IF NOT EXISTS TransactionInstances (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    InstanceKey   TEXT NOT NULL UNIQUE,
    Scope         TEXT NOT NULL DEFAULT 'Personal',
    OccurredAt    TEXT NOT NULL,
    Amount        REAL NOT NULL DEFAULT 0,
    Merchant      TEXT NOT NULL DEFAULT '',
    Category      TEXT NOT NULL DEFAULT '',
    EvidenceCount INTEGER NOT NULL DEFAULT 1,
    Sources       TEXT NOT NULL DEFAULT '',
    CapturedAt    TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IxInstanceWhen ON TransactionInstances(OccurredAt);
CREATE TABLE IF NOT EXISTS Dashboards (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    Scope     TEXT NOT NULL DEFAULT 'Personal',
    Name      TEXT NOT NULL DEFAULT 'My dashboard',
    SortOrder INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS NetWorthPresets (
    Id                 INTEGER PRIMARY KEY AUTOINCREMENT,
    Scope              TEXT NOT NULL DEFAULT 'Personal',
    Name               TEXT NOT NULL,
    ExcludedAccounts   TEXT NOT NULL DEFAULT '',
    ExcludedComponents TEXT NOT NULL DEFAULT ''
);";
        cmd.ExecuteNonQuery();
        // Receipts gained a scope so banking rules can be dictated by a document, not
        // just by a statement. ALTER rather than recreate: receipts are the user's most
        // valuable and most numerous documents.
        AddColumnIfMissing(conn, "Receipts", "Scope", "TEXT NOT NULL DEFAULT 'Personal'");
        // ADD COLUMN fills existing rows with the column's default, and SQLite rejects NOT NULL
        // without a non-null default. That is why every NOT NULL column added here carries a
        // constant DEFAULT. Nullable columns such as CardId come in as NULL on every existing
        // receipt.
        AddColumnIfMissing(conn, "Receipts", "CardId", "INTEGER");
        AddColumnIfMissing(conn, "Receipts", "Tags", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(conn, "Receipts", "CustomFields", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(conn, "Receipts", "Category", "TEXT NOT NULL DEFAULT ''");
        // Existing merchant rules keep their Scope, and their Category starts as empty text.
        AddColumnIfMissing(conn, "MerchantRules", "Category", "TEXT NOT NULL DEFAULT ''");
        // The goal's intent: why it matters and what is at stake if it is missed. Plain
        // text, because a paragraph is the whole point — a number is not a reason to
        // keep going.
        AddColumnIfMissing(conn, "Goals", "Why", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(conn, "Goals", "Stakes", "TEXT NOT NULL DEFAULT ''");
        // Existing goals come in with a MonthlyPlan of 0.
        AddColumnIfMissing(conn, "Goals", "MonthlyPlan", "REAL NOT NULL DEFAULT 0");

        // Incomes get the same Tags and CustomFields text columns as Receipts, empty for every
        // existing row.
        AddColumnIfMissing(conn, "Incomes", "Tags", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(conn, "Incomes", "CustomFields", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(conn, "Statements", "Category", "TEXT NOT NULL DEFAULT ''");
        // A security trade can now be recorded straight against the statement that
        // contained it. Without this column a statement can own transactions but never
        // be shown doing so, which would make every trade look like it came from nowhere.
        AddColumnIfMissing(conn, "AssetTransactions", "StatementId", "INTEGER");
        // Nullable with no default, so trades recorded before this column have no SourceRef, and
        // the partial unique index below skips them.
        AddColumnIfMissing(conn, "AssetTransactions", "SourceRef", "TEXT");
        // A receipt's lines can now sit under a line — a pack of batteries containing
        // four batteries. Null means the line stands alone, which is every line recorded
        // before this existed.
        AddColumnIfMissing(conn, "Items", "ParentItemId", "INTEGER");
        // A line can be scoped apart from its receipt. Empty means it takes the
        // receipt's own scope, which is every line recorded before this existed.
        AddColumnIfMissing(conn, "Items", "Scope", "TEXT NOT NULL DEFAULT ''");
        // The user's own category for a line, chosen in breakdown mode. Separate from
        // Category, which is what the vendor's extractor wrote. Null means none chosen.
        AddColumnIfMissing(conn, "Items", "CustomCategoryId", "INTEGER");
        // A stop needs to say WHERE in order to be on a map. Both are nullable: a stop
        // typed with nothing but a label is still valid.
        AddColumnIfMissing(conn, "ErrandStops", "Lat", "REAL");
        AddColumnIfMissing(conn, "ErrandStops", "Lon", "REAL");
        // SourceRef is the only thing that stops the same PDF filing its share under two
        // different names. A unique INDEX rather than a constraint on the column, because
        // SQLite will not add one afterwards and most rows will simply never have one —
        // a partial index ignores the NULLs.
        using (var idx = conn.CreateCommand())
        {
            // This must stay after the AddColumnIfMissing that creates SourceRef. On a database
            // made before that column existed, moving it earlier fails with "no such column". If
            // two rows already share a non-null SourceRef, creating the index fails and Init
            // throws, so no schema group below is applied on that start.
            idx.CommandText = @"CREATE UNIQUE INDEX IF NOT EXISTS UX_AssetTx_SourceRef
    ON AssetTransactions(SourceRef) WHERE SourceRef IS NOT NULL;";
            idx.ExecuteNonQuery();
        }
        // Vendor aliases, per-vendor profiles and the line items learned per vendor.
        // Additive: nothing above is altered.
        using (var ls = conn.CreateCommand())
        {
            // Alias is the primary key, so each alias maps to exactly one vendor. LearnedItems
            // keeps one row per (Vendor, Name). A second sighting of the same name has to update
            // its row, because inserting it again fails on the key.
            ls.CommandText = @"CREATE TABLE IF NOT EXISTS VendorAliases (
    Alias  TEXT PRIMARY KEY,
    Vendor TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS VendorProfiles (
    Vendor      TEXT PRIMARY KEY,
    TaxRate     REAL,
    TaxSamples  INTEGER NOT NULL DEFAULT 0,
    TrainedDocs INTEGER NOT NULL DEFAULT 0,
    UpdatedAt   TEXT
);
CREATE TABLE IF NOT EXISTS LearnedItems (
    Vendor           TEXT NOT NULL,
    Name             TEXT NOT NULL,
    Category         TEXT,
    CustomCategoryId INTEGER,
    Scope            TEXT,
    Count            INTEGER NOT NULL DEFAULT 1,
    PRIMARY KEY (Vendor, Name)
);";
            ls.ExecuteNonQuery();
        }
        // Seeding runs only after every table above exists. A table is seeded only while it is
        // empty. A user who deletes every category or document type gets the starter set back on
        // the next start; deleting only some of them sticks.
        SeedItemCategories(conn);
        SeedDocTypes(conn);
        MigrateCommaTags(conn);
        // Each schema group commits before the next one starts. An exception inside Apply leaves
        // the using block without Commit, so disposing the transaction rolls back that group
        // alone. The exception then leaves Init, and no later group runs on this start.
        using (var ledgerTx = conn.BeginTransaction())
        {
            CynoVo.Data.LedgerSchema.Apply(conn, ledgerTx);
            ledgerTx.Commit();
        }
        // Its own transaction, because a failure here must roll back its own tables and
        // nothing the ledger did.
        using (var planTx = conn.BeginTransaction())
        {
            CynoVo.Data.PlanningSchema.Apply(conn, planTx);
            planTx.Commit();
        }
        // Its own transaction for the same reason as the planner's: a half-created
        // measurement schema must roll back alone. It runs at every start.
        using (var calcTx = conn.BeginTransaction())
        {
            CynoVo.Data.CalculatorSchema.Apply(conn, calcTx);
            calcTx.Commit();
        }
        // Its own call because SyncSchema opens its own transaction.
        SyncSchema.Apply(conn);
        // Last group; it runs only if every group above finished without throwing.
        using (var wdTx = conn.BeginTransaction())
        {
            CynoVo.Data.WatchdogSchema.Apply(conn, wdTx);
            wdTx.Commit();
        }
    }

    /// <summary>
    /// Fills DocTypes from SeedDocTypeNames, but only when the table has no rows at all. A table
    /// with any row, even one the user added, is left as it is.
    /// </summary>
    private static void SeedDocTypes(SqliteConnection conn)
    {
        using var count = conn.CreateCommand();
        count.CommandText = "SELECT COUNT(*) FROM DocTypes;";
        // COUNT(*) comes back as a 64-bit integer boxed as long, so this unboxing cast matches it.
        // Casting to int instead would throw InvalidCastException.
        if ((long)count.ExecuteScalar()! > 0) return;

        // The inserts share no transaction, so each one commits alone. If one fails, the rows
        // already written make the count non-zero, and later starts skip this seed.
        foreach (var name in SeedDocTypeNames)
        {
            using var cmd = conn.CreateCommand();
            // The name is bound as a parameter, so a name containing a quote is stored as written
            // instead of breaking the SQL.
            cmd.CommandText = "INSERT INTO DocTypes (Name) VALUES ($n);";
            cmd.Parameters.AddWithValue("$n", name);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Same once-on-empty rule as SeedDocTypes, fed from Categorizer.Categories.
    /// </summary>
    private static void SeedItemCategories(SqliteConnection conn)
    {
        using var count = conn.CreateCommand();
        count.CommandText = "SELECT COUNT(*) FROM ItemCategories;";
        if ((long)count.ExecuteScalar()! > 0) return;     // only seed on an empty table

        foreach (var name in CynoVo.Services.Categorizer.Categories)
        {
            using var cmd = conn.CreateCommand();
            // A NULL ParentId makes every seeded category a top-level entry.
            cmd.CommandText = "INSERT INTO ItemCategories (Name, ParentId) VALUES ($n, NULL);";
            cmd.Parameters.AddWithValue("$n", name);
            cmd.ExecuteNonQuery();
        }
    }
}
