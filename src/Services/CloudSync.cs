/*
 * Keeps a fixed set of settings in step with one server row per account and app, and records this
 * install in a device registry. SyncAsync needs an access token and a signed-in user. It registers
 * the device first, then either adopts the server's preferences or pushes this device's own, and
 * returns any exception as a message. The choice compares the server's updated_at with a stored
 * sync stamp, and a SHA-256 fingerprint of the synced settings with a stored one. StampSynced
 * rewrites both stored values after an adopt or a successful push, and the next sync reads them.
 * Every request is built by Request and sent through one static client.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text;
using CynoVo.Data;
using CynoVo.Services.Security;
using CynoVo.Services.Supabase;

namespace CynoVo.Services;

// Cross-device preferences and install registry.
public class CloudSync
{
    public const string AppKey = "finance";
    /// <summary>
    /// Only these keys are hashed, pushed and applied. Remote keys outside this list are ignored.
    /// Reordering it changes LocalHash, so every device would look changed once.
    /// </summary>
    public static readonly string[] SyncedSettings =
    {
        "UiPalette", "UiFont", "UiFontSize", "UiCorner", "UiDisplayFont",
        "UiAccent", "UiAccent2", "SalesTaxPct", "BudgetMethod", "BudgetMethodSource"
    };

    const string InstallIdSetting = "InstallId";
    const string LastPushSetting = "CloudPrefsPushedAt";
    const string PrefsHashSetting = "CloudPrefsHash";
    public const string DevicesUpsertPath = "devices?on_conflict=user_id,install_id,app_key";

    readonly Db _db;
    readonly SupabaseAuth _auth;
    static readonly HttpClient Http = GatedHttp.Client(Connector.SyncSend, TimeSpan.FromSeconds(20), null);

    public CloudSync(Db db, SupabaseAuth auth)
    {
        _db = db;
        _auth = auth;
    }

    public string InstallId
    {
        get
        {
            // The first read stores a new GUID and later reads return it. A blank or whitespace
            // value is replaced. The registry upsert keys on this id, so replacing it registers
            // the device again as a new one.
            var existing = _db.GetSetting(InstallIdSetting, "");
            if (!string.IsNullOrWhiteSpace(existing)) return existing;
            var fresh = Guid.NewGuid().ToString();
            _db.SetSetting(InstallIdSetting, fresh);
            return fresh;
        }
    }

    public async Task<string> SyncAsync(CancellationToken ct = default)
    {
        var token = await _auth.GetAccessTokenAsync(ct);
        // The sign-in check runs before the try block, so this case is reported without an
        // exception.
        if (token is null || _auth.User is null) return "Not signed in — nothing to sync.";
        try
        {
            // If registration throws, the preference sync is skipped and the failure text is
            // returned instead.
            await RegisterDeviceAsync(token, ct);
            return await SyncPreferencesAsync(token, _auth.User.Id, ct);
        }
        catch (Exception ex)
        {
            return "Sync failed: " + ex.Message;
        }
    }

    // Keeps "which devices have ever signed in to this account" current,
    // stamping when this device was last seen.
    public async Task RegisterDeviceAsync(string token, CancellationToken ct = default)
    {
        // This relies on the caller having checked User, as SyncAsync does.
        var user = _auth.User!;
        // app_version falls back to "2.0.0" when the assembly carries no version.
        var row = new
        {
            user_id = user.Id,
            install_id = InstallId,
            device_name = Environment.MachineName,
            platform = "windows",
            app_key = AppKey,
            app_version = typeof(CloudSync).Assembly.GetName().Version?.ToString() ?? "2.0.0",
            last_seen_at = DateTimeOffset.UtcNow
        };

        // merge-duplicates makes the POST an upsert, and the conflict key has
        // to be named in the path or the merge falls back to the primary key
        // and never fires.
        using var request = Request(HttpMethod.Post, DevicesUpsertPath, token, Connector.SyncSend);
        request.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
        request.Content = JsonContent.Create(new[] { row });
        // Content-Profile selects the core schema for writes. The GET in FetchPreferencesAsync
        // uses Accept-Profile instead.
        request.Content.Headers.Add("Content-Profile", "core");

        using var response = await Http.SendAsync(request, ct);
        // The status and body go into the exception, which SyncAsync turns into "Sync failed:
        // ...".
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(
                $"device registration returned {(int)response.StatusCode}: {body}");
        }
    }

    async Task<string> SyncPreferencesAsync(string token, string userId, CancellationToken ct)
    {
        var (remote, remoteUpdatedAt) = await FetchPreferencesAsync(token, userId, ct);
        // A missing or unparsable stamp becomes MinValue, so any parsed server time counts as
        // newer.
        var lastSync = DateTimeOffset.TryParse(_db.GetSetting(LastPushSetting, ""), out var ts) ? ts : DateTimeOffset.MinValue;
        // Before the first stamp the stored hash is "", which never equals a 64-character hex
        // digest. A first sync therefore always counts as changed and pushes.
        var changedHere = LocalHash() != _db.GetSetting(PrefsHashSetting, "");

        // Adopt only when the server copy is newer and this device has nothing
        // changed since the last push. Otherwise push this device's settings.
        if (remote is not null && Decide(true, remoteUpdatedAt, lastSync, changedHere) == SyncDirection.Adopt)
        {
            // Adopting can change nothing. The stamp is still taken so the same remote isn't
            // adopted on every run.
            var applied = ApplyRemote(remote);
            StampSynced();
            return applied == 0 ? "Already up to date." : $"Applied {applied} setting{(applied == 1 ? "" : "s")} from your other devices.";
        }
        // This path is also taken when remote is null, which covers no row or a failed fetch.
        var pushed = await PushPreferencesAsync(token, userId, ct);
        // A push runs even when nothing changed here, but then reports up to date. The count is
        // every synced key, not the changed ones.
        return changedHere ? $"Sent {pushed} setting{(pushed == 1 ? "" : "s")} to your other devices." : "Already up to date.";
    }

    /// <summary>Whether to take the server's settings or send this device's.</summary>
    public enum SyncDirection { Adopt, Push }

    /// <summary>
    /// The sync decision, with no I/O. Adopt only when the server has
    /// something strictly newer than our last sync and we have changed
    /// nothing here. Anything else pushes.
    /// </summary>
    public static SyncDirection Decide(bool remoteExists, DateTimeOffset remoteUpdatedAt, DateTimeOffset lastSync, bool changedHere) =>
        remoteExists && remoteUpdatedAt > lastSync && !changedHere
            ? SyncDirection.Adopt
            : SyncDirection.Push;

    // Fingerprint of the synced settings as they stand on this device.
    string LocalHash()
    {
        var payload = string.Join("\u001F", SyncedSettings.Select(k => k + "=" + _db.GetSetting(k, "")));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }

    void StampSynced()
    {
        // Stamp the sync time and the settings we now match, so an unchanged
        // device does not keep re-adopting a remote it already has.
        _db.SetSetting(LastPushSetting, DateTimeOffset.UtcNow.ToString("O"));
        // After an adopt this runs once ApplyRemote has finished, so the hash matches the adopted
        // values.
        _db.SetSetting(PrefsHashSetting, LocalHash());
    }

    async Task<(Dictionary<string, string>? prefs, DateTimeOffset updatedAt)> FetchPreferencesAsync(
        string token, string userId, CancellationToken ct)
    {
        using var request = Request(HttpMethod.Get,
            $"app_preferences?user_id=eq.{Uri.EscapeDataString(userId ?? "")}&app_key=eq.{AppKey}&select=prefs,updated_at", token, Connector.SyncReceive);
        request.Headers.Add("Accept-Profile", "core");
        using var response = await Http.SendAsync(request, ct);
        // A failed request is treated the same as an absent row, so the caller pushes.
        if (!response.IsSuccessStatusCode) return (null, DateTimeOffset.MinValue);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (doc.RootElement.GetArrayLength() == 0) return (null, DateTimeOffset.MinValue);
        // Only the first row is read.
        var row = doc.RootElement[0];

        // If updated_at is missing or unparsable it becomes MinValue, and Decide can then never
        // choose Adopt for this row.
        var updatedAt = row.TryGetProperty("updated_at", out var u) &&
                        u.GetString() is { } s && DateTimeOffset.TryParse(s, out var parsed)
            ? parsed : DateTimeOffset.MinValue;

        var map = new Dictionary<string, string>();
        if (row.TryGetProperty("prefs", out var p) && p.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in p.EnumerateObject())
                map[prop.Name] = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? "" : prop.Value.ToString();
        }
        return (map, updatedAt);
    }

    async Task<int> PushPreferencesAsync(string token, string userId, CancellationToken ct)
    {
        // Every synced key is sent, with unset ones as "", so the server row always holds the full
        // set.
        var prefs = SyncedSettings.ToDictionary(key => key, key => _db.GetSetting(key, ""));
        var payload = new[]
        {
            new { user_id = userId, app_key = AppKey, prefs }
        };
        using var request = Request(HttpMethod.Post, "app_preferences", token, Connector.SyncSend);
        request.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
        request.Content = JsonContent.Create(payload);
        request.Content.Headers.Add("Content-Profile", "core");
        using var response = await Http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"preference push returned {(int)response.StatusCode}: {body}");
        }
        // Stamp the push so an unchanged device does not re-adopt the same settings.
        StampSynced();
        return prefs.Count;
    }

    int ApplyRemote(Dictionary<string, string> remote)
    {
        var changed = 0;
        foreach (var key in SyncedSettings)
        {
            // Keys absent from the remote are left as they are. Equal values are skipped and not
            // counted.
            if (!remote.TryGetValue(key, out var value)) continue;
            if (_db.GetSetting(key, "") == value) continue;
            _db.SetSetting(key, value);
            changed++;
        }
        return changed;
    }

    HttpRequestMessage Request(HttpMethod method, string path, string token, Connector connector)
    {
        // The caller passes SyncSend or SyncReceive as the connector, and it is attached to the
        // request as an option for the gated client.
        var request = new HttpRequestMessage(method, _auth.Config.RestEndpoint(path));
        request.Headers.Add("apikey", _auth.Config.PublishableKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Options.Set(GatedHttp.ConnectorOption, connector);
        return request;
    }
}
