/*
 * Works out a portfolio's value under a set of price scenarios. Scenarios checks the inputs and
 * runs Run once per case. It then picks the worst, best and primary outcomes and builds the
 * summary, breakdowns, chart series and month rows of one CalcResult. Run applies a scenario's
 * percent to every holding at once, then compounds the shocked total month by month with yield,
 * deposits and withdrawals. PortfolioInputs holds the entered figures and converts to and from the
 * keyed ScenarioInputs form through the constants below, so From and ToInputs must use the same
 * keys.
 */
namespace CynoVo.Services.Calculators;

/// <summary>
/// PORTFOLIO WHAT-IF. What a portfolio of holdings might be worth under a few
/// price moves, and what an allocation drift looks like.
///
/// <para>The holdings are yours: a symbol, a number of shares, the price you
/// entered, and optionally a target share and a per-holding shock. The shock
/// scenarios are named moves such as "What if the market falls 25%?". Where a
/// holding carries its own shock a scenario can use that instead, so a fall
/// that hits one position harder is not flattened into one market-wide number.
/// After the move the value grows month by month: your yield, divided by
/// twelve, applied to the value currently held, added back when dividends are
/// reinvested, plus deposits and less withdrawals.</para>
///
/// <para><b>What this is not.</b> It is not a forecast: the moves are scenarios
/// you choose, not predictions, and nothing here says anything about when or
/// whether a market moves. There is no market feed in this app, so the prices
/// are the ones on this page.</para>
/// </summary>
public static class PortfolioScenarioCalculator
{
    /// <summary>
    /// Keys at the ScenarioInputs level: the two Row names are lists of rows, and the Key names are
    /// single values.
    /// </summary>
    public const string RowHoldings = "port.holding";
    public const string RowScenarios = "port.scenario";
    public const string KeyDeposit = "port.monthlyDeposit";
    public const string KeyWithdrawal = "port.monthlyWithdrawal";
    public const string KeyYield = "port.dividendYieldPercent";
    public const string KeyReinvest = "port.reinvestDividends";
    public const string KeyMonths = "port.months";

    /// <summary>
    /// Field names inside each holding row or scenario row, read by From and written by ToInputs.
    /// </summary>
    public const string RowSymbol = "symbol";
    public const string RowShares = "shares";
    public const string RowPrice = "price";
    public const string RowTarget = "target";
    public const string RowShock = "shock";
    public const string RowName = "name";
    public const string RowPercent = "percent";
    public const string RowPerHolding = "perHolding";

