using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using CynoVo.Data;
using CynoVo.Services.Security;

namespace CynoVo.Services.Supabase;

/// <summary>How far the current session has proven who it is: a password gives Aal1, a verified
/// authenticator code Aal2.</summary>
public enum AssuranceLevel { None, Aal1, Aal2 }

/// <summary>The outcome of an account action, with a sentence for the person.</summary>
public sealed record AuthResult(bool Success, string Message, AuthUser? User)
{
    public static AuthResult Fail(string message) => new(false, message, null);
}

/// <summary>
/// The account: sign-up, password sign-in, refresh and sign-out against GoTrue
/// (<c>/auth/v1/...</c>). The session lives in memory; its refresh token is kept through
/// <see cref="SecureStore"/> so a restart can sign back in with <see cref="RefreshAsync"/>.
/// </summary>
public sealed class SupabaseAuth
{
    private readonly Db _db;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _refreshing = new(1, 1);

    public SupabaseAuth(Db db, HttpClient? http = null)
    {
        _db = db;
        Config = SupabaseConfig.Load(db);
        _http = http ?? GatedHttp.Client(Connector.Account, TimeSpan.FromSeconds(30));
    }

    public SupabaseConfig Config { get; }
    public AuthSession? Session { get; private set; }
    public AuthUser? User => Session?.User;

    /// <summary>A session is held, even if its token needs a refresh that cannot be had right now.</summary>
    public bool IsSignedIn => User != null;

    /// <summary>True when the server refused to renew the session, so the person was signed out
    /// without asking to be; cleared by the next sign-in.</summary>
    public bool SessionHasEnded { get; private set; }

    public Task<AuthResult> SignUpAsync(string email, string password, CancellationToken ct = default)
        => PasswordAsync("signup", email, password, ct);

    public Task<AuthResult> SignInAsync(string email, string password, CancellationToken ct = default)
        => PasswordAsync("token?grant_type=password", email, password, ct);

    /// <summary>Renews the session with its refresh token, or with the stored one after a restart.</summary>
    public async Task<AuthResult> RefreshAsync(CancellationToken ct = default)
    {
        await _refreshing.WaitAsync(ct);
        try
        {
            // Refresh tokens are single-use: a caller that waited here finds the session renewed.
            if (Session is { IsUsable: true } fresh) return new AuthResult(true, "Signed in.", fresh.User);
            var token = Session?.RefreshToken is { Length: > 0 } held ? held : SecureStore.LoadRefreshToken(_db);
            if (token == null) return AuthResult.Fail("Sign in first.");
            var (status, root) = await PostAsync("token?grant_type=refresh_token", new { refresh_token = token }, null, ct);
            if (status is >= 400 and < 500)
            {
                // The server no longer honours this sign-in.
                Forget();
                SessionHasEnded = true;
            }
            return status < 300 ? Adopt(root, "Signed in.") : AuthResult.Fail(ErrorFrom(root, status));
        }
        catch (ConnectionBlockedException ex)
        {
            return AuthResult.Fail(ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return AuthResult.Fail("Couldn't reach Soldeto Command: " + ex.Message);
        }
        finally { _refreshing.Release(); }
    }

    /// <summary>Ends the session at the server (best-effort) and here.</summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        if (Session is { AccessToken.Length: > 0 } s)
        {
            try { await PostAsync("logout", new { }, s.AccessToken, ct); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException
                                       or ConnectionBlockedException) { }
        }
        Forget();
        SessionHasEnded = false;
    }

    /// <summary>The access token to send, refreshed first when it is about to expire; null when signed out
    /// or when no fresh token can be had.</summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        if (Session is { IsUsable: true } s) return s.AccessToken;
        if (Session == null) return null;
        return (await RefreshAsync(ct)).Success ? Session?.AccessToken : null;
    }

    /// <summary>Takes on the session a verified authenticator code returned, which carries aal2.</summary>
    public AuthResult AdoptVerifiedSession(JsonElement root) => Adopt(root, "Two-factor verified.");

    private async Task<AuthResult> PasswordAsync(string path, string email, string password, CancellationToken ct)
    {
        if (Config.Problem() is { } problem) return AuthResult.Fail(problem);
        try
        {
            var (status, root) = await PostAsync(path, new { email = (email ?? "").Trim(), password }, null, ct);
            if (status >= 300) return AuthResult.Fail(ErrorFrom(root, status));
            // With email confirmation on, sign-up answers with the user alone.
            if (!root.TryGetProperty("access_token", out _))
                return new AuthResult(true, "Check your inbox to confirm the address, then sign in.", null);
            return Adopt(root, "Signed in.");
        }
        catch (ConnectionBlockedException ex)
        {
            return AuthResult.Fail(ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return AuthResult.Fail("Couldn't reach Soldeto Command: " + ex.Message);
        }
    }

    private AuthResult Adopt(JsonElement root, string message)
    {
        var session = root.Deserialize<AuthSession>();
        if (session == null || session.AccessToken.Length == 0)
            return AuthResult.Fail("Soldeto Command answered without a session.");
        session.User ??= Session?.User;
        session.StampExpiry();
        Session = session;
        SessionHasEnded = false;
        SecureStore.SaveRefreshToken(_db, session.RefreshToken);
        return new AuthResult(true, message, session.User);
    }

    private void Forget()
    {
        Session = null;
        SecureStore.Clear(_db);
    }

    private async Task<(int Status, JsonElement Root)> PostAsync(string path, object body, string? token, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{Config.Url}/auth/v1/{path}")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("apikey", Config.PublishableKey);
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, ct);
        var payload = await response.Content.ReadAsStringAsync(ct);
        JsonElement root;
        try { root = JsonDocument.Parse(payload.Trim().Length == 0 ? "{}" : payload).RootElement.Clone(); }
        catch (JsonException) { root = JsonDocument.Parse("{}").RootElement.Clone(); }
        return ((int)response.StatusCode, root);
    }

    /// <summary>GoTrue words its errors under one of these keys, depending on its version.</summary>
    private static string ErrorFrom(JsonElement root, int status)
    {
        foreach (var key in new[] { "msg", "message", "error_description", "error" })
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(key, out var v)
                && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } text)
                return text;
        return $"Soldeto Command refused the request (HTTP {status}).";
    }
}
