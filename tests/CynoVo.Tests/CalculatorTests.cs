/*
 * Checks each calculator kind against hand-worked figures, both through CalculatorCatalog and
 * through the page's view model. Most checks rebuild a kind's built-in example, run it by kind
 * name with a date, and read labelled figures from the result's Summary. The unit facts then pin
 * down the maths on small inputs: loan schedules, card minimums, debt ordering, compounding and
 * dividend reinvestment. Inputs must also survive a trip through their text form unchanged. The
 * final fact drives CalculatorsViewModel on a temporary Db, covering recompute on typing, saved
 * scenarios with a baseline, prefill from stored accounts and income, and the calculator
 * remembered between openings.
 */
using CynoVo.Models;
using CynoVo.Services.Calculators;
using CynoVo.ViewModels;
using Xunit;

namespace CynoVo.Tests;

public class CalculatorTests
{
    // Each kind's worked example, run the way the page runs it, against a figure worked out by hand
    // (the loan payments are the annuity formula; the rest is arithmetic on the example).
    [Theory]
    [InlineData("mortgage", "Principal & interest", "1991.01")]
    [InlineData("refinance", "New monthly payment", "1722.35")]
    [InlineData("auto", "Amount financed", "25425")]
    [InlineData("card", "First payment", "348.61")]
    [InlineData("debt", "Monthly payment", "665")]
    [InlineData("savings", "Contribution needed", "333.82")]
    [InlineData("growth", "Total paid in", "202181.68")]
    [InlineData("dividends", "Income in year one", "832")]
    [InlineData("portfolio", "Worst case", "38857")]
    public void EveryKindRunsFromItsExample(string kind, string label, string expected)
    {
        // Find returns null for an unknown kind, so the null-forgiving operator only holds for the
        // kinds listed above. Run takes the example inputs and a date to start the timeline from.
        var result = CalculatorCatalog.Run(kind, CalculatorCatalog.Find(kind)!.Example(), DateTime.Today);

        Assert.True(result.IsValid);
        Assert.Equal(decimal.Parse(expected), result.Summary[label]!.Value);
        Assert.NotEmpty(result.Breakdowns);
        Assert.True(result.HasTimeline);
        Assert.NotEmpty(result.Series);
        Assert.NotEmpty(CalculatorForms.For(kind).AllFields);
    }

    [Fact]
    public void LoanAndDebtTotalsAddUp()
    {
        // With 7.9% a year, or 7.9/12 % a month, over 60 months, the annuity payment on 25,425
        // comes to about 514.31.
        var loan = LoanCalculator.Amortise(new LoanTerms(25_425m, 7.9m, 60, FirstPaymentOn: new DateTime(2025, 2, 1)));
        Assert.Equal(514.31m, loan.ScheduledPayment);
        Assert.Equal(60, loan.PayoffMonths);
        // The last month must close at exactly zero, so no rounding remainder is left on the loan.
        Assert.Equal(0m, loan.Months[^1].Closing);
        Assert.Equal(loan.TotalPaid - 25_425m, loan.TotalInterest);

        // Month one of the debt example: 900 at 26.99%, 5,400 at 21.9% and 11,000 at 6.4%.
        var debt = CalculatorCatalog.Run("debt", CalculatorCatalog.Find("debt")!.Example(), DateTime.Today);
        // Each debt's first-month interest is its balance times APR/12, rounded to cents: 900 ×
        // 26.99%/12 = 20.2425 → 20.24, 5,400 × 21.9%/12 = 98.55, and 11,000 × 6.4%/12 = 58.666… →
        // 58.67. Index 1 is the first month paid.
        Assert.Equal(20.24m + 98.55m + 58.67m, debt.Timeline[1].Interest);
        // The 17,300 is the sum of the three balances, 900 + 5,400 + 11,000.
        Assert.Equal(debt.Summary["Total paid"]!.Value - 17_300m, debt.Summary["Total interest"]!.Value);
    }

