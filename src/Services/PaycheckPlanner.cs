using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// The what-if-money-were-allocated view: when each of your paydays falls and where that could actually go.
///
/// Paydays come from the payday schedules the user set up, not from the bills calendar.
///
/// Amounts come from the ledger: the median net of what that source has actually paid in the last year. A payday with no
/// history is shown as unknown rather than guessed.
/// </summary>
public static class PaycheckPlanner
{
    /// <summary>How many paydays ahead to look.</summary>
    private const int DefaultCount = 6;

    /// <summary>
    /// Builds the plan for one scope. A failed read of schedules, allocations, bills, goals or
    /// accounts is treated as empty rather than thrown, so the view still renders with whatever
    /// could be loaded. Pass today to pin the date; otherwise the local date is used with any time
    /// dropped.
    /// </summary>
    public static PaycheckPlan Build(Db db, string scope, int count = DefaultCount, DateTime? today = null)
    {
        var now = (today ?? DateTime.Today).Date;
        List<PaydaySchedule> schedules;
        try { schedules = db.GetPaydaySchedules(scope); }
        catch { schedules = new List<PaydaySchedule>(); }

        if (schedules.Count == 0)
        {
            return PaycheckPlan.None(
                "No payday schedules yet. Set one on the week planner — say when each income source pays and this fills in " +
                "with the amounts it has actually paid.");
        }

        List<PaycheckAllocation> allocations;
        try { allocations = db.GetPaycheckAllocations(scope); }
        catch { allocations = new List<PaycheckAllocation>(); }

        var pay = TypicalPay(db, scope, schedules, now);
        var paydays = UpcomingPaydays(schedules, now, count);
        if (paydays.Count == 0)
        {
            return PaycheckPlan.None("No paydays fall in the next few months on these schedules.");
        }

        // Each payday only counts the bills that fall between it and the next payday.
        var windowEnd = paydays[^1].On;
        List<DueItem> bills;
        try { bills = BillsCalendar.Build(db, scope, now, windowEnd.AddDays(60), now).Outgoing.ToList(); }
        catch { bills = new List<DueItem>(); }

        var names = GoalNames(db, scope);
        var accounts = AccountNames(db);

        var checks = new List<Paycheck>();
        for (int i = 0; i < paydays.Count; i++)
        {
            var (date, source) = paydays[i];
            // A source with no logged income is missing from pay and yields 0, which marks the
            // payday as unknown instead of guessing an amount.
            var amount = pay.GetValueOrDefault(source);
            var known = amount > 0m;

            // The final payday has no following one in the list, so its window length falls back
            // to its schedule's nominal cadence gap.
            var nextPayday = i + 1 < paydays.Count
                ? paydays[i + 1].On
                : date.AddDays(NominalGap(schedules, source));

            // An allocation with an empty Source applies to every source; otherwise it matches the
            // payday's source ignoring case. Id breaks SortOrder ties so slice order is stable
            // between builds.
            var slices = allocations
                .Where(a => a.Source.Length == 0 || a.Source.Equals(source, StringComparison.OrdinalIgnoreCase))
                .OrderBy(a => a.SortOrder).ThenBy(a => (long)a.Id)
                .Select(a => new PaycheckSlice(a, LabelFor(a, names, accounts), IconFor(a), a.AmountOf(amount)))
                .ToList();

            var plan = Math.Round(slices.Sum(s => s.Amount), 2);
            // The window is half-open: a bill due on the next payday belongs to that next payday,
            // not to this one.
            var billed = Math.Round(bills.Where(d => d.On >= date && d.On < nextPayday).Sum(d => d.Amount), 2);
            checks.Add(new Paycheck(date, source, Math.Round(amount, 2), known, slices, plan, billed, nextPayday));
        }

        var unknown = checks.Count(p => !p.AmountKnown);
        var note = $"{schedules.Count} schedule(s), {allocations.Count} allocation(s)." +
                   (unknown > 0
                        ? $" {unknown} of these pays has no recorded history, so no amount is shown for it."
                        : " Amounts are the median of what each source has actually paid.");
        return new PaycheckPlan(checks, allocations, true, note);
    }

