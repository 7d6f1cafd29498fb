// Stand-in for the backend's PostgREST (/rest/v1): tables in the exposed schemas (chosen by the
// Accept-Profile / Content-Profile headers) read with eq/neq/gt/gte/lt/lte/is/in filters, select
// with count embeds, order and limit; written by insert, upsert (on_conflict with
// resolution=merge-duplicates), patch and delete; and functions under /rest/v1/rpc/{name}. A row
// with a user_id belongs to that user: only they may write it, and, outside the shared-read
// schemas, read it. Tables get id, created_at and updated_at when a row comes without them. See Backend.cs.
using System.Globalization;
using System.Text.Json.Nodes;

namespace CynoVo.Stubs;

public static class BackendRest
{
    private static readonly HashSet<string> NotFilters = ["select", "order", "limit", "offset", "on_conflict", "columns"];

    public static void MapBackendRest(this WebApplication app, BackendStore store)
    {
        app.MapMethods("/rest/v1/{table}", ["GET", "POST", "PATCH", "DELETE"], (HttpRequest req, string table) => Backend.Answer(async () =>
        {
            var (schema, caller) = Open(store, req);
            var body = req.Method is "POST" or "PATCH" ? await Backend.Body(req) : null;
            var prefer = req.Headers["Prefer"].ToString();
            lock (store.Gate)
            {
                var rows = store.Table(schema, table);
                if (caller is null) throw BackendRefusal.Rest(401, "42501", $"permission denied for table {table}");
                var name = schema + "." + table;
                var touched = req.Method switch
                {
                    "GET" => Read(store, schema, table, caller, req.Query),
                    "POST" => Insert(store, name, table, rows, caller, body!, prefer, req.Query["on_conflict"].ToString()),
                    _ => Matching(rows, req.Query, r => Owns(caller, r)).ToList(),
                };
                if (req.Method == "PATCH")
                    foreach (var row in touched)
                    {
                        foreach (var (key, value) in body!.AsObject()) row[key] = value?.DeepClone();
                        if (body!["updated_at"] is null) row["updated_at"] = BackendStore.Now();
                    }
                if (req.Method == "DELETE") rows.RemoveAll(touched.Contains);
                if (req.Method == "GET") return Results.Json(new JsonArray(touched.Select(r => (JsonNode)r).ToArray()));
                var shown = new JsonArray(touched.Select(r => (JsonNode)r.DeepClone()).ToArray());
                return prefer.Contains("return=representation") ? Results.Json(shown, statusCode: req.Method == "POST" ? 201 : 200)
                     : req.Method == "POST" ? Results.StatusCode(201) : Results.NoContent();
            }
        }));

        app.MapPost("/rest/v1/rpc/{name}", (HttpRequest req, string name) => Backend.Answer(async () =>
        {
            var (schema, caller) = Open(store, req);
            var args = await Backend.Body(req);
            lock (store.Gate)
            {
                if (!store.Functions.TryGetValue(schema + "." + name, out var function))
                    throw BackendRefusal.Rest(404, "PGRST202", $"Could not find the function {schema}.{name} in the schema cache");
                var result = function(caller, args as JsonObject ?? new JsonObject());
                return result is null ? Results.NoContent() : Results.Json(result);
            }
        }));
    }

    /// <summary>The schema the request names and its caller.</summary>
    private static (string Schema, Caller? Caller) Open(BackendStore store, HttpRequest req)
    {
        var header = req.Method is "GET" or "HEAD" ? "Accept-Profile" : "Content-Profile";
        var schema = req.Headers[header].ToString() is { Length: > 0 } named ? named : "public";
        lock (store.Gate)
            if (!store.Schemas.Contains(schema))
                throw BackendRefusal.Rest(406, "PGRST106", "The schema must be one of the following: " + string.Join(", ", store.Schemas));
        return (schema, store.Authenticate(req, msg => BackendRefusal.Rest(401, "PGRST301", msg)));
    }

    private static bool Owns(Caller caller, JsonObject row)
        => row["user_id"] is null || Backend.Text(row["user_id"]) == caller.UserId;

    private static bool Sees(BackendStore store, string schema, Caller caller, JsonObject row)
        => store.SharedReads.Contains(schema) || Owns(caller, row);