    [Fact]
    public void CardMinimumIsAShareAndTheInterestWithAFloorAndNeverMoreThanOwed()
    {
        var card = new CardInputs(MinimumPercent: 1m, MinimumIncludesInterest: true, MinimumFloor: 25m);
        // 1% of 10,000 is 100, plus the 200 interest, makes 300.
        Assert.Equal(300m, card.MinimumOn(10_000m, 200m));
        // 1% of 1,000 plus 10 interest is only 20, so the 25 floor applies.
        Assert.Equal(25m, card.MinimumOn(1_000m, 10m));
        // The floor of 25 is capped at the 18 still owed.
        Assert.Equal(18m, card.MinimumOn(18m, 0m));
        // A negative balance (a credit) needs no payment.
        Assert.Equal(0m, card.MinimumOn(-5m, 0m));
        // Without the interest, the minimum is just 1% of 10,000.
        Assert.Equal(100m, (card with { MinimumIncludesInterest = false }).MinimumOn(10_000m, 200m));

        // Paying the minimum only on a card whose interest outruns it never clears.
        var run = CardPayoffCalculator.Run(new CardInputs(1_000m, 30m, 0m, false, 5m));
        Assert.True(run.NeverClears);
    }

    [Fact]
    public void AvalanchePaysTheDearestFirstAndCostsLessThanSnowball()
    {
        // The minimums total 25 + 60 = 85, so a budget of 100 leaves 15 a month extra. Dear
        // carries the higher rate, while Small has the lower balance.
        var inputs = new DebtPayoffCalculator.DebtInputs(
            new[] { new PlannedDebt("Small", 1_000m, 5m, 25m), new PlannedDebt("Dear", 3_000m, 25m, 60m) }, "avalanche", 100m);
        var today = new DateTime(2025, 1, 1);

        var avalanche = DebtPayoffCalculator.Run(inputs, "avalanche", today);
        var snowball = DebtPayoffCalculator.Run(inputs, "snowball", today);

        Assert.Equal(new[] { "Dear", "Small" }, avalanche.Outcomes.Select(o => o.Name));
        Assert.Equal(new[] { "Small", "Dear" }, snowball.Outcomes.Select(o => o.Name));
        // Snowball clears Small sooner than avalanche does, where Small comes second.
        Assert.True(snowball.Outcomes[0].Months < avalanche.Outcomes[1].Months);
        Assert.True(avalanche.TotalInterest < snowball.TotalInterest);

        // A lump sum shortens the plan; a budget under the minimums is flagged and never clears.
        var lump = DebtPayoffCalculator.Run(inputs with { LumpSum = 1_000m, LumpSumMonth = 2 }, "avalanche", today);
        Assert.True(lump.PayoffMonths < avalanche.PayoffMonths);
        // 50 is below the 85 of minimums, so a caution is raised on the budget field and on the
        // extra-monthly field, in that order.
        var tooLittle = DebtPayoffCalculator.Plan(inputs with { MonthlyBudget = 50m }, today);
        Assert.Equal(new[] { "debt.monthlyBudget", "debt.extraMonthly" }, tooLittle.Cautions.Select(c => c.Field));
        Assert.False(DebtPayoffCalculator.Plan(inputs with { Debts = Array.Empty<PlannedDebt>() }, today).IsValid);
    }

    [Fact]
    public void CompoundingSpreadsThePeriodRateOverItsMonths()
    {
        // At 12% a year compounded monthly, each month grows by 1%.
        Assert.Equal(1.01m, Compoundings.MonthlyFactor(12m, Compounding.Monthly));
        // A 4% quarter spread over three months gives a monthly factor whose cube is 1.01.
        Assert.Equal(1.01m, Math.Round(Money.Pow(Compoundings.MonthlyFactor(4m, Compounding.Quarterly), 3), 12));
        Assert.Equal(1.12m, Math.Round(Money.Pow(Compoundings.MonthlyFactor(12m, Compounding.Annual), 12), 12));
        // A zero rate leaves the balance unchanged whatever the compounding.
        Assert.Equal(1m, Compoundings.MonthlyFactor(0m, Compounding.Daily));

        // The per-month function adds nothing. Rounding the balance to cents each month gives
        // 1,010.00, 1,020.10, 1,030.30 … and ends at 1,126.84, whereas 1,000 × 1.01^12 unrounded
        // is 1,126.83.
        Assert.Equal(1_126.84m, GrowthCalculator.Simulate(1_000m, 12m, Compounding.Monthly, 12, _ => 0m).FinalBalance);
        // Annual compounding reaches exactly 12% after twelve months.
        Assert.Equal(1_120.00m, GrowthCalculator.Simulate(1_000m, 12m, Compounding.Annual, 12, _ => 0m).FinalBalance);
    }

