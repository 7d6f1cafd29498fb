// Stand-in for the backend's auth (GoTrue, /auth/v1): sign-up, password sign-in, refresh with
// rotating refresh tokens, sign-out, and TOTP authenticator factors (enrol, challenge, verify,
// list, remove). A verified code raises the session to aal2. See Backend.cs.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CynoVo.Stubs;

public static class BackendAuth
{
    public static void MapBackendAuth(this WebApplication app, BackendStore store)
    {
        app.MapPost("/auth/v1/signup", (HttpRequest req) => Backend.Answer(async () =>
        {
            var (email, password) = Credentials(await Backend.Body(req));
            lock (store.Gate)
            {
                if (!email.Contains('@')) throw BackendRefusal.Auth(400, "validation_failed", "Unable to validate email address: invalid format");
                if (password.Length < 6) throw BackendRefusal.Auth(422, "weak_password", "Password should be at least 6 characters.");
                if (store.Users.ContainsKey(email)) throw BackendRefusal.Auth(422, "user_already_exists", "User already registered");
                var id = Guid.NewGuid().ToString();
                store.Users[email] = new BackendStore.User { Id = id, Email = email, PasswordHash = BackendStore.Hash(id + password), CreatedAt = BackendStore.Now() };
                return Results.Json(NewSession(store, id));
            }
        }));

        app.MapPost("/auth/v1/token", (HttpRequest req, string grant_type) => Backend.Answer(async () =>
        {
            var body = await Backend.Body(req);
            lock (store.Gate)
            {
                if (grant_type == "password")
                {
                    var (email, password) = Credentials(body);
                    if (!store.Users.TryGetValue(email, out var user) || user.PasswordHash != BackendStore.Hash(user.Id + password))
                        throw BackendRefusal.Auth(400, "invalid_credentials", "Invalid login credentials");
                    return Results.Json(NewSession(store, user.Id));
                }
                if (grant_type != "refresh_token") throw BackendRefusal.Auth(400, "validation_failed", "unsupported_grant_type");
                var token = Backend.Text(body["refresh_token"]) ?? "";
                // A refresh token works once: the session moves on to the one issued here.
                var session = store.Sessions.Values.FirstOrDefault(s => token.Length > 0 && s.RefreshToken == token)
                    ?? throw BackendRefusal.Auth(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
                return Results.Json(store.Issue(session));
            }
        }));

        app.MapPost("/auth/v1/logout", (HttpRequest req) => Backend.Answer(() =>
        {
            var caller = Require(store, req);
            lock (store.Gate) store.Sessions.Remove(caller.SessionId);
            return Task.FromResult(Results.NoContent());
        }));

        app.MapGet("/auth/v1/factors", (HttpRequest req) => Backend.Answer(() =>
        {
            var caller = Require(store, req);
            lock (store.Gate)
            {
                var all = new JsonArray(store.Factors.Values.Where(f => f.UserId == caller.UserId).Select(f => (JsonNode)new JsonObject
                {
                    ["id"] = f.Id, ["factor_type"] = "totp", ["friendly_name"] = f.FriendlyName, ["status"] = f.Status,
                }).ToArray());
                return Task.FromResult(Results.Json(new JsonObject { ["all"] = all, ["totp"] = all.DeepClone() }));
            }
        }));

        app.MapPost("/auth/v1/factors", (HttpRequest req) => Backend.Answer(async () =>
        {
            var caller = Require(store, req);
            var body = await Backend.Body(req);
            if (Backend.Text(body["factor_type"]) != "totp") throw BackendRefusal.Auth(422, "mfa_factor_type_unsupported", "Only totp factors are offered.");
            var factor = new BackendStore.Factor
            {
                Id = Guid.NewGuid().ToString(), UserId = caller.UserId, Secret = Totp.NewSecret(),
                FriendlyName = Backend.Text(body["friendly_name"]) ?? "Authenticator",
            };
            lock (store.Gate) store.Factors[factor.Id] = factor;
            // The stand-in draws no QR code: the secret and the otpauth uri are what it hands over.
            return Results.Json(new JsonObject
            {
                ["id"] = factor.Id, ["type"] = "totp", ["friendly_name"] = factor.FriendlyName,
                ["totp"] = new JsonObject
                {
                    ["qr_code"] = "", ["secret"] = factor.Secret,
                    ["uri"] = $"otpauth://totp/CynoVo:{Uri.EscapeDataString(caller.Email)}?secret={factor.Secret}&issuer=CynoVo",
                },
            });
        }));

        app.MapPost("/auth/v1/factors/{id}/challenge", (HttpRequest req, string id) => Backend.Answer(() =>
        {
            var caller = Require(store, req);
            lock (store.Gate)
            {
                OwnFactor(store, caller, id);
                var challenge = Guid.NewGuid().ToString();
                store.Challenges[challenge] = id;
                return Task.FromResult(Results.Json(new JsonObject
                {
                    ["id"] = challenge, ["type"] = "totp", ["expires_at"] = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds(),
                }));
            }
        }));

        app.MapPost("/auth/v1/factors/{id}/verify", (HttpRequest req, string id) => Backend.Answer(async () =>
        {
            var caller = Require(store, req);
            var body = await Backend.Body(req);
            lock (store.Gate)
            {
                var factor = OwnFactor(store, caller, id);
                if (!store.Challenges.TryGetValue(Backend.Text(body["challenge_id"]) ?? "", out var challenged) || challenged != factor.Id)
                    throw BackendRefusal.Auth(404, "mfa_challenge_not_found", "Challenge not found");
                if (!Totp.Verify(factor.Secret, Backend.Text(body["code"]) ?? "", DateTimeOffset.UtcNow))
                    throw BackendRefusal.Auth(422, "mfa_verification_failed", "Invalid TOTP code entered");
                store.Challenges.Remove(Backend.Text(body["challenge_id"])!);
                var session = Live(store, caller);
                factor.Status = "verified";
                session.Aal = "aal2";
                return Results.Json(store.Issue(session));
            }
        }));

        app.MapDelete("/auth/v1/factors/{id}", (HttpRequest req, string id) => Backend.Answer(() =>
        {
            var caller = Require(store, req);
            lock (store.Gate)
            {
                var factor = OwnFactor(store, caller, id);
                if (factor.Status == "verified")
                {
                    if (caller.Aal != "aal2") throw BackendRefusal.Auth(403, "insufficient_aal", "AAL2 required to unenroll verified factor");
                    if (store.Sessions.TryGetValue(caller.SessionId, out var session)) session.Aal = "aal1";
                }
                store.Factors.Remove(id);
                return Task.FromResult(Results.Json(new JsonObject { ["id"] = id }));
            }
        }));
    }

    private static (string Email, string Password) Credentials(JsonNode body)
        => ((Backend.Text(body["email"]) ?? "").Trim().ToLowerInvariant(), Backend.Text(body["password"]) ?? "");

    private static JsonObject NewSession(BackendStore store, string userId)
    {
        var session = new BackendStore.Session { Id = Guid.NewGuid().ToString(), UserId = userId };
        store.Sessions[session.Id] = session;
        return store.Issue(session);
    }

    /// <summary>The signed-in caller; auth routes refuse an anonymous or bad token.</summary>
    private static Caller Require(BackendStore store, HttpRequest req)
        => store.Authenticate(req, msg => BackendRefusal.Auth(401, "bad_jwt", msg))
           ?? throw BackendRefusal.Auth(401, "no_authorization", "This endpoint requires a Bearer token");

    private static BackendStore.Session Live(BackendStore store, Caller caller)
        => store.Sessions.TryGetValue(caller.SessionId, out var session) ? session
           : throw BackendRefusal.Auth(403, "session_not_found", "Session from session_id claim in JWT does not exist");

    private static BackendStore.Factor OwnFactor(BackendStore store, Caller caller, string id)
        => store.Factors.TryGetValue(id, out var f) && f.UserId == caller.UserId ? f
           : throw BackendRefusal.Auth(404, "mfa_factor_not_found", "Factor not found");
}

/// <summary>Time-based one-time codes (RFC 6238: HMAC-SHA1, 30-second steps, six digits) on base32 secrets.</summary>
public static class Totp
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string NewSecret()
    {
        var bytes = RandomNumberGenerator.GetBytes(20);
        var text = new StringBuilder();
        for (int bit = 0; bit < bytes.Length * 8; bit += 5)
        {
            int value = 0;
            for (int k = 0; k < 5; k++)
                value = (value << 1) | (bit + k < bytes.Length * 8 ? (bytes[(bit + k) / 8] >> (7 - (bit + k) % 8)) & 1 : 0);
            text.Append(Alphabet[value]);
        }
        return text.ToString();
    }

    public static string Code(string secret, DateTimeOffset at)
    {
        var key = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in secret.ToUpperInvariant().TrimEnd('='))
        {
            buffer = (buffer << 5) | Alphabet.IndexOf(c);
            bits += 5;
            if (bits >= 8) { key.Add((byte)(buffer >> (bits - 8))); bits -= 8; buffer &= (1 << bits) - 1; }
        }
        var counter = BitConverter.GetBytes(at.ToUnixTimeSeconds() / 30);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(key.ToArray(), counter);
        int offset = hash[^1] & 0x0F;
        int binary = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (binary % 1_000_000).ToString("D6");
    }

    /// <summary>The code of this step or of either neighbour, for clocks a little apart.</summary>
    public static bool Verify(string secret, string code, DateTimeOffset now)
        => new[] { -30, 0, 30 }.Any(s => Code(secret, now.AddSeconds(s)) == code);
}
