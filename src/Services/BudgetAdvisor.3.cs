using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Budget suggestions, and safe-to-spend.
///
/// Two read-only ways of looking at the same ledger. <see cref="Suggest"/> looks backwards and reads
/// what limits this person could afford, one category at a time. <see cref="SafeToSpendNow"/> looks
/// the other way — at what is still booked to come, not what was spent — and says how much can go
/// while still covering what has to be paid.
///
/// Neither writes a thing on its own. The suggestions are handed to the UI for the person to edit; a
/// limit is taken when they accept it (<see cref="Apply"/>), and the safe-to-spend line is only ever
/// information.
/// </summary>
public static class BudgetAdvisor
{
    /// <summary>A month of spending is not a plan. With this little behind it there is nothing to suggest.</summary>
    private const int MinimumMonths = 2;

    /// <summary>
    /// How much room a suggestion is given above the typical month.
    ///
    /// A ceiling that a normal month only just fits under is a ceiling that gets broken every month,
    /// which teaches the person to ignore budgets altogether. One set at the typical month does exactly
    /// that. The headroom is there so a typical month is meant to come in under it.
    /// </summary>
    private static readonly decimal Headroom = 1.10m;

    /// <summary>
    /// One summary for the screen: suggestions together with safe-to-spend, and a note about how much
    /// was behind them. Nothing here writes.
    /// </summary>
    public static BudgetAdvice Advise(Db db, string scope, int monthsBack = 12, DateTime? today = null)
    {
        var now = (today ?? DateTime.Today).Date;
        var suggestions = Suggest(db, scope, monthsBack, now);
        var safe = SafeToSpendNow(db, scope, now);
        // Counts the months spanned by the lookback for the note; it comes from its own window, so
        // it can differ from the months behind any one suggestion.
        int months = LedgerReader.MonthsBetween(now.AddMonths(-monthsBack), now).Count;

        string foot = suggestions.Count == 0
            ? "Not enough categorised spending yet to suggest limits. Two months of records is the minimum."
            : $"Suggestions from {monthsBack} month(s) of your own records — the typical month, " +
              $"plus a tenth so a normal month fits inside it.";

        return new BudgetAdvice(suggestions, safe, months, foot);
    }

    /// <summary>
    /// A starting limit for each category the person actually spends — the typical month, the worst
    /// month, and the limit there is now — biggest first. Empty when there is not enough history to say anything.
    /// </summary>
    public static List<BudgetSuggestion> Suggest(Db db, string scope, int monthsBack = 12, DateTime? today = null)
    {
        var now = (today ?? DateTime.Today).Date;
        // With today in March and monthsBack 12, the window starts on the first of March a year
        // earlier and ends on the last day of February.
        var first = new DateTime(now.Year, now.Month, 1).AddMonths(-monthsBack);
        // The last day of the month before today's, so the month in progress never feeds a
        // suggestion; a half-month would read as a low month and pull the median down.
        var lastCompleteMonth = new DateTime(now.Year, now.Month, 1).AddDays(-1);
        // Only reached when monthsBack is negative; zero still leaves one complete month in the
        // window.
        if (lastCompleteMonth < first) return new List<BudgetSuggestion>();

        Dictionary<string, List<decimal>> byCategory;
        try { byCategory = LedgerReader.MonthlyByCategory(db, scope, first, lastCompleteMonth); }
        catch { return new List<BudgetSuggestion>(); }

        List<Budget> existing;
        try { existing = db.GetBudgets(scope); }
        catch { existing = new List<Budget>(); }

        var suggestions = new List<BudgetSuggestion>();
        foreach (var (category, rawSeries) in byCategory)
        {
            var series = TrimLeadingZeros(rawSeries);
            // Counted after trimming, so a category that began last month has one month of record
            // and is skipped.
            if (series.Count < MinimumMonths) continue;
            if (series.Sum() <= 0m) continue;

            decimal median = LedgerReader.Median(series);
            decimal worst = series.Max();
            // The sum check alone does not cover a series that is mostly zero; with three months
            // 0, 0, 90 after trimming the median is still above zero, but one with more zeros than
            // spending months can land at zero.
            if (median <= 0m) continue;

            var current = existing.FirstOrDefault(b => b.Category.Equals(category, StringComparison.OrdinalIgnoreCase));
            // For a median of 437.62 this gives 481.38, which rounds up to 490.
            decimal suggested = median * Headroom;

            suggestions.Add(new BudgetSuggestion(
                category, RoundUpToFive(suggested), Math.Round(median, 2), Math.Round(worst, 2),
                series.Count, current?.MonthlyLimit ?? 0m, current != null,
                $"Typical month {median:C0} across {series.Count} month(s); worst was {worst:C0}."));
        }

        // Largest typical month first, so the categories that matter most are at the top.
        return suggestions.OrderByDescending(s => s.TypicalMonth).ToList();
    }

