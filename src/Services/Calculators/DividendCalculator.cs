/*
 * Projects a dividend-paying shareholding month by month and turns that projection into a result
 * the calculator screen can show. Run is the engine: it moves the price, raises the per-share
 * dividend on each anniversary, pays on the schedule's months, optionally reinvests the net
 * payment, adds any monthly cash, and records one CalcMonth per month plus running totals.
 * Dividends validates the inputs first and returns early on any blocker. Otherwise it calls Run
 * with the same start date and builds the headline, figures, breakdowns and chart series from the
 * run and the raw inputs. DividendInputs carries the entered values and round-trips them through
 * ScenarioInputs under its Key constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoVo.Services.Calculators;

/// <summary>What a shareholding pays, and what those payments do next.</summary>
/// <remarks>
/// <para>
/// This is not a deposit plus an interest rate. A shareholding's worth is
/// <c>shares × price</c>, and the dividend is a <i>per share</i> figure, so the
/// two have to move together: reinvesting buys more shares, and a year later
/// those shares are paying too.
/// </para>
/// </remarks>
public static class DividendCalculator
{
    /// <summary>
    /// Upper bound on Years that Dividends enforces as a blocker. Run does not check it, so a
    /// direct caller's Months is used as given.
    /// </summary>
    private const int MaxYears = 60;

    /// <summary>
    /// Runs the simulation without validating anything. Inputs that cannot be projected give
    /// DividendRun.Nothing instead of an exception. The returned Months list starts with a row for
    /// the start date and then has one row per simulated month.
    /// </summary>
    public static DividendRun Run(
        DividendInputs what,
        DateTime? today = null)
    {
        // Negative shares, price or dividend are floored through AtLeastZero before any
        // arithmetic, so the loop never starts from a negative holding.
        var shares = Money.AtLeastZero(what.Shares);
        var price = Money.AtLeastZero(what.PricePerShare);
        var dividend = Money.AtLeastZero(what.StartingDividendPerShare);

        // A zero price would make the share purchases below divide by zero, and no months means
        // there is nothing to project.
        if (price <= 0m || what.Months <= 0)
        {
            return DividendRun.Nothing;
        }

        // Only the date part is kept, so every row's On date falls on the same day of the month as
        // the start, shifted by AddMonths.
        var start = (today ?? DateTime.Today).Date;
        // Multiplier applied to the price once per month. It comes from the annual price growth
        // rate under annual compounding.
        var factor = Compoundings.MonthlyFactor(what.AnnualPriceGrowthPercent, Compounding.Annual);
        // Number of payments a year for the chosen frequency. Each payment is the annual per-share
        // figure divided by this.
        var perYear = Payouts.PerYear(what.Frequency);

        // Row zero holds only the starting value, which is the first point of every chart series
        // built from Months.
        var rows = new List<CalcMonth>
        {
            CalcMonth.Start(start, Money.Round(shares * price)),
        };

        decimal totalDividends = 0m;
        decimal totalTax = 0m;
        decimal totalReinvested = 0m;
        decimal totalNewMoney = 0m;
        decimal totalIn = 0m;
        // Holds the current annual dividend per share, stepped up on each anniversary. It is
        // returned as FinalDividendPerShare.
        decimal increasing = dividend;

        for (var month = 1; month <= what.Months; month++)
        {
            // Taken before the price moves, so Opening is last month's closing holding valued at
            // last month's price.
            var openingValue = Money.Round(shares * price);

            // The price moves first, so anything reinvested this month is
            // bought at the new price.
            price = Money.Round(price * factor, 6);
            if (price <= 0m)
            {
                // Keeps the price positive, so the net / price and invested / price purchases
                // below never divide by zero, even with steep negative growth.
                price = 0.01m;
            }

            // Payments are revised on the anniversary, not smoothed across it —
            // that is how companies behave. A month with no rate leaves the
            // dividend exactly where it was.
            if (month > 1 && (month - 1) % 12 == 0 &&
                what.AnnualDividendGrowthPercent != 0m)
            {
                // Runs in months 13, 25, 37 and so on. For example, 2.00 at 3% becomes 2.06 from
                // month 13 and 2.1218 from month 25. A negative rate cuts the dividend the same
                // way.
                increasing = Money.Round(
                    increasing * (1m + what.AnnualDividendGrowthPercent / 100m), 6);
            }

            decimal gross = 0m;
            decimal tax = 0m;
            decimal reinvested = 0m;

            // A payout needs a paying month for the frequency and a positive dividend. A dividend
            // cut to zero or below stops all later payments.
            if (Payouts.PaysIn(what.Frequency, month) && increasing > 0m)
            {
                // Uses the share count before this month's purchases. For example, if PerYear
                // gives 4, then 100 shares at 2.00 a year pay 50.00 in each paying month.
                gross = Money.Round(shares * increasing / perYear);
                // The tax rate is clamped to 0–100, so an out-of-range entry can neither produce a
                // refund nor take more than the whole payment.
                tax = Money.PercentOf(gross, Money.Clamp(what.TaxRatePercent, 0m, 100m));

                // With reinvestment off the net payment is taken as cash. It still counts toward
                // the totals, but shares do not change.
                var net = Money.Round(gross - tax);
                if (what.Reinvest && net > 0m)
                {
                    // Fractional shares, deliberately. A paying holding is
                    // divisible, and rounding every purchase down to whole
                    // shares understates every projection for no reason a
                    // calculator can name.
                    shares = Money.RoundShares(shares + net / price);
                    // Recorded only when shares were bought. Without reinvestment TotalReinvested
                    // stays zero.
                    reinvested = net;
                }
            }

            // New cash goes in every month, into the same holding, bought at
            // that period's price.
            var invested = Money.AtLeastZero(what.MonthlyInvestment);
            // Buys at the price already moved this month. For example, 200 at a price of 50 adds 4
            // shares.
            if (invested > 0m)
            {
                shares = Money.RoundShares(shares + invested / price);
            }

            // Closing value is priced after both purchases, so newly bought shares show at this
            // month's price.
            var value = Money.Round(shares * price);

            totalDividends = Money.Round(totalDividends + gross);
            totalTax = Money.Round(totalTax + tax);
            totalReinvested = Money.Round(totalReinvested + reinvested);
            totalNewMoney = Money.Round(totalNewMoney + invested);
            // Counts net dividends as money in whether or not they were reinvested, alongside new
            // cash.
            totalIn = Money.Round(totalIn + Money.Round(gross - tax) + invested);

            // Interest carries the net dividend and Principal the new cash, which maps this
            // calculator onto the shared month row used by the timeline and charts.
            rows.Add(new CalcMonth(
                Index: month,
                On: start.AddMonths(month),
                Opening: openingValue,
                In: Money.Round(Money.Round(gross - tax) + invested),
                Out: 0m,                      // tax is reported once, in TotalTax
                Interest: Money.Round(gross - tax),
                Principal: invested,
                Closing: value,
                CumulativeIn: totalIn,
                CumulativeOut: 0m,
                CumulativeInterest: Money.Round(totalDividends - totalTax)));
        }

        // FinalValue is recomputed from the final shares and the unrounded final price, so it can
        // differ slightly from the last row's Closing, which used the same values.
        return new DividendRun(
            Months: rows,
            FinalShares: shares,
            FinalPrice: Money.Round(price, 4),
            FinalValue: Money.Round(shares * price),
            TotalDividends: totalDividends,
            TotalTax: totalTax,
            TotalReinvested: totalReinvested,
            TotalNewMoney: totalNewMoney,
            FinalDividendPerShare: Money.Round(increasing, 6));
    }

    /// <summary>
    /// Builds the full CalcResult for the dividends calculator. Blockers stop it before any
    /// projection. Cautions are collected both before and after the run and are returned alongside
    /// the figures.
    /// </summary>
    public static CalcResult Dividends(DividendInputs what, DateTime? today = null)
    {
        // Assumptions text returned with both valid and invalid results, so it is shown even when
        // the form cannot be calculated.
        const string Impact =
            "The dividend per share grows at the rate you set and is paid on schedule. " +
            "Dividends are declared by a company each time, not guaranteed, and can be cut — this projection cannot " +
            "know that and simply carries on. With reinvestment on, each payment buys shares at that period's price, " +
            "including fractional shares, with no commission. Yield on cost is measured against what you paid, not " +
            "against the current price. Where you entered a tax rate it is applied to each payment before anything is " +
            "reinvested; with no rate set the figures are before tax, and the difference is not small. Nothing models " +
            "qualified-versus-ordinary treatment, withholding on foreign shares, or a dividend that is suspended. This " +
            "is arithmetic on the figures you entered, not financial advice and not a forecast. Soldeto is not a " +
            "licensed adviser, returns are not guaranteed, and nothing here knows anything about your circumstances " +
            "beyond what is on this page.";

        var issues = new List<CalcIssue>();

        // A holding can start at zero shares if monthly cash will buy some, so only the case with
        // neither is blocked.
        if (what.Shares <= 0m && what.MonthlyInvestment <= 0m)
        {
            issues.Add(CalcIssue.Blocker(
                DividendInputs.KeyShares,
                "Enter how many shares you hold, or how much you are putting in each month."));
        }

        if (what.PricePerShare <= 0m)
        {
            issues.Add(CalcIssue.Blocker(DividendInputs.KeyPrice, "Enter the price per share."));
        }

        if (what.Years <= 0 || what.Years > MaxYears)
        {
            issues.Add(CalcIssue.Blocker(
                DividendInputs.KeyYears, $"Pick a length between 1 and {MaxYears} years."));
        }

        // Only a caution, because StartingDividendPerShare already prefers the per-share figure
        // when both are positive.
        if (what.AnnualDividendPerShare > 0m && what.DividendYieldPercent > 0m)
        {
            issues.Add(CalcIssue.Caution(
                DividendInputs.KeyYield,
                "Both a dividend per share and a yield are set. The per-share figure is used; the yield is ignored."));
        }

        if (issues.Any(i => i.IsBlocker))
        {
            return CalcResult.Invalid(
                "dividends",
                issues,
                Impact);
        }

        // Run receives this normalised date, so the run's rows and the headline year share one
        // start.
        var start = (today ?? DateTime.Today).Date;
        var run = Run(what, start);
        // Either the entered per-share dividend or the one derived from yield and price.
        var dividend = what.StartingDividendPerShare;
        // Year-one income is based on the starting shares only. It ignores shares bought later in
        // the year by monthly cash or reinvestment.
        var annualIncome = Money.Round(what.Shares * dividend);
        var yieldOnCost = what.PricePerShare > 0m
            ? Money.Round(dividend / what.PricePerShare * 100m, 3)
            : 0m;
        // The final dividend is divided by Basis, so an entered cost per share changes this
        // figure. For example, a final 3.00 on a 40.00 basis gives 7.5.
        var yieldOnCostFinal = what.Basis > 0m
            ? Money.Round(run.FinalDividendPerShare / what.Basis * 100m, 3)
            : 0m;

        // What was paid for the starting holding plus all new cash. Reinvested dividends are
        // deliberately left out here and shown as their own row.
        var costBasis = Money.Round(what.Shares * what.Basis + run.TotalNewMoney);

        // The run still goes ahead with no dividend, so the result becomes a pure price
        // projection.
        if (dividend <= 0m)
        {
            issues.Add(CalcIssue.Caution(
                DividendInputs.KeyPerShare,
                "No dividend entered, so this is a price projection with no income in it."));
        }

        if (what.TaxRatePercent <= 0m && dividend > 0m)
        {
            issues.Add(CalcIssue.Caution(
                DividendInputs.KeyTax,
                "No tax rate set, so every figure here is before tax. On a taxable account the difference over this many years is large."));
        }

        // Only warns. The entered rate is still used in full by Run.
        if (what.AnnualDividendGrowthPercent > 10m)
        {
            issues.Add(CalcIssue.Caution(
                DividendInputs.KeyDivGrowth,
                $"A {what.AnnualDividendGrowthPercent:0.#}% rise every year for {what.Years} years is a great " +
                "deal more than most dividend payers have managed. It is your figure; it is worth seeing what a lower one does."));
        }

        // The headline falls back to the final value when there is no forward income to show, such
        // as when there is no dividend.
        var summary = new CalcSummary(
            Headline: run.ForwardAnnualIncome > 0m
                ? $"{run.ForwardAnnualIncome:C0} a year by {start.AddYears(what.Years):yyyy}"
                : $"{run.FinalValue:C0} after {what.Years} years",
            Figures: new[]
            {
                CalcFigure.Money(
                    "Income in year one",
                    annualIncome,
                    $"about {Money.Round(annualIncome / 12m):C0} a month"),
                CalcFigure.Money(
                    "Income in the final year",
                    run.ForwardAnnualIncome,
                    $"about {Money.Round(run.ForwardAnnualIncome / 12m):C0} a month"),
                CalcFigure.Units(
                    "Shares at the end",
                    run.FinalShares,
                    what.Reinvest ? "dividends reinvested" : "no reinvestment"),
                CalcFigure.Money("Value at the end", run.FinalValue),
                CalcFigure.Percent(
                    "Yield on cost",
                    yieldOnCostFinal,
                    $"you started at {yieldOnCost:0.##}%"),
                CalcFigure.Money(
                    "Dividends received",
                    run.TotalDividends,
                    what.TaxRatePercent > 0m ? $"{run.TotalTax:C0} of it went in tax" : "before tax"),
            });

        // The first breakdown splits the final value into cost, new money, reinvested dividends
        // and a price-change remainder. Because that remainder is computed as the difference, the
        // rows sum to the final value.
        var breakdowns = new List<CalcBreakdown>
        {
            new(
                Title: "Where the value came from",
                Rows: new[]
                {
                    new CalcBreakdownRow(
                        "Holding at cost",
                        Money.Round(what.Shares * what.Basis),
                        Format: FigureFormat.Money),
                    new CalcBreakdownRow(
                        "Money added since",
                        run.TotalNewMoney,
                        Format: FigureFormat.Money),
                    new CalcBreakdownRow(
                        "Dividends reinvested",
                        run.TotalReinvested,
                        what.Reinvest ? "" : "reinvestment is off — these were taken as cash",
                        Format: FigureFormat.Money),
                    new CalcBreakdownRow(
                        "Change in price",
                        Money.Round(run.FinalValue - costBasis - run.TotalReinvested),
                        Format: FigureFormat.Money),
                    new CalcBreakdownRow("Value at the end", run.FinalValue, IsSubtotal: true, Format: FigureFormat.Money),
                }),
            new(
                Title: "The dividend itself",
                Rows: new[]
                {
                    new CalcBreakdownRow(
                        "Per share, now",
                        dividend,
                        Payouts.Label(what.Frequency),
                        Format: FigureFormat.Money),
                    new CalcBreakdownRow(
                        "Per share, at the end",
                        run.FinalDividendPerShare,
                        what.AnnualDividendGrowthPercent > 0m
                            ? $"growing {what.AnnualDividendGrowthPercent:0.##}% a year"
                            : "no growth set",
                        Format: FigureFormat.Money),
                    new CalcBreakdownRow(
                        "Received over the run",
                        run.TotalDividends,
                        Format: FigureFormat.Money),
                    new CalcBreakdownRow(
                        "Tax",
                        -run.TotalTax,
                        what.TaxRatePercent > 0m ? $"at {what.TaxRatePercent:0.##}%" : "no rate set",
                        Format: FigureFormat.Money),
                }),
        };

        // All three series share the On dates of Months, starting with row zero. Paid in subtracts
        // cumulative net dividends from CumulativeIn, leaving starting cost plus new cash up to
        // rounding.
        var series = new List<CalcSeries>
        {
            new(
                "Value",
                run.Months.Select(m => new CalcPoint(m.On, m.Closing)).ToList(),
                FigureFormat.Money),
            new(
                "Dividends received",
                run.Months.Select(m => new CalcPoint(m.On, m.CumulativeInterest)).ToList(),
                FigureFormat.Money),
            new(
                "Paid in",
                run.Months.Select(m =>
                    new CalcPoint(m.On, Money.Round(what.Shares * what.Basis + m.CumulativeIn - m.CumulativeInterest))).ToList(),
                FigureFormat.Money),
        };

        // The timeline is the run's month rows unchanged, including the start row.
        return new CalcResult(
            Kind: "dividends",
            Issues: issues,
            Summary: summary,
            Breakdowns: breakdowns,
            Timeline: run.Months,
            Series: series,
            Assumptions: Impact);
    }

    // ------------------------------------------------------------------
    //  Inputs.
    // ------------------------------------------------------------------

    public sealed record DividendInputs(
        decimal Shares = 0m,
        decimal PricePerShare = 0m,
        decimal AnnualDividendPerShare = 0m,
        decimal DividendYieldPercent = 0m,
        PayoutFrequency Frequency = PayoutFrequency.Quarterly,
        decimal AnnualDividendGrowthPercent = 0m,
        decimal AnnualPriceGrowthPercent = 0m,
        bool Reinvest = true,
        decimal MonthlyInvestment = 0m,
        int Years = 10,
        decimal TaxRatePercent = 0m,
        decimal CostBasisPerShare = 0m)
    {
        /// <summary>
        /// These keys name each value in ScenarioInputs. They also tag each issue with the field it
        /// concerns.
        /// </summary>
        public const string KeyShares = "div.shares";
        public const string KeyPrice = "div.price";
        public const string KeyPerShare = "div.annualPerShare";
        public const string KeyYield = "div.yieldPercent";
        public const string KeyFrequency = "div.frequency";
        public const string KeyDivGrowth = "div.dividendGrowthPercent";
        public const string KeyPriceGrowth = "div.priceGrowthPercent";
        public const string KeyReinvest = "div.reinvest";
        public const string KeyMonthly = "div.monthlyInvestment";
        public const string KeyYears = "div.years";
        public const string KeyTax = "div.taxPercent";
        public const string KeyBasis = "div.costBasis";

        /// <summary>
        /// The starting dividend per share. The per-share figure wins when it
        /// is entered; a yield is a fallback for someone who knows the
        /// percentage and not the number.
        /// </summary>
        public decimal StartingDividendPerShare =>
            AnnualDividendPerShare > 0m
                ? AnnualDividendPerShare
                : Money.Round(PricePerShare * Money.AtLeastZero(DividendYieldPercent) / 100m, 4);

        /// <summary>
        /// What yield on cost is measured against. What the shareholding cost,
        /// so it falls back to the price when nothing was entered.
        /// </summary>
        public decimal Basis => CostBasisPerShare > 0m ? CostBasisPerShare : PricePerShare;

        /// <summary>
        /// Negative years clamp to zero months, which makes Run return Nothing.
        /// </summary>
        public int Months => Math.Max(0, Years) * 12;

        /// <summary>
        /// Reads every field by its key. Quarterly, true and 10 are passed as the fallbacks for
        /// frequency, reinvestment and years.
        /// </summary>
        public static DividendInputs From(ScenarioInputs i) =>
            new(
                Shares: i.Money(KeyShares),
                PricePerShare: i.Money(KeyPrice),
                AnnualDividendPerShare: i.Money(KeyPerShare),
                DividendYieldPercent: i.Percent(KeyYield),
                Frequency: i.Enum(KeyFrequency, PayoutFrequency.Quarterly),
                AnnualDividendGrowthPercent: i.Percent(KeyDivGrowth),
                AnnualPriceGrowthPercent: i.Percent(KeyPriceGrowth),
                Reinvest: i.Bool(KeyReinvest, true),
                MonthlyInvestment: i.Money(KeyMonthly),
                Years: i.Int(KeyYears, 10),
                TaxRatePercent: i.Percent(KeyTax),
                CostBasisPerShare: i.Money(KeyBasis));

        /// <summary>
        /// Writes back the raw entered values under the same keys From reads. The derived
        /// StartingDividendPerShare and Basis are not stored.
        /// </summary>
        public ScenarioInputs ToInputs()
        {
            return new ScenarioInputs()
                .Set(KeyShares, Shares)
                .Set(KeyPrice, PricePerShare)
                .Set(KeyPerShare, AnnualDividendPerShare)
                .Set(KeyYield, DividendYieldPercent)
                .Set(KeyFrequency, Frequency)
                .Set(KeyDivGrowth, AnnualDividendGrowthPercent)
                .Set(KeyPriceGrowth, AnnualPriceGrowthPercent)
                .Set(KeyReinvest, Reinvest)
                .Set(KeyMonthly, MonthlyInvestment)
                .Set(KeyYears, Years)
                .Set(KeyTax, TaxRatePercent)
                .Set(KeyBasis, CostBasisPerShare);
        }
    }
}