    /// <summary>The compute core for one scenario.</summary>
    public static PortfolioOutcome Run(PortfolioInputs what, PriceScenario scenario, DateTime? today = null)
    {
        // Only the date part is kept. Scenarios passes its own date, so every outcome's trajectory
        // starts on the same day.
        var now = (today ?? DateTime.Today).Date;
        var before = what.TotalValue;

        var shocked = what.Holdings
            .Select(h =>
            {
                // A holding-shock scenario ignores OverallPercent entirely, and each holding uses
                // its own ShockPercent instead. For example, a holding worth 1000 with a shock of
                // -25 becomes 750.
                var pct = scenario.UseHoldingShocks ? h.ShockPercent : scenario.OverallPercent;
                return (Holding: h, Value: Money.Round(h.Value * (1 + pct / 100m)));
            })
            .ToList();
        // Each holding is rounded before the sum, and the sum is rounded again, so the total can
        // differ by a cent from shocking the unrounded total.
        var afterShock = Money.Round(shocked.Sum(s => s.Value));

        // Both share columns guard against a zero or negative total, giving 0 instead of dividing
        // by zero.
        var holdings = shocked.Select(s => new HoldingOutcome(
            s.Holding.Symbol,
            s.Holding.Shares,
            s.Holding.Value,
            s.Value,
            before <= 0 ? 0m : Money.Round(s.Holding.Value / before * 100m, 2),
            afterShock <= 0 ? 0m : Money.Round(s.Value / afterShock * 100m, 2),
            s.Holding.TargetPercent)).ToList();

        // FROM here the portfolio compounds forward on what the scenario left
        // it worth.
        var growth = Money.AtLeastZero(what.AnnualDividendYieldPercent) / 100m / 12m;
        // Negative deposit, withdrawal or yield inputs are treated as zero, so none of them can
        // reverse direction.
        var deposit = Money.AtLeastZero(what.MonthlyDeposit);
        var withdrawal = Money.AtLeastZero(what.MonthlyWithdrawal);
        var value = afterShock;

        // Point 0 is today at the pre-shock value, and point 1 is one month on at the shocked
        // value. The shock month itself gets no dividend, deposit or withdrawal.
        var trajectory = new List<CalcPoint> { new(now, before), new(now.AddMonths(1), afterShock) };
        // The loop covers months 2 to Months, giving Months + 1 points. With Months at 1 or below
        // it never runs, and the horizon value is the shocked value.
        for (var m = 2; m <= Math.Max(1, what.Months); m++)
        {
            // Worked example: value 10,000 at a 6% yield gives growth 0.005 and a dividend of 50.
            // The dividend is only added back when reinvesting; otherwise it simply leaves the
            // value.
            var dividend = Money.Round(value * growth);
            if (what.ReinvestDividends) value = Money.Round(value + dividend);
            value = Money.Round(value + deposit - withdrawal);
            // The value is floored at zero, so withdrawals can empty the portfolio but never make
            // it negative.
            if (value < 0) value = 0m;
            trajectory.Add(new CalcPoint(now.AddMonths(m), value));
        }

        // With holding shocks, the change is measured from the totals: 2000 before and 1700 after
        // gives -15. Otherwise the scenario's own percent is reported as entered.
        var percentChange = scenario.UseHoldingShocks
            ? before <= 0 ? 0m : Money.Round((afterShock - before) / before * 100m, 2)
            : scenario.OverallPercent;

        // Impact is the instant change from the shock, and the horizon value is the final
        // compounded value.
        return new PortfolioOutcome(scenario.Name, percentChange, before, afterShock, value,
            Money.Round(afterShock - before), holdings, trajectory);
    }

