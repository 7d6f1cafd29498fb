using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using CynoVo.Services.Security;

namespace CynoVo.Services.Watchdog;

/// <summary>One 3-digit Zip3 area and its two-letter state: the Watchdog Program's geography.</summary>
public sealed record WatchdogArea(string Zip3, string State)
{
    /// <summary>Exactly 3 digits and a known state.</summary>
    public bool IsValid =>
        Regex.IsMatch(Zip3 ?? "", @"^\d{3}$") && WatchdogStates.IsKnown(State);
}

/// <summary>Why the Watchdog Program refused, derived from the server's answer.</summary>
public enum WatchdogRefusal
{
    /// <summary>
    /// Refused tests for NotSetUp before any message prefix, so a 406 or a PGRST106 or PGRST202
    /// code lands here whatever the message says.
    /// </summary>
    NotSetUp,     // the server has no Watchdog schema or function yet
    SignedOut,    // no signed-in Command account (watchdog_signed_out)
    NotMember,    // that account is not a member of the Watchdog Program (watchdog_not_member)
    Blocked,      // the membership is blocked (watchdog_blocked)
    DailyCap,     // the customer's daily line limit (watchdog_daily_cap)
    MailboxFull,  // the central mailbox is full right now (watchdog_full)
    Other,        // anything else — see the message
}

/// <summary>A refusal from the Watchdog mailbox, with its reason and a message fit to show the customer.</summary>
public sealed class WatchdogException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so a handler for that type also catches every
    /// refusal.
    /// </summary>
    public WatchdogException(WatchdogRefusal refusal, string message) : base(message)
    {
        Refusal = refusal;
    }

    public WatchdogRefusal Refusal { get; }
}

/// <summary>The member's standing as the server reports it: signed in, joined, blocked, and how many lines
/// have been heard from them today and in total.</summary>
public sealed record WatchdogServerStatus(
    bool SignedIn, bool Joined, string LineSalt, DateTime? JoinedAt,
    bool Blocked, int LinesToday, long LinesTotal, int DailyCap);

/// <summary>The server's answer to a submit: how many lines were stored, how many were already there (counted, not
/// stored) and, line by line, the ones refused and why.</summary>
public sealed record WatchdogSubmitResult(
    int Accepted, int Duplicates, IReadOnlyList<(int Index, string Reason)> Rejected);

/// <summary>One receipt line prepared for the mailbox: the store, the area, the day and the price details.
/// The JSON keys are the RPC's.</summary>
public sealed class WatchdogLine
{
    /// <summary>
    /// Chain and StoreOsm have no default, so an unset one is serialized as JSON null while the
    /// other strings go as empty.
    /// </summary>
    [JsonPropertyName("chain")] public string Chain { get; init; }
    [JsonPropertyName("store_osm")] public string StoreOsm { get; init; }
    [JsonPropertyName("zip3")] public string Zip3 { get; init; } = "";
    [JsonPropertyName("state")] public string State { get; init; } = "";
    [JsonPropertyName("bought_on")] public string BoughtOn { get; init; } = "";
    /// <summary>
    /// Null fields are written as JSON null, because the serializer runs with default options that
    /// don't skip them.
    /// </summary>
    [JsonPropertyName("bought_hour")] public int? BoughtHour { get; init; }
    [JsonPropertyName("item_text")] public string ItemText { get; init; } = "";
    /// <summary>
    /// Qty and UnitPrice aren't nullable, so an unset one goes as 0.
    /// </summary>
    [JsonPropertyName("qty")] public decimal Qty { get; init; }
    [JsonPropertyName("size_value")] public decimal? SizeValue { get; init; }
    [JsonPropertyName("size_unit")] public string? SizeUnit { get; init; }
    [JsonPropertyName("unit_price")] public decimal UnitPrice { get; init; }
    [JsonPropertyName("list_price")] public decimal? ListPrice { get; init; }
    [JsonPropertyName("on_sale")] public bool OnSale { get; init; }
    [JsonPropertyName("line_key")] public string LineKey { get; init; } = "";
}
