namespace CynoVo.Services.Banking;

/// <summary>
/// One wallet the catalog knows about, with the route that actually works for getting its money
/// into the ledger.
/// </summary>
public sealed record Wallet(string Name, string Icon, WalletAccess Access, string ExportPath, string Note)
{
    /// <summary>Header cells that identify this wallet's export file.</summary>
    public string[] ExportHeaders { get; init; } = [];

    /// <summary>Fragments that identify this wallet in a bank transaction description.</summary>
    public string[] DescriptionMarkers { get; init; } = [];

    /// <summary>
    /// Only BankLink counts as linkable, so ThroughYourBank wallets never appear among the ones Add
    /// wallet offers.
    /// </summary>
    public bool CanLink => Access == WalletAccess.BankLink;

    /// <summary>
    /// Any access value other than the two named falls through to the export-file route.
    /// </summary>
    public string AccessSummary => Access switch
    {
        WalletAccess.BankLink => "Connect it like a bank",
        WalletAccess.ThroughYourBank => "Already covered by your bank",
        _ => "Import its export file",
    };
}
