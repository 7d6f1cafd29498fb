// Stand-in for the backend's file storage (/storage/v1) behind Services/Supabase/FileSync: the bucket
// finance-files, where each user keeps objects in the folder named by their id. Upload (x-upsert to
// replace), delete, a signed download link (ten minutes or what is asked) and the download it names,
// kept in memory in FinanceStore.Objects. An upload needs the pro or beta tier ("plan-limit") and room
// in the tier's storage ("storage is full"); an object that is not there answers as the storage API
// does, 400 with not_found. See BackendSync.cs.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CynoVo.Stubs;

public static class BackendStorage
{
    private const string Bucket = "finance-files";

    public static void MapBackendStorage(this WebApplication app, BackendStore store, FinanceStore finance)
    {
        app.MapPost("/storage/v1/object/sign/{bucket}/{**path}", (HttpRequest req, string bucket, string path) => Backend.Answer(async () =>
        {
            var key = Owned(store, req, bucket, path);
            var seconds = (await Backend.Body(req))["expiresIn"]?.GetValue<int>() ?? 600;
            lock (store.Gate)
            {
                if (!finance.Objects.ContainsKey(key)) throw NotFound();
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                finance.Signed[token] = (key, DateTime.UtcNow.AddSeconds(seconds));
                var escaped = string.Join("/", key.Split('/').Select(Uri.EscapeDataString));
                return Results.Json(new JsonObject { ["signedURL"] = $"/object/sign/{escaped}?token={token}" });
            }
        }));

        app.MapGet("/storage/v1/object/sign/{bucket}/{**path}", (HttpRequest req, string bucket, string path) => Backend.Answer(() =>
        {
            lock (store.Gate)
            {
                var key = bucket + "/" + path;
                if (!finance.Signed.TryGetValue(req.Query["token"].ToString(), out var signed) || signed.Key != key || signed.Until < DateTime.UtcNow)
                    throw Refuse(400, "InvalidJWT", "The signed link is not valid for this object, or has expired");
                var (bytes, type) = finance.Objects.TryGetValue(key, out var found) ? found : throw NotFound();
                return Task.FromResult(Results.Bytes(bytes, type));
            }
        }));

        app.MapPost("/storage/v1/object/{bucket}/{**path}", (HttpRequest req, string bucket, string path) => Backend.Answer(async () =>
        {
            var key = Owned(store, req, bucket, path);
            using var buffer = new MemoryStream();
            await req.Body.CopyToAsync(buffer);
            var user = path.Split('/')[0];
            lock (store.Gate)
            {
                if (!finance.IsPro(user)) throw Refuse(403, "plan-limit", "Documents sync on the Pro plan");
                var exists = finance.Objects.TryGetValue(key, out var old);
                if (exists && req.Headers["x-upsert"] != "true") throw Refuse(409, "Duplicate", "The resource already exists");
                if (finance.Stored(user).Bytes - (exists ? old.Bytes.Length : 0) + buffer.Length > finance.StorageLimit(user))
                    throw Refuse(413, "quota_exceeded", "The storage is full");
                finance.Objects[key] = (buffer.ToArray(), req.ContentType ?? "application/octet-stream");
                return Results.Json(new JsonObject { ["Key"] = key, ["Id"] = Guid.NewGuid().ToString() });
            }
        }));

        app.MapDelete("/storage/v1/object/{bucket}/{**path}", (HttpRequest req, string bucket, string path) => Backend.Answer(() =>
        {
            var key = Owned(store, req, bucket, path);
            lock (store.Gate)
            {
                if (!finance.Objects.Remove(key)) throw NotFound();
                return Task.FromResult(Results.Json(new JsonArray(new JsonObject { ["name"] = path })));
            }
        }));
    }

    /// <summary>The object's key, once the caller is known and the path is in the bucket, in their own folder.</summary>
    private static string Owned(BackendStore store, HttpRequest req, string bucket, string path)
    {
        if (string.IsNullOrEmpty(req.Headers["apikey"])) throw Refuse(401, "Unauthorized", "No API key found in request");
        var caller = store.Authenticate(req, msg => Refuse(400, "InvalidJWT", msg))
            ?? throw Refuse(401, "Unauthorized", "Sign in to reach the storage");
        if (bucket != Bucket) throw Refuse(404, "Bucket not found", "Bucket not found");
        var parts = path.Split('/');
        if (parts.Length != 2 || parts[0] != caller.UserId || parts[1].Length == 0)
            throw Refuse(403, "Unauthorized", "new row violates row-level security policy");
        return bucket + "/" + path;
    }

    private static BackendRefusal NotFound() => Refuse(400, "not_found", "Object not found");

    /// <summary>The storage API's error shape: {statusCode, error, message}.</summary>
    private static BackendRefusal Refuse(int status, string error, string message)
        => new(status, new JsonObject { ["statusCode"] = status.ToString(), ["error"] = error, ["message"] = message });
}
