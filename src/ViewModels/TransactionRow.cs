using System;
using System.Collections.Generic;
using System.Linq;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CynoVo.ViewModels;

/// <summary>
/// One row in the unified ledger view.
///
/// The row shows the transaction once. When several documents describe the same purchase
/// it carries all of them, and it carries a glyph saying so — which is how a photographed
/// receipt stops looking like a row the bank never confirmed.
/// </summary>
public partial class TransactionRow : ObservableObject
{
    /// <summary>One transaction. Several pieces of evidence can be behind it.</summary>
    public required TransactionInstance Instance { get; init; }

    // ── Everything below reads straight off the instance, so the row can never
    //    disagree with the detail view it opens. ─────────────────────────────────

    /// <summary>The document behind the row's menus and merchant mapping.</summary>
    public object? Record => Instance.Detailed.Record;
    public string Kind => Instance.Detailed.Kind;

    /// <summary>
    /// Only a positive amount counts as money in. Zero takes the outgoing arrow, matching the minus
    /// sign and red colour below.
    /// </summary>
    public string Icon => Instance.Amount > 0 ? "↓" : "↑";
    public string CategoryLabel => Instance.Category;

    public bool HasCategory => !string.IsNullOrWhiteSpace(Instance.Category);
    public string Title => Instance.Title;

    public DateTime When => Instance.At;
    public decimal Amount => Instance.Amount;

    public string Scope => Instance.Scope;

    // ── Coupling ──────────────────────────────────────────────────────────────────

    /// <summary>True when more than one document describes this transaction.</summary>
    public bool IsCoupled => Instance.IsCoupled;

    /// <summary>
    /// Shown after the title when a row carries more than one document.
    ///
    /// Blank for an ordinary row, so the eye passes over most of the table without noticing
    /// anything — but a row with two receipts and a statement behind it advertises that fact
    /// rather than quietly summing it three times.
    /// </summary>
    public string CoupledGlyph => Instance.EvidenceCount switch
    {
        1 => "",
        2 => "🔗2",
        _ => $"🔗{Instance.EvidenceCount}",
    };

    /// <summary>What the glyph means when the cursor sits on it.</summary>
    public string CoupledTooltip => Instance.IsCoupled
        ? $"{Instance.EvidenceSummary}. Counted once."
        : Instance.Canonical.OriginLabel;

    // ── Ledger-entry specific ─────────────────────────────────────────────────────

    // Only ledger entries carry these; null for receipts and incomes.
    public LedgerEntry? Entry => Instance.Canonical.Record as LedgerEntry;
    /// <summary>
    /// Entry reads the canonical document while Record and CanOpen read the detailed one, so
    /// IsLedger and CanOpen can be answering about different records.
    /// </summary>
    public bool IsLedger => Entry != null;

    /// <summary>True when the row opens something — its own detail window.</summary>
    public bool CanOpen => Record is Receipt or Income;

    /// <summary>Called when the user picks a different kind — lets the owner persist it.</summary>
    public Action<TransactionRow>? OnKindChanged { get; init; }

    /// <summary>
    /// The sign is added by hand around the absolute value, so the culture's currency format never
    /// adds a negative marker of its own. Zero shows a minus sign.
    /// </summary>
    public string AmountDisplay => (Amount > 0 ? "+" : "−") + Math.Abs(Amount).ToString("C");
    public string AmountColor => Amount > 0 ? "#1B8F4C" : "#C0392B";

    /// <summary>Where this row came from: Receipt, Income, or a statement's own name for itself.</summary>
    public string Origin => Instance.Canonical.OriginLabel;

    /// <summary>The plain-English reason this row was sorted into a money lane — entry, or income.</summary>
    public string KindReason => Entry?.KindReason ?? "";

    public MoneyKind SelectedKind
    {
        get => _selectedKind;
        set
        {
            // Picking the kind already selected returns here, so the owner is never asked to
            // persist a change that did not happen.
            if (_selectedKind == value) return;
            _selectedKind = value;
            OnPropertyChanged();
            // Kind drives the reason wording too, so both have to be told.
            OnPropertyChanged(nameof(KindReason));
            // Raised after both notifications, so a handler that reads the row sees the new kind.
            OnKindChanged?.Invoke(this);
        }
    }
    private MoneyKind _selectedKind;

    /// <summary>Set the kind without triggering OnKindChanged (used during initial load).</summary>
    public void InitKind(MoneyKind kind)
    {
        // Writes the field directly, so neither the equality check nor OnKindChanged runs; the
        // notification still goes out so bindings show the loaded kind. KindReason is not
        // re-raised here.
        _selectedKind = kind;
        OnPropertyChanged(nameof(SelectedKind));
    }

    public string Tags { get; init; } = "";
    public string SearchTags { get; init; } = "";

    /// <summary>Every document behind this row — lets the detail view signal multi-doc transactions.</summary>
    public IEnumerable<object> Records =>
        Instance.Evidence.Select(e => e.Record).Where(r => r != null);

    [ObservableProperty] private bool _isSelected;

    public MoneyKind[] KindChoices { get; } =
        [MoneyKind.Expense, MoneyKind.Income, MoneyKind.Debt, MoneyKind.Savings,
         MoneyKind.Transfer, MoneyKind.Unknown];
}