    [Fact]
    public void ReinvestedDividendsBuySharesThatPayToo()
    {
        // 100 shares at 50, paying 2 a year in four payments: each payment buys about one share.
        var inputs = new DividendCalculator.DividendInputs(100m, 50m, 2m, Frequency: PayoutFrequency.Quarterly, Years: 1);

        var reinvested = DividendCalculator.Run(inputs);
        var cash = DividendCalculator.Run(inputs with { Reinvest = false });

        Assert.Equal(104.0606m, reinvested.FinalShares);
        Assert.Equal(203.03m, reinvested.TotalDividends);
        // Paid as cash, 100 shares at 2 a year earn 200, and the share count never grows.
        Assert.Equal(100m, cash.FinalShares);
        Assert.Equal(200m, cash.TotalDividends);
        Assert.Equal(0m, cash.TotalReinvested);
    }

    [Fact]
    public void ScenarioInputsRoundTripThroughTheirText()
    {
        // The note holds an equals sign, a newline and a backslash, so the text form has to escape
        // all three to keep them apart from its own syntax. The two debt rows share one key, so
        // their order must be preserved.
        var inputs = new ScenarioInputs()
            .Set("note", "a=b\nc\\d")
            .Set("rate", 6.5m)
            .Set(GrowthCalculator.GrowthInputs.KeyCompounding, Compounding.SemiAnnual)
            .AddRow("debt", r => r.Set("name", "Card").Set("balance", 900m))
            .AddRow("debt", r => r.Set("name", "Loan").Set("balance", 5_000m));

        // Turning the newlines into CRLF checks that Parse accepts Windows line endings.
        var back = ScenarioInputs.Parse(inputs.Serialize().Replace("\n", "\r\n"));

        Assert.Equal("a=b\nc\\d", back.Text("note"));
        Assert.Equal(6.5m, back.Money("rate"));
        // Monthly is only the fallback, used when the key is missing or unreadable, so a
        // SemiAnnual result proves the stored value was read.
        Assert.Equal(Compounding.SemiAnnual, back.Enum(GrowthCalculator.GrowthInputs.KeyCompounding, Compounding.Monthly));
        Assert.Equal(new[] { "Card", "Loan" }, back.Rows("debt").Select(r => r.Text("name")));
        // ClearRows returns inputs that no longer hold any rows under that key.
        Assert.Empty(back.ClearRows("debt").Rows("debt"));
        // Serialising, parsing and serialising again must give the same text as the first pass.
        Assert.Equal(inputs.Serialize(), ScenarioInputs.Parse(inputs.Serialize()).Serialize());

        // Every example survives the trip: the same inputs give the same answer.
        foreach (var d in CalculatorCatalog.Definitions)
        {
            var example = d.Example();
            Assert.Equal(d.Run(example, DateTime.Today).Summary.Headline,
                d.Run(ScenarioInputs.Parse(example.Serialize()), DateTime.Today).Summary.Headline);
        }
    }

