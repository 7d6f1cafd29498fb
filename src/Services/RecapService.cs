/*
 * Builds a one-month spending recap by totalling receipts, incomes and ledger rows for a calendar
 * month and the month before it. Rows are filtered by scope, and entries whose keys appear in the
 * redundant-key set are skipped. Gather produces each month's totals and per-category spend.
 * BuildCategories merges both months' categories and attaches a cohort monthly figure and band.
 * Build computes the savings rate and wraps it all in a Recap, whose computed properties rank the
 * categories.
 */
using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// One month's spending and earnings against (a) last month and, per category,
/// (b) the representative population's monthly spend.
/// </summary>
public sealed record Recap(
    DateTime Month,
    string Scope,
    decimal Spent,
    decimal Earned,
    decimal Saved,
    double SavingsRate,
    decimal PriorSpent,
    decimal PriorEarned,
    int TransactionCount,
    IReadOnlyList<CategoryRecap> Categories,
    BenchmarkRow SavingsComparison,
    string CohortDescription,
    bool HasCohort)
{
    public decimal SpendChange => Spent - PriorSpent;
    /// <summary>
    /// Yields 0 when there was no prior spending instead of dividing by zero; for example, 120
    /// spent against 100 prior gives 20.
    /// </summary>
    public double SpendChangePercent => PriorSpent > 0
        ? (double)((Spent - PriorSpent) / PriorSpent) * 100
        : 0;

    public bool HasData => Spent > 0 || Earned > 0;

    /// <summary>
    /// Scores each benchmarked category by its relative distance from the cohort in either
    /// direction, so 50 against 100 and 150 against 100 both score 0.5; a zero cohort figure scores
    /// 0.
    /// </summary>
    public IEnumerable<CategoryRecap> MostNotable =>
        Categories.Where(c => c.HasBenchmark)
                  .OrderByDescending(c => Math.Abs(
                      c.CohortMonthly == 0 ? 0 : c.ThisMonth / c.CohortMonthly - 1));

    /// <summary>
    /// Categories with no change are left out of both this and BiggestDecrease, and each returns
    /// null when no category qualifies.
    /// </summary>
    public CategoryRecap? BiggestIncrease =>
        Categories.Where(c => c.MonthChange > 0).OrderByDescending(c => c.MonthChange).FirstOrDefault();
    public CategoryRecap? BiggestDecrease =>
        Categories.Where(c => c.MonthChange < 0).OrderBy(c => c.MonthChange).FirstOrDefault();
    public CategoryRecap? TopCategory =>
        Categories.OrderByDescending(c => c.ThisMonth).FirstOrDefault();
}

