/*
 * Builds loan schedules and the mortgage, vehicle-loan and refinance results that rest on them.
 * ScheduledPayment gives the level payment for a term. Amortise walks a balance month by month
 * into a LoanSchedule, and SeriesFor turns a schedule into chart series. Mortgage, Auto and
 * Refinance each check their input record and return an invalid result with blocker issues before
 * any arithmetic. Otherwise they amortise one or two loans and wrap the figures, breakdowns,
 * cautions and an assumptions text into a CalcResult. The three input records derive their amounts
 * from raw fields and convert to and from ScenarioInputs through string keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoVo.Services.Calculators;

/// <summary>
/// Holds no state; every result comes from the arguments alone, plus today's date when the caller
/// passes none.
/// </summary>
public static class LoanCalculator
{
    /// <summary>
    /// Caps the ledger at a hundred years of monthly rows. Past it Amortise marks the schedule as
    /// running out, so a payment that only just beats the interest cannot loop without end.
    /// </summary>
    private const int MaxMonths = 1200;

    /// <summary>The monthly payment for a conventional loan, the way a lender amortises it. Zero for anything it cannot begin with.</summary>
    public static decimal ScheduledPayment(decimal principal, decimal aprPercent, int termMonths)
    {
        // A non-positive principal or term has no payment. The zero tells Amortise to give up
        // unless the caller supplied a payment of its own.
        if (principal <= 0m || termMonths <= 0) return 0m;

        var monthly = Money.MonthlyRate(aprPercent);
        // A zero rate would make growth − 1 zero and the division below fail, so any non-positive
        // rate falls back to a straight split: 1,200 over 12 months is 100.
        if (monthly <= 0m)
        {
            // Nothing to amortise — the whole amount over the number of months, rounded as money.
            return Money.Round(principal / termMonths);
        }

        // Annuity formula with rate r and growth g = (1 + r)^n gives the payment P·r·g/(g − 1).
        // For example, 1,000 at r = 0.01 over 12 months gives g ≈ 1.126825 and a payment of about
        // 88.85.
        var growth = Money.Pow(1m + monthly, termMonths);
        return Money.Round(principal * monthly * growth / (growth - 1m));
    }

    /// <summary>The full month-by-month ledger for fixed terms.</summary>
    public static LoanSchedule Amortise(LoanTerms terms)
    {
        // A negative principal counts as zero and yields the empty schedule.
        var principal = Money.AtLeastZero(terms.Principal);
        if (principal <= 0m) return LoanSchedule.Nothing;

        // A payment given in the terms wins. Otherwise the level payment for the term is used, and
        // a term of zero or less then gives zero and the empty schedule just below.
        var payment = terms.Payment > 0m ? terms.Payment : ScheduledPayment(principal, terms.AprPercent, terms.TermMonths);
        if (payment <= 0m) return LoanSchedule.Nothing;

        // Only when the payment came from the term is the term's last month forced to settle in
        // full. A payment the caller fixed simply runs until the balance is gone.
        var usedTermAsPayment = terms.Payment <= 0m && terms.TermMonths > 0;
        // The rate is clamped at zero before conversion, so interest accrued in the ledger is
        // never negative.
        var monthly = Money.MonthlyRate(Money.AtLeastZero(terms.AprPercent));
        var extra = Money.AtLeastZero(terms.ExtraMonthly);
        var extraOnce = Money.AtLeastZero(terms.ExtraOneOff);
        // A one-off month of zero or less is moved to the first payment.
        var extraAtMonth = Math.Max(1, terms.ExtraOneOffMonth);

        // Rows are dated from the first payment date, which defaults to today with the time of day
        // stripped.
        var start = (terms.FirstPaymentOn ?? DateTime.Today).Date;
        // Row zero is an opening entry one month before the first payment, carrying the full
        // principal. Mortgage relies on index zero to pass it through untouched.
        var months = new List<CalcMonth> { CalcMonth.Start(start.AddMonths(-1), principal) };

        var balance = principal;
        decimal paid = default, interest = default;
        var ranOut = false;
        var n = 0;

        // Half a cent is the tolerance for a paid-off balance, so rounding crumbs do not spawn an
        // extra month.
        while (balance > 0.005m)
        {
            n++;
            // Beyond the cap the schedule is flagged as running out rather than finished.
            if (n > MaxMonths) { ranOut = true; break; }

            var opening = balance;
            // Each month's interest is rounded before it joins the balance. That is why the final
            // instalment ends up slightly different from the rest.
            var accrued = Money.Round(balance * monthly);
            // The one-off extra lands only in month extraAtMonth, on top of the regular payment
            // and the regular extra.
            var due = payment + extra + (n == extraAtMonth ? extraOnce : 0m);

            // A payment that does not cover a month's interest cannot finish the loan.
            if (due <= accrued && n > 1 && extraOnce == 0m) { ranOut = true; break; }

            var owing = balance + accrued;
            // Example: 1,000 at zero rate over 12 months pays 83.33 a month, if rounding is to
            // cents. After eleven months 83.37 is left. Month 12 is the term month, so it takes
            // the whole 83.37; without finalMonth it would pay 83.33 and leave 0.04, forcing a
            // thirteenth month.
            var finalMonth = usedTermAsPayment && n >= terms.TermMonths;
            var total = due >= owing || finalMonth ? owing : due;

            // The principal part is what actually came off the balance: the amount paid less the
            // month's interest.
            var principalPart = total - accrued;
            // Taking the amount paid from what is owed makes the balance exactly zero whenever the
            // whole amount owed is paid.
            balance = Money.Round(owing - total);
            paid = Money.Round(paid + total);
            interest = Money.Round(interest + accrued);

            // Each row carries the month number, a date n − 1 months after the first payment, and
            // the balances and running totals built above.
            months.Add(new CalcMonth(n, start.AddMonths(n - 1), Money.Round(opening), 0m, Money.Round(total), accrued, Money.Round(principalPart), balance, 0m, paid, interest));
            if (balance <= 0.005m) break;
        }

        if (ranOut)
        {
            // A schedule that ran out gets no payoff date and is flagged. n is the loop counter at
            // the point the loop stopped.
            return new LoanSchedule(months, payment, interest, paid, n, null, true);
        }

        // The payoff date is the last row's date. With only the opening row it falls back to the
        // first payment date.
        return new LoanSchedule(months, payment, interest, paid, n, months.Count > 1 ? months[^1].On : start, false);
    }

    /// <summary>Balance, interest and cost over the life of a fixed-term loan — the series the trajectory shows.</summary>
    internal static IReadOnlyList<CalcSeries> SeriesFor(LoanSchedule schedule) => new[]
    {
        new CalcSeries("Balance", schedule.Months.Select(m => new CalcPoint(m.On, m.Closing)).ToList(), FigureFormat.Money),
        new CalcSeries("Interest paid", schedule.Months.Select(m => new CalcPoint(m.On, m.CumulativeInterest)).ToList(), FigureFormat.Money),
        new CalcSeries("Total paid", schedule.Months.Select(m => new CalcPoint(m.On, m.CumulativeOut)).ToList(), FigureFormat.Money)
    };
    /// <summary>
    /// Checks the inputs, amortises principal and interest over the term, then adds monthly tax,
    /// insurance, HOA and mortgage insurance onto each ledger row. It then builds the summary,
    /// breakdowns and cautions. Passing today pins the opening date, so results can be reproduced.
    /// </summary>
    public static CalcResult Mortgage(MortgageInputs what, DateTime? today = null)
    {
        // Blockers are gathered first so every bad field is reported together before returning.
        var issues = new List<CalcIssue>();
        if (what.HomePrice <= 0m) issues.Add(CalcIssue.Blocker(MortgageInputs.KeyPrice, "Enter what the home costs."));
        if (what.TermYears is <= 0 or > 50) issues.Add(CalcIssue.Blocker(MortgageInputs.KeyTerm, "A term is between 1 and 50 years."));
        if (what.AprPercent < 0m) issues.Add(CalcIssue.Blocker(MortgageInputs.KeyApr, "A rate cannot be negative."));
        // A deposit equal to the price passes this check. The zero-loan check below then stops it,
        // unless closing costs are rolled into the loan.
        if (what.DownPayment > what.HomePrice) issues.Add(CalcIssue.Blocker(MortgageInputs.KeyDown, "The deposit is more than the price — nothing needs borrowing."));

        if (issues.Count > 0) return CalcResult.Invalid("mortgage", issues, "The rate is fixed for the whole term, and every payment lands on time. Property tax, homeowners insurance and HOA dues are held flat at today's figures — in practice all three rise, so the later years of this schedule are optimistic. Mortgage insurance is priced on the original loan amount and comes off when the balance falls below the loan-to-value you set, measured against the purchase price rather than a later valuation, which is what the Homeowners Protection Act uses. Interest is charged monthly at the APR divided by twelve, the way a lender amortises it. The final instalment is whatever is left, so it differs from the others by a few pence. Nothing here models points, a rate buy-down, an adjustable rate, an escrow shortfall, maintenance, or what the house might be worth later. The debt-to-income figure is an estimate from the numbers on this page and is not an underwriting decision — a lender counts income and debts differently and will reach its own number.");

        var loan = what.LoanAmount;
        if (loan <= 0m) return CalcResult.Invalid("mortgage", MortgageInputs.KeyDown, "With this deposit there is no mortgage to work out.");

        // The 50-year cap above keeps this at 600 months at most, well inside MaxMonths.
        var months = what.TermYears * 12;
        var opens = (today ?? DateTime.Today).Date;
        var firstPayment = opens.AddMonths(1);

        // No one-off lump sum is passed, so only the regular extra can shorten the schedule.
        var schedule = Amortise(new LoanTerms(loan, what.AprPercent, months, what.ExtraMonthly, 0m, 1, 0m, firstPayment));

        var tax = Money.Round(Money.AtLeastZero(what.AnnualPropertyTax) / 12m);
        var insurance = Money.Round(Money.AtLeastZero(what.AnnualInsurance) / 12m);
        var hoa = Money.Round(Money.AtLeastZero(what.MonthlyHoa));
        // Mortgage insurance is a flat monthly charge on the original loan: 360,000 at 0.55% a
        // year is 165 a month.
        var pmi = what.PmiApplies ? Money.Round(loan * what.PmiAnnualPercent / 100m / 12m) : 0m;
        // The cancellation point is a balance measured against the purchase price, with the
        // percentage clamped to 0–100: 400,000 at 78% gives 312,000.
        var cancelAt = Money.Round(what.HomePrice * Money.Clamp(what.PmiEndsAtLtvPercent, 0m, 100m) / 100m);

        // Rebuild the ledger with the monthly outgoings on top of principal and interest.
        var pmiMonths = 0;
        decimal pmiTotal = default;
        var rows = new List<CalcMonth>();
        decimal cumulative = default;
        foreach (var m in schedule.Months)
        {
            // The opening row carries no payment, so it is kept as it is.
            if (m.Index == 0) { rows.Add(m); continue; }

            // Mortgage insurance is charged in any month that opens above the cancellation
            // balance.
            var mortgageInsurance = pmi > 0m && m.Opening > cancelAt ? pmi : 0m;
            if (mortgageInsurance > 0m) { pmiMonths++; pmiTotal += mortgageInsurance; }

            // Out already holds principal, interest and any extra payment; the other outgoings go
            // on top. The with-expression builds a new row, so the schedule's own rows stay as
            // they were.
            var paid = Money.Round(m.Out + tax + insurance + hoa + mortgageInsurance);
            cumulative = Money.Round(cumulative + paid);
            rows.Add(m with { Out = paid, CumulativeOut = cumulative });
        }

        // The headline payment counts mortgage insurance in full, as charged in the first month,
        // and leaves out any extra payment.
        var housing = Money.Round(schedule.ScheduledPayment + tax + insurance + hoa + pmi);
        // Debt-to-income is a percentage to two places. Housing of 2,500 on income of 8,000 is
        // 31.25; adding 900 of other debt gives 42.5 for totalDti, just under the 43 caution line.
        // Both are zero when no income is given.
        var dti = what.GrossMonthlyIncome > 0m ? Money.Round(housing / what.GrossMonthlyIncome * 100m, 2) : 0m;
        var totalDti = what.GrossMonthlyIncome > 0m ? Money.Round((housing + Money.AtLeastZero(what.OtherMonthlyDebt)) / what.GrossMonthlyIncome * 100m, 2) : 0m;

        // These are cautions only; the result is still returned in full.
        if (what.GrossMonthlyIncome <= 0m)
        {
            issues.Add(CalcIssue.Caution(MortgageInputs.KeyIncome, "Add your gross monthly income and this can estimate debt-to-income too."));
        }
        else if (totalDti > 43m)
        {
            issues.Add(CalcIssue.Caution(MortgageInputs.KeyIncome, $"An estimated {totalDti:0.#}% debt-to-income is above the 43% many lenders use as a " +
                "guide. It is an estimate from the figures on this page, not an underwriting decision."));
        }

        // The caution quotes the cancellation balance worked out above, alongside the percentage
        // the user set.
        if (what.PmiApplies)
        {
            issues.Add(CalcIssue.Caution(MortgageInputs.KeyDown,
                $"Under 20% down, so mortgage insurance is included until the balance falls below {cancelAt:C0} — {what.PmiEndsAtLtvPercent:0.#}% of the price."));
        }

        // The caution appears only when both figures are zero or less; entering either one keeps
        // it quiet.
        if (what.AnnualPropertyTax <= 0m && what.AnnualInsurance <= 0m)
        {
            issues.Add(CalcIssue.Caution(MortgageInputs.KeyTax,
                "No property tax or insurance entered, so this is principal and interest only — typically well under the real monthly cost."));
        }

        var summary = new CalcSummary($"{housing:C0} a month, all in", new[]
        {
            CalcFigure.Money("Monthly payment", housing, "principal, interest, tax, insurance, HOA"),
            CalcFigure.Money("Principal & interest", schedule.ScheduledPayment),
            CalcFigure.Money("Cash at closing", what.CashAtClosing),
            CalcFigure.Money("Total interest", schedule.TotalInterest),
            CalcFigure.Date("Paid off", schedule.PayoffOn, schedule.PayoffMonths),
            CalcFigure.Percent("Loan to value", what.StartingLtvPercent, "at signing"),
            CalcFigure.Percent("Debt to income", totalDti, what.GrossMonthlyIncome > 0m ? $"housing alone is {dti:0.#}%" : "no income entered")
        });

        // The tax-and-insurance row multiplies the monthly figures by the months the loan actually
        // runs, so extra payments shorten it too. HOA is not part of that row.
        var breakdowns = new List<CalcBreakdown>
        {
            new("The monthly payment", new[]
            {
                new CalcBreakdownRow("Principal & interest", schedule.ScheduledPayment),
                new CalcBreakdownRow("Property tax", tax, $"{what.AnnualPropertyTax:C0} a year"),
                new CalcBreakdownRow("Homeowners insurance", insurance, $"{what.AnnualInsurance:C0} a year"),
                new CalcBreakdownRow("Mortgage insurance", pmi, what.PmiApplies ? $"for about {pmiMonths} months" : "not needed at this deposit"),
                new CalcBreakdownRow("HOA", hoa),
                new CalcBreakdownRow("Extra you are adding", Money.AtLeastZero(what.ExtraMonthly))
            }),
            new("Cash you need on the day", new[]
            {
                new CalcBreakdownRow("Deposit", what.DownPayment),
                new CalcBreakdownRow("Closing costs", what.FinanceClosingCosts ? 0m : what.ClosingCosts, what.FinanceClosingCosts ? "added to the loan instead" : "")
            }),
            new("What the house costs in the end", new[]
            {
                new CalcBreakdownRow("Amount borrowed", loan),
                new CalcBreakdownRow("Interest", schedule.TotalInterest),
                new CalcBreakdownRow("Mortgage insurance", Money.Round(pmiTotal)),
                new CalcBreakdownRow("Tax & insurance over the term", Money.Round((tax + insurance) * schedule.PayoffMonths)),
                new CalcBreakdownRow("Deposit and closing costs", what.CashAtClosing)
            }, "Tax, insurance and HOA are held flat at today's figures — see the assumptions.")
        };

        // The returned rows are the rebuilt ledger with outgoings. The chart series come from the
        // bare schedule, so its Total paid covers principal, interest and extra payments only.
        return new CalcResult("mortgage", issues, summary, breakdowns, rows, SeriesFor(schedule), "The rate is fixed for the whole term, and every payment lands on time. Property tax, homeowners insurance and HOA dues are held flat at today's figures — in practice all three rise, so the later years of this schedule are optimistic. Mortgage insurance is priced on the original loan amount and comes off when the balance falls below the loan-to-value you set, measured against the purchase price rather than a later valuation, which is what the Homeowners Protection Act uses. Interest is charged monthly at the APR divided by twelve, the way a lender amortises it. The final instalment is whatever is left, so it differs from the others by a few pence. Nothing here models points, a rate buy-down, an adjustable rate, an escrow shortfall, maintenance, or what the house might be worth later. The debt-to-income figure is an estimate from the numbers on this page and is not an underwriting decision — a lender counts income and debts differently and will reach its own number.");
    }

    /// <summary>A vehicle loan: tax and fees on the price, a trade-in against it, and an amount financed amortised to nought.</summary>
    public static CalcResult Auto(AutoInputs what, DateTime? today = null)
    {
        // The term must be 1 to 120 months. Everything is checked before any amount is derived.
        var issues = new List<CalcIssue>();
        if (what.VehiclePrice <= 0m) issues.Add(CalcIssue.Blocker(AutoInputs.KeyPrice, "Enter what the vehicle costs."));
        if (what.TermMonths is <= 0 or > 120) issues.Add(CalcIssue.Blocker(AutoInputs.KeyTerm, "A term is between 1 and 120 months."));
        if (what.AprPercent < 0m) issues.Add(CalcIssue.Blocker(AutoInputs.KeyApr, "A rate cannot be negative."));
        if (issues.Count > 0) return CalcResult.Invalid("auto", issues, "The rate is fixed and every payment lands on time. Sales tax is charged at the rate you entered, on the price less rebates and — if you left that switch on — less the trade-in, which is how most US states do it but not all of them. Fees vary by dealer and by state; what is here is what you typed. Nothing models depreciation, insurance, fuel, maintenance, or a manufacturer's subsidised rate in place of a rebate — taking the cash and financing elsewhere is often the cheaper of the two and this does not work that out for you. A lease is a different arrangement entirely and is not modelled here at all.");

        // Example: a 30,000 price, a 10,000 trade taxed after trade-in at 6%, and 500 in fees give
        // 31,700 out the door. With 3,000 down and 4,000 still owed on the trade, equity is 6,000
        // and 22,700 is financed. Negative equity adds to this figure instead.
        var financed = what.AmountFinanced;
        var opens = (today ?? DateTime.Today).Date;
        var firstPayment = opens.AddMonths(1);

        // With nothing to finance, the empty schedule's figures feed the summary as they stand.
        var schedule = financed > 0m
            ? Amortise(new LoanTerms(financed, what.AprPercent, what.TermMonths, what.ExtraMonthly, 0m, 1, 0m, firstPayment))
            : LoanSchedule.Nothing;

        // Negative equity is already inside the amount financed; this only warns about it.
        if (what.TradeEquity < 0m)
        {
            issues.Add(CalcIssue.Caution(AutoInputs.KeyTradePayoff, $"You owe {Math.Abs(what.TradeEquity):C0} more on the trade-in than it is worth, and that " +
                "is rolled into the new loan — you start the new car already behind."));
        }
        // Terms over 72 months are allowed but draw a caution.
        if (what.TermMonths > 72) issues.Add(CalcIssue.Caution(AutoInputs.KeyTerm, "Over six years on a car that is depreciating: the monthly figure looks better and the total does not."));
        if (financed <= 0m) issues.Add(CalcIssue.Caution(AutoInputs.KeyDown, "Nothing needs financing — the deposit and trade-in cover it."));

        var payment = schedule.ScheduledPayment;
        // The headline switches to the out-the-door price when there is no loan.
        var summary = new CalcSummary(financed > 0m ? $"{payment:C0} a month for {what.TermMonths} months" : $"{what.OutTheDoor:C0} out the door, nothing to finance", new[]
        {
            CalcFigure.Money("Monthly payment", payment),
            CalcFigure.Money("Out the door", what.OutTheDoor, "price, tax and fees, less rebates"),
            CalcFigure.Money("Amount financed", financed),
            CalcFigure.Money("Total interest", schedule.TotalInterest),
            CalcFigure.Money("Total cost", Money.Round(what.OutTheDoor + schedule.TotalInterest)),
            CalcFigure.Date("Paid off", schedule.PayoffOn, schedule.PayoffMonths)
        });

        var price = Money.AtLeastZero(what.VehiclePrice);
        // Rebates are shown as a negative, so price, tax, fees and rebates add up to the
        // out-the-door figure.
        var doorRows = new List<CalcBreakdownRow>
        {
            new("Vehicle price", price),
            new("Sales tax", what.SalesTax, what.TaxAfterTradeIn ? "charged after the trade-in credit" : "charged on the full price"),
            new("Title, registration and fees", Money.AtLeastZero(what.TitleAndFees)),
            new("Rebates and incentives", -Money.AtLeastZero(what.Rebates))
        };
        // The trade-in payoff is shown as a negative because it reduces what the trade-in
        // contributes. The amount financed closes the list as a subtotal.
        var paidRows = new List<CalcBreakdownRow>
        {
            new("Deposit", Money.AtLeastZero(what.DownPayment)),
            new("Trade-in", Money.AtLeastZero(what.TradeInValue)),
            new("Still owed on the trade-in", -Money.AtLeastZero(what.TradeInPayoff)),
            new("Amount financed", financed, IsSubtotal: true)
        };

        var breakdowns = new List<CalcBreakdown>
        {
            new("Out the door", doorRows),
            new("What you put towards it", paidRows)
        };

        // The plain schedule serves as the ledger here; no outgoings are added to it.
        return new CalcResult("auto", issues, summary, breakdowns, schedule.Months, SeriesFor(schedule), "The rate is fixed and every payment lands on time. Sales tax is charged at the rate you entered, on the price less rebates and — if you left that switch on — less the trade-in, which is how most US states do it but not all of them. Fees vary by dealer and by state; what is here is what you typed. Nothing models depreciation, insurance, fuel, maintenance, or a manufacturer's subsidised rate in place of a rebate — taking the cash and financing elsewhere is often the cheaper of the two and this does not work that out for you. A lease is a different arrangement entirely and is not modelled here at all.");
    }

    /// <summary>Stay put for the rest of this loan, or arrange the rest as a new loan with its own closing costs.</summary>
    public static CalcResult Refinance(RefinanceInputs what, DateTime? today = null)
    {
        var issues = new List<CalcIssue>();
        if (what.CurrentBalance <= 0m) issues.Add(CalcIssue.Blocker(RefinanceInputs.KeyBalance, "Enter what is still owed."));
        if (what.RemainingTermMonths <= 0) issues.Add(CalcIssue.Blocker(RefinanceInputs.KeyOldTerm, "Enter how many months are left to run."));
        // A negative value for either rate is reported against the new-rate field.
        if (what.CurrentAprPercent < 0m || what.NewAprPercent < 0m)
        {
            issues.Add(CalcIssue.Blocker(RefinanceInputs.KeyNewApr, "A rate cannot be negative."));
        }
        if (issues.Count > 0) return CalcResult.Invalid("refinance", issues, "Both loans are compared at their scheduled payments, with every payment on time. Break-even is the month the new arrangement has cost less in total than staying put, counting the closing costs. It ignores what else the money might have done in the meantime. If the new term runs longer than what is left on the current loan, some of the monthly saving is borrowed time rather than a saving, and the totals say so. Nothing models tax relief on mortgage interest, cash taken out, or a rate that moves.");

        var opens = (today ?? DateTime.Today).Date;
        var firstPayment = opens.AddMonths(1);
        // A new term of zero or less means keeping the months that remain.
        var newMonths = what.NewTermMonths > 0 ? what.NewTermMonths : what.RemainingTermMonths;
        var closing = Money.AtLeastZero(what.ClosingCosts);
        // Closing costs are either paid up front, counting in the break-even test and the new-cost
        // series, or rolled into the balance and repaid with interest, never both.
        var upfront = what.RollCostsIn ? 0m : closing;
        var borrowed = what.CurrentBalance + (what.RollCostsIn ? closing : 0m);

        // The current loan runs with no extras. Only the new arrangement gets the extra payment
        // and the lump sum.
        var stay = Amortise(new LoanTerms(what.CurrentBalance, what.CurrentAprPercent, what.RemainingTermMonths, 0m, 0m, 1, 0m, firstPayment));
        var move = Amortise(new LoanTerms(borrowed, what.NewAprPercent, newMonths, what.ExtraMonthly, what.LumpSum, what.LumpSumMonth, 0m, firstPayment));

        // The first month by which staying put has cost at least as much as moving, up-front costs included.
        int? breakEven = null;
        // The search runs as far as the later of the two payoffs.
        var span = Math.Max(stay.PayoffMonths, move.PayoffMonths);
        for (var m = 1; m <= span; m++)
        {
            // Example, reading PaidThrough as what each schedule has paid by month m: with 3,000
            // up front, 1,500 a month staying and 1,350 moving, the gap grows by 150 a month. It
            // first covers the costs at month 20.
            if (stay.PaidThrough(m) >= upfront + move.PaidThrough(m)) { breakEven = m; break; }
        }

        // The saving nets out closing costs whichever way they are paid. Rolled-in costs also
        // raise the new loan's interest.
        var saving = Money.Round(stay.TotalInterest - move.TotalInterest - closing);
        var monthsSaved = stay.PayoffMonths - move.PayoffMonths;
        // The payment change includes the regular extra, so adding an extra can turn a drop into a
        // rise: 1,350 plus 200 against 1,500 is +50.
        var paymentDelta = Money.Round(move.ScheduledPayment + what.ExtraMonthly - stay.ScheduledPayment);

        // A missing break-even always produces this caution.
        if (breakEven is null)
        {
            issues.Add(CalcIssue.Caution(RefinanceInputs.KeyCosts, "This never catches up: over the whole term the new arrangement costs more than staying put, once the closing costs are counted."));
        }
        // The difference between the terms is how many months the new loan runs beyond the old
        // one.
        if (newMonths > what.RemainingTermMonths)
        {
            issues.Add(CalcIssue.Caution(RefinanceInputs.KeyNewTerm, $"The new term runs {newMonths - what.RemainingTermMonths} months longer than what is left " +
                "on the current loan. Part of the lower monthly payment is borrowed time, not a saving."));
        }
        // The higher-rate caution appears only when no extra payment and no lump sum are entered.
        if (what.NewAprPercent > what.CurrentAprPercent && what.ExtraMonthly <= 0m && what.LumpSum <= 0m)
        {
            issues.Add(CalcIssue.Caution(RefinanceInputs.KeyNewApr, "The new rate is higher than the current one."));
        }

        // The headline picks singular or plural months. A missing break-even shows as the never
        // message here and as zero in the Break even figure.
        var summary = new CalcSummary(breakEven is null ? "Never breaks even at these figures" : $"Breaks even after {breakEven} month{(breakEven == 1 ? "" : "s")}", new[]
        {
            CalcFigure.Money("New monthly payment", Money.Round(move.ScheduledPayment + what.ExtraMonthly)),
            CalcFigure.Money("Payment change", paymentDelta),
            CalcFigure.Months("Break even", breakEven ?? 0),
            CalcFigure.Money("Interest saved", saving, "after closing costs"),
            CalcFigure.Months("Months saved", monthsSaved),
            CalcFigure.Date("Paid off", move.PayoffOn, move.PayoffMonths)
        });

        var breakdowns = new List<CalcBreakdown>
        {
            new("Staying where you are", new[]
            {
                new CalcBreakdownRow("Monthly payment", stay.ScheduledPayment),
                new CalcBreakdownRow("Interest still to pay", stay.TotalInterest),
                CalcBreakdownRow.Months("Months left", stay.PayoffMonths)
            }),
            new("The new arrangement", new[]
            {
                new CalcBreakdownRow("Monthly payment", move.ScheduledPayment),
                new CalcBreakdownRow("Extra you are adding", Money.AtLeastZero(what.ExtraMonthly)),
                new CalcBreakdownRow("Closing costs", closing, what.RollCostsIn ? "added to the balance" : "paid up front"),
                new CalcBreakdownRow("Interest to pay", move.TotalInterest),
                CalcBreakdownRow.Months("Months to run", move.PayoffMonths)
            })
        };

        // The new-cost line adds the up-front costs to every point, the same way the break-even
        // test counts them.
        var series = new List<CalcSeries>
        {
            new("Balance — staying", stay.Months.Select(m => new CalcPoint(m.On, m.Closing)).ToList(), FigureFormat.Money),
            new("Balance — new", move.Months.Select(m => new CalcPoint(m.On, m.Closing)).ToList(), FigureFormat.Money),
            new("Cumulative cost — staying", stay.Months.Select(m => new CalcPoint(m.On, m.CumulativeOut)).ToList(), FigureFormat.Money),
            new("Cumulative cost — new", move.Months.Select(m => new CalcPoint(m.On, Money.Round(m.CumulativeOut + upfront))).ToList(), FigureFormat.Money)
        };

        // The new loan's ledger is the one returned as rows.
        return new CalcResult("refinance", issues, summary, breakdowns, move.Months, series, "Both loans are compared at their scheduled payments, with every payment on time. Break-even is the month the new arrangement has cost less in total than staying put, counting the closing costs. It ignores what else the money might have done in the meantime. If the new term runs longer than what is left on the current loan, some of the monthly saving is borrowed time rather than a saving, and the totals say so. Nothing models tax relief on mortgage interest, cash taken out, or a rate that moves.");
    }
    /// <summary>Inputs for a mortgage. Rates are <i>annual percentages</i>; taxes and insurance are annual totals.</summary>
public sealed record MortgageInputs(
        decimal HomePrice = 0m, decimal DownPayment = 0m, decimal AprPercent = 0m, int TermYears = 30,
        decimal AnnualPropertyTax = 0m, decimal AnnualInsurance = 0m, decimal MonthlyHoa = 0m,
        decimal PmiAnnualPercent = 0.55m, decimal PmiEndsAtLtvPercent = 78m, decimal ClosingCosts = 0m,
        bool FinanceClosingCosts = false, decimal ExtraMonthly = 0m, decimal GrossMonthlyIncome = 0m,
        decimal OtherMonthlyDebt = 0m)
{
    /// <summary>
    /// These string keys name each field in ScenarioInputs and tag issues with the field they
    /// belong to. From and ToInputs use the same keys to move the record in and out.
    /// </summary>
    public const string KeyPrice = "home.price";
    public const string KeyDown = "home.down";
    public const string KeyApr = "home.apr";
    public const string KeyTerm = "home.termYears";
    public const string KeyTax = "home.annualTax";
    public const string KeyInsurance = "home.annualInsurance";
    public const string KeyHoa = "home.monthlyHoa";
    public const string KeyPmi = "home.pmiPercent";
    public const string KeyPmiEnds = "home.pmiEndsLtv";
    public const string KeyClosing = "home.closingCosts";
    public const string KeyFinanceClosing = "home.financeClosing";
    public const string KeyExtra = "home.extraMonthly";
    public const string KeyIncome = "home.grossMonthlyIncome";
    public const string KeyOtherDebt = "home.otherMonthlyDebt";

    /// <summary>What the bank lends, after the deposit and any closing costs rolled in.</summary>
    public decimal LoanAmount => Money.AtLeastZero(HomePrice - DownPayment + (FinanceClosingCosts ? ClosingCosts : 0m));
    /// <summary>
    /// Loan-to-value is a percentage to three places against the purchase price: 360,000 on 400,000
    /// is 90. It is zero when there is no price.
    /// </summary>
    public decimal StartingLtvPercent => HomePrice <= 0m ? 0m : Money.Round(LoanAmount / HomePrice * 100m, 3);
    /// <summary>Mortgage insurance is needed when the loan starts above 80% of the price.</summary>
    public bool PmiApplies => StartingLtvPercent > 80m && PmiAnnualPercent > 0m;
    /// <summary>
    /// Cash at signing is the deposit plus closing costs, unless those costs are financed.
    /// </summary>
    public decimal CashAtClosing => Money.Round(DownPayment + (FinanceClosingCosts ? 0m : ClosingCosts));

    /// <summary>
    /// Missing term, mortgage-insurance rate and cancellation LTV fall back to the same defaults
    /// the constructor uses.
    /// </summary>
    public static MortgageInputs From(ScenarioInputs i) => new(
        i.Money(KeyPrice), i.Money(KeyDown), i.Percent(KeyApr), i.Int(KeyTerm, 30), i.Money(KeyTax), i.Money(KeyInsurance),
        i.Money(KeyHoa), i.Percent(KeyPmi, 0.55m), i.Percent(KeyPmiEnds, 78m), i.Money(KeyClosing),
        i.Bool(KeyFinanceClosing), i.Money(KeyExtra), i.Money(KeyIncome), i.Money(KeyOtherDebt));

    /// <summary>
    /// Writes every field back under the key From reads it from.
    /// </summary>
    public ScenarioInputs ToInputs() => new ScenarioInputs()
        .Set(KeyPrice, HomePrice).Set(KeyDown, DownPayment).Set(KeyApr, AprPercent).Set(KeyTerm, TermYears)
        .Set(KeyTax, AnnualPropertyTax).Set(KeyInsurance, AnnualInsurance).Set(KeyHoa, MonthlyHoa)
        .Set(KeyPmi, PmiAnnualPercent).Set(KeyPmiEnds, PmiEndsAtLtvPercent).Set(KeyClosing, ClosingCosts)
        .Set(KeyFinanceClosing, FinanceClosingCosts).Set(KeyExtra, ExtraMonthly)
        .Set(KeyIncome, GrossMonthlyIncome).Set(KeyOtherDebt, OtherMonthlyDebt);
}

/// <summary>Inputs for a vehicle loan.</summary>
public sealed record AutoInputs(
        decimal VehiclePrice = 0m, decimal SalesTaxPercent = 0m, decimal TitleAndFees = 0m, decimal Rebates = 0m,
        decimal TradeInValue = 0m, decimal TradeInPayoff = 0m, decimal DownPayment = 0m, decimal AprPercent = 0m,
        int TermMonths = 60, bool TaxAfterTradeIn = true, decimal ExtraMonthly = 0m)
{
    /// <summary>
    /// Same role as the mortgage keys: field names for ScenarioInputs and for tagging issues.
    /// </summary>
    public const string KeyPrice = "auto.price";
    public const string KeyTaxPercent = "auto.taxPercent";
    public const string KeyFees = "auto.fees";
    public const string KeyRebates = "auto.rebates";
    public const string KeyTradeIn = "auto.tradeIn";
    public const string KeyTradePayoff = "auto.tradePayoff";
    public const string KeyDown = "auto.down";
    public const string KeyApr = "auto.apr";
    public const string KeyTerm = "auto.termMonths";
    public const string KeyTaxAfterTrade = "auto.taxAfterTrade";
    public const string KeyExtra = "auto.extraMonthly";
    /// <summary>
    /// The taxable base takes off rebates and, when the switch is on, the trade-in value, with a
    /// floor of zero: 30,000 less a 10,000 trade is 20,000.
    /// </summary>
    public decimal TaxableAmount => Money.AtLeastZero(VehiclePrice - Rebates - (TaxAfterTradeIn ? Money.AtLeastZero(TradeInValue) : 0m));
    /// <summary>
    /// Sales tax applies the clamped percentage to that base: 6% of 20,000 would be 1,200.
    /// </summary>
    public decimal SalesTax => Money.PercentOf(TaxableAmount, Money.AtLeastZero(SalesTaxPercent));
    /// <summary>Price, tax and fees with the rebates off — what the car costs before any of the cash that covers it.</summary>
    public decimal OutTheDoor => Money.Round(Money.AtLeastZero(VehiclePrice) + SalesTax + Money.AtLeastZero(TitleAndFees) - Money.AtLeastZero(Rebates));
    /// <summary>What the trade is worth less what is still owed on it. Negative when the loan exceeds the car.</summary>
    public decimal TradeEquity => Money.Round(TradeInValue - TradeInPayoff);
    /// <summary>What this loan has to cover: the price, tax and fees, less the deposit and the trade.</summary>
    public decimal AmountFinanced => Money.AtLeastZero(Money.Round(OutTheDoor - Money.AtLeastZero(DownPayment) - TradeEquity));

    /// <summary>
    /// A missing tax-after-trade switch defaults to on and a missing term to 60, matching the
    /// constructor.
    /// </summary>
    public static AutoInputs From(ScenarioInputs i) => new(
        i.Money(KeyPrice), i.Percent(KeyTaxPercent), i.Money(KeyFees), i.Money(KeyRebates),
        i.Money(KeyTradeIn), i.Money(KeyTradePayoff), i.Money(KeyDown), i.Percent(KeyApr), i.Int(KeyTerm, 60),
        i.Bool(KeyTaxAfterTrade, true), i.Money(KeyExtra));

    /// <summary>
    /// Writes each field back under the key From reads it from.
    /// </summary>
    public ScenarioInputs ToInputs() => new ScenarioInputs()
        .Set(KeyPrice, VehiclePrice).Set(KeyTaxPercent, SalesTaxPercent).Set(KeyFees, TitleAndFees).Set(KeyRebates, Rebates)
        .Set(KeyTradeIn, TradeInValue).Set(KeyTradePayoff, TradeInPayoff).Set(KeyDown, DownPayment).Set(KeyApr, AprPercent)
        .Set(KeyTerm, TermMonths).Set(KeyTaxAfterTrade, TaxAfterTradeIn).Set(KeyExtra, ExtraMonthly);
}

/// <summary>Inputs for a refinance.</summary>
public sealed record RefinanceInputs(
        decimal CurrentBalance = 0m, decimal CurrentAprPercent = 0m, int RemainingTermMonths = 0,
        decimal NewAprPercent = 0m, int NewTermMonths = 0, decimal ClosingCosts = 0m, bool RollCostsIn = false,
        decimal ExtraMonthly = 0m, decimal LumpSum = 0m, int LumpSumMonth = 1)
{
    /// <summary>
    /// Field names for ScenarioInputs and issue tags, read and written by From and ToInputs.
    /// </summary>
    public const string KeyBalance = "refi.balance";
    public const string KeyOldApr = "refi.oldApr";
    public const string KeyOldTerm = "refi.remainingMonths";
    public const string KeyNewApr = "refi.newApr";
    public const string KeyNewTerm = "refi.newTermMonths";
    public const string KeyCosts = "refi.closingCosts";
    public const string KeyRollIn = "refi.rollCostsIn";
    public const string KeyExtra = "refi.extraMonthly";
    public const string KeyLump = "refi.lumpSum";
    public const string KeyLumpMonth = "refi.lumpSumMonth";

    /// <summary>
    /// The lump-sum month defaults to 1. Missing terms read as zero, which Refinance rejects for
    /// the remaining term and treats as keeping the remaining term for the new loan.
    /// </summary>
    public static RefinanceInputs From(ScenarioInputs i) => new(
        i.Money(KeyBalance), i.Percent(KeyOldApr), i.Int(KeyOldTerm), i.Percent(KeyNewApr), i.Int(KeyNewTerm),
        i.Money(KeyCosts), i.Bool(KeyRollIn), i.Money(KeyExtra), i.Money(KeyLump), i.Int(KeyLumpMonth, 1));

    /// <summary>
    /// Writes each field back under the key From reads it from.
    /// </summary>
    public ScenarioInputs ToInputs() => new ScenarioInputs()
        .Set(KeyBalance, CurrentBalance).Set(KeyOldApr, CurrentAprPercent).Set(KeyOldTerm, RemainingTermMonths)
        .Set(KeyNewApr, NewAprPercent).Set(KeyNewTerm, NewTermMonths).Set(KeyCosts, ClosingCosts)
        .Set(KeyRollIn, RollCostsIn).Set(KeyExtra, ExtraMonthly).Set(KeyLump, LumpSum).Set(KeyLumpMonth, LumpSumMonth);
}
}
