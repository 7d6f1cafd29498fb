/*
 * Builds the proofreading screen from the database: proposed links become PairRow entries with a
 * readable description of each side, and every receipt, income and statement becomes a ProofDocRow
 * with one FieldRow per proof field. Reload reads the four tables into id-keyed lookups, resolves
 * link ends against them, and rebuilds both collections from scratch. A handler wired in
 * AddDocument writes each tick back to the database and recounts the parent card. Confirm and
 * Reject store a decision and mark the row so the answer stays on screen.
 */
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
    /// The score is a fraction, so 0.874 shows as "87% sure".
    /// </summary>
    public string ConfidenceDisplay => $"{Link.Score * 100:0}% sure";
    /// <summary>
    /// The cutoff is strict: a score of exactly 0.7 is not flagged as weak.
    /// </summary>
    public bool IsWeak => Link.Score < 0.7;

    /// <summary>What the two amounts say, which is what a person actually checks.</summary>
    public string AmountNote => Link.AmountDelta == 0
        ? "Amounts agree exactly"
        : $"Amounts differ by {Link.AmountDelta:C} — check this is a tip and not a different purchase";

    /// <summary>Set once someone has answered, so the answer stays on screen.</summary>
    [ObservableProperty] private bool _isDecided;
    /// <summary>
    /// Filled by Decide with the sentence shown once the pair has been answered.
    /// </summary>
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
        // With 5 fields and 3 ticked this gives "3 of 5 fields checked".
        var done = Fields.Count(f => f.Verified);
        // A document with no fields is never complete and reads "0 of 0 fields checked".
        IsComplete = done == Fields.Count && Fields.Count > 0;
        Progress = IsComplete ? "All fields checked" : $"{done} of {Fields.Count} fields checked";
    }
}

/// <summary>
/// The proofreader: the pairs the matcher proposed, to confirm or reject, and each document's
/// figures, to tick off one by one against the picture of the page.
/// </summary>
public partial class PairingViewModel : ObservableObject
{
    private readonly Data.Db _db;

    public PairingViewModel(Data.Db db)
    {
        _db = db;
        // The collections are filled as soon as the view model exists, so bindings see data at
        // once.
        Reload();
    }

    public ObservableCollection<PairRow> Pairs { get; } = new();
    public ObservableCollection<ProofDocRow> Documents { get; } = new();

    public void Reload()
    {
        // These lookups serve both the link descriptions and the document lists. ToDictionary
        // throws if a table returns the same id twice.
        var receipts = _db.GetReceipts().ToDictionary(r => r.Id);
        var incomes = _db.GetIncomes().ToDictionary(i => i.Id);
        var statements = _db.GetStatements().ToDictionary(s => s.Id);
        var ledger = _db.GetLedgerEntries().ToDictionary(e => e.Id);

        (string Title, string Detail, string Label, string? Image) Side(string kind, long id) => kind switch
        {
            "Receipt" when receipts.TryGetValue(id, out var r) => (r.Store, $"{r.PurchasedAt:MMM d, yyyy} · {r.Total:C}", "Receipt", r.ImagePath),
            "Income" when incomes.TryGetValue(id, out var i) => (i.Source, $"{i.ReceivedAt:MMM d, yyyy} · {i.Net:C}", "Income", i.ImagePath),
            "Ledger" when ledger.TryGetValue(id, out var e) => (e.Description, $"{e.PostedAt:MMM d, yyyy} · {e.Amount:C}", "Bank line", null),
            _ => ($"{kind} #{id}", "No longer on file", kind, null),
        };

        Pairs.Clear();
        foreach (var link in _db.GetLinks("proposed"))
        {
            // A kind not handled by Side, or an id missing from its table, still yields a row
            // titled like "Receipt #42" with "No longer on file".
            var left = Side(link.LeftKind, link.LeftId);
            var right = Side(link.RightKind, link.RightId);
            Pairs.Add(new PairRow
            {
                Link = link,
                LeftTitle = left.Title, LeftDetail = left.Detail, LeftKindLabel = left.Label, LeftImage = left.Image ?? "",
                RightTitle = right.Title, RightDetail = right.Detail, RightKindLabel = right.Label,
            });
        }

        // Documents are listed receipts first, then incomes, then statements. Optional amounts
        // such as tax or gross become empty values rather than being dropped.
        Documents.Clear();
        foreach (var r in receipts.Values)
            AddDocument("Receipt", r.Id, r.Store, $"{r.PurchasedAt:MMM d, yyyy}", r.ImagePath,
                [r.Store, $"{r.PurchasedAt:d}", $"{r.Total:C}", r.Tax is { } tax ? $"{tax:C}" : "", r.PaymentDisplay]);
        foreach (var i in incomes.Values)
            AddDocument("Income", i.Id, i.Source, $"{i.ReceivedAt:MMM d, yyyy}", i.ImagePath,
                [i.Source, $"{i.ReceivedAt:d}", $"{i.Net:C}", i.Gross is { } gross ? $"{gross:C}" : ""]);
        foreach (var s in statements.Values)
            AddDocument("Statement", s.Id, s.Institution, s.PeriodDisplay, s.ImagePath,
                [s.Institution, s.PeriodDisplay, s.AccountLabel, s.ClosingBalance is { } b ? $"{b:C}" : ""]);
    }

    private void AddDocument(string kind, long id, string title, string subtitle, string? image, string[] values)
    {
        // The verified field names are read once per document and then checked against each field.
        var verified = _db.GetVerifiedFields(kind, id);
        var row = new ProofDocRow { Id = id, Kind = kind, Title = title, Subtitle = subtitle, ImagePath = AppPaths.ResolveImage(image) ?? "" };
        var fields = ProofFields.For(kind);
        for (var n = 0; n < fields.Length; n++)
        {
            // Values are matched to field names by position, so each values array must follow the
            // order ProofFields.For returns for that kind. Verified is set here, before the
            // handler exists, so loading does not write back.
            var field = new FieldRow { Field = fields[n], Value = values[n], Verified = verified.Contains(fields[n]) };
            // Writes every change to Verified to the database at once and recounts the card, so
            // progress survives a reload.
            field.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(FieldRow.Verified)) return;
                _db.SetFieldVerified(kind, id, field.Field, field.Verified);
                row.RefreshProgress();
            };
            row.Fields.Add(field);
        }
        // Sets the card's starting count from the loaded ticks, since no handler has fired yet.
        row.RefreshProgress();
        Documents.Add(row);
    }

    /// <summary>
    /// The toolkit generates a ConfirmCommand that takes the PairRow as its parameter.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Confirm(PairRow row) => Decide(row, "confirmed", "Confirmed: one purchase.");

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Reject(PairRow row) => Decide(row, "rejected", "Kept apart: two purchases.");

    private void Decide(PairRow row, string status, string outcome)
    {
        // The database is updated before the row, so the shown outcome only appears if the write
        // has not thrown.
        _db.DecideLink(row.Link.Id, status);
        row.IsDecided = true;
        row.Outcome = outcome;
    }
}
