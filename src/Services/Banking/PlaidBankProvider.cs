using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using CynoVo.Services.Security;

namespace CynoVo.Services.Banking;

/// <summary>
/// Live bank connections through Plaid's REST API, driven straight from the app —
/// no server of ours, no SDK: plain JSON over an <see cref="HttpClient"/> (the
/// <see cref="GatedHttp"/> Plaid client by default). The Link session runs in the
/// system browser through Plaid's Hosted Link page: we poll the session status
/// until the bank flow reports a completion, then exchange the one-time token for
/// an access token.
///
/// Credentials never leave this provider as values: the access token is a secret
/// that travels only inside <see cref="LinkedItem"/>.
///
/// <para><b>Sandbox shortcut</b>: when enabled, a sandbox public token is created
/// directly for the test institution, skipping the browser. It never applies to
/// production credentials — a real environment only ever talks to a real bank
/// through the real flow.</para>
/// </summary>
public sealed class PlaidBankProvider : IBankProvider
{
    private const string ApiVersion = "2020-09-14";

    /// <summary>Plaid's sandbox test institution, used by the sandbox shortcut.</summary>
    public const string SandboxInstitution = "ins_109508";

    private static readonly TimeSpan LinkTimeout = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    private readonly PlaidCredentials _credentials;
    private readonly HttpClient _http;
    private readonly string _userKey;
    private readonly bool _sandboxShortcut;

    /// <summary>
    /// <paramref name="http"/> defaults to the <see cref="GatedHttp"/> client for
    /// Plaid. Tests inject a fake.
    /// </summary>
    public PlaidBankProvider(PlaidCredentials credentials, string userKey,
        HttpClient? http = null, bool sandboxShortcut = false)
    {
        _credentials = credentials;
        // A blank user key falls back to a fixed id, because the link token request always sends a
        // client_user_id.
        _userKey = string.IsNullOrWhiteSpace(userKey) ? "cynovo" : userKey;
        _http = http ?? GatedHttp.Client(Connector.Plaid,
            timeout: TimeSpan.FromSeconds(60));
        // The shortcut is sandbox-only. A live environment never gets a fabricated
        // link, regardless of how the flag was wired.
        _sandboxShortcut = sandboxShortcut && !credentials.IsProduction;
    }

    public string Name => _sandboxShortcut ? "Plaid sandbox (test bank)"
                                           : $"Plaid ({_credentials.Environment})";
    public bool IsConfigured => _credentials.IsComplete;
    public async Task<LinkHandle> BeginLinkAsync(CancellationToken cancel = default)
    {
        RequireCredentials();
        if (_sandboxShortcut)
        {
            // Sandbox: mint a public token for the test institution directly.
            var sandboxBody = new Dictionary<string, object?>
            {
                ["institution_id"]   = SandboxInstitution,
                ["initial_products"] = new[] { "transactions" },
            };
            using var created = await PostAsync("/sandbox/public_token/create", sandboxBody, cancel);
            // A missing token becomes "", so the failure surfaces at the exchange step and not
            // here.
            return new LinkHandle(Str(created.RootElement, "public_token") ?? "");
        }

        var linkTokenBody = new Dictionary<string, object?>
        {
            ["client_name"]   = "CynoVo",
            ["language"]      = "en",
            ["country_codes"] = new[] { "US" },
            ["user"]          = new Dictionary<string, object?> { ["client_user_id"] = _userKey },
            ["products"]      = new[] { "transactions" },
            ["hosted_link"]   = new Dictionary<string, object?>(),
        };
        using var session = await PostAsync("/link/token/create", linkTokenBody, cancel);
        var root = session.RootElement;
        // GetProperty throws KeyNotFoundException if link_token is absent, unlike the Str lookups
        // used elsewhere.
        string token = root.GetProperty("link_token").GetString() ?? "";
        string? hostedUrl = Str(root, "hosted_link_url");
        if (string.IsNullOrWhiteSpace(hostedUrl))
            throw new BankProviderException(
                "Plaid created the link session but did not return a Hosted Link URL. " +
                "Hosted Link has to be enabled for your Plaid account — ask Plaid support " +
                "to switch it on, then try again.");
        // The handle keeps the link token for CompleteLinkAsync to poll with; the URL is what the
        // user opens in the browser.
        return new LinkHandle(token, hostedUrl);
    }

