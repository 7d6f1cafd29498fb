/*
 * Maps a calculator kind string to a description of its input fields, which the window lays out
 * without code of its own. For takes the kind, picks the matching form property and returns what
 * it builds, or CalculatorForm.Empty when the kind is unknown. Each form is made of titled
 * FieldGroup lists of FieldSpec entries. Some forms also carry RowSpec lists for repeating rows
 * such as debts or holdings. The choice lists are static fields built once and shared by every
 * form that offers them, while the forms themselves are expression-bodied properties that
 * construct a fresh object on every call.
 */
namespace CynoVo.Services.Calculators;

/// <summary>
/// The fields each calculator lays out, and nothing else.
///
/// A form says what a household would put in and what is worked out, so the window needs no code of its own
/// and a new calculator is one more form rather than one more window.
/// </summary>
public static class CalculatorForms
{
    /// <summary>
    /// The match is an ordinary C# string switch, so it is exact and case-sensitive: "Mortgage" or
    /// " mortgage" falls through to CalculatorForm.Empty rather than throwing. Because every target
    /// is an expression-bodied property containing new, each call builds a new form, so a caller
    /// that changes the one it gets back does not affect later calls. Adding a calculator means
    /// adding a property below and one arm here; the discard arm must stay last.
    /// </summary>
    public static CalculatorForm For(string kind) => kind switch
    {
        "mortgage" => Mortgage,
        "refinance" => Refinance,
        "auto" => Auto,
        "card" => Card,
        "debt" => Debt,
        "savings" => Savings,
        "growth" => Growth,
        "dividends" => Dividends,
        "portfolio" => Portfolio,
        _ => CalculatorForm.Empty,
    };

    // --- Choices ------------------------------------------------------------

    private static readonly IReadOnlyList<FieldChoice> CadenceChoices = new FieldChoice[]
    {
        new("Weekly", "Weekly"),
        new("Fortnightly", "Every 2 weeks"),
        new("Monthly", "Monthly"),
        new("Quarterly", "Quarterly"),
        new("Yearly", "Yearly"),
    };

    /// <summary>
    /// Built once, when the class is first used, by projecting every Compoundings.All value into a
    /// FieldChoice. The first argument is the enum's ToString name and the second is
    /// Compoundings.Label's text. ToList fixes the order and contents at that moment, so the
    /// Savings and Growth forms share this same list instance.
    /// </summary>
    private static readonly IReadOnlyList<FieldChoice> CompoundingChoices =
        Compoundings.All.Select(c => new FieldChoice(c.ToString(), Compoundings.Label(c))).ToList();

    /// <summary>
    /// Same pattern as the compounding list: each Payouts.All value becomes a choice keyed by its
    /// ToString name, with Payouts.Label supplying the text. Only the Dividends form uses it.
    /// </summary>
    private static readonly IReadOnlyList<FieldChoice> PayoutChoices =
        Payouts.All.Select(f => new FieldChoice(f.ToString(), Payouts.Label(f))).ToList();

    /// <summary>
    /// Unlike the two lists above, each DebtMethod.All item is passed to FieldChoice as it is, with
    /// no ToString. Whatever DebtMethod.All yields is therefore exactly what the choice carries as
    /// its first argument, and DebtMethod.Label supplies the text.
    /// </summary>
    private static readonly IReadOnlyList<FieldChoice> MethodChoices =
        DebtMethod.All.Select(m => new FieldChoice(m, DebtMethod.Label(m))).ToList();

    // --- The calculators ----------------------------------------------------

