/*
 * Exercises the ledger pipeline against a temporary database. Rows go in through
 * InsertLedgerEntry, and ReclassifyLedger gives each row a MoneyKind and links the two halves of a
 * transfer. TransactionMatcher then proposes receipt-to-ledger links, and TransactionAssembler and
 * LedgerReader read the combined result back. Each test gets its own TempDb, which Dispose tears
 * down, so rows never carry over between tests. The checks cover both the stored kinds and what
 * the reports see, so a change to classification or matching also shows up in report totals.
 */
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using Xunit;

namespace CynoVo.Tests;

/// <summary>Classification, transfer pairing, receipt matching and the one-transaction view, through a real Db.</summary>
public class LedgerServicesTests : IDisposable
{
    private readonly TempDb _t = new();
    private Db Db => _t.Db;
    private static readonly DateTime Today = DateTime.Today;
    public void Dispose() => _t.Dispose();

    /// <summary>
    /// Every row made here has Csv as its source, the description doubling as merchant, and the
    /// category Fuel. It starts as Unknown unless a kind is passed, and the returned id is whatever
    /// InsertLedgerEntry hands back.
    /// </summary>
    private long Entry(long? account, decimal amount, DateTime at, string description, MoneyKind kind = MoneyKind.Unknown) =>
        Db.InsertLedgerEntry(new LedgerEntry { AccountId = account, Amount = amount, PostedAt = at, Description = description,
            Merchant = description, Kind = kind, SourceKind = LedgerSource.Csv, Category = "Fuel" });

    [Fact]
    public void Reclassifying_pairs_own_transfers_by_where_the_money_lands()
    {
        var checking = Db.InsertAccount(new Account { Name = "Checking", Kind = AccountKind.Checking });
        var savings = Db.InsertAccount(new Account { Name = "Savings", Kind = AccountKind.Savings });
        var card = Db.InsertAccount(new Account { Name = "Card", Kind = AccountKind.CreditCard });
        // The transfers pair across accounts by matching amounts. 250 leaves checking and lands in
        // savings three days later, and 300 leaves checking and lands on the card a day later. The
        // kind of the account where the money lands decides the kind of the pair.
        Entry(checking, -250m, Today.AddDays(-6), "ONLINE XFER");
        Entry(savings, 250m, Today.AddDays(-3), "FROM CHECKING");
        Entry(checking, -300m, Today.AddDays(-2), "CARD PAYMENT");
        Entry(card, 300m, Today.AddDays(-1), "THANK YOU");
        Entry(checking, -40m, Today, "SHELL OIL");

        // The count covers all five rows, the fuel purchase among them.
        Assert.Equal(5, Db.ReclassifyLedger());

        var rows = Db.GetLedgerEntries().ToDictionary(e => e.Description);
        Assert.Equal((MoneyKind.Savings, MoneyKind.Savings), (rows["ONLINE XFER"].Kind, rows["FROM CHECKING"].Kind));
        // Both halves of the savings move share one TransferGroup, which is what keeps the pair
        // linked.
        Assert.Equal(rows["ONLINE XFER"].TransferGroup, rows["FROM CHECKING"].TransferGroup);
        Assert.Equal((MoneyKind.Debt, MoneyKind.Debt), (rows["CARD PAYMENT"].Kind, rows["THANK YOU"].Kind));
        Assert.Equal(MoneyKind.Expense, rows["SHELL OIL"].Kind);
        // The paired halves never reach a report as spending or income.
        Assert.Equal(40m, Assert.Single(LedgerReader.Movements(Db, "Personal", Today.AddDays(-7), Today.AddDays(1))).Amount);
    }