    public async Task<LinkedItem> CompleteLinkAsync(LinkHandle handle,
        CancellationToken cancel = default)
    {
        RequireCredentials();
        if (_sandboxShortcut)
        {
            // The handle already carries the sandbox public token.
            var exchangeBody = new Dictionary<string, object?> { ["public_token"] = handle.Token };
            using var exchange = await PostAsync("/item/public_token/exchange", exchangeBody, cancel);
            return new LinkedItem(Str(exchange.RootElement, "item_id") ?? "",
                Str(exchange.RootElement, "access_token") ?? "",
                "First Platypus Bank (sandbox)");
        }

        // Polling runs on wall-clock UTC for at most ten minutes, one status request about every
        // three seconds plus request time.
        var deadline = DateTime.UtcNow + LinkTimeout;
        while (DateTime.UtcNow < deadline)
        {
            // Each pass checks for cancellation before a request goes out, and the delay below is
            // cancellable too, so cancelling stops the poll promptly.
            cancel.ThrowIfCancellationRequested();
            var sessionBody = new Dictionary<string, object?> { ["link_token"] = handle.Token };
            using var session = await PostAsync("/link/token/get", sessionBody, cancel);
            if (TryReadCompletedSession(session.RootElement, out var publicToken,
                                        out var institution))
            {
                var exchangeBody = new Dictionary<string, object?> { ["public_token"] = publicToken };
                using var exchange = await PostAsync("/item/public_token/exchange", exchangeBody, cancel);
                return new LinkedItem(Str(exchange.RootElement, "item_id") ?? "",
                    Str(exchange.RootElement, "access_token") ?? "",
                    string.IsNullOrWhiteSpace(institution) ? "Your bank" : institution);
            }
            // The delay comes after a failed check, so a session that is already complete is
            // exchanged without waiting.
            await Task.Delay(PollInterval, cancel);
        }
        // A timeout throws the same exception type as a user cancel, so callers treat both as
        // "nothing linked".
        throw new OperationCanceledException(
            "The bank link wasn't completed in time. Nothing was connected — start again when you're ready.");
    }

    /// <summary>
    /// Reads the first public token (and the institution name, when present) from
    /// a completed Hosted Link session:
    /// <c>link_sessions[].results.item_add_results[].public_token</c>.
    /// </summary>
    private static bool TryReadCompletedSession(JsonElement root, out string publicToken,
        out string? institution)
    {
        publicToken = "";
        institution = null;
        if (!root.TryGetProperty("link_sessions", out var sessions) ||
            sessions.ValueKind != JsonValueKind.Array) return false;
        foreach (var session in sessions.EnumerateArray())
        {
            // Sessions without item results are skipped, since they are still in progress or were
            // abandoned.
            if (session.TryGetProperty("results", out var results) &&
                results.ValueKind == JsonValueKind.Object &&
                results.TryGetProperty("item_add_results", out var adds) &&
                adds.ValueKind == JsonValueKind.Array)
            {
                foreach (var add in adds.EnumerateArray())
                {
                    string? pt = Str(add, "public_token");
                    // Entries without a public token are skipped, and the first usable one wins,
                    // so only one item is linked per call.
                    if (string.IsNullOrWhiteSpace(pt)) continue;
                    publicToken = pt;
                    if (add.TryGetProperty("institution", out var inst))
                        institution = Str(inst, "name");
                    return true;
                }
            }
        }
        return false;
    }

