namespace CynoVo.Models;

/// <summary>
/// One piece of documentary evidence about a transaction: the row a bank's
/// records show, a line on a statement, an entry typed by hand, or a receipt
/// that was photographed and read by OCR.
/// </summary>
/// <param name="Kind">The source kind it is stored under.</param>
/// <param name="IsCanonical">Whether this is the record the numbers defer to, or merely a supporting witness.</param>
public sealed record TransactionEvidence(
    string Kind,
    long Id,
    EvidenceOrigin Origin,
    string Title,
    DateTime At,
    decimal Amount,
    bool IsCanonical)
{
    /// <summary>The key this evidence is identified by: its kind and id.</summary>
    public string Key => $"{Kind}:{Id}";

    /// <summary>The underlying row, for any caller that needs the real entity.</summary>
    public object? Record { get; init; }

    /// <summary>The photograph or scan of this document, when one exists.</summary>
    public string ImagePath { get; init; }

    /// <summary>The text lifted off the document by OCR.</summary>
    public string RawText { get; init; }

    /// <summary>Why this evidence is being shown, in one clause.</summary>
    public string Reason { get; init; } = "";

    /// <summary>
    /// What this reading says specifically where it differs from the others.
    /// Empty when there is nothing to say.
    /// </summary>
    public string Detail { get; init; } = "";

    /// <summary><c>"From your bank"</c>, <c>"From a statement"</c>, <c>"Entered by hand"</c>, or <c>"Scanned document"</c>.</summary>
    public string OriginLabel => EvidenceOrigins.Label(Origin);

    /// <summary>
    /// This uses the same glyph table as EvidenceOrigins.Icon, so Scan and any unlisted origin show
    /// the receipt.
    /// </summary>
    public string OriginIcon => EvidenceOrigins.Icon(Origin);

    /// <summary>True when there is a document to look at, not just a number to read.</summary>
    public bool HasImage => !string.IsNullOrWhiteSpace(ImagePath);
}

/// <summary>One scope's share of a transaction: how much of its amount belongs there.</summary>
public sealed record ScopeShare(string Scope, string Category, decimal Amount);

/// <summary>
/// One transaction across every place it has been recorded.
/// </summary>
public sealed class TransactionInstance
{
    /// <summary>
    /// The canonical evidence: the first entry of <see cref="Evidence"/>.
    /// </summary>
    public TransactionEvidence Canonical => Evidence[0];

    /// <summary>The key of the canonical evidence.</summary>
    public string Key => Canonical.Key;

    /// <summary>The transaction's date.</summary>
    public DateTime At { get; init; }

    /// <summary>
    /// This is set directly, not read from Canonical, so unlike Key it can be read while Evidence
    /// is empty. Canonical indexes Evidence[0] and throws on an empty list, and Detailed falls back
    /// to it. EvidenceSummary does not throw on an empty list and reads "0 documents agree on this
    /// one transaction". Nothing here keeps this amount equal to the sum of Breakdown's shares.
    /// </summary>
    public decimal Amount { get; init; }

    /// <summary>
    /// Where the instance's money actually lands, one share per scope and
    /// category.
    /// </summary>
    public IReadOnlyList<ScopeShare> Breakdown { get; init; } = [];

    /// <summary>Whether the instance's money reaches more than one scope.</summary>
    public bool IsSplitAcrossScopes =>
        Breakdown.Select(s => s.Scope).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;

    /// <summary>
    /// How much of this instance belongs to <paramref name="scope"/> — summed,
    /// because one scope may receive it as more than one share.
    /// </summary>
    public decimal AmountFor(string scope) => Breakdown
        .Where(s => s.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase))
        .Sum(s => s.Amount);
    /// <summary>
    /// Defaults to the same scope as Statement.Scope. IsSplitAcrossScopes and AmountFor compare
    /// Breakdown's scope names ignoring case, so shares under "personal" and "Personal" count as
    /// one scope.
    /// </summary>
    public string Scope { get; init; } = "Personal";
    public string Title { get; init; } = "";
    public string Category { get; init; } = "";

    /// <summary>
    /// Every place it has been recorded, <b>canonical first</b>.
    /// </summary>
    public List<TransactionEvidence> Evidence { get; init; } = [];

    /// <summary>
    /// Whether more than one source recorded it.
    /// </summary>
    public bool IsCoupled => Evidence.Count > 1;

    /// <summary>How many places it has been recorded.</summary>
    public int EvidenceCount => Evidence.Count;

    /// <summary>
    /// <b>The document to show</b> for this instance: the first evidence with
    /// an image, else a scanned one, else the canonical row.
    /// </summary>
    public TransactionEvidence Detailed => Evidence.FirstOrDefault(e => e.HasImage)
        ?? Evidence.FirstOrDefault(e => e.Origin is EvidenceOrigin.Scan)
        ?? Canonical;

    /// <summary>Every place this transaction has been recorded <b>beyond</b> the canonical one.</summary>
    public IEnumerable<TransactionEvidence> Supporting =>
        Evidence.Where(e => !e.IsCanonical);

    /// <summary>One clause on where the instance's evidence comes from, for the record's trust chip.</summary>
    public string EvidenceSummary => Evidence.Count switch
    {
        1 => Canonical.OriginLabel,
        2 => $"2 documents · {string.Join(" + ", Evidence.Select(e => e.OriginLabel.ToLowerInvariant()))}",
        _ => $"{Evidence.Count} documents agree on this one transaction",
    };
}
