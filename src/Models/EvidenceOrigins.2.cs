namespace CynoVo.Models;

/// <summary>
/// Whispers-app.md §3.16 — where a figure came from. The app prefers the origin that ranks higher, and a
/// figure found twice in the same place is one finding carried by two imports, not two findings.
/// </summary>
public static class EvidenceOrigins
{
    /// <summary>How much one origin counts for against another. A scanned document counts least, a
    /// figure the user typed a little more, a statement is a whole document, and the bank's own feed
    /// is what happened.</summary>
    public static int Rank(EvidenceOrigin origin) => origin switch
    {
        EvidenceOrigin.Bank => 3,
        EvidenceOrigin.Statement => 2,
        EvidenceOrigin.Manual => 1,
        _ => 0
    };

    /// <summary>What the user is shown behind the figure — "From your bank", not a mechanism at the
    /// back of the screen. Whispers-app.md §3.16.</summary>
    public static string Label(EvidenceOrigin origin) => origin switch
    {
        EvidenceOrigin.Bank => "From your bank",
        EvidenceOrigin.Statement => "From a statement",
        EvidenceOrigin.Manual => "Entered by hand",
        _ => "Scanned document"
    };

    /// <summary>
    /// An unranked origin, a scanned document included, gets the receipt icon.
    /// </summary>
    public static string Icon(EvidenceOrigin origin) => origin switch
    {
        EvidenceOrigin.Bank => "🏦",
        EvidenceOrigin.Statement => "📄",
        EvidenceOrigin.Manual => "✍️",
        _ => "🧾"
    };

    /// <summary>
    /// What the origin speaks of, in the same words Whispers-app.md §3.16's suggestion paragraph uses
    /// for the figure it offers — "the scanned document", "the row from your bank", "the statement
    /// line", "the entry you typed" — with no article in front, so a sentence can carry it on its own.
    /// </summary>
    public static string Carrier(EvidenceOrigin origin) => origin switch
    {
        EvidenceOrigin.Bank => "the row from your bank",
        EvidenceOrigin.Statement => "the statement line",
        EvidenceOrigin.Manual => "the entry you typed",
        _ => "the scanned document"
    };

    /// <summary>The origin a piece of the ledger speaks for: Plaid's own feed is the bank, a brokerage
    /// or crypto statement row is exactly what the file printed, a typed-in figure is a manual one, and
    /// the two first-class document sources the ledger keeps of its own (<see cref="LedgerSource.Pdf"/>,
    /// <see cref="LedgerSource.Csv"/>) are a statement file all the same.</summary>
    public static EvidenceOrigin ForLedgerSource(LedgerSource source) => source switch
    {
        LedgerSource.Plaid => EvidenceOrigin.Bank,
        LedgerSource.Csv or LedgerSource.Pdf or LedgerSource.Statement => EvidenceOrigin.Statement,
        _ => EvidenceOrigin.Manual
    };
}
