using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using CynoVo.Data;
using CynoVo.Services.Security;

namespace CynoVo.Services.Supabase;

/// <summary>
/// The user-feedback board, spoken to directly over PostgREST: list, post, vote,
/// delete, and read/add comments. Every call carries the signed-in user's JWT,
/// so the database's own row policies decide what is allowed - this client asks
/// based on being signed in and then lets the database answer.
/// </summary>
public sealed class FeedbackClient
{
    public const int MaxBodyLength = 1000;
    public const int MaxCommentLength = 500;
    public const int MaxDisplayNameLength = 80;

    public static readonly string[] Categories =
    [
        "User Interface",
        "Document Scanning",
        "Bank & Imports",
        "Feature request",
        "Other",
    ];

    private readonly SupabaseAuth _auth;
    private readonly HttpClient _http;
    private readonly SupabaseConfig _config;

    public FeedbackClient(Db db, SupabaseAuth auth, HttpClient? http = null)
    {
        _auth = auth;
        _config = SupabaseConfig.Load(db);
        _http = http ?? GatedHttp.Client(Connector.Feedback, TimeSpan.FromSeconds(30));
    }

    /// <summary>Client-side twin of the database's constraints. Fast feedback in
    /// the form; the database still enforces the same limits.</summary>
    public static (bool Ok, string Error) Validate(string body, string category)
    {
        // Length is measured after trimming, so whitespace-only input counts as empty and
        // surrounding spaces never count toward the 1000 limit.
        var text = (body ?? string.Empty).Trim();
        if (text.Length == 0) return (false, "Write a sentence or two first — an empty post helps nobody.");
        if (text.Length > MaxBodyLength)
            return (false, $"That's {text.Length:N0} characters; the board takes {MaxBodyLength:N0}. "
                         + "Trim it down — the sharpest feedback usually survives the cut.");
        // Category matching is ordinal and case-sensitive against the fixed list, after trimming,
        // so "other" is rejected.
        if (!Categories.Contains((category ?? string.Empty).Trim(), StringComparer.Ordinal))
            return (false, "Pick a category, so the right part of the app gets the blame.");
        return (true, string.Empty);
    }

    /// <summary>The byline stores app-provided text, capped like a profile name.
    /// Empty becomes a neutral byline rather than a NOT NULL failure at the DB.</summary>
    private static string Byline(string displayName)
    {
        var name = (displayName ?? string.Empty).Trim();
        if (name.Length == 0) return "A user";
        // Names longer than 80 characters are cut to the first 80, not rejected, so a post never
        // fails on its byline.
        return name.Length <= MaxDisplayNameLength ? name : name[..MaxDisplayNameLength];
    }

    /// <summary>Newest first, with vote totals and whether the signed-in user has
    /// voted on each row. Two requests (posts, then the user's own votes) rather
    /// than one cross-schema embed, so a PostgREST relationship rule cannot leave
    /// the board blank.</summary>
    public async Task<IReadOnlyList<FeedbackPost>> FeedAsync(CancellationToken ct = default)
    {
        var userId = _auth.User?.Id ?? string.Empty;

        using var posts = await SendAsync(
            HttpMethod.Get,
            "/rest/v1/posts?select=id,user_id,category,body,display_name,created_at,votes(count),comments(count)"
            + "&deleted_at=is.null&order=created_at.desc&limit=200",
            body: null, ct);

        var voted = new HashSet<Guid>();
        // Signed out, the user id is empty, so the votes request is skipped and every post shows
        // as not voted and not owned.
        if (userId.Length > 0)
        {
            using var votes = await SendAsync(
                HttpMethod.Get, $"/rest/v1/votes?select=post_id&user_id=eq.{userId}", body: null, ct);
            foreach (var row in votes.RootElement.EnumerateArray())
            {
                if (Guid.TryParse(Str(row, "post_id"), out var id)) voted.Add(id);
            }
        }

        var feed = new List<FeedbackPost>();
        foreach (var row in posts.RootElement.EnumerateArray())
        {
            // A row without a parseable id is dropped instead of failing the whole feed, since
            // votes and deletes key on that id.
            if (!Guid.TryParse(Str(row, "id"), out var id)) continue;
            feed.Add(new FeedbackPost(
                id,
                Str(row, "category") ?? "Other",
                Str(row, "body") ?? string.Empty,
                Str(row, "display_name") ?? "A user",
                Date(row, "created_at"),
                EmbeddedCount(row, "votes"),
                EmbeddedCount(row, "comments"),
                Str(row, "user_id") == userId,
                voted.Contains(id)));
        }
        return feed;
    }

    /// <summary>Adds a new row for the signed-in user; the byline is sent by the
    /// app from the saved name.</summary>
    public async Task PostAsync(string category, string body, string displayName,
        CancellationToken ct = default)
    {
        var user = _auth.User ?? throw new InvalidOperationException("Sign in first.");
        using var _ = await SendAsync(
            HttpMethod.Post, "/rest/v1/posts",
            new { user_id = user.Id, category, body = body.Trim(), display_name = Byline(displayName) },
            ct);
    }

    /// <summary>Soft-deletes one of the signed-in user's own posts by stamping
    /// deleted_at; RLS does the enforcement.</summary>
    public async Task DeleteAsync(Guid postId, CancellationToken ct = default)
    {
        using var _ = await SendAsync(
            HttpMethod.Patch, $"/rest/v1/posts?id=eq.{postId}",
            new { deleted_at = DateTime.UtcNow.ToString("O") }, ct);
    }

