/*
 * Seeds a sandbox-only demo user. SeedProfile fills in the onboarding profile, settings and
 * entities. SeedEvidence picks recent Plaid debits and writes receipts and a statement for them.
 * It then reclassifies the ledger, runs the matcher, optionally confirms the proposed links, and
 * counts the transactions that gathered two or three documents. Both public methods call
 * RequireSandbox before touching the database, and SeedEvidence returns a zero result when no
 * Plaid debits have been synced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// A synthetic small-business user: a profile, a few receipts and a statement built around
/// what the Plaid sandbox actually returned.
///
/// <para>Sandbox only. Every method here refuses a live profile outright.</para>
/// </summary>
public static class DemoPersona
{
    public const string Name = "Sam Goodwin";
    public const string Email = "sam.goodwin@example.com";
    public const string Business = "Goodwin Print Co.";

    /// <summary>Everything here is an invention. It has no business anywhere else.</summary>
    private static void RequireSandbox()
    {
        // The check runs before any write, so on a live profile the caller gets an
        // InvalidOperationException and nothing is seeded.
        if (AppPaths.IsLive)
            throw new InvalidOperationException(
                "Demo data is only ever written to a sandbox profile. Switch to the sandbox " +
                "profile in Settings ▸ Banks first — your real records are never seeded.");
    }

    public static void SeedProfile(Db db)
    {
        RequireSandbox();
        // The stored profile is loaded and only the fields below are overwritten; any other
        // profile fields keep their saved values.
        var profile = UserProfile.Load(db);
        profile.HelpWith = ["Track my spending", "Separate business from personal"];
        profile.Goals = ["Grow my savings"];
        profile.SavingFor = "An emergency fund";
        profile.IncomeBand = "$70k–$100k";
        profile.HouseholdSize = 2;
        profile.AgeBand = "35–44";
        profile.CompletedAt = DateTime.Now;
        profile.Dismissed = true;
        profile.Save(db);
        db.SetSetting("OnboardingOffered", "1");
        db.SetSetting("DemoPersona", Name);
        db.EnsureEntity(Business, "Other");

        foreach (var c in new[] { "SparkFun", "McDonald's", "Starbucks", "United Airlines", "KFC" })
            db.EnsureEntity(c, "Merchant");
    }

    /// <summary>
    /// Builds paperwork to go with the transactions in the books, matches it, and optionally
    /// confirms every proposed link. Leaving <paramref name="confirmMatches"/> off leaves the
    /// proposed matches for the user to review.
    /// </summary>
    public static DemoSeedResult SeedEvidence(Db db, bool confirmMatches = true)
    {
        RequireSandbox();
        // Only Plaid debits (negative amounts) qualify, newest first, so the picks below favour
        // the most recent spending.
        var sandbox = db.GetLedgerEntries()
            .Where(e => e.SourceKind == LedgerSource.Plaid && e.Amount < 0)
            .OrderByDescending(e => e.PostedAt).ToList();
        if (sandbox.Count == 0)
            return new DemoSeedResult(0, 0, 0,
                "Nothing to build paperwork from yet — connect the Plaid sandbox and sync " +
                "first, then seed the documents.");

        var accounts = db.GetAccountsById();
        int receipts = 0, statements = 0;

        // Up to four transactions from different merchants. One gets a receipt split between
        // personal and business lines; the rest get a plain receipt each.
        var pairable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var picks = new List<LedgerEntry>();
        foreach (var e in sandbox)
        {
            // HashSet.Add returns false for a merchant already seen, compared case-insensitively,
            // so each pick has a distinct merchant; with fewer than four merchants, fewer receipts
            // are written.
            var key = Merchant(e);
            if (pairable.Add(key)) picks.Add(e);
            if (picks.Count == 4) break;
        }
        // A SparkFun pick is preferred for the split receipt, otherwise the newest pick; picks[0]
        // exists because a non-empty list always yields at least one pick.
        var mixed = picks.FirstOrDefault(e => Merchant(e).Contains("SparkFun", StringComparison.OrdinalIgnoreCase))
                    ?? picks[0];

        WriteMixedReceipt(db, mixed, accounts);
        receipts++;
        // The mixed entry is excluded by Id so it gets exactly one receipt, the split one.
        foreach (var e in picks.Where(e => e.Id != mixed.Id)) { WriteReceipt(db, e, accounts); receipts++; }

        // The two newest picks go on the statement, and either may also be the mixed entry.
        var statementRows = picks.Take(2).ToList();
        if (statementRows.Count > 0) { WriteStatement(db, statementRows, accounts); statements++; }

        // Reclassifying and matching run after every document is written so the matcher sees the
        // new receipts and statement rows.
        db.ReclassifyLedger();
        var run = TransactionMatcher.Run(db);

        int confirmed = 0;
        if (confirmMatches)
            foreach (var link in db.GetLinks("proposed"))
            {
                db.DecideLink(link.Id, "confirmed");
                confirmed++;
            }

        var assembled = TransactionAssembler.Build(db);
        // Evidence counts come from the assembled view after confirmation, so with confirmMatches
        // off they are computed but not reported.
        int triple = assembled.Count(i => i.EvidenceCount >= 3);
        int pair = assembled.Count(i => i.EvidenceCount == 2);

        return new DemoSeedResult(receipts, statements, confirmed,
            $"{Name} now has {receipts} scanned receipt(s) and {statements} statement(s) built from what " +
            $"the sandbox actually sent. {run.Message} " +
            (confirmMatches
                ? $"{confirmed} match(es) confirmed: {pair} transaction(s) with two documents and {triple} with three."
                : "Nothing was confirmed — review them in Manage Records ▸ Proofread Docs."));
    }

    /// <summary>
    /// Falls back to the description when the merchant is null or blank, so receipts and statement
    /// rows always have a store name.
    /// </summary>
    private static string Merchant(LedgerEntry entry) =>
        string.IsNullOrWhiteSpace(entry.Merchant) ? entry.Description : entry.Merchant!;

    private static void WriteReceipt(Db db, LedgerEntry entry, IReadOnlyDictionary<long, Account> accounts)
    {
        var total = Math.Abs(entry.Amount);
        // Tax is backed out of a tax-inclusive total at 7.25%: for a total of 21.45, tax =
        // 21.45·0.0725/1.0725 = 1.45 and the subtotal is 20.00, so subtotal plus tax always equals
        // the total.
        var tax = Math.Round(total * 0.0725m / 1.0725m, 2);
        var subtotal = total - tax;

        var doc = new Receipt
        {
            Store = Merchant(entry),
            PurchasedAt = entry.PostedAt.Date.AddHours(9).AddMinutes(41),
            Subtotal = subtotal,
            Tax = tax,
            Total = total,
            PaymentMethod = "VISA",
            CardLast4 = Last4(entry, accounts),
            Scope = entry.Scope,
            RawText = FakeOcr(Merchant(entry), entry.PostedAt, subtotal, tax, total),
            CustomFields = "Source: demo persona"
        };
        doc.Items.Add(new ReceiptItem { Name = Merchant(entry) + " purchase", Quantity = 1, LineTotal = subtotal, Category = "Other" });
        db.InsertReceipt(doc);
    }

    /// <summary>One card, both sets of books: groceries off one till are personal, the boxes
    /// behind them are the print shop's.</summary>
    private static void WriteMixedReceipt(Db db, LedgerEntry entry, IReadOnlyDictionary<long, Account> accounts)
    {
        var total = Math.Abs(entry.Amount);
        var tax = Math.Round(total * 0.0725m / 1.0725m, 2);
        var subtotal = total - tax;
        // The business share is 35% of the subtotal and the personal share is the remainder, so
        // the two lines sum exactly to the subtotal: 20.00 gives 7.00 business and 13.00 personal.
        var businessPart = Math.Round(subtotal * 0.35m, 2);
        var personalPart = subtotal - businessPart;

        var doc = new Receipt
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
            RawText = FakeOcr(Merchant(entry), entry.PostedAt, subtotal, tax, total),
        };
        doc.Items.Add(new ReceiptItem
        { Name = "Groceries and household", Quantity = 1, LineTotal = personalPart, Category = "Food", Scope = "Personal" });
        doc.Items.Add(new ReceiptItem
        { Name = "Packing tape and cartons", Quantity = 1, LineTotal = businessPart, Category = "Office", Scope = "Business" });
        db.InsertReceipt(doc);
    }

    private static void WriteStatement(Db db, List<LedgerEntry> rows, IReadOnlyDictionary<long, Account> accounts)
    {
        // A null AccountId looks up 0. When no account is found, the fallbacks below supply the
        // institution and label, and AccountLast4 stays null.
        accounts.TryGetValue(rows[0].AccountId ?? 0, out var account);
        // The period runs from the first of the month of the latest row to that row's date; for
        // example, a latest row on March 18 gives March 1 to March 18.
        var end = rows.Max(r => r.PostedAt).Date;
        var start = new DateTime(end.Year, end.Month, 1);

        var doc = new Statement
        {
            Institution = account?.Institution is { Length: > 0 } i ? i : "First Platypus Bank",
            Kind = "Bank statement",
            Category = "Bank",
            AccountLabel = account?.Name ?? "Checking",
            AccountLast4 = account?.Last4,
            PeriodStart = start,
            PeriodEnd = end,
            StatementDate = end,
            Scope = rows[0].Scope,
            RawText = string.Join("\n", rows.Select(r =>
                $"{r.PostedAt:MM/dd}  {Merchant(r),-32} {Math.Abs(r.Amount),10:N2}")),
            LedgerCount = rows.Count,
            SourceFile = "demo-statement.pdf",
            CustomFields = "Source: demo persona"
        };
        // The ledger entries below read doc.Id for SourceId and SourceRef, so they are written
        // only after the statement is inserted.
        db.InsertStatement(doc);

        // Each row is also booked as a ledger entry sourced from the statement.
        foreach (var r in rows)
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
                SourceId = doc.Id,
                SourceRef = $"demo-statement:{doc.Id}:{r.Id}"
            });
    }

    /// <summary>
    /// Returns null when the entry has no account or the account is not in the map, leaving
    /// CardLast4 empty.
    /// </summary>
    private static string? Last4(LedgerEntry entry, IReadOnlyDictionary<long, Account> accounts)
        => entry.AccountId is long id && accounts.TryGetValue(id, out var a) ? a.Last4 : null;

    /// <summary>The text a point-of-sale slip would OCR into.</summary>
    private static string FakeOcr(string store, DateTime when, decimal subtotal, decimal tax, decimal total)
        => $"{store.ToUpperInvariant()}\r\n{when:MM/dd/yyyy}  09:41 AM\r\n\r\n" +
           $"SUBTOTAL              {subtotal,8:N2}\r\nTAX                   {tax,8:N2}\r\nTOTAL                 {total,8:N2}\r\n\r\n" +
           "VISA  ************\r\nAPPROVED - THANK YOU";
}

/// <summary>
/// Holds the counts of receipts, statements and confirmed links written by SeedEvidence, plus the
/// message shown to the user.
/// </summary>
public sealed record DemoSeedResult(int Receipts, int Statements, int Confirmed, string Message);
