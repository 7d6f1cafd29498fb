using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CynoVo.Models;
using CynoVo.Services;

namespace CynoVo.ViewModels;

/// <summary>One candidate link, shaped for a person.</summary>
public partial class PairRow : ObservableObject
{
    public DocumentLink Link { get; init; } = new();
    public string LeftTitle { get; init; } = "";
    public string LeftDetail { get; init; } = "";
    public string LeftKindLabel { get; init; } = "";
    public string LeftImage { get; init; }
    public string RightTitle { get; init; } = "";
    public string RightDetail { get; init; } = "";
    public string RightKindLabel { get; init; } = "";

    public string GapDisplay => Link.GapDisplay;
    public string Reason => Link.Reason;
    /// <summary>
    /// A score of 0.856 shows as "86% sure".
    /// </summary>
    public string ConfidenceDisplay => $"{Link.Score * 100:0}% sure";
    /// <summary>
    /// A score of exactly 0.7 is not weak.
    /// </summary>
    public bool IsWeak => Link.Score < 0.7;

    /// <summary>What the two amounts say, which is what a person actually checks.</summary>
    public string AmountNote => Link.AmountDelta == 0
        ? "Amounts agree exactly"
        : $"Amounts differ by {Link.AmountDelta:C} — check this is a tip and not a different purchase";

    /// <summary>Set once someone has answered, so the answer stays on screen.</summary>
    [ObservableProperty] private bool _isDecided;
    [ObservableProperty] private string _outcome = "";
}

public partial class FieldRow : ObservableObject
{
    public string Field { get; init; } = "";
    public string Value { get; init; } = "";

    /// <summary>Set once somebody has looked at this field and agrees with it.</summary>
    [ObservableProperty] private bool _verified;
}

/// <summary>One proof document, with the fields under it.</summary>
public partial class ProofDocRow : ObservableObject
{
    public long Id { get; init; }
    public string Kind { get; init; } = "";
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string ImagePath { get; init; }
    public string Icon => DocumentDivision.Icon(Kind);
    public ObservableCollection<FieldRow> Fields { get; } = new();

    /// <summary>The standing of this document's figures, kept on the row so the
    /// card can say so without re-reading the table each time it draws.</summary>
    [ObservableProperty] private string _progress = "";
    [ObservableProperty] private bool _isComplete;

    /// <summary>Recounts <see cref="Progress"/> from the fields, so ticking a
    /// box updates the card underneath it immediately.</summary>
    public void RefreshProgress()
    {
        // Nothing here watches the fields' Verified flags, so this has to be called after a box is
        // ticked.
        var done = Fields.Count(f => f.Verified);
        // With no fields both counts are 0, so the Count > 0 check keeps an empty document from
        // reading as complete.
        IsComplete = done == Fields.Count && Fields.Count > 0;
        // Two of three ticked reads "2 of 3 fields checked".
        Progress = IsComplete ? "All fields checked" : $"{done} of {Fields.Count} fields checked";
    }
}
