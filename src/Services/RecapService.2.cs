using System;
using System.Collections.Generic;
using System.Linq;
using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

public static class RecapService
{
    /// <summary>
    /// Ratio bands: band = user/cohort. Below 0.6 ⇒ well below; below 0.9 ⇒ below;
    /// 0.9–1.1 ⇒ about average; 1.1–1.5 ⇒ above; above 1.5 ⇒ well above. NEVER uses
    /// the word "good" — higher isn't necessarily better.
    /// </summary>
    internal static BenchmarkBand BandFor(decimal userMonthly, decimal cohortMonthly)
    {
        // A zero or negative cohort amount gives no usable ratio and would divide by zero.
        if (cohortMonthly <= 0) return BenchmarkBand.Unknown;

        // Example: 450 spent against a cohort of 500 gives 0.9, which falls in the Average band
        // because 0.9 is inclusive there.
        double ratio = (double)(userMonthly / cohortMonthly);

        return ratio switch
        {
            < 0.6 => BenchmarkBand.WellBelow,
            < 0.9 => BenchmarkBand.Below,
            >= 0.9 and <= 1.1 => BenchmarkBand.Average,
            > 1.1 and <= 1.5 => BenchmarkBand.Above,
            _ => BenchmarkBand.WellAbove,
        };
    }

    public static string Describe(BenchmarkBand band) => band switch
    {
        BenchmarkBand.WellBelow => "well below average",
        BenchmarkBand.Below => "below average",
        BenchmarkBand.Average => "about average",
        BenchmarkBand.Above => "above average",
        BenchmarkBand.WellAbove => "well above average",
        _ => "no comparison available",
    };

    /// <summary>
    /// Build the Recap for <paramref name="anyDayInMonth"/>'s month, compared against the
    /// prior calendar month. A null profile is loaded from the database.
    /// </summary>
    public static Recap Build(Db db, DateTime anyDayInMonth, string scope = "Personal", UserProfile? profile = null)
    {
        var from = new DateTime(anyDayInMonth.Year, anyDayInMonth.Month, 1);
        // Starting from the first of the month keeps AddMonths exact, e.g. 1 Jan gives 1 Feb with
        // no day clamping.
        var to = from.AddMonths(1);                 // exclusive
        var priorFrom = from.AddMonths(-1);

        profile ??= UserProfile.Load(db);

        // Money that lives in BOTH a typed transaction AND the entity ledger would
        // otherwise be added twice; the coupled keys say which rows to skip.
        ISet<string> coupled;
        // If the coupled keys can't be read, nothing is skipped and paired money may be counted
        // twice.
        try { coupled = TransactionAssembler.RedundantKeys(db); }
        catch { coupled = new HashSet<string>(); }

        var now = Gather(db, from, to, scope, coupled);
        // The prior window ends at this month's start, so the two windows share no day.
        var prior = Gather(db, priorFrom, from, scope, coupled);

        // Category rows for every category seen in either month.
        var categories = BuildCategories(now, prior, profile);

        // With no earnings the rate is 0 rather than a division by zero; spending above earnings
        // gives a negative rate, e.g. earned 1000, spent 1200 gives -0.2.
        var overallRate = now.Earned <= 0 ? 0d : (double)((now.Earned - now.Spent) / now.Earned);

        return new Recap(
            Month: from,
            Scope: scope,
            Spent: now.Spent,
            Earned: now.Earned,
            Net: now.Earned - now.Spent,
            SavingsRate: overallRate,
            PreviousSpent: prior.Spent,
            PreviousEarned: prior.Earned,
            TransactionCount: now.Count,
            Categories: categories,
            SavingsRateComparison: SpendingBenchmarks.CompareSavingsRate(overallRate),
            CohortDescription: profile.CohortDescription(),
            HasCohort: profile.HasCohort
        );
    }

    // ---------- internals ---------------------------------------------------

    private sealed record Window(decimal Spent, decimal Earned, int Count, Dictionary<string, decimal> ByCategory);

