namespace CynoVo.Services.Calculators;

/// <summary>
/// The result of one hypothetical run: load the portfolio, apply a shock,
/// project it forward, and answer what it does to wealth.
/// </summary>
public sealed record PortfolioOutcome(
    string Name,
    decimal PercentChange,
    decimal ValueBefore,
    decimal ValueAfterShock,
    decimal ValueAtHorizon,
    decimal Impact,
    IReadOnlyList<HoldingOutcome> Holdings,
    IReadOnlyList<CalcPoint> Trajectory);
