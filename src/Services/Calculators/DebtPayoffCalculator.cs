namespace CynoVo.Services.Calculators;

/// <summary>
/// Several debts cleared together in one of the <see cref="DebtMethod"/> orders, the way
/// <see cref="DebtPlanner"/> plans them: interest on each balance carried into the month, every minimum
/// paid, then everything left on the debt at the front of the queue, rolling on as each one clears. On
/// top of that it takes a one-off payment, and keeps the months and each debt's balance for the page.
/// </summary>
public static class DebtPayoffCalculator
{
    /// <summary>The planner's fifty-year ceiling: a debt still owing then never clears.</summary>
    private const int MaxMonths = 600;

    /// <summary>The debts, the order, and the money: the minimums plus an extra, or a whole monthly budget.</summary>
    public sealed record DebtInputs(IReadOnlyList<PlannedDebt> Debts, string Method = DebtMethod.Avalanche,
        decimal ExtraMonthly = 0m, decimal MonthlyBudget = 0m, decimal LumpSum = 0m, int LumpSumMonth = 1)
    {
        public const string RowDebts = "debt";
        public const string KeyMethod = "debt.method";
        public const string KeyExtra = "debt.extraMonthly";
        public const string KeyBudget = "debt.monthlyBudget";
        public const string KeyLump = "debt.lumpSum";
        public const string KeyLumpMonth = "debt.lumpSumMonth";

        /// <summary>The minimums of the debts that are owing.</summary>
        public decimal TotalMinimums => Debts.Where(d => d.Balance > 0m).Sum(d => Money.AtLeastZero(d.MinPayment));

        /// <summary>What goes out each month: the budget when one is set (minimums included), else the minimums plus the extra.</summary>
        public decimal MonthlyPayment => MonthlyBudget > 0m ? MonthlyBudget : TotalMinimums + Money.AtLeastZero(ExtraMonthly);

        public static DebtInputs From(ScenarioInputs i) => new(
            i.Rows(RowDebts).Select(r => new PlannedDebt(r.Text("name", "Debt"), r.Money("balance"), r.Percent("apr"),
                r.Money("min"), r.Int("accountId"))).ToList(),
            i.Text(KeyMethod, DebtMethod.Avalanche), i.Money(KeyExtra), i.Money(KeyBudget), i.Money(KeyLump), i.Int(KeyLumpMonth, 1));

        public ScenarioInputs ToInputs()
        {
            var inputs = new ScenarioInputs().Set(KeyMethod, Method).Set(KeyExtra, ExtraMonthly).Set(KeyBudget, MonthlyBudget)
                .Set(KeyLump, LumpSum).Set(KeyLumpMonth, LumpSumMonth);
            foreach (var d in Debts)
                inputs.AddRow(RowDebts, r => r.Set("name", d.Name).Set("balance", d.Balance).Set("apr", d.AprPercent)
                    .Set("min", d.MinPayment).Set("accountId", (int)d.AccountId));
            return inputs;
        }
    }

    /// <summary>Pays the debts off in <paramref name="method"/>'s order, month by month.</summary>
    public static DebtRun Run(DebtInputs what, string method, DateTime? today = null)
    {
        var debts = what.Debts.Where(d => d.Balance > 0m).ToList();
        if (debts.Count == 0) return DebtRun.Nothing(method);

        // The planner's order, fixed when the plan starts.
        var ranked = method == DebtMethod.Snowball
            ? debts.OrderBy(d => d.Balance).ThenByDescending(d => d.AprPercent).ToList()
            : debts.OrderByDescending(d => d.AprPercent).ThenBy(d => d.Balance).ToList();

        var start = (today ?? DateTime.Today).Date;
        var payment = Money.AtLeastZero(what.MonthlyPayment);
        var balance = ranked.Select(d => d.Balance).ToArray();
        var interest = new decimal[ranked.Count];
        var cleared = new int?[ranked.Count];
        var points = ranked.Select(d => new List<CalcPoint> { new(start, d.Balance) }).ToArray();
        var months = new List<CalcMonth> { CalcMonth.Start(start, balance.Sum()) };
        decimal totalPaid = 0m, totalInterest = 0m;

        var month = 0;
        while (month < MaxMonths && balance.Any(b => !Money.IsSettled(b)))
        {
            month++;
            var opening = balance.Sum();
            var charged = 0m;
            for (var k = 0; k < ranked.Count; k++)
            {
                var charge = Money.MonthlyInterest(balance[k], Money.AtLeastZero(ranked[k].AprPercent));
                balance[k] += charge;
                interest[k] += charge;
                charged += charge;
            }

            // Every minimum first, capped at what is owed; then what is left, with this month's
            // one-off, down the queue.
            var budget = payment + (month == Math.Max(1, what.LumpSumMonth) ? Money.AtLeastZero(what.LumpSum) : 0m);
            var left = budget;
            for (var k = 0; k < ranked.Count && left > 0m; k++)
            {
                var pay = Math.Min(Math.Min(Money.AtLeastZero(ranked[k].MinPayment), balance[k]), left);
                balance[k] -= pay;
                left -= pay;
            }
            for (var k = 0; k < ranked.Count && left > 0m; k++)
            {
                var pay = Math.Min(balance[k], left);
                balance[k] -= pay;
                left -= pay;
            }

            var paid = budget - left;
            totalPaid += paid;
            totalInterest += charged;
            for (var k = 0; k < ranked.Count; k++)
            {
                if (cleared[k] is null && Money.IsSettled(balance[k])) cleared[k] = month;
                points[k].Add(new CalcPoint(start.AddMonths(month), balance[k]));
            }
            months.Add(new CalcMonth(month, start.AddMonths(month), opening, 0m, paid, charged, paid - charged,
                balance.Sum(), 0m, totalPaid, totalInterest));
        }

        var outcomes = ranked.Select((d, k) => new DebtOutcome(k + 1, d.Name, d.Balance, d.AprPercent, interest[k],
            cleared[k] ?? MaxMonths, cleared[k] is { } c ? start.AddMonths(c) : null, cleared[k] is null)).ToList();
        var never = outcomes.Any(o => o.NeverClears);
        var minimums = what.TotalMinimums;
        return new DebtRun(method, outcomes, months,
            ranked.Select((d, k) => k).ToDictionary(k => $"{k + 1}. {ranked[k].Name}", k => (IReadOnlyList<CalcPoint>)points[k]),
            payment, minimums, totalInterest, totalPaid, never ? MaxMonths : month,
            never ? null : start.AddMonths(month), payment >= minimums);
    }

