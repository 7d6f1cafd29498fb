using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using CynoVo.Data;
using CynoVo.Services.Security;

namespace CynoVo.Services.Supabase;

/// <summary>A second factor on the account (GoTrue <c>mfa/factors</c>).</summary>
public sealed record MfaFactor(string Id, string Type, string FriendlyName, string Status)
{
    /// <summary>A factor only counts once its first challenge has been answered.</summary>
    public bool IsVerified => Status.Equals("verified", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// What the user scans to begin enrolment: the shared secret, the QR code svg
/// returned by GoTrue, and the otpauth uri.
/// </summary>
public sealed record MfaEnrollment(string FactorId, string Secret, string QrSvg, string Uri);

/// <summary>
/// TOTP multi-factor on the existing GoTrue account.
///
/// <para>The gate is <see cref="Level"/>. A password session is AAL1; only after
/// a verified challenge does the same session become AAL2. The claim is read
/// from the JWT here only to decide what the app offers next.</para>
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

    /// <summary>The session's assurance level, read from the GoTrue-issued JWT.</summary>
    public AssuranceLevel Level
    {
        get
        {
            string? token = _auth.Session?.AccessToken;
            if (string.IsNullOrWhiteSpace(token)) return AssuranceLevel.None;
            // A signed-in session without an "aal2" claim counts as AAL1.
            return ReadClaim(token, "aal") == "aal2" ? AssuranceLevel.Aal2 : AssuranceLevel.Aal1;
        }
    }

    /// <summary>True once <see cref="Level"/> reaches AAL2.</summary>
    public bool IsStepUpSatisfied => Level == AssuranceLevel.Aal2;

    /// <summary>
    /// Begins a fresh TOTP enrolment. Unverified TOTP factors left over from
    /// abandoned attempts are removed first.
    /// </summary>
    public async Task<MfaEnrollment> EnrollAsync(string friendlyName = "Authenticator", CancellationToken ct = default)
    {
        IReadOnlyList<MfaFactor> existing = await ListAsync(ct);
        // Stale unverified TOTP factors are cleared before a new one is created. A failed delete
        // is swallowed, so enrolment still goes ahead.
        foreach (MfaFactor stale in existing.Where(f => !f.IsVerified && f.Type == "totp"))
            await DiscardUnverifiedAsync(stale.Id, ct);

        using JsonDocument doc = await SendAsync(HttpMethod.Post, "/auth/v1/factors",
            new { factor_type = "totp", friendly_name = friendlyName }, ct);
        JsonElement root = doc.RootElement;
        // The secret, QR code and uri are read from a nested "totp" object when present, otherwise
        // from the root; the factor id always comes from the root.
        JsonElement totp = root.TryGetProperty("totp", out JsonElement t) ? t : root;
        return new MfaEnrollment(
            FactorId: Str(root, "id") ?? "",
            Secret: Str(totp, "secret") ?? "",
            QrSvg: Str(totp, "qr_code") ?? "",
            Uri: Str(totp, "uri") ?? "");
    }

    /// <summary>
    /// Answers a challenge and, on success, adopts the session returned by the
    /// server.
    /// </summary>
    public async Task<AuthResult> VerifyAsync(string factorId, string code, CancellationToken ct = default)
    {
        // Authenticator apps paste with spaces and dashes ("123 456").
        code = new string((code ?? "").Where(char.IsDigit).ToArray());
        // Only digits remain here, so "123 456" counts as six. Six to eight digits pass even
        // though the message asks for six.
        if (code.Length is < 6 or > 8)
            return AuthResult.Fail("Enter the 6-digit code from your authenticator app.");

        try
        {
            using JsonDocument challenge = await SendAsync(HttpMethod.Post, $"/auth/v1/factors/{factorId}/challenge", new { }, ct);
            // A missing challenge id is sent as an empty string and left to the verify call to
            // reject.
            string challengeId = Str(challenge.RootElement, "id") ?? "";

            using JsonDocument verified = await SendAsync(HttpMethod.Post, $"/auth/v1/factors/{factorId}/verify",
                new { factor_id = factorId, challenge_id = challengeId, code }, ct);
            // The verify response carries the new session; adopting it is what lifts Level to
            // AAL2.
            return _auth.AdoptVerifiedSession(verified.RootElement);
        }
        catch (Exception ex)
        {
            return AuthResult.Fail(Readable(ex.Message));
        }
    }

    /// <summary>The account's factors, for the settings list.</summary>
    public async Task<IReadOnlyList<MfaFactor>> ListAsync(CancellationToken ct = default)
    {
        var factors = new List<MfaFactor>();
        try
        {
            using JsonDocument doc = await SendAsync(HttpMethod.Get, "/auth/v1/factors", null, ct);
            // A response without "all" is treated as no factors.
            if (!doc.RootElement.TryGetProperty("all", out JsonElement all)) return factors;
            foreach (JsonElement f in all.EnumerateArray())
                factors.Add(new MfaFactor(Str(f, "id") ?? "",
                    Str(f, "factor_type") ?? "totp",
                    Str(f, "friendly_name") ?? "Authenticator",
                    Str(f, "status") ?? "unverified"));
        }
        catch { /* any failure reads as "no factors" */ }
        return factors;
    }

    /// <summary>Removes a factor. <see cref="AssuranceLevel.Aal2"/> is required.</summary>
    public async Task<AuthResult> UnenrollAsync(string factorId, CancellationToken ct = default)
    {
        // Removing a factor needs an AAL2 session, so an AAL1 session is turned away before any
        // request is sent.
        if (!IsStepUpSatisfied) return AuthResult.Fail("Enter a code from your authenticator app before removing it.");
        try
        {
            using JsonDocument _ = await SendAsync(HttpMethod.Delete, $"/auth/v1/factors/{factorId}", null, ct);
            return new AuthResult(true, "Authenticator removed.", null);
        }
        catch (Exception ex)
        {
            return AuthResult.Fail(Readable(ex.Message));
        }
    }

    /// <summary>Abandons an unverified enrolment, best-effort.</summary>
    public async Task DiscardUnverifiedAsync(string factorId, CancellationToken ct = default)
    {
        try
        {
            using JsonDocument _ = await SendAsync(HttpMethod.Delete, $"/auth/v1/factors/{factorId}", null, ct);
        }
        catch { /* failures are ignored */ }
    }

    // GoTrue MFA. The request carries the user's access token as well as the
    // publishable key.

    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // With no token, this throws. VerifyAsync and UnenrollAsync turn that into "Sign in
        // first.", and ListAsync returns an empty list.
        string token = await _auth.GetAccessTokenAsync(ct) ?? throw new InvalidOperationException("Sign in first.");
        using var request = new HttpRequestMessage(method, _config.Url + path);
        request.Headers.Add("apikey", _config.PublishableKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        using HttpResponseMessage response = await _http.SendAsync(request, ct);
        string payload = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ErrorFrom(payload, (int)response.StatusCode));
        // An empty success body, as a DELETE may return, becomes an empty object so every caller
        // can dispose the result the same way.
        return payload.Trim().Length == 0 ? JsonDocument.Parse("{}") : JsonDocument.Parse(payload);
    }

