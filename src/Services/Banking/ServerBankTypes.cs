/*
 * Talks to a remote set of server functions over HTTPS for the signed-in user, turning their JSON
 * replies into connected banks, accounts and transaction pages. Every network call goes through
 * PostAsync, which checks the config, fetches a bearer token, sends a POST and turns a failing
 * status or an "error" field into a BankProviderException. On success it hands back a parsed
 * JsonDocument that the caller must dispose. The readers skip entries that have no id and fill in
 * defaults for other missing or mistyped fields. Linking takes two calls: BeginLinkAsync gets a
 * link id and a URL, then CompleteLinkAsync polls the exchange function until the reply stops
 * saying pending, a refusal comes back, the caller cancels or LinkTimeout runs out.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using CynoVo.Services.Security;
using CynoVo.Services.Supabase;

namespace CynoVo.Services.Banking;

/// <summary>
/// One connected bank as the server knows it, with its accounts.
/// </summary>
public sealed record ServerBankItem(
    string ItemId,
    string Institution,
    string Scope,
    DateTime? LinkedAt,
    DateTime? LastSyncedAt,
    IReadOnlyList<BankAccountInfo> Accounts)
{
    /// <summary>Identity only, for a caller that needs to tell two records apart.</summary>
    public LinkedItem AsItem => new(ItemId, Institution);

    /// <summary>
    /// Wherever the record is turned into text, it shows only the institution name.
    /// </summary>
    public override string ToString() => Institution;
}

/// <summary>
/// Provider backed by an Soldeto Command account: every bank connection lives
/// on that server, and this app reaches it over HTTPS using the signed-in
/// user's own bearer token.
/// </summary>
public sealed class ServerBankProvider : IBankProvider
{
    /// <summary>
    /// Each name is passed to FunctionsEndpoint to build the URL for one request.
    /// </summary>
    public const string ItemsFunction = "plaid-items";
    public const string SyncFunction = "plaid-sync";
    public const string UnlinkFunction = "plaid-unlink";
    public const string LinkTokenFunction = "plaid-link-token";
    public const string ExchangeFunction = "plaid-exchange";

    public const string SignedOutSentence =
        "Sign in to your Soldeto Command account to reach your connected banks. The connection belongs to your account, not to this computer.";

    public const string UnreachableSentence =
        "Could not reach Soldeto Command. Check your connection and try again.";

    private readonly SupabaseConfig _config;
    /// <summary>
    /// Called once per request, so each call uses whatever token the supplier returns at that
    /// moment; a null or blank result means signed out.
    /// </summary>
    private readonly Func<CancellationToken, Task<string?>> _accessToken;
    private readonly HttpClient _http;

    /// <summary>How often the app asks whether the bank is done yet. Frequent at
    /// first so the common case — the bank answers in seconds — feels instant.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>For this window after the bank is handed over, the app checks at
    /// <see cref="PollInterval"/>; after that it slows to <see cref="SlowPollInterval"/>.</summary>
    public TimeSpan QuickPollWindow { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>Checks after <see cref="QuickPollWindow"/> — often enough to feel
    /// prompt (a bank can complete at any moment) without being a cost.</summary>
    public TimeSpan SlowPollInterval { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long the app keeps checking before it gives up. The server settles a
    /// refused token exchange with a terminal status, so this only has to cover a
    /// bank that genuinely takes a few minutes at its own consent screen.
    /// </summary>
    public TimeSpan LinkTimeout { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>Said while the app is waiting, so the person never wonders if it is stuck.</summary>
    public const string WaitingSentence =
        "Waiting for you to finish at your bank. Leave this window open — it checks every few seconds and will say so the moment the bank is connected.";

    public ServerBankProvider(
        SupabaseConfig config,
        Func<CancellationToken, Task<string?>> accessToken,
        HttpClient? http = null)
    {
        _config = config;
        _accessToken = accessToken;
        // Without an injected client, every instance shares the one static gated client.
        _http = http ?? SharedHttp;
    }

    /// <summary>
    /// Binds the auth object's GetAccessTokenAsync as the token source.
    /// </summary>
    public ServerBankProvider(SupabaseAuth auth, HttpClient? http = null)
        : this(auth.Config, auth.GetAccessTokenAsync, http)
    {
    }

    public string Name => "Soldeto Command";

    /// <summary>
    /// PostAsync still checks _config.Problem() on every call, so this flag alone does not stop a
    /// request.
    /// </summary>
    public bool IsConfigured => _config.IsConfigured;

    // Banking calls share one gated client with a one-minute timeout.
    static readonly HttpClient SharedHttp = GatedHttp.Client(
        Connector.Plaid, TimeSpan.FromSeconds(60), null);

    /// <summary>Every bank this account has connected, across all devices.</summary>
    public async Task<IReadOnlyList<ServerBankItem>> ListItemsAsync(CancellationToken cancel = default)
    {
        // The body is an empty JSON object. ReadItem copies strings and numbers out of the
        // elements, so the records stay usable after the document is disposed at the end of this
        // method.
        using var document = await PostAsync(ItemsFunction, "{}", cancel);
        var found = new List<ServerBankItem>();
        var root = document.RootElement;
        // A root that is not an array gives an empty list, not an error.
        if (root.ValueKind != JsonValueKind.Array) return found;
        foreach (var element in root.EnumerateArray())
        {
            var item = ReadItem(element);
            if (item is not null) found.Add(item);
        }

        return found;
    }

    static ServerBankItem? ReadItem(JsonElement element)
    {
        var itemId = Str(element, "itemId");
        // An entry without a usable itemId is dropped, so callers never see an item they cannot
        // address.
        if (string.IsNullOrWhiteSpace(itemId)) return null;
        // Only the exact string "Business" keeps that scope; "business", a missing value or
        // anything else becomes "Personal".
        return new ServerBankItem(
            itemId,
            Str(element, "institution") ?? "Your bank",
            Str(element, "scope") == "Business" ? "Business" : "Personal",
            Moment(Str(element, "linkedAt")),
            Moment(Str(element, "lastSyncedAt")),
            ReadAccounts(element));
    }

    private static IReadOnlyList<BankAccountInfo> ReadAccounts(JsonElement item)
    {
        var found = new List<BankAccountInfo>();
        // A missing or non-array "accounts" property gives an item with no accounts.
        if (!item.TryGetProperty("accounts", out var accounts) || accounts.ValueKind != JsonValueKind.Array)
            return found;

        foreach (var account in accounts.EnumerateArray())
        {
            var accountId = Str(account, "accountId");
            if (string.IsNullOrWhiteSpace(accountId)) continue;
            // The blank string, the two nulls and the "USD" currency are fixed values, not read
            // from the reply.
            found.Add(new BankAccountInfo(
                accountId,
                Str(account, "name") ?? "Account",
                "",
                Str(account, "type") ?? "",
                Str(account, "subtype") ?? "",
                Str(account, "mask"),
                Dec(account, "balance"),
                null, null, "USD"));
        }

        return found;
    }

    public async Task<IReadOnlyList<BankAccountInfo>> GetAccountsAsync(LinkedItem item, CancellationToken cancel = default)
    {
        // Each call fetches the full item list with one request and matches it by ItemId.
        var found = (await ListItemsAsync(cancel)).FirstOrDefault(i => i.ItemId == item.ItemId);
        if (found is null)
            throw new BankProviderException("That bank is not connected to your account.", "not-found");
        return found.Accounts;
    }

    /// <remarks>
    /// Cursorless on purpose: the server keeps the Plaid cursor.
    /// </remarks>
    public async Task<TransactionPage> SyncTransactionsAsync(
        LinkedItem item, string? cursor, CancellationToken cancel = default)
    {
        // The cursor argument is never sent, and the page's own cursor is always "". Missing
        // "hasMore" or "stillArriving" read as false.
        using var document = await PostAsync(SyncFunction, Payload(item.ItemId), cancel);
        var root = document.RootElement;
        return new TransactionPage(
            ReadTransactions(root, "added"),
            ReadTransactions(root, "modified"),
            ReadRemoved(root),
            "",
            Flag(root, "hasMore"))
        {
            ProviderStillLoading = Flag(root, "stillArriving"),
        };
    }

    private static List<BankTransaction> ReadTransactions(JsonElement root, string property)
    {
        var found = new List<BankTransaction>();
        if (!root.TryGetProperty(property, out var items) || items.ValueKind != JsonValueKind.Array)
            return found;

        foreach (var json in items.EnumerateArray())
        {
            var id = Str(json, "transactionId");
            // A transaction without an id is skipped.
            if (string.IsNullOrWhiteSpace(id)) continue;
            found.Add(new BankTransaction(
                id,
                Str(json, "accountId") ?? "",
                NullDate(Str(json, "date")) ?? DateTime.Today,
                Round(Dec(json, "amount") ?? 0m),
                Blank(Str(json, "name")) ?? "(no description)",
                Str(json, "merchantName"),
                Blank(Str(json, "category")) is { } category ? ProviderCategory.Humanize(category) : null,
                Flag(json, "pending")));
        }

        return found;
    }

    private static List<string> ReadRemoved(JsonElement root)
    {
        var found = new List<string>();
        if (!root.TryGetProperty("removed", out var ids) || ids.ValueKind != JsonValueKind.Array)
            return found;

        foreach (var item in ids.EnumerateArray())
        {
            // Non-string entries are skipped and empty strings are dropped.
            if (item.ValueKind != JsonValueKind.String) continue;
            var value = item.GetString();
            if (value is { Length: > 0 }) found.Add(value);
        }

        return found;
    }

    /// <summary>
    /// Rounds to cents with halves going up toward positive infinity: 12.345 becomes 1234.5 cents,
    /// which becomes 1235 and then 12.35. For -12.345 the floor is -1235 and the remainder is 0.5,
    /// so the result is -12.34, not -12.35.
    /// </summary>
    internal static decimal Round(decimal amount)
    {
        var cents = amount * 100m;
        var floor = decimal.Floor(cents);
        return (cents - floor >= 0.5m ? floor + 1m : floor) / 100m;
    }

    /// <summary>Removes the connection on the server.</summary>
    public async Task RemoveItemAsync(LinkedItem item, CancellationToken cancel = default)
    {
        // The reply body is ignored; only a thrown error signals failure.
        using var _ = await PostAsync(UnlinkFunction, Payload(item.ItemId), cancel);
    }

    /// <summary>
    /// For example, 1 gives "1 minute" and 3 gives "3 minutes".
    /// </summary>
    public static string StillWaitingSentence(int minutes)
        => $"Still waiting for your bank — {minutes} minute{(minutes == 1 ? "" : "s")} so far. Nothing is connected yet, and you can stop at any time.";

    public async Task<LinkHandle> BeginLinkAsync(string scope = "Personal", CancellationToken cancel = default)
    {
        // The scope is normalised the same way ReadItem does it before it is sent.
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["scope"] = scope == "Business" ? "Business" : "Personal",
        });
        using var document = await PostAsync(LinkTokenFunction, body, cancel);
        var root = document.RootElement;
        var url = Blank(Str(root, "url"));
        var linkId = Blank(Str(root, "linkId"));
        // Both fields must be non-blank; if either is missing, the link cannot be finished.
        if (url is null || linkId is null)
            throw new BankProviderException(
                "Soldeto Command started a connection but did not say where to finish it. Try again in a moment.",
                "server");
        return new LinkHandle(linkId, url);
    }

    public async Task<ServerBankItem> CompleteLinkAsync(
        LinkHandle handle, IProgress<string>? progress = null, CancellationToken cancel = default)
    {
        // The handle's Token is sent as "linkId" on every poll.
        var body = JsonSerializer.Serialize(new Dictionary<string, string> { ["linkId"] = handle.Token });
        var startedAt = DateTime.UtcNow;
        var deadline = startedAt + LinkTimeout;
        var minutesSaid = 0;
        // Reported once, before the first request.
        progress?.Report(WaitingSentence);

        while (true)
        {
            // Checked at the top of each pass so a cancel between polls stops the loop before
            // another request goes out.
            cancel.ThrowIfCancellationRequested();
            JsonDocument document;
            try
            {
                document = await PostAsync(ExchangeFunction, body, cancel);
            }
            catch (BankProviderException refusal)
            {
                // Only provider errors are rewritten; cancellation and other exceptions pass
                // through unchanged.
                throw LinkRefusal(refusal);
            }

            using (document)
            {
                // Any reply where "pending" is not literally true counts as finished, and the same
                // body must carry the item fields, including itemId.
                if (!Flag(document.RootElement, "pending"))
                {
                    var item = ReadItem(document.RootElement);
                    if (item is not null) return item;
                    throw new BankProviderException(
                        "Soldeto Command said the connection finished but did not say which bank. Refresh the list to see whether it is there.",
                        "server");
                }
            }

            var elapsed = DateTime.UtcNow - startedAt;
            // The timeout is checked only after a request, so the last poll can begin just before
            // the deadline.
            if (elapsed >= LinkTimeout) break;
            // Speaks once for each new whole minute. At 1m02s it reports "1 minute", and the next
            // report comes at 2m. If a slow pass skips a minute, only the latest count is said.
            if ((int)elapsed.TotalMinutes > minutesSaid)
            {
                minutesSaid = (int)elapsed.TotalMinutes;
                progress?.Report(StillWaitingSentence(minutesSaid));
            }

            // With the defaults, polls run every 3s during the first minute and every 10s after
            // that.
            var wait = elapsed < QuickPollWindow ? PollInterval : SlowPollInterval;
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) break;
            // The delay is cut short at the deadline. At 9m55s with 5s left, it waits 5s instead
            // of 10s, makes one more request and then stops.
            await Task.Delay(wait < left ? wait : left, cancel);
        }

        // The timeout is rounded to whole minutes, at least 1, for the message; the default gives
        // "10 minutes".
        var minutes = Math.Max(1, (int)Math.Round(LinkTimeout.TotalMinutes));
        throw new BankProviderException(
            $"Stopped checking after {minutes} minute{(minutes == 1 ? "" : "s")}. Nothing is connected here. If you did finish at your bank, choose Check again — the connection is still waiting to be picked up.",
            "link-timeout");
    }

    /// <summary>
    /// Adds guidance based on the HTTP status and keeps the status. 409 becomes "link-done" and 410
    /// becomes "link-abandoned". A 404 becomes "link-expired" unless ReadError already marked it
    /// "not-deployed". Every other error is returned unchanged.
    /// </summary>
    private static BankProviderException LinkRefusal(BankProviderException refusal) => refusal.Status switch
    {
        409 => new BankProviderException(
            refusal.Message + " Refresh the list above and it should be there.", "link-done") { Status = 409 },
        404 when refusal.Code != "not-deployed" => new BankProviderException(
            refusal.Message + " Attempts are kept for a day; start again and this computer will open a fresh page.",
            "link-expired") { Status = 404 },
        410 => new BankProviderException(
            refusal.Message + " Nothing was connected, and nothing was charged — start again whenever you are ready.",
            "link-abandoned") { Status = 410 },
        _ => refusal,
    };

    private static string Payload(string itemId)
        => JsonSerializer.Serialize(new Dictionary<string, string> { ["itemId"] = itemId });

    private async Task<JsonDocument> PostAsync(string function, string body, CancellationToken cancel)
    {
        // Checks run in order: the config problem first, then the token, so a misconfigured app
        // never asks for a token.
        var problem = _config.Problem();
        if (problem is not null)
            throw new BankProviderException(problem, "config");

        var token = await _accessToken(cancel);
        if (string.IsNullOrWhiteSpace(token))
            throw new BankProviderException(SignedOutSentence, "signed-out");

        using var request = new HttpRequestMessage(HttpMethod.Post, _config.FunctionsEndpoint(function))
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("apikey", _config.PublishableKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Tags the request with the connector so the gated client can recognise it.
        request.Options.Set(GatedHttp.ConnectorOption, Connector.Plaid);

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancel);
        }
        catch (ConnectionBlockedException)
        {
            throw;
        }
        catch (HttpRequestException ex)
        {
            // Transport failures get code "network", with the underlying message added after the
            // fixed sentence.
            throw new BankProviderException(UnreachableSentence + " (" + ex.Message + ")", "network");
        }

        using (response)
        {
            // The body is read before the status check so that ReadError can parse an error reply.
            var payload = await response.Content.ReadAsStringAsync(cancel);
            if (!response.IsSuccessStatusCode)
                throw ReadError(payload, (int)response.StatusCode);

            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(payload);
            }
            catch (JsonException)
            {
                throw new BankProviderException(
                    $"Soldeto Command returned something that isn't JSON ({(int)response.StatusCode}).", "server");
            }

            // A successful status can still carry an "error" field, which is thrown as a failure
            // with code "server" when no code is given.
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                var error = Str(document.RootElement, "error");
                if (error is { Length: > 0 })
                {
                    var code = Str(document.RootElement, "code");
                    // Disposed here because the caller never receives this document.
                    document.Dispose();
                    throw new BankProviderException(error, code ?? "server");
                }
            }

            // The caller owns the document and must dispose it.
            return document;
        }
    }

    /// <summary>
    /// Turns the server's small JSON error body into a provider error the app
    /// can show as-is, rather than echoing the raw body as an exception.
    /// </summary>
    private static BankProviderException ReadError(string payload, int status)
    {
        try
        {
            // A JSON body with a non-blank "error" wins over the status. Any root that is not an
            // object, or a body without "error", falls through to the status switch.
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            var code = Str(root, "code");
            var message = Blank(Str(root, "error"));
            if (message is not null)
                return new BankProviderException(code == "signed-out" ? SignedOutSentence : message, code ?? "server")
                {
                    Status = status,
                };
        }
        catch (JsonException)
        {
            // Not JSON at all — fall through to a status-based message.
        }

        // Used for bodies that are not JSON or carry no message. 401 means signed out, 404 means
        // "not-deployed", and every other status becomes a generic "server" refusal.
        return status switch
        {
            401 => new BankProviderException(SignedOutSentence, "signed-out") { Status = status },
            404 => new BankProviderException(
                "Soldeto Command does not have the bank functions deployed yet.",
                "not-deployed") { Status = status },
            _ => new BankProviderException(
                $"Soldeto Command refused the request (HTTP {status}).", "server") { Status = status },
        };
    }

    /// <summary>
    /// Returns null for a non-object element, a missing property or a non-string value; numbers are
    /// not turned into text.
    /// </summary>
    private static string? Str(JsonElement element, string property)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(property, out var value)
           && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only JSON numbers count. A quoted "12.5" gives null, and so does a number that TryGetDecimal
    /// cannot hold.
    /// </summary>
    private static decimal? Dec(JsonElement element, string property)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(property, out var value)
           && value.ValueKind == JsonValueKind.Number
           && value.TryGetDecimal(out var number)
            ? number
            : null;

    /// <summary>
    /// True only for a literal JSON true; "true" as a string or 1 reads as false.
    /// </summary>
    private static bool Flag(JsonElement element, string property)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(property, out var value)
           && value.ValueKind == JsonValueKind.True;

    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form; timestamps and null give null.
    /// </summary>
    private static DateTime? NullDate(string? text)
        => DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// An explicit offset is honoured and text without one is taken as UTC. The result is then
    /// shown in the machine's local time, and null or unparseable text gives null.
    /// </summary>
    private static DateTime? Moment(string? text)
        => DateTimeOffset.TryParse(
            text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var when)
            ? when.LocalDateTime
            : null;
}