    /// <summary>
    /// The next actual payday dates, soonest first.
    ///
    /// Walks forward one day at a time and asks the schedule whether that date is a payday, rather than stepping by the cadence's
    /// nominal number of days. Looks at most 400 days ahead.
    /// </summary>
    internal static List<(DateTime On, string Source)> UpcomingPaydays(IReadOnlyList<PaydaySchedule> schedules, DateTime from, int count)
    {
        var found = new List<(DateTime, string)>();
        // Days are checked in ascending order, so the result is already soonest first. When two
        // schedules share a day, schedule order decides which is listed first, and the count can
        // cut off in the middle of that day.
        for (var day = from; day <= from.AddDays(400) && found.Count < count; day = day.AddDays(1))
        {
            foreach (var s in schedules)
            {
                if (PayCadence.OccursOn(s, day))
                {
                    found.Add((day, s.Source));
                    if (found.Count >= count) break;
                }
            }
        }
        return found;
    }

    /// <summary>
    /// What each source has typically paid: the median net of its logged income over the last year.
    ///
    /// Median rather than mean or "last check" - one skipped week leaves a zero and a bonus check leaves a spike, and the median
    /// shrugs off both. Keyed on the schedule's <see cref="PaydaySchedule.Source"/>, so several schedules for the same source share
    /// one typical amount.
    /// </summary>
    internal static Dictionary<string, decimal> TypicalPay(Db db, string scope, IReadOnlyList<PaydaySchedule> schedules, DateTime now)
    {
        var by = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        List<Income> logged;
        // The upper bound is tomorrow so that income logged today is still included.
        try { logged = db.GetIncomes(now.AddMonths(-12), now.AddDays(1)); }
        catch { return by; }
        foreach (var s in schedules)
        {
            var nets = logged.Where(i => i.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase)
                                      && i.Source.Equals(s.Source, StringComparison.OrdinalIgnoreCase))
                             .Select(i => i.Net).ToList();
            // Only the scope passed in counts. A source with no nets is left out of the map, never
            // set to zero.
            if (nets.Count > 0) by[s.Source] = LedgerReader.Median(nets);
        }
        return by;
    }

    /// <summary>
    /// A nominal gap for the last payday of the window, which otherwise has no "next payday" to measure to. It only decides how much
    /// of the final stretch's bills get counted.
    /// </summary>
    private static int NominalGap(IReadOnlyList<PaydaySchedule> schedules, string source)
    {
        // The first schedule for the source decides the gap. An unknown cadence, or no matching
        // schedule, falls back to 30 days.
        var cadence = schedules.FirstOrDefault(s => s.Source.Equals(source, StringComparison.OrdinalIgnoreCase))?.Cadence;
        return cadence switch
        {
            "weekly" => 7,
            "biweekly" => 14,
            "semi-1-15" or "semi-15-eom" => 15,
            _ => 30,
        };
    }

    // ---- labels -------------------------------------------------------------------------------------

    /// <summary>Goal ids to the name the planner should show for them.</summary>
    private static Dictionary<string, string> GoalNames(Db db, string scope)
    {
        // ToDictionary throws on a duplicate key, and the catch then returns an empty map, so
        // every slice shows the deleted-goal label.
        try { return db.GetGoals(scope).ToDictionary(g => g.Id.ToString(), g => g.Name); }
        catch { return new Dictionary<string, string>(); }
    }

    /// <summary>Account ids to their display name, with closed accounts included so a slice still points at something real.</summary>
    private static Dictionary<string, string> AccountNames(Db db)
    {
        try { return db.GetAccounts(includeClosed: true).ToDictionary(a => a.Id.ToString(), a => a.Name); }
        catch { return new Dictionary<string, string>(); }
    }

    private static string LabelFor(PaycheckAllocation a, IReadOnlyDictionary<string, string> goals, IReadOnlyDictionary<string, string> accounts) => a.TargetKind switch
    {
        AllocationTarget.Savings => "Savings",
        AllocationTarget.Goal => goals.GetValueOrDefault(a.Target, "A goal that has since been deleted"),
        AllocationTarget.Debt => accounts.GetValueOrDefault(a.Target, "An account that has since been removed"),
        _ => string.IsNullOrWhiteSpace(a.Target) ? "Uncategorised" : a.Target,
    };

    private static string IconFor(PaycheckAllocation a) => a.TargetKind switch
    {
        AllocationTarget.Savings => "🏦",
        AllocationTarget.Goal => "🎯",
        AllocationTarget.Debt => "💳",
        _ => "🧾",
    };
}