    [Fact]
    public void A_users_own_kind_survives_reclassification()
    {
        var checking = Db.InsertAccount(new Account { Name = "Checking", Kind = AccountKind.Checking });
        var id = Entry(checking, -60m, Today, "GYM");
        var entry = Db.GetLedgerEntries().Single();
        // The correction is written back with UpdateLedgerEntry before the reclassify runs, so the
        // stored row carries the user's kind.
        MoneyClassifier.ApplyUserCorrection(entry, MoneyKind.Savings);
        Db.UpdateLedgerEntry(entry);

        // Running classification again must leave the user's Savings in place rather than class
        // the spend afresh.
        Db.ReclassifyLedger();

        Assert.Equal(MoneyKind.Savings, Db.GetLedgerEntries().Single(e => e.Id == id).Kind);
    }

    [Fact]
    public void A_receipt_matches_its_bank_line_and_then_counts_once()
    {
        // The receipt carries a time of day, 14:30, while the bank line is dated at midnight; the
        // two still pair.
        var receipt = Db.InsertReceipt(new Receipt { Store = "Shell Oil #123", Total = 40m, PurchasedAt = Today.AddHours(14.5), Category = "Fuel" });
        var ledger = Entry(null, -40m, Today, "SHELL OIL", MoneyKind.Expense);
        // Nine days before the bank line, this receipt with the same total falls outside the
        // matching window, so only one link is proposed.
        Db.InsertReceipt(new Receipt { Store = "Shell Oil", Total = 40m, PurchasedAt = Today.AddDays(-9) });   // too far apart

        var run = TransactionMatcher.Run(Db);
        Assert.Equal(1, run.Proposed);
        var link = Assert.Single(Db.GetLinks("proposed"));
        // The link stores the receipt as its left side and the ledger row as its right.
        Assert.Equal(("Receipt", receipt, "Ledger", ledger), (link.LeftKind, link.LeftId, link.RightKind, link.RightId));

        // Once the link is confirmed, the assembler merges the two records into one instance with
        // two pieces of evidence.
        Db.DecideLink(link.Id, "confirmed");
        var instance = Assert.Single(TransactionAssembler.Build(Db), i => i.Evidence.Count == 2);
        // The merged instance takes its kind and its amount of -40 from the ledger row, and its
        // title from the receipt's store name.
        Assert.Equal(("Ledger", -40m, "Shell Oil #123"), (instance.Canonical.Kind, instance.Amount, instance.Title));
        Assert.Equal(Today.AddHours(14.5), instance.At);      // the time comes from the part that has one
        // RedundantKeys lists the receipt as Kind:Id, so Movements counts the 40 once rather than
        // twice.
        Assert.Contains($"Receipt:{receipt}", TransactionAssembler.RedundantKeys(Db));
        Assert.Equal(40m, LedgerReader.Movements(Db, "Personal", Today, Today.AddDays(1)).Sum(m => m.Amount));
        Assert.Equal(0, TransactionMatcher.Run(Db).Proposed);  // a confirmed pair is not proposed again
    }

    [Fact]
    public void Matching_refuses_a_rejected_pair_another_scope_and_money_going_the_other_way()
    {
        Db.InsertReceipt(new Receipt { Store = "Cafe Luna", Total = 12m, PurchasedAt = Today });
        Entry(null, -12m, Today, "CAFE LUNA", MoneyKind.Expense);
        Db.InsertReceipt(new Receipt { Store = "Office Depot", Total = 30m, PurchasedAt = Today, Scope = "Business" });
        Entry(null, -30m, Today, "OFFICE DEPOT", MoneyKind.Expense);
        Entry(null, 12m, Today, "CAFE LUNA REFUND", MoneyKind.Income);

        // Of three candidate pairs only the personal purchase is proposed. The business receipt
        // sits in another scope, and the refund moves +12, the opposite way from the receipt's
        // spend.
        Assert.Equal(1, TransactionMatcher.Run(Db).Proposed);
        // Rejecting the link keeps that same pair from being proposed on the next run.
        Db.DecideLink(Db.GetLinks("proposed").Single().Id, "rejected");
        Assert.Equal(0, TransactionMatcher.Run(Db).Proposed);
        // Building for the Business scope yields a single instance, titled from the business
        // receipt.
        Assert.Equal("Office Depot", Assert.Single(TransactionAssembler.Build(Db, "Business")).Title);
    }
}
