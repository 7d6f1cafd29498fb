using System.Collections.Generic;

namespace CynoVo.Services.Calculators;

/// <summary>A price scenario: an overall move, optionally with each holding's own shock.</summary>
public sealed record PriceScenario(string Name, decimal OverallPercent, bool UseHoldingShocks = false)
{
    /// <summary>
    /// Ordered from the worst fall to the best year. None of them turns on UseHoldingShocks.
    /// </summary>
    public static readonly IReadOnlyList<PriceScenario> Default = new[]
    {
        new PriceScenario("Severe fall", -30m),
        new PriceScenario("Bear market", -20m),
        new PriceScenario("Correction", -10m),
        new PriceScenario("As things are", 0m),
        new PriceScenario("Recovery", 10m),
        new PriceScenario("Strong year", 20m),
    };
}