    private static string ErrorFrom(string payload, int status)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(payload);
            // The first non-empty string among these keys wins, in this order.
            foreach (string key in new[] { "msg", "message", "error_description", "error" })
            {
                string? value = Str(doc.RootElement, key);
                if (!string.IsNullOrEmpty(value)) return value;
            }
        }
        catch (JsonException) { }
        // Reached when the body is not JSON or carries none of the keys.
        return $"The server refused the request (HTTP {status}).";
    }

    private static string Readable(string message)
        => message.Contains("invalid", StringComparison.OrdinalIgnoreCase)
           && message.Contains("code", StringComparison.OrdinalIgnoreCase)
            ? "That code was not accepted. Codes change every 30 seconds — try the current one."
            : message;

    /// <summary>
    /// Reads a string claim straight from the JWT payload, without validating
    /// the token.
    /// </summary>
    internal static string? ReadClaim(string jwt, string claim)
    {
        try
        {
            string[] parts = jwt.Split('.');
            // A token with no payload segment yields null, so Level reports AAL1 rather than
            // failing.
            if (parts.Length < 2) return null;
            // JWT segments use the URL-safe base64 alphabet, which Convert.FromBase64String
            // rejects until '-' and '_' are mapped back.
            string body = parts[1].Replace('-', '+').Replace('_', '/');
            // Base64 needs a length that is a multiple of four, and JWT segments drop the padding.
            // A 10-character segment gets (4 − 10 % 4) % 4 = 2 '=' added; a 12-character one gets
            // none.
            body = body.PadRight(body.Length + ((4 - body.Length % 4) % 4), '=');
            using JsonDocument doc = JsonDocument.Parse(Convert.FromBase64String(body));
            return Str(doc.RootElement, claim);
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns null when the element is not an object, when the property is missing, or when its
    /// value is not a string, such as a number.
    /// </summary>
    private static string? Str(JsonElement element, string property)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(property, out JsonElement v)
           && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
