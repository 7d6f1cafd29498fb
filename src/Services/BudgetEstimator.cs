using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CynoVo.Data;
using CynoVo.Models;
using Receipts = CynoVo.Models.Receipt;

namespace CynoVo.Services;

/// <summary>
/// Composes the existing budgeting machinery into one answer.
///
/// <see cref="SubscriptionDetector"/> already finds what the recurring charges cost a month;
/// this class joins that with what people actually spend. It sizes the budget from recorded
/// history, then gives the leisure allowances back up to the recurring charges inside them
/// and proportionally across the rest.
/// </summary>
public static class BudgetEstimator
{
    private static readonly HashSet<string> EssentialCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        // Merchants and transactions were sometimes filed Housing, sometimes
        // Rent And Utilities, sometimes a lineitem category, so every place that buckets
        // spending has to agree that they are the same need.
        "Housing", "Rent And Utilities", "Rent and Utilities", "Utilities", "Mortgage",
        "Food & Groceries", "Groceries",
        "Healthcare", "Health & Medicine", "Medical",
        "Insurance & pensions", "Insurance", "Transportation", "Gas", "Automotive",
        "Education", "Toiletries", "Debt", "Loan", "Loans", "Childcare",
    };

    const string RedirectKey = "LeisureRedirect";

    public const string Savings = "Savings";
    public const string Investments = "Investments";

    /// <summary>
    /// Estimates a month's budget for one scope from its own recorded history.
    /// </summary>
    /// <returns>
    /// Always, even on an empty database. <see cref="BudgetEstimate.HasEnoughData"/> says whether the
    /// numbers mean anything yet; a figure built on a week of records is a guess and must
    /// not be presented with the same weight as one built on a year.
    /// </returns>
    public static BudgetEstimate Estimate(Db db, string scope, DateTime? today = null)
    {
        // Passing a date fixes the window, so the same data always gives the same estimate.
        DateTime now = today ?? DateTime.Today;
        // A year back is where "average" stops being flattered by one seasonal month and
        // still contains something that happened recently.
        DateTime from = now.AddMonths(-12);
        // Records that were committed into the books and then re-filed show as their own
        // twin. Counting both makes every category below look heavier than it really is,
        // and the allowances follow it.
        HashSet<string> redundant;
        // If the duplicate lookup fails, nothing is skipped and twins are counted twice rather
        // than losing the estimate.
        try { redundant = TransactionAssembler.RedundantKeys(db); }
        catch { redundant = new HashSet<string>(StringComparer.OrdinalIgnoreCase); }

        Dictionary<long, IReadOnlyList<ScopeShare>> splits;
        try { splits = TransactionAssembler.SplitLedgerRows(db); }
        catch { splits = new Dictionary<long, IReadOnlyList<ScopeShare>>(); }

        var byCategory = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var categoryOfMerchant = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        decimal spending = 0, income = 0;
        DateTime? earliest = null, latest = null;

        void Note(DateTime when)
        {
            if (earliest is null || when < earliest.Value) earliest = when;
            if (latest is null || when > latest.Value) latest = when;
        }
        void Spend(string category, decimal amount)
        {
            // Zero and negative amounts are dropped, so refunds never lower a category.
            if (amount <= 0) return;
            spending += amount;
            string key = string.IsNullOrWhiteSpace(category) ? "Uncategorised" : category.Trim();
            byCategory[key] = byCategory.GetValueOrDefault(key) + amount;
        }

        // Each source has its own guard, so a failure drops only the rest of that source. Amounts
        // already added before the failure stay in.
        try
        {
            foreach (Receipts r in db.GetReceipts(from, now))
            {
                if (redundant.Contains("Receipt:" + r.Id)) continue;
                // A receipt with no line items is taken whole as Uncategorised, scoped by the
                // receipt itself.
                if (r.Items.Count == 0)
                {
                    if (r.Scope != scope) continue;
                    Note(r.PurchasedAt);
                    Spend("Uncategorised", r.Total);
                    continue;
                }
                foreach (ReceiptItem lc in r.Items)
                {
                    // A line item's own scope wins over the receipt's when set. The date is noted
                    // only for items in this scope.
                    if ((string.IsNullOrEmpty(lc.Scope) ? r.Scope : lc.Scope) != scope) continue;
                    Note(r.PurchasedAt);
                    Spend(lc.Category, lc.LineTotal);
                }
            }
        }
        catch { /* a figure is worth less than opening the page */ }

        try
        {
            foreach (Income i in db.GetIncomes(from, now))
            {
                if (i.Scope != scope || redundant.Contains("Income:" + i.Id)) continue;
                Note(i.ReceivedAt);
                income += i.Net;
            }
        }
        catch { }

        try
        {
            foreach (LedgerEntry e in db.GetLedgerEntries(from, now, null))
            {
                if (e.TransferGroup is not null) continue; // money moving, not money spent
                if (redundant.Contains("Ledger:" + e.Id)) continue;

                // A line that still carries its own pieces is counted by those pieces.
                if (splits.TryGetValue(e.Id, out IReadOnlyList<ScopeShare>? pieces))
                {
                    List<ScopeShare> here = pieces.Where(s => s.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase)).ToList();
                    // A split line with no piece in this scope contributes nothing, not even its
                    // date.
                    if (here.Count == 0) continue;
                    Note(e.PostedAt);
                    foreach (ScopeShare s in here)
                    {
                        // Pieces are taken as magnitudes and added by the line's kind. Kinds other
                        // than income and expense are ignored.
                        if (e.Kind == MoneyKind.Income) income += Math.Abs(s.Amount);
                        else if (e.Kind == MoneyKind.Expense) Spend(s.Category, Math.Abs(s.Amount));
                    }
                    continue;
                }

                if (!e.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase)) continue;
                Note(e.PostedAt);
                if (e.Kind == MoneyKind.Income) income += e.Magnitude;
                else if (e.Kind == MoneyKind.Expense)
                {
                    Spend(e.Category, e.Magnitude);
                    categoryOfMerchant[SubscriptionDetector.NormalizeMerchant(string.IsNullOrWhiteSpace(e.Merchant) ? e.Description : e.Merchant)] = e.Category;
                }
            }
        }
        catch { }

        // The active window depends on how much evidence there is behind it. No history at
        // all counts as one month rather than dividing by zero.
        int months = 1;
        if (earliest is { } first && latest is { } last)
            months = Math.Max(1, (int)Math.Round((last - first).TotalDays / 30.44));

        var monthlyIncome = MoneyRate.FromMonthly(income / months);
        var monthlySpend = MoneyRate.FromMonthly(spending / months);

        // Recurring charges are committed before a want exists to negotiate them down.
        // Reading them from merchant history rather than from what was decided is the whole
        // point: the number under Wants is something a person actually spends, not a target.
        decimal committed = 0;
        var committedByCategory = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (Subscription s in SubscriptionDetector.Scan(db, scope, 40).Active)
            {
                committed += s.AnnualCost / 12;
                // The merchant name, and the category its charges were filed under, are matched
                // against the essential category names. A recurring charge for a need is filed as
                // Insurance & pensions.
                string bucket = EssentialCategories.Contains(s.Merchant)
                    || EssentialCategories.Contains(categoryOfMerchant.GetValueOrDefault(SubscriptionDetector.NormalizeMerchant(s.Merchant), ""))
                    ? "Insurance & pensions" : "Subscriptions";
                committedByCategory[bucket] = committedByCategory.GetValueOrDefault(bucket) + s.AnnualCost / 12;
            }
        }
        catch { }

        decimal gross = monthlyIncome.Monthly;

        // Essentials are sized from the spending actually observed in essential categories on
        // this profile, with half of the income as a floor.
        decimal observedEssentialsMonthly = byCategory
            .Where(kv => EssentialCategories.Contains(kv.Key))
            .Sum(kv => kv.Value) / months;

        // Half the income is a floor even when observed essentials are lower. Gross 3000 with 1800
        // of essentials gives needs 1800, slack 1200, wants 720, future 480.
        decimal needs = Math.Max(gross * 0.50M, observedEssentialsMonthly);
        if (needs > gross) needs = gross; // the machine cannot be paid with money it does not have

        decimal slack = Math.Max(0, gross - needs);
        decimal wants = slack * 0.60M;
        decimal future = slack - wants;

        decimal subscriptions = committedByCategory.GetValueOrDefault("Subscriptions");
        // Only the Subscriptions bucket comes out of wants. Recurring charges filed under
        // Insurance & pensions are needs and leave leisure untouched.
        decimal leisure = Math.Max(0, wants - subscriptions);

        LeisureRedirect? redirect = LoadRedirect(db, scope);
        // The redirected amount comes out of leisure, never pushing it below zero.
        if (redirect is not null) leisure = Math.Max(0, leisure - redirect.Monthly);

        var allowances = new List<CategoryAllowance>();
        // Committed buckets come first, largest first. Their observed figure is whatever was spent
        // under a category of the same name.
        foreach ((string category, decimal amount) in committedByCategory.OrderByDescending(kv => kv.Value))
            allowances.Add(new CategoryAllowance(
                category, amount, byCategory.GetValueOrDefault(category) / months,
                IsCommitted: true,
                Basis: "Fixed by your recurring charges — this one is already decided."));

        decimal nonEssentialTotal = byCategory
            .Where(kv => !EssentialCategories.Contains(kv.Key) && !committedByCategory.ContainsKey(kv.Key))
            .Sum(kv => kv.Value) / months;

        foreach ((string category, decimal amount) in byCategory.OrderByDescending(kv => kv.Value))
        {
            // A category already listed as a committed bucket is skipped so it does not appear
            // twice.
            if (committedByCategory.ContainsKey(category)) continue;
            decimal monthlyAmount = amount / months;

            if (EssentialCategories.Contains(category))
            {
                allowances.Add(new CategoryAllowance(
                    category, monthlyAmount, monthlyAmount, IsCommitted: false,
                    Basis: "A need — budgeted at what it actually costs you."));
                continue;
            }

            // Each want gets the part of leisure equal to its part of observed non-essential
            // spending. 200 out of 800 a month receives a quarter of leisure. With no
            // non-essential spending the share is zero, not a division by zero.
            decimal share = nonEssentialTotal > 0 ? monthlyAmount / nonEssentialTotal : 0;
            allowances.Add(new CategoryAllowance(
                category, leisure * share, monthlyAmount, IsCommitted: false,
                Basis: "A want — your share of the leisure budget, in proportion to how you already spend."));
        }

        // Needs at least two months of history and some income. One without the other still yields
        // numbers but flags them as thin.
        bool enough = months >= 2 && gross > 0;
        string basis = gross <= 0
            ? "No income has been filed yet, so there is nothing to budget from. Scan a pay stub and this fills in."
            : months < 2
                ? $"Based on about {months} month of records — treat it as a first sketch, not a budget."
                : $"Based on {months} months of your own records.";

        return new BudgetEstimate(
            monthlyIncome,
            monthlySpend,
            MoneyRate.FromMonthly(needs),
            MoneyRate.FromMonthly(wants),
            MoneyRate.FromMonthly(future),
            MoneyRate.FromMonthly(leisure),
            MoneyRate.FromMonthly(committed),
            allowances, redirect, months, basis, enough);
    }

    // ------------------------------------------------------------------ redirect

    public static LeisureRedirect? LoadRedirect(Db db, string scope)
    {
        string raw = db.GetSetting(RedirectKey + ":" + scope, "");
        if (raw.Length == 0) return null;
        string[] p = raw.Split('|');
        // Expects exactly "target|amount" with a positive amount. Anything else reads as no
        // redirect.
        if (p.Length != 2 || !decimal.TryParse(p[1], out decimal monthly) || monthly <= 0) return null;
        return new LeisureRedirect(p[0], monthly);
    }

    public static void SaveRedirect(Db db, string scope, LeisureRedirect? redirect)
        => db.SetSetting(RedirectKey + ":" + scope, redirect is null ? "" : $"{redirect.Target}|{redirect.Monthly:0.##}");
}

