using System;
using System.Collections.Generic;
using System.Linq;
using CynoVo.Models;

namespace CynoVo.Services.Calculators;

/// <summary>
/// Compound growth with regular contributions, and the saving a goal needs.
/// </summary>
public static class GrowthCalculator
{
    /// <summary>Past this the simulation stops rather than hanging the page.</summary>
    private const int MaxMonths = 1200;

    private const string GrowthDisclosure =
        "The return is applied evenly, every period, for the whole projection. Real markets do not do that: " +
        "the same average return with a bad first year and a good last one leaves a materially different balance, " +
        "and this does not model that. Contributions arrive on time and, where you set an annual increase, they " +
        "rise on each anniversary. The inflation-adjusted figure is today's money — the same balance discounted at " +
        "the rate you set — and is shown beside the nominal one because a large number thirty years out is not the " +
        "number it looks like. Tax and fees are not modelled; both matter, and an expense ratio of one percent over " +
        "thirty years is a great deal more than one percent of the total. This is arithmetic on the figures you " +
        "entered, not financial advice and not a forecast. Soldeto is not a licensed adviser, returns are not " +
        "guaranteed, and nothing here knows anything about your circumstances beyond what is on this page.";

    private const string SavingsDisclosure =
        "Contributions arrive on time, every period, and the return is steady — real returns are not, and a steady " +
        "one is a simplification rather than a promise. Interest is credited at the compounding frequency you chose " +
        "and the balance is walked month by month, so what the chart draws is what the figures add up to. Nothing " +
        "here models tax on the interest, fees, or a contribution you miss. This is arithmetic on the figures you " +
        "entered, not financial advice and not a forecast. Soldeto is not a licensed adviser, returns are not " +
        "guaranteed, and nothing here knows anything about your circumstances beyond what is on this page.";

    /// <summary>
    /// Which inputs the growth calculator reads, and how they are stored in a scenario.
    /// </summary>
    /// <param name="StartingBalance">Balance at the first month. Can be zero.</param>
    /// <param name="Contribution">Added each <paramref name="ContributionCadence"/>.</param>
    /// <param name="ContributionCadence">How often the contribution is added.</param>
    /// <param name="ContributeAtStartOfPeriod">
    /// New money arrives at the start of each month rather than the end, so it starts earning
    /// a month sooner.
    /// </param>
    /// <param name="AnnualReturnPercent">The return, as entered.</param>
    /// <param name="Compounding">How the return is applied within a year.</param>
    /// <param name="Years">How long to run it for.</param>
    /// <param name="AnnualInflationPercent">
    /// Zero means no inflation figure: the result is then in future money and that is the whole
    /// figure. Entered rather than invented, because "4% inflation" is a believable-looking
    /// number and the tool no longer gets to make one up on the caller's behalf.
    /// </param>
    /// <param name="AnnualIncreasePercent">
    /// How much the contribution rises each year. Zero leaves it flat.
    /// </param>
    /// <param name="Steps">
    /// Changes to the contribution from a given month — "300 a month for five years, then 500".
    /// <paramref name="Contribution"/> applies until the first one kicks in. A change at a
    /// month beyond what is projected is never used.
    /// </param>
    public sealed record GrowthInputs(decimal StartingBalance = 0m, decimal Contribution = 0m, Cadence ContributionCadence = Cadence.Monthly,
        bool ContributeAtStartOfPeriod = false, decimal AnnualReturnPercent = 0m,
        Compounding Compounding = Compounding.Monthly, int Years = 10, decimal AnnualInflationPercent = 0m,
        decimal AnnualIncreasePercent = 0m,
        System.Collections.Generic.IReadOnlyList<ContributionStep>? Steps = null)
    {
        public const string KeyStart = "growth.starting";
        public const string KeyContribution = "growth.contribution";
        public const string KeyCadence = "growth.cadence";
        public const string KeyAtStart = "growth.contributeAtStart";
        public const string KeyReturn = "growth.returnPercent";
        public const string KeyCompounding = "growth.compounding";
        public const string KeyYears = "growth.years";
        public const string KeyInflation = "growth.inflationPercent";
        public const string KeyIncrease = "growth.annualIncreasePercent";

        /// <summary>
        /// A table of rows rather than a month and an amount as separate lists. Two parallel
        /// lists would agree on how many steps there were only by coincidence, and a reorder in
        /// one would quietly pair a month with the wrong amount.
        /// </summary>
        public const string RowSteps = "growth.step";
        public const string RowStepMonth = "month";
        public const string RowStepAmount = "amount";

        public int Months => System.Math.Max(0, Years) * 12;

        public static GrowthInputs From(ScenarioInputs i) => new(
            i.Money(KeyStart), i.Money(KeyContribution), i.Enum(KeyCadence, Cadence.Monthly), i.Bool(KeyAtStart),
            i.Percent(KeyReturn), i.Enum(KeyCompounding, Compounding.Monthly), i.Int(KeyYears, 10),
            i.Percent(KeyInflation), i.Percent(KeyIncrease),
            i.Rows(RowSteps).Select(r => new ContributionStep(r.Int(RowStepMonth), r.Money(RowStepAmount))).ToList());

        public ScenarioInputs ToInputs()
        {
            ScenarioInputs inputs = new ScenarioInputs()
                .Set(KeyStart, StartingBalance)
                .Set(KeyContribution, Contribution)
                .Set(KeyCadence, ContributionCadence)
                .Set(KeyAtStart, ContributeAtStartOfPeriod)
                .Set(KeyReturn, AnnualReturnPercent)
                .Set(KeyCompounding, Compounding)
                .Set(KeyYears, Years)
                .Set(KeyInflation, AnnualInflationPercent)
                .Set(KeyIncrease, AnnualIncreasePercent);
            foreach (ContributionStep step in Steps ?? [])
            {
                inputs.AddRow(RowSteps, row => row.Set(RowStepMonth, step.FromMonth).Set(RowStepAmount, step.Amount));
            }
            return inputs;
        }
    }