    private static List<JsonObject> Read(BackendStore store, string schema, string table, Caller caller, IQueryCollection query)
    {
        var rows = Matching(store.Table(schema, table), query, r => Sees(store, schema, caller, r));
        foreach (var term in query["order"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Reverse())
        {
            var parts = term.Split('.');
            var comparer = Comparer<JsonObject>.Create((a, b) => Compare(Backend.Text(a[parts[0]]), Backend.Text(b[parts[0]])));
            rows = (parts.Contains("desc") ? rows.OrderByDescending(r => r, comparer) : rows.OrderBy(r => r, comparer)).ToList();
        }
        var offset = int.TryParse(query["offset"], out var o) ? o : 0;
        var limit = int.TryParse(query["limit"], out var l) ? l : int.MaxValue;
        var select = query["select"].ToString();
        return rows.Skip(offset).Take(limit).Select(r => Project(store, schema, table, caller, r, select)).ToList();
    }

    private static List<JsonObject> Matching(List<JsonObject> rows, IQueryCollection query, Func<JsonObject, bool> allowed)
        => rows.Where(r => allowed(r) && query.Where(q => !NotFilters.Contains(q.Key))
                .All(q => Holds(Backend.Text(r[q.Key]), q.Value.ToString()))).ToList();

    private static bool Holds(string? value, string filter)
    {
        var dot = filter.IndexOf('.');
        var (op, operand) = dot < 0 ? (filter, "") : (filter[..dot], filter[(dot + 1)..]);
        return op switch
        {
            "eq" => value == operand,
            "neq" => value != operand,
            "gt" => value != null && Compare(value, operand) > 0,
            "gte" => value != null && Compare(value, operand) >= 0,
            "lt" => value != null && Compare(value, operand) < 0,
            "lte" => value != null && Compare(value, operand) <= 0,
            "is" => operand == "null" ? value == null : value == operand,
            "in" => operand.Trim('(', ')').Split(',').Select(v => v.Trim('"')).Contains(value),
            _ => throw BackendRefusal.Rest(400, "PGRST100", $"failed to parse filter ({filter})"),
        };
    }

    /// <summary>Numbers compare as numbers, everything else (ISO stamps included) as text.</summary>
    private static int Compare(string? a, string? b)
        => decimal.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
           && decimal.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
            ? x.CompareTo(y) : string.CompareOrdinal(a, b);

    /// <summary>The selected columns; "other(count)" counts the rows of table other whose {this table, singular}_id is this row's id.</summary>
    private static JsonObject Project(BackendStore store, string schema, string table, Caller caller, JsonObject row, string select)
    {
        if (select.Length == 0 || select == "*") return (JsonObject)row.DeepClone();
        var shown = new JsonObject();
        foreach (var item in select.Split(','))
        {
            if (item.EndsWith("(count)"))
            {
                var other = item[..^"(count)".Length];
                var key = table.TrimEnd('s') + "_id";
                var count = store.Table(schema, other).Count(r => Sees(store, schema, caller, r) && Backend.Text(r[key]) == Backend.Text(row["id"]));
                shown[other] = new JsonArray(new JsonObject { ["count"] = count });
            }
            else if (item == "*") foreach (var (k, v) in row) shown[k] = v?.DeepClone();
            else shown[item] = row[item]?.DeepClone();
        }
        return shown;
    }

    private static List<JsonObject> Insert(BackendStore store, string name, string table, List<JsonObject> rows, Caller caller,
        JsonNode body, string prefer, string onConflict)
    {
        var incoming = body is JsonArray many ? many.Select(n => n!.AsObject()) : [body.AsObject()];
        var written = new List<JsonObject>();
        foreach (var sent in incoming)
        {
            var row = (JsonObject)sent.DeepClone();
            if (!Owns(caller, row))
                throw BackendRefusal.Rest(403, "42501", $"new row violates row-level security policy for table \"{table}\"");
            var keys = new List<string[]> { new[] { "id" } };
            if (store.UniqueKeys.TryGetValue(name, out var unique)) keys.Add(unique);
            var upsertOn = onConflict.Length > 0 ? onConflict.Split(',') : ["id"];
            var existing = rows.FirstOrDefault(r => keys.Append(upsertOn).Any(k => k.All(c => row[c] is not null && Backend.Text(r[c]) == Backend.Text(row[c]))));
            if (existing != null)
            {
                if (prefer.Contains("resolution=ignore-duplicates")) continue;
                if (!prefer.Contains("resolution=merge-duplicates") || !Owns(caller, existing))
                    throw BackendRefusal.Rest(409, "23505", $"duplicate key value violates unique constraint \"{table}_key\"");
                foreach (var (k, v) in row) existing[k] = v?.DeepClone();
                if (row["updated_at"] is null) existing["updated_at"] = BackendStore.Now();
                written.Add(existing);
                continue;
            }
            row["id"] ??= Guid.NewGuid().ToString();
            row["created_at"] ??= BackendStore.Now();
            row["updated_at"] ??= BackendStore.Now();
            rows.Add(row);
            written.Add(row);
        }
        return written;
    }
}