    private static CalculatorForm Mortgage => new(new[]
    {
        new FieldGroup("The house and the loan", new FieldSpec[]
        {
            new("home.price", "Purchase price", FieldKind.Money, Minimum: 50_000m, Maximum: 1_500_000m, Step: 5_000m),
            new("home.down", "Deposit", FieldKind.Money, "20% avoids mortgage insurance", Maximum: 500_000m, Step: 1_000m),
            new("home.apr", "Interest rate", FieldKind.Percent, "APR, fixed for the term", Maximum: 12m, Step: 0.125m),
            new("home.termYears", "Term", FieldKind.Integer, "years", 5m, 40m, 1m),
        }),
        new FieldGroup("What else lands on the payment", new FieldSpec[]
        {
            new("home.annualTax", "Property tax", FieldKind.Money, "a year — held flat, and it will not be", Maximum: 30_000m, Step: 100m),
            new("home.annualInsurance", "Homeowners insurance", FieldKind.Money, "a year", Maximum: 10_000m, Step: 100m),
            new("home.monthlyHoa", "HOA dues", FieldKind.Money, "a month", Maximum: 1_500m, Step: 25m),
            new("home.pmiPercent", "Mortgage insurance rate", FieldKind.Percent, "a year, of the original loan — only charged above 80% LTV", Maximum: 2m, Step: 0.05m),
            new("home.pmiEndsLtv", "Insurance comes off at", FieldKind.Percent, "loan-to-value against the purchase price", 60m, 90m, 1m),
        }),
        new FieldGroup("Closing, and paying it down faster", new FieldSpec[]
        {
            new("home.closingCosts", "Closing costs", FieldKind.Money, Maximum: 40_000m, Step: 250m),
            new("home.financeClosing", "Add closing costs to the loan", FieldKind.Toggle),
            new("home.extraMonthly", "Extra each month", FieldKind.Money, "on top of the scheduled payment", Maximum: 3_000m, Step: 25m),
        }),
        new FieldGroup("For the debt-to-income estimate", new FieldSpec[]
        {
            new("home.grossMonthlyIncome", "Gross monthly income", FieldKind.Money, "before tax — leave blank to skip the estimate", Maximum: 40_000m, Step: 250m),
            new("home.otherMonthlyDebt", "Other monthly debt payments", FieldKind.Money, "cards, car, student loans", Maximum: 10_000m, Step: 50m),
        }),
    });

    /// <summary>
    /// Three groups: the loan as it stands, the proposed loan, and prepayment. Every key carries
    /// the "refi." prefix, as each calculator's keys carry their own prefix. New term runs from 12
    /// to 480 months in steps of 12, so it moves a whole year per step, 40 settings in all. Months
    /// left steps by one from 1 to 480. The one-off payment's month is bounded to 1–120, the first
    /// ten years, with 1 as the first payment.
    /// </summary>
    private static CalculatorForm Refinance => new(new[]
    {
        new FieldGroup("The loan you have", new FieldSpec[]
        {
            new("refi.balance", "Balance outstanding", FieldKind.Money, Maximum: 1_000_000m, Step: 5_000m),
            new("refi.oldApr", "Current rate", FieldKind.Percent, "APR", Maximum: 15m, Step: 0.125m),
            new("refi.remainingMonths", "Months left to run", FieldKind.Integer, Minimum: 1m, Maximum: 480m, Step: 1m),
        }),
        new FieldGroup("The loan you are considering", new FieldSpec[]
        {
            new("refi.newApr", "New rate", FieldKind.Percent, "set it equal to the current rate to price an extra payment on its own", Maximum: 15m, Step: 0.125m),
            new("refi.newTermMonths", "New term", FieldKind.Integer, "months — longer than what is left means part of the saving is borrowed time", 12m, 480m, 12m),
            new("refi.closingCosts", "Closing costs", FieldKind.Money, Maximum: 30_000m, Step: 250m),
            new("refi.rollCostsIn", "Add the costs to the balance", FieldKind.Toggle),
        }),
        new FieldGroup("Paying it down faster", new FieldSpec[]
        {
            new("refi.extraMonthly", "Extra each month", FieldKind.Money, Maximum: 3_000m, Step: 25m),
            new("refi.lumpSum", "One-off payment", FieldKind.Money, Maximum: 100_000m, Step: 1_000m),
            new("refi.lumpSumMonth", "…in month", FieldKind.Integer, "1 is the first payment", Minimum: 1m, Maximum: 120m, Step: 1m),
        }),
    });

