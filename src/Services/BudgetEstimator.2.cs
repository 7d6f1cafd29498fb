using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Measures where you actually are, so the 60:40 split has a number to stand on.
///
/// <para>
/// Your own recorded history is the estimate. There is no market table behind it, no average for
/// "your kind of person": the split is applied to <i>your</i> income, and the categories below it
/// are <i>your</i> spending, read back out of the recorded receipts, incomes and ledger (via the
/// split ledger where a row has one).
/// </para>
///
/// <para>
/// Essentials are reserved first, at least half of income. What is left is split 60/40; recurring
/// subscriptions and any leisure redirect come out of the 60% share before it is spread across
/// your discretionary categories.
/// </para>
/// </summary>
public static class BudgetEstimator
{
    private const string RedirectKey = "LeisureRedirect";
    public const string Savings = "Savings";
    public const string Investments = "Investments";

    /// <summary>
    /// Categories that mean something you cannot stop paying.
    /// Everything else is treated as flexible spend.
    /// </summary>
    private static readonly HashSet<string> EssentialCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        "Housing", "Rent And Utilities", "Rent and Utilities", "Utilities", "Mortgage",
        "Food & Groceries", "Groceries", "Healthcare", "Health & Medicine", "Medical",
        "Insurance & pensions", "Insurance", "Transportation", "Gas", "Automotive",
        "Education", "Toiletries", "Debt", "Loan", "Loans", "Childcare",
    };

    public static BudgetEstimate Estimate(Db db, string scope, DateTime? today = null)
    {
        // Passing today pins the window to a fixed date. Otherwise the current date is used.
        var now   = today ?? DateTime.Today;
        // Only the last twelve months of records are read.
        var since = now.AddMonths(-12);

        HashSet<string> redundant;
        // If a lookup fails, it falls back to empty, so the estimate is still produced, just
        // without deduplication or splits.
        try { redundant = TransactionAssembler.RedundantKeys(db); }
        catch { redundant = new HashSet<string>(StringComparer.OrdinalIgnoreCase); }

        Dictionary<long, IReadOnlyList<ScopeShare>> splits;
        try { splits = TransactionAssembler.SplitLedgerRows(db); }
        catch { splits = new Dictionary<long, IReadOnlyList<ScopeShare>>(); }

        var byCategory = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var categoryOfMerchant = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        decimal spending = 0m;
        decimal income = 0m;
        DateTime? earliest = null;
        DateTime? latest = null;

        void Seen(DateTime when)
        {
            if (earliest == null || when < earliest) earliest = when;
            if (latest == null || when > latest) latest = when;
        }

        void Spent(string? category, decimal amount)
        {
            // Zero and negative amounts, such as refunds, are ignored rather than subtracted from
            // spending.
            if (amount <= 0) return;

            spending += amount;
            string label = string.IsNullOrWhiteSpace(category) ? "Uncategorised" : category.Trim();
            byCategory[label] = byCategory.GetValueOrDefault(label) + amount;
        }

        // If a source throws partway through, the rest of that source is skipped, but anything
        // already added stays in the totals.
        try
        {
            foreach (var r in db.GetReceipts(since, now))
            {
                // Rows in the redundant set are counted through another source, so skipping them
                // keeps the same money from being counted twice.
                if (redundant.Contains($"Receipt:{r.Id}")) continue;

                // A receipt with no line items is counted whole under Uncategorised, and only when
                // the receipt's own scope matches.
                if (r.Items.Count == 0)
                {
                    if (r.Scope != scope) continue;
                    Seen(r.PurchasedAt);
                    Spent("Uncategorised", r.Total);
                    continue;
                }

                foreach (var it in r.Items)
                {
                    // An item with no scope of its own takes the receipt's scope.
                    if ((string.IsNullOrEmpty(it.Scope) ? r.Scope : it.Scope) != scope) continue;
                    Seen(r.PurchasedAt);
                    Spent(it.Category, it.LineTotal);
                }
            }
        }
        catch { }

        try
        {
            foreach (var inc in db.GetIncomes(since, now))
            {
                if (inc.Scope != scope) continue;
                if (redundant.Contains($"Income:{inc.Id}")) continue;
                Seen(inc.ReceivedAt);
                income += inc.Net;
            }
        }
        catch { }

        try
        {
            foreach (var entry in db.GetLedgerEntries(since, now, null))
            {
                // Transfers only move money between the user's own accounts, so they count as
                // neither income nor spending.
                if (entry.TransferGroup != null) continue;
                if (redundant.Contains($"Ledger:{entry.Id}")) continue;

                // For a split row, only the shares for this scope count. Amounts are taken as
                // absolute, so the sign convention of a share does not matter.
                if (splits.TryGetValue(entry.Id, out var shares))
                {
                    var mine = shares.Where(share => share.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase)).ToList();
                    // A split row with no share in this scope does not widen the date span.
                    if (mine.Count == 0) continue;

                    Seen(entry.PostedAt);
                    foreach (var share in mine)
                    {
                        if (entry.Kind == MoneyKind.Income)
                            income += Math.Abs(share.Amount);
                        else if (entry.Kind == MoneyKind.Expense)
                            Spent(share.Category, Math.Abs(share.Amount));
                    }
                }
                else if (entry.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase))
                {
                    Seen(entry.PostedAt);
                    if (entry.Kind == MoneyKind.Income)
                        income += entry.Magnitude;
                    else if (entry.Kind == MoneyKind.Expense)
                    {
                        Spent(entry.Category, entry.Magnitude);
                        categoryOfMerchant[SubscriptionDetector.NormalizeMerchant(string.IsNullOrWhiteSpace(entry.Merchant) ? entry.Description : entry.Merchant)] = entry.Category;
                    }
                }
            }
        }
        catch { }

        // The span of the records, in average-length months, never less than one.
        int months = 1;
        if (earliest is DateTime first && latest is DateTime last)
            months = Math.Max(1, (int)Math.Round((last - first).TotalDays / 30.44));

        var monthlyIncome = MoneyRate.FromMonthly(income / months);
        var monthlySpend  = MoneyRate.FromMonthly(spending / months);

        // Your recorded subscriptions, each a charge you already chose to keep.
        decimal subMonthly = 0m;
        var subscriptionBy = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var sub in SubscriptionDetector.Scan(db, scope, 40).Active)
            {
                subMonthly += sub.AnnualCost / 12m;
                // The merchant name, and the category its charges were filed under, are matched
                // against the essential category names. A match is filed under
                // "Insurance & pensions" instead of Subscriptions.
                string category = EssentialCategories.Contains(sub.Merchant)
                    || EssentialCategories.Contains(categoryOfMerchant.GetValueOrDefault(SubscriptionDetector.NormalizeMerchant(sub.Merchant), ""))
                    ? "Insurance & pensions" : "Subscriptions";
                subscriptionBy[category] = subscriptionBy.GetValueOrDefault(category) + sub.AnnualCost / 12m;
            }
        }
        catch { }

        decimal perMonthIncome = monthlyIncome.Monthly;

        var essentialSpend = byCategory
            .Where(kv => EssentialCategories.Contains(kv.Key))
            .Sum(kv => kv.Value) / months;

        // Essential pot = what you actually spend on essentials, but never less than half of
        // income, and never more than the whole income.
        decimal essential = Math.Max(perMonthIncome * 0.50m, essentialSpend);
        // Example: income 2000 and essentials 1400 give an essential pot of 1400. That leaves rest
        // 600, split into 360 long and 240 flex. Essentials of 2500 would be capped at 2000,
        // leaving rest 0.
        if (essential > perMonthIncome)
            essential = perMonthIncome;

        var rest = Math.Max(0m, perMonthIncome - essential); // the discretionary pot to split

        decimal longHalf = rest * 0.60m;
        decimal flexHalf = rest - longHalf;

        decimal subscriptions = subscriptionBy.GetValueOrDefault("Subscriptions");
        // Only the "Subscriptions" bucket comes out of the leisure share. The result never goes
        // below zero.
        decimal leisure = Math.Max(0m, longHalf - subscriptions);

        var leisureRedirect = LoadRedirect(db, scope);
        if (leisureRedirect != null)
            leisure = Math.Max(0m, leisure - leisureRedirect.Monthly);

        var allowances = new List<CategoryAllowance>();

        foreach (var (category, amount) in subscriptionBy.OrderByDescending(kv => kv.Value))
        {
            allowances.Add(new CategoryAllowance(category, amount,
                byCategory.GetValueOrDefault(category) / months, true,
                "Fixed by your recurring charges — this one is already decided."));
        }

        var wantSpend = byCategory
            .Where(kv => !EssentialCategories.Contains(kv.Key) && !subscriptionBy.ContainsKey(kv.Key))
            .Sum(kv => kv.Value) / months;

        foreach (var (category, total) in byCategory.OrderByDescending(kv => kv.Value))
        {
            // Subscriptions are already listed above: a figure can only be one category's share.
            if (subscriptionBy.ContainsKey(category)) continue;

            decimal perMonth = total / months;

            if (EssentialCategories.Contains(category))
            {
                allowances.Add(new CategoryAllowance(category, perMonth, perMonth, false,
                    "A need — budgeted at what it actually costs you."));
                continue;
            }

            // Example: 300 of 500 monthly want spend gives a 0.6 share of leisure. With no want
            // spend, every share is 0.
            decimal share = wantSpend > 0 ? perMonth / wantSpend : 0;

            allowances.Add(new CategoryAllowance(category, leisure * share, perMonth, false,
                "A want — your share of the leisure budget, in proportion to how you already spend."));
        }

        // An estimate counts as reliable only with at least two months of records and positive
        // income.
        bool reliable = months >= 2 && perMonthIncome > 0;

        var note = perMonthIncome <= 0
            ? "No income has been filed yet, so there is nothing to budget from. Scan a pay stub or link a bank and this fills in."
            : months < 2
                ? $"Based on about {months} month of records — treat it as a first sketch, not a budget."
                : $"Based on {months} months of your own records.";

        return new BudgetEstimate(
            monthlyIncome,
            monthlySpend,
            MoneyRate.FromMonthly(essential),
            MoneyRate.FromMonthly(longHalf),
            MoneyRate.FromMonthly(flexHalf),
            MoneyRate.FromMonthly(leisure),
            MoneyRate.FromMonthly(subMonthly),
            allowances,
            leisureRedirect,
            months,
            note,
            reliable);
    }

    /// <summary>
    /// Leisure redirect — the leftover share routed to a goal (e.g. a holiday fund) instead of free spend.
    /// This is the per-scope instance the estimator reads.
    /// </summary>
    public static LeisureRedirect? LoadRedirect(Db db, string scope)
    {
        var raw = db.GetSetting($"{RedirectKey}:{scope}", "");
        // An empty setting means no redirect. SaveRedirect writes "" to clear it.
        if (raw.Length == 0) return null;

        var parts = raw.Split('|');
        // The stored form is "Target|Monthly". A target containing '|', an unparsable amount or a
        // non-positive amount all read back as no redirect.
        if (parts.Length != 2 || !decimal.TryParse(parts[1], out var monthly) || monthly <= 0)
            return null;

        return new LeisureRedirect(parts[0], monthly);
    }

    /// <summary>Save a redirect, or clear it with <c>null</c>.</summary>
    public static void SaveRedirect(Db db, string scope, LeisureRedirect? redirect)
        => db.SetSetting($"{RedirectKey}:{scope}", redirect == null ? "" : $"{redirect.Target}|{redirect.Monthly:0.##}");
}