    public async Task<IReadOnlyList<BankAccountInfo>> GetAccountsAsync(LinkedItem item,
        CancellationToken cancel = default)
    {
        RequireCredentials();
        var body = new Dictionary<string, object?> { ["access_token"] = item.AccessToken };
        using var doc = await PostAsync("/accounts/get", body, cancel);
        var list = new List<BankAccountInfo>();
        if (!doc.RootElement.TryGetProperty("accounts", out var accounts)) return list;
        foreach (var a in accounts.EnumerateArray())
        {
            // If balances is missing, b stays default, and Str and Dec return null for a
            // non-object, so the balance fields just come out null.
            a.TryGetProperty("balances", out var b);
            list.Add(new BankAccountInfo(
                Id: Str(a, "account_id") ?? "",
                Name: Str(a, "name") ?? "Account",
                OfficialName: Str(a, "official_name") ?? "",
                Type: Str(a, "type") ?? "",
                Subtype: Str(a, "subtype") ?? "",
                Mask: Str(a, "mask"),
                Current: Dec(b, "current"),
                Available: Dec(b, "available"),
                Limit: Dec(b, "limit"),
                IsoCurrency: Str(b, "iso_currency_code") ?? "USD")
            {
                // "" when Plaid doesn't report a holder category.
                HolderCategory = Str(a, "holder_category") ?? ""
            });
        }
        return list;
    }

    public async Task<TransactionPage> SyncTransactionsAsync(LinkedItem item,
        string cursor, CancellationToken cancel = default)
    {
        RequireCredentials();
        var body = new Dictionary<string, object?>
        {
            ["access_token"] = item.AccessToken,
            ["count"] = 500,
        };
        // With no cursor Plaid starts from the full history, and later calls continue from the
        // returned cursor.
        if (!string.IsNullOrWhiteSpace(cursor)) body["cursor"] = cursor;
        using var doc = await PostAsync("/transactions/sync", body, cancel);
        var root = doc.RootElement;

        // The initial history may still be loading on Plaid's side. Report that as
        // "still loading" so an empty first page isn't taken as the final ledger.
        string? updateStatus = Str(root, "transactions_update_status");
        // A missing status counts as ready, so responses that omit the field are never flagged as
        // still loading.
        bool historyReady = updateStatus is null
                            || updateStatus.Equals("HISTORICAL_UPDATE_COMPLETE",
                                StringComparison.OrdinalIgnoreCase);

        return new TransactionPage(
            Added: ReadTransactions(root, "added"),
            Modified: ReadTransactions(root, "modified"),
            Removed: ReadRemoved(root),
            NextCursor: Str(root, "next_cursor") ?? cursor ?? "",
            HasMore: root.TryGetProperty("has_more", out var hm) &&
                     hm.ValueKind == JsonValueKind.True)
        { ProviderStillLoading = !historyReady };
    }

    public async Task RemoveItemAsync(LinkedItem item, CancellationToken cancel = default)
    {
        RequireCredentials();
        var body = new Dictionary<string, object?> { ["access_token"] = item.AccessToken };
        using var _ = await PostAsync("/item/remove", body, cancel);
    }

    // --- plumbing ---------------------------------------------------------

    private static List<BankTransaction> ReadTransactions(JsonElement root, string property)
    {
        var list = new List<BankTransaction>();
        if (!root.TryGetProperty(property, out var arr) ||
            arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var t in arr.EnumerateArray())
        {
            // Plaid: positive = money out. Our ledger: negative = out. Flip here so
            // nothing downstream has to remember the provider's quirk.
            decimal amount = -(Dec(t, "amount") ?? 0m);
            // The posted date falls back to the authorized date and then to today, so every
            // transaction has a date.
            DateTime posted = ParsePlaidDate(Str(t, "date"))
                              ?? ParsePlaidDate(Str(t, "authorized_date")) ?? DateTime.Today;
            list.Add(new BankTransaction(
                TransactionId: Str(t, "transaction_id") ?? "",
                AccountId: Str(t, "account_id") ?? "",
                PostedAt: posted,
                Amount: amount,
                Description: Str(t, "name") ?? "(no description)",
                Merchant: Str(t, "merchant_name"),
                // null when Plaid sends no category.
                Category: ReadCategory(t),
                Pending: t.TryGetProperty("pending", out var p) &&
                         p.ValueKind == JsonValueKind.True));
        }
        return list;
    }

