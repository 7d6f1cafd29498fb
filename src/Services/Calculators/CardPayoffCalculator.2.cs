/*
 * Simulates a credit card balance month by month and turns the runs into a result the caller can
 * display. Run is the core loop, and every other method builds on it. PaymentToClearBy repeatedly
 * calls Run through Clears, searching for the smallest fixed payment that meets a month target.
 * Payoff checks the inputs first, then compares two runs: one with the user's extra or fixed
 * payment, and one with both removed. It also asks PaymentToClearBy for a target-date payment and
 * packs the figures, breakdowns and chart series into a CalcResult.
 */
using CynoVo.Models;

namespace CynoVo.Services.Calculators;

/// <summary>
/// What it costs to carry a card balance — and what paying a little more, or paying by a date, would actually
/// save.
///
/// <para>Interest is the balance times the monthly rate, charged on the balance carried into the month.</para>
/// </summary>
public static class CardPayoffCalculator
{
    /// <summary>
    /// Hard stop on the number of simulated months, so a balance that shrinks but never reaches
    /// zero cannot loop forever; a run that hits it is flagged as never clearing.
    /// </summary>
    private const int MaxMonths = 1200;

    /// <summary>
    /// A positive payment argument overrides the input's FixedPayment, which is how
    /// PaymentToClearBy tries candidate amounts without rebuilding the inputs; the default of zero
    /// falls back to the inputs.
    /// </summary>
    public static CardRun Run(CardInputs what, DateTime? today = null, decimal payment = 0m)
    {
        decimal balance = Money.AtLeastZero(what.Balance);
        if (balance <= 0) return CardRun.Nothing;

        decimal rate = Money.MonthlyRate(Money.AtLeastZero(what.AprPercent));
        decimal charges = Money.AtLeastZero(what.NewMonthlyCharges);
        decimal extra = Money.AtLeastZero(what.ExtraMonthly);
        decimal fixedPayment = payment > 0 ? payment : Money.AtLeastZero(what.FixedPayment);

        DateTime start = (today ?? DateTime.Today).Date;
        // The list opens with a starting entry for today, so month m is stored at index m and
        // charts begin at the opening balance.
        var months = new List<CalcMonth> { CalcMonth.Start(start, balance) };
        decimal totalInterest = 0, paid = 0, firstPayment = 0, purchased = 0;
        bool neverClears = false;
        int m = 0;

        // Anything at or below half a cent counts as cleared, so rounding dust does not add an
        // extra month.
        while (balance > 0.005m)
        {
            m++;
            if (m > MaxMonths) { neverClears = true; break; }

            decimal before = balance;
            // Each month's new charges are added before interest is taken, so spending is charged
            // interest in the month it lands. For example, a monthly rate of 0.02 on 1,000 with no
            // charges gives 20 interest and a 1,020 bill; a 100 payment leaves 920.
            decimal carried = Money.Round(balance + charges);
            decimal interest = Money.Round(carried * rate);
            carried = Money.Round(carried + interest);                 // minimum is worked off what was billed

            // A fixed payment replaces the minimum rule entirely, and in both cases the extra is
            // added on top.
            decimal payAmount = fixedPayment > 0
                ? fixedPayment + extra
                : what.MinimumOn(carried, interest) + extra;
            payAmount = Math.Min(payAmount, carried);                  // cannot pay more than the bill

            if (m == 1) firstPayment = payAmount;
            balance = Money.Round(carried - payAmount);
            paid = Money.Round(paid + payAmount);
            totalInterest = Money.Round(totalInterest + interest);
            purchased = Money.Round(purchased + charges);

            // The principal column is the payment less interest and new charges, so it goes
            // negative in a month where the balance grows.
            months.Add(new CalcMonth(m, start.AddMonths(m), Money.Round(before), Money.Round(charges), payAmount, interest, Money.Round(payAmount - interest - charges),
                balance, purchased, paid, totalInterest));

            // If the closing balance is not below the opening one, later months would repeat that
            // result, so the run stops early and is marked as never clearing.
            if (balance >= before) { neverClears = true; break; }      // not coming down at all
        }

        if (neverClears)
            return new CardRun(months, totalInterest, paid, firstPayment, m, null, true);
        // The payoff date is the date of the last simulated month; it stays today only when the
        // balance was already within half a cent of zero and the loop never ran.
        return new CardRun(months, totalInterest, paid, firstPayment, m, months.Count > 1 ? months[^1].On : start, false);
    }