    /// <summary>"I have this much, I can put this much towards it, when do I get there."</summary>
    public sealed record SavingsGoalInputs(decimal GoalAmount = 0m, decimal CurrentSavings = 0m,
        DateTime? TargetDate = null, decimal AnnualReturnPercent = 0m,
        Compounding Compounding = Compounding.Monthly, Cadence ContributionCadence = Cadence.Monthly,
        decimal PlannedContribution = 0m)
    {
        public const string KeyGoal = "goal.amount";
        public const string KeySaved = "goal.saved";
        public const string KeyTarget = "goal.targetDate";
        public const string KeyReturn = "goal.returnPercent";
        public const string KeyCompounding = "goal.compounding";
        public const string KeyCadence = "goal.cadence";
        public const string KeyPlanned = "goal.plannedContribution";

        /// <summary>What still has to be found, with nothing for what is already there.</summary>
        public decimal Remaining => Money.AtLeastZero(GoalAmount - CurrentSavings);

        public static SavingsGoalInputs From(ScenarioInputs i) => new(
            i.Money(KeyGoal), i.Money(KeySaved), i.Date(KeyTarget), i.Percent(KeyReturn),
            i.Enum(KeyCompounding, Compounding.Monthly), i.Enum(KeyCadence, Cadence.Monthly), i.Money(KeyPlanned));

        public ScenarioInputs ToInputs()
        {
            ScenarioInputs inputs = new ScenarioInputs()
                .Set(KeyGoal, GoalAmount)
                .Set(KeySaved, CurrentSavings)
                .Set(KeyReturn, AnnualReturnPercent)
                .Set(KeyCompounding, Compounding)
                .Set(KeyCadence, ContributionCadence)
                .Set(KeyPlanned, PlannedContribution);
            if (TargetDate is { } target)
            {
                inputs.Set(KeyTarget, target);
            }
            return inputs;
        }
    }