    private static Window Gather(
        Db db, DateTime from, DateTime to, string scope, ISet<string> coupled)
    {
        decimal spent = 0, earned = 0;
        int count = 0;
        // Categories that differ only by case are merged into one bucket.
        var byCategory = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        void AddCategory(string? rawCategory, decimal amount)
        {
            // Categories that normalise to null are gathered under "Uncategorised".
            var key = BenchmarkCategories.Normalize(rawCategory) ?? "Uncategorised";
            byCategory[key] = byCategory.TryGetValue(key, out var existing) ? existing + amount : amount;
        }

        static bool ScopeMatches(string rowScope, string scope) =>
            scope == "All" || rowScope.Equals(scope, StringComparison.OrdinalIgnoreCase);

        // Typed receipts. A receipt stored via the unified ledger both inserts a typed
        // receipts row AND a ledger expense row, so skip those rows: they're the same
        // wallet money seen twice. Coupled receipts keep their ledger representation
        // and are counted from there instead.
        foreach (var r in db.GetReceipts(from, to))
        {
            if (!ScopeMatches(r.Scope, scope)) continue;
            // A coupled receipt is counted from its ledger row instead, so its money appears
            // exactly once.
            if (coupled.Contains($"Receipt:{r.Id}")) continue;
            spent += r.Total;
            count++;
            // Itemised receipts are categorised by line totals, but spent always takes r.Total, so
            // category sums can differ from spent when the lines don't add up to the total.
            if (r.Items.Count > 0)
            {
                foreach (var it in r.Items)
                    AddCategory(it.Category, it.LineTotal);
            }
            else
            {
                AddCategory(null, r.Total);
            }
        }

        // Income (typed). Skip coupled rows for the same reason as receipts above.
        foreach (var i in db.GetIncomes(from, to))
        {
            if (!ScopeMatches(i.Scope, scope)) continue;
            if (coupled.Contains($"Income:{i.Id}")) continue;
            earned += i.Net;
            count++;
        }

        // Ledger expenses/income, independent of category lines — so a ledger expense
        // with NO category still counts toward monthly spend.
        //
        // A split ledger expense counts per-category, attributed to the PART's own
        // scope. An unsplit ledger row falls back to its single category and wallet scope.
        IReadOnlyList<LedgerEntry> ledgerRows;
        // A failed ledger read leaves the month with only typed receipts and income rather than
        // failing the whole recap.
        try { ledgerRows = db.GetLedgerEntries(from, to, null); }
        catch { ledgerRows = new List<LedgerEntry>(); }

        // Map ledger entry id → its per-category split parts (split ledger expenses only).
        Dictionary<long, IReadOnlyList<ScopeShare>> splits;
        try { splits = TransactionAssembler.SplitLedgerRows(db); }
        catch { splits = new Dictionary<long, IReadOnlyList<ScopeShare>>(); }

        foreach (var row in ledgerRows)
        {
            // Transfers and receipt withdrawals move money without spending or earning it, so
            // counting them would inflate both totals.
            if (row.SourceKind is LedgerSource.Transfer or LedgerSource.ReceiptWithdrawal) continue;

            // Anti-double-count pair already represented by a typed receipt/income.
            if (coupled.Contains($"Ledger:{row.Id}")) continue;

            // SPLIT ledger expense → per-category lines, per-PART scope. Spend only from
            // EXPENSE rows (negative Amount), income only from INCOME rows (positive Amount).
            if (splits.TryGetValue(row.Id, out var parts))
            {
                // A part counts only when its own scope matches, not the wallet row's scope; if no
                // part matches, the whole row is skipped and adds nothing to the count.
                var scopedParts = parts.Where(s => scope == "All"
                    || s.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase)).ToList();
                if (scopedParts.Count == 0) continue;
                // One split row counts as one transaction however many parts match.
                count++;
                foreach (var s in scopedParts)
                {
                    // The sign of the wallet row decides the direction, and each part's magnitude
                    // is taken with Abs, so a part stored with either sign adds the same amount.
                    if (row.Kind == MoneyKind.Expense && row.Amount < 0)
                    {
                        spent += System.Math.Abs(s.Amount);
                        AddCategory(s.Category, System.Math.Abs(s.Amount));
                    }
                    else if (row.Kind == MoneyKind.Income && row.Amount > 0)
                    {
                        earned += System.Math.Abs(s.Amount);
                    }
                }
                continue;
            }

            // UNSPLIT ledger expense or income, including ones that carry a single category.
            if (!ScopeMatches(row.Scope, scope)) continue;
            switch (row.Kind)
            {
                case MoneyKind.Income:
                    if (row.Amount > 0) { earned += row.Amount; count++; }
                    break;
                case MoneyKind.Expense:
                    if (row.Amount < 0) { spent += -row.Amount; count++; AddCategory(row.Category, -row.Amount); }
                    break;
            }
        }

        return new Window(spent, earned, count, byCategory);
    }

    private static List<CategoryRecap> BuildCategories(
        Window now, Window prior, UserProfile profile)
    {
        // A category seen only last month still gets a row, with ThisMonth 0.
        var keys = now.ByCategory.Keys.Concat(prior.ByCategory.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var rows = new List<CategoryRecap>();
        foreach (var key in keys)
        {
            var thisMonth = now.ByCategory.TryGetValue(key, out var t) ? t : 0m;
            var lastMonth = prior.ByCategory.TryGetValue(key, out var l) ? l : 0m;

            var cohort = SpendingBenchmarks.MonthlyFor(key, profile);
            var band = BandFor(thisMonth, cohort);

            rows.Add(new CategoryRecap(key, thisMonth, lastMonth, cohort, band, Describe(band)));
        }

        // Rows are sorted by this month's spend, biggest first; a category that only had spending
        // last month ends up near the bottom.
        return rows.OrderByDescending(r => r.ThisMonth).ToList();
    }
}
