namespace CynoVo.Services.Calculators;

/// <summary>
/// One place that can be asked for a calculator by its kind, so the form and the comparison runner
/// agree on what a kind means and a new calculator is added here rather than in the UI.
/// </summary>
public static class CalculatorCatalog
{
    /// <summary>
    /// Mortgage and auto share this list. Names must match the figure labels, case aside, or the
    /// comparison never judges them. A lower value counts as better for every name here, "Paid off"
    /// included.
    /// </summary>
    private static readonly string[] LoanBetter = { "Total interest", "Total cost", "Monthly payment", "Cash at closing", "Paid off", "Debt to income" };

    /// <summary>Every calculator, in the order its kind tabs are laid out.</summary>
    public static readonly IReadOnlyList<CalculatorDefinition> Definitions = new CalculatorDefinition[]
    {
        new("mortgage", CalculatorKinds.Label("mortgage"), "What would this house actually cost me every month?",
            (i, t) => LoanCalculator.Mortgage(LoanCalculator.MortgageInputs.From(i), t),
            () => new LoanCalculator.MortgageInputs(350_000m, 35_000m, 6.5m, 30, 4_200m, 1_500m, 0m, 0.55m, 78m, 9_000m, false, 0m, 0m, 0m).ToInputs(), LoanBetter),

        new("refinance", CalculatorKinds.Label("refinance"), "Is it worth refinancing, or worth just paying more?",
            (i, t) => LoanCalculator.Refinance(LoanCalculator.RefinanceInputs.From(i), t),
            () => new LoanCalculator.RefinanceInputs(280_000m, 7.25m, 336, 6.0m, 336, 5_500m, false, 0m, 0m, 1).ToInputs(),
            new[] { "Total interest", "Break even", "New monthly payment", "Payment change" }),

        new("auto", CalculatorKinds.Label("auto"), "What does this car cost me out the door, and every month after?",
            (i, t) => LoanCalculator.Auto(LoanCalculator.AutoInputs.From(i), t),
            () => new LoanCalculator.AutoInputs(32_000m, 6.25m, 800m, 0m, 6_000m, 0m, 3_000m, 7.9m, 60, true, 0m).ToInputs(), LoanBetter),

        new("card", CalculatorKinds.Label("card"), "When does this card clear, and what would clear it sooner?",
            (i, t) => CardPayoffCalculator.Payoff(CardInputs.From(i), t),
            () => new CardInputs(6_400m, 24.99m, 1m, true, 35m, 150m, 0m, 0m, 12_000m).ToInputs(),
            new[] { "Total interest", "Total paid", "Paid off", "First payment" }),

        new("debt", CalculatorKinds.Label("debt"), "In what order do I clear these, and when am I free of them?",
            (i, t) => DebtPayoffCalculator.Plan(DebtPayoffCalculator.DebtInputs.From(i), t),
            () => new DebtPayoffCalculator.DebtInputs(new[] { new PlannedDebt("Store card", 900m, 26.99m, 35m), new PlannedDebt("Main card", 5_400m, 21.9m, 110m), new PlannedDebt("Car loan", 11_000m, 6.4m, 320m) }, "avalanche", 200m).ToInputs(),
            new[] { "Total interest", "Total paid", "Debt free" }),

        new("savings", CalculatorKinds.Label("savings"), "What do I need to put aside to get there by then?",
            (i, t) => GrowthCalculator.SavingsGoal(GrowthCalculator.SavingsGoalInputs.From(i), t),
            () => new GrowthCalculator.SavingsGoalInputs(15_000m, 2_000m, DateTime.Today.AddYears(3), 4m, Compounding.Monthly, Cadence.Monthly, 0m).ToInputs(),
            new[] { "Contribution needed", "Still to find", "Reached" }),

        new("growth", CalculatorKinds.Label("growth"), "What does this become if I keep it up?",
            (i, t) => GrowthCalculator.Growth(GrowthCalculator.GrowthInputs.From(i), t),
            () => new GrowthCalculator.GrowthInputs(10_000m, 500m, Cadence.Monthly, false, 7m, Compounding.Monthly, 25, 2.5m, 2m, null).ToInputs(), Array.Empty<string>()),

        new("dividends", CalculatorKinds.Label("dividends"), "What would this pay me, and what if I reinvested it?",
            (i, t) => DividendCalculator.Dividends(DividendCalculator.DividendInputs.From(i), t),
            () => new DividendCalculator.DividendInputs(400m, 52m, 2.08m, 0m, PayoutFrequency.Quarterly, 5m, 4m, true, 0m, 20, 0m, 0m).ToInputs(), Array.Empty<string>()),

        new("portfolio", CalculatorKinds.Label("portfolio"), "What happens to this if the market turns?",
            (i, t) => PortfolioScenarioCalculator.Scenarios(PortfolioScenarioCalculator.PortfolioInputs.From(i), t),
            () => new PortfolioScenarioCalculator.PortfolioInputs(
                new[]
                {
                    new PortfolioHolding("VTI", 120m, 268m, 60m, 0m),
                    new PortfolioHolding("VXUS", 200m, 62m, 25m, 0m),
                    new PortfolioHolding("BND", 150m, 73m, 15m, 0m),
                }, null, 600m, 0m, 0m, true, 24).ToInputs(), Array.Empty<string>()),
    };