    /// <summary>
    /// The money added in month N: the contribution stepped on each anniversary, then
    /// overridden by the latest <see cref="ContributionStep"/> that has begun.
    /// </summary>
    /// <remarks>
    /// The increase applies to whichever amount is in force, which is what "it will get to
    /// 500 by then" means.
    /// </remarks>
    public static Func<int, decimal> Schedule(decimal amount, Cadence cadence,
        decimal annualIncreasePercent = 0m, IReadOnlyList<ContributionStep>? steps = null)
    {
        // Steps at month zero or below are dropped, and the rest are sorted so the latest step
        // that has begun can be found by scanning from the end. Two steps on the same month keep
        // their entered order, so the later one wins.
        List<ContributionStep> ordered = (steps ?? []).Where(s => s.FromMonth > 0).OrderBy(s => s.FromMonth).ToList();
        return month =>
        {
            // With no step begun yet, the base amount applies. A step with an amount of zero stops
            // contributions entirely, including any annual increase.
            decimal per = ordered.LastOrDefault(s => s.FromMonth <= month)?.Amount ?? amount;
            if (per == 0m)
            {
                return 0m;
            }
            if (annualIncreasePercent != 0m)
            {
                // Months are 1-based, so months 1 to 12 are year zero and get no increase. Month
                // 13 is the first raised month: at 3% a 200 contribution becomes 206.00, and at
                // month 25 it becomes 212.18.
                int years = (month - 1) / 12;
                if (years > 0)
                {
                    // The increase is worked out fresh from the amount in force each month rather
                    // than carried forward, so a step that begins mid-way is raised by every
                    // anniversary already passed, not only by those after it began.
                    per = Money.Round(per * Money.Pow(1m + annualIncreasePercent / 100m, years));
                }
            }
            return cadence switch
            {
                // Weekly and fortnightly scale to a month, because the page is monthly and
                // two schedules of the same arithmetic add nothing.
                Cadence.Weekly => Money.Round(per * 52m / 12m),
                Cadence.Fortnightly => Money.Round(per * 26m / 12m),
                Cadence.Monthly => Money.Round(per),
                Cadence.Quarterly => month % 3 == 0 ? Money.Round(per) : 0m,
                Cadence.Yearly => month % 12 == 0 ? Money.Round(per) : 0m,
                _ => 0m,
            };
        };
    }

    /// <summary>
    /// Month by month: interest on what is there, then the contribution. The balance chart
    /// on the page is drawn from these rows, so the two cannot disagree — and the figures
    /// add up: <see cref="CalcMonth.Closing"/> is always the opening plus both the legs this
    /// records.
    /// </summary>
    /// <param name="contributeAtStart">
    /// The contribution goes in before that month's interest, so it earns for the whole
    /// month rather than arriving at the end of it. Interest itself is whatever
    /// <paramref name="annualReturnPercent"/> and the compounding frequency work out to, so
    /// a contribution made at the start of a period earns more than one made at the end.
    /// Off keeps the long-standing assumption, which earns a month less and is therefore
    /// the stricter of the two.
    /// </param>
    /// <param name="from">
    /// The first month of the projection, and so the date on <see cref="CalcMonth.On"/>.
    /// Nothing in the arithmetic depends on the wall clock, so it is a parameter rather than
    /// <see cref="DateTime.Today"/> read inside the loop: a file that says when it
    /// said something has to be able to say so without running today.
    /// </param>
    public static GrowthRun Simulate(decimal starting, decimal annualReturnPercent, Compounding compounding,
        int months, Func<int, decimal> contributionForMonth, bool contributeAtStart = false,
        DateTime? from = null)
    {
        // Months outside 0 to MaxMonths are clamped rather than refused, so a negative length
        // gives a run with only the starting row and 1,500 months give 1,200.
        int n = Math.Clamp(months, 0, MaxMonths);
        DateTime start = (from ?? DateTime.Today).Date;
        decimal balance = starting;
        // The starting row is always present, even for a zero-length run, so the chart and the
        // month table always have a first point at the start date.
        List<CalcMonth> rows = [CalcMonth.Start(start, Money.Round(balance))];
        if (n == 0)
        {
            // A zero-length run has nothing paid in and no interest, and its final balance is the
            // starting balance rounded to pence.
            return new GrowthRun(rows, Money.Round(balance), 0m, 0m);
        }

        decimal factor = Compoundings.MonthlyFactor(annualReturnPercent, compounding);
        decimal totalIn = 0m, totalInterest = 0m;
        for (int month = 1; month <= n; month++)
        {
            decimal opening = balance;
            // The schedule's amount is rounded again here because any Func can be passed in, and
            // the totals below must add up in pence.
            decimal contribution = Money.Round(contributionForMonth(month));
            if (contributeAtStart)
            {
                balance = Money.Round(balance + contribution);
            }
            // Interest is earned on what is there, so a 5% year of compounded-monthly money
            // grows a little more than 5% — which is exactly what the figure means.
            decimal interest = Money.Round(balance * (factor - 1m));
            balance = Money.Round(balance + interest);
            if (!contributeAtStart)
            {
                balance = Money.Round(balance + contribution);
            }
            // Each running total is rounded every month, so the final balance equals the starting
            // balance plus the totals without a stray fraction of a penny.
            totalIn = Money.Round(totalIn + contribution);
            totalInterest = Money.Round(totalInterest + interest);
            // The row for month N is dated N months after the start, so the first contribution is
            // shown a month after the opening row.
            rows.Add(new CalcMonth(month, start.AddMonths(month), Money.Round(opening),
                contribution, 0m, interest, contribution,
                balance, totalIn, 0m, totalInterest));
        }
        return new GrowthRun(rows, Money.Round(balance), totalIn, totalInterest);
    }

