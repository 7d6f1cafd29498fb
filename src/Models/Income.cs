namespace CynoVo.Models;

public class Income
{
    public long Id { get; set; }
    public string Scope { get; set; } = "Personal";
    public string Source { get; set; } = "Unknown source";   // "Acme Corp — monthly salary"
    public string DocType { get; set; } = "Pay stub";        // "Pay stub" or "Bank statement"
    /// <summary>
    /// Gross may be unknown, while Net always has a value, zero by default.
    /// </summary>
    public decimal? Gross { get; set; }
    public decimal Net { get; set; }
    public decimal? TaxFederal { get; set; }
    public decimal? TaxState { get; set; }
    public decimal? TaxSocialSecurity { get; set; }
    public decimal? TaxMedicare { get; set; }
    public decimal? TaxOther { get; set; }
    public DateTime ReceivedAt { get; set; } = DateTime.Now;
    public string ImagePath { get; set; }
    public string RawText { get; set; }
    // Entry-type tags and user-added fields. CustomFields is a JSON object whose keys are
    // column titles set up on this entry type.
    public string Tags { get; set; } = "";
    public string CustomFields { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Missing taxes count as zero. Federal 120 and state 40 with the rest unset gives 160, and no
    /// tax lines at all gives 0, not null.
    /// </summary>
    public decimal TaxTotal => (TaxFederal ?? 0) + (TaxState ?? 0) + (TaxSocialSecurity ?? 0) + (TaxMedicare ?? 0) + (TaxOther ?? 0);
}
