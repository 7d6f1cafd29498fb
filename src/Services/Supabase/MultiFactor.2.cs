using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CynoVo.Data;
using CynoVo.Services.Security;

namespace CynoVo.Services.Supabase;

/// <summary>
/// Two-factor authentication, atop Supabase's GoTrue MFA API. Only
/// authenticator-app TOTP factors are offered.
///
/// GoTrue takes the TOTP code in the request BODY, never in the URL.
/// </summary>
public sealed class MultiFactor
{
    private readonly SupabaseAuth _auth;
    private readonly SupabaseConfig _config;
    private readonly HttpClient _http;

    public MultiFactor(Db db, SupabaseAuth auth, HttpClient? http = null)
    {
        _auth = auth;
        _config = SupabaseConfig.Load(db);
        _http = http ?? GatedHttp.Client(Connector.Account, TimeSpan.FromSeconds(30), null);
    }

    /// <summary>
    /// The assurance level, read from the "aal" claim of the current session's
    /// access token.
    /// </summary>
    public AssuranceLevel Level
    {
        get
        {
            var token = _auth.Session?.AccessToken;
            if (string.IsNullOrWhiteSpace(token)) return AssuranceLevel.None;

            // Only the exact string "aal2" raises the level; a missing, non-string or unreadable
            // claim falls to Aal1 while a token exists.
            return string.Equals(ReadClaim(token, "aal"), "aal2", StringComparison.Ordinal)
                ? AssuranceLevel.Aal2
                : AssuranceLevel.Aal1;
        }
    }

    /// <summary>True once a code has been verified this session.</summary>
    public bool IsStepUpSatisfied => Level == AssuranceLevel.Aal2;

    /// <summary>Begins enrolment for an authenticator-app TOTP factor.</summary>
    public async Task<MfaEnrollment> EnrollAsync(
        string friendlyName = "Authenticator",
        CancellationToken ct = default)
    {
        using var document = await SendAsync(HttpMethod.Post,
            "/auth/v1/factors",
            new { factor_type = "totp", friendly_name = friendlyName },
            ct);

        var root = document.RootElement;
        // The material may be nested under "totp" or sit at the top level —
        // read either shape.
        var totp = root.TryGetProperty("totp", out var nested) ? nested : root;

        // Missing fields become empty strings rather than null, so callers must treat "" as
        // absent.
        return new MfaEnrollment(
            Str(root, "id") ?? "",
            Str(totp, "secret") ?? "",
            Str(totp, "qr_code") ?? "",
            Str(totp, "uri") ?? "");
    }

    /// <summary>
    /// Completes enrolment — and, on a later sign-in, step-up challenge — by
    /// supplying a code. On success the account is at
    /// <see cref="AssuranceLevel.Aal2"/>.
    /// </summary>
    public async Task<AuthResult> VerifyAsync(
        string factorId,
        string code,
        CancellationToken ct = default)
    {
        // Keeps digits only, so spaces or dashes typed or pasted between groups are dropped before
        // the length check.
        code = new string((code ?? "").Where(char.IsDigit).ToArray());
        // Accepts six to eight digits after stripping; anything outside that range fails without
        // contacting the server.
        if (code.Length < 6 || code.Length > 8)
            return AuthResult.Fail("Enter the 6-digit code from your authenticator app.");

        try
        {
            // Each verify needs a fresh challenge id, so the challenge call always precedes verify
            // within the same attempt.
            using var challenge = await SendAsync(HttpMethod.Post,
                $"/auth/v1/factors/{factorId}/challenge", new { }, ct);

            // A challenge response without a string "id" sends an empty challenge_id, leaving the
            // server to reject the verify.
            var challengeId = Str(challenge.RootElement, "id") ?? "";

            using var verified = await SendAsync(HttpMethod.Post,
                $"/auth/v1/factors/{factorId}/verify",
                new { factor_id = factorId, challenge_id = challengeId, code }, ct);

            // Adopt the session returned by the verify call, which carries the
            // aal2 claim, rather than refreshing.
            return _auth.AdoptVerifiedSession(verified.RootElement);
        }
        catch (Exception ex)
        {
            return AuthResult.Fail(Readable(ex.Message));
        }
    }

