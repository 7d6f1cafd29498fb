using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Turns the ledger the app already has into a sensible amount per category, and says
/// whether there is room at all this month.
///
/// Two halves, which are deliberately independent so neither can stop the other. If the
/// ledger cannot be read the suggestions come back empty and the manual editor still
/// works, and vice versa.
///
/// Everything is allocation from the person's own numbers. Nothing to sign in for, nothing
/// to enable, nothing sent anywhere: the suggestion is arithmetic over rows that never
/// leave the machine.
/// </summary>
public static class BudgetAdvisor
{
    /// <summary>
    /// How much headroom a typical month gets on top of the typical month itself.
    /// Ten per cent: a spending limit set far above the centre of the member's own
    /// recent behaviour has stopped being a limit. A month that runs hot still alerts
    /// when it actually gets hot.
    /// </summary>
    private static readonly decimal Headroom = 1.10m;

    /// <summary>
    /// The minimum months of a category before it gets a suggestion. Two, because one
    /// month's worth of a category is not "typical" — it is one month.
    /// </summary>
    private const int MinimumMonths = 2;

    /// <summary>Builds the whole advice payload: the suggested limits and this month's safe-to-spend reading.</summary>
    public static BudgetAdvice Advise(Db db, string scope, int monthsBack = 12,
        DateTime? today = null)
    {
        var now = (today ?? DateTime.Today).Date;
        // Each half catches its own failures, so a broken ledger yields empty suggestions and a
        // cautious safe-to-spend, never an exception.
        var suggestions = Suggest(db, scope, monthsBack, now);
        var safe = SafeToSpendNow(db, scope, now);

        // The months actually measured, not the months asked for.
        var measured = LedgerReader.MonthsBetween(now.AddMonths(-monthsBack), now).Count;
        // The wording repeats Headroom and MinimumMonths, so it must change with them.
        var note = suggestions.Count == 0
            ? "Not enough categorised spending yet to suggest limits. Two months of records is the minimum."
            : $"Suggestions from {monthsBack} month(s) of your own records — the typical month, "
              + "plus a tenth so a normal month fits inside it.";

        return new BudgetAdvice(suggestions, safe, measured, note);
    }

    /// <summary>
    /// Suggests a monthly limit for every category that has really been spent, from the
    /// member's own recent months. Categories with nothing in the window, or fewer than
    /// <see cref="MinimumMonths"/> months of data, are left out rather than given a guessed
    /// figure.
    /// </summary>
    public static List<BudgetSuggestion> Suggest(Db db, string scope, int monthsBack = 12,
        DateTime? today = null)
    {
        var now = (today ?? DateTime.Today).Date;
        // The window runs back for as many months as were asked and ends with last month:
        // today's partial month is not measured.
        var thisMonth = new DateTime(now.Year, now.Month, 1);
        var firstMonth = thisMonth.AddMonths(-monthsBack);
        // Last day of the previous month, so the partial current month never enters the history.
        var lastMonth = new DateTime(now.Year, now.Month, 1).AddDays(-1);
        // A zero or negative monthsBack puts the last measured day before the first month, so no
        // window exists and nothing is suggested.
        if (lastMonth < firstMonth)
        {
            return [];
        }

        Dictionary<string, List<decimal>> history;
        try
        {
            history = LedgerReader.MonthlyByCategory(db, scope, firstMonth, lastMonth);
        }
        catch
        {
            return [];
        }

        // Any target the member has already typed is shown next to the suggestion, so
        // accepting it is a visible overwrite rather than a silent one.
        List<Budget> existing;
        try
        {
            existing = db.GetBudgets(scope);
        }
        catch
        {
            // Budgets that cannot be read only hide the existing limits; the suggestions still
            // come back.
            existing = [];
        }

        var suggestions = new List<BudgetSuggestion>();
        foreach (var (category, values) in history)
        {
            // Months before the category's first appearance are dropped, so a category that
            // only started this year is not measured against a year of empty months. Months
            // after it are kept even when the member has gone quiet on it.
            var series = TrimLeadingZeros(values);
            // After trimming, an all-zero series is left whole, so it can still pass the count
            // check; the sum test drops it, and also drops series where refunds net to nothing.
            if (series.Count < MinimumMonths || series.Sum() <= 0)
            {
                continue;
            }

            // Because quiet months after the first spend are kept, a category idle for over half
            // its months has a zero median and is skipped.
            var typical = LedgerReader.Median(series);
            if (typical <= 0)
            {
                continue;
            }
            var worst = series.Max();

            // Matched case-insensitively, so "Food" and "food" share one budget; with several
            // matches, the first one listed wins.
            var budget = existing.FirstOrDefault(b => b.Category.Equals(category,
                StringComparison.OrdinalIgnoreCase));

            // Headroom is applied before rounding. For example, a typical 122 becomes 134.20,
            // which rounds up in steps of ten to 140.
            suggestions.Add(new BudgetSuggestion(
                Category: category,
                Suggested: RoundUpToFive(typical * Headroom),
                TypicalMonth: Math.Round(typical, 2),
                WorstMonth: Math.Round(worst, 2),
                Months: series.Count,
                ExistingLimit: budget?.MonthlyLimit ?? 0,
                HasExisting: budget is not null,
                Basis: $"Typical month {typical:C0} across {series.Count} month(s); worst was {worst:C0}."));
        }

        // Biggest first: a member deciding where the room is wants the places that can
        // actually move their month, not an alphabetical wall of small numbers.
        return suggestions.OrderByDescending(s => s.TypicalMonth).ToList();
    }

