using System.Collections.ObjectModel;
using CynoVo.Services.Calculators;

namespace CynoVo.ViewModels;

/// <summary>
/// A labelled group of calculator fields.
/// </summary>
public sealed class CalcGroupViewModel
{
    public required string Title { get; init; }
    public required ObservableCollection<CalcFieldViewModel> Fields { get; init; }
}

/// <summary>
/// A heading, its labelled lines, and an optional footnote.
/// </summary>
public sealed class BreakdownCard
{
    public required string Title { get; init; }
    public required string Note { get; init; }
    /// <summary>
    /// A note that is only whitespace counts as absent, so the footnote is hidden.
    /// </summary>
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);

    public required ObservableCollection<BreakdownLine> Lines { get; init; }
}
