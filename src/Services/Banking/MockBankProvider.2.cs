using System.Globalization;

namespace CynoVo.Services.Banking;

/// <summary>
/// A deterministic fake bank: three accounts and a seeded transaction history,
/// served in pages like a real sync. <see cref="Removed"/> lets tests simulate
/// removed transactions, and <see cref="PageSize"/> controls pagination.
///
/// Synthetic data on purpose: never fall back to someone's real money.
/// </summary>
public sealed class MockBankProvider : IBankProvider
{
    public const string CheckingId = "mock-checking";
    public const string CardId     = "mock-card";
    public const string SavingsId  = "mock-savings";

    private readonly int _seed;
    private readonly DateTime _today;
    private readonly List<BankTransaction> _transactions;

    /// <summary>
    /// Transactions per sync page. Defaults to 25 (every realistic fetch
    /// exercises pagination); tests raise it for thousand-transaction fixtures
    /// without slicing live state.
    /// </summary>
    public int PageSize { get; init; } = 25;

    /// <summary>Ids the bank has removed (reported with the final sync page).</summary>
    public List<string> Removed { get; } = new();

    public MockBankProvider(int seed = 1, DateTime? today = null)
    {
        _seed = seed;
        // Only the date part is kept, so every generated PostedAt falls on midnight and a test
        // passing a time of day still gets the same history.
        _today = (today ?? DateTime.Today).Date;
        // The history is built once here, so every sync of one instance pages through the same
        // list; a new seed or a new day gives a different one.
        _transactions = Generate();
    }

    public string Name => "Mock bank (no real data)";
    public bool IsConfigured => true;
    public Task<LinkHandle> BeginLinkAsync(CancellationToken cancel = default)
        => Task.FromResult(new LinkHandle($"mock-link-{_seed}"));
    public Task<LinkedItem> CompleteLinkAsync(LinkHandle handle, CancellationToken cancel = default)
        => Task.FromResult(new LinkedItem($"mock-item-{_seed}", $"mock-access-{_seed}",
            "Mock Savings & Loan"));

    public Task<IReadOnlyList<BankAccountInfo>> GetAccountsAsync(LinkedItem item,
        CancellationToken cancel = default)
        => Task.FromResult<IReadOnlyList<BankAccountInfo>>(new[]
        {
            new BankAccountInfo(CheckingId, "Everyday Checking", "Mock Everyday Checking",
                "depository", "checking", "4821",
                Current: 3184.22m, Available: 3184.22m, Limit: null, "USD"),
            new BankAccountInfo(SavingsId, "Rainy Day", "Mock High-Yield Savings",
                "depository", "savings", "9930",
                Current: 11250.00m, Available: 11250.00m, Limit: null, "USD"),
            new BankAccountInfo(CardId, "Everyday Card", "Mock Rewards Visa",
                "credit", "credit card", "6014",
                Current: 842.15m, Available: null, Limit: 6000m, "USD"),
        });

    public Task<TransactionPage> SyncTransactionsAsync(LinkedItem item, string cursor,
        CancellationToken cancel = default)
    {
        // A missing, empty or non-numeric cursor starts from the top, so the first sync passes ""
        // and gets index 0; the cursor is simply the index of the next unread transaction.
        int from = int.TryParse(cursor, NumberStyles.Integer, CultureInfo.InvariantCulture,
            out int c) ? c : 0;
        // Clamping keeps a stale or forged cursor in range: a negative value restarts at 0, and
        // one past the end yields an empty final page instead of throwing.
        from = Math.Clamp(from, 0, _transactions.Count);
        var page = _transactions.Skip(from).Take(PageSize).ToList();
        // The next cursor advances by what was actually returned, so with 100 transactions and
        // PageSize 25 the cursors run 0, 25, 50, 75 and the page at 75 reports HasMore false.
        int next = from + page.Count;
        bool more = next < _transactions.Count;
        // Removals are reported with the final page.
        var removed = more ? [] : Removed.ToList();
        return Task.FromResult(new TransactionPage(page, [], removed,
            NextCursor: next.ToString(CultureInfo.InvariantCulture), HasMore: more));
    }

    public Task RemoveItemAsync(LinkedItem item, CancellationToken cancel = default)
        => Task.CompletedTask;

