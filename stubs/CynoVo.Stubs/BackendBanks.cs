// Stand-in for the backend's bank functions (/functions/v1/plaid-link-token, plaid-exchange, plaid-items,
// plaid-sync, plaid-unlink) and, behind them, the bank provider, which is a plain stand-in: one sandbox
// institution from data/bank.json with a checking and a card account. A link token's page (/link/ID on
// this server) completes the link when it is opened; the exchange then picks the connection up once.
// Each connection keeps its own cursor on the server and is handed the institution's transactions as
// they "arrive" (the arrivals of the data file, one per pass), in pages with hasMore, and stillArriving
// while the older history has not come yet. Unlinking removes the connection. Callers are the signed-in
// users of the backend stand-in (Backend.cs); a link is only started at aal2. Kept in memory.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CynoVo.Stubs;

/// <summary>The bank functions' state: started links and connected items.</summary>
public sealed class BankStore
{
    public sealed class Link
    {
        public required string Id, UserId, Scope;
        public string? ItemId;
        public bool PickedUp;
    }

    public sealed class Item
    {
        public required string Id, UserId, Scope, LinkedAt;
        public string? LastSyncedAt;
        public int Arrival, Offset;   // the cursor: which arrival, and how far into it
    }

    public readonly Dictionary<string, Link> Links = new();
    public readonly Dictionary<string, Item> Items = new();
    public readonly JsonObject Bank = JsonNode.Parse(File.ReadAllText(Path.Combine(StubServer.DataFolder, "bank.json")))!.AsObject();
}

public static class BackendBanks
{
    public static void MapBackendBanks(this WebApplication app)
    {
        var properties = ((IApplicationBuilder)app).Properties;
        var backend = (BackendStore)properties[nameof(BackendStore)]!;
        var banks = new BankStore();
        properties[nameof(BankStore)] = banks;
        var bank = banks.Bank;

        // A function: the caller must be signed in; the answer or refusal is {error, code} JSON.
        void Function(string name, Func<Caller, JsonObject, HttpRequest, JsonNode> handler)
            => app.MapPost("/functions/v1/" + name, (HttpRequest req) => Backend.Answer(async () =>
            {
                if (string.IsNullOrEmpty(req.Headers["apikey"])) throw Refuse(401, "No API key found in request", "no-apikey");
                var caller = backend.Authenticate(req, msg => Refuse(401, msg, "signed-out")) ?? throw Refuse(401, "Sign in first.", "signed-out");
                var body = await Backend.Body(req) as JsonObject ?? new JsonObject();
                lock (backend.Gate) return Results.Json(handler(caller, body, req));
            }));

        Function("plaid-link-token", (caller, body, req) =>
        {
            if (caller.Aal != "aal2")
                throw Refuse(403, "Enter the code from your authenticator app before connecting a bank.", "mfa-required");
            var link = new BankStore.Link { Id = NewId(), UserId = caller.UserId, Scope = Backend.Text(body["scope"]) == "Business" ? "Business" : "Personal" };
            banks.Links[link.Id] = link;
            return new JsonObject { ["linkId"] = link.Id, ["url"] = $"{req.Scheme}://{req.Host}/link/{link.Id}" };
        });

        // The bank's page: choosing the bank and signing in there is stood in for by opening it.
        app.MapGet("/link/{id}", (string id) =>
        {
            lock (backend.Gate)
            {
                if (!banks.Links.TryGetValue(id, out var link)) return Results.NotFound("This connection attempt has ended.");
                if (link.ItemId is null)
                {
                    var item = new BankStore.Item { Id = "item-" + NewId(), UserId = link.UserId, Scope = link.Scope, LinkedAt = BackendStore.Now() };
                    banks.Items[item.Id] = item;
                    link.ItemId = item.Id;
                }
                return Results.Content($"<p>{Backend.Text(bank["institution"])} is connected. You can close this page.</p>", "text/html");
            }
        });

        Function("plaid-exchange", (caller, body, _) =>
        {
            if (!banks.Links.TryGetValue(Backend.Text(body["linkId"]) ?? "", out var link) || link.UserId != caller.UserId)
                throw Refuse(404, "That connection attempt was not found.", "link-expired");
            if (link.ItemId is null) return new JsonObject { ["pending"] = true };
            if (link.PickedUp || !banks.Items.TryGetValue(link.ItemId, out var item))
                throw Refuse(409, "That bank was already connected.", "link-done");
            link.PickedUp = true;
            return ItemJson(bank, item);
        });

        Function("plaid-items", (caller, _, _) =>
            new JsonArray(banks.Items.Values.Where(i => i.UserId == caller.UserId).Select(i => (JsonNode)ItemJson(bank, i)).ToArray()));

        Function("plaid-sync", (caller, body, _) =>
        {
            var item = Owned(banks, caller, body);
            item.LastSyncedAt = BackendStore.Now();
            var arrivals = bank["arrivals"]!.AsArray();
            var page = new JsonObject { ["added"] = new JsonArray(), ["modified"] = new JsonArray(), ["removed"] = new JsonArray(), ["hasMore"] = false, ["stillArriving"] = false };
            if (item.Arrival >= arrivals.Count) return page;

            // This arrival's changes in order, paged out from the item's cursor.
            var arrival = arrivals[item.Arrival]!;
            var changes = new[] { "added", "modified", "removed" }
                .SelectMany(kind => (arrival[kind] as JsonArray ?? []).Select(change => (kind, change!)))
                .ToList();
            var size = (int)bank["pageSize"]!;
            foreach (var (kind, change) in changes.Skip(item.Offset).Take(size))
                page[kind]!.AsArray().Add(kind == "removed" ? item.Id + "-" + Backend.Text(change) : Transaction(item, change));
            item.Offset += size;
            var more = item.Offset < changes.Count;
            if (!more) (item.Arrival, item.Offset) = (item.Arrival + 1, 0);
            page["hasMore"] = more;
            page["stillArriving"] = !(bool)arrival["historyComplete"]!;
            return page;
        });

        Function("plaid-unlink", (caller, body, _) =>
        {
            var item = Owned(banks, caller, body);
            banks.Items.Remove(item.Id);
            foreach (var link in banks.Links.Values.Where(l => l.ItemId == item.Id).ToList()) banks.Links.Remove(link.Id);
            return new JsonObject { ["removed"] = true };
        });
    }

