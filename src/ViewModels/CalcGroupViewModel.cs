using System.Collections.ObjectModel;
using CynoVo.Services.Calculators;

namespace CynoVo.ViewModels;

/// <summary>A titled group of input fields on a calculator's form.</summary>
public sealed class CalcGroupViewModel
{
    public required string Title { get; init; }

    /// <summary>
    /// The property is init-only, but the collection can still be added to or cleared, and the
    /// bound view follows those changes.
    /// </summary>
    public required ObservableCollection<CalcFieldViewModel> Fields { get; init; }
}

/// <summary>
/// One plain line of a breakdown — a rate applied, a figure carried forward, a
/// saving weighed up. Kept separate from <see cref="FigureRow"/> because a step
/// in a working and a headline in a result are not the same thing and do not
/// carry the same weight on screen.
/// </summary>
public sealed partial record BreakdownLine(string Label, string Value, string Note, bool IsSubtotal)
{
    /// <summary>
    /// A note of only whitespace counts as no note.
    /// </summary>
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);
}

/// <summary>
/// A titled block inside a result — a tax year, the loan wrapped around a
/// property, the pool a charge sits in.
/// </summary>
public sealed class BreakdownCard
{
    public required string Title { get; init; }

    /// <summary>A note shown under the block's title.</summary>
    public required string Note { get; init; }

    public required ObservableCollection<BreakdownLine> Lines { get; init; }

    /// <summary>
    /// As with lines, a whitespace-only note shows nothing under the title.
    /// </summary>
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);
}
