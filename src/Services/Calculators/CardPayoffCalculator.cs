/*
 * Simulates paying down one credit card balance month by month and turns the result into a report.
 * Run walks the balance forward: each month adds new spending, charges interest on that total, and
 * takes a fixed or minimum payment plus any extra. It stops when the balance clears, when a month
 * fails to bring it down, or at the month cap. PaymentToClearBy bisects on the payment amount,
 * calling Run through Clears, to find a payment that clears within a given number of months.
 * Payoff validates the inputs, compares the user's plan with a minimum-only run, and assembles
 * figures, breakdowns, chart series and cautions.
 */
using CynoVo.Services.Calculators;

namespace CynoVo.Services.Calculators;

/// <summary>
/// Interest is charged monthly at APR/12 on the balance carried into the month,
/// after that month's new spending has been added to it.
/// Real cards charge daily on the average daily balance, so this is an
/// approximation, and it errs on the high side. The honest direction for a
/// budget is to overstate cost.
/// </summary>
public static class CardPayoffCalculator
{
    /// <summary>
    /// Stops a run whose balance falls too slowly ever to reach zero, such as minimum payments with
    /// no floor; a run that hits it is reported as never clearing.
    /// </summary>
    private const int MaxMonths = 1200;

    /// <summary>
    /// A positive payment replaces the card's own FixedPayment; Clears uses this to try candidate
    /// payments without rebuilding the inputs.
    /// </summary>
    public static CardRun Run(CardInputs what, DateTime? today = null, decimal payment = 0m)
    {
        var balance = Money.AtLeastZero(what.Balance);
        // A negative balance is clamped to zero first, so zero and negative balances both return
        // CardRun.Nothing.
        if (balance <= 0)
        {
            return CardRun.Nothing;
        }

        var monthlyRate = Money.MonthlyRate(Money.AtLeastZero(what.AprPercent));
        var newCharges = Money.AtLeastZero(what.NewMonthlyCharges);
        var extra = Money.AtLeastZero(what.ExtraMonthly);
        // An explicit payment argument wins over FixedPayment; with neither, each month falls back
        // to the minimum rule.
        var fixedPayment = payment > 0 ? payment : Money.AtLeastZero(what.FixedPayment);

        var start = (today ?? DateTime.Today).Date;
        // The first row is the starting balance, so the list always holds one more row than the
        // number of months paid.
        var months = new List<CalcMonth> { CalcMonth.Start(start, balance) };

        decimal totalInterest = 0, totalPaid = 0, firstPayment = 0, charged = 0;
        var neverClears = false;
        var number = 0;

        // A remainder under half a cent counts as cleared, so rounding leftovers cannot add an
        // extra month.
        while (balance > 0.005m)
        {
            number++;
            // When the cap trips, number is already 1201, and that count is what the never-clears
            // result reports as its months.
            if (number > MaxMonths)
            {
                neverClears = true;
                break;
            }

            var opening = balance;
            // Opening is kept from before new spending, so the check at the end of the month
            // compares like with like.
            var runningBalance = Money.Round(balance + newCharges);

            // Charged on the balance being carried into this month, after the new
            // spending has been added to it.
            var interest = Money.Round(runningBalance * monthlyRate);
            runningBalance = Money.Round(runningBalance + interest);

            // A fixed payment still takes the extra on top; otherwise the minimum is worked out
            // from the balance after interest, together with that month's interest.
            var paid = fixedPayment > 0
                ? fixedPayment + extra
                : what.MinimumOn(runningBalance, interest) + extra;

            // The last month pays the card off rather than overpaying it: a payment
            // larger than the balance would otherwise show a negative closing
            // balance.
            paid = Math.Min(paid, runningBalance);

            // Recorded after the cap below, so a balance smaller than one payment shows the amount
            // actually paid.
            if (number == 1)
            {
                firstPayment = paid;
            }

            balance = Money.Round(runningBalance - paid);
            totalPaid = Money.Round(totalPaid + paid);
            totalInterest = Money.Round(totalInterest + interest);
            charged = Money.Round(charged + newCharges);

            // The principal column is payment minus interest minus new spending, and it goes
            // negative in a month that does not cover both.
            months.Add(new CalcMonth(
                number, start.AddMonths(number), Money.Round(opening), Money.Round(newCharges), paid,
                interest, Money.Round(paid - interest - newCharges), balance, charged,
                totalPaid, totalInterest));

            // A payment that does not beat the interest on its own never gains
            // ground, so the balance grows every month and will not clear.
            if (balance >= opening)
            {
                // Closing equals opening plus spending plus interest minus payment, so this trips
                // whenever the payment is no more than interest plus new spending, including an
                // exact tie.
                neverClears = true;
                break;
            }
        }

        if (neverClears)
        {
            // A run that never clears has no payoff date; its month count is where the loop
            // stopped.
            return new CardRun(months, totalInterest, totalPaid, firstPayment,
                               number, null, true);
        }

        // If the starting balance is above zero but no more than half a cent, the loop never runs:
        // months is 0 and the payoff date is today.
        return new CardRun(months, totalInterest, totalPaid,
                           firstPayment, number,
                           months.Count > 1 ? months[^1].On : start, false);
    }

