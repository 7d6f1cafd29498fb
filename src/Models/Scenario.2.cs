using CynoVo.Services.Calculators;

namespace CynoVo.Models;

/// <summary>A saved scenario — one calculation, with a name, stored per profile.</summary>
public class Scenario
{
    /// <summary>
    /// Zero until the row is first saved.
    /// </summary>
    public long Id { get; set; }
    public string Scope { get; set; } = ScopeNames.Personal;
    /// <summary>
    /// Marks the baseline scenario that the others are set against.
    /// </summary>
    public bool IsBaseline { get; set; }
    /// <summary>
    /// A CalculatorKinds key; Run and KindLabel both go by it.
    /// </summary>
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Never null on a new scenario.
    /// </summary>
    public ScenarioInputs Inputs { get; set; } = new();
    public string Notes { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Falls to whatever CalculatorKinds.Label returns for a kind it does not know.
    /// </summary>
    public string KindLabel => CalculatorKinds.Label(Kind);

    /// <summary>
    /// Runs this scenario's calculator against its inputs — the same <see cref="CalculatorCatalog.Run"/>
    /// the saved, select and compare actions all go through, and always deterministic.
    /// <paramref name="today"/> lets a saved row run as of a day other than now.
    /// </summary>
    public CalcResult Run(DateTime? today = null) => CalculatorCatalog.Run(Kind, Inputs, today);
}
