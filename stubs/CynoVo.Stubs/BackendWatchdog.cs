// Stand-in for the backend's Watchdog Program mailbox: the functions join, status, submit_lines
// and leave in the watchdog schema. Members and the lines they sent are kept in the tables
// watchdog.members and watchdog.lines; a line is stored once by its line_key, and a member may send
// BackendStore.WatchdogDailyCap lines a day. Refusals are raised as the mailbox raises them
// (watchdog_signed_out, watchdog_not_member, watchdog_blocked, watchdog_daily_cap). See Backend.cs.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CynoVo.Stubs;

public static class BackendWatchdog
{
    public static void MapWatchdog(this WebApplication app, BackendStore store)
    {
        var members = store.Table("watchdog", "members");
        var lines = store.Table("watchdog", "lines");
        JsonObject? MemberOf(Caller? caller) => members.FirstOrDefault(m => Backend.Text(m["user_id"]) == caller?.UserId);
        string Today() => DateTime.UtcNow.ToString("yyyy-MM-dd");
        List<JsonObject> LinesOf(JsonObject member) => lines.Where(l => Backend.Text(l["watchdog_id"]) == Backend.Text(member["watchdog_id"])).ToList();
        JsonObject Member(Caller? caller)
        {
            if (caller is null) throw Raise("watchdog_signed_out");
            var member = MemberOf(caller) ?? throw Raise("watchdog_not_member");
            return member["blocked"]!.GetValue<bool>() ? throw Raise("watchdog_blocked") : member;
        }

        store.Functions["watchdog.join"] = (caller, _) =>
        {
            if (caller is null) throw Raise("watchdog_signed_out");
            var member = MemberOf(caller);
            if (member is null)
                members.Add(member = new JsonObject
                {
                    ["user_id"] = caller.UserId, ["watchdog_id"] = Guid.NewGuid().ToString(), ["blocked"] = false,
                    ["line_salt"] = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
                    ["joined_at"] = BackendStore.Now(),
                });
            return new JsonObject { ["watchdog_id"] = member["watchdog_id"]!.DeepClone(), ["line_salt"] = member["line_salt"]!.DeepClone(), ["joined_at"] = member["joined_at"]!.DeepClone() };
        };

        store.Functions["watchdog.status"] = (caller, _) =>
        {
            var member = MemberOf(caller);
            var sent = member is null ? [] : LinesOf(member);
            return new JsonObject
            {
                ["signed_in"] = caller is not null, ["joined"] = member is not null,
                ["line_salt"] = member?["line_salt"]?.DeepClone(), ["joined_at"] = member?["joined_at"]?.DeepClone(),
                ["blocked"] = member?["blocked"]?.DeepClone() ?? false,
                ["lines_today"] = sent.Count(l => Backend.Text(l["received_on"]) == Today()),
                ["lines_total"] = sent.Count, ["daily_cap"] = store.WatchdogDailyCap,
            };
        };

        store.Functions["watchdog.submit_lines"] = (caller, args) =>
        {
            var member = Member(caller);
            var known = LinesOf(member).Select(l => Backend.Text(l["line_key"])).ToHashSet();
            var rejected = new JsonArray();
            var fresh = new List<JsonObject>();
            var duplicates = 0;
            var sent = args["p_lines"] as JsonArray ?? [];
            for (int i = 0; i < sent.Count; i++)
            {
                var line = sent[i] as JsonObject ?? [];
                var reason = Problem(line);
                if (reason != null) rejected.Add(new JsonObject { ["index"] = i, ["reason"] = reason });
                else if (!known.Add(Backend.Text(line["line_key"]))) duplicates++;
                else fresh.Add(line);
            }
            var today = LinesOf(member).Count(l => Backend.Text(l["received_on"]) == Today());
            if (today + fresh.Count > store.WatchdogDailyCap) throw Raise("watchdog_daily_cap");
            foreach (var line in fresh)
            {
                var stored = (JsonObject)line.DeepClone();
                stored["watchdog_id"] = member["watchdog_id"]!.DeepClone();
                stored["received_on"] = Today();
                lines.Add(stored);
            }
            return new JsonObject { ["accepted"] = fresh.Count, ["duplicates"] = duplicates, ["rejected"] = rejected };
        };

        store.Functions["watchdog.leave"] = (caller, _) =>
        {
            if (caller is null) throw Raise("watchdog_signed_out");
            var member = MemberOf(caller) ?? throw Raise("watchdog_not_member");
            var deleted = lines.RemoveAll(l => Backend.Text(l["watchdog_id"]) == Backend.Text(member["watchdog_id"]));
            members.Remove(member);
            return new JsonObject { ["deleted_lines"] = deleted };
        };
    }

    private static BackendRefusal Raise(string message) => BackendRefusal.Rest(400, "P0001", message);

    /// <summary>Why the mailbox refuses a line, or null when it takes it.</summary>
    private static string? Problem(JsonObject line)
    {
        decimal Number(string key) => decimal.TryParse(Backend.Text(line[key]), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        if (string.IsNullOrEmpty(Backend.Text(line["line_key"]))) return "line_key missing";
        if (!Regex.IsMatch(Backend.Text(line["zip3"]) ?? "", @"^\d{3}$")) return "zip3 must be three digits";
        if (!Regex.IsMatch(Backend.Text(line["state"]) ?? "", "^[A-Z]{2}$")) return "state must be a two-letter code";
        if (!DateTime.TryParseExact(Backend.Text(line["bought_on"]), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            return "bought_on must be a date";
        if (string.IsNullOrWhiteSpace(Backend.Text(line["item_text"]))) return "item_text missing";
        if (Number("qty") is <= 0 or > 1000) return "qty out of range";
        if (Number("unit_price") is <= 0 or > 100_000) return "unit_price out of range";
        return null;
    }
}
