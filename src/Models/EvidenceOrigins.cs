namespace CynoVo.Models;

/// <summary>
/// How far each origin of evidence is trusted, and how it is shown.
/// </summary>
public static class EvidenceOrigins
{
    /// <summary>How far to trust it. Higher wins a disagreement.</summary>
    /// <remarks>
    /// A bank's own records rank highest, then a statement, then a hand
    /// entry; a scan ranks lowest.
    /// </remarks>
    public static int Rank(EvidenceOrigin origin) => origin switch
    {
        EvidenceOrigin.Bank => 3,
        EvidenceOrigin.Statement => 2,
        EvidenceOrigin.Manual => 1,
        _ => 0,
    };

    /// <summary>What to call it when showing the user where a figure came from.</summary>
    public static string Label(EvidenceOrigin origin) => origin switch
    {
        EvidenceOrigin.Bank => "From your bank",
        EvidenceOrigin.Statement => "From a statement",
        EvidenceOrigin.Manual => "Entered by hand",
        _ => "Scanned document",
    };

    /// <summary>
    /// Every origin other than Bank, Statement and Manual, Scan included, falls to the receipt
    /// glyph. This matches the default arm of Label, Carrier and Rank, where such an origin ranks
    /// lowest at 0. A member added to EvidenceOrigin shows and ranks as a scan in all four switches
    /// until each gains an arm.
    /// </summary>
    public static string Icon(EvidenceOrigin origin) => origin switch
    {
        EvidenceOrigin.Bank => "🏦",
        EvidenceOrigin.Statement => "📄",
        EvidenceOrigin.Manual => "✍️",
        _ => "🧾",
    };

    /// <summary>The row that carries this kind of reading.</summary>
    public static string Carrier(EvidenceOrigin origin) => origin switch
    {
        EvidenceOrigin.Bank => "the row from your bank",
        EvidenceOrigin.Statement => "the statement line",
        EvidenceOrigin.Manual => "the entry you typed",
        _ => "the scanned document",
    };

    /// <summary>
    /// How a ledger row's provenance maps onto the trust order: a Plaid row is
    /// <see cref="EvidenceOrigin.Bank"/>, an imported file is
    /// <see cref="EvidenceOrigin.Statement"/>, and anything else is
    /// <see cref="EvidenceOrigin.Manual"/>.
    /// </summary>
    public static EvidenceOrigin ForLedgerSource(LedgerSource source) => source switch
    {
        LedgerSource.Plaid => EvidenceOrigin.Bank,
        LedgerSource.Csv
            or LedgerSource.Pdf
            or LedgerSource.Statement => EvidenceOrigin.Statement,
        _ => EvidenceOrigin.Manual,
    };
}
