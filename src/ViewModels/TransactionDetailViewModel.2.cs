using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>
/// One transaction and every document that evidences it.
///
/// This is the view the whole coupling work was for: a purchase and the photograph of its
/// receipt are one row, and opening it puts the two side by side — the bank's line on one
/// side, the store's page on the other — so "why is this one figure" is answered by looking
/// at it rather than by arguing about which of two rows to trust.
/// </summary>
public partial class TransactionDetailViewModel : ObservableObject
{
    private readonly Db _db;
    private readonly Action _changed;

    public TransactionDetailViewModel(
        Db db, TransactionInstance instance, Action onChanged)
    {
        _db = db;
        _changed = onChanged;
        Instance = instance;

        // Every document that evidences this transaction, canonical first.
        foreach (var card in Build(instance))
            Documents.Add(card);

        // Opens on the first card with a picture, which the sort puts at the front. With no
        // picture it takes the first card, and with no evidence at all Selected stays null.
        Selected = Documents.FirstOrDefault(c => c.HasImage) ?? Documents.FirstOrDefault();
    }

    public TransactionInstance Instance { get; }

    /// <summary>Everything behind this transaction, in columns.</summary>
    public ObservableCollection<EvidenceCard> Documents { get; } = [];

    [ObservableProperty] private EvidenceCard? _selected;

    // ── Header ────────────────────────────────────────────────────────────────────

    public string Title => Instance.Title;
    public string Scope => Instance.Scope;

    /// <summary>
    /// A time of exactly midnight is read as no time recorded, so a transaction truly made at 00:00
    /// shows the date alone.
    /// </summary>
    public string WhenDisplay => Instance.At.TimeOfDay == TimeSpan.Zero
        ? Instance.At.ToString("dddd, MMMM d, yyyy")
        : Instance.At.ToString("dddd, MMMM d, yyyy · h:mm tt");

    public string AmountDisplay =>
        (Instance.Amount > 0 ? "+" : "−") + Math.Abs(Instance.Amount).ToString("C");

    /// <summary>
    /// Zero is not money in, in line with the minus sign AmountDisplay gives it.
    /// </summary>
    public bool IsMoneyIn => Instance.Amount > 0;

    public string CategoryDisplay =>
        string.IsNullOrWhiteSpace(Instance.Category) ? "Uncategorised" : Instance.Category;

    /// <summary>
    /// The reason a transaction is listed more than once, in words — shown only when it is.
    ///
    /// This is the answer to "why is this one figure": it names which document carries the
    /// amount and says plainly that the rest are evidence rather than duplicates to subtract.
    /// </summary>
    public string CouplingNote => Instance.EvidenceCount switch
    {
        1 => "",
        2 => $"Two documents describe this one transaction. It is counted once — " +
             $"{EvidenceOrigins.Carrier(Instance.Canonical.Origin)} carries the money.",
        _ => $"{Instance.EvidenceCount} documents describe this one transaction. It is counted once — " +
             $"{EvidenceOrigins.Carrier(Instance.Canonical.Origin)} carries the money, the rest are proof.",
    };

    public bool IsCoupled => Instance.IsCoupled;

    // ── Building the cards ────────────────────────────────────────────────────────

    private List<EvidenceCard> Build(TransactionInstance instance)
    {
        var cards = new List<EvidenceCard>();
        // Cards with an image go first. OrderByDescending is stable, so within each group the
        // evidence keeps the order it has on the instance.
        foreach (var ev in instance.Evidence.OrderByDescending(e => e.HasImage))
        {
            // A record of any other type still gets a bare card, so there is one card per piece of
            // evidence.
            cards.Add(ev.Record switch
            {
                Receipt r => ForReceipt(ev, r),
                Income i => ForIncome(ev, i),
                LedgerEntry l => ForLedger(ev, l),
                _ => new EvidenceCard { Evidence = ev },
            });
        }
        return cards;
    }

    private EvidenceCard ForReceipt(TransactionEvidence evidence, Receipt receipt) => new()
    {
        Evidence = evidence,
        ImagePath = AppPaths.ResolveImage(receipt.ImagePath),
        RawText = receipt.RawText ?? "",
        Role = evidence.IsCanonical
            ? "The only record of this purchase."
            : "Carries the detail: line items, tax, and the picture of the page.",
        Fields =
        [
            new("Store", receipt.Store),
            new("Date", receipt.PurchasedAt.ToString("MMM d, yyyy")),
            new("Time", receipt.PurchasedAt.TimeOfDay == TimeSpan.Zero
                ? "—" : receipt.PurchasedAt.ToString("h:mm tt")),
            new("Subtotal", Money(receipt.Subtotal)),
            new("Tax", Money(receipt.Tax)),
            new("Total", receipt.Total.ToString("C")),
            new("Payment", receipt.PaymentDisplay),
        ],
        Items = receipt.Items,
        SplitSummary = DescribeSplit(receipt),
    };

