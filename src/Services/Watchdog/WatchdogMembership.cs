/*
 * Keeps this machine's Watchdog membership as plain strings in the database settings table, read
 * through Db.GetSetting with an empty-string default and written through Db.SetSetting. Save
 * writes the area, salt, join time and send-from date together, and Clear blanks every key, last
 * run included, before calling ClearWatchdogSent. The readers turn those strings back into an
 * area, dates or text, and a missing or blank value reads as empty. WatchdogRunReport turns one
 * run's counts into the short text that NoteRun can store.
 */
using System.Globalization;
using System.Linq;
using CynoVo.Data;
using CynoVo.Services.Security;

namespace CynoVo.Services.Watchdog;

/// <summary>
/// Whether this machine has joined the Watchdog, what area it reports for,
/// its line salt and the settings the background job reads. Everything lives
/// in the settings table of the program's database.
/// </summary>
public static class WatchdogMembership
{
    private const string Zip3Key = "Watchdog.Zip3";
    private const string StateKey = "Watchdog.State";
    private const string SaltKey = "Watchdog.LineSalt";
    private const string JoinedKey = "Watchdog.JoinedAt";
    private const string SendFromKey = "Watchdog.SendFrom";
    private const string LastRunKey = "Watchdog.LastRun";

    /// <summary>The send-from date used when earlier receipts are to be sent too.</summary>
    public static readonly DateTime Beginning = new(2000, 1, 1);

    /// <summary>
    /// Consent alone is not enough: the salt and join time must also be non-empty, so after Clear
    /// this returns false even if the consent is still recorded.
    /// </summary>
    public static bool IsMember(Db db)
        => ConsentLedger.HasConsent(db, "price-watchdog")
           && db.GetSetting(SaltKey, "").Length > 0
           && db.GetSetting(JoinedKey, "").Length > 0;

    public static WatchdogArea Area(Db db) => new(db.GetSetting(Zip3Key, ""), db.GetSetting(StateKey, ""));
    public static string LineSalt(Db db) => db.GetSetting(SaltKey, "");
    public static DateTime? JoinedAt(Db db) => Parse(db.GetSetting(JoinedKey, ""));
    /// <summary>
    /// Blank or unparseable text falls back to DateTime.Today.
    /// </summary>
    public static DateTime SendFrom(Db db) => Parse(db.GetSetting(SendFromKey, "")) ?? DateTime.Today;
    public static string LastRun(Db db) => db.GetSetting(LastRunKey, "");

    /// <summary>
    /// The time is local and in an invariant "MMM d, h:mm tt" form, followed by ": " and the
    /// summary.
    /// </summary>
    public static void NoteRun(Db db, string summary)
        => db.SetSetting(LastRunKey, DateTime.Now.ToString("MMM d, h:mm tt", CultureInfo.InvariantCulture) + ": " + summary);

    /// <summary>
    /// The first three digits of a typed five- or nine-digit ZIP, or null.
    /// </summary>
    public static string? Zip3Of(string? typedZip)
    {
        // Non-digits are stripped first, so "12345-6789" keeps nine digits and gives "123", while
        // four or six digits give null.
        var digits = new string((typedZip ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length is not (5 or 9)) return null;
        return digits[..3];
    }

    public static void Save(Db db, WatchdogArea area, string lineSalt, DateTime joinedAt, bool sendEarlierReceipts)
    {
        db.SetSetting(Zip3Key, area.Zip3);
        db.SetSetting(StateKey, area.State.ToUpperInvariant());
        db.SetSetting(SaltKey, lineSalt);
        // Stored as UTC in the round-trip "o" form, and Parse's RoundtripKind brings it back with
        // Kind Utc.
        db.SetSetting(JoinedKey, joinedAt.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        // No offset is written, so Parse reads this date back as an unspecified-kind time.
        db.SetSetting(SendFromKey, (sendEarlierReceipts ? Beginning : DateTime.Today).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
    }

    public static void Clear(Db db)
    {
        foreach (var key in new[] { Zip3Key, StateKey, SaltKey, JoinedKey, SendFromKey, LastRunKey })
            db.SetSetting(key, "");
        db.ClearWatchdogSent();
    }

    /// <summary>
    /// Empty or malformed text gives null.
    /// </summary>
    private static DateTime? Parse(string text)
        => DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : null;
}

/// <summary>What one run did.</summary>
public sealed record WatchdogRunReport(int Sent, int Duplicates, int Rejected, int Withheld, int LeftForLater, string? StoppedBecause)
{
    public string Summary
    {
        get
        {
            // The stop reason stands alone only when nothing was sent, found duplicate or
            // withheld; Rejected and LeftForLater do not count here.
            if (StoppedBecause is not null && Sent == 0 && Duplicates == 0 && Withheld == 0)
                return StoppedBecause;

            // With Sent 1200 and Withheld 2 under an en-US culture, this gives "1,200 line(s)
            // sent, 2 kept private."; LeftForLater never appears in it.
            var parts = new List<string> { $"{Sent:N0} line(s) sent" };
            if (Duplicates > 0) parts.Add($"{Duplicates:N0} already there");
            if (Withheld > 0) parts.Add($"{Withheld:N0} kept private");
            if (Rejected > 0) parts.Add($"{Rejected:N0} refused");
            var line = string.Join(", ", parts) + ".";
            return StoppedBecause is null ? line : line + " " + StoppedBecause;
        }
    }
}