    /// <summary>
    /// The payment that clears the balance in a given number of months.
    /// </summary>
    public static decimal? PaymentToClearBy(CardInputs what, int months, DateTime? today = null)
    {
        // Uses the raw balance, so zero or negative balances and non-positive month counts return
        // null.
        if (months <= 0 || what.Balance <= 0)
        {
            return null;
        }

        // Paying the balance off is the far end: it is the payment with the
        // least interest in it, so it is what the answer is bounded by.
        var high = Money.Round(what.Balance + Money.AtLeastZero(what.NewMonthlyCharges)
            + Money.MonthlyInterest(what.Balance + what.NewMonthlyCharges, what.AprPercent)) + 1m;
        // Bisection keeps high as a payment known to clear and low as one assumed not to.
        decimal low = 0.01m;

        // Extra and fixed are stripped so the searched value is the whole monthly payment, with
        // nothing added on top.
        var plain = what with { ExtraMonthly = 0, FixedPayment = 0 };
        // If even the upper bound fails, no payment in the search range clears, so the result is
        // null.
        if (!Clears(plain, high, months, today))
        {
            return null;
        }

        // Up to 60 halvings, ending once the bounds are within a cent.
        for (var i = 0; i < 60 && (high - low) > 0.01m; i++)
        {
            var mid = Money.Round((low + high) / 2m);
            // Rounding to cents can land mid on one of the bounds; going on would loop without
            // narrowing.
            if (mid <= low || mid >= high)
            {
                break;
            }
            if (Clears(plain, mid, months, today))
            {
                high = mid;
            }
            else
            {
                low = mid;
            }
        }

        // High is returned because it is the side that has been shown to clear.
        return high;
    }

    private static bool Clears(CardInputs what, decimal payment, int months, DateTime? today)
    {
        var run = Run(what, today, payment);
        // Clearing late counts as failing, the same as never clearing.
        return !run.NeverClears && run.PayoffMonths <= months;
    }

