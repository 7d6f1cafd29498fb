/*
 * Keeps this install's local SQLite ledger in step with the signed-in account's copy on a REST
 * service. A run first asks the server whether it may start: through sync_begin, or, on a server
 * without that function, through a verdict worked out here from sync_status. It then pulls rows
 * newer than a stored sequence cursor and applies them in reference order. Last, it pushes rows
 * changed since a stored push timestamp, plus tombstones. Cursors, the bound account, claims,
 * errors and skipped or unsent reports all live in the Db settings table, so they carry over
 * between runs. Per-instance flags record which newer server functions are missing, so later calls
 * go straight to the older path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CynoVo.Data;
using CynoVo.Services.Security;
using Microsoft.Data.Sqlite;

namespace CynoVo.Services.Supabase;

/// <summary>
/// Moves your books (the ledger app's data) through the service: pulls rows this install has
/// not seen, then pushes its own.
///
///   * A row's primary key is a local implementation detail of SQLite. References travel as the
///     referenced row's uuid and are turned back into local ids on the way in; a row whose
///     referenced row has not arrived yet waits for a later pass of the same pull.
///   * A batch the server refuses because of one row is split in halves until that row is found.
///     Such rows stay on this computer and are reported, up to a small number per run.
/// </summary>
public partial class LedgerSync
{
    internal const string PushedAtSetting = "LedgerPushedAt";   // UTC high-water mark of the last push
    internal const string PulledSeqSetting = "LedgerPulledSeq";   // last server seq applied, per account
    internal const string AccountSetting = "LedgerSyncUserId";  // whose cursor the two above belong to.

    /// <summary>
    /// Holds "on" or "off"; an older install may still hold "daily", which MigrateLocalAutoSync
    /// rewrites. LocalAutoSyncOn and EffectiveAutoSync read it.
    /// </summary>
    internal const string AutoSyncSetting = "BooksAutoSync";
    internal const string TierSetting = "BooksTier";
    internal const string BannerDismissedSeqSetting = "BooksBannerDismissedSeq";
    /// <summary>
    /// Request attaches this header, carrying InstallId, to every call.
    /// </summary>
    public const string InstallHeader = "x-sync-install";
    internal const string AutoSyncedAtSetting = "LedgerAutoSyncedAt";
    internal const string LastSyncedAtSetting = "LedgerLastSyncedAt";
    internal const string LastErrorSetting = "LedgerLastError";
    internal const string LastErrorAtSetting = "LedgerLastErrorAt";
    /// <summary>
    /// Count of rows the last reported pull could not apply. SkippedRowsSetting holds up to 50 of
    /// them as "table:uuid"; Succeed writes both.
    /// </summary>
    internal const string SkippedCountSetting = "LedgerSkippedCount";
    /// <summary>
    /// A comma list of claim keys. PullSession.SaveClaims writes it, PushAsync clears it after a
    /// push, and LoadClaims reads it back on a first sync.
    /// </summary>
    internal const string ClaimedRowsSetting = "LedgerClaimedRows";
    internal const string ClaimedCategoriesSetting = "LedgerClaimedRows";
    internal const string ModeSetting = "BooksMode";
    internal const string SkippedRowsSetting = "LedgerSkippedRows";
    /// <summary>
    /// "1" while a local Auto Sync choice has not reached the account yet. While it is set,
    /// RememberAccountAutoSync does not overwrite the local value.
    /// </summary>
    internal const string AutoSyncPendingSetting = "BooksAutoSyncPending";
    internal const string UnsentCountSetting = "LedgerUnsentCount";
    internal const string UnsentRowsSetting = "LedgerUnsentRows";
    /// <summary>
    /// The unsent list is shared by every page of one push. SendIsolatingAsync throws once it holds
    /// more than this many rows, so the eleventh isolated row aborts the run.
    /// </summary>
    internal const int MaxUnsentPerRun = 10;

    /// <summary>
    /// Used as the pull page size, the push page size and the tombstone chunk size. A pull page
    /// shorter than this ends the pull loop.
    /// </summary>
    internal const int Page = 500;

    public const string UnreachableSentence = "Could not reach Soldeto Command.";
    public const string SessionEndedSentence = "Your sign-in on this computer has ended. Sign in again to keep your books syncing.";
    public const string DailyLimitSentence = "That is today's sync allowance used. It resets at midnight UTC — your books are safe on this device meanwhile.";
    public const string NeedsDatabaseUpdateSentence = "Soldeto Command needs a database update before your books can upload.";
    public const string AutoSyncOnSentence = "Auto Sync is on. Changes upload as you make them.";
    public const string AutoSyncOffSentence = "Auto Sync is off. Sync books now still works.";
    public const string NeedsProSentence = "Auto Sync is part of Pro. Press Sync to bring your books up to date on this device.";

    // Set once the server turns out not to have the newer functions; the older path is used from then on.
    private volatile bool _legacyBegin;
    /// <summary>
    /// Set by FetchAsync when sync_pull is missing. After that, pulls query sync_rows directly.
    /// </summary>
    private volatile bool _legacyPull;
    /// <summary>
    /// Set by PeekAsync when sync_peek is missing. No flag is ever cleared within an instance, and
    /// this one also makes ServerHasAutoSync report false.
    /// </summary>
    private volatile bool _legacyPeek;

    // 0 = not known yet, 1 = the server knows Auto Sync, -1 = it does not.
    private volatile int _autoSyncServer;

    private readonly Db _db;
    private readonly SupabaseAuth _auth;
    private readonly HttpClient _http;

    /// <summary>
    /// One client, with a 60-second timeout, shared by every instance built through the public
    /// constructor. Each request still sets its own connector option in Request.
    /// </summary>
    private static readonly HttpClient SharedHttp = GatedHttp.Client(Connector.BooksSend, TimeSpan.FromSeconds(60), null);

    public LedgerSync(Db db, SupabaseAuth auth) : this(db, auth, SharedHttp)
    {
    }

    /// <summary>
    /// Lets a caller supply the HttpClient. Files always gets its own FileSync built from the same
    /// Db and auth.
    /// </summary>
    internal LedgerSync(Db db, SupabaseAuth auth, HttpClient http)
    {
        _db = db;
        _auth = auth;
        _http = http;
        Files = new FileSync(db, auth);
    }

    /// <summary>The documents' sync, which follows a books run in Whole mode.</summary>
    internal FileSync Files { get; init; }

    /// <summary>
    /// Builds a new CloudSync on every read. Request reads it once per call.
    /// </summary>
    internal string InstallId => new CloudSync(_db, _auth).InstallId;

    public bool IsLegacyPeek => _legacyPeek;

    /// <summary>
    /// Null until a begin or peek answer has settled whether the server knows Auto Sync. Once the
    /// legacy peek flag is set, the answer is false whatever the other field says.
    /// </summary>
    public bool? ServerHasAutoSync
    {
        get
        {
            if (_legacyPeek) return false;
            return _autoSyncServer switch
            {
                1 => true,
                -1 => false,
                _ => (bool?)null,
            };
        }
    }

    internal void NoteServerHasAutoSync(bool has)
    {
        _autoSyncServer = has ? 1 : -1;
    }

    /// <summary>
    /// True only when the first row is a JSON object that has the property, even if its value is
    /// null. For example, "[]" yields a default element, so the result is false, and text that is
    /// not JSON also gives false.
    /// </summary>
    internal static bool HasColumn(string json, string column)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var row = FirstRow(doc.RootElement);
            return row.ValueKind == JsonValueKind.Object && row.TryGetProperty(column, out _);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    // ===================================================================
    // Status and peek
    // ===================================================================

    public async Task<Status?> ReadStatusAsync(CancellationToken ct = default)
    {
        // Network errors, cancellation, a blocked connector and bad JSON all become null here. Any
        // other exception reaches the caller.
        try
        {
            return await ReadStatusCoreAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ConnectionBlockedException or JsonException)
        {
            return null;
        }
    }

    private async Task<Status?> ReadStatusCoreAsync(CancellationToken ct)
    {
        // With no access token, returns null without contacting the server.
        var token = await _auth.GetAccessTokenAsync(ct);
        if (token == null) return null;

        // The Content-Profile and Accept-Profile headers pick the "finance" schema for the request
        // body and the response.
        using var request = Request(HttpMethod.Post, "rpc/sync_status", token, Connector.BooksReceive);
        request.Content = JsonContent.Create(new { });
        request.Content.Headers.Add("Content-Profile", "finance");
        request.Headers.Add("Accept-Profile", "finance");
        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode) return null;

        var status = ParseStatus(await response.Content.ReadAsStringAsync(ct));
        // Mode and tier are cached only when the answer carried a mode string. Otherwise the
        // previously cached values stay.
        if (status != null && status.ModeKnown)
        {
            _db.SetSetting(ModeSetting, ModeText(status.Mode));
            _db.SetSetting(TierSetting, status.Tier);
        }
        return status;
    }

    /// <summary>
    /// Missing fields fall back: tier to "free", counts to 0, changed_by to "". ParseMode turns an
    /// unknown or missing mode into Off, so ModeKnown records whether a mode string was actually
    /// present. Text that is not JSON throws JsonException.
    /// </summary>
    internal static Status? ParseStatus(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var row = FirstRow(doc.RootElement);
        if (row.ValueKind != JsonValueKind.Object) return null;
        return new Status(
            ParseMode(Text(row, "mode")),
            Text(row, "tier") ?? "free",
            Int64(row, "bytes_used") ?? 0,
            Int64(row, "bytes_limit") ?? 0,
            (int)(Int64(row, "file_count") ?? 0),
            Text(row, "changed_by") ?? "",
            Text(row, "auto_sync"),
            Int64(row, "latest_seq"),
            Text(row, "mode") != null,
            Int64(row, "latest_row_seq"),
            Int64(row, "latest_file_seq"),
            Time(row, "last_write_at"),
            Text(row, "last_write_install_id"),
            Text(row, "last_write_label"),
            Text(row, "last_write_platform"),
            Bool(row, "can_auto_sync"));
    }

    public async Task<PeekResult> PeekAsync(CancellationToken ct = default)
    {
        // Once the server is known to lack sync_peek, every later peek returns Legacy without a
        // request.
        if (_legacyPeek) return new PeekResult(PeekStatus.Legacy);
        if (!_auth.IsSignedIn) return new PeekResult(PeekStatus.SignedOut);

        try
        {
            var token = await _auth.GetAccessTokenAsync(ct);
            if (token == null || _auth.User == null)
            {
                // A null token while still signed in counts as a transient failure, not a
                // sign-out.
                return new PeekResult(_auth.IsSignedIn ? PeekStatus.Failed : PeekStatus.SignedOut);
            }

            using var request = Request(HttpMethod.Post, "rpc/sync_peek", token, Connector.BooksReceive);
            request.Content = JsonContent.Create(new { p_install_id = InstallId });
            request.Content.Headers.Add("Content-Profile", "finance");
            request.Headers.Add("Accept-Profile", "finance");
            using var response = await _http.SendAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);

            // This is checked before the success check because a 404 is both a failure and a sign
            // of the missing function. That case switches the instance to legacy peeks for good.
            if (IsMissingFunction((int)response.StatusCode, body))
            {
                _legacyPeek = true;
                NoteServerHasAutoSync(false);
                return new PeekResult(PeekStatus.Legacy);
            }
            if (!response.IsSuccessStatusCode) return new PeekResult(PeekStatus.Failed);

            var answer = ParsePeek(body);
            if (answer == null) return new PeekResult(PeekStatus.Failed);

            // Any parsed answer from sync_peek proves that the server knows Auto Sync.
            NoteServerHasAutoSync(true);
            // A throttled answer goes back to the caller, but none of its mode, tier or Auto Sync
            // values are written to settings.
            if (!answer.Throttled)
            {
                RememberPeek(_db, answer);
            }
            return new PeekResult(PeekStatus.Answered, answer);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ConnectionBlockedException or JsonException)
        {
            return new PeekResult(PeekStatus.Failed);
        }
    }

    /// <summary>
    /// Unlike ParseStatus, missing sequence numbers become 0 here, and missing can_auto_sync or
    /// throttled become false.
    /// </summary>
    internal static PeekAnswer? ParsePeek(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var row = FirstRow(doc.RootElement);
        if (row.ValueKind != JsonValueKind.Object) return null;
        return new PeekAnswer(
            Int64(row, "latest_row_seq") ?? 0,
            Int64(row, "latest_file_seq") ?? 0,
            Time(row, "last_write_at"),
            Text(row, "last_write_install_id"),
            Text(row, "last_write_label"),
            Text(row, "last_write_platform"),
            ParseMode(Text(row, "mode")),
            Text(row, "mode") != null,
            Text(row, "auto_sync"),
            Text(row, "tier"),
            Bool(row, "can_auto_sync") ?? false,
            Bool(row, "throttled") ?? false);
    }

    /// <summary>
    /// Mode is written only if it was present, and tier only if it is non-empty.
    /// RememberAccountAutoSync falls back to the cached tier when the answer carried none.
    /// </summary>
    internal static void RememberPeek(Db db, PeekAnswer answer)
    {
        if (answer.ModeKnown)
        {
            db.SetSetting(ModeSetting, ModeText(answer.Mode));
        }
        if (!string.IsNullOrEmpty(answer.Tier))
        {
            db.SetSetting(TierSetting, answer.Tier);
        }
        RememberAccountAutoSync(db, answer.AutoSync, answer.Tier);
    }

    // ===================================================================
    // Account settings
    // ===================================================================

    public async Task<ModeSave> SetModeAsync(SyncMode mode, CancellationToken ct = default)
    {
        // SignInFirst chooses between the ended-session sentence and a plain prompt.
        if (!_auth.IsSignedIn) return new ModeSave(false, SignInFirst);

        try
        {
            var token = await _auth.GetAccessTokenAsync(ct);
            if (token == null || _auth.User == null)
            {
                return new ModeSave(false, _auth.IsSignedIn ? UnreachableSentence : SignInFirst);
            }

            // An upsert keyed on user_id merges into any existing row. return=minimal asks for no
            // body back.
            using var request = Request(HttpMethod.Post, "sync_settings?on_conflict=user_id", token, Connector.BooksSend);
            request.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
            request.Content = JsonContent.Create(new[]
            {
                new
                {
                    user_id = _auth.User.Id,
                    mode = ModeText(mode),
                    changed_by = Environment.MachineName,
                    updated_at = DateTimeOffset.UtcNow.ToString("O"),
                },
            });
            request.Content.Headers.Add("Content-Profile", "finance");
            using var response = await _http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                return new ModeSave(false, $"Could not save that ({(int)response.StatusCode}).");
            }
        }
        catch (ConnectionBlockedException ex)
        {
            return new ModeSave(false, ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new ModeSave(false, UnreachableSentence);
        }

        // The local mode is written only after the server accepted the change; every failure path
        // returns before this line.
        _db.SetSetting(ModeSetting, ModeText(mode));
        var message = mode switch
        {
            SyncMode.Off => "Sync is off. Your books stay on this computer.",
            SyncMode.Records => "Your records will sync. Documents stay on the device that holds them.",
            _ => "Everything syncs, documents included.",
        };
        return new ModeSave(true, message);
    }

    public async Task<AutoSyncSave> SetAutoSyncAsync(bool on, CancellationToken ct = default)
    {
        var value = on ? "on" : "off";
        // The local choice is stored before any network work, so it stands even if the upload
        // fails or the user is signed out.
        _db.SetSetting(AutoSyncSetting, value);
        if (!_auth.IsSignedIn) return new AutoSyncSave(false, SignInFirst);

        try
        {
            var token = await _auth.GetAccessTokenAsync(ct);
            if (token == null || _auth.User == null)
            {
                return _auth.IsSignedIn ? KeptLocally(UnreachableSentence) : new AutoSyncSave(false, SignInFirst);
            }

            // A 2xx status clears the pending flag. A missing-column error also clears it, because
            // the account cannot hold the value. Any other status, or an exception, sets the flag
            // through KeptLocally.
            var (status, body) = await UpsertAutoSyncAsync(token, _auth.User.Id, value, ct);
            if (status >= 200 && status < 300)
            {
                _db.SetSetting(AutoSyncPendingSetting, "");
                return new AutoSyncSave(true, on ? AutoSyncOnSentence : AutoSyncOffSentence);
            }
            if (IsMissingColumn(status, body))
            {
                // The account has nowhere to keep the choice; this computer's copy is all there is.
                _db.SetSetting(AutoSyncPendingSetting, "");
                // SavedToAccount is false here and the message is empty.
                return new AutoSyncSave(false, "");
            }
            return KeptLocally($"Could not save that to your account ({status}).");
        }
        catch (ConnectionBlockedException ex)
        {
            return KeptLocally(ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return KeptLocally(UnreachableSentence);
        }
    }

    /// <summary>
    /// Setting the flag to "1" stops account values from overwriting this choice until a later save
    /// succeeds.
    /// </summary>
    private AutoSyncSave KeptLocally(string why)
    {
        _db.SetSetting(AutoSyncPendingSetting, "1");
        return new AutoSyncSave(false, why + " It is kept on this computer and goes to your account at the next sync.");
    }

    /// <summary>
    /// Only a failed "on" that hits IsOldAutoSyncCheck is retried, once, as "daily". The second
    /// status and body are what the caller sees.
    /// </summary>
    private async Task<(int, string)> UpsertAutoSyncAsync(string token, string userId, string value, CancellationToken ct)
    {
        var (status, body) = await SendAutoSyncAsync(token, userId, value, ct);
        // An older server only accepts "daily" for an enabled Auto Sync.
        if (value == "on" && IsOldAutoSyncCheck(status, body))
        {
            (status, body) = await SendAutoSyncAsync(token, userId, "daily", ct);
        }
        return (status, body);
    }

    private async Task<(int, string)> SendAutoSyncAsync(string token, string userId, string value, CancellationToken ct)
    {
        using var request = Request(HttpMethod.Post, "sync_settings?on_conflict=user_id", token, Connector.BooksSend);
        request.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
        request.Content = JsonContent.Create(new[]
        {
            new { user_id = userId, auto_sync = value, updated_at = SyncClock.Stamp(DateTimeOffset.UtcNow) },
        });
        request.Content.Headers.Add("Content-Profile", "finance");
        using var response = await _http.SendAsync(request, ct);
        var status = (int)response.StatusCode;
        // The body is read only on failure, so a success always returns an empty body.
        var body = response.IsSuccessStatusCode ? "" : await response.Content.ReadAsStringAsync(ct);
        return (status, body);
    }

    public static bool IsOldAutoSyncCheck(int status, string body)
    {
        // Only a 400 whose JSON error code is exactly this value counts.
        return status == 400 && ErrorCode(body) == "23514";
    }

    public void RememberAccountAutoSync(string? accountValue, string? tier = null)
    {
        RememberAccountAutoSync(_db, accountValue, tier);
    }

    /// <summary>
    /// The account value is ignored while a local choice is still pending upload.
    /// </summary>
    internal static void RememberAccountAutoSync(Db db, string? accountValue, string? tier = null)
    {
        // A choice made here that has not reached the account yet outranks the account's.
        if (db.GetSetting(AutoSyncPendingSetting, "") == "1") return;

        // An empty or null tier argument falls back to the cached tier.
        var value = NormaliseAutoSync(accountValue, string.IsNullOrEmpty(tier) ? db.GetSetting(TierSetting, "") : tier);
        // An unrecognised or null account value leaves the local setting untouched.
        if (value == null) return;
        db.SetSetting(AutoSyncSetting, value);
    }

    public static bool IsProTier(string? tier)
    {
        return tier == "pro" || tier == "beta";
    }

    /// <summary>
    /// Maps account or local values to "on", "off" or null. For example, ("daily", "free") gives
    /// "off", ("daily", "beta") gives "on", and any unlisted value gives null whatever the tier.
    /// </summary>
    public static string? NormaliseAutoSync(string? value, string? tier)
    {
        return value switch
        {
            "on" => "on",
            "off" => "off",
            "daily" => IsProTier(tier) ? "on" : "off",
            _ => null,
        };
    }

    /// <summary>
    /// Even a stored "on" reads as off without a pro tier. For example, tier "free" with setting
    /// "on" returns false.
    /// </summary>
    public static bool LocalAutoSyncOn(Db db)
    {
        var tier = db.GetSetting(TierSetting, "");
        return IsProTier(tier) && NormaliseAutoSync(db.GetSetting(AutoSyncSetting, ""), tier) == "on";
    }

    /// <summary>
    /// Acts only on a stored "daily". A pending local choice becomes "on" whatever the tier. With
    /// no pending choice and no cached tier, the value is left for a later call and false is
    /// returned. Returns true whenever it rewrote the setting.
    /// </summary>
    public static bool MigrateLocalAutoSync(Db db)
    {
        if (db.GetSetting(AutoSyncSetting, "") != "daily") return false;

        var pending = db.GetSetting(AutoSyncPendingSetting, "") == "1";
        var tier = db.GetSetting(TierSetting, "");
        if (!pending && string.IsNullOrEmpty(tier)) return false;

        var value = pending ? "on" : NormaliseAutoSync("daily", tier);
        db.SetSetting(AutoSyncSetting, value);
        return true;
    }

    public static string EffectiveAutoSync(string? accountValue, string? localValue, string? tier)
    {
        // The account value wins if it normalises. Otherwise the local value is used, and
        // otherwise "off". For example, account null, local "daily" and tier "pro" give "on".
        return NormaliseAutoSync(accountValue, tier) ?? NormaliseAutoSync(localValue, tier) ?? "off";
    }

    private static string ModeText(SyncMode mode)
    {
        return mode switch
        {
            SyncMode.Records => "records",
            SyncMode.Whole => "whole",
            _ => "off",
        };
    }

    internal static SyncMode ParseMode(string? text)
    {
        // Null or unknown text parses as Off, which is why callers track ModeKnown separately.
        return text switch
        {
            "records" => SyncMode.Records,
            "whole" => SyncMode.Whole,
            _ => SyncMode.Off,
        };
    }

    internal static string ReasonText(SyncReason reason)
    {
        // Manual, and any value not listed, are sent as "manual".
        return reason switch
        {
            SyncReason.Launch => "launch",
            SyncReason.Auto => "auto",
            SyncReason.Change => "change",
            SyncReason.Open => "open",
            _ => "manual",
        };
    }

    public static bool IsAutomatic(SyncReason reason)
    {
        // Every reason except Manual counts as automatic, including Launch and Open.
        return reason != SyncReason.Manual;
    }

    // ===================================================================
    // A sync run
    // ===================================================================

    /// <summary>A books run; the preferences travel with it, and in Whole mode the documents follow it.</summary>
    public async Task<RunResult> SyncAsync(SyncReason reason, CancellationToken ct = default)
    {
        // The books run goes first; preferences and documents follow only while the user is still
        // signed in.
        var run = await SyncBooksAsync(reason, ct);
        if (!_auth.IsSignedIn) return run;
        // Preferences sync after every books run that leaves the user signed in, whether that run
        // succeeded or not.
        await new CloudSync(_db, _auth).SyncAsync(ct);
        // Documents follow only a successful books run in Whole mode. They use the file sequence
        // the begin answer reported.
        if (run.Succeeded && run.Mode == SyncMode.Whole)
        {
            var files = await Files.SyncAsync(run.LatestFileSeq, ct);
            // Records how far the file run got, passing whether it was cancelled.
            FileSync.NoteRunReached(_db, run.LatestFileSeq, ct.IsCancellationRequested);
            // The file run's message is appended after a space to the books summary.
            run = run with { Message = run.Message + " " + files.Message };
        }
        return run;
    }

    private async Task<RunResult> SyncBooksAsync(SyncReason reason, CancellationToken ct)
    {
        if (!_auth.IsSignedIn) return NotSignedIn();

        string token;
        string userId;
        BeginAnswer begin;
        try
        {
            var accessToken = await _auth.GetAccessTokenAsync(ct);
            if (accessToken == null || _auth.User == null)
            {
                return _auth.IsSignedIn ? Fail(_db, UnreachableSentence, SyncMode.Off) : NotSignedIn();
            }
            token = accessToken;
            userId = _auth.User.Id;
            // Binding comes before anything reads the cursors, so a switched account starts from
            // reset values.
            BindToAccount(_db, userId);
            // A pending Auto Sync choice is sent before the server is asked whether this run may
            // start.
            await FlushPendingAutoSyncAsync(ct);
            begin = await BeginAsync(token, reason, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new RunResult(RunOutcome.Failed, "Sync stopped.", SyncMode.Off);
        }
        catch (Exception ex)
        {
            return Fail(_db, SentenceFor(ex), SyncMode.Off);
        }

        // The account's Auto Sync value is cached even when the run is then refused.
        RememberAccountAutoSync(begin.AutoSync);
        if (begin.ModeKnown)
        {
            _db.SetSetting(ModeSetting, ModeText(begin.Mode));
        }
        // A refusal records no error and touches no cursor. The reason and retry delay go back to
        // the caller.
        if (!begin.Allowed)
        {
            return new RunResult(RunOutcome.Refused, BeginSentence(begin.Reason, begin.RetryAfterSeconds), begin.Mode,
                begin.Reason, begin.RetryAfterSeconds, ModeKnown: begin.ModeKnown);
        }

        try
        {
            var pushedAt = _db.GetSetting(PushedAtSetting, "");
            var neverPushed = IsNeverPushed(pushedAt);
            // A never-pushed install compares against the epoch, so every local change counts as
            // new.
            var since = neverPushed ? "1970-01-01T00:00:00.000Z" : SyncClock.Normalise(pushedAt);

            // Example: the server's latest row seq is 120, the cursor is 120 and nothing changed
            // locally, so the pull and push are skipped. A null latest seq never skips.
            if (ShouldSkip(SeqForRowSkip(begin.LatestRowSeq, begin.LatestSeq), ReadCursor(_db), _db.HasLocalChangesSince(since)))
            {
                // A skipped run still goes through Succeed, so the last-synced time advances and
                // the last error is cleared.
                return Succeed(_db, reason, new RunResult(RunOutcome.UpToDate, "Already up to date.", begin.Mode, begin.Reason,
                    ModeKnown: begin.ModeKnown, LatestFileSeq: begin.LatestFileSeq));
            }

            // The pull runs before the push. Its AppliedKeys let the push leave out rows that
            // arrived in this same run.
            var pull = await PullPagesAsync(_db, (after, limit, c) => FetchAsync(token, userId, after, limit, c),
                neverPushed, begin.LatestSeq, Page, ct);
            var (pushed, unsent) = await PushAsync(token, userId, since, pull.AppliedKeys, ct);

            // Synced if anything moved either way, otherwise UpToDate; skipped and unsent rows
            // alone do not make it Synced.
            var outcome = pull.Applied != 0 || pushed != 0 ? RunOutcome.Synced : RunOutcome.UpToDate;
            return Succeed(_db, reason,
                new RunResult(outcome, Summary(pull.Applied, pushed, pull.Skipped, unsent.Count), begin.Mode, begin.Reason, 0,
                    pull.Applied, pushed, pull.Skipped, begin.ModeKnown, unsent.Count, begin.LatestFileSeq),
                pull.SkippedRows, unsent);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new RunResult(RunOutcome.Failed, "Sync stopped.", begin.Mode);
        }
        catch (Exception ex)
        {
            return Fail(_db, SentenceFor(ex), begin.Mode);
        }
    }

    /// <summary>
    /// Example: pulled 1, pushed 3, skipped 0, unsent 2 gives "Synced — brought in 1 record, sent
    /// 3. 2 records could not be sent and stay on this computer."
    /// </summary>
    internal static string Summary(int pulled, int pushed, int skipped, int unsent = 0)
    {
        string message;
        if (pulled != 0 || pushed != 0)
        {
            var parts = new[]
            {
                pulled > 0 ? $"brought in {pulled} record{(pulled == 1 ? "" : "s")}" : null,
                pushed > 0 ? $"sent {pushed}" : null,
            };
            message = "Synced — " + string.Join(", ", parts.Where(p => p != null)) + ".";
        }
        else
        {
            message = "Already up to date.";
        }

        if (skipped > 0)
        {
            message += $" {skipped} record{(skipped == 1 ? "" : "s")} could not be applied.";
        }
        if (unsent > 0)
        {
            message += $" {unsent} record{(unsent == 1 ? "" : "s")} could not be sent and {(unsent == 1 ? "stays" : "stay")} on this computer.";
        }
        return message;
    }

    internal static RunResult Succeed(Db db, SyncReason reason, RunResult result,
        IReadOnlyList<string>? skippedRows = null, IReadOnlyList<string>? unsentRows = null)
    {
        // Any success clears the stored error and its time.
        db.SetSetting(LastSyncedAtSetting, SyncClock.Stamp(DateTimeOffset.UtcNow));
        db.SetSetting(LastErrorSetting, "");
        db.SetSetting(LastErrorAtSetting, "");

        // An automatic run with nothing to report leaves the last report standing; a manual one replaces it.
        if (result.Skipped > 0 || reason == SyncReason.Manual)
        {
            db.SetSetting(SkippedCountSetting, result.Skipped.ToString());
            // Only the first 50 row names are kept, while the count stays exact.
            db.SetSetting(SkippedRowsSetting, string.Join(",", (skippedRows ?? Array.Empty<string>()).Take(50)));
        }
        if (result.Unsent > 0 || reason == SyncReason.Manual)
        {
            db.SetSetting(UnsentCountSetting, result.Unsent.ToString());
            db.SetSetting(UnsentRowsSetting, string.Join(",", (unsentRows ?? Array.Empty<string>()).Take(50)));
        }
        return result;
    }

    /// <summary>
    /// An ended session gets its own sentence; otherwise a plain prompt.
    /// </summary>
    private string SignInFirst => _auth.SessionHasEnded ? SessionEndedSentence : "Sign in first.";

    /// <summary>
    /// Only an ended session is recorded as a failure. Never having signed in is not an error.
    /// </summary>
    private RunResult NotSignedIn()
    {
        if (!_auth.SessionHasEnded)
        {
            return new RunResult(RunOutcome.SignedOut, "Not signed in — nothing to sync.", SyncMode.Off);
        }
        NoteFailure(_db, SessionEndedSentence);
        return new RunResult(RunOutcome.SignedOut, SessionEndedSentence, SyncMode.Off);
    }

    private static RunResult Fail(Db db, string message, SyncMode mode)
    {
        NoteFailure(db, message);
        return new RunResult(RunOutcome.Failed, message, mode);
    }

    internal static void NoteFailure(Db db, string message)
    {
        db.SetSetting(LastErrorSetting, message);
        db.SetSetting(LastErrorAtSetting, SyncClock.Stamp(DateTimeOffset.UtcNow));
    }

    private static string SentenceFor(Exception ex)
    {
        // TaskCanceledException also covers an HttpClient timeout, which reads as unreachable.
        // Unknown exceptions show their own message after a prefix.
        return ex switch
        {
            SyncRefusedException refused => refused.Message,
            ConnectionBlockedException blocked => blocked.Message,
            HttpRequestException or TaskCanceledException => UnreachableSentence,
            _ => "Sync failed: " + ex.Message,
        };
    }

    public static string BeginSentence(string? reason, int retryAfterSeconds)
    {
        // The wait is clamped to at least one second. For example, 0 gives "Try again in 1
        // second." and 5 gives "5 seconds".
        var wait = Math.Max(1, retryAfterSeconds);
        return reason switch
        {
            "off" => "Sync is off.",
            "too_soon" => $"You synced a moment ago. Try again in {wait} second{(wait != 1 ? "s" : "")}.",
            "daily_limit" => DailyLimitSentence,
            "signed_out" => "Not signed in — nothing to sync.",
            "auto_off" => "Auto Sync is off.",
            "needs_pro" => NeedsProSentence,
            _ => "Soldeto Command did not start a sync just now. Try again shortly.",
        };
    }

    /// <summary>The server's answer to "may this sync run", worked out here for a server
    /// without <c>sync_begin</c>.</summary>
    internal static string LegacyBeginReason(SyncMode mode, string? tier, bool autoSyncOn, SyncReason reason)
    {
        // The order of these checks decides which reason wins. Off beats everything else, and a
        // non-pro automatic run gets "needs_pro" even when Auto Sync is on.
        if (mode == SyncMode.Off) return "off";
        if (IsAutomatic(reason) && !IsProTier(tier)) return "needs_pro";
        if (IsAutomatic(reason) && !autoSyncOn) return "auto_off";
        return "ok";
    }

    public static bool ShouldSkip(long? latestSeq, long pulledSeq, bool hasLocalChanges)
    {
        // True only when the server's latest seq is known, is not past the local cursor, and there
        // are no local changes.
        return latestSeq is long latest && latest <= pulledSeq && !hasLocalChanges;
    }

    public static long? SeqForRowSkip(long? latestRowSeq, long? latestSeq)
    {
        // The row sequence is preferred; the general sequence is the fallback for servers that
        // send only that.
        return latestRowSeq ?? latestSeq;
    }

    /// <summary>The pull cursor may not pass a row that is still waiting for its references.</summary>
    public static long SafeCursor(long lastSeqOfPage, IEnumerable<long> pendingSeqs)
    {
        // Example: a page ends at seq 40 with rows 33 and 37 still waiting, giving 32. With
        // nothing waiting, it gives 40. Restarting from the saved cursor therefore fetches the
        // waiting rows again.
        var lowestPending = pendingSeqs.DefaultIfEmpty(long.MaxValue).Min();
        if (lowestPending == long.MaxValue) return lastSeqOfPage;
        return Math.Min(lastSeqOfPage, lowestPending - 1);
    }

    public static string PushStamp(DateTimeOffset now)
    {
        // Backdating by one second means rows changed during the push, or in the same second as
        // the stamp, still fall after the stored mark and are offered again next run.
        return SyncClock.Stamp(now.AddSeconds(-1));
    }

    public static bool IsNeverPushed(string pushedAt)
    {
        // Empty, unparsable, or at or before the epoch all count as never pushed. BindToAccount
        // and ResetCursors write the epoch, so both put the install back into first-sync
        // behaviour.
        return !SyncClock.TryParse(pushedAt, out var stamp) || stamp <= DateTimeOffset.UnixEpoch;
    }

    internal static long ReadCursor(Db db)
    {
        // A missing or non-numeric cursor reads as 0, so the pull starts from the beginning.
        return long.TryParse(db.GetSetting(PulledSeqSetting, ""), out var cursor) ? cursor : 0;
    }

    public static bool IsMissingFunction(int status, string body)
    {
        // Any 404 counts as a missing function, as does this error code at any status.
        return status == 404 || ErrorCode(body) == "PGRST202";
    }

    public static bool IsMissingColumn(int status, string body)
    {
        var code = ErrorCode(body);
        return code == "PGRST204" || code == "42703";
    }

    public static string? RefusalSentence(int status, string body)
    {
        // The JSON "message" field is preferred, with the raw body as the fallback. Returns null
        // when the error is not one of the two account-level cases, and the caller then builds its
        // own error.
        var message = ErrorMessage(body) ?? body;
        if (message.Contains("sync_limit:", StringComparison.Ordinal))
        {
            return DailyLimitSentence;
        }
        if (ErrorCode(body) == "42501" && message.Contains("sequence", StringComparison.OrdinalIgnoreCase))
        {
            return NeedsDatabaseUpdateSentence;
        }
        return null;
    }

    private static string? ErrorCode(string body) => ErrorField(body, "code");

    private static string? ErrorMessage(string body) => ErrorField(body, "message");

    private static string? ErrorField(string body, string field)
    {
        // A blank body, text that is not JSON, a non-object root or a non-string field all yield
        // null.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            return Text(doc.RootElement, field);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private async Task<BeginAnswer> BeginAsync(string token, SyncReason reason, CancellationToken ct)
    {
        if (!_legacyBegin)
        {
            using var request = Request(HttpMethod.Post, "rpc/sync_begin", token, Connector.BooksReceive);
            request.Content = JsonContent.Create(new { p_install_id = InstallId, p_reason = ReasonText(reason) });
            request.Content.Headers.Add("Content-Profile", "finance");
            request.Headers.Add("Accept-Profile", "finance");
            using var response = await _http.SendAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);

            // A missing sync_begin sets the flag and falls through to the legacy path within this
            // same call.
            if (IsMissingFunction((int)response.StatusCode, body))
            {
                _legacyBegin = true;
            }
            else
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new SyncRefusedException(RefusalSentence((int)response.StatusCode, body)
                        ?? $"Soldeto Command could not start a sync ({(int)response.StatusCode}).");
                }
                // A well-formed answer with no object row is treated as unreachable. Text that is
                // not JSON throws JsonException, which SyncBooksAsync reports as a generic
                // failure.
                var answer = ParseBegin(body) ?? throw new SyncRefusedException(UnreachableSentence);
                // Whether the server knows Auto Sync is judged by whether the answer includes
                // can_auto_sync at all.
                NoteServerHasAutoSync(HasColumn(body, "can_auto_sync"));
                return answer;
            }
        }

        // The legacy path judges the run locally from sync_status. Its answer has no latest seq,
        // so ShouldSkip never skips on this path.
        NoteServerHasAutoSync(false);
        var status = await ReadStatusCoreAsync(ct)
            ?? throw new SyncRefusedException(_auth.IsSignedIn ? UnreachableSentence : SignInFirst);
        // Account value first, then this computer's, then "off", all judged against the status
        // tier.
        var autoSync = EffectiveAutoSync(status.AutoSync, _db.GetSetting(AutoSyncSetting, ""), status.Tier);
        var verdict = LegacyBeginReason(status.Mode, status.Tier, autoSync == "on", reason);
        return new BeginAnswer(verdict == "ok", verdict, 0, null, status.Mode, status.AutoSync, true);
    }

    internal static BeginAnswer? ParseBegin(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var row = FirstRow(doc.RootElement);
        if (row.ValueKind != JsonValueKind.Object) return null;

        // Only a JSON true counts as allowed; a missing field, a string or a number means refused.
        var allowed = row.TryGetProperty("allowed", out var flag) && flag.ValueKind == JsonValueKind.True;
        return new BeginAnswer(
            allowed,
            Text(row, "reason") ?? (allowed ? "ok" : ""),
            (int)(Int64(row, "retry_after_seconds") ?? 0),
            Int64(row, "latest_seq"),
            ParseMode(Text(row, "mode")),
            Text(row, "auto_sync"),
            Text(row, "mode") != null,
            Int64(row, "latest_row_seq"),
            Int64(row, "latest_file_seq"),
            Time(row, "last_write_at"),
            Text(row, "last_write_install_id"),
            Text(row, "last_write_label"),
            Text(row, "last_write_platform"),
            Bool(row, "can_auto_sync"));
    }

    // ===================================================================
    // Push
    // ===================================================================

    private async Task<(int, IReadOnlyList<string>)> PushAsync(string token, string userId, string since,
        IReadOnlySet<string> justPulled, CancellationToken ct)
    {
        // The stamp is taken before paging starts, so rows changed while pages are read stay newer
        // than the saved mark.
        var stamp = PushStamp(DateTimeOffset.UtcNow);
        var pushed = 0;
        var unsent = new List<Outgoing>();
        // Pages are produced lazily, so each one is read from Db only after the previous one was
        // sent.
        foreach (var page in OutgoingPages(_db, since, Page, justPulled))
        {
            ct.ThrowIfCancellationRequested();
            pushed += await SendIsolatingAsync(page, batch => UpsertRowsAsync(token, userId, batch, ct), unsent, ct);
        }
        // Reached only if no page threw. An exception keeps the previous mark and claims, so the
        // same changes are offered again next run.
        _db.SetSetting(PushedAtSetting, stamp);
        _db.SetSetting(ClaimedRowsSetting, "");
        // Kept-back rows are reported as "table:uuid".
        return (pushed, unsent.Select(o => o.Table + ":" + o.RowUuid).ToList());
    }

    /// <summary>Sends a batch; when the server refuses it because of a row, halves it until that
    /// row stands alone and keeps it back.</summary>
    internal static async Task<int> SendIsolatingAsync(IReadOnlyList<Outgoing> batch, BatchSend send,
        List<Outgoing> unsent, CancellationToken ct)
    {
        // Example: a batch of 8 holding one bad row fails whole and splits 4 and 4. The bad 4
        // splits 2 and 2, and the bad 2 splits 1 and 1. That makes 7 sends in all; 7 rows are
        // counted as sent and 1 lands in unsent.
        if (batch.Count == 0) return 0;
        ct.ThrowIfCancellationRequested();

        var (status, body) = await send(batch);
        if (status >= 200 && status < 300) return batch.Count;

        // Account-level refusals end the whole run, not just this batch.
        var refusal = RefusalSentence(status, body);
        if (refusal != null) throw new SyncRefusedException(refusal);
        // Any failure that no single row can explain also ends the run, with the status and body
        // in the message.
        if (!IsRowShapedRefusal(status, body))
        {
            throw new InvalidOperationException($"row push returned {status}: {body}");
        }

        if (batch.Count == 1)
        {
            unsent.Add(batch[0]);
            if (unsent.Count > MaxUnsentPerRun)
            {
                throw new InvalidOperationException($"row push returned {status} for more than {MaxUnsentPerRun} records: {body}");
            }
            return 0;
        }

        // With an odd count, the first half is the smaller one; 5 splits into 2 and 3.
        var half = batch.Count / 2;
        var first = await SendIsolatingAsync(batch.Take(half).ToList(), send, unsent, ct);
        var second = await SendIsolatingAsync(batch.Skip(half).ToList(), send, unsent, ct);
        return first + second;
    }

    public static bool IsRowShapedRefusal(int status, string body)
    {
        // A body too large is split like a row error, since smaller batches may fit. A single row
        // that is still too large ends up unsent.
        if (status == 413) return true;
        if (status == 400)
        {
            var code = ErrorCode(body);
            // Only five-character error codes are looked at.
            if (code != null && code.Length == 5)
            {
                // Data exceptions (22xxx) and constraint violations (23xxx) belong to a row.
                return code.StartsWith("22", StringComparison.Ordinal) || code.StartsWith("23", StringComparison.Ordinal);
            }
        }
        return false;
    }

    /// <summary>
    /// Walks tables in PushOrder with keyset paging on (updated-at, id), then yields deletions.
    /// Tables that do not exist locally are passed over.
    /// </summary>
    internal static IEnumerable<IReadOnlyList<Outgoing>> OutgoingPages(Db db, string since, int pageSize,
        IReadOnlySet<string>? justPulled = null)
    {
        foreach (var table in SyncReferences.PushOrder)
        {
            if (!db.HasSyncTable(table)) continue;

            string? afterUpdatedAt = null;
            long afterId = 0;
            while (true)
            {
                var page = db.ChangedAfter(table, since, afterUpdatedAt, afterId, pageSize);
                // Scanned counts rows read before filtering, so a page whose rows were all
                // filtered out still advances the keyset and keeps paging.
                if (page.Scanned == 0) break;
                afterUpdatedAt = page.LastUpdatedAt;
                afterId = page.LastId;

                // A row this run has just pulled goes back only if it has changed since.
                var rows = page.Rows
                    .Where(r => !SyncPayload.IsProjection(table, r.Values))
                    .Where(r => justPulled == null || !justPulled.Contains(AppliedKey(table, r.Uuid, r.UpdatedAt)))
                    .ToList();
                if (rows.Count > 0)
                {
                    yield return BuildOutgoing(db, table, rows);
                }
                // A short scan means the table has no more changed rows.
                if (page.Scanned < pageSize) break;
            }
        }

        // Deletions go after every table's rows, carrying an empty payload, with the deletion time
        // in both updated_at and deleted_at.
        foreach (var chunk in db.TombstonesSince(since).Chunk(pageSize))
        {
            yield return chunk
                .Select(s => new Outgoing(s.TableName, s.RowUuid, new Dictionary<string, object?>(),
                    SyncClock.Normalise(s.DeletedAt), SyncClock.Normalise(s.DeletedAt)))
                .ToList();
        }
    }

    /// <summary>
    /// Gathers each target table's referenced ids, looks up their uuids once per table, then builds
    /// payloads that carry uuids in place of local ids.
    /// </summary>
    private static List<Outgoing> BuildOutgoing(Db db, string table, IReadOnlyList<Db.SyncRow> rows)
    {
        // Tables with no references get empty maps, so the payload conversion finds nothing to
        // translate.
        SyncReferences.Simple.TryGetValue(table, out var simple);
        SyncReferences.Polymorphic.TryGetValue(table, out var polymorphic);
        simple ??= new Dictionary<string, string>();
        polymorphic ??= Array.Empty<SyncReferences.PolyRef>();

        // Every local id the rows refer to, by the table it points at, so each table is asked once.
        var wanted = new Dictionary<string, HashSet<long>>(StringComparer.Ordinal);

        // Ignores null, non-numeric, zero and negative ids; for example, "" or "0" adds nothing.
        void Want(string target, object? raw)
        {
            if (raw == null) return;
            if (!long.TryParse(Convert.ToString(raw), out var id) || id <= 0) return;
            if (!wanted.TryGetValue(target, out var ids))
            {
                wanted[target] = ids = new HashSet<long>();
            }
            ids.Add(id);
        }

        foreach (var row in rows)
        {
            foreach (var (column, target) in simple)
            {
                if (row.Values.TryGetValue(column, out var raw))
                {
                    Want(target, raw);
                }
            }
            foreach (var reference in polymorphic)
            {
                // The kind column picks the target table. An unknown or missing kind means that
                // reference is not looked up.
                var target = SyncReferences.TargetOfKind(
                    row.Values.TryGetValue(reference.KindColumn, out var kind) ? kind as string : null);
                if (target != null && row.Values.TryGetValue(reference.IdColumn, out var raw))
                {
                    Want(target, raw);
                }
            }
        }

        // A target table missing locally gets an empty map, so UuidOf returns null for every id in
        // it.
        var lookups = wanted.ToDictionary(
            kv => kv.Key,
            kv => db.HasSyncTable(kv.Key)
                ? db.UuidsFor(kv.Key, kv.Value)
                : (IReadOnlyDictionary<long, string>)new Dictionary<long, string>(),
            StringComparer.Ordinal);

        string? UuidOf(string target, long id)
        {
            return lookups.TryGetValue(target, out var uuids) && uuids.TryGetValue(id, out var uuid) ? uuid : null;
        }

        return rows
            .Select(row => new Outgoing(
                table,
                row.Uuid,
                SyncPayload.ToPayload(table, row.Values, UuidOf),
                string.IsNullOrEmpty(row.UpdatedAt) ? SyncClock.Stamp(DateTimeOffset.UtcNow) : SyncClock.Normalise(row.UpdatedAt),
                null))
            .ToList();
    }

    private static object Envelope(string userId, Outgoing o)
    {
        // The row shape stored in sync_rows: one record per user, table and row uuid, with the
        // payload as JSON.
        return new
        {
            user_id = userId,
            table_name = o.Table,
            row_uuid = o.RowUuid,
            payload = o.Payload,
            updated_at = o.UpdatedAt,
            deleted_at = o.DeletedAt,
        };
    }

    private async Task<(int, string)> UpsertRowsAsync(string token, string userId, IReadOnlyList<Outgoing> batch, CancellationToken ct)
    {
        // The conflict key is (user_id, table_name, row_uuid), so a resent row overwrites its
        // earlier copy instead of failing.
        using var request = Request(HttpMethod.Post, "sync_rows?on_conflict=user_id,table_name,row_uuid", token, Connector.BooksSend);
        request.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
        request.Content = JsonContent.Create(batch.Select(o => Envelope(userId, o)).ToList());
        request.Content.Headers.Add("Content-Profile", "finance");
        using var response = await _http.SendAsync(request, ct);
        var status = (int)response.StatusCode;
        var body = response.IsSuccessStatusCode ? "" : await response.Content.ReadAsStringAsync(ct);
        return (status, body);
    }

    // ===================================================================
    // Pull
    // ===================================================================

    internal static string AppliedKey(string table, string uuid, string updatedAt)
    {
        // The unit-separator character keeps table, uuid and time from running into each other.
        // The time is normalised so keys built from pulled rows match the ones OutgoingPages
        // builds from local rows.
        return $"{table}\u001F{uuid}\u001F{SyncClock.Normalise(updatedAt)}";
    }

    internal static async Task<PullSummary> PullPagesAsync(Db db, PageFetch fetch, bool neverPushed, long? latestSeq,
        int pageSize, CancellationToken ct)
    {
        var start = ReadCursor(db);
        // Claims are loaded only on a first sync. Otherwise Claimed is null and nothing is adopted
        // or saved as a claim.
        var session = new PullSession(db, neverPushed ? LoadClaims(db) : null);
        var last = start;

        IReadOnlyList<Incoming> page;
        do
        {
            page = await fetch(last, pageSize, ct);
            // An empty page ends the loop, as does a short page at the bottom of the loop.
            if (page.Count == 0) break;

            session.Apply(page);
            var lastSeq = page[page.Count - 1].Seq;
            // If the server returns nothing past the cursor, the loop stops instead of fetching
            // the same page forever.
            if (lastSeq <= last) break;
            last = lastSeq;
            // Each page saves a cursor held below any waiting row, so a run that stops midway
            // retries the waiting rows later.
            db.SetSetting(PulledSeqSetting, SafeCursor(last, session.PendingSeqs).ToString());
            session.SaveClaims();
        } while (page.Count >= pageSize);

        session.Finish();
        // After Finish nothing is waiting, so the full last seq is saved. Nothing is written if no
        // page moved past the start.
        if (last > start)
        {
            db.SetSetting(PulledSeqSetting, last.ToString());
        }

        // On a first sync, the starter rows the account already has copies of are not kept twice.
        var seedsRemoved = 0;
        // Starter rows are removed only on a first sync, and only for tables the account actually
        // supplied through arrivals or claims.
        if (neverPushed && session.AccountDelivered("ItemCategories"))
        {
            seedsRemoved += db.RemoveUnclaimedSeedCategories(Categorizer.Categories, session.ClaimedIds("ItemCategories"));
        }
        if (neverPushed && session.AccountDelivered("DocTypes"))
        {
            seedsRemoved += db.RemoveUnclaimedSeedDocTypes(Db.SeedDocTypeNames, session.ClaimedIds("DocTypes"));
        }
        // Saved again after the seed cleanup.
        session.SaveClaims();

        return new PullSummary(session.Applied, session.Skipped, session.Ignored, seedsRemoved, session.AppliedKeys, session.SkippedRows);
    }

    private static HashSet<string> LoadClaims(Db db)
    {
        // A bare id is a category claim.
        return db.GetSetting(ClaimedRowsSetting, "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => long.TryParse(s, out var id) ? Db.ClaimKey("ItemCategories", id) : s)
            .Where(s => s.Contains(':'))
            .ToHashSet(StringComparer.Ordinal);
    }

    private async Task<IReadOnlyList<Incoming>> FetchAsync(string token, string userId, long cursor, int limit, CancellationToken ct)
    {
        if (!_legacyPull)
        {
            using var request = Request(HttpMethod.Post, "rpc/sync_pull", token, Connector.BooksReceive);
            // p_after is the last seq already applied; the server returns up to p_limit rows after
            // it.
            request.Content = JsonContent.Create(new { p_after = cursor, p_limit = limit });
            request.Content.Headers.Add("Content-Profile", "finance");
            request.Headers.Add("Accept-Profile", "finance");
            using var response = await _http.SendAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);

            // A missing sync_pull sets the flag and falls through to the direct query in the same
            // call.
            if (IsMissingFunction((int)response.StatusCode, body))
            {
                _legacyPull = true;
            }
            else
            {
                if (!response.IsSuccessStatusCode)
                {
                    var refusal = RefusalSentence((int)response.StatusCode, body);
                    if (refusal != null) throw new SyncRefusedException(refusal);
                    throw new InvalidOperationException($"row pull returned {(int)response.StatusCode}: {body}");
                }
                return ParseIncoming(body);
            }
        }

        // The legacy query reads sync_rows for this user with seq greater than the cursor, in
        // ascending seq order, up to limit rows.
        var path = $"sync_rows?user_id=eq.{userId}&seq=gt.{cursor}"
            + "&select=table_name,row_uuid,payload,updated_at,seq,deleted_at"
            + $"&order=seq.asc&limit={limit}";
        using var get = Request(HttpMethod.Get, path, token, Connector.BooksReceive);
        get.Headers.Add("Accept-Profile", "finance");
        using var legacy = await _http.SendAsync(get, ct);
        var legacyBody = await legacy.Content.ReadAsStringAsync(ct);
        if (!legacy.IsSuccessStatusCode)
        {
            var refusal = RefusalSentence((int)legacy.StatusCode, legacyBody);
            if (refusal != null) throw new SyncRefusedException(refusal);
            throw new InvalidOperationException($"row pull returned {(int)legacy.StatusCode}: {legacyBody}");
        }
        return ParseIncoming(legacyBody);
    }

    internal static IReadOnlyList<Incoming> ParseIncoming(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var rows = new List<Incoming>();
        // A body that is not an array yields no rows.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return rows;

        foreach (var item in doc.RootElement.EnumerateArray())
        {
            var table = Text(item, "table_name");
            var uuid = Text(item, "row_uuid");
            // Entries without a table name or a row uuid are skipped.
            if (table == null || uuid == null) continue;

            var payload = new Dictionary<string, object?>(StringComparer.Ordinal);
            if (item.TryGetProperty("payload", out var body) && body.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in body.EnumerateObject())
                {
                    payload[property.Name] = FromJson(property.Value);
                }
            }
            // Any string deleted_at marks a deletion. A missing seq becomes 0 and a missing
            // updated_at becomes "".
            rows.Add(new Incoming(table, uuid, Text(item, "updated_at") ?? "", Int64(item, "seq") ?? 0,
                Text(item, "deleted_at") != null, payload));
        }
        return rows;
    }

    // ===================================================================
    // JSON helpers
    // ===================================================================

    /// <summary>An RPC answers with either one object or a one-row array.</summary>
    private static JsonElement FirstRow(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Array) return root;
        // An empty array gives the default element, whose kind is Undefined, so callers treat it
        // as no row.
        return root.GetArrayLength() > 0 ? root[0] : default;
    }

    private static string? Text(JsonElement row, string name)
    {
        // Non-string values, including numbers and JSON null, read as null.
        if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    private static long? Int64(JsonElement row, string name)
    {
        // Fractional numbers, or numbers too large for a long, read as null.
        if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var number))
        {
            return null;
        }
        return number;
    }

    private static bool? Bool(JsonElement row, string name)
    {
        // Any value that is not a JSON boolean, including null, reads as null.
        if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty(name, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => (bool?)null,
        };
    }

    private static DateTimeOffset? Time(JsonElement row, string name)
    {
        var text = Text(row, name);
        // Missing or unparsable times read as null.
        if (text == null || !SyncClock.TryParse(text, out var time)) return null;
        return time;
    }

    private static object? FromJson(JsonElement value)
    {
        // Booleans become 1 or 0 as longs. Integers become longs and other numbers doubles, while
        // objects and arrays stay as their raw JSON text.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.TryGetInt64(out var whole) ? whole : (object)value.GetDouble(),
            JsonValueKind.True => 1L,
            JsonValueKind.False => 0L,
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            _ => value.ToString(),
        };
    }

    private HttpRequestMessage Request(HttpMethod method, string path, string token, Connector connector)
    {
        // Every call carries the publishable key, the bearer token and the connector option that
        // GatedHttp reads, plus the install header, which is added without header validation.
        var request = new HttpRequestMessage(method, _auth.Config.RestEndpoint(path));
        request.Headers.Add("apikey", _auth.Config.PublishableKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Options.Set(GatedHttp.ConnectorOption, connector);
        request.Headers.TryAddWithoutValidation(InstallHeader, InstallId);
        return request;
    }

    // ===================================================================
    // Account binding
    // ===================================================================

    /// <summary>Both cursors are scoped to one account: signing in as someone else starts this
    /// computer's books over against that account.</summary>
    internal static bool BindToAccount(Db db, string userId)
    {
        // The first binding on an empty setting only records the account and returns false. A
        // switch resets books, files, claims, pending and report settings before recording the new
        // account.
        var previous = db.GetSetting(AccountSetting, "");
        if (previous == userId) return false;

        var switched = previous.Length > 0;
        if (switched)
        {
            db.SetSetting(PushedAtSetting, "1970-01-01T00:00:00.000Z");
            db.SetSetting(PulledSeqSetting, "0");
            db.SetSetting(ClaimedRowsSetting, "");
            db.SetSetting(AutoSyncPendingSetting, "");
            db.SetSetting(SkippedCountSetting, "0");
            db.SetSetting(SkippedRowsSetting, "");
            db.SetSetting(UnsentCountSetting, "0");
            db.SetSetting(UnsentRowsSetting, "");
            // The file sync's own cursors are reset by their setting names.
            db.SetSetting("FilesPulledSeq", "0");
            db.SetSetting("FilesPushedFingerprint", "");
            db.SetSetting("FilesFailedSeq", "");
        }
        db.SetSetting(AccountSetting, userId);
        return switched;
    }

    internal static bool BelongsToAnotherAccount(Db db, string userId)
    {
        var bound = db.GetSetting(AccountSetting, "");
        // An install bound to no account belongs to nobody, so this is false.
        return bound.Length > 0 && bound != userId;
    }

    public void ResetCursors()
    {
        // Resets only the two books cursors; the bound account, claims and file settings are left
        // alone.
        _db.SetSetting(PushedAtSetting, "1970-01-01T00:00:00.000Z");
        _db.SetSetting(PulledSeqSetting, "0");
    }

    // ===================================================================
    // Types
    // ===================================================================

    public sealed record Status(
        SyncMode Mode,
        string Tier,
        long BytesUsed,
        long BytesLimit,
        int FileCount,
        string ChangedBy,
        string? AutoSync = null,
        long? LatestSeq = null,
        bool ModeKnown = true,
        long? LatestRowSeq = null,
        long? LatestFileSeq = null,
        DateTimeOffset? LastWriteAt = null,
        string? LastWriteInstallId = null,
        string? LastWriteLabel = null,
        string? LastWritePlatform = null,
        bool? CanAutoSync = null)
    {
        /// <summary>
        /// Documents are allowed only when the account has a storage limit above zero.
        /// </summary>
        public bool CanSyncDocuments => BytesLimit > 0;
    }

    public sealed record PeekAnswer(
        long LatestRowSeq,
        long LatestFileSeq,
        DateTimeOffset? LastWriteAt,
        string? LastWriteInstallId,
        string? LastWriteLabel,
        string? LastWritePlatform,
        SyncMode Mode,
        bool ModeKnown,
        string? AutoSync,
        string? Tier,
        bool CanAutoSync,
        bool Throttled);

    public sealed record PeekResult(PeekStatus Status, PeekAnswer? Answer = null);

    public sealed record ModeSave(bool Saved, string Message)
    {
        /// <summary>
        /// Lets a ModeSave stand in wherever its message text is wanted.
        /// </summary>
        public override string ToString() => Message;
    }

    public sealed record AutoSyncSave(bool SavedToAccount, string Message);

    public sealed record RunResult(
        RunOutcome Outcome,
        string Message,
        SyncMode Mode,
        string Reason = "",
        int RetryAfterSeconds = 0,
        int Pulled = 0,
        int Pushed = 0,
        int Skipped = 0,
        bool ModeKnown = false,
        int Unsent = 0,
        long? LatestFileSeq = null)
    {
        /// <summary>
        /// A refused, signed-out or failed run is not a success.
        /// </summary>
        public bool Succeeded => Outcome is RunOutcome.Synced or RunOutcome.UpToDate;
    }

    public sealed record BeginAnswer(
        bool Allowed,
        string Reason,
        int RetryAfterSeconds,
        long? LatestSeq,
        SyncMode Mode,
        string? AutoSync,
        bool ModeKnown = true,
        long? LatestRowSeq = null,
        long? LatestFileSeq = null,
        DateTimeOffset? LastWriteAt = null,
        string? LastWriteInstallId = null,
        string? LastWriteLabel = null,
        string? LastWritePlatform = null,
        bool? CanAutoSync = null);

    public sealed class SyncRefusedException : Exception
    {
        public SyncRefusedException(string sentence) : base(sentence)
        {
        }
    }

    /// <summary>
    /// DeletedAt is null for live rows. Tombstones carry an empty payload.
    /// </summary>
    public sealed record Outgoing(string Table, string RowUuid, Dictionary<string, object?> Payload, string UpdatedAt, string? DeletedAt);

    /// <summary>
    /// Deleted is set when the server row had a deleted_at string; Payload values come from
    /// FromJson.
    /// </summary>
    public sealed record Incoming(string Table, string Uuid, string UpdatedAt, long Seq, bool Deleted, IReadOnlyDictionary<string, object?> Payload);

    internal sealed record PullSummary(
        int Applied,
        int Skipped,
        int Ignored,
        int SeedsRemoved,
        IReadOnlySet<string> AppliedKeys,
        IReadOnlyList<string> SkippedRows);

    /// <summary>One pull's worth of applying: rows whose references have not arrived yet wait
    /// here and are tried again as later rows land.</summary>
    private sealed class PullSession
    {
        private readonly Db _db;
        private readonly Resolver _resolver;
        /// <summary>
        /// Caches each table's local column list for the whole pull.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyList<string>> _columns = new(StringComparer.Ordinal);
        /// <summary>
        /// Rows from this or earlier pages that are still waiting for references.
        /// </summary>
        private List<Incoming> _pending = new();
        /// <summary>
        /// Tables that delivered at least one transported row during this pull.
        /// </summary>
        private readonly HashSet<string> _arrived = new(StringComparer.Ordinal);

        /// <summary>
        /// Keys of rows actually written, which PushAsync uses to avoid sending them straight back.
        /// </summary>
        public HashSet<string> AppliedKeys { get; } = new(StringComparer.Ordinal);

        public List<string> SkippedRows { get; } = new();

        public PullSession(Db db, HashSet<string>? claimed)
        {
            _db = db;
            _resolver = new Resolver(db);
            Claimed = claimed;
        }

        /// <summary>
        /// Null except on a first sync. The same set is passed to ApplyIncoming and may be changed
        /// there.
        /// </summary>
        public HashSet<string>? Claimed { get; }

        public int Applied { get; private set; }

        public int Skipped { get; private set; }

        public int Ignored { get; private set; }

        public IEnumerable<long> PendingSeqs => _pending.Select(p => p.Seq);

        /// <summary>
        /// True if the table delivered rows in this pull, or if saved claims mention it.
        /// </summary>
        public bool AccountDelivered(string table)
        {
            if (_arrived.Contains(table)) return true;
            if (Claimed == null) return false;
            return Claimed.Any(k => k.StartsWith(table + ":", StringComparison.Ordinal));
        }

        /// <summary>
        /// Keys have the form "table:id". Suffixes that are non-numeric or not positive are
        /// dropped.
        /// </summary>
        public IReadOnlySet<long> ClaimedIds(string table)
        {
            return (Claimed ?? new HashSet<string>())
                .Where(k => k.StartsWith(table + ":", StringComparison.Ordinal))
                .Select(k => long.TryParse(k.Substring(table.Length + 1), out var id) ? id : 0L)
                .Where(id => id > 0)
                .ToHashSet();
        }

        /// <summary>
        /// Keeps only keys whose table part is a seed table, in ordinal order. A key without a
        /// colon has an empty table part.
        /// </summary>
        public void SaveClaims()
        {
            if (Claimed == null) return;
            _db.SetSetting(ClaimedRowsSetting, string.Join(",", Claimed
                .Where(k => Db.IsSeedTable(k.Substring(0, Math.Max(0, k.IndexOf(':')))))
                .Order(StringComparer.Ordinal)));
        }

        public void Apply(IReadOnlyList<Incoming> page)
        {
            // Rows are grouped by table so that parents are applied before the rows that refer to
            // them.
            var byTable = page
                .GroupBy(r => r.Table)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

            var deferred = new List<Incoming>();
            foreach (var table in Ordered(byTable.Keys))
            {
                // Rows for tables that are not transported, or that do not exist locally, are only
                // counted as Ignored.
                if (!Db.IsTransported(table) || !_db.HasSyncTable(table))
                {
                    Ignored += byTable[table].Count;
                    continue;
                }
                foreach (var row in byTable[table])
                {
                    // The table counts as delivered even when its row is deferred.
                    _arrived.Add(row.Table);
                    if (!TryApply(row, true))
                    {
                        deferred.Add(row);
                    }
                }
            }

            // Keep retrying the waiting rows while each pass lands at least one of them.
            var waiting = _pending.Concat(deferred)
                .OrderBy(r => OrderIndex(r.Table))
                .ThenBy(r => r.Seq)
                .ToList();
            while (waiting.Count > 0)
            {
                var still = waiting.Where(row => !TryApply(row, true)).ToList();
                // A pass that lands nothing ends the loop, and the remaining rows wait for later
                // pages.
                if (still.Count == waiting.Count) break;
                waiting = still;
            }
            _pending = waiting;
        }

        /// <summary>Whatever is still waiting at the end goes in without the references it lacks.</summary>
        public void Finish()
        {
            // Missing references are allowed now, so each waiting row is applied or skipped
            // exactly once.
            foreach (var row in _pending)
            {
                TryApply(row, false);
            }
            _pending = new List<Incoming>();
        }

        /// <summary>
        /// Returns false only when deferral is allowed and a reference is missing. Deletes,
        /// projections, constraint failures and every other result return true.
        /// </summary>
        private bool TryApply(Incoming row, bool allowDeferral)
        {
            try
            {
                if (row.Deleted)
                {
                    _db.DeleteByUuid(row.Table, row.Uuid, row.UpdatedAt);
                    return true;
                }
                if (SyncPayload.IsProjection(row.Table, row.Payload))
                {
                    Ignored++;
                    return true;
                }

                var (values, missingReference) = SyncPayload.FromPayload(row.Table, row.Payload, _resolver.IdFor, ColumnsFor(row.Table));
                if (missingReference && allowDeferral) return false;

                // The absence of a ParentId reference in the payload is passed on to
                // ApplyIncoming.
                var parentUuid = row.Payload.GetValueOrDefault(SyncReferences.RefKey("ParentId")) as string;
                var noParent = string.IsNullOrEmpty(parentUuid);
                var result = _db.ApplyIncoming(row.Table, row.Uuid, row.UpdatedAt, values, Claimed, noParent);
                // Only these four results count as applied and enter AppliedKeys. Any other result
                // is neither applied nor skipped.
                if (result is Db.ApplyResult.Inserted or Db.ApplyResult.Updated or Db.ApplyResult.Adopted or Db.ApplyResult.Merged)
                {
                    Applied++;
                    AppliedKeys.Add(AppliedKey(row.Table, row.Uuid, row.UpdatedAt));
                }
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 19) // SQLITE_CONSTRAINT
            {
                // A row that breaks a local constraint is counted and named, and the pull carries
                // on.
                Skipped++;
                SkippedRows.Add(row.Table + ":" + row.Uuid);
            }
            return true;
        }

        private IReadOnlyList<string> ColumnsFor(string table)
        {
            if (!_columns.TryGetValue(table, out var columns))
            {
                _columns[table] = columns = _db.ColumnsOf(table);
            }
            return columns;
        }

        private static IEnumerable<string> Ordered(IEnumerable<string> tables)
        {
            var present = tables.ToList();
            // Known tables come in ApplyOrder; any others follow in the order they appeared.
            return SyncReferences.ApplyOrder.Where(present.Contains)
                .Concat(present.Where(t => !SyncReferences.ApplyOrder.Contains(t)));
        }

        private static int OrderIndex(string table)
        {
            // Tables not in ApplyOrder sort last.
            var index = Array.IndexOf(SyncReferences.ApplyOrder, table);
            return index >= 0 ? index : int.MaxValue;
        }
    }

    /// <summary>Turns a referenced row's uuid back into this computer's id, remembering hits.</summary>
    private sealed class Resolver
    {
        private readonly Db _db;
        private readonly Dictionary<string, long> _hits = new(StringComparer.Ordinal);

        public Resolver(Db db)
        {
            _db = db;
        }

        /// <summary>
        /// Only hits are cached. A miss is looked up again next time, so a row that arrives later
        /// resolves when a deferred row is retried.
        /// </summary>
        public long? IdFor(string table, string uuid)
        {
            var key = table + ":" + uuid;
            if (_hits.TryGetValue(key, out var id)) return id;
            if (!_db.HasSyncTable(table)) return null;

            var found = _db.IdForUuid(table, uuid);
            if (found.HasValue)
            {
                _hits[key] = found.Value;
            }
            return found;
        }
    }

    /// <summary>
    /// Returns the HTTP status and, on failure, the body; SendIsolatingAsync decides from them
    /// whether to split.
    /// </summary>
    internal delegate Task<(int, string)> BatchSend(IReadOnlyList<Outgoing> batch);

    /// <summary>
    /// Fetches up to limit rows with seq above after, in ascending seq order.
    /// </summary>
    internal delegate Task<IReadOnlyList<Incoming>> PageFetch(long after, int limit, CancellationToken ct);

    public enum PeekStatus
    {
        Answered = 0,
        /// <summary>
        /// The server has no sync_peek; this instance stops asking.
        /// </summary>
        Legacy = 1,
        SignedOut = 2,
        Failed = 3,
    }

    public enum RunOutcome
    {
        Synced = 0,
        UpToDate = 1,
        Refused = 2,
        SignedOut = 3,
        Failed = 4,
    }
}