    /// <summary>
    /// Matching ignores case and the first definition wins, so a repeated kind hides the later one.
    /// </summary>
    public static CalculatorDefinition? Find(string kind) =>
        Definitions.FirstOrDefault(d => d.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Solves one scenario. Anything that is not a known kind comes back as an invalid result with a
    /// plain sentence, so the screen never has to special-case a kind that has not been built yet.
    /// </summary>
    public static CalcResult Run(string kind, ScenarioInputs inputs, DateTime? today = null) =>
        Find(kind) is { } definition
            ? definition.Run(inputs, today)
            : CalcResult.Invalid(kind, "", $"There is no calculator called \"{kind}\" in this version.");

    /// <summary>
    /// Solves <paramref name="scenarios"/> and sets each against <paramref name="baseline"/>.
    /// </summary>
    public static IReadOnlyList<CalcComparison> Compare(
        string kind,
        ScenarioInputs baseline,
        IEnumerable<(string Name, ScenarioInputs Inputs)> scenarios,
        DateTime? today = null)
    {
        // Unlike Run, an unknown kind yields an empty list rather than invalid results.
        var definition = Find(kind);
        if (definition is null)
            return Array.Empty<CalcComparison>();

        // The baseline is solved once and shared by every comparison.
        var left = definition.Run(baseline, today);

        // ToList runs every scenario now, once; left lazy, each enumeration would solve them all
        // again.
        return scenarios
            .Select(s => CalcComparison.Between(s.Name, left, definition.Run(s.Inputs, today), definition.LowerIsBetter))
            .ToList();
    }

    /// <summary>
    /// Solves a scenario many times across one of its inputs, which is what turns "if the rate were
    /// different" from a worry into a table.
    /// </summary>
    public static IReadOnlyList<(decimal Value, CalcResult Result)> Sweep(
        string kind,
        ScenarioInputs inputs,
        string field,
        decimal from,
        decimal to,
        int steps = 9,
        DateTime? today = null)
    {
        var definition = Find(kind);
        // Fewer than two steps gives an empty list, since both ends must be included.
        if (definition is null || steps < 2)
            return Array.Empty<(decimal, CalcResult)>();

        // At most 60 runs, however many steps are asked for.
        steps = Math.Clamp(steps, 2, 60);
        // Both ends are included: 3 to 7 in 9 steps gives a stride of 0.5, so 3, 3.5 and so on up
        // to 7. A reversed range sweeps downward; equal ends repeat one value.
        var stride = (to - from) / (steps - 1);

        // Each value is from + stride × i rather than a running sum, so rounding does not
        // accumulate. A stride that does not divide exactly, such as 0 to 1 in 4 steps, can still
        // leave the last value a hair short of the end.
        return Enumerable.Range(0, steps)
            .Select(i => from + stride * i)
            .Select(value => (value, definition.Run(inputs.With(field, value), today)))
            .ToList();
    }
}