public static class RecapService
{
    // Ratio of the user's monthly spend to the cohort's:
    //   < 0.6 → WellBelow, < 0.9 → Below, <= 1.1 → Average,
    //   <= 1.5 → Above, otherwise WellAbove.
    internal static BenchmarkBand BandFor(decimal userMonthly, decimal cohortMonthly)
    {
        // A zero or negative cohort figure gives Unknown, which Describe reports through its
        // default arm, and avoids dividing by zero.
        if (cohortMonthly <= 0) return BenchmarkBand.Unknown;

        // For example, 45 against 50 gives 0.9, which is not below 0.9 and so lands in Average,
        // while exactly 0.6 lands in Below.
        var ratio = (double)(userMonthly / cohortMonthly);
        return ratio switch
        {
            < 0.6 => BenchmarkBand.WellBelow,
            < 0.9 => BenchmarkBand.Below,
            <= 1.1 => BenchmarkBand.Average,
            <= 1.5 => BenchmarkBand.Above,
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

    public static Recap Build(Db db, DateTime anyDayInMonth, string scope = "Personal", UserProfile? profile = null)
    {
        // The current window starts on the first of the month, and the prior window ends at that
        // same date, so the two windows share the boundary value.
        var from = new DateTime(anyDayInMonth.Year, anyDayInMonth.Month, 1);
        var to = from.AddMonths(1);
        var priorFrom = from.AddMonths(-1);

        // The stored profile is loaded only when the caller passes none.
        profile ??= UserProfile.Load(db);

        HashSet<string> coupled;
        // If the redundant keys cannot be computed, an empty set is used, so nothing is skipped
        // and the recap still builds.
        try { coupled = TransactionAssembler.RedundantKeys(db); }
        catch { coupled = new HashSet<string>(); }

        var now = Gather(db, from, to, scope, coupled);
        var prior = Gather(db, priorFrom, from, scope, coupled);

        var categories = BuildCategories(now, prior, profile);

        // Savings rate is a fraction, not a percent: earning 2000 and spending 1500 gives 0.25. It
        // is negative when spending exceeds earnings and 0 when nothing was earned.
        var rate = now.Earned <= 0 ? 0 : (double)((now.Earned - now.Spent) / now.Earned);

        return new Recap(
            from, scope,
            now.Spent, now.Earned, now.Earned - now.Spent, rate,
            prior.Spent, prior.Earned,
            now.Count, categories,
            SpendingBenchmarks.CompareSavingsRate(rate),
            profile.CohortDescription(),
            profile.HasCohort);
    }

    private sealed record Window(
        decimal Spent,
        decimal Earned,
        int Count,
        Dictionary<string, decimal> ByCategory);

    private static Window Gather(
        Db db, DateTime from, DateTime to, string scope, ISet<string> coupled)
    {
        decimal spent = 0, earned = 0;
        int count = 0;
        // Case-insensitive keys let "Food" and "food" add into one bucket.
        var byCategory = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        void AddSpend(string? rawCategory, decimal amount)
        {
            // Any category that Normalize maps to null is pooled under "Uncategorised".
            var key = BenchmarkCategories.Normalize(rawCategory) ?? "Uncategorised";
            byCategory[key] = byCategory.TryGetValue(key, out var c) ? c + amount : amount;
        }

        bool ScopeOk(string rowScope) =>
            scope == "All" || rowScope.Equals(scope, StringComparison.OrdinalIgnoreCase);

        foreach (var r in db.GetReceipts(from, to))
        {
            if (!ScopeOk(r.Scope)) continue;
            // The key joins the source and the id and must match the format returned by
            // RedundantKeys for the skip to work.
            if (coupled.Contains($"{LedgerSource.Receipt}:{r.Id}")) continue;

            spent += r.Total;
            count++;

            // Spent takes the receipt total while categories take item line totals, so category
            // sums can differ from Spent when the items do not add up to the total.
            if (r.Items.Count > 0)
            {
                foreach (var item in r.Items)
                    AddSpend(item.Category, item.LineTotal);
            }
            else
            {
                AddSpend(null, r.Total);
            }
        }

        foreach (var i in db.GetIncomes(from, to))
        {
            if (!ScopeOk(i.Scope)) continue;
            if (coupled.Contains($"{LedgerSource.Income}:{i.Id}")) continue;

            earned += i.Net;
            count++;
        }

        List<LedgerEntry> ledger;
        // A failed ledger or split lookup falls back to an empty collection, leaving only receipts
        // and incomes in the totals.
        try { ledger = db.GetLedgerEntries(from, to, null); }
        catch { ledger = new List<LedgerEntry>(); }

        Dictionary<long, IReadOnlyList<ScopeShare>> splits;
        try { splits = TransactionAssembler.SplitLedgerRows(db); }
        catch { splits = new Dictionary<long, IReadOnlyList<ScopeShare>>(); }

        foreach (var row in ledger)
        {
            // Receipt and income rows were already counted from their own tables above, so they
            // are skipped here to avoid counting them twice.
            if (row.SourceKind is LedgerSource.Receipt or LedgerSource.Income) continue;
            if (coupled.Contains($"Ledger:{row.Id}")) continue;

            // A split row is filtered by each share's scope, not by the row's own scope, and adds
            // one to the count however many shares match.
            if (splits.TryGetValue(row.Id, out var shares))
            {
                var live = shares.Where(s => scope == "All" ||
                    s.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase)).ToList();
                if (live.Count == 0) continue;

                count++;
                foreach (var s in live)
                {
                    // Direction comes from the row's sign, while each share's amount is taken as
                    // an absolute value.
                    if (row.Kind == MoneyKind.Expense && row.Amount < 0)
                    {
                        spent += Math.Abs(s.Amount);
                        AddSpend(s.Category, Math.Abs(s.Amount));
                    }
                    else if (row.Kind == MoneyKind.Income && row.Amount > 0)
                    {
                        earned += Math.Abs(s.Amount);
                    }
                }
                continue;
            }

            if (!ScopeOk(row.Scope)) continue;

            switch (row.Kind)
            {
                // Expenses are stored as negative amounts, so a positive expense row or a negative
                // income row is neither summed nor counted.
                case MoneyKind.Expense when row.Amount < 0:
                    spent += -row.Amount;
                    count++;
                    AddSpend(row.Category, -row.Amount);
                    break;
                case MoneyKind.Income when row.Amount > 0:
                    earned += row.Amount;
                    count++;
                    break;
            }
        }

        return new Window(spent, earned, count, byCategory);
    }

    private static List<CategoryRecap> BuildCategories(Window now, Window prior, UserProfile profile)
    {
        // The union of both months' keys means a category spent on only last month still appears,
        // with ThisMonth at 0.
        var keys = now.ByCategory.Keys.Concat(prior.ByCategory.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var list = new List<CategoryRecap>();
        foreach (var key in keys)
        {
            var thisMonth = now.ByCategory.TryGetValue(key, out var a) ? a : 0m;
            var lastMonth = prior.ByCategory.TryGetValue(key, out var b) ? b : 0m;

            var cohortMonthly = SpendingBenchmarks.MonthlyFor(key, profile);
            var band = BandFor(thisMonth, cohortMonthly);
            list.Add(new CategoryRecap(
                key, thisMonth, lastMonth,
                cohortMonthly,
                band,
                Describe(band)));
        }

        return list.OrderByDescending(r => r.ThisMonth).ToList();
    }
}
