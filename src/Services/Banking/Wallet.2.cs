using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CynoVo.Models;
using Microsoft.Data.Sqlite;

namespace CynoVo.Services.Banking;

/// <summary>
/// One wallet the app knows how to talk to. Depending on its access it is connected like a bank,
/// already covered by the owner's bank, or brought in from its export file.
/// </summary>
public sealed record Wallet(
    string Name,
    string Icon,
    WalletAccess Access,
    string ExportPath,
    string Note)
{
    /// <summary>The column headers of the wallet's export file.</summary>
    public string[] ExportHeaders { get; init; } = Array.Empty<string>();

    /// <summary>
    /// What a wallet writes on the bank statement when an outgoing payment was funded from it,
    /// so the payment can be found from the account that paid for it.
    /// </summary>
    public string[] DescriptionMarkers { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Only BankLink counts as linkable; a wallet already covered by the bank returns false too.
    /// </summary>
    public bool CanLink => Access == WalletAccess.BankLink;

    /// <summary>
    /// Any access other than BankLink or ThroughYourBank falls to the import text, so a
    /// WalletAccess value without its own arm is described as an export-file import.
    /// </summary>
    public string AccessSummary => Access switch
    {
        WalletAccess.BankLink => "Connect it like a bank",
        WalletAccess.ThroughYourBank => "Already covered by your bank",
        _ => "Import its export file"
    };
}
