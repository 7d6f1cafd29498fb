using System;

namespace CynoVo.Models;

/// <summary>
/// One piece of income — a pay stub or a similar document — with what was withheld from it.
/// </summary>
public class Income
{
    /// <summary>
    /// Assigned when the row is stored.
    /// </summary>
    public long Id { get; set; }
    public string Scope { get; set; } = nameof(StatementScope.Personal);
    /// <summary>Employer for a pay stub, dealer for a sale. Free text.</summary>
    public string Source { get; set; } = "Unknown source";

    /// <summary>What kind of document this was.</summary>
    public string DocType { get; set; } = "Pay stub";

    /// <summary>When the money arrived.</summary>
    public DateTime ReceivedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// What actually landed, after every deduction; required where Gross is optional.
    /// </summary>
    public decimal Net { get; set; }

    /// <summary>Before deductions, when the document shows it.</summary>
    public decimal? Gross { get; set; }

    /// <summary>
    /// Free text; no separator is enforced here.
    /// </summary>
    public string Tags { get; set; } = "";

    /// <summary>OCR text of the picture, kept with the numbers it explains.</summary>
    public string? RawText { get; set; }

    /// <summary>Federal tax withheld. Null rather than zero when the document doesn't show it.</summary>
    public decimal? TaxFederal { get; set; }

    /// <summary>
    /// Like TaxFederal, null means not shown rather than zero withheld.
    /// </summary>
    public decimal? TaxState { get; set; }
    public decimal? TaxSocialSecurity { get; set; }
    public decimal? TaxMedicare { get; set; }
    /// <summary>
    /// Catch-all for withholding outside the four named kinds.
    /// </summary>
    public decimal? TaxOther { get; set; }

    /// <summary>Extra fields the document carried.</summary>
    public string CustomFields { get; set; } = "";

    /// <summary>Everything withheld, put together.</summary>
    public decimal TaxTotal =>
        (TaxFederal ?? 0) + (TaxState ?? 0) + (TaxSocialSecurity ?? 0) + (TaxMedicare ?? 0) + (TaxOther ?? 0);

    /// <summary>Where the picture is on disk, when there is one.</summary>
    public string? ImagePath { get; set; }

    /// <summary>
    /// When the record was made, which can differ from ReceivedAt.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
