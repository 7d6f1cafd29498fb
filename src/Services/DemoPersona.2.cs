using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// A realistic user walked end to end through every screen, built to be
/// used to document the app (image + video) and to stand in for a real
/// person during early QA.
///
/// Two independent seeds, on purpose:
///  - <see cref="SeedProfile"/> fills in <see cref="UserProfile"/> so the
///    onboarding chips, nudges, pulse and tips personalise. It only writes
///    the profile, a few settings and known names.
///  - <see cref="SeedEvidence"/> writes paperwork (receipts, a statement)
///    for transactions that already exist.
/// Both refuse to act on anything but a sandbox profile.
public static class DemoPersona
{
    /// Display identity for screenshots, badges and the video. Placeholder
    /// domains: the app never demands a real-looking email, and using one
    /// in a repo would be its own little trap.
    public const string Name = "Sam Goodwin";
    public const string Email = "sam.goodwin@example.com";
    public const string Business = "Goodwin Print Co.";

    /// Hard guard: this class must be incapable of writing a fabricated
    /// store into a live profile, no matter how it is reached.
    private static void RequireSandbox()
    {
        // Checked at the top of each public entry point, before any read or write, so nothing is
        // changed on a live profile.
        if (AppPaths.IsLive)
            throw new InvalidOperationException(
                "Demo data is only ever written to a sandbox profile. Switch to the sandbox profile in " +
                "Settings ▸ Banks first — your real records are never seeded.");
    }

    /// Build out <see cref="UserProfile"/>.
    public static void SeedProfile(Db db)
    {
        RequireSandbox();

        var profile = UserProfile.Load(db);
        profile.HelpWith = new List<string> { "Track my spending", "Separate business from personal" };
        profile.Goals = new List<string> { "Grow my savings" };
        profile.SavingFor = "An emergency fund";
        profile.IncomeBand = "$70k–$100k";
        profile.HouseholdSize = 2;
        profile.AgeBand = "35–44";
        // Setting CompletedAt marks onboarding as done, so the persona lands on the finished
        // screens rather than the questionnaire.
        profile.CompletedAt = DateTime.Now;
        // Dismissed rather than launched: a video or a screenshot must not
        // open a tour over the top of the screen being documented.
        profile.Dismissed = true;
        profile.Save(db);

        // Nobody is walked through this persona's "first launch".
        db.SetSetting("OnboardingOffered", "1");
        // Records which persona seeded this sandbox.
        db.SetSetting("DemoPersona", Name);

        // Known names, so every card and chip reads the same clean name.
        db.EnsureEntity(Business, "Other");
        // EnsureEntity is called on every run, so seeding twice is meant not to duplicate these
        // names.
        foreach (var brand in new[] { "SparkFun", "McDonald's", "Starbucks", "United Airlines", "KFC" })
            db.EnsureEntity(brand, "Merchant");
    }

    /// Write receipts and a statement for a chunk of the imported ledger,
    /// then run the matcher and confirm. Returns what was made — the
    /// Developer tab turns that into a status line.
    public static DemoSeedResult SeedEvidence(Db db, bool confirmMatches = true)
    {
        RequireSandbox();

        // Plaid-sourced debits only: those are the rows built off the
        // sandbox's own authored transactions, which is what makes them
        // showcase-worthy.
        var ledger = db.GetLedgerEntries()
            .Where(e => e.SourceKind == LedgerSource.Plaid && e.Amount < 0m)
            .OrderByDescending(e => e.PostedAt)
            .ToList();
        // Returning early keeps pick[0] below from throwing on an empty list.
        if (ledger.Count == 0)
            return new DemoSeedResult(0, 0, 0,
                "Nothing to build paperwork from yet — connect the Plaid sandbox and sync first, " +
                "then seed the documents.");

        var accounts = db.GetAccountsById(true);
        var receiptsMade = 0;
        var statementsMade = 0;

        // Four small, store-like merchants for receipts. Distinct stores so
        // each receipt is unmistakably its own purchase in the screenshots.
        var pick = new List<LedgerEntry>();
        var seenStores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in ledger)
        {
            var store = Merchant(e);
            // Stores are compared case-insensitively, so "Starbucks" and "STARBUCKS" count as one
            // and only the newest debit of each is picked.
            if (!seenStores.Add(store)) continue;
            pick.Add(e);
            if (pick.Count == 4) break;
        }