    private static BackendRefusal Refuse(int status, string error, string code)
        => new(status, new JsonObject { ["error"] = error, ["code"] = code });

    private static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();

    private static BankStore.Item Owned(BankStore banks, Caller caller, JsonObject body)
        => banks.Items.TryGetValue(Backend.Text(body["itemId"]) ?? "", out var item) && item.UserId == caller.UserId
            ? item
            : throw Refuse(404, "That bank is not connected to your account.", "not-found");

    /// <summary>An item as the functions describe it; its accounts' ids are the item's own.</summary>
    private static JsonObject ItemJson(JsonObject bank, BankStore.Item item) => new()
    {
        ["itemId"] = item.Id, ["institution"] = bank["institution"]!.DeepClone(), ["scope"] = item.Scope,
        ["linkedAt"] = item.LinkedAt, ["lastSyncedAt"] = item.LastSyncedAt,
        ["accounts"] = new JsonArray(bank["accounts"]!.AsArray().Select(a => (JsonNode)new JsonObject
        {
            ["accountId"] = item.Id + "-" + Backend.Text(a!["id"]), ["name"] = a["name"]!.DeepClone(), ["type"] = a["type"]!.DeepClone(),
            ["subtype"] = a["subtype"]!.DeepClone(), ["mask"] = a["mask"]!.DeepClone(), ["balance"] = a["balance"]!.DeepClone(),
        }).ToArray()),
    };

    private static JsonObject Transaction(BankStore.Item item, JsonNode t) => new()
    {
        ["transactionId"] = item.Id + "-" + Backend.Text(t["id"]), ["accountId"] = item.Id + "-" + Backend.Text(t["account"]),
        ["date"] = t["date"]!.DeepClone(), ["amount"] = t["amount"]!.DeepClone(), ["name"] = t["name"]!.DeepClone(),
        ["merchantName"] = t["merchant"]?.DeepClone(), ["category"] = t["category"]?.DeepClone(),
        ["pending"] = (bool?)t["pending"] ?? false,
    };
}
