using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CynoVo.Services;

namespace CynoVo.Services.Banking;

/// <summary>
/// A bank that isn't one. It exists so every path in the sync — cursors, pending
/// state, merging, deletion, work/personal routing — can be exercised without a phone
/// number, a test account, or the opinion of a bank about what counts as a developer.
///
/// It is selected explicitly and is never the default.
/// </summary>
public sealed class MockBankProvider : IBankProvider
{
    public const string CheckingId = "mock-checking";
    public const string CardId = "mock-card";
    public const string SavingsId = "mock-savings";
    public const string InstitutionName = "Mock Savings & Loan";

    /// <summary>
    /// The seed fixes both the generated history and every id, so the same seed yields the same
    /// transactions on each run.
    /// </summary>
    private readonly int _seed;
    private readonly DateTime _today;
    private readonly List<BankTransaction> _transactions;

    /// <summary>Small enough that the UI's "more to come" prompt is actually exercised.</summary>
    public int PageSize { get; init; } = 25;

    /// <summary>Ids the "bank" has withdrawn, delivered with the final page.</summary>
    public List<string> Removed { get; } = new();

    public IReadOnlyList<BankAccountInfo> Accounts { get; } = new[]
    {
        new BankAccountInfo(CheckingId, "Everyday Checking", "Mock Everyday Checking",
            "depository", "checking", "4821", 3184.22m, 3184.22m, null, "USD"),
        new BankAccountInfo(SavingsId, "Rainy Day", "Mock High-Yield Savings",
            "depository", "savings", "9930", 11250.00m, 11250.00m, null, "USD"),
        new BankAccountInfo(CardId, "Everyday Card", "Mock Rewards Visa",
            "credit", "credit card", "6014", 842.15m, null, 6000m, "USD"),
    };

    public MockBankProvider(int seed = 1, DateTime? today = null)
    {
        _seed = seed;
        // Taking .Date drops any time of day, so the day-by-day comparisons in Generate line up.
        _today = (today ?? DateTime.Today).Date;
        // The list is built once, and every page is cut from it.
        _transactions = Generate();
    }

    public string Name => "Mock bank (no real data)";
    public bool IsConfigured => true;

    public string ItemId => $"mock-item-{_seed}";

    public Task<TransactionPage> SyncTransactionsAsync(LinkedItem item, string? cursor, CancellationToken cancel = default)
    {
        // A null or unparsable cursor starts at the beginning. The clamp turns a cursor past the
        // end into an empty final page. For example, with 230 transactions, a page size of 25 and
        // cursor "225", the page holds 5, the next cursor is "230" and more is false.
        int start = int.TryParse(cursor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var c) ? c : 0;
        start = Math.Clamp(start, 0, _transactions.Count);

        var page = _transactions.Skip(start).Take(PageSize).ToList();
        int next = start + page.Count;
        bool more = next < _transactions.Count;

        // Removals ride along with the final page only, like the real thing.
        var removed = more ? new List<string>() : Removed.ToList();

        // Nothing is ever reported as modified. The cursor is the index of the next unread
        // transaction.
        return Task.FromResult(new TransactionPage(
            page, Array.Empty<BankTransaction>(), removed,
            next.ToString(CultureInfo.InvariantCulture),
            more));
    }

    public Task RemoveItemAsync(LinkedItem item, CancellationToken cancel = default)
        => Task.CompletedTask;

    // ------------------------------------------------------------------
    // Generation
    // ------------------------------------------------------------------

    private List<BankTransaction> Generate()
    {
        var rng = new Random(_seed);
        var list = new List<BankTransaction>();
        int counter = 0;

        BankTransaction Add(string account, DateTime when, decimal amount, string name,
                            string? merchant = null, string? category = null, bool pending = false)
        {
            var tx = new BankTransaction(
                $"mock-tx-{_seed}-{counter++:D4}",
                account,
                when,
                amount,
                name,
                merchant,
                category,
                pending);
            list.Add(tx);
            return tx;
        }

        // Three months back, so a fresh sync also exercises historical backfill.
        var spending = new (string Name, string Category, decimal Min, decimal Max)[]
        {
            ("TRADER JOES #451", "Food And Drink", 18m, 96m),
            ("SHELL OIL 574103", "Transportation", 28m, 71m),
            ("NETFLIX.COM", "Entertainment", 15.49m, 15.49m),
            ("AMZN Mktp US*2R41K", "General Merchandise", 9m, 148m),
            ("STARBUCKS STORE 1188", "Food And Drink", 4.25m, 11.80m),
            ("CVS/PHARMACY #04122", "Medical", 6m, 54m),
            ("HOME DEPOT #6301", "Home Improvement", 12m, 210m),
            ("SPOTIFY USA", "Entertainment", 11.99m, 11.99m),
        };

        // This covers 91 days, today included.
        for (var day = _today.AddDays(-90); day <= _today; day = day.AddDays(1))
        {
            // Credits on the checking account, on the same fixed days every pass.
            if (day.Day == 15 || day.Day == DateTime.DaysInMonth(day.Year, day.Month))
                Add(CheckingId, day, 2841.66m, "DIRECT DEP PAYROLL NORTHWIND LLC",
                    "Northwind", "Income");

            if (day.Day == 1)
                Add(CheckingId, day, -1650m, "RENT PAYMENT CEDAR PROPERTY", "Cedar Property", "Rent And Utilities");

            if (day.Day == 5)
            {
                // Each pair is equal and opposite across two accounts.
                Add(CheckingId, day, -600m, "ONLINE PAYMENT TO EVERYDAY CARD", category: "Loan Payments");
                Add(CardId, day, 600m, "PAYMENT THANK YOU", category: "Loan Payments");
            }

            if (day.Day == 16)
            {
                Add(CheckingId, day, -400m, "TRANSFER TO RAINY DAY SAVINGS", category: "Transfer");
                Add(SavingsId, day, 400m, "TRANSFER FROM EVERYDAY CHECKING", category: "Transfer");
            }

            // The card sees a normal week of life.
            int n = rng.Next(0, 3);
            for (int i = 0; i < n; i++)
            {
                var s = spending[rng.Next(spending.Length)];
                // NextDouble is below 1, so after rounding the amount lies within Min and Max.
                // Rows where Min equals Max always cost exactly that.
                decimal amount = Math.Round(s.Min + (decimal)rng.NextDouble() * (s.Max - s.Min), 2);
                // The merchant is the first word of the name, such as "TRADER" or "NETFLIX.COM".
                Add(CardId, day, -amount, s.Name, s.Name.Split(' ')[0], s.Category);
            }
        }

        // One return three days after a card purchase. A return is positive and takes the
        // category of what it reversed.
        var refund = list.LastOrDefault(t => t.AccountId == CardId && t.Amount < 0 && t.PostedAt < _today.AddDays(-3));
        if (refund is not null)
            Add(CardId, refund.PostedAt.AddDays(3), -refund.Amount,
                "RETURN " + refund.Description, refund.Merchant, refund.Category);

        // One still pending, i.e. not yet posted.
        Add(CardId, _today, -37.40m, "SQ *CORNER BAKERY", "Corner Bakery", "Food And Drink", pending: true);

        // Sorting last moves the return and the pending charge, which were appended out of date
        // order, into place. The id breaks ties within a day.
        return list.OrderBy(t => t.PostedAt).ThenBy(t => t.TransactionId, StringComparer.Ordinal).ToList();
    }
}
