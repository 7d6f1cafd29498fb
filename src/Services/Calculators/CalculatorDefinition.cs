namespace CynoVo.Services.Calculators;

/// <summary>
/// Everything the UI needs to know about one financial calculator: what it is called, what question it
/// answers, how to run it, and an example to open the form with.
/// </summary>
public sealed record CalculatorDefinition(
    string Kind,
    string Name,
    string Question,
    Func<ScenarioInputs, DateTime?, CalcResult> Run,
    Func<ScenarioInputs> Example,
    IReadOnlyCollection<string> LowerIsBetter)
{
    /// <summary>The standing assumptions for this kind of calculator.</summary>
    public string Assumptions => Calculators.Assumptions.For(Kind);
}
