using System.Text.Json;
using CynoVo.Data;

namespace CynoVo.Services.Security;

/// <summary>
/// A record of what a person agreed to, of which version of the wording
/// they agreed to, and of whether they have since withdrawn it.
/// </summary>
public sealed record ConsentRecord(
    string Purpose, int Version, bool Granted, DateTime At, string WordingShown)
{
    /// <summary>True if this agreement still stands and is to the current version.</summary>
    public bool IsCurrent(int currentVersion)
        => Granted && Version >= currentVersion;
}

/// <summary>
/// Acts as the front door to the data: asks before connecting a bank, asks before sending anything to a
/// third party, offers an export at any moment, and erases on request — including at Plaid, which is what
/// reaches the bank's data.
/// </summary>
public static class ConsentLedger
{
    /// <summary>
    /// The whole ledger lives under this one setting as a single JSON list, so every write rewrites
    /// it entirely.
    /// </summary>
    private const string SettingKey = "Consent.Ledger";

    public const string BankConnection = "bank-connection";
    public const string CloudBackup = "cloud-backup";
    public const string PriceWatchdog = "price-watchdog";

    /// <summary>
    /// The wording each purpose has been agreed to, and the version of that wording. A prompt shows this text; a
    /// record stores the version, so a later change to what a purpose means is visible against what was agreed.
    /// Making them one table is what stops a dialog and a record drifting apart.
    /// </summary>
    public static readonly Dictionary<string, (int Version, string Wording)> Wording = new()
    {
        [BankConnection] = (1,
            "Connecting a bank lets Plaid, on your instruction, read the account names, balances and " +
            "transaction history of the accounts you choose, and send them to this app. You will sign in to " +
            "your bank on Plaid's own page — this app never sees those credentials, and cannot move money. " +
            "Only the 'transactions' product is requested. Nothing already in this app is sent anywhere. You " +
            "can disconnect at any time in Settings ▸ Banks, which revokes the connection at Plaid rather than " +
            "only here."),

        [CloudBackup] = (1,
            "Keeping a copy in Soldeto Command means the record of each transaction — when, how much, who " +
            "to, and what category — is stored on our servers so it survives losing this computer. Your " +
            "documents are not: no receipt image, no scanned text, no statement, no line items, no account or " +
            "card numbers. You can turn this off and delete the copy at any time."),

        [PriceWatchdog] = (1,
            "Joining the Watchdog Program sends the prices on your receipts to Soldeto Command headquarters: " +
            "for each line, the store, your area (the first three digits of your ZIP code and your state), the " +
            "date, the hour, the item, its size and its price. They are combined with other members' prices to " +
            "find unfair and changing prices, and to report back to you. Your name, email, card, payment " +
            "method, receipt photo, receipt total and everything else in your books are never sent. Your prices " +
            "are kept under a random member number rather than your account; the link between the two is kept " +
            "only so you can be removed completely. Anything shared outside Soldeto Command is only ever " +
            "totals from five or more shoppers. You can leave at any time, and everything you sent will be " +
            "deleted.")
    };

    /// <summary>
    /// An empty or unparseable setting reads as no records at all, so consent then counts as never
    /// given. The next Record call writes a list holding only its new row over the unreadable text.
    /// </summary>
    public static IReadOnlyList<ConsentRecord> All(Db db)
    {
        var raw = db.GetSetting(SettingKey, "");
        if (string.IsNullOrWhiteSpace(raw)) return [];
        try { return JsonSerializer.Deserialize<List<ConsentRecord>>(raw) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Newest by timestamp wins. The ordering is stable, so when two rows share a timestamp, the
    /// one stored earlier is returned.
    /// </summary>
    public static ConsentRecord? Latest(Db db, string purpose)
        => All(db).Where(c => c.Purpose == purpose).OrderByDescending(c => c.At).FirstOrDefault();

    public static bool HasConsent(Db db, string purpose)
    {
        // A purpose missing from Wording is judged against version 1.
        var version = Wording.TryGetValue(purpose, out var w) ? w.Version : 1;
        // Raising a purpose's version in Wording, say from 1 to 2, makes every earlier grant stop
        // counting until the person agrees again.
        return Latest(db, purpose) is { } c && c.IsCurrent(version);
    }

    /// <summary>
    /// Records a consent event. Never rewrites history — a withdrawal is a new row, so the
    /// ledger still shows that the person once agreed and when they stopped.
    /// </summary>
    public static ConsentRecord Record(Db db, string purpose, bool granted)
    {
        // A purpose missing from Wording is stored as version 1 with empty wording.
        var (version, wording) = Wording.TryGetValue(purpose, out var w) ? w : (1, "");
        var record = new ConsentRecord(purpose, version, granted, DateTime.UtcNow, wording);
        var all = All(db).ToList();
        all.Add(record);
        // Only the newest 200 rows are kept. Adding the 201st drops the oldest, so the earliest
        // grants and withdrawals fall out of the history.
        if (all.Count > 200) all = all.TakeLast(200).ToList();
        db.SetSetting(SettingKey, JsonSerializer.Serialize(all));
        return record;
    }

    public static ConsentRecord Withdraw(Db db, string purpose) => Record(db, purpose, false);

    /// <summary>A human reading of the current state, for the settings screen.</summary>
    public static string Describe(Db db, string purpose)
    {
        // This reads the latest row without comparing versions, so it can say "Agreed" while
        // HasConsent is false.
        var c = Latest(db, purpose);
        if (c == null) return "Not asked yet.";
        return c.Granted
            ? $"Agreed {c.At.ToLocalTime():MMM d, yyyy}."
            : $"Withdrawn {c.At.ToLocalTime():MMM d, yyyy}.";
    }
}