        // One receipt carries BOTH sides: the same card, one charge, part
        // groceries and part shipping supplies clearly marked. What the
        // bank statement shows about this purchase is one line — the
        // receipt is how it is seen as two, without a second line ever
        // being invented.
        var mixed = pick.FirstOrDefault(e => Merchant(e).Contains("SparkFun", StringComparison.OrdinalIgnoreCase))
                    ?? pick[0];
        // If no SparkFun charge was picked, the newest distinct purchase becomes the mixed receipt
        // instead.
        WriteMixedReceipt(db, mixed, accounts);
        receiptsMade++;

        // Skips the mixed entry so no purchase gets two receipts.
        foreach (var e in pick.Where(p => p.Id != mixed.Id))
        {
            WriteReceipt(db, e, accounts);
            receiptsMade++;
        }

        // A statement that deliberately covers a subset of its receipts.
        var covered = pick.Take(2).ToList();
        // Only the two newest picks go on the statement, so the remaining receipts have no
        // statement and show as single- or double-document transactions.
        if (covered.Count > 0)
        {
            WriteStatement(db, covered, accounts);
            statementsMade++;
        }

        // Re-derive classification first, then let the matcher work the way
        // it does in production.
        db.ReclassifyLedger();
        var result = TransactionMatcher.Run(db);

        var confirmed = 0;
        if (confirmMatches)
        {
            // Every proposed link is confirmed, including any that predate this seed.
            foreach (var link in db.GetLinks("proposed"))
            {
                db.DecideLink(link.Id, "confirmed");
                confirmed++;
            }
        }

        // Call it out in the status line: a transaction that landed on a
        // three-document card is the point of this whole exercise, and
        // nothing else in the message makes it findable.
        var instances = TransactionAssembler.Build(db);
        // Three documents means bank line, receipt and statement all landed on one transaction.
        var triples = instances.Count(i => i.EvidenceCount >= 3);
        var doubles = instances.Count(i => i.EvidenceCount == 2);
        var msg = $"{Name} now has {receiptsMade} scanned receipt(s) and {statementsMade} statement(s) built from what " +
                  $"the sandbox actually sent. {result.Message} " +
                  (confirmMatches
                      ? $"{confirmed} match(es) confirmed: {doubles} transaction(s) with two documents and {triples} with three."
                      : "Nothing was confirmed — review them in Manage Records ▸ Proofread Docs.");