    private static IReadOnlyList<CalcSeries> SeriesFor(GrowthRun run, decimal starting) =>
    [
        new("Balance", run.Months.Select(m => new CalcPoint(m.On, m.Closing)).ToList(), FigureFormat.Money),
        new("Paid in", run.Months.Select(m => new CalcPoint(m.On, Money.Round(starting + m.CumulativeIn))).ToList(), FigureFormat.Money),
        new("Growth", run.Months.Select(m => new CalcPoint(m.On, m.CumulativeInterest)).ToList(), FigureFormat.Money),
    ];

    // ---------------------------------------------------------------- growth ---

    /// <remarks>
    /// <paramref name="today"/> is the clock the projection counts from, entered rather than
    /// read: <see cref="DateTime.Today"/> would make the chart's first point move
    /// underneath a saved file, and a dataset that records what it recorded has to be able to
    /// say so without running today. Getting it wrong moves every row's date and no figure.
    /// </remarks>
    public static CalcResult Growth(GrowthInputs what, DateTime? today = null)
    {
        // Every blocker is collected before any return, so the page can show all of them at once
        // instead of one per attempt.
        List<CalcIssue> issues = [];
        int years = what.Years;
        if (years <= 0 || years > 100)
        {
            issues.Add(CalcIssue.Blocker(GrowthInputs.KeyYears, "Pick a length between 1 and 100 years."));
        }
        if (what.StartingBalance < 0m)
        {
            issues.Add(CalcIssue.Blocker(GrowthInputs.KeyStart, "A starting balance cannot be negative."));
        }
        if (what.Contribution < 0m)
        {
            issues.Add(CalcIssue.Blocker(GrowthInputs.KeyContribution,
                "A negative contribution is a withdrawal, which this does not model."));
        }
        // This fires alongside the negative-value blockers above, so a negative contribution with
        // no balance gets two messages on the same field.
        if (what.StartingBalance <= 0m && what.Contribution <= 0m)
        {
            // Not always an error — a compounding pot with nothing going in is still a
            // calculation — but usually it is an empty form.
            issues.Add(CalcIssue.Blocker(GrowthInputs.KeyContribution,
                "Enter a starting balance, something to put in each month, or both."));
        }
        if (issues.Count > 0)
        {
            return CalcResult.Invalid("growth", issues, GrowthDisclosure);
        }

        DateTime start = (today ?? DateTime.Today).Date;
        Func<int, decimal> schedule = Schedule(what.Contribution, what.ContributionCadence,
            what.AnnualIncreasePercent, what.Steps);
        GrowthRun run = Simulate(what.StartingBalance, what.AnnualReturnPercent, what.Compounding, what.Months,
            schedule, what.ContributeAtStartOfPeriod, start);

        // "Total paid in" counts the starting balance as money the saver put in. The breakdown
        // below lists it on its own row instead.
        decimal totalContributed = Money.Round(what.StartingBalance + run.TotalContributed);
        // The discount is applied over whole Years, while the run covers Months = Years × 12, so
        // the two figures describe the same horizon.
        decimal real = Money.Discount(run.FinalBalance, what.AnnualInflationPercent, what.Years);

        // This is a caution, not a blocker: the result is still produced and the warning sits
        // beside it.
        if (what.AnnualReturnPercent > 12m)
        {
            issues.Add(CalcIssue.Caution(GrowthInputs.KeyReturn,
                $"{what.AnnualReturnPercent:0.#}% a year, every year, for {what.Years} years is well above " +
                "what broad markets have delivered on average. It is your figure to choose; it is worth " +
                "seeing what a lower one does."));
        }
        if (what.AnnualInflationPercent <= 0m)
        {
            issues.Add(CalcIssue.Caution(GrowthInputs.KeyInflation,
                "No inflation entered, so the final figure is in future money. Set a rate and " +
                "this can also show what it is worth today."));
        }

        CalcSummary summary = new(
            $"{run.FinalBalance:C0} after {what.Years} years",
            [
                CalcFigure.Money("Final balance", run.FinalBalance),
                CalcFigure.Money("In today's money", real,
                    what.AnnualInflationPercent > 0m ? $"at {what.AnnualInflationPercent:0.#}% inflation" : "no inflation entered"),
                CalcFigure.Money("Total paid in", totalContributed),
                CalcFigure.Money("Growth", run.TotalGrowth),
                CalcFigure.Percent("Growth as a share",
                    run.FinalBalance <= 0m ? 0m : Money.Round(run.TotalGrowth / run.FinalBalance * 100m, 2),
                    "of the final balance"),
            ]);

        // The per-period figure is the latest step in force, so re-evaluate rather than
        // read a field: a step entered as, say, 500 that has not begun yet is still "the
        // contribution", and so is one that has.
        decimal firstPeriod = schedule(Math.Max(1, what.Months));
        decimal perYear = Cadences.PerYear(what.ContributionCadence);
        // The schedule already turns weekly and fortnightly amounts into a monthly sum. This turns
        // the sum back into one payment: 433.33 × 12 / 52 = 100.00. With the "is … or …" pattern,
        // the perYear check applies only to the Weekly case.
        decimal perMonthAtEnd = perYear > 0m && what.ContributionCadence is Cadence.Weekly or Cadence.Fortnightly
            ? Money.Round(firstPeriod * 12m / perYear)
            : firstPeriod;
        List<CalcBreakdown> breakdown =
        [
            new("Where the balance came from",
            [
                new CalcBreakdownRow("Started with", what.StartingBalance),
                new CalcBreakdownRow("Paid in over the years", run.TotalContributed),
                new CalcBreakdownRow("Growth", run.TotalGrowth),
                new CalcBreakdownRow("Final balance", run.FinalBalance, IsSubtotal: true),
            ]),

            new("The contributions",
            [
                new CalcBreakdownRow($"{Cadences.Label(what.ContributionCadence)} to start", what.Contribution),
                new CalcBreakdownRow("Rising each year by", what.AnnualIncreasePercent,
                    what.AnnualIncreasePercent > 0m ? "" : "no annual increase set",
                    Format: FigureFormat.Percent),
                new CalcBreakdownRow($"{Cadences.Label(what.ContributionCadence)} at the end", perMonthAtEnd),
            ],
            (what.Steps?.Count ?? 0) > 0
                ? $"{what.Steps!.Count} change(s) to the contribution are included."
                : ""),
        ];
        return new CalcResult(
            "growth",
            issues,
            summary,
            breakdown,
            run.Months,
            SeriesFor(run, what.StartingBalance),
            GrowthDisclosure);
    }