    public static CalcResult Scenarios(PortfolioInputs what, DateTime? today = null)
    {
        // This list collects hard blockers first and, once validation passes, cautions as well.
        // Both go out as the result's issues.
        var blockers = new List<CalcIssue>();

        // A portfolio that has holdings but a total of zero or less is blocked, because every
        // share would then be undefined.
        if (what.Holdings.Count == 0)
            blockers.Add(CalcIssue.Blocker(RowHoldings, "Add at least one holding."));
        else if (what.Holdings.All(h => h.Value <= 0))
            blockers.Add(CalcIssue.Blocker(RowHoldings,
                "Every holding here is worth nothing — check the shares and prices."));

        // The allowed horizon is 1 to 600 months inclusive. For example, 0 and 601 are both
        // blocked.
        if (what.Months is <= 0 or > 600)
            blockers.Add(CalcIssue.Blocker(KeyMonths, "Pick a horizon between 1 and 600 months."));

        // Returning here means every scenario below runs only on a non-empty, positive portfolio
        // with a horizon in range.
        if (blockers.Count > 0)
            return CalcResult.Invalid("portfolio", blockers,
                "Each scenario applies the price change you entered to the holdings you entered, at once — it is a what-if about a resulting value, not a projection about when or whether anything moves. Prices are the ones on this page: this app has no price feed, and nothing here is fetched from a market. Allocation drift is measured against the targets you set; where you set none, only the before-and-after shares are shown. Nothing models trading costs, spreads, tax on a sale, or how holdings move together — in a real fall they tend to move together far more than a per-holding scenario suggests. This is arithmetic on the figures you entered, not financial advice and not a forecast. Soldeto is not a licensed adviser, returns are not guaranteed, and nothing here knows anything about your circumstances beyond what is on this page.");

        var now = (today ?? DateTime.Today).Date;
        // Cases falls back to the default scenarios when none were entered.
        var outcomes = what.Cases.Select(c => Run(what, c, now)).ToList();
        var value = what.TotalValue;
        // Worst and best are ranked on the value straight after the shock, not on the horizon
        // value.
        var worst = outcomes.OrderBy(o => o.ValueAfterShock).First();
        var best = outcomes.OrderByDescending(o => o.ValueAfterShock).First();
        // The primary outcome is the first scenario with exactly zero change, otherwise the one
        // closest to zero. OrderBy is stable, so with -5 and +5 the earlier one in the list wins.
        var primary = outcomes.FirstOrDefault(o => o.PercentChange == 0)
                      ?? outcomes.OrderBy(o => Math.Abs(o.PercentChange)).First();

        // Targets are only checked when at least one is set. Within half a point of 100 passes:
        // 99.6 is accepted, and 99.4 raises a caution.
        var totalTarget = what.Holdings.Sum(h => h.TargetPercent);
        if (totalTarget > 0 && Math.Abs(totalTarget - 100m) > 0.5m)
            blockers.Add(CalcIssue.Caution(RowHoldings,
                $"The targets add up to {totalTarget:0.#}% rather than 100%. Drift is still measured against "
                + "them, but the figures will not sit together."));

        // This caution appears only for pure drawdown. For example, 500 a month is 6000 a year,
        // which is 4% of a 150,000 portfolio.
        if (what.MonthlyWithdrawal > 0 && what.MonthlyDeposit <= 0)
        {
            var yearly = Money.Round(what.MonthlyWithdrawal * 12);
            if (value > 0)
                blockers.Add(CalcIssue.Caution(KeyWithdrawal,
                    $"Taking out {yearly:C0} a year is {Money.Round(yearly / value * 100m, 2):0.##}% of the "
                    + "portfolio as it stands. What that rate survives is a question this calculator does not answer."));
        }

        // This matches the fallback in Cases, covering both a null and an empty scenario list.
        if (what.Scenarios is not { Count: > 0 })
            blockers.Add(CalcIssue.Caution(RowScenarios,
                "No scenarios set, so the standard band is shown — from a severe fall through to a strong year."));

        var summary = new CalcSummary(
            $"{value:C0} today, {worst.ValueAfterShock:C0} to {best.ValueAfterShock:C0} across these scenarios",
            [
                CalcFigure.Money("Portfolio value", value),
                CalcFigure.Money("Worst case", worst.ValueAfterShock, $"{worst.Name} — {worst.Impact:C0}"),
                CalcFigure.Money("Best case", best.ValueAfterShock, $"{best.Name} — {(best.Impact >= 0 ? "+" : "")}{best.Impact:C0}"),
                CalcFigure.Money("Spread", Money.Round(best.ValueAfterShock - worst.ValueAfterShock), "between the two ends"),
                CalcFigure.Count("Holdings", what.Holdings.Count),
                CalcFigure.Money($"{primary.Name} at {what.Months} months", primary.ValueAtHorizon, "with your deposits and withdrawals")
            ]);

        // The first breakdown lists every scenario, the second shows today's holdings, and the
        // third shows allocation and drift after the primary scenario only.
        var breakdowns = new List<CalcBreakdown>
        {
            new("Each scenario", outcomes.Select(o => new CalcBreakdownRow(
                o.Name, o.ValueAfterShock,
                $"{(o.PercentChange >= 0 ? "+" : "")}{o.PercentChange:0.##}% — "
                + $"{(o.Impact >= 0 ? "+" : "")}{o.Impact:C0}")).ToList(),
                "The value straight after the move, before any deposits or withdrawals."),
            new("Holdings today", what.Holdings.Select(h => new CalcBreakdownRow(
                h.Symbol, h.Value,
                value <= 0 ? "" : $"{Money.Round(h.Value / value * 100m, 2):0.##}% of the portfolio"
                                  + (h.TargetPercent > 0 ? $", target {h.TargetPercent:0.##}%" : ""))).ToList()),
            new("Allocation after " + primary.Name, primary.Holdings.Select(h => new CalcBreakdownRow(
                h.Symbol, h.SharePercentAfter,
                h.Drift is { } drift ? $"{(drift >= 0 ? "+" : "")}{drift:0.##} points from target" : "no target set",
                Format: FigureFormat.Percent)).ToList(),
                "Drift is what a rebalance would be correcting.")
        };

        // Each scenario gets its own chart line, built from its full trajectory including the
        // today point.
        var series = outcomes.Select(o => new CalcSeries("Value — " + o.Name, o.Trajectory, FigureFormat.Money)).ToList();

        // One row per point of the primary trajectory. Each row opens at the previous point's
        // value, so row 0 opens and closes at today's total. Interest, principal and the
        // cumulative columns are always zero here.
        var months = primary.Trajectory.Select((p, i) => new CalcMonth(
            i, p.On, i == 0 ? value : primary.Trajectory[i - 1].Value,
            In: Money.AtLeastZero(what.MonthlyDeposit),
            Out: Money.AtLeastZero(what.MonthlyWithdrawal),
            Interest: 0, Principal: 0, Closing: p.Value, CumulativeIn: 0, CumulativeOut: 0, CumulativeInterest: 0)).ToList();

        return new CalcResult("portfolio", blockers, summary, breakdowns, months, series,
            "Each scenario applies the price change you entered to the holdings you entered, at once — it is a "
            + "what-if about a resulting value, not a projection about when or whether anything moves. Prices are "
            + "the ones on this page: this app has no price feed, and nothing here is fetched from a market. "
            + "Allocation drift is measured against the targets you set; where you set none, only the before-and-after "
            + "shares are shown. Nothing models trading costs, spreads, tax on a sale, or how holdings move together "
            + "— in a real fall they tend to move together far more than a per-holding scenario suggests. This is "
            + "arithmetic on the figures you entered, not financial advice and not a forecast. Soldeto is not a "
            + "licensed adviser, returns are not guaranteed, and nothing here knows anything about your circumstances "
            + "beyond what is on this page.");
    }