        return new DemoSeedResult(receiptsMade, statementsMade, confirmed, msg);
    }

    private static string Merchant(LedgerEntry entry) =>
        string.IsNullOrWhiteSpace(entry.Merchant) ? entry.Description : entry.Merchant;

    private static void WriteReceipt(Db db, LedgerEntry entry, IReadOnlyDictionary<long, Account> accounts)
    {
        var total = Math.Abs(entry.Amount);
        // Backs a 7.25% tax out of a tax-inclusive total: 10.73 gives tax 0.73 and subtotal 10.00,
        // so subtotal plus tax always equals the bank amount.
        var tax = Math.Round(total * 0.0725m / 1.0725m, 2);
        var subtotal = total - tax;

        var rec = new Receipt
        {
            Store = Merchant(entry),
            PurchasedAt = entry.PostedAt.Date.AddHours(9).AddMinutes(41),
            Subtotal = subtotal,
            Tax = tax,
            Total = total,
            PaymentMethod = "VISA",
            CardLast4 = Last4(entry, accounts),
            Scope = entry.Scope,
            // Text-formatted the way an OCR pass over a thermal receipt
            // reads — continuous, padded columns in natural reading order.
            RawText = FakeOcr(Merchant(entry), entry.PostedAt, subtotal, tax, total),
            CustomFields = "Source: demo persona"
        };
        rec.Items.Add(new ReceiptItem
        {
            Name = Merchant(entry) + " purchase", Quantity = 1, LineTotal = subtotal, Category = "Other"
        });

        db.InsertReceipt(rec);
    }

    /// Part of this purchase was for the business. One card, one charge,
    /// one bank line — but a receipt that shows which lines were groceries
    /// and which were shipping supplies, with the business piece marked so
    /// accounting can carve it out.
    private static void WriteMixedReceipt(Db db, LedgerEntry entry, IReadOnlyDictionary<long, Account> accounts)
    {
        var total = Math.Abs(entry.Amount);
        var tax = Math.Round(total * 0.0725m / 1.0725m, 2);
        var subtotal = total - tax;

        // Most of it personal, a little for the shop.
        var businessSubtotal = Math.Round(subtotal * 0.35m, 2);
        var personalSubtotal = subtotal - businessSubtotal;

        var rec = new Receipt
        {
            Store = Merchant(entry),
            PurchasedAt = entry.PostedAt.Date.AddHours(10).AddMinutes(12),
            Subtotal = subtotal,
            Tax = tax,
            Total = total,
            PaymentMethod = "VISA",
            CardLast4 = Last4(entry, accounts),
            Scope = "Personal",
            CustomFields = "Source: demo persona\nNote: one card, both sets of books",
            RawText = FakeOcr(Merchant(entry), entry.PostedAt, subtotal, tax, total)
        };
        rec.Items.Add(new ReceiptItem
        {
            Name = "Groceries and household", Quantity = 1, LineTotal = personalSubtotal,
            Category = "Food", Scope = "Personal"
        });
        rec.Items.Add(new ReceiptItem
        {
            Name = "Packing tape and cartons", Quantity = 1, LineTotal = businessSubtotal,
            Category = "Office", Scope = "Business"
        });
        db.InsertReceipt(rec);
    }

    private static void WriteStatement(Db db, List<LedgerEntry> rows, IReadOnlyDictionary<long, Account> accounts)
    {
        var acct = rows[0].AccountId is { } id && accounts.TryGetValue(id, out var a) ? a : null;
        var end = rows.Max(r => r.PostedAt).Date;
        // The period starts on the first of the month of the latest row, so rows from an earlier
        // month would fall before PeriodStart.
        var start = new DateTime(end.Year, end.Month, 1);

        var st = new Statement
        {
            Institution = acct?.Institution is { Length: > 0 } i ? i : "First Platypus Bank",
            Kind = "Bank statement",
            Category = "Bank",
            AccountLabel = acct?.Name ?? "Checking",
            AccountLast4 = acct?.Last4,
            PeriodStart = start,
            PeriodEnd = end,
            StatementDate = end,
            Scope = rows[0].Scope,
            SourceFile = "demo-statement.pdf",
            CustomFields = "Source: demo persona",
            RawText = string.Join("\n", rows.Select(r => $"{r.PostedAt:MM/dd}  {Merchant(r),-32} {Math.Abs(r.Amount),10:N2}")),
            LedgerCount = rows.Count
        };
        db.InsertStatement(st);

        foreach (var r in rows)
        {
            // Copies are written as statement-sourced lines rather than edited originals, so the
            // same purchase now has a bank line and a statement line for the matcher to pair.
            db.InsertLedgerEntry(new LedgerEntry
            {
                AccountId = r.AccountId,
                PostedAt = r.PostedAt,
                Amount = r.Amount,
                Description = r.Description,
                Merchant = r.Merchant,
                Category = r.Category,
                Scope = r.Scope,
                SourceKind = LedgerSource.Statement,
                SourceId = st.Id,
                SourceRef = $"demo-statement:{st.Id}:{r.Id}"
            });
        }
    }

    private static string? Last4(LedgerEntry entry, IReadOnlyDictionary<long, Account> accounts) =>
        entry.AccountId is { } id && accounts.TryGetValue(id, out var a) ? a.Last4 : null;

    /// The cash-register text an OCR pass produces for a thermal receipt:
    /// the date, the total and the tax straight off the paper.
    private static string FakeOcr(string store, DateTime when, decimal subtotal, decimal tax, decimal total) =>
        $"{store.ToUpperInvariant()}\n" +
        $"{when:MM/dd/yyyy}  09:41 AM\n\n" +
        $"SUBTOTAL              {subtotal,8:N2}\n" +
        $"TAX                   {tax,8:N2}\n" +
        $"TOTAL                 {total,8:N2}\n\n" +
        $"VISA  ************\nAPPROVED - THANK YOU";
}