    /// <summary>
    /// What this month looks like against this month's *remaining* days.
    ///
    /// Deliberately remaining days and not a 30-day smear: with five days left there are
    /// five days of risk.
    /// </summary>
    public static SafeToSpend SafeToSpendNow(Db db, string scope, DateTime? today = null)
    {
        var now = (today ?? DateTime.Today).Date;
        var monthStart = new DateTime(now.Year, now.Month, 1);
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        // Today counts as a day left. On the 27th of a 30-day month, that is 3 + 1 = 4 days.
        var daysLeft = Math.Max(1, (monthEnd - now).Days + 1);

        // Movements from the start of the month up to tomorrow, so that today's own rows
        // are included.
        List<Movement> movements;
        try
        {
            movements = LedgerReader.Movements(db, scope, monthStart, now.AddDays(1));
        }
        catch
        {
            movements = [];
        }

        var received = movements.Where(m => m.IsIncome).Sum(m => m.Amount);
        var spent = movements.Where(m => !m.IsIncome).Sum(m => m.Amount);

        // Bills that have not posted yet are money already committed even though they are
        // not in the ledger — a member who ignores them is surprised, which is the exact
        // failure this number exists to prevent.
        decimal dueStillToPost = 0, incomingStillToPost = 0;
        try
        {
            // The outlook starts tomorrow because today's rows are already counted from the ledger
            // above.
            var outlook = BillsCalendar.Build(db, scope,
                from: now.AddDays(1), to: monthEnd, today: now);
            dueStillToPost = outlook.TotalDue;
            incomingStillToPost = outlook.TotalIncoming;
        }
        catch
        {
            // Without the bills list the number is optimistic rather than wrong.
        }

        decimal reserved = 0;
        try
        {
            // The full monthly plan of every goal is set aside, however few days remain.
            reserved = db.GetGoals(scope).Sum(g => g.MonthlyPlan);
        }
        catch
        {
            // Goals missing from the reserve is a higher reading, not a lower one.
        }

        var expectedIncome = received + incomingStillToPost;
        // This can go negative, and Left reports it as is; only PerDay is held at zero.
        var left = expectedIncome - spent - dueStillToPost - reserved;
        var hasIncome = expectedIncome > 0;

        string note;
        if (!hasIncome)
        {
            note = "No income recorded this month yet, so there is nothing to work out what is safe from. "
                   + "File a pay stub or set a payday schedule.";
        }
        else
        {
            note = $"{expectedIncome:C0} in ({received:C0} so far, {incomingStillToPost:C0} still expected) "
                   + $"· {spent:C0} spent · {dueStillToPost:C0} of bills still to land · {reserved:C0} being set aside.";
        }

        // For example, 400 left over 4 days gives 100 a day.
        return new SafeToSpend(
            Left: Math.Round(left, 2),
            PerDay: Math.Round(left > 0 ? left / daysLeft : 0m, 2),
            DaysLeft: daysLeft,
            ExpectedIncome: Math.Round(expectedIncome, 2),
            Spent: Math.Round(spent, 2),
            BillsStillToPost: Math.Round(dueStillToPost, 2),
            Reserved: Math.Round(reserved, 2),
            HasIncome: hasIncome,
            Note: note);
    }

    /// <summary>
    /// Writes the accepted suggestions into the ledger as real budgets — the same table
    /// the hand-set ones live in, so a suggestion can be adjusted or deleted afterwards as
    /// if the member had typed it. Returns how many were written.
    /// </summary>
    public static int Apply(Db db, string scope, IEnumerable<BudgetSuggestion> accepted)
    {
        // Nothing here is caught, so a failed read or save propagates, and budgets saved before
        // the failure stay saved.
        var existing = db.GetBudgets(scope);
        var saved = 0;
        foreach (var suggestion in accepted)
        {
            var current = existing.FirstOrDefault(b => b.Category.Equals(suggestion.Category,
                StringComparison.OrdinalIgnoreCase));
            // An unchanged limit is not rewritten and is not counted in the return value.
            if (current is not null && current.MonthlyLimit == suggestion.Suggested)
            {
                continue;
            }

            // The matched budget's Id and Rollover carry over; an unmatched category goes with Id
            // 0 and no rollover.
            db.SaveBudget(new Budget
            {
                Id = current?.Id ?? 0,
                Scope = scope,
                Category = suggestion.Category,
                MonthlyLimit = suggestion.Suggested,
                Rollover = current?.Rollover ?? false,
            });
            saved++;
        }
        return saved;
    }

    /// <summary>
    /// Drops the empty months that come before a category's first spend, so the median is
    /// not pulled down by months before the category existed.
    /// </summary>
    private static List<decimal> TrimLeadingZeros(List<decimal> series)
    {
        var first = series.FindIndex(v => v > 0);
        // With no positive month, or one in first place, the same list instance is returned
        // untrimmed.
        return first > 0 ? series.Skip(first).ToList() : series;
    }

    /// <summary>
    /// Rounds up to the nearest five, and to the nearest ten or twenty-five above a hundred
    /// and five hundred. A suggested budget of "$134.28" is code talking; "$150" is a
    /// person talking, and a limit a person wrote is the one they believe.
    /// </summary>
    internal static decimal RoundUpToFive(decimal value)
    {
        if (value <= 0)
        {
            return 0;
        }

        var step = value >= 500 ? 25m : value >= 100 ? 10m : 5m;
        // Examples: 47 becomes 50, 134.2 becomes 140, 520 becomes 525, and 499 becomes 500 because
        // its step is still ten. Exact multiples are left unchanged.
        return Math.Ceiling(value / step) * step;
    }
}