    /// <summary>The plan in the chosen order, with the other order's totals beside it.</summary>
    public static CalcResult Plan(DebtInputs what, DateTime? today = null)
    {
        var issues = new List<CalcIssue>();
        if (!what.Debts.Any(d => d.Balance > 0m))
            issues.Add(CalcIssue.Blocker(DebtInputs.RowDebts, "Add at least one debt with a balance."));
        if (what.Debts.Any(d => d.AprPercent < 0m || d.MinPayment < 0m))
            issues.Add(CalcIssue.Blocker(DebtInputs.RowDebts, "A rate or a minimum cannot be negative."));
        if (issues.Count > 0) return CalcResult.Invalid(CalculatorKinds.DebtPayoff, issues, Assumptions.DebtPayoff);

        var now = (today ?? DateTime.Today).Date;
        var method = DebtMethod.All.Contains(what.Method) ? what.Method : DebtMethod.Avalanche;
        var run = Run(what, method, now);
        var other = Run(what, method == DebtMethod.Snowball ? DebtMethod.Avalanche : DebtMethod.Snowball, now);

        if (!run.Feasible)
            issues.Add(CalcIssue.Caution(DebtInputs.KeyBudget, $"{run.MonthlyPayment:C0} a month does not cover the " +
                $"{run.TotalMinimums:C0} of minimum payments, so this is not a plan that keeps the accounts current."));
        if (run.AnyNeverClears)
            issues.Add(CalcIssue.Caution(DebtInputs.KeyExtra, "At this payment the interest on at least one debt grows " +
                "faster than it is paid down, so it never clears."));

        var summary = new CalcSummary(run.AnyNeverClears
            ? "At this payment the debts never clear"
            : $"Debt free by {run.DebtFreeOn:MMMM yyyy}, at a cost of {run.TotalInterest:C0} in interest", new[]
        {
            CalcFigure.Date("Debt free", run.DebtFreeOn, run.PayoffMonths),
            CalcFigure.Money("Monthly payment", run.MonthlyPayment, $"{run.TotalMinimums:C0} of it minimums"),
            CalcFigure.Money("Total interest", run.TotalInterest),
            CalcFigure.Money("Total paid", run.TotalPaid),
            CalcFigure.Money("Interest saved against the other order", Money.Round(other.TotalInterest - run.TotalInterest),
                DebtMethod.Label(other.Method)),
        });

        var breakdowns = new List<CalcBreakdown>
        {
            new("Payoff order", run.Outcomes.Select(o => new CalcBreakdownRow($"{o.Order}. {o.Name}", o.InterestPaid,
                $"{o.AprPercent:0.##}% — clear {o.ClearedDisplay}")).ToList(), "The interest each debt costs before it clears."),
            new("Both orders", new[] { run, other }.Select(r => new CalcBreakdownRow(DebtMethod.Label(r.Method), r.TotalInterest,
                r.AnyNeverClears ? "never clears at this payment" : $"debt free after {r.PayoffMonths} months")).ToList(),
                "Total interest for the same money each month; only the order changes."),
        };

        var series = new List<CalcSeries> { new("Total balance", run.Months.Select(m => new CalcPoint(m.On, m.Closing)).ToList(), FigureFormat.Money) };
        series.AddRange(run.BalanceByDebt.Select(p => new CalcSeries(p.Key, p.Value, FigureFormat.Money)));

        return new CalcResult(CalculatorKinds.DebtPayoff, issues, summary, breakdowns, run.Months, series, Assumptions.DebtPayoff);
    }
}
