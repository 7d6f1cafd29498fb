using CynoVo.Models;
using CynoVo.Services.Calculators;

namespace CynoVo.ViewModels;

/// <summary>One calculator in the picker: its catalogue entry and the glyph beside its name.</summary>
public sealed record CalculatorChoice(CalculatorDefinition Definition, string Glyph)
{
    public string Kind => Definition.Kind;
    public string Name => Definition.Name;
    public string Question => Definition.Question;
}

/// <summary>A saved scenario in the list beside the calculator.</summary>
public sealed class ScenarioRow
{
    public required Scenario Scenario { get; init; }
    public string Name => Scenario.Name;
    public bool IsBaseline => Scenario.IsBaseline;
}

/// <summary>One figure of the comparison: the baseline's, the working figures', the change, and whether it is better.</summary>
public sealed record DeltaRow(string Label, string Baseline, string Now, string Change, bool? Better);

/// <summary>A suggestion from the records, with the tick that says whether to take it.</summary>
public sealed class PrefillRow
{
    public required PrefillSuggestion Suggestion { get; init; }
    public bool IsChosen { get; set; }
}

/// <summary>One month of the timeline grid, already formatted.</summary>
public sealed record TimelineRow(string Month, string On, string Opening, string In, string Out, string Interest, string Closing);