    /// <summary>
    /// Three months of a year-round household: paychecks, rent, a card payment,
    /// a savings transfer, card spending across realistic categories, a refund,
    /// and a still-pending bakery purchase. Deterministic per seed.
    /// </summary>
    private List<BankTransaction> Generate()
    {
        var random = new Random(_seed);
        var list = new List<BankTransaction>();
        int counter = 0;
        BankTransaction Add(string account, DateTime when, decimal amount, string name,
            string? merchant = null, string? category = null, bool pending = false)
        {
            // Ids embed the seed and a four-digit running counter, for example mock-tx-1-0007, so
            // they stay unique within a provider and repeat exactly for the same seed and day.
            var t = new BankTransaction($"mock-tx-{_seed}-{counter++:D4}",
                account, when, amount, name, merchant, category, pending);
            list.Add(t);
            return t;
        }

        (string Merchant, string Category, decimal Lo, decimal Hi)[] catalog =
        [
            ("TRADER JOES #451",        "Food And Drink",         18m, 96m),
            ("SHELL OIL 574103",        "Transportation",         28m, 71m),
            ("NETFLIX.COM",             "Entertainment",          15.49m, 15.49m),
            ("AMZN Mktp US*2R41K",      "General Merchandise",    9m, 148m),
            ("STARBUCKS STORE 1188",    "Food And Drink",         4.25m, 11.80m),
            ("CVS/PHARMACY #04122",     "Medical",                6m, 54m),
            ("HOME DEPOT #6301",        "Home Improvement",       12m, 210m),
            ("SPOTIFY USA",             "Entertainment",          11.99m, 11.99m),
        ];

        // The range is inclusive at both ends, 91 days in all, so today's swipes are generated
        // too.
        for (DateTime d = _today.AddDays(-90); d <= _today; d = d.AddDays(1))
        {
            // Paydays are the 15th and the month's last day, found via DaysInMonth so February and
            // 30-day months are handled. The three-decimal amount is kept as written.
            if (d.Day == 15 || d.Day == DateTime.DaysInMonth(d.Year, d.Month))
                Add(CheckingId, d, 2841.66m, "DIRECT DEP PAYROLL NORTHWIND LLC",
                    "Northwind", "Income");
            if (d.Day == 1)
                Add(CheckingId, d, -1650m, "RENT PAYMENT CEDAR PROPERTY", "Cedar Property",
                    "Rent And Utilities");
            if (d.Day == 5)
            {   // Linked pair: checking pays the card.
                Add(CheckingId, d, -600m, "ONLINE PAYMENT TO EVERYDAY CARD", null, "Loan Payments");
                Add(CardId, d, 600m, "PAYMENT THANK YOU", null, "Loan Payments");
            }
            if (d.Day == 16)
            {   // Linked pair (internal transfer).
                Add(CheckingId, d, -400m, "TRANSFER TO RAINY DAY SAVINGS", null, "Transfer");
                Add(SavingsId, d, 400m, "TRANSFER FROM EVERYDAY CHECKING", null, "Transfer");
            }

            // A few card swipes most days.
            int swipes = random.Next(0, 3);
            for (int i = 0; i < swipes; i++)
            {
                var pick = catalog[random.Next(catalog.Length)];
                // The amount is drawn uniformly between Lo and Hi and rounded to cents. For
                // fixed-price items such as Lo = Hi = 15.49 it is always that price.
                decimal amount = Math.Round(pick.Lo + (decimal)random.NextDouble()
                                 * (pick.Hi - pick.Lo), 2);
                // The merchant is the first word of the catalog name, for example "TRADER" from
                // "TRADER JOES #451".
                Add(CardId, d, -amount, pick.Merchant, pick.Merchant.Split(' ')[0],
                    pick.Category);
            }
        }

        // A refund a few days after a card purchase (it isn't an inter-account
        // movement), and one still-pending bakery purchase.
        var purchase = list.LastOrDefault(t => t.AccountId == CardId && t.Amount < 0m
                                               && t.PostedAt < _today.AddDays(-3));
        if (purchase is not null)
            Add(CardId, purchase.PostedAt.AddDays(3), -purchase.Amount,
                "RETURN " + purchase.Description, purchase.Merchant, purchase.Category);
        Add(CardId, _today, -37.40m, "SQ *CORNER BAKERY", "Corner Bakery", "Food And Drink",
            pending: true);

        // A stable ordinal sort by date then id gives a fixed order across runs and cultures, and
        // cursors rely on that order being the same on every call.
        return list.OrderBy(t => t.PostedAt).ThenBy(t => t.TransactionId,
            StringComparer.Ordinal).ToList();
    }
}