    /// <summary>
    /// A zero withholding shows a dash, while Gross goes through Money and shows a dash only when
    /// it is missing.
    /// </summary>
    private EvidenceCard ForIncome(TransactionEvidence evidence, Income income) => new()
    {
        Evidence = evidence,
        ImagePath = AppPaths.ResolveImage(income.ImagePath),
        RawText = income.RawText ?? "",
        Role = evidence.IsCanonical
            ? "The only record of this payment."
            : "Carries the detail: what was withheld, and the picture of the page.",
        Fields =
        [
            new("Source", income.Source),
            new("Document", income.DocType),
            new("Date", income.ReceivedAt.ToString("MMM d, yyyy")),
            new("Gross", Money(income.Gross)),
            new("Withheld", income.TaxTotal == 0 ? "—" : income.TaxTotal.ToString("C")),
            new("Net", income.Net.ToString("C")),
        ],
    };

    private EvidenceCard ForLedger(TransactionEvidence evidence, LedgerEntry entry)
    {
        var fields = new List<DetailField>
        {
            new("Description", entry.Description),
            new("Merchant", string.IsNullOrWhiteSpace(entry.Merchant) ? "—" : entry.Merchant),
            new("Posted", entry.PostedAt.ToString("MMM d, yyyy")),
            new("Amount", entry.Amount.ToString("C")),
            new("Category", string.IsNullOrWhiteSpace(entry.Category) ? "—" : entry.Category),
            new("Counted as", entry.Kind.ToString()),
        };
        // An empty reason adds no "Why" row rather than a blank one.
        if (entry.KindReason.Length > 0)
            fields.Add(new DetailField("Why", entry.KindReason));
        if (entry.IsPending)
            fields.Add(new DetailField("Status", "Still settling — the amount may change"));

        // Image and text come from the evidence, not the entry, whereas receipt and income cards
        // read them off their own records.
        return new EvidenceCard
        {
            Evidence = evidence,
            ImagePath = AppPaths.ResolveImage(evidence.ImagePath),
            RawText = evidence.RawText ?? "",
            // Where this line came from shapes what it is evidence of: a row listed on a
            // statement settles whether the money left the account; a paper receipt carries
            // the itemisation the page otherwise lacks.
            Role = evidence.Origin switch
            {
                EvidenceOrigin.Statement => evidence.IsCanonical
                    ? "Carries the money — read from the statement it was listed on."
                    : "The same charge listed again on a statement. Corroboration, not a second purchase.",
                EvidenceOrigin.Bank => evidence.IsCanonical
                    ? "Carries the money. This is what the totals count."
                    : "The bank's own record of the charge.",
                _ => evidence.IsCanonical ? "Carries the money." : "Entered by hand.",
            },
            Fields = fields,
        };
    }

    /// <summary>
    /// Plain-English statement of how a card was divided between the two sets of books, when
    /// it was. This is the pay-off of itemising: one payment, two outcomes.
    /// </summary>
    private static string DescribeSplit(Receipt receipt)
    {
        if (receipt.Items.Count == 0) return "";
        // Scopes match case-insensitively, so "Business" and "business" add up together under
        // whichever spelling came first.
        var byScope = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in receipt.Items)
        {
            // An item with no scope of its own counts toward the receipt's scope.
            var scope = string.IsNullOrEmpty(item.Scope) ? receipt.Scope : item.Scope;
            byScope[scope] = byScope.GetValueOrDefault(scope) + item.LineTotal;
        }
        // When everything lands in one scope nothing was divided, so no summary is shown.
        if (byScope.Count < 2) return "";

        // Largest share first. Items of 12.00 Business, 5.00 Personal and an unscoped 3.00 on a
        // Personal receipt give "$12.00 business, $8.00 personal", formatted for the current
        // culture.
        var parts = byScope.OrderByDescending(p => p.Value)
            .Select(p => $"{p.Value:C} {p.Key.ToLowerInvariant()}");
        return "Split across both sets of books: " + string.Join(", ", parts) +
               ". The card was one payment; the items are what decide which side each part counts on.";
    }

    /// <summary>
    /// A missing value shows a dash; zero still prints as an amount.
    /// </summary>
    private static string Money(decimal? value) => value is { } v ? v.ToString("C") : "—";

    // ── Commands ──────────────────────────────────────────────────────────────────

    [RelayCommand]
    private void Show(EvidenceCard card) => Selected = card;

    /// <summary>
    /// Remove the coupling, keeping both documents.
    ///
    /// For when the matcher was wrong: it linked a pay-stub and a bank credit that were
    /// for different amounts, or two unrelated withdrawals that happened to land together.
    /// The user sees the pair side by side and says no — and the two documents come back as
    /// the separate lines they always were.
    /// </summary>
    [RelayCommand]
    private void Detach(EvidenceCard card)
    {
        // A single-document transaction has nothing to separate, so no prompt is shown.
        if (!Instance.IsCoupled) return;

        var answer = Confirm(
            $"Separate this {card.OriginLabel.ToLowerInvariant()} from the transaction?\n\n" +
            "The document itself is kept. It goes back to standing on its own, and its amount " +
            "starts counting again on its own.",
            "Not the same transaction",
            warning: false);
        if (!answer) return;

        // Removes the links keyed by this card's kind and id. Nothing else is written in this
        // method.
        _db.DeleteLinksFor(card.Kind, card.Id);
        // Documents and Instance are not rebuilt here; the owner's callback is what refreshes the
        // views after the split.
        _changed();
    }

    /// <summary>Asks yes or no before a command acts; the box itself is in TransactionDetailViewModel.Wpf.cs.</summary>
    private partial bool Confirm(string message, string caption, bool warning);
}