    /// <summary>
    /// What can be spent this month and still leave what is owed covered.
    ///
    /// Booked income this month, less what has been spent, less what is due (and not yet paid), less
    /// what is already being set aside for goals. The daily figure is that over the days left, counting
    /// today.
    ///
    /// Deliberately not forecast-balance-less-bills: that would settle the question on a projection of
    /// everything predicted recurring, which is the thing that turns a convenience into an oracle.
    /// </summary>
    public static SafeToSpend SafeToSpendNow(Db db, string scope, DateTime? today = null)
    {
        var now = (today ?? DateTime.Today).Date;
        var monthStart = new DateTime(now.Year, now.Month, 1);
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        // Counts today as a day left: on the 30th of a 30-day month daysLeft is 1, and the floor
        // of 1 keeps the daily division from ever dividing by zero.
        int daysLeft = Math.Max(1, (monthEnd - now).Days + 1);

        // Booked income and spending. Income not yet recorded reads low here, so it is not the only
        // income number used; see the scheduled income below.
        List<Movement> movements;
        // The upper bound is tomorrow, which keeps every movement dated today inside the window.
        try { movements = LedgerReader.Movements(db, scope, monthStart, now.AddDays(1)); }
        catch { movements = new List<Movement>(); }

        decimal incomeSeen = movements.Where(m => m.IsIncome).Sum(m => m.Amount);
        decimal spentSoFar = movements.Where(m => !m.IsIncome).Sum(m => m.Amount);

        decimal billsStillDue = 0m;
        decimal incomeStillDue = 0m;
        try
        {
            // Starts tomorrow so anything due today, already booked as a movement, is not
            // subtracted twice.
            var outlook = BillsCalendar.Build(db, scope, now.AddDays(1), monthEnd, now);
            billsStillDue = outlook.TotalDue;
            incomeStillDue = outlook.TotalIncoming;
        }
        catch
        {
            // No schedules available: there is nothing outstanding to subtract.
        }

        decimal alreadySetAside = 0m;
        try { alreadySetAside = db.GetGoals(scope).Sum(g => g.MonthlyPlan); } catch { }

        // Income counts as in when it has been recorded, plus what is scheduled still to come this month,
        // so a pay that has not yet gone through is already accounted for.
        decimal incomeThisMonth = incomeSeen + incomeStillDue;

        decimal left = incomeThisMonth - spentSoFar - billsStillDue - alreadySetAside;
        bool hasIncome = incomeThisMonth > 0m;

        string note = hasIncome
            ? $"{incomeThisMonth:C0} in ({incomeSeen:C0} so far, {incomeStillDue:C0} still expected) · " +
              $"{spentSoFar:C0} spent · {billsStillDue:C0} of bills still to land · " +
              $"{alreadySetAside:C0} being set aside."
            : "No income recorded this month yet, so there is nothing to work out what is safe from. " +
              "File a pay stub, link a bank, or set a payday schedule.";

        return new SafeToSpend(
            Math.Round(left, 2),
            Math.Round(left > 0m ? left / daysLeft : 0m, 2),
            daysLeft,
            Math.Round(incomeThisMonth, 2),
            Math.Round(spentSoFar, 2),
            Math.Round(billsStillDue, 2),
            Math.Round(alreadySetAside, 2),
            hasIncome,
            note);
    }

    /// <summary>
    /// Accept the suggestions for the given categories, saving each as a monthly limit. Returns how
    /// many were written.
    ///
    /// Rollover is carried over if a limit already exists for the category. Everything else on it
    /// (the name, the scope, the id) is kept.
    /// </summary>
    public static int Apply(Db db, string scope, IEnumerable<BudgetSuggestion> accepted)
    {
        // Read once before the loop, so two accepted suggestions for the same category both
        // compare against the stored limit, not against each other.
        var existing = db.GetBudgets(scope);
        int written = 0;
        foreach (var suggestion in accepted)
        {
            var current = existing.FirstOrDefault(b =>
                b.Category.Equals(suggestion.Category, StringComparison.OrdinalIgnoreCase));
            // A limit already equal to the suggestion is left alone and not counted as written.
            if (current != null && current.MonthlyLimit == suggestion.Suggested) continue;

            db.SaveBudget(new Budget
            {
                Id = current?.Id ?? 0,
                Scope = scope,
                Category = suggestion.Category,
                MonthlyLimit = suggestion.Suggested,
                Rollover = current?.Rollover ?? false
            });
            written++;
        }
        return written;
    }

    /// <summary>
    /// Leading months with nothing in them are left off, so a category only recently started is
    /// judged on its own record and not dragged down by months before it existed.
    ///
    /// Zeros later on stay: a gap then is a month there was nothing, and that is reasonable to budget
    /// for.
    /// </summary>
    private static List<decimal> TrimLeadingZeros(List<decimal> series)
    {
        int firstSpend = series.FindIndex(v => v > 0m);
        // An index of 0 means spending from the first month, and -1 means no spending at all; both
        // return the series unchanged, and the all-zero case is dropped later by the sum check.
        return firstSpend <= 0 ? series : series.Skip(firstSpend).ToList();
    }

    /// <summary>
    /// Tidy figures: rounded up to a step of five below a hundred, ten below five hundred, twenty-five above.
    ///
    /// A limit someone sets and then agrees to ought to be the number they would have had to set by
    /// hand anyway — a suggestion of 437.62 rather than 440.00 reads as an algorithm's opinion. Rounded
    /// up rather than to nearest, so that tidying a figure never makes a limit a little tighter than it
    /// was asked to be on the way.
    /// </summary>
    internal static decimal RoundUpToFive(decimal value)
    {
        if (value <= 0m) return 0m;

        // The thresholds test the unrounded value: 99 steps by 5 to 100, and 101 steps by 10 to
        // 110.
        decimal step = value >= 500m ? 25m : value >= 100m ? 10m : 5m;
        // For 437.62 the step is 10, giving 440; for 503 the step is 25, giving 525.
        return Math.Ceiling(value / step) * step;
    }
}
