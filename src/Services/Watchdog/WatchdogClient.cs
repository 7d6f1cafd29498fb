using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using CynoVo.Data;
using CynoVo.Services.Security;
using CynoVo.Services.Supabase;

namespace CynoVo.Services.Watchdog;

/// <summary>
/// The customer's end of the Watchdog Program: calls the mailbox functions on the server with the customer's own
/// Command account login. Every call carries the access token and goes through the gated Watchdog connector.
/// Nothing goes out while the server has no Watchdog yet (see <see cref="Refused"/>).
/// </summary>
public sealed class WatchdogClient : IWatchdogMailbox
{
    private readonly SupabaseAuth _auth;
    private readonly SupabaseConfig _config;
    private readonly HttpClient _http;

    public WatchdogClient(Db db, SupabaseAuth auth, HttpClient? http = null)
    {
        _auth = auth;
        _config = SupabaseConfig.Load(db);
        // Without an injected client, calls go through the WatchdogSend gate with a 60-second
        // timeout; an injected client is used as given.
        _http = http ?? GatedHttp.Client(Connector.WatchdogSend, TimeSpan.FromSeconds(60));
    }

    /// <summary>Join the program. Returns the membership id, the line salt and when the membership started.</summary>
    public async Task<(Guid WatchdogId, string LineSalt, DateTime JoinedAt)> JoinAsync(CancellationToken ct = default)
    {
        using var doc = await CallAsync("join", new { }, ct);
        // The join function may answer with a row set or with a single object; only the first row
        // of an array is read.
        var r = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement[0] : doc.RootElement;
        return (r.GetProperty("watchdog_id").GetGuid(),
                r.GetProperty("line_salt").GetString() ?? "",
                r.GetProperty("joined_at").GetDateTime());
    }

    public async Task<WatchdogServerStatus> StatusAsync(CancellationToken ct = default)
    {
        using var doc = await CallAsync("status", new { }, ct);
        var r = doc.RootElement;

        // Absent fields read as false, empty, null or 0. JoinedAt is read only when it is a JSON
        // string, so a JSON null date stays null.
        return new WatchdogServerStatus(
            SignedIn: Bool(r, "signed_in"),
            Joined: Bool(r, "joined"),
            LineSalt: r.TryGetProperty("line_salt", out var ls) ? ls.GetString() ?? "" : "",
            JoinedAt: r.TryGetProperty("joined_at", out var ja) && ja.ValueKind == JsonValueKind.String ? ja.GetDateTime() : null,
            Blocked: Bool(r, "blocked"),
            LinesToday: r.TryGetProperty("lines_today", out var lt) ? lt.GetInt32() : 0,
            LinesTotal: r.TryGetProperty("lines_total", out var lo) ? lo.GetInt64() : 0,
            DailyCap: r.TryGetProperty("daily_cap", out var cap) ? cap.GetInt32() : 0);
    }

    /// <summary>Send prepared lines. Duplicates are counted, not stored; every line the server refuses comes back with
    /// its index and a reason instead of vanishing.</summary>
    public async Task<WatchdogSubmitResult> SubmitAsync(IReadOnlyList<WatchdogLine> lines, CancellationToken ct = default)
    {
        // PostgREST matches body keys to the function's argument names, so p_lines must stay the
        // parameter's name. Each line is sent with its JsonPropertyName keys.
        using var doc = await CallAsync("submit_lines", new { p_lines = lines }, ct);
        var r = doc.RootElement;
        var rejected = new List<(int Index, string Reason)>();
        // A missing or non-array rejected field means none were refused. Accepted and duplicates
        // are required and throw when absent.
        if (r.TryGetProperty("rejected", out var rej) && rej.ValueKind == JsonValueKind.Array)
            foreach (var x in rej.EnumerateArray())
                rejected.Add((x.GetProperty("index").GetInt32(), x.GetProperty("reason").GetString() ?? ""));
        return new WatchdogSubmitResult(r.GetProperty("accepted").GetInt32(), r.GetProperty("duplicates").GetInt32(), rejected);
    }

