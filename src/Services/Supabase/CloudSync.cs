using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using CynoVo.Data;

namespace CynoVo.Services.Supabase;

/// <summary>
/// Cross-device preference sync over PostgREST + GoTrue, against the
/// <c>core.devices</c> and <c>core.app_preferences</c> tables.
///
/// WHAT SYNCS, AND WHY ONLY THIS: financial data stays local. Preferences are
/// the one thing that needs to travel BETWEEN machines to be useful at all,
/// and they are not sensitive.
/// </summary>
public class CloudSync
{
    /// <summary>The settings-table keys that travel between devices. Widening
    /// this slice is a key here, not a schema migration.</summary>
    public static readonly string[] SyncedSettings =
    {
        "UiPalette", "UiFont", "UiFontSize", "UiCorner",
        "UiDisplayFont", "UiAccent", "UiAccent2",
        "SalesTaxPct", "BudgetMethod", "BudgetMethodSource",
    };

    /// <summary>
    /// Part of the uniqueness key for both devices and app_preferences rows; changing it orphans
    /// existing cloud rows.
    /// </summary>
    public const string AppKey = "finance";
    private const string InstallIdSetting = "InstallId";
    /// <summary>
    /// Stamped after both adopt and push, so it records the last sync of either direction, not only
    /// pushes.
    /// </summary>
    private const string LastPushSetting = "CloudPrefsPushedAt";
    /// <summary>
    /// Hash of the synced settings as of the last sync; a mismatch means this device edited since.
    /// </summary>
    private const string PrefsHashSetting = "CloudPrefsHash";
    private static readonly HttpClient Http = CynoVo.Services.Security.GatedHttp.Client(
        CynoVo.Services.Security.Connector.SyncSend, TimeSpan.FromSeconds(20));

    private readonly Db _db;
    private readonly SupabaseAuth _auth;

    public CloudSync(Db db, SupabaseAuth auth)
    {
        _db = db;
        _auth = auth;
    }

    /// <summary>A stable per-install GUID, created on first use and kept in
    /// the DB rather than the registry so backing up the DB also backs up
    /// "which machine is this" — the two are inseparable in practice.</summary>
    public string InstallId
    {
        get
        {
            // Empty or whitespace counts as unset, so a blanked value gets a new GUID and this
            // machine registers as a new device.
            var existing = _db.GetSetting(InstallIdSetting, "");
            if (!string.IsNullOrWhiteSpace(existing)) return existing;
            var fresh = Guid.NewGuid().ToString();
            _db.SetSetting(InstallIdSetting, fresh);
            return fresh;
        }
    }

    /// <summary>
    /// Push local preferences up and adopt anything newer that came down.
    /// Never touches a financial row — that is the whole point of this file.
    /// Returns a human-readable outcome for the Settings line; throws nothing.
    /// </summary>
    public async Task<string> SyncAsync(CancellationToken ct = default)
    {
        var token = await _auth.GetAccessTokenAsync(ct);
        // GetAccessTokenAsync is awaited first, so User is read after any refresh it performs.
        if (token == null || _auth.User == null)
            return "Not signed in — nothing to sync.";
        try
        {
            await RegisterDeviceAsync(token, ct);
            return await SyncPreferencesAsync(token, _auth.User.Id, ct);
        }
        catch (Exception e)
        {
            // Turns every failure, including cancellation, into a status line instead of throwing.
            return "Sync failed: " + e.Message;
        }
    }