    /// <summary>The monthly payment that clears the balance inside <paramref name="months"/>, or
    /// <c>null</c> when it cannot be done in that time at all, however much is paid. Bisected — the run has
    /// no closed form once spending is added back each month.</summary>
    public static decimal? PaymentToClearBy(CardInputs what, int months, DateTime? today = null)
    {
        if (months <= 0 || what.Balance <= 0) return null;

        // The most the balance could conceivably need in one month: cover the charges that would arrive anyway,
        // plus all the interest, plus one.
        decimal first = Money.Round(what.Balance
            + Money.AtLeastZero(what.NewMonthlyCharges)
            + Money.MonthlyInterest(what.Balance + what.NewMonthlyCharges, what.AprPercent)) + 1;

        // High always stays a payment known to clear in time, and the search only ever moves it
        // down; low is never tested and just bounds the search.
        decimal low = 0.01m, high = first;
        // At the maximum it must clear on time or nothing will.
        var atHigh = what with { ExtraMonthly = 0m, FixedPayment = 0m };
        if (!Clears(atHigh, high, months, today)) return null;

        // The search ends when the gap is a cent or less, after sixty halvings, or when rounding
        // mid to cents lands on an end point and can no longer narrow the gap.
        for (int i = 0; i < 60 && high - low > 0.01m; i++)
        {
            decimal mid = Money.Round((low + high) / 2);
            if (mid <= low || mid >= high) break;
            if (Clears(atHigh, mid, months, today)) high = mid; else low = mid;
        }
        return high;
    }

    private static bool Clears(CardInputs what, decimal payment, int months, DateTime? today)
    {
        var run = Run(what, today, payment);
        // A run that never clears fails the check even if its month count looks small, because it
        // may have stopped early on a rising balance.
        return !run.NeverClears && run.PayoffMonths <= months;
    }