    /// <summary>
    /// Percent fields here, as elsewhere, are bounded in percentage points: sales tax tops out at
    /// 12 and moves by 0.25, and APR tops out at 25. The term uses bare positional numbers after
    /// its hint, 12m, 96m and 6m, rather than named arguments. Their meaning therefore comes from
    /// FieldSpec's parameter order, which reads here as 12 to 96 months in six-month steps. The
    /// toggle's hint is the only place the trade-in tax rule is described.
    /// </summary>
    private static CalculatorForm Auto => new(new[]
    {
        new FieldGroup("The vehicle", new FieldSpec[]
        {
            new("auto.price", "Vehicle price", FieldKind.Money, Maximum: 150_000m, Step: 500m),
            new("auto.taxPercent", "Sales tax", FieldKind.Percent, Maximum: 12m, Step: 0.25m),
            new("auto.taxAfterTrade", "Tax charged after the trade-in credit", FieldKind.Toggle, "most US states do this, but not all"),
            new("auto.fees", "Title, registration and fees", FieldKind.Money, Maximum: 5_000m, Step: 50m),
            new("auto.rebates", "Rebates and incentives", FieldKind.Money, Maximum: 15_000m, Step: 250m),
        }),
        new FieldGroup("What you put towards it", new FieldSpec[]
        {
            new("auto.down", "Deposit", FieldKind.Money, Maximum: 50_000m, Step: 500m),
            new("auto.tradeIn", "Trade-in value", FieldKind.Money, Maximum: 60_000m, Step: 500m),
            new("auto.tradePayoff", "Still owed on the trade-in", FieldKind.Money, "more than it is worth rolls into the new loan", Maximum: 60_000m, Step: 500m),
        }),
        new FieldGroup("The financing", new FieldSpec[]
        {
            new("auto.apr", "Interest rate", FieldKind.Percent, "APR", Maximum: 25m, Step: 0.25m),
            new("auto.termMonths", "Term", FieldKind.Integer, "months", 12m, 96m, 6m),
            new("auto.extraMonthly", "Extra each month", FieldKind.Money, Maximum: 1_500m, Step: 25m),
        }),
    });

    /// <summary>
    /// The middle group declares the minimum-payment rule as three parts: a share of the balance,
    /// an optional add-on of the month's interest, and a floor. The hints record why the floor
    /// matters. The fixed payment is described as replacing the minimum rule and the extra as
    /// sitting on top of it. The target date is a Date field with no range, and it is optional per
    /// its hint.
    /// </summary>
    private static CalculatorForm Card => new(new[]
    {
        new FieldGroup("The card", new FieldSpec[]
        {
            new("card.balance", "Balance", FieldKind.Money, Maximum: 50_000m, Step: 100m),
            new("card.apr", "Interest rate", FieldKind.Percent, "APR", Maximum: 36m, Step: 0.25m),
            new("card.creditLimit", "Credit limit", FieldKind.Money, "optional — adds a utilisation line to the chart", Maximum: 100_000m, Step: 500m),
        }),
        new FieldGroup("The minimum payment rule", new FieldSpec[]
        {
            new("card.minPercent", "Minimum, as a share of the balance", FieldKind.Percent, "card agreements usually say 1–3%", Maximum: 10m, Step: 0.25m),
            new("card.minPlusInterest", "…plus the month's interest", FieldKind.Toggle, "most US issuers do this, and it is why minimum payments take decades"),
            new("card.minFloor", "Never less than", FieldKind.Money, "usually $25 or $35 — without a floor the balance never quite reaches zero", Maximum: 200m, Step: 5m),
        }),
        new FieldGroup("What you actually pay", new FieldSpec[]
        {
            new("card.extraMonthly", "Extra each month", FieldKind.Money, "on top of the minimum", Maximum: 3_000m, Step: 25m),
            new("card.fixedPayment", "Or pay this fixed amount", FieldKind.Money, "instead of following the minimum rule", Maximum: 5_000m, Step: 25m),
            new("card.newMonthlyCharges", "New spending each month", FieldKind.Money, "the reason payoff plans fail", Maximum: 3_000m, Step: 25m),
            new("card.targetDate", "Clear it by", FieldKind.Date, "optional — works out what that would take"),
        }),
    });

    /// <summary>
    /// This form uses the two-argument constructor: field groups first, then RowSpec entries for
    /// rows the user adds. The single row spec is keyed "debt" and gives a heading, an add-button
    /// label, a note shown with the rows, and the fields for each row. Those row fields use short
    /// unprefixed keys such as "name" and "balance", so only the row key sets them apart from other
    /// calculators' row fields. The note records that a row left without an APR is treated as
    /// interest free. The method choice draws on the shared MethodChoices list.
    /// </summary>
    private static CalculatorForm Debt => new(
        new[]
        {
            new FieldGroup("How to attack it", new FieldSpec[]
            {
                new("debt.method", "Order", FieldKind.Choice, "both are worked out either way — the other one's total is shown for comparison", Choices: MethodChoices),
                new("debt.extraMonthly", "Extra each month", FieldKind.Money, "on top of the minimums", Maximum: 5_000m, Step: 25m),
                new("debt.monthlyBudget", "Or a whole monthly budget", FieldKind.Money, "minimums included — leave at zero to use the extra above", Maximum: 10_000m, Step: 50m),
                new("debt.lumpSum", "One-off payment", FieldKind.Money, "a bonus, a tax refund", Maximum: 50_000m, Step: 500m),
                new("debt.lumpSumMonth", "…in month", FieldKind.Integer, Minimum: 1m, Maximum: 60m, Step: 1m),
            }),
        },
        new RowSpec[]
        {
            new(
                "debt",
                "The debts",
                "Add a debt",
                "A debt with no rate on file is planned as though it were interest free, which flatters it.",
                new FieldSpec[]
                {
                    new("name", "Name", FieldKind.Text),
                    new("balance", "Balance", FieldKind.Money),
                    new("apr", "APR", FieldKind.Percent),
                    new("min", "Minimum", FieldKind.Money),
                }),
        });

