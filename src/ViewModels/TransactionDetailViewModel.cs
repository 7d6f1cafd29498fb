using CynoVo.Models;
using CynoVo.Services;

namespace CynoVo.ViewModels;

/// <summary>One row of the detail panel. IsMissing when the value is empty or "—".</summary>
public sealed record DetailField(string Label, string Value)
{
    /// <summary>
    /// An em dash placeholder counts as missing, just like an empty value.
    /// </summary>
    public bool IsMissing => Value.Length == 0 || Value == "—";
}

/// <summary>
/// One evidence item in the detail panel: its origin, title and detail, a role, and
/// (for canonical items) a detail grid, line items, raw text and an optional image.
/// </summary>
public sealed class EvidenceCard
{
    public required TransactionEvidence Evidence { get; init; }
    public string Role { get; init; } = "";

    public string Kind => Evidence.Kind;
    public long Id => Evidence.Id;
    public string OriginLabel => Evidence.OriginLabel;
    public string OriginIcon => Evidence.OriginIcon;
    public string Title => Evidence.Title;
    public string Detail => Evidence.Detail;
    /// <summary>Whether the detail grid below applies.</summary>
    public bool IsCanonical => Evidence.IsCanonical;
    public List<DetailField> Fields { get; init; } = new();
    public List<ReceiptItem> Items { get; init; } = new();
    public string RawText { get; init; } = "";
    public string SplitSummary { get; init; } = "";

    /// <summary>Imported document image shown on the card (null = none).</summary>
    public string? ImagePath { get; init; }
    public bool HasImage => ImagePath != null;
    public bool HasItems => Items.Count > 0;
    /// <summary>
    /// Text made only of whitespace counts as no raw text.
    /// </summary>
    public bool HasRawText => RawText.Trim().Length > 0;
    /// <summary>
    /// Any non-empty summary marks the card as split.
    /// </summary>
    public bool IsSplit => SplitSummary.Length > 0;

    /// <summary>
    /// Only the exact, case-sensitive kinds "Receipt" and "Income" can be opened.
    /// </summary>
    public bool CanOpen => Kind is "Receipt" or "Income";
}