    public static CalcResult Payoff(CardInputs what, DateTime? today = null)
    {
        var issues = new List<CalcIssue>();
        if (what.Balance <= 0) issues.Add(CalcIssue.Blocker("card.balance", "Enter the balance on the card."));
        if (what.AprPercent < 0) issues.Add(CalcIssue.Blocker("card.apr", "A rate cannot be negative."));
        if (what.MinimumPercent < 0 || what.MinimumPercent > 100) issues.Add(CalcIssue.Blocker("card.minPercent", "The minimum is a percentage between 0 and 100."));

        // Blocking problems return before any simulation, so Run never sees a non-positive balance
        // or a negative rate from this path.
        if (issues.Count > 0)
            return CalcResult.Invalid("card", issues,
                "Interest is charged monthly on the balance carried into the month, at the APR divided by twelve. A real card charges daily on an average balance and does not charge at all on new purchases while the balance is cleared in full each month, so this is close rather than exact — and it is close on the high side, which is the safer direction to be wrong in. The minimum payment follows the rule you set; real card agreements vary and yours is printed on the statement. Promotional and balance-transfer rates, annual fees, late fees and penalty APRs are not modelled. Any new spending you enter is assumed to happen every month.");

        DateTime now = (today ?? DateTime.Today).Date;
        var minimum = Run(what, now);
        // This is the baseline with extra and fixed payments removed, so the savings figures
        // measure only what the user's extra or fixed payment changes.
        var asIs = Run(what with { ExtraMonthly = 0m, FixedPayment = 0m }, now);

        // Savings are reported as zero when either run fails to clear, since a capped run's totals
        // are not comparable.
        decimal saved = asIs.NeverClears || minimum.NeverClears ? 0 : Money.Round(asIs.TotalInterest - minimum.TotalInterest);
        int monthsSaved = asIs.NeverClears || minimum.NeverClears ? 0 : asIs.PayoffMonths - minimum.PayoffMonths;

        decimal? toHit = null;
        int targetMonths = 0;
        if (what.TargetDate is { } target && target.Date > now)
        {
            // The days until the target are turned into months of 30.44 days, rounded, with at
            // least one; for example, 365 days gives 11.99, which rounds to 12.
            targetMonths = Math.Max(1, (int)Math.Round((target.Date - now).TotalDays / 30.44));
            toHit = PaymentToClearBy(what, targetMonths, now);
            if (toHit is null)
                issues.Add(CalcIssue.Caution("card.targetDate", $"Nothing clears this by {target:MMMM yyyy} — the date is inside the time it takes " +
                    "to pay one month of interest and the new spending."));
        }

        if (minimum.NeverClears)
            issues.Add(CalcIssue.Caution("card.extraMonthly", what.NewMonthlyCharges > 0
                ? $"At {what.NewMonthlyCharges:C0} a month still going on the card, the balance does not " +
                  "come down. The payment has to beat the interest and the new spending together."
                : "The payment does not cover the interest, so the balance grows. Nothing below this is a plan."));
        // With no floor, no fixed payment and no extra, each payment follows the minimum rule
        // alone, and this caution is added whatever that rule gives.
        if (what.MinimumFloor <= 0 && what.FixedPayment <= 0 && what.ExtraMonthly <= 0)
            issues.Add(CalcIssue.Caution("card.minFloor", "With no floor under the minimum payment the balance shrinks forever without reaching zero. Real agreements carry a floor — usually $25 or $35 — and it is worth entering."));
        // Utilisation is the raw balance over the limit; for example, 1,500 on a 4,000 limit is
        // 0.375, which passes the 0.30 threshold and shows as 37.5%.
        if (what.CreditLimit > 0 && what.Balance / what.CreditLimit > 0.30m)
            issues.Add(CalcIssue.Caution("card.creditLimit", $"Using {what.Balance / what.CreditLimit * 100:0.#}% of the limit. Above about 30% is the " +
                "point credit scoring models generally start to notice."));

        var figures = new List<CalcFigure>
        {
            CalcFigure.Date("Paid off", minimum.PayoffOn, minimum.PayoffMonths),
            CalcFigure.Money("First payment", minimum.FirstPayment, what.FixedPayment > 0 ? "the fixed payment you set" : "minimum plus your extra"),
            CalcFigure.Money("Total interest", minimum.TotalInterest),
            CalcFigure.Money("Total paid", minimum.TotalPaid),
            CalcFigure.Money("Interest saved", saved, "against paying the minimum only"),
            CalcFigure.Months("Months saved", monthsSaved),
        };
        // The target-date figure appears only when a clearing payment was found; when none exists,
        // the caution added earlier takes its place.
        if (toHit is { } need) figures.Add(CalcFigure.Money($"To clear by {what.TargetDate:MMM yyyy}", need, "every month"));

        var summary = new CalcSummary(minimum.NeverClears
            ? "At this payment the balance never clears"
            : $"Clear by {minimum.PayoffOn:MMMM yyyy}, at a cost of {minimum.TotalInterest:C0} in interest", figures);

        var breakdown = new List<CalcBreakdown>
        {
            new("What the payoff costs",
            [
                new("Balance today", what.Balance),
                new("Interest", minimum.TotalInterest),
                new("New spending over the run", Money.Round(what.NewMonthlyCharges * minimum.PayoffMonths)),
                new("Total paid", minimum.TotalPaid, "", Total: true),
            ]),
            new("Minimum payments only",
            [
                new("Interest", asIs.TotalInterest, asIs.NeverClears ? "it never clears at the minimum" : ""),
                new("Total paid", asIs.TotalPaid),
                CalcBreakdownRow.Months("Months", asIs.PayoffMonths, asIs.NeverClears ? "capped — the balance does not fall" : ""),
            ], "The comparison the extra payment is worth measuring against."),
        };

        var series = new List<CalcSeries>
        {
            new("Balance", minimum.Months.Select(m => new CalcPoint(m.On, m.Closing)).ToList(), FigureFormat.Money),
            new("Balance — minimum only", asIs.Months.Select(m => new CalcPoint(m.On, m.Closing)).ToList(), FigureFormat.Money),
            new("Interest paid", minimum.Months.Select(m => new CalcPoint(m.On, m.CumulativeInterest)).ToList(), FigureFormat.Money),
        };
        // The utilisation series is skipped without a limit, which would otherwise divide by zero;
        // each point is the closing balance as a percentage rounded to two places.
        if (what.CreditLimit > 0)
            series.Add(new CalcSeries("Utilisation", minimum.Months.Select(m => new CalcPoint(m.On, Money.Round(m.Closing / what.CreditLimit * 100, 2))).ToList(), FigureFormat.Percent));

        return new CalcResult("card", issues, summary, breakdown, minimum.Months, series,
            "Interest is charged monthly on the balance carried into the month, at the APR divided by twelve. A real card charges daily on an average balance and does not charge at all on new purchases while the balance is cleared in full each month, so this is close rather than exact — and it is close on the high side, which is the safer direction to be wrong in. The minimum payment follows the rule you set; real card agreements vary and yours is printed on the statement. Promotional and balance-transfer rates, annual fees, late fees and penalty APRs are not modelled. Any new spending you enter is assumed to happen every month.");
    }
}
