using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CynoVo.Data;
using CynoVo.Services.Banking;

namespace CynoVo.Services.Security;

/// <summary>Records each consent decision the user makes, as a history of grants and
/// withdrawals.</summary>
/// <remarks>
/// <para><b>Serialised into one <c>settings</c> row, not a table.</b> The ledger is a
/// handful of rows — grants and withdrawals, both kept for the audit they exist to
/// provide. Malformed JSON reads as an <em>empty ledger</em>, never as a consent.</para>
/// </remarks>
public static class ConsentLedger
{
    /// <summary>
    /// One settings row holds the whole ledger as a JSON array; All and Record are the only readers
    /// and writers of it.
    /// </summary>
    private const string SettingKey = "Consent.Ledger";

    /// <summary>
    /// Cap on kept records. The newest 200 survive, so each purpose's latest record stays unless
    /// one purpose alone fills the cap.
    /// </summary>
    private const int MaxRecords = 200;

    /// <summary>Reading the account names, balances and transaction history of a bank
    /// the user chooses to connect.</summary>
    public const string BankConnection = "bank-connection";

    /// <summary>Uploading transaction rows to the cloud copy.</summary>
    public const string CloudBackup = "cloud-backup";

    /// <summary>The wording shown and the version it carries, keyed by purpose.</summary>
    /// <remarks>
    /// Versioned separately from the schema: when the wording changes, bumping the
    /// version here is what makes <see cref="ConsentRecord.IsCurrent"/> false for an
    /// agreement to terms that are no longer what the sheet showed.
    /// </remarks>
    public static readonly Dictionary<string, (int Version, string Wording)> Wording = new()
    {
        [BankConnection] =
            (1, "Connecting a bank lets Plaid, on your instruction, read the account names, " +
                "balances and transaction history of the accounts you choose, and send them " +
                "to this app. You will sign in to your bank on Plaid's own page — this app " +
                "never sees those credentials, and cannot move money. Only the 'transactions' " +
                "product is requested. Nothing already in this app is sent anywhere. You can " +
                "disconnect at any time in Settings ▸ Banks, which revokes the connection at " +
                "Plaid rather than only here."),
        [CloudBackup] =
            (1, "Keeping a copy in Soldeto Command means the record of each transaction — " +
                "when, how much, who to, and what category — is stored on our servers so it " +
                "survives losing this computer. Your documents are not: no receipt image, no " +
                "scanned text, no statement, no line items, no account or card numbers. You " +
                "can turn this off and delete the copy at any time."),
    };

    /// <summary>Every record kept, oldest first. A withdrawal is a
    /// <i>record</i> rather than an edit to an earlier one, so the history is the
    /// whole answer.</summary>
    /// <remarks>
    /// <para>Absent key, empty string and malformed JSON all mean <i>no
    /// records</i>: a ledger that cannot be read is not evidence of consent, and
    /// throwing would turn a corrupt <c>settings</c> row into an app that will not
    /// start.</para>
    /// </remarks>
    public static IReadOnlyList<ConsentRecord> All(Db db)
    {
        string raw = db.GetSetting(SettingKey, "");
        // Absent key and blank text both end here, before the parser sees them.
        if (string.IsNullOrWhiteSpace(raw)) return [];
        try
        {
            // A literal JSON null deserialises to null, and that also reads as no records.
            return JsonSerializer.Deserialize<List<ConsentRecord>>(raw) ?? [];
        }
        catch (JsonException)
        {
            // Unreadable is "no evidence", not a thrown error.
            return [];
        }
    }

    /// <summary>The record that <em>currently</em> governs <paramref name="purpose"/>,
    /// or <c>null</c> if there has never been one — which is <i>not</i> the same
    /// answer as "no" (see <see cref="ConsentRecord"/>).</summary>
    public static ConsentRecord? Latest(Db db, string purpose)
        => All(db)
            .Where(c => c.Purpose == purpose)
            .OrderByDescending(c => c.At)
            .FirstOrDefault();

    /// <summary>True only for an unwithdrawn grant <em>of the wording currently
    /// shown</em> — see <see cref="ConsentRecord.IsCurrent"/>.</summary>
    public static bool HasConsent(Db db, string purpose)
    {
        // The version currently shown for this purpose, from the same table
        // Record uses.
        int current = Wording.TryGetValue(purpose, out var w) ? w.Version : 1;
        // Never asked means no consent. IsCurrent compares the record against the version shown
        // now, so a grant made under older wording does not count.
        return Latest(db, purpose)?.IsCurrent(current) ?? false;
    }

    /// <summary>Records one decision, as a new row (an earlier one is never
    /// rewritten — see <see cref="ConsentRecord"/> for why the history is the answer).
    /// Returns it, so a caller can trace what it wrote without re-reading the
    /// ledger.</summary>
    /// <remarks>
    /// Once the ledger exceeds its cap, the oldest records are dropped.
    /// </remarks>
    public static ConsentRecord Record(Db db, string purpose, bool granted)
    {
        // The version and wording are resolved from the same table HasConsent
        // later checks against; an unknown purpose gets version 1 and no wording.
        int version = Wording.TryGetValue(purpose, out var known) ? known.Version : 1;
        // When the purpose is unknown, TryGetValue leaves the default tuple, whose Wording is
        // null. The stored wording is then empty rather than null.
        string wording = known.Wording ?? "";
        // The timestamp is UTC, so Latest orders by it the same way whatever time zone the machine
        // is in.
        var artifact = new ConsentRecord(purpose, version, granted, DateTime.UtcNow, wording);

        // This is a read, append and rewrite of the whole row. A row that could not be read
        // becomes a ledger holding only this record.
        var all = All(db).ToList();
        all.Add(artifact);
        // Example: 200 stored plus this one is 201, so TakeLast drops the single oldest and keeps
        // 200 with this record last.
        if (all.Count > MaxRecords)
            all = [.. all.TakeLast(MaxRecords)];

        db.SetSetting(SettingKey, JsonSerializer.Serialize(all));
        return artifact;
    }

    /// <summary>Withdraws consent previously given, as a <em>new record with
    /// granted: false</em> — never an edit to the one being withdrawn. A thin
    /// convenience over <see cref="Record"/>, not a separate code path.</summary>
    public static ConsentRecord Withdraw(Db db, string purpose) => Record(db, purpose, granted: false);

    /// <summary>A short human sentence about the <em>current</em> state of one
    /// purpose's consent, for a settings row's status line.</summary>
    public static string Describe(Db db, string purpose)
    {
        // A null record means never asked. A withdrawal has its own wording, so the two are kept
        // apart.
        var latest = Latest(db, purpose);
        if (latest is null)
            return "Not asked yet.";
        // At is stored in UTC and shown in local time, so the date can differ from the UTC day
        // near midnight.
        return latest.Granted
            ? $"Agreed {latest.At.ToLocalTime():MMM d, yyyy}."
            : $"Withdrawn {latest.At.ToLocalTime():MMM d, yyyy}.";
    }
}
