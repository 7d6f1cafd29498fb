using System;

namespace CynoVo.Models;

/// <summary>
/// A link between two vault documents that detection has proposed — usually a receipt and the
/// statement line it was paid with.
///
/// Detection never decides on its own. A wrong link silently removes a genuine transaction from
/// view, which in an audit is indistinguishable from having deleted it. So a link sits as
/// <c>proposed</c> until someone confirms it, and only confirmed links take effect.
/// </summary>
public class DocumentLink
{
    public long Id { get; set; }
    public string LeftKind { get; set; } = "";
    public long LeftId { get; set; }
    public string RightKind { get; set; } = "";
    public long RightId { get; set; }

    /// <summary>proposed | confirmed | dismissed</summary>
    public string Status { get; set; } = "proposed";

    /// <summary>How the pair was identified, so a wrong link can be traced to the signal that
    /// produced it.</summary>
    public string Reason { get; set; } = "";
    public double Score { get; set; }

    /// <summary>Seconds between the two clear-date timestamps, for display.</summary>
    public int SecondsApart { get; set; }

    /// <summary>Difference between the two amounts (zero when exact).</summary>
    public decimal AmountDelta { get; set; }

    public DateTime DetectedAt { get; set; } = DateTime.Now;
    public DateTime? DecidedAt { get; set; }

    /// <summary>
    /// Status is compared as an exact, case-sensitive string, so only "confirmed" takes effect.
    /// </summary>
    public bool IsConfirmed => Status == "confirmed";
    public bool IsProposed => Status == "proposed";

    /// <summary>
    /// Minutes and hours are truncated: 119 seconds reads "1 minute apart", 150 reads "2 minutes
    /// apart", 7199 reads "1 hour(s) apart".
    /// </summary>
    public string GapDisplay =>
        SecondsApart == 0 ? "same second"
      : SecondsApart == 1 ? "1 second apart"
      : SecondsApart < 60 ? $"{SecondsApart} seconds apart"
      : SecondsApart < 120 ? "1 minute apart"
      : SecondsApart < 3600 ? $"{SecondsApart / 60} minutes apart"
      : $"{SecondsApart / 3600} hour(s) apart";
}

/// <summary>
/// A confirmation that a person has looked at one field of a document and agrees with what was
/// read from it. Stored against the field, so correcting the amount does not carry
/// "Date: verified" with it.
/// </summary>
public class FieldVerification
{
    public long Id { get; set; }
    public string DocKind { get; set; } = "";
    public long DocId { get; set; }
    /// <summary>
    /// One row per field, so correcting one field leaves the others' verifications untouched.
    /// </summary>
    public string Field { get; set; } = "";
    public DateTime VerifiedAt { get; set; } = DateTime.Now;
}

/// <summary>Which fields count as evidence, by document type — kept in one place so the fraction
/// in the proof bar can never disagree with the checklist it summarises.</summary>
public static class ProofFields
{
    public static readonly string[] Receipt = ["Store", "Date", "Total", "Tax", "Payment"];
    public static readonly string[] Income = ["Source", "Date", "Net", "Gross"];
    public static readonly string[] Statement = ["Institution", "Period", "Account", "Balance"];

    /// <summary>
    /// Any kind other than Income or Statement, including null, is checked against the receipt
    /// fields.
    /// </summary>
    public static string[] For(string docKind) => docKind switch
    {
        "Income" => Income,
        "Statement" => Statement,
        _ => Receipt,
    };
}
