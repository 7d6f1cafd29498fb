/*
 * Turns an income, a receipt or a statement into the one tile shape the document panes share. Each
 * From maps the record's fields into a title, a date subtitle, a detail line, a date and amount to
 * sort by with their display text, a resolved image path, and a lowercased search string built by
 * Words. Only statements set the review flag.
 */
using CynoVo.Services;
using CynoVo.Models;

namespace CynoVo.ViewModels;

/// <summary>
/// One document as a tile in the income, receipts, statements and all-documents panes. Record is
/// the document itself (unset on the all-documents pane, which opens by Kind and Id).
/// </summary>
public sealed class DocTile
{
    public string Kind { get; init; } = "";
    public long Id { get; init; }
    public object? Record { get; init; }
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string Detail { get; init; } = "";
    public DateTime When { get; init; }
    public decimal Amount { get; init; }
    public string AmountText { get; init; } = "";
    public string Scope { get; init; } = "";
    public string? ImagePath { get; init; }
    public string AddedText { get; init; } = "";
    /// <summary>Lowercase, so the panes' lowercased query matches it with a plain Contains.</summary>
    public string SearchText { get; init; } = "";
    /// <summary>A statement whose institution was never recognised.</summary>
    public bool NeedsReview { get; init; }

    public static DocTile From(Income i) => new()
    {
        Kind = "Income", Id = i.Id, Record = i,
        Title = i.Source, Subtitle = i.ReceivedAt.ToString("MMM d, yyyy"), Detail = i.DocType,
        When = i.ReceivedAt, Amount = i.Net, AmountText = i.Net.ToString("C"),
        Scope = i.Scope, ImagePath = AppPaths.ResolveImage(i.ImagePath), AddedText = $"added {i.CreatedAt:MMM d, yyyy}",
        SearchText = Words(i.Source, i.DocType, i.Tags, i.Scope, i.Net.ToString("0.00"), i.ReceivedAt.ToString("MMM d yyyy")),
    };

    /// <summary>
    /// Detail counts the receipt's lines when it has any, so three items give "3 item(s)"; with
    /// none it falls back to the category. The spread adds each item name to the search words.
    /// </summary>
    public static DocTile From(Receipt r) => new()
    {
        Kind = "Receipt", Id = r.Id, Record = r,
        Title = r.Store, Subtitle = r.PurchasedAt.ToString("MMM d, yyyy"),
        Detail = r.Items.Count > 0 ? $"{r.Items.Count} item(s)" : r.Category,
        When = r.PurchasedAt, Amount = r.Total, AmountText = r.Total.ToString("C"),
        Scope = r.Scope, ImagePath = AppPaths.ResolveImage(r.ImagePath), AddedText = $"added {r.CreatedAt:MMM d, yyyy}",
        SearchText = Words([r.Store, r.Category, r.Tags, r.Scope, r.PaymentMethod, r.Total.ToString("0.00"),
            r.PurchasedAt.ToString("MMM d yyyy"), .. r.Items.Select(x => x.Name)]),
    };

    /// <summary>
    /// The tile date uses the period end when there is one and the statement date otherwise. A
    /// statement with no headline value sorts as 0 and gets an empty amount text.
    /// </summary>
    public static DocTile From(Statement s) => new()
    {
        Kind = "Statement", Id = s.Id, Record = s,
        Title = s.Institution, Subtitle = s.PeriodDisplay, Detail = $"{s.Kind} · {s.ContentsSummary}",
        When = s.PeriodEnd ?? s.StatementDate, Amount = s.HeadlineValue ?? 0m,
        AmountText = s.HeadlineValue is { } v ? $"{s.HeadlineLabel} {v:C}" : "",
        Scope = s.Scope, ImagePath = AppPaths.ResolveImage(s.ImagePath), AddedText = $"added {s.CreatedAt:MMM d, yyyy}",
        SearchText = Words(s.Institution, s.Kind, s.EffectiveCategory, s.AccountLabel, s.AccountLast4, s.Tags, s.Scope, s.PeriodDisplay),
        NeedsReview = string.IsNullOrWhiteSpace(s.Institution) || s.Institution == "Unknown institution",
    };

    /// <summary>
    /// Null, empty and whitespace parts are dropped before the join, so no stray spaces appear:
    /// ("Acme", null, "Food") gives "acme food".
    /// </summary>
    static string Words(params IEnumerable<string?> parts) =>
        string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p))).ToLowerInvariant();
}
