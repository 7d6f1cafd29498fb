// Stand-in for the backend's books sync (the finance schema behind Services/Supabase LedgerSync and
// FileSync): the tables sync_rows (one row per synced record, deletions included), sync_files (the
// document manifest) and sync_settings (the account's mode and Auto Sync), and the functions
// sync_status, sync_peek, sync_begin and sync_pull. Every row or file written takes the next number of
// one sequence, and pulls read after a number, in order; a row older than the one stored is kept out
// (the last write wins). The allowances: DailyRowCap rows written a day ("sync_limit:"), one begin per
// install per BeginSpacing ("too_soon"), one peek per install per PeekSpacing (throttled), and Whole
// mode and documents only on the pro or beta tier ("plan-limit"). The tier is billing, a plain
// stand-in: every account is free until a test sets FinanceStore.Tiers. See Backend.cs; the bucket
// finance-files is in BackendStorage.cs.
using System.Text.Json.Nodes;

namespace CynoVo.Stubs;

/// <summary>The finance side's state beside the BackendStore; every read and write holds the store's Gate.</summary>
public sealed class FinanceStore
{
    /// <summary>The cloud tier by user id: "free" (the default), "pro" or "beta".</summary>
    public readonly Dictionary<string, string> Tiers = new();

    /// <summary>Document storage by tier, in bytes; none on the free tier.</summary>
    public readonly Dictionary<string, long> StorageLimits = new() { ["free"] = 0, ["pro"] = 5L << 30, ["beta"] = 5L << 30 };