    /// <summary>The enrolled factors, for the settings view.</summary>
    public async Task<IReadOnlyList<MfaFactor>> ListAsync(CancellationToken ct = default)
    {
        var factors = new List<MfaFactor>();

        try
        {
            using var document = await SendAsync(HttpMethod.Get, "/auth/v1/factors", null, ct);

            // A response without "all" yields an empty list; the catch below also turns any
            // transport or parse failure into an empty list.
            if (!document.RootElement.TryGetProperty("all", out var all))
                return factors;

            foreach (var f in all.EnumerateArray())
            {
                factors.Add(new MfaFactor(
                    Str(f, "id") ?? "",
                    Str(f, "factor_type") ?? "totp",
                    Str(f, "friendly_name") ?? "Authenticator",
                    Str(f, "status") ?? "unverified"));
            }
        }
        catch { /* report nothing rather than fail */ }

        return factors;
    }

    /// <summary>
    /// Removes a factor. Requires AAL2 — without this gate, a stolen session
    /// could strip the second factor and leave the password alone.
    /// </summary>
    public async Task<AuthResult> UnenrollAsync(string factorId, CancellationToken ct = default)
    {
        // Checked locally from the token's claim before any request; an Aal1 or signed-out session
        // never reaches the delete call.
        if (!IsStepUpSatisfied)
            return AuthResult.Fail("Enter a code from your authenticator app before removing it.");

        try
        {
            using var response = await SendAsync(HttpMethod.Delete,
                $"/auth/v1/factors/{factorId}", null, ct);

            return new AuthResult(true, "Authenticator removed.", null);
        }
        catch (Exception ex)
        {
            return AuthResult.Fail(Readable(ex.Message));
        }
    }

    // ── Transport ─────────────────────────────────────────────────────────

    private async Task<JsonDocument> SendAsync(
        HttpMethod method,
        string path,
        object? body,
        CancellationToken ct)
    {
        // Fetches the token on every call, so each request uses whatever session the auth service
        // currently holds.
        var token = await _auth.GetAccessTokenAsync(ct)
            ?? throw new InvalidOperationException("Sign in first.");

        using var request = new HttpRequestMessage(method, _config.Url + path);
        request.Headers.Add("apikey", _config.PublishableKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            request.Content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        using var response = await _http.SendAsync(request, ct);
        // The body is read before the status check so error responses can supply their own
        // message.
        var payload = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ErrorFrom(payload, (int)response.StatusCode));

        // An empty success body, as a delete may return, parses as an empty object so callers can
        // still dispose a document.
        return string.IsNullOrWhiteSpace(payload)
            ? JsonDocument.Parse("{}")
            : JsonDocument.Parse(payload);
    }

    private static string ErrorFrom(string payload, int status)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            // Keys are tried in this order; the first non-empty string wins, falling back to the
            // HTTP status text.
            foreach (var key in new[] { "msg", "message", "error_description", "error" })
            {
                var value = Str(document.RootElement, key);
                if (!string.IsNullOrEmpty(value)) return value;
            }
        }
        catch (JsonException) { }
        return $"The server refused the request (HTTP {status}).";
    }

    private static string Readable(string message)
    {
        // Both words must appear, case-insensitively, before the message is replaced with the
        // retry hint; other server text passes through unchanged.
        if (message.Contains("invalid", StringComparison.OrdinalIgnoreCase) &&
            message.Contains("code", StringComparison.OrdinalIgnoreCase))
        {
            return "That code was not accepted. Codes change every 30 seconds — try the current one.";
        }
        return message;
    }

    // ── Claims ────────────────────────────────────────────────────────────

    /// <summary>
    /// Reads one claim out of a JWT payload. The token's signature is not
    /// verified here.
    /// </summary>
    internal static string? ReadClaim(string jwt, string claim)
    {
        try
        {
            var parts = jwt.Split('.');
            if (parts.Length < 2) return null;

            // JWT segments use the URL-safe alphabet; map '-' and '_' back to '+' and '/' before
            // standard Base64 decoding.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Base64url drops padding; pad to a multiple of four so Convert accepts it. A 43-char
            // segment gets one '=' (43 % 4 = 3, (4 - 3) % 4 = 1); a 44-char segment gets none.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');

            using var document = JsonDocument.Parse(Convert.FromBase64String(payload));
            return Str(document.RootElement, claim);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null unless the element is an object whose property is a JSON string, so numbers,
    /// nulls and arrays all read as absent.
    /// </summary>
    private static string? Str(JsonElement element, string property)
        => element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
}
