namespace CynoVo.ViewModels;

/// <summary>A computed figure with its label and a note.</summary>
public sealed record FigureRow(string Label, string Value, string Note)
{
    /// <summary>Whether there is anything to show under it, so the detail can be left out of the layout entirely rather than collapsed into a gap.</summary>
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);
}