/// <summary>
/// A month's budget for one scope, with the allowances per category and how much
/// history it was built on.
/// </summary>
public sealed record BudgetEstimate(
    MoneyRate Income,
    MoneyRate Spending,
    MoneyRate Needs,
    MoneyRate Wants,
    MoneyRate Future,
    MoneyRate Leisure,
    MoneyRate Committed,
    IReadOnlyList<CategoryAllowance> Allowances,
    LeisureRedirect? Redirect,
    int MonthsObserved,
    string Basis,
    bool HasEnoughData)
{
    public MoneyRate Income { get; init; } = Income;
    public MoneyRate Spending { get; init; } = Spending;
    public MoneyRate Needs { get; init; } = Needs;
    public MoneyRate Wants { get; init; } = Wants;
    public MoneyRate Future { get; init; } = Future;
    public MoneyRate Leisure { get; init; } = Leisure;
    public MoneyRate Committed { get; init; } = Committed;
    public IReadOnlyList<CategoryAllowance> Allowances { get; init; } = Allowances;
    public LeisureRedirect? Redirect { get; init; } = Redirect;
    public int MonthsObserved { get; init; } = MonthsObserved;
    public string Basis { get; init; } = Basis;
    public bool HasEnoughData { get; init; } = HasEnoughData;
}