    /// <summary>Toggles the signed-in user's vote on one post; returns the new
    /// state. Removing deletes the user's own vote row - never anyone else's.</summary>
    public async Task<bool> ToggleVoteAsync(Guid postId, bool currentlyVoted,
        CancellationToken ct = default)
    {
        var user = _auth.User ?? throw new InvalidOperationException("Sign in first.");
        // The caller's view of the current state decides between delete and insert; no request
        // checks it first, and the returned value is simply the opposite.
        if (currentlyVoted)
        {
            using var _ = await SendAsync(
                HttpMethod.Delete, $"/rest/v1/votes?post_id=eq.{postId}&user_id=eq.{user.Id}",
                body: null, ct);
            return false;
        }
        using var __ = await SendAsync(
            HttpMethod.Post, "/rest/v1/votes",
            new { post_id = postId, user_id = user.Id }, ct);
        return true;
    }

    public async Task<IReadOnlyList<FeedbackComment>> CommentsAsync(Guid postId,
        CancellationToken ct = default)
    {
        using var document = await SendAsync(
            HttpMethod.Get,
            $"/rest/v1/comments?select=display_name,body,created_at&post_id=eq.{postId}"
            + "&order=created_at.asc",
            body: null, ct);

        var comments = new List<FeedbackComment>();
        foreach (var row in document.RootElement.EnumerateArray())
            comments.Add(new FeedbackComment(
                Str(row, "display_name") ?? "A user",
                Str(row, "body") ?? string.Empty,
                Date(row, "created_at")));
        return comments;
    }

    public async Task CommentAsync(Guid postId, string body, string displayName,
        CancellationToken ct = default)
    {
        var user = _auth.User ?? throw new InvalidOperationException("Sign in first.");
        var text = (body ?? string.Empty).Trim();
        // Replies are checked here, not in Validate, and throw instead of returning an error
        // tuple; the limit applies to the trimmed text.
        if (text.Length is 0 or > MaxCommentLength)
            throw new InvalidOperationException($"A reply is 1 to {MaxCommentLength} characters.");
        using var _ = await SendAsync(
            HttpMethod.Post, "/rest/v1/comments",
            new { post_id = postId, user_id = user.Id, body = text, display_name = Byline(displayName) },
            ct);
    }

    /// <summary>Single request path: the user's JWT and the publishable key.
    /// Returns the parsed body; throws a readable error otherwise.</summary>
    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, object? body,
        CancellationToken ct)
    {
        // A missing token stops the call before any network traffic, with a sign-in message
        // instead of an HTTP 401.
        var token = await _auth.GetAccessTokenAsync(ct)
            ?? throw new InvalidOperationException("Sign in to use the feedback board.");

        using var request = new HttpRequestMessage(method, _config.Url + path);
        request.Headers.Add("apikey", _config.PublishableKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Every request targets the feedback schema explicitly rather than
        // relying on db-schema being listed first.
        request.Headers.Add(method == HttpMethod.Get ? "Accept-Profile" : "Content-Profile",
            "feedback");

        if (body is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8,
                "application/json");
            // Nothing the app reads comes back from a write; minimal keeps the
            // response small and the contract obvious.
            request.Headers.Add("Prefer", "return=minimal");
        }

        // The body is read before the status check so a failed call can still surface the server's
        // own message through Readable.
        using var response = await _http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(Readable(text, (int)response.StatusCode));

        // An empty success body (return=minimal writes, or a DELETE) becomes an empty array, so
        // callers can always dispose the result and enumerate it without a null check.
        return text.Trim().Length == 0
            ? JsonDocument.Parse("[]")
            : JsonDocument.Parse(text);
    }

    /// <summary>PostgREST error bodies are {message, hint, code, details}. A 406
    /// with "Invalid schema" means the exposed-schemas setting has not been
    /// saved - name the dashboard step instead of echoing the raw body.</summary>
    private static string Readable(string payload, int status)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            var message = Str(document.RootElement, "message") ?? string.Empty;
            // Any 406 is reported as the schema message, even when the body says something else;
            // the text match also catches the same error under a different status.
            if (status == 406 || message.Contains("schema must be one of",
                StringComparison.OrdinalIgnoreCase))
                return "The feedback board isn't switched on for this project yet — "
                     + "the 'feedback' schema has to be added to the exposed schemas "
                     + "in the Supabase dashboard.";
            if (message.Length > 0) return message;
        }
        catch (JsonException)
        {
            // Not JSON; fall through to the generic line.
        }
        return $"The board didn't accept that (HTTP {status}). Try again in a moment.";
    }

    /// <summary>PostgREST renders an aggregate embed as [{"count": n}].</summary>
    private static int EmbeddedCount(JsonElement row, string property)
    {
        // A missing or non-array embed counts as zero; only the first element carrying an integer
        // "count" is used, e.g. [{"count": 3}] gives 3.
        if (!row.TryGetProperty(property, out var embedded)
            || embedded.ValueKind != JsonValueKind.Array)
            return 0;
        foreach (var item in embedded.EnumerateArray())
            if (item.TryGetProperty("count", out var count) && count.TryGetInt32(out var n))
                return n;
        return 0;
    }

    /// <summary>
    /// Timestamps are normalised to UTC; an unparseable or missing value falls back to now, so such
    /// rows sort and display as brand new.
    /// </summary>
    private static DateTime Date(JsonElement row, string property)
        => DateTime.TryParse(Str(row, property), null,
            System.Globalization.DateTimeStyles.AdjustToUniversal, out var value)
            ? value : DateTime.UtcNow;

    /// <summary>
    /// Returns null for anything but a string value, including numbers and JSON null, so every
    /// caller supplies its own default.
    /// </summary>
    private static string? Str(JsonElement element, string property)
        => element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
}
