namespace CynoVo.Services.Calculators;

/// <summary>
/// One holding of a hypothetical run: value before the shock, after it, and
/// where it sits in the portfolio before and after.
/// </summary>
public sealed record HoldingOutcome(
    string Symbol,
    decimal SharesBefore,
    decimal ValueBefore,
    decimal ValueAfter,
    decimal SharePercentBefore,
    decimal SharePercentAfter,
    decimal TargetPercent)
{
    /// <summary>How much of the move this holding contributed.</summary>
    public decimal Impact => Money.Round(ValueAfter - ValueBefore);

    /// <summary>Its share-percentage after the shock, against its target.</summary>
    public decimal? Drift => TargetPercent > 0m
        ? Money.Round(SharePercentAfter - TargetPercent, 2)
        : null;
}