    /// <summary>Leave the program. Returns how many lines the server deleted, or 0 when it doesn't say.</summary>
    public async Task<int> LeaveAsync(CancellationToken ct = default)
    {
        using var doc = await CallAsync("leave", new { }, ct);
        return doc.RootElement.TryGetProperty("deleted_lines", out var n) ? n.GetInt32() : 0;
    }

    private async Task<JsonDocument> CallAsync(string function, object body, CancellationToken ct)
    {
        // Without a token nothing is sent, and the refusal and its words match the server's
        // watchdog_signed_out answer.
        var token = await _auth.GetAccessTokenAsync(ct)
            ?? throw new WatchdogException(WatchdogRefusal.SignedOut,
                "Sign in to your Soldeto Command account first (Settings ▸ Account).");

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_config.Url}/rest/v1/rpc/{function}");
        request.Headers.Add("apikey", _config.PublishableKey);
        // The Content-Profile header routes the call to the function in the Watchdog schema.
        request.Headers.Authorization = new("Bearer", token);
        request.Headers.Add("Content-Profile", AppChannel.WatchdogSchema);
        request.Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");

        using var response = await _http.SendAsync(request, ct);
        var payload = await response.Content.ReadAsStringAsync(ct);
        // The body is read before the status check so Refused can pick the message and code out of
        // an error answer.
        if (!response.IsSuccessStatusCode) throw Refused(payload, (int)response.StatusCode);
        // A success with an empty body becomes an empty object, so the optional reads fall back to
        // their defaults instead of failing to parse. The caller disposes the returned document.
        return JsonDocument.Parse(payload.Trim().Length == 0 ? "{}" : payload);
    }

    /// <summary>Turn the server's error answer into a typed refusal with words for the customer. "Watchdog isn't switched
    /// on at headquarters yet" and "that login may not do this" are different stories and need different words.</summary>
    public static WatchdogException Refused(string payload, int status)
    {
        var message = ""; var code = "";
        try
        {
            using var doc = JsonDocument.Parse(payload);
            if (doc.RootElement.TryGetProperty("message", out var m)) message = m.GetString() ?? "";
            if (doc.RootElement.TryGetProperty("code", out var c)) code = c.GetString() ?? "";
        }
        catch (JsonException) { /* not JSON: fall back to the status code */ }

        // 406/PGRST106: the schema is not exposed yet. PGRST202: the function is missing.
        // Either way the server has no Watchdog yet: nothing went out and the prices stay home.
        if (status == 406 || code == "PGRST106" || code == "PGRST202"
            || message.Contains("schema must be one of", StringComparison.OrdinalIgnoreCase))
            return new(WatchdogRefusal.NotSetUp,
                "The Watchdog Program isn't switched on at headquarters yet. Nothing was sent; your prices stay here until it is.");
        // Refusals are matched by prefix, so text after the watchdog_ token doesn't change the
        // kind. These tests only run once the not-set-up test has failed.
        if (message.StartsWith("watchdog_signed_out"))
            return new(WatchdogRefusal.SignedOut, "Sign in to your Soldeto Command account first (Settings ▸ Account).");
        if (message.StartsWith("watchdog_not_member"))
            return new(WatchdogRefusal.NotMember, "This account isn't a member of the Watchdog Program. Join again to send prices.");
        if (message.StartsWith("watchdog_blocked"))
            return new(WatchdogRefusal.Blocked, "This membership can no longer send prices. Contact Soldeto Command if you think that's a mistake.");
        if (message.StartsWith("watchdog_daily_cap"))
            return new(WatchdogRefusal.DailyCap, "That's today's limit of lines. The rest will go tomorrow.");
        if (message.StartsWith("watchdog_full"))
            return new(WatchdogRefusal.MailboxFull, "Headquarters is catching up. Your prices are kept here and will go later.");
        // An unknown message is shown as the server wrote it. With no message, the status fills
        // in, so an empty 500 answer gives "(HTTP 500)".
        return new(WatchdogRefusal.Other, message.Length > 0 ? message : $"Headquarters didn't accept that (HTTP {status}). Try again in a moment.");
    }

    /// <summary>
    /// Only a JSON true counts; false, null, a string or an absent field all read as false.
    /// </summary>
    private static bool Bool(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
