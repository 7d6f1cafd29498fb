namespace CynoVo.Services.Calculators;

/// <summary>
/// One figure set against the same figure in another scenario, with the difference already worked out.
/// </summary>
public sealed record CalcDelta(string Label, CalcFigure Baseline, CalcFigure Scenario, bool? Better)
{
    /// <summary>How much the scenario differs from the baseline, signed.</summary>
    public decimal Change => Scenario.Value - Baseline.Value;

    /// <summary>True when the two agree; <see cref="Better"/> only means something when they do not.</summary>
    public bool IsUnchanged => Change == 0m;
}