    // ------------------------------------------------------------ savings goal ---

    /// <summary>
    /// The contribution that reaches <see cref="SavingsGoalInputs.GoalAmount"/> after
    /// <paramref name="months"/>, found by bisection on the per-period figure. Null when no
    /// contribution gets there.
    /// </summary>
    /// <remarks>
    /// A closed form would not match the loop's arithmetic — every month is rounded to pence
    /// and weekly amounts are scaled to a month — so the simulation is asked directly and
    /// the answer is whatever it adds up to. The bisection stops within a penny, after at
    /// most 80 steps.
    /// </remarks>
    public static decimal? ContributionToReach(SavingsGoalInputs what, int months, DateTime? today = null)
    {
        if (months <= 0 || what.GoalAmount <= 0m)
        {
            return null;
        }
        // Already there — stop at zero rather than searching for it.
        if (what.CurrentSavings >= what.GoalAmount)
        {
            return 0m;
        }

        // Each probe reruns the whole simulation from the current savings, always paying in at the
        // end of the month, with no increase and no steps. The answer therefore fits only that
        // plain schedule.
        decimal Final(decimal perPeriod) => Simulate(what.CurrentSavings, what.AnnualReturnPercent,
            what.Compounding, months, Schedule(perPeriod, what.ContributionCadence), false, today).FinalBalance;

        // The upper bound is the whole remainder paid every period; even for a single month, that
        // already reaches the goal. The 0.01 floor keeps the interval from being empty.
        decimal low = 0m, high = Math.Max(what.Remaining, 0.01m);
        if (Final(high) < what.GoalAmount)
        {
            // Even putting in the whole remainder each period falls short, so whatever is
            // asked falls short.
            return null;
        }

        // Halving an interval of, say, 50,000 reaches a penny in about 23 steps. The 80-step cap
        // only guards against a very large remainder.
        for (int i = 0; i < 80 && high - low > 0.01m; i++)
        {
            decimal mid = (low + high) / 2m;
            // This works because the final balance never falls as the contribution rises, so
            // "high" always stays a figure that reaches the goal.
            if (Final(mid) >= what.GoalAmount) high = mid; else low = mid;
        }
        decimal answer = Money.Round(high);
        // Rounding to pence steps the wrong way when the balance lands just under the goal.
        return Final(answer) >= what.GoalAmount ? answer : Money.Round(answer + 0.01m);
    }