    public int DailyRowCap { get; set; } = 20_000;
    public TimeSpan BeginSpacing { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan PeekSpacing { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>The last number the sequence handed out.</summary>
    public long Seq;

    public readonly Dictionary<string, DateTime> LastBegin = new(), LastPeek = new();                  // by install id
    public readonly Dictionary<string, (string Day, int Rows)> Written = new();                        // by user id
    public readonly Dictionary<string, (string At, string? Install)> LastWrite = new();                // by user id
    public readonly Dictionary<string, (byte[] Bytes, string Type)> Objects = new();                   // by "bucket/user/name"
    public readonly Dictionary<string, (string Key, DateTime Until)> Signed = new();                   // by token

    public string Tier(string userId) => Tiers.GetValueOrDefault(userId, "free");

    public bool IsPro(string userId) => Tier(userId) is "pro" or "beta";

    public long StorageLimit(string userId) => StorageLimits.GetValueOrDefault(Tier(userId));

    /// <summary>The bytes and objects a user's folder holds.</summary>
    public (long Bytes, int Count) Stored(string userId)
    {
        var mine = Objects.Where(o => o.Key.Split('/')[1] == userId).ToList();
        return (mine.Sum(o => (long)o.Value.Bytes.Length), mine.Count);
    }

    public int WrittenToday(string userId)
        => Written.TryGetValue(userId, out var w) && w.Day == Today() ? w.Rows : 0;

    public static string Today() => DateTime.UtcNow.ToString("yyyy-MM-dd");
}

public static class BackendSync
{
    public static void MapBackendSync(this WebApplication app)
    {
        var store = (BackendStore)((IApplicationBuilder)app).Properties[nameof(BackendStore)]!;
        var finance = new FinanceStore();
        ((IApplicationBuilder)app).Properties[nameof(FinanceStore)] = finance;
        var rows = store.Table("finance", "sync_rows");
        var files = store.Table("finance", "sync_files");
        var settings = store.Table("finance", "sync_settings");
        store.UniqueKeys["finance.sync_rows"] = ["user_id", "table_name", "row_uuid"];
        store.UniqueKeys["finance.sync_files"] = ["user_id", "file_name"];
        store.UniqueKeys["finance.sync_settings"] = ["user_id"];

        List<JsonObject> Mine(List<JsonObject> table, string userId) => table.Where(r => Backend.Text(r["user_id"]) == userId).ToList();
        JsonObject? SettingsOf(string userId) => Mine(settings, userId).FirstOrDefault();
        long Latest(List<JsonObject> table, string userId) => Mine(table, userId).Select(r => (long?)r["seq"]).Max() ?? 0;

        void Written(HttpRequest req, Caller caller, JsonObject sent)
        {
            sent["seq"] = ++finance.Seq;
            finance.LastWrite[caller.UserId] = (BackendStore.Now(), req.Headers["x-sync-install"].ToString() is { Length: > 0 } id ? id : null);
        }

        store.WriteRules["finance.sync_rows"] = (req, caller, sent, stored) =>
        {
            // The last write wins: an older copy leaves the stored row, and its number, as they are.
            if (stored != null && Older(sent["updated_at"], stored["updated_at"]))
            {
                sent.Clear();
                foreach (var (k, v) in stored) sent[k] = v?.DeepClone();
                return;
            }
            var today = finance.WrittenToday(caller.UserId);
            if (today >= finance.DailyRowCap)
                throw BackendRefusal.Rest(400, "P0001", "sync_limit: today's sync allowance is used");
            finance.Written[caller.UserId] = (FinanceStore.Today(), today + 1);
            Written(req, caller, sent);
        };

        store.WriteRules["finance.sync_files"] = (req, caller, sent, stored) =>
        {
            if (sent["deleted_at"] is null && !finance.IsPro(caller.UserId))
                throw BackendRefusal.Rest(400, "P0001", "plan-limit: documents sync on the Pro plan");
            Written(req, caller, sent);
        };

        store.WriteRules["finance.sync_settings"] = (req, caller, sent, stored) =>
        {
            if (sent.ContainsKey("mode") && Backend.Text(sent["mode"]) is not ("off" or "records" or "whole"))
                throw BackendRefusal.Rest(400, "23514", "new row for relation \"sync_settings\" violates check constraint \"sync_settings_mode_check\"");
            if (sent.ContainsKey("auto_sync") && Backend.Text(sent["auto_sync"]) is not ("on" or "off" or "daily"))
                throw BackendRefusal.Rest(400, "23514", "new row for relation \"sync_settings\" violates check constraint \"sync_settings_auto_sync_check\"");
            if (Backend.Text(sent["mode"]) == "whole" && !finance.IsPro(caller.UserId))
                throw BackendRefusal.Rest(400, "P0001", "plan-limit: Whole Sync needs the Pro plan");
        };

        // Where the account stands: its sequences, its last write and who made it, its mode, Auto Sync and tier.
        JsonObject Standing(Caller caller)
        {
            var user = caller.UserId;
            var mine = SettingsOf(user);
            var autoSync = Backend.Text(mine?["auto_sync"]);
            var (rowSeq, fileSeq) = (Latest(rows, user), Latest(files, user));
            var (at, install) = finance.LastWrite.GetValueOrDefault(user);
            var device = install == null ? null : store.Table("core", "devices")
                .FirstOrDefault(d => Backend.Text(d["user_id"]) == user && Backend.Text(d["install_id"]) == install);
            return new JsonObject
            {
                ["latest_seq"] = Math.Max(rowSeq, fileSeq), ["latest_row_seq"] = rowSeq, ["latest_file_seq"] = fileSeq,
                ["last_write_at"] = at, ["last_write_install_id"] = install,
                ["last_write_label"] = device?["machine_name"]?.DeepClone(), ["last_write_platform"] = device?["platform"]?.DeepClone(),
                ["mode"] = Backend.Text(mine?["mode"]) ?? "off", ["auto_sync"] = autoSync, ["tier"] = finance.Tier(user),
                ["can_auto_sync"] = finance.IsPro(user) && autoSync is "on" or "daily",
            };
        }

        Caller Signed(Caller? caller) => caller ?? throw BackendRefusal.Rest(401, "42501", "permission denied: sign in to sync");

        store.Functions["finance.sync_status"] = (caller, _) =>
        {
            var user = Signed(caller).UserId;
            var answer = Standing(caller!);
            var (bytes, count) = finance.Stored(user);
            answer["bytes_used"] = bytes;
            answer["bytes_limit"] = finance.StorageLimit(user);
            answer["file_count"] = count;
            answer["changed_by"] = SettingsOf(user)?["changed_by"]?.DeepClone();
            return answer;
        };

        store.Functions["finance.sync_peek"] = (caller, args) =>
        {
            Signed(caller);
            var install = Backend.Text(args["p_install_id"]) ?? "";
            var now = DateTime.UtcNow;
            if (finance.LastPeek.TryGetValue(install, out var last) && now - last < finance.PeekSpacing)
                return new JsonObject { ["throttled"] = true };
            finance.LastPeek[install] = now;
            var answer = Standing(caller!);
            answer["throttled"] = false;
            return answer;
        };

        store.Functions["finance.sync_begin"] = (caller, args) =>
        {
            var answer = Standing(Signed(caller));
            var install = Backend.Text(args["p_install_id"]) ?? "";
            var automatic = Backend.Text(args["p_reason"]) != "manual";
            var now = DateTime.UtcNow;
            var wait = finance.LastBegin.TryGetValue(install, out var last) ? finance.BeginSpacing - (now - last) : TimeSpan.Zero;
            var reason = Backend.Text(answer["mode"]) == "off" ? "off"
                : automatic && !finance.IsPro(caller!.UserId) ? "needs_pro"
                : automatic && Backend.Text(answer["auto_sync"]) is not ("on" or "daily") ? "auto_off"
                : finance.WrittenToday(caller!.UserId) >= finance.DailyRowCap ? "daily_limit"
                : wait > TimeSpan.Zero ? "too_soon"
                : "ok";
            if (reason == "ok") finance.LastBegin[install] = now;
            answer["allowed"] = reason == "ok";
            answer["reason"] = reason;
            answer["retry_after_seconds"] = reason == "too_soon" ? (int)Math.Ceiling(wait.TotalSeconds) : 0;
            return answer;
        };

        store.Functions["finance.sync_pull"] = (caller, args) =>
        {
            var after = (long?)args["p_after"] ?? 0;
            var limit = (int?)args["p_limit"] ?? 500;
            return new JsonArray(Mine(rows, Signed(caller).UserId)
                .Where(r => (long)r["seq"]! > after).OrderBy(r => (long)r["seq"]!).Take(limit)
                .Select(r => (JsonNode)new JsonObject
                {
                    ["table_name"] = r["table_name"]?.DeepClone(), ["row_uuid"] = r["row_uuid"]?.DeepClone(),
                    ["payload"] = r["payload"]?.DeepClone(), ["updated_at"] = r["updated_at"]?.DeepClone(),
                    ["seq"] = r["seq"]?.DeepClone(), ["deleted_at"] = r["deleted_at"]?.DeepClone(),
                }).ToArray());
        };

        app.MapBackendStorage(store, finance);
    }

    /// <summary>Whether stamp a is older than stamp b; a stamp that does not read is older than any.</summary>
    private static bool Older(JsonNode? a, JsonNode? b)
        => DateTimeOffset.TryParse(Backend.Text(b), out var stored)
           && (!DateTimeOffset.TryParse(Backend.Text(a), out var sent) || sent < stored);
}
