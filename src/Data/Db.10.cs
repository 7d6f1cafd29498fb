/*
 * Creates and upgrades the SQLite schema and stores calculator scenario snapshots in it. Every
 * public method gets its own connection from Open, which switches on foreign-key enforcement, runs
 * a single command or transaction on it, and disposes it before returning. Scenario rows are
 * written by SaveScenario and turned back into objects by ReadScenario, which parses the Inputs
 * text and the CreatedAt timestamp. SaveScenario and GetBaselineScenario work together to keep at
 * most one baseline per scope and kind. Init uses "if not exists" statements and column additions
 * throughout, so it can be run against a new file or an existing one.
 */
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using CynoVo.Models;
using CynoVo.Services.Calculators;

namespace CynoVo.Data;

public partial class Db(string dbFile)
{
    /// <summary>
    /// Built once from the primary-constructor file path. Each Open call makes a new connection to
    /// this same file, so no connection is shared between methods.
    /// </summary>
    private readonly string _connString = $"Data Source={dbFile}";

    /// <summary>Scenario snapshots, baseline first and then by name. Optionally narrowed to one kind or
    /// one scope — every calculator wants exactly its own scope's history.</summary>
    public List<Models.Scenario> GetScenarios(string? scope = null, string? kind = null)
    {
        // The connection and command are disposed when the method returns, after the reader has
        // been drained into the list.
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Only the filters that were supplied become conditions, and a null argument puts no limit
        // on its column. For example, scope "Personal" with kind null gives "SELECT * FROM
        // Scenarios WHERE Scope = $s ORDER BY ...". With both null there is no WHERE clause and
        // every row is returned.
        var where = new List<string>();
        if (scope is not null) where.Add("Scope = $s");
        if (kind is not null) where.Add("Kind = $k");
        // IsBaseline DESC sorts rows flagged 1 ahead of rows flagged 0, so a baseline comes first.
        // The rest are ordered by name under SQLite's NOCASE collation, which folds only ASCII
        // letters. The values are bound as parameters and never spliced into the SQL text.
        cmd.CommandText = "SELECT * FROM Scenarios" + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + " ORDER BY IsBaseline DESC, Name COLLATE NOCASE;";
        // Each parameter is added under the same condition that put its placeholder into the WHERE
        // clause, so the SQL and its bindings always match.
        if (scope is not null) cmd.Parameters.AddWithValue("$s", scope);
        if (kind is not null) cmd.Parameters.AddWithValue("$k", kind);
        // Each row goes through ReadScenario. When nothing matches, the result is an empty list,
        // not null.
        using var r = cmd.ExecuteReader();
        var list = new List<Models.Scenario>();
        while (r.Read()) list.Add(ReadScenario(r));
        return list;
    }

    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    public Models.Scenario? GetScenario(long id)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // LIMIT 1 means at most one row is read, whatever the data holds.
        cmd.CommandText = "SELECT * FROM Scenarios WHERE Id = $id LIMIT 1;";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadScenario(r) : null;
    }

    /// <summary>Insert or update. Marking one scenario the baseline clears the flag
    /// from its peers — there is only ever one baseline per scope per kind.</summary>
    public long SaveScenario(Models.Scenario s)
    {
        // The transaction groups clearing the peers' baseline flag with writing this row. If
        // anything throws before Commit, the transaction is disposed uncommitted and rolled back,
        // so the old baseline keeps its flag.
        using var c = Open();
        using var tx = c.BeginTransaction();
        // Peers are cleared only when this scenario is being saved as the baseline. Saving a
        // scenario with the flag off leaves the other rows untouched.
        if (s.IsBaseline)
        {
            using var clear = c.CreateCommand();
            // Microsoft.Data.Sqlite rejects a command run on a connection with a pending
            // transaction unless the command is enlisted in that transaction.
            clear.Transaction = tx;
            // Id <> $id stops the row from clearing its own flag. A new scenario still has Id 0,
            // so every row in the same scope and kind is cleared. For example, with rows 3 and 7
            // in one scope and kind and row 7 saved as baseline, only row 3 is set to 0.
            clear.CommandText = "UPDATE Scenarios SET IsBaseline = 0 WHERE Scope = $scope AND Kind = $kind AND Id <> $id;";
            clear.Parameters.AddWithValue("$scope", s.Scope);
            clear.Parameters.AddWithValue("$kind", s.Kind);
            clear.Parameters.AddWithValue("$id", s.Id);
            clear.ExecuteNonQuery();
        }
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // An Id of 0 marks an unsaved scenario. That branch inserts the row and selects
        // last_insert_rowid() so ExecuteScalar returns the new key. Any other Id updates that row
        // and selects $id back. The UPDATE leaves CreatedAt out, so the original creation time
        // stays even though $created is still bound.
        cmd.CommandText = s.Id == 0
            ? """
              INSERT INTO Scenarios (Scope, Kind, Name, Inputs, IsBaseline, Notes, CreatedAt)
              VALUES ($scope, $kind, $name, $inputs, $baseline, $notes, $created);
              SELECT last_insert_rowid();
              """
            : """
              UPDATE Scenarios SET Scope = $scope, Kind = $kind, Name = $name, Inputs = $inputs,
                     IsBaseline = $baseline, Notes = $notes
               WHERE Id = $id;
              SELECT $id;
              """;
        cmd.Parameters.AddWithValue("$scope", s.Scope);
        cmd.Parameters.AddWithValue("$kind", s.Kind);
        cmd.Parameters.AddWithValue("$name", s.Name);
        // Inputs are stored as text. ReadScenario turns them back into an object with
        // ScenarioInputs.Parse, so the two formats must stay in step.
        cmd.Parameters.AddWithValue("$inputs", s.Inputs.Serialize());
        // The flag is stored as the integer 0 or 1. ReadScenario treats any nonzero value as true.
        cmd.Parameters.AddWithValue("$baseline", s.IsBaseline ? 1 : 0);
        cmd.Parameters.AddWithValue("$notes", s.Notes);
        // Written with Iso and read back with ParseIso, so these two helpers must agree on the
        // format.
        cmd.Parameters.AddWithValue("$created", Iso(s.CreatedAt));
        cmd.Parameters.AddWithValue("$id", s.Id);
        // SQLite returns integers as Int64, hence the cast to long. The id is written back onto
        // the caller's object, so saving the same object again takes the UPDATE branch instead of
        // inserting a duplicate.
        s.Id = (long)cmd.ExecuteScalar()!;
        // Nothing is visible to other connections until this commit, including the cleared flags
        // on the peer rows.
        tx.Commit();
        return s.Id;
    }

    /// <summary>
    /// Deletes through the shared Exec helper, passing the id. Deleting the baseline promotes no
    /// other row, so GetBaselineScenario returns null for that scope and kind afterwards.
    /// </summary>
    public void DeleteScenario(long id) => Exec("DELETE FROM Scenarios WHERE Id = $id;", id);

    /// <summary>
    /// Narrows to one scope and kind and takes the first flagged row, which the baseline-first
    /// ordering puts at the top. Returns null when that pair has no baseline.
    /// </summary>
    public Models.Scenario? GetBaselineScenario(string scope, string kind) =>
        GetScenarios(scope, kind).FirstOrDefault(s => s.IsBaseline);

    /// <summary>
    /// Each column is found by name through GetOrdinal, so the column order that SELECT * produces
    /// does not matter. A column missing from the table fails here when it is read.
    /// </summary>
    private static Models.Scenario ReadScenario(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("Id")),
        Scope = r.GetString(r.GetOrdinal("Scope")),
        Kind = r.GetString(r.GetOrdinal("Kind")),
        Name = r.GetString(r.GetOrdinal("Name")),
        Inputs = ScenarioInputs.Parse(r.GetString(r.GetOrdinal("Inputs"))),
        IsBaseline = r.GetInt64(r.GetOrdinal("IsBaseline")) != 0,
        Notes = r.GetString(r.GetOrdinal("Notes")),
        CreatedAt = ParseIso(r.GetString(r.GetOrdinal("CreatedAt"))),
    };

    /// <summary>
    /// SQLite keeps the foreign_keys setting per connection, and its default is off, so every new
    /// connection must turn it on. Without it, the REFERENCES and ON DELETE CASCADE clauses in Init
    /// would not be enforced. The caller owns the returned connection and must dispose it.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA foreign_keys = ON;";
        cmd.ExecuteNonQuery();
        return conn;
    }

    /// <summary>
    /// Can be run on every start. Each step either creates only what is absent or adds columns that
    /// are not already present.
    /// </summary>
    public void Init()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // A single batch creates the base tables and indexes. CREATE TABLE IF NOT EXISTS skips a
        // table that already exists and does not change its columns, which is why later columns
        // are added separately below.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS Receipts (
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
            -- "never looked at", which is what lets the proofreader tell an unchecked scan from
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
            );
            """;
        // Runs every statement in the batch through one call on this connection.
        cmd.ExecuteNonQuery();
        // These columns are missing from the CREATE statements above, so they are added to both
        // fresh and older files. SQLite's ADD COLUMN requires a non-null default for any NOT NULL
        // column, which is why each of those columns carries a DEFAULT.
        AddColumnIfMissing(conn, "Receipts", "Scope", "TEXT NOT NULL DEFAULT 'Personal'");
        AddColumnIfMissing(conn, "Receipts", "CardId", "INTEGER");
        AddColumnIfMissing(conn, "Receipts", "Tags", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(conn, "Receipts", "CustomFields", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(conn, "Receipts", "Category", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(conn, "MerchantRules", "Category", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(conn, "Goals", "Why", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(conn, "Goals", "Stakes", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(conn, "Goals", "MonthlyPlan", "REAL NOT NULL DEFAULT 0");
        AddColumnIfMissing(conn, "Incomes", "Tags", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(conn, "Incomes", "CustomFields", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(conn, "Statements", "Category", "TEXT NOT NULL DEFAULT ''");
        // StatementId and SourceRef must exist before the unique index below refers to SourceRef,
        // so these lines must come before it.
        AddColumnIfMissing(conn, "AssetTransactions", "StatementId", "INTEGER");
        AddColumnIfMissing(conn, "AssetTransactions", "SourceRef", "TEXT");
        AddColumnIfMissing(conn, "Items", "ParentItemId", "INTEGER");
        AddColumnIfMissing(conn, "Items", "Scope", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(conn, "Items", "CustomCategoryId", "INTEGER");
        AddColumnIfMissing(conn, "ErrandStops", "Lat", "REAL");
        AddColumnIfMissing(conn, "ErrandStops", "Lon", "REAL");
        using (var uz = conn.CreateCommand())
        {
            // A partial unique index: rows whose SourceRef is NULL are left out of the index. Any
            // number of trades can therefore lack a reference, while each non-null SourceRef can
            // appear only once.
            uz.CommandText = """
                CREATE UNIQUE INDEX IF NOT EXISTS UX_AssetTx_SourceRef
                    ON AssetTransactions(SourceRef) WHERE SourceRef IS NOT NULL;
                """;
            uz.ExecuteNonQuery();
        }
        using (var vendor = conn.CreateCommand())
        {
            // Created as a separate batch after the column migrations. LearnedItems has a
            // composite key of vendor and name, so a name can have only one row per vendor.
            vendor.CommandText = """
                CREATE TABLE IF NOT EXISTS VendorAliases (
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
                );
                """;
            vendor.ExecuteNonQuery();
        }
        // Runs after every table above exists, on the same connection, and before the schema
        // modules below.
        SeedItemCategories(conn);
        SeedDocTypes(conn);
        // Runs after the Tags tables and the added Tags columns on Receipts and Incomes exist.
        MigrateCommaTags(conn);
        // Each schema module runs in its own transaction and commits before the next one starts.
        // If a later module throws, the earlier ones stay applied and the exception leaves Init.
        // SyncSchema is given only the connection, with no transaction.
        using (var tx = conn.BeginTransaction()) { LedgerSchema.Apply(conn, tx); tx.Commit(); }
        using (var tx = conn.BeginTransaction()) { PlanningSchema.Apply(conn, tx); tx.Commit(); }
        using (var tx = conn.BeginTransaction()) { CalculatorSchema.Apply(conn, tx); tx.Commit(); }
        SyncSchema.Apply(conn);
    }
}