    /// <remarks>
    /// A missing target date is <b>derived</b> from the amount to put aside and the return,
    /// rather than refused. "If I put away £200 a month at 5% I will have £50,000 in 11
    /// years" is a question with an answer on the page, and making the date mandatory
    /// refused to do any of that — "enter a target date to see the result" was the whole
    /// output, which meant a tool for planning was useless until the question was already
    /// answered. When both are set, the date is the promise and the amount is checked
    /// against it; when only one is, the other is worked out; and when neither is (nothing
    /// to act on) there is nothing to do, which is said rather than shown as a blank.
    /// </remarks>
    /// <param name="today">
    /// The clock the projection counts from, entered rather than read — see
    /// <see cref="Growth"/> for why.
    /// </param>
    public static CalcResult SavingsGoal(SavingsGoalInputs what, DateTime? today = null)
    {
        List<CalcIssue> issues = [];
        DateTime now = (today ?? DateTime.Today).Date;
        if (what.GoalAmount <= 0m)
        {
            issues.Add(CalcIssue.Blocker(SavingsGoalInputs.KeyGoal, "Enter what you are saving towards."));
        }
        if (what.CurrentSavings < 0m)
        {
            issues.Add(CalcIssue.Blocker(SavingsGoalInputs.KeySaved, "Savings cannot be negative."));
        }
        if (what.TargetDate is { } due && due.Date <= now)
        {
            issues.Add(CalcIssue.Blocker(SavingsGoalInputs.KeyTarget, "The target date is in the past."));
        }
        if (what.TargetDate is null && what.PlannedContribution <= 0m)
        {
            issues.Add(CalcIssue.Blocker(SavingsGoalInputs.KeyTarget,
                "Set a target date, or say what you can put aside — one of the two has to be known."));
        }
        if (issues.Count > 0)
        {
            return CalcResult.Invalid("savings", issues, SavingsDisclosure);
        }

        // With no stated date the projection runs until the goal is reached — or for a
        // year, when it cannot be — and that date is what is reported.
        int targetMonths = what.TargetDate is { } target
            ? Math.Max(1, (int)Math.Round((target.Date - now).TotalDays / 30.44))
            : 0;
        decimal? needed = targetMonths > 0 ? ContributionToReach(what, targetMonths, now) : null;

        // A planned contribution takes priority over the one found by the search. So with both
        // set, the chart shows the planned amount, and the needed figure appears only in the
        // caution and the summary.
        Func<int, decimal> schedule = Schedule(
            what.PlannedContribution > 0m ? what.PlannedContribution : needed ?? 0m, what.ContributionCadence);
        int horizon = targetMonths > 0 ? Math.Max(targetMonths, 12) : 12;
        // The first run is long only to find the month the goal is reached. The second run redraws
        // the chart up to that month or the horizon, so a goal reached in month 3 is charted for
        // just 3 months.
        int? reached = Simulate(what.CurrentSavings, what.AnnualReturnPercent, what.Compounding,
            MaxMonths, schedule, from: now).MonthReaching(what.GoalAmount);
        GrowthRun run = Simulate(what.CurrentSavings, what.AnnualReturnPercent, what.Compounding,
            reached ?? horizon, schedule, from: now);

        // When the goal is reached before the target date, the run stops early. The last row at or
        // before the target is then used, so the balance on the target date is the balance when
        // the goal was reached.
        decimal atTarget = targetMonths > 0
            ? run.Months.LastOrDefault(m => m.Index <= targetMonths)?.Closing ?? what.CurrentSavings
            : run.FinalBalance;

        if (what.TargetDate is not null && needed is null && targetMonths > 0)
        {
            issues.Add(CalcIssue.Caution(SavingsGoalInputs.KeyTarget,
                "Nothing reaches this goal by that date. Either the date has to move or the goal does."));
        }
        // This fires only when both a target date and a planned amount are set, because "needed"
        // is null without a date.
        if (what.PlannedContribution > 0m && needed is { } n && what.PlannedContribution < n)
        {
            issues.Add(CalcIssue.Caution(SavingsGoalInputs.KeyPlanned,
                $"{what.PlannedContribution:C0} a period leaves you {Money.AtLeastZero(what.GoalAmount - atTarget):C0} " +
                $"short on the target date. {n:C0} would get there."));
        }
        // This cannot trigger an early return: the goal is still valid, the needed contribution
        // comes back as zero, and the caution explains why.
        if (what.CurrentSavings >= what.GoalAmount)
        {
            issues.Add(CalcIssue.Caution(SavingsGoalInputs.KeySaved, "You are already there."));
        }

        // When there is a date and a contribution that works, the answer is framed as the amount
        // needed. Otherwise it is framed as the month the goal is reached, using whatever schedule
        // was chosen above.
        string headline = needed is { } required && targetMonths > 0
            ? $"{required:C0} {Cadences.Label(what.ContributionCadence).ToLowerInvariant()} gets you there"
            : reached is { } months
                ? $"You reach {what.GoalAmount:C0} in {months} months"
                : $"{what.GoalAmount:C0} is not reached at this contribution";

        CalcSummary summary = new(
            headline,
        [
            CalcFigure.Money("Contribution needed", needed ?? 0m, needed is null
                ? "no contribution reaches it by then"
                : Cadences.Label(what.ContributionCadence).ToLowerInvariant()),
            CalcFigure.Date("Reached", reached is { } arrived ? now.AddMonths(arrived) : null, reached ?? 0),
            CalcFigure.Money("Still to find", what.Remaining),
            CalcFigure.Money("Interest earned", run.TotalGrowth),
            CalcFigure.Money("You put in", run.TotalContributed),
            CalcFigure.Money("Balance on the target date", atTarget,
                targetMonths > 0 ? $"{targetMonths} months from now" : "no target date set"),
        ]);

        List<CalcBreakdown> breakdown =
        [
            new("Getting to the goal",
            [
                new CalcBreakdownRow("Already saved", what.CurrentSavings),
                new CalcBreakdownRow("You put in", run.TotalContributed),
                new CalcBreakdownRow("Interest does the rest", run.TotalGrowth),
                new CalcBreakdownRow("Goal", what.GoalAmount, IsSubtotal: true),
            ]),
        ];
        return new CalcResult(
            "savings",
            issues,
            summary,
            breakdown,
            run.Months,
            SeriesFor(run, what.CurrentSavings),
            SavingsDisclosure);
    }
}