    /// <summary>
    /// A single-argument form with no rows, made of a goal group and a plan group. The target date
    /// and the planned contribution are both presented as optional, each hint pointing to the other
    /// as the alternative input. The cadence and compounding choices are the same shared list
    /// instances the Growth form uses, so changing either list changes both calculators.
    /// </summary>
    private static CalculatorForm Savings => new(new[]
    {
        new FieldGroup("The goal", new FieldSpec[]
        {
            new("goal.amount", "How much you need", FieldKind.Money, Maximum: 200_000m, Step: 500m),
            new("goal.saved", "Already saved", FieldKind.Money, Maximum: 200_000m, Step: 500m),
            new("goal.targetDate", "Wanted by", FieldKind.Date, "leave blank and say what you can put aside instead"),
        }),
        new FieldGroup("How you get there", new FieldSpec[]
        {
            new("goal.plannedContribution", "What you can put aside", FieldKind.Money, "each period — optional", Maximum: 5_000m, Step: 25m),
            new("goal.cadence", "How often", FieldKind.Choice, Choices: CadenceChoices),
            new("goal.returnPercent", "Expected return", FieldKind.Percent, "a year — zero is a perfectly honest answer for a current account", Maximum: 12m, Step: 0.25m),
            new("goal.compounding", "Interest added", FieldKind.Choice, Choices: CompoundingChoices),
        }),
    });

    /// <summary>
    /// Groups cover contributions and then returns, with the year count bounded to 1–60 by
    /// positional minimum, maximum and step values. The row spec "growth.step" adds contribution
    /// changes, each a starting month and a new amount. Its note says a change replaces the amount
    /// from that month on, so overlapping rows are settled by month order rather than added
    /// together. The month field has no range here, so nothing in this form ties it to the year
    /// count.
    /// </summary>
    private static CalculatorForm Growth => new(
        new[]
        {
            new FieldGroup("What you are putting in", new FieldSpec[]
            {
                new("growth.starting", "Starting balance", FieldKind.Money, Maximum: 500_000m, Step: 1_000m),
                new("growth.contribution", "Contribution", FieldKind.Money, "each period", Maximum: 10_000m, Step: 50m),
                new("growth.cadence", "How often", FieldKind.Choice, Choices: CadenceChoices),
                new("growth.annualIncreasePercent", "Contribution rises each year by", FieldKind.Percent, "the input that most changes a long projection, and the one most calculators leave out", Maximum: 15m, Step: 0.5m),
                new("growth.contributeAtStart", "Money goes in at the start of the period", FieldKind.Toggle, "rather than the end — a whole extra month of growth on every contribution"),
            }),
            new FieldGroup("What it does", new FieldSpec[]
            {
                new("growth.returnPercent", "Return", FieldKind.Percent, "a year, every year — real markets do not do this", Maximum: 15m, Step: 0.25m),
                new("growth.compounding", "Interest added", FieldKind.Choice, Choices: CompoundingChoices),
                new("growth.years", "For how long", FieldKind.Integer, "years", 1m, 60m, 1m),
                new("growth.inflationPercent", "Inflation", FieldKind.Percent, "a year — used only to show what the balance is worth in today's money", Maximum: 10m, Step: 0.25m),
            }),
        },
        new RowSpec[]
        {
            new(
                "growth.step",
                "Changes to the contribution",
                "Add a change",
                "\"I get a raise in month 18 and start putting in more.\" Each change replaces the amount from that month on.",
                new FieldSpec[]
                {
                    new("month", "From month", FieldKind.Integer),
                    new("amount", "New amount", FieldKind.Money),
                }),
        });