    public sealed record PortfolioInputs(
        IReadOnlyList<PortfolioHolding> Holdings,
        IReadOnlyList<PriceScenario>? Scenarios = null,
        decimal MonthlyDeposit = 0m,
        decimal MonthlyWithdrawal = 0m,
        decimal AnnualDividendYieldPercent = 0m,
        bool ReinvestDividends = true,
        int Months = 12)
    {
        /// <summary>
        /// The total is rounded once after summing the holding values.
        /// </summary>
        public decimal TotalValue => Money.Round(Holdings.Sum(h => h.Value));

        public IReadOnlyList<PriceScenario> Cases =>
            Scenarios is { Count: > 0 } ? Scenarios : PriceScenario.Default;

        /// <summary>
        /// Missing fields take defaults: the symbol "—", the name "Scenario", reinvestment on, and
        /// 12 months.
        /// </summary>
        public static PortfolioInputs From(ScenarioInputs i) => new(
            i.Rows(RowHoldings).Select(r => new PortfolioHolding(
                r.Text(RowSymbol, "—"), r.Money(RowShares), r.Money(RowPrice),
                r.Percent(RowTarget), r.Percent(RowShock))).ToList(),
            i.Rows(RowScenarios).Select(r => new PriceScenario(
                r.Text(RowName, "Scenario"), r.Percent(RowPercent), r.Bool(RowPerHolding))).ToList(),
            i.Money(KeyDeposit), i.Money(KeyWithdrawal), i.Percent(KeyYield), i.Bool(KeyReinvest, true),
            i.Int(KeyMonths, 12));

        /// <summary>
        /// This is the inverse of From, rebuilding the keyed form one row per holding and per
        /// scenario.
        /// </summary>
        public ScenarioInputs ToInputs()
        {
            var row = new ScenarioInputs()
                .Set(KeyDeposit, MonthlyDeposit).Set(KeyWithdrawal, MonthlyWithdrawal)
                .Set(KeyYield, AnnualDividendYieldPercent).Set(KeyReinvest, ReinvestDividends)
                .Set(KeyMonths, Months);

            foreach (var h in Holdings)
                row.AddRow(RowHoldings, r => r.Set(RowSymbol, h.Symbol).Set(RowShares, h.Shares)
                    .Set(RowPrice, h.Price).Set(RowTarget, h.TargetPercent).Set(RowShock, h.ShockPercent));
            // A null scenario list writes no scenario rows. From then reads an empty list, and
            // Cases falls back to the defaults either way.
            foreach (var s in Scenarios ?? [])
                row.AddRow(RowScenarios, r => r.Set(RowName, s.Name).Set(RowPercent, s.OverallPercent)
                    .Set(RowPerHolding, s.UseHoldingShocks));
            return row;
        }
    }
}
