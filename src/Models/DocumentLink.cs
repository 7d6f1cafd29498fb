namespace CynoVo.Models;

/// <summary>
/// An edge in the document graph: these two documents describe the same event,
/// or two sides of the same exchange.
/// </summary>
public class DocumentLink
{
    public long Id { get; set; }

    /// <summary>Either endpoint is a transaction or a document — both are nodes.</summary>
    public long LeftId { get; set; }

    /// <summary>
    /// Kind says which table the Id refers to; an Id alone is ambiguous between transactions and
    /// documents.
    /// </summary>
    public string LeftKind { get; set; } = "";
    public long RightId { get; set; }
    public string RightKind { get; set; } = "";

    /// <summary>proposed = detected, awaiting a decision; confirmed; dismissed.</summary>
    public string Status { get; set; } = "proposed";

    /// <summary>How strongly the two were matched.</summary>
    public double Score { get; set; }

    /// <summary>Why it was proposed — shown beside it, since the amount alone is a shrug.</summary>
    public string Reason { get; set; } = "";

    /// <summary>Seconds between the two dates, for the receipt that said 11:40 and the charge at 14:00.</summary>
    public int SecondsApart { get; set; }

    /// <summary>Difference in amount between the two.</summary>
    public decimal AmountDelta { get; set; }

    public DateTime DetectedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// Null while the link is still proposed.
    /// </summary>
    public DateTime? DecidedAt { get; set; }

    public string GapDisplay
    {
        get
        {
            var s = SecondsApart;
            // Negative values also fall in this branch and print as seconds.
            if (s < 60) return s == 0 ? "same second" : s == 1 ? "1 second apart" : $"{s} seconds apart";
            // 60 to 119 seconds reads as one minute, so the plural wording starts at two.
            if (s < 120) return "1 minute apart";
            // Whole units only, by integer division: 7,199 seconds shows "1 hour(s) apart", and
            // 150 seconds shows "2 minutes apart".
            return s < 3600 ? $"{s / 60} minutes apart" : $"{s / 3600} hour(s) apart";
        }
    }

    /// <summary>
    /// Status values are compared exactly, so case or spelling variants match neither property.
    /// </summary>
    public bool IsProposed  => Status == "proposed";
    public bool IsConfirmed => Status == "confirmed";
}

/// <summary>
/// One field you have personally looked at against the scan, and said is right.
/// Not a reading of the pixels — a decision that it is right.
/// </summary>
public class FieldVerification
{
    public long Id { get; set; }
    public long DocId { get; set; }
    public string DocKind { get; set; } = "";
    public string Field { get; set; } = "";
    public DateTime VerifiedAt { get; set; } = DateTime.Now;
}

/// <summary>
/// The fields a person can attest to, in the order they are reviewed.
/// </summary>
public static class ProofFields
{
    /// <summary>
    /// Arrays are shared and writable; changing an element changes it for every caller.
    /// </summary>
    public static readonly string[] Receipt   = { "Store", "Date", "Total", "Tax", "Payment" };
    public static readonly string[] Income    = { "Source", "Date", "Net", "Gross" };
    public static readonly string[] Statement = { "Institution", "Period", "Account", "Balance" };

    /// <summary>
    /// Any kind other than "Income" or "Statement", including an empty one, gets the receipt
    /// fields.
    /// </summary>
    public static string[] For(string docKind) => docKind switch
    {
        "Income"    => Income,
        "Statement" => Statement,
        _           => Receipt
    };
}