    public static CalcResult Payoff(CardInputs what, DateTime? today = null)
    {
        var issues = new List<CalcIssue>();

        // Each check adds a blocker rather than returning, so every problem is reported together.
        if (what.Balance <= 0)
        {
            issues.Add(CalcIssue.Blocker("card.balance", "Enter the balance on the card."));
        }
        if (what.AprPercent < 0)
        {
            issues.Add(CalcIssue.Blocker("card.apr", "A rate cannot be negative."));
        }
        // The minimum percentage is accepted only from 0 to 100 inclusive.
        if (what.MinimumPercent < 0 || what.MinimumPercent > 100)
        {
            issues.Add(CalcIssue.Blocker("card.minPercent", "The minimum is a percentage between 0 and 100."));
        }

        if (issues.Count > 0)
        {
            return CalcResult.Invalid("card", issues,
                "Interest is charged monthly on the balance carried into the month, at the APR divided by twelve. A real card charges daily on an average balance and does not charge at all on new purchases while the balance is cleared in full each month, so this is close rather than exact — and it is close on the high side, which is the safer direction to be wrong in. The minimum payment follows the rule you set; real card agreements vary and yours is printed on the statement. Promotional and balance-transfer rates, annual fees, late fees and penalty APRs are not modelled. Any new spending you enter is assumed to happen every month.");
        }

        // The date is fixed once so that all three runs and the target month count share one
        // starting date.
        var today0 = (today ?? DateTime.Today).Date;
        var run = Run(what, today0);
        // The same inputs with extra and fixed payment removed give the minimum-only baseline.
        var minimumOnly = Run(what with { ExtraMonthly = 0, FixedPayment = 0 }, today0);

        // Totals from a run that never clears are cut off at the cap, so savings against one would
        // mean nothing and are reported as zero.
        var saved = run.NeverClears || minimumOnly.NeverClears
            ? 0 : Money.Round(minimumOnly.TotalInterest - run.TotalInterest);
        var monthsSaved = run.NeverClears || minimumOnly.NeverClears
            ? 0 : minimumOnly.PayoffMonths - run.PayoffMonths;

        decimal? toClearBy = null;
        var months = 0;
        // Only a target after today is used. For example, today 15 March and target 10 June give 3
        // − 1 = 2 months; a target of 20 March gives 0, lifted to 1.
        if (what.TargetDate is { } target && target.Date > today0)
        {
            // Whole calendar months from today that end on or before the target, counted down so
            // the last payment lands by the target; targets under a month count 0 and are lifted
            // to 1.
            months = Math.Max(1, (target.Year - today0.Year) * 12 + target.Month - today0.Month
                - (target.Day < today0.Day ? 1 : 0));
            toClearBy = PaymentToClearBy(what, months, today0);
            // Null here means even the search's upper bound did not clear in time.
            if (toClearBy is null)
            {
                issues.Add(CalcIssue.Caution("card.targetDate",
                    $"Nothing clears this by {target:MMMM yyyy} — the date is inside the time it takes " +
                    "to pay one month of interest and the new spending."));
            }
        }

        if (run.NeverClears)
        {
            issues.Add(CalcIssue.Caution("card.extraMonthly", what.NewMonthlyCharges > 0
                ? $"At {what.NewMonthlyCharges:C0} a month still going on the card, the balance does not " +
                  "come down. The payment has to beat the interest and the new spending together."
                : "The payment does not cover the interest, so the balance grows. Nothing below this is a plan."));
        }

        // Warns only when the payment comes from the minimum rule alone, with no floor, fixed
        // payment or extra.
        if (what.MinimumFloor <= 0 && what.FixedPayment <= 0 && what.ExtraMonthly <= 0)
        {
            issues.Add(CalcIssue.Caution("card.minFloor",
                "With no floor under the minimum payment the balance shrinks forever without reaching zero. " +
                "Real agreements carry a floor — usually $25 or $35 — and it is worth entering."));
        }

        // For example, 1,500 on a 4,000 limit is 0.375, shown as 37.5%.
        if (what.CreditLimit > 0 && what.Balance / what.CreditLimit > 0.3m)
        {
            issues.Add(CalcIssue.Caution("card.creditLimit",
                $"Using {what.Balance / what.CreditLimit * 100m:0.#}% of the limit. Above about 30% is the " +
                "point credit scoring models generally start to notice."));
        }

        var figures = new List<CalcFigure>
        {
            CalcFigure.Date("Paid off", run.PayoffOn, run.PayoffMonths),
            CalcFigure.Money("First payment", run.FirstPayment,
                             what.FixedPayment > 0 ? "the fixed payment you set" : "minimum plus your extra"),
            CalcFigure.Money("Total interest", run.TotalInterest),
            CalcFigure.Money("Total paid", run.TotalPaid),
            CalcFigure.Money("Interest saved", saved, "against paying the minimum only"),
            CalcFigure.Months("Months saved", monthsSaved)
        };

        if (toClearBy is { } roughly)
        {
            figures.Add(CalcFigure.Money($"To clear by {what.TargetDate:MMM yyyy}", roughly, "every month"));
        }

        var summary = new CalcSummary(
            run.NeverClears ? "At this payment the balance never clears" : $"Clear by {run.PayoffOn:MMMM yyyy}, at a cost of {run.TotalInterest:C0} in interest",
            figures);

        // New spending is multiplied by the payoff month count, which for a run that never clears
        // is the count where it stopped.
        var breakdowns = new List<CalcBreakdown>
        {
            new("What the payoff costs", new[]
            {
                new CalcBreakdownRow("Balance today", what.Balance),
                new CalcBreakdownRow("Interest", run.TotalInterest),
                new CalcBreakdownRow("New spending over the run", Money.Round(what.NewMonthlyCharges * run.PayoffMonths)),
                new CalcBreakdownRow("Total paid", run.TotalPaid, IsSubtotal: true)
            }),
            new("Minimum payments only", new[]
            {
                new CalcBreakdownRow("Interest", minimumOnly.TotalInterest,
                                     minimumOnly.NeverClears ? "it never clears at the minimum" : ""),
                new CalcBreakdownRow("Total paid", minimumOnly.TotalPaid),
                CalcBreakdownRow.Months("Months", minimumOnly.PayoffMonths,
                                        minimumOnly.NeverClears ? "capped — the balance does not fall" : "")
            }, "The comparison the extra payment is worth measuring against.")
        };

        // Each series starts at today's row, because Months begins with the starting balance.
        var series = new List<CalcSeries>
        {
            new("Balance", run.Months.Select(m => new CalcPoint(m.On, m.Closing)).ToList(), FigureFormat.Money),
            new("Balance — minimum only", minimumOnly.Months.Select(m => new CalcPoint(m.On, m.Closing)).ToList(), FigureFormat.Money),
            new("Interest paid", run.Months.Select(m => new CalcPoint(m.On, m.CumulativeInterest)).ToList(), FigureFormat.Money)
        };
        // Utilisation is only charted when a limit is set, which also keeps the division off zero.
        if (what.CreditLimit > 0)
        {
            series.Add(new CalcSeries("Utilisation",
                run.Months.Select(m => new CalcPoint(m.On, Money.Round(m.Closing / what.CreditLimit * 100m, 2))).ToList(),
                FigureFormat.Percent));
        }

        return new CalcResult("card", issues, summary, breakdowns, run.Months, series,
            "Interest is charged monthly on the balance carried into the month, at the APR divided by twelve. A real card charges daily on an average balance and does not charge at all on new purchases while the balance is cleared in full each month, so this is close rather than exact — and it is close on the high side, which is the safer direction to be wrong in. The minimum payment follows the rule you set; real card agreements vary and yours is printed on the statement. Promotional and balance-transfer rates, annual fees, late fees and penalty APRs are not modelled. Any new spending you enter is assumed to happen every month.");
    }
}

public sealed record PlannedDebt(string Name, decimal Balance, decimal AprPercent, decimal MinPayment, long AccountId = 0)
{
    public static PlannedDebt From(DebtLine line) => new(line.Name, line.Balance, line.AprPercent, line.MinPayment, line.AccountId);

    /// <summary>
    /// Worked out from the current balance each time it is read, so a copy made with a new balance
    /// gives its own interest.
    /// </summary>
    public decimal MonthlyInterest => Money.MonthlyInterest(Balance, AprPercent);
}

public sealed record DebtOutcome(int Order, string Name, decimal StartingBalance, decimal AprPercent,
    decimal InterestPaid, int Months, DateTime? ClearedOn, bool NeverClears)
{
    /// <summary>
    /// NeverClears is checked first; otherwise a date shows as month and year, and a missing date
    /// means there was nothing to clear.
    /// </summary>
    public string ClearedDisplay =>
        NeverClears ? "never at this rate" : ClearedOn?.ToString("MMM yyyy") ?? "already clear";
}