    /// <summary>
    /// personal_finance_category.primary wins when Plaid returned it; otherwise the
    /// legacy <c>category</c> array's first (top-level) entry; otherwise null.
    /// </summary>
    private static string? ReadCategory(JsonElement t)
    {
        if (t.TryGetProperty("personal_finance_category", out var pfc))
        {
            string? primary = Str(pfc, "primary");
            // For example, FOOD_AND_DRINK becomes "Food And Drink", matching the labels the mock
            // bank uses.
            if (!string.IsNullOrWhiteSpace(primary)) return Humanize(primary);
        }
        if (t.TryGetProperty("category", out var cat) &&
            cat.ValueKind == JsonValueKind.Array)
        {
            var first = cat.EnumerateArray().FirstOrDefault();
            // Only a string first entry counts; an empty array or a non-string entry falls through
            // to null.
            if (first.ValueKind == JsonValueKind.String) return first.GetString();
        }
        return null;
    }

    /// <summary>PRIMARY vocabulary to readable labels:
    /// GENERAL_MERCHANDISE → "General Merchandise",
    /// TRANSPORTATION → "Transportation".</summary>
    private static string Humanize(string screamingSnake)
        => string.Join(' ',
            screamingSnake.ToLowerInvariant().Split('_', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));

    private static List<string> ReadRemoved(JsonElement root)
    {
        var list = new List<string>();
        if (!root.TryGetProperty("removed", out var arr) ||
            arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var r in arr.EnumerateArray())
        {
            string? id = Str(r, "transaction_id");
            if (!string.IsNullOrWhiteSpace(id)) list.Add(id!);
        }
        return list;
    }

    private static DateTime? ParsePlaidDate(string? text)
        => DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;

    private void RequireCredentials()
    {
        if (!_credentials.IsComplete)
            throw new BankProviderException("Plaid isn't set up yet. Enter your client ID and secret in Settings ▸ Banks first.");
    }

    private async Task<JsonDocument> PostAsync(string path,
        Dictionary<string, object?> body, CancellationToken cancel)
    {
        // Credentials are added to every request body here, so callers never put them in
        // themselves. Trimming drops stray spaces left when they were pasted in.
        body["client_id"] = _credentials.ClientId.Trim();
        body["secret"] = _credentials.Secret.Trim();
        using var request = new HttpRequestMessage(HttpMethod.Post, _credentials.BaseUrl + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8,
                "application/json"),
        };
        // Pinning the API version keeps response shapes steady for the parsing in this class.
        request.Headers.Add("Plaid-Version", ApiVersion);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancel);
        }
        catch (HttpRequestException ex)
        {
            // Network failures become BankProviderException. Cancellation and timeouts are not
            // caught here and propagate as they are.
            throw new BankProviderException("Couldn't reach Plaid: " + ex.Message);
        }
        using (response)
        {
            string payload = await response.Content.ReadAsStringAsync(cancel);
            if (!response.IsSuccessStatusCode)
                throw ReadError(payload, (int)response.StatusCode);
            try
            {
                // The caller owns the returned document and disposes it with using.
                return JsonDocument.Parse(payload);
            }
            catch (JsonException)
            {
                throw new BankProviderException(
                    $"Plaid returned something that isn't JSON ({(int)response.StatusCode}).");
            }
        }
    }

    /// <summary>Plaid's own message (display_message, else error_message) with its
    /// error code; a generic status message when the body isn't usable.</summary>
    private static BankProviderException ReadError(string payload, int status)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            string? code = Str(root, "error_code");
            string? message = Str(root, "display_message") ?? Str(root, "error_message");
            if (!string.IsNullOrWhiteSpace(message))
                return new BankProviderException(message, code);
        }
        catch (JsonException)
        {
        }
        // A body that isn't JSON, or has no message, falls back to the HTTP status alone.
        return new BankProviderException($"Plaid refused the request (HTTP {status}).");
    }

    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) &&
           v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static decimal? Dec(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) &&
           v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d) ? d : null;
}