    /// <summary>
    /// Three groups: the holding, the dividend and what is done with it. Per the hints, the
    /// per-share dividend wins over the yield, which applies only when the per-share figure is
    /// zero. A zero cost per share falls back to the typed price. Tax is a percentage of each
    /// payment from 0 to 50, in whole points, with zero meaning all figures are before tax. The
    /// horizon runs from 1 to 40 years.
    /// </summary>
    private static CalculatorForm Dividends => new(new[]
    {
        new FieldGroup("The holding", new FieldSpec[]
        {
            new("div.shares", "Shares held", FieldKind.Money, Maximum: 20_000m, Step: 10m),
            new("div.price", "Price per share", FieldKind.Money, "there is no price feed in this app — this is the figure you type", Maximum: 1_000m, Step: 1m),
            new("div.costBasis", "Cost per share", FieldKind.Money, "what you actually paid — leave at zero to use the price above", Maximum: 1_000m, Step: 1m),
        }),
        new FieldGroup("The dividend", new FieldSpec[]
        {
            new("div.annualPerShare", "Annual dividend per share", FieldKind.Money, "from the fact sheet — this wins over the yield below", Maximum: 50m, Step: 0.05m),
            new("div.yieldPercent", "…or the yield", FieldKind.Percent, "only used when the per-share figure is zero", Maximum: 15m, Step: 0.1m),
            new("div.frequency", "Paid", FieldKind.Choice, Choices: PayoutChoices),
            new("div.dividendGrowthPercent", "Dividend grows each year by", FieldKind.Percent, "declared by a board each time, not guaranteed", Maximum: 20m, Step: 0.5m),
        }),
        new FieldGroup("What happens to it", new FieldSpec[]
        {
            new("div.reinvest", "Reinvest the dividends", FieldKind.Toggle, "buys shares at that period's price, fractional shares included"),
            new("div.monthlyInvestment", "Adding each month", FieldKind.Money, "new money, on top of the dividends", Maximum: 5_000m, Step: 50m),
            new("div.priceGrowthPercent", "Price grows each year by", FieldKind.Percent, Maximum: 20m, Step: 0.5m),
            new("div.taxPercent", "Tax on each payment", FieldKind.Percent, "leave at zero and every figure here is before tax", Maximum: 50m, Step: 1m),
            new("div.years", "For how long", FieldKind.Integer, "years", 1m, 40m, 1m),
        }),
    });

    /// <summary>
    /// The only form with two row specs. "port.holding" rows carry symbol, shares, price, a target
    /// share and an own-move percent. "port.scenario" rows carry a name, a market move and a toggle
    /// to use each holding's own move instead. Both row specs use a "name"-style key, which also
    /// appears in the Debt rows, so these short keys are scoped only by their row key. Per its
    /// note, an empty scenario list falls back to a standard band. The one field group covers the
    /// months after the scenario, from 1 to 120, with deposits, withdrawals and a portfolio-wide
    /// dividend yield.
    /// </summary>
    private static CalculatorForm Portfolio => new(
        new[]
        {
            new FieldGroup("What happens afterwards", new FieldSpec[]
            {
                new("port.months", "Carry on for", FieldKind.Integer, "months", 1m, 120m, 1m),
                new("port.monthlyDeposit", "Paying in each month", FieldKind.Money, "spread across the holdings as they stand, not rebalanced", Maximum: 10_000m, Step: 100m),
                new("port.monthlyWithdrawal", "Taking out each month", FieldKind.Money, Maximum: 10_000m, Step: 100m),
                new("port.dividendYieldPercent", "Dividend yield", FieldKind.Percent, "a year, across the whole portfolio", Maximum: 10m, Step: 0.1m),
                new("port.reinvestDividends", "Reinvest the dividends", FieldKind.Toggle),
            }),
        },
        new RowSpec[]
        {
            new(
                "port.holding",
                "The holdings",
                "Add a holding",
                "Prices are whatever you type. This app has no price feed, so a prefill offers what you paid.",
                new FieldSpec[]
                {
                    new("symbol", "Symbol", FieldKind.Text),
                    new("shares", "Shares", FieldKind.Money),
                    new("price", "Price", FieldKind.Money),
                    new("target", "Target %", FieldKind.Percent),
                    new("shock", "Own move %", FieldKind.Percent),
                }),
            new(
                "port.scenario",
                "The scenarios",
                "Add a scenario",
                "Leave this empty and the standard band is used — a severe fall through to a strong year.",
                new FieldSpec[]
                {
                    new("name", "Name", FieldKind.Text),
                    new("percent", "Move %", FieldKind.Percent),
                    new("perHolding", "Use each holding's own move", FieldKind.Toggle),
                }),
        });
}