    /// <summary>Upsert this install into <c>core.devices</c>, so per-device
    /// state has somewhere to hang. Idempotent: one row per install, so a
    /// second call only refreshes <c>last_seen_at</c>.</summary>
    public async Task RegisterDeviceAsync(string token, CancellationToken ct = default)
    {
        // Field names must match the core.devices column names, since PostgREST maps JSON keys to
        // columns.
        var row = new
        {
            user_id = _auth.User!.Id,
            install_id = InstallId,
            machine_name = Environment.MachineName,
            platform = "windows",
            app_key = AppKey,
            app_version = typeof(CloudSync).Assembly.GetName().Version?.ToString() ?? "2.0.0",
            last_seen_at = DateTimeOffset.UtcNow,
        };
        using var request = Request(HttpMethod.Post, DevicesUpsertPath, token,
            CynoVo.Services.Security.Connector.SyncSend);
        // merge-duplicates turns the insert into an upsert on DevicesUpsertPath's on_conflict
        // columns, so a repeat call updates one row and does not add another.
        request.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
        request.Content = JsonContent.Create(new[] { row });
        // Content-Profile picks the core schema for a write; reads use Accept-Profile instead.
        request.Content.Headers.Add("Content-Profile", "core");
        using var response = await Http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"device registration returned {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync(ct)}");
    }

    /// <summary>Last-write-wins across devices for this account, at the
    /// granularity of the WHOLE preference blob rather than per key: two
    /// devices editing different keys still clobber each other. Reports what
    /// it did.</summary>
    private async Task<string> SyncPreferencesAsync(string token, string userId, CancellationToken ct)
    {
        var (remote, remoteAt) = await FetchPreferencesAsync(token, userId, ct);
        // An unparsable or absent stamp becomes MinValue, so any remote row counts as newer.
        var lastSync = DateTimeOffset.TryParse(_db.GetSetting(LastPushSetting, ""), out var ls)
            ? ls : DateTimeOffset.MinValue;
        // Timestamped sync + saved-here hash guard against clobbering changes
        // made while this device was offline. A hash never stored (a new install) counts as not
        // changed here, so the account's preferences are adopted rather than overwritten.
        var storedHash = _db.GetSetting(PrefsHashSetting, "");
        var changedHere = storedHash.Length > 0 && LocalHash() != storedHash;
        var decision = Decide(remote != null, remoteAt, lastSync, changedHere);
        if (remote != null && decision == SyncDirection.Adopt)
        {
            var applied = ApplyRemote(remote);
            // Re-hashes after applying, so the next sync sees changedHere false until the user
            // edits again.
            StampSynced();
            return applied == 0 ? "Already up to date."
                : $"Applied {applied} setting{(applied == 1 ? "" : "s")} from your other devices.";
        }
        var pushed = await PushPreferencesAsync(token, userId, ct);
        // When nothing changed here the push still runs, refreshing the cloud copy, but reports no
        // change unless the account had no copy yet.
        return !changedHere && remote != null ? "Already up to date."
            : $"Sent {pushed} setting{(pushed == 1 ? "" : "s")} to your other devices.";
    }

    public enum SyncDirection { Adopt, Push }

    /// <summary>Every synced setting as one deterministic string, hashed, so
    /// a later sync can tell whether anything changed here.</summary>
    private string LocalHash()
    {
        // Unit separator between pairs keeps "a=b" + "c" distinct from "a=bc"; order follows
        // SyncedSettings, so reordering that array changes every hash once and triggers a push.
        var blob = string.Join("\u001F", SyncedSettings.Select(k => k + "=" + _db.GetSetting(k, "")));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(blob)));
    }

    /// <summary>Local bookkeeping after a successful sync: when this account
    /// last synced, and what the local settings hashed to — so a later call
    /// can tell genuine local edits from values that arrived remotely.</summary>
    private void StampSynced()
    {
        _db.SetSetting(LastPushSetting, DateTimeOffset.UtcNow.ToString("O"));
        _db.SetSetting(PrefsHashSetting, LocalHash());
    }

    /// <summary>Adopt when the remote copy is newer than this device's last
    /// sync AND this device has not edited since; push otherwise.
    /// <para>The pure core of SyncAsync, so the decision is testable without
    /// a server. A device that has never synced anchors at DateTimeOffset
    /// .MinValue.</para></summary>
    public static SyncDirection Decide(bool remoteExists, DateTimeOffset remoteUpdatedAt,
        DateTimeOffset lastSync, bool changedHere)
    {
        // Strict greater-than: a remote stamp equal to lastSync does not adopt. Any local edit
        // makes this device push, overwriting the remote blob whole.
        if (remoteExists && remoteUpdatedAt > lastSync && !changedHere)
            return SyncDirection.Adopt;
        return SyncDirection.Push;
    }

    private async Task<(Dictionary<string, string>? Prefs, DateTimeOffset UpdatedAt)> FetchPreferencesAsync(
        string token, string userId, CancellationToken ct)
    {
        using var request = Request(HttpMethod.Get,
            // PostgREST filter syntax: column=eq.<value>, ampersand-separated.
            $"app_preferences?user_id=eq.{userId}&app_key=eq.{AppKey}&select=prefs,updated_at",
            token, CynoVo.Services.Security.Connector.SyncReceive);
        request.Headers.Add("Accept-Profile", "core");
        using var response = await Http.SendAsync(request, ct);
        // A failed read is treated like no remote row, which steers Decide to Push.
        if (!response.IsSuccessStatusCode) return (null, DateTimeOffset.MinValue);
        var body = await response.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(body);
        // Zero rows means this account has never pushed preferences.
        if (doc.RootElement.GetArrayLength() == 0) return (null, DateTimeOffset.MinValue);
        var row = doc.RootElement[0];
        // A missing or unparsable updated_at becomes MinValue, so that remote never counts as
        // newer.
        var updatedAt = row.TryGetProperty("updated_at", out var u)
            && u.GetString() is { } us && DateTimeOffset.TryParse(us, out var parsed)
            ? parsed : DateTimeOffset.MinValue;
        var prefs = new Dictionary<string, string>();
        if (row.TryGetProperty("prefs", out var p) && p.ValueKind == JsonValueKind.Object)
            foreach (var prop in p.EnumerateObject())
                prefs[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                    ? prop.Value.GetString() ?? "" : prop.Value.ToString();
        return (prefs, updatedAt);
    }

    /// <summary>Upsert the synced subset as one row. Whole-blob, keyed by
    /// (user_id, app_key) — the schema's unique constraint.</summary>
    private async Task<int> PushPreferencesAsync(string token, string userId, CancellationToken ct)
    {
        // Unset keys go up as empty strings, so the blob always carries every synced key.
        var prefs = SyncedSettings.ToDictionary(key => key, key => _db.GetSetting(key, ""));
        using var request = Request(HttpMethod.Post, "app_preferences", token,
            CynoVo.Services.Security.Connector.SyncSend);
        // Upsert on the table's unique (user_id, app_key), replacing the whole prefs blob.
        request.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
        request.Content = JsonContent.Create(new[] { new { user_id = userId, app_key = AppKey, prefs } });
        request.Content.Headers.Add("Content-Profile", "core");
        using var response = await Http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"preference push returned {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync(ct)}");
        // Stamped only after the server accepts; a failed push throws first and leaves the old
        // hash, so the edit is retried next sync.
        StampSynced();
        return prefs.Count;
    }

    /// <summary>Write remote values that differ from local. Only ever the
    /// synced subset — the cloud does not know about any other key.</summary>
    private int ApplyRemote(Dictionary<string, string> remote)
    {
        var applied = 0;
        foreach (var key in SyncedSettings)
        {
            // Keys absent from the remote blob are left alone locally, not cleared; equal values
            // are not counted.
            if (!remote.TryGetValue(key, out var value) || _db.GetSetting(key, "") == value) continue;
            _db.SetSetting(key, value);
            applied++;
        }
        return applied;
    }

    public const string DevicesUpsertPath = "devices?on_conflict=user_id,install_id,app_key";

    /// <summary>A PostgREST request against the core schema, authenticated as
    /// the user (never the service role — that key must not ship).</summary>
    private HttpRequestMessage Request(HttpMethod method, string path, string token,
        CynoVo.Services.Security.Connector connector)
    {
        // Token is the user's own access token; row access is whatever the server grants that
        // user.
        var request = new HttpRequestMessage(method, _auth.Config.RestEndpoint(path));
        request.Headers.Add("apikey", _auth.Config.PublishableKey);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // Tags the request with its connector for the GatedHttp client's handling.
        request.Options.Set(CynoVo.Services.Security.GatedHttp.ConnectorOption, connector);
        return request;
    }
}