    [Fact]
    public void ThePageRecomputesSavesComparesAndPrefills()
    {
        // The using disposes the temporary database when the test ends.
        using var temp = new TempDb();
        var db = temp.Db;
        // This credit card account is what the card calculator later offers to prefill.
        db.InsertAccount(new Account { Name = "Visa", Kind = AccountKind.CreditCard, Balance = 2_500m, AprPercent = 19.9m, Scope = "Personal" });

        var page = new CalculatorsViewModel(db);
        // With nothing remembered yet, the page opens on mortgage.
        Assert.Equal("mortgage", page.Selected.Kind);
        // Every form reads its example and writes it back whole: the page gives the example's answer.
        foreach (var choice in page.Calculators)
        {
            page.Selected = choice;
            Assert.Equal(CalculatorCatalog.Run(choice.Kind, choice.Definition.Example()).Summary.Headline, page.Headline);
        }
        page.Selected = page.Calculators[0];
        Assert.True(page.HasAnswer);
        var payment = Figure(page, "Principal & interest");

        // Typing a rate recomputes at once.
        Field(page, "home.apr").Text = "7";
        Assert.NotEqual(payment, Figure(page, "Principal & interest"));

        // The first saved scenario becomes the baseline; a change is then set against it.
        page.ScenarioName = "At 7%";
        page.SaveScenarioCommand.Execute(null);
        // The first saved scenario becomes the baseline without being asked.
        Assert.True(Assert.Single(page.Scenarios).IsBaseline);
        Assert.True(page.HasComparison);
        Field(page, "home.apr").Text = "6";
        // Cutting the rate from 7 to 6 lowers total interest against the 7% baseline, so that
        // change counts as better.
        var delta = page.Deltas.Single(d => d.Label == "Total interest");
        Assert.True(delta.Better);

        page.ScenarioName = "At 6%";
        page.SaveScenarioCommand.Execute(null);
        page.MakeBaselineCommand.Execute(page.Scenarios.Single(s => s.Name == "At 6%"));
        Assert.Equal("At 6%", page.Scenarios.Single(s => s.IsBaseline).Name);
        Assert.Equal("Against \"At 6%\"", page.ComparisonTitle);
        // Both scenarios are stored in the database under the Personal scope and the mortgage
        // kind.
        Assert.Equal(2, db.GetScenarios("Personal", "mortgage").Count);

        page.DeleteScenarioCommand.Execute(page.Scenarios.Single(s => s.Name == "At 6%"));
        Assert.Equal("At 7%", Assert.Single(page.Scenarios).Name);
        // With the baseline deleted there is no comparison, even though one scenario remains.
        Assert.False(page.HasComparison);

        // The card on file is offered; ticking it fills the form and the answer follows.
        page.Selected = page.Calculators.Single(c => c.Kind == "card");
        var offer = Assert.Single(page.PrefillItems);
        offer.IsChosen = true;
        page.UsePrefillCommand.Execute(null);
        // The amount is shown with a thousands separator, so the expected text depends on the
        // current culture.
        Assert.Equal("2,500", Field(page, "card.balance").Text);
        Assert.Equal("19.9", Field(page, "card.apr").Text);
        Assert.True(page.HasAnswer);

        // The page reopens on the calculator last used, and the debt kind reads its rows.
        Assert.Equal("card", new CalculatorsViewModel(db).Selected.Kind);
        page.Selected = page.Calculators.Single(c => c.Kind == "debt");
        // The debt example holds three debts, each shown as one table row.
        Assert.Equal(3, Assert.Single(page.Tables).Rows.Count);
        page.Tables[0].Rows[0].DeleteCommand.Execute(null);
        // Deleting a row recomputes at once, leaving two debts in the breakdown.
        Assert.Equal(2, page.Breakdowns[0].Lines.Count);

        // Three months of pay on file offer a month's pay, not a twelfth of three months'.
        for (int m = 1; m <= 3; m++)
            db.InsertIncome(new Income { Source = "ACME", Gross = 4_500m, Net = 3_400m, ReceivedAt = DateTime.Today.AddMonths(-m), Scope = "Personal" });
        page.Selected = page.Calculators.Single(c => c.Kind == "mortgage");
        // Three payslips of 4,500 gross average to a month's pay of 4,500, not 13,500 / 12 =
        // 1,125.
        Assert.Equal(4_500m, page.PrefillItems.Single(p => p.Suggestion.Field == "home.grossMonthlyIncome").Suggestion.Value);
    }

    /// <summary>
    /// Single fails the test if no field, or more than one, has this key.
    /// </summary>
    private static CalcFieldViewModel Field(CalculatorsViewModel page, string key) =>
        page.Groups.SelectMany(g => g.Fields).Single(f => f.Spec.Key == key);

    /// <summary>
    /// Returns the figure's display text. Single fails if the label is missing or repeated.
    /// </summary>
    private static string Figure(CalculatorsViewModel page, string label) =>
        page.Figures.Single(f => f.Label == label).Value;
}
