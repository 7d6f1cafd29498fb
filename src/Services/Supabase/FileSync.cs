using System.Net.Http;
using System.Globalization;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using CynoVo.Data;
using CynoVo.Services.Security;

namespace CynoVo.Services.Supabase;

public class FileSync
{
    /// <summary>
    /// Matches the storage policy in the product database: owners move only their own folder,
    /// named by their identity.
    /// </summary>
    private const string Bucket = "finance-files";

    internal const string PulledSeqSetting = "FilesPulledSeq";
    internal const string PushedFingerprintSetting = "FilesPushedFingerprint";
    /// <summary>
    /// A page shorter than this is taken as the end of the list.
    /// </summary>
    internal const int Page = 200;
    /// <summary>
    /// Bounds each paging loop at 200 × 5000 = 1,000,000 rows per run.
    /// </summary>
    internal const int MaxPages = 5000;
    /// <summary>
    /// Ten minutes for each signed download link.
    /// </summary>
    private const int SignedUrlSeconds = 600;

    /// <summary>Matches the bucket's size limit, so a file is never offered only to be refused.</summary>
    private const long MaxFileBytes = 26214400;

    private readonly Db _db;
    private readonly SupabaseAuth _auth;
    private readonly HttpClient _http;
    private readonly string _images;

    /// <summary>
    /// A request that runs past the five-minute timeout surfaces as TaskCanceledException and is
    /// reported as unreachable.
    /// </summary>
    private static readonly HttpClient SharedHttp = GatedHttp.Client(Connector.BooksSend,
        TimeSpan.FromMinutes(5));

    // How long after a document was retired a device that reads the mark still asks the server
    // to remove the stored copy.
    internal static readonly TimeSpan BackstopWindow = TimeSpan.FromDays(30);

    // The sequence a run aimed for but did not reach, or empty once the cursor caught up.
    internal const string FailedSeqSetting = "FilesFailedSeq";

    /// <summary>
    /// The skip needs evidence the last sync caught everything, not merely apparent harmlessness:
    /// the cursor must have reached the latest file sequence, the folder must look exactly as it
    /// did after the last send, and nothing may be waiting to be retired.
    /// </summary>
    public static bool CanSkip(long? latestFileSeq, long cursor, string pushedFingerprint,
        string currentFingerprint, int retiring = 0)
        => latestFileSeq is { } seq
           && seq <= cursor
           && !string.IsNullOrEmpty(pushedFingerprint)
           && pushedFingerprint == currentFingerprint
           && retiring == 0;

    /// <summary>
    /// A cheap summary of what is in the images folder, used to notice a new attachment without
    /// reading every file. Skips the staging files so an interrupted download is never mistaken
    /// for a document worth sending.
    /// </summary>
    internal static string FolderFingerprint(string folder)
    {
        // "none" can never equal a hex hash, so a folder that appears later always counts as
        // changed.
        if (!Directory.Exists(folder))
            return "none";

        var parts = new List<string>();
        foreach (var path in Directory.EnumerateFiles(folder))
        {
            // Staging files from an interrupted download are left out of the fingerprint.
            if (path.EndsWith(".incoming", StringComparison.OrdinalIgnoreCase)) continue;
            var info = new FileInfo(path);
            // A change of name, length or write time changes the fingerprint.
            parts.Add($"{info.Name}|{info.Length}|{info.LastWriteTimeUtc.Ticks}");
        }
        // Enumeration order is not fixed, so sorting makes the same folder give the same
        // fingerprint.
        parts.Sort(StringComparer.Ordinal);

        return Convert.ToHexString(SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(string.Join("\n", parts))))
            .ToLowerInvariant();
    }

    /// <summary>
    /// A missing or unparseable setting reads as 0, which means reading the manifest from the
    /// start.
    /// </summary>
    private long ReadCursor()
        => long.TryParse(_db.GetSetting(PulledSeqSetting, ""), out var c) ? c : 0;

    /// <summary>
    /// One sign-in: a single bearer token serves the manifest reads, the uploads and the signed
    /// downloads, and the user id is read once rather than per file.
    /// </summary>
    public FileSync(Db db, SupabaseAuth auth) : this(db, auth, SharedHttp)
    {
    }

    internal FileSync(Db db, SupabaseAuth auth, HttpClient http, string? imagesFolder = null)
    {
        _db = db;
        _auth = auth;
        _http = http;
        _images = imagesFolder ?? AppPaths.Images;
    }

    public virtual async Task<Report> SyncAsync(long? latestFileSeq = null,
        CancellationToken ct = default)
    {
        try
        {
            var token = await _auth.GetAccessTokenAsync(ct);
            if (token == null || _auth.User == null)
                return new Report(false, _auth.IsSignedIn ? "Could not reach Soldeto Command."
                    : _auth.SessionHasEnded ? "Your sign-in on this computer has ended. Sign in again to keep your books syncing."
                      : "Not signed in.", 0, 0);

            // Keep the base private; a base wrapped for a previous account is set aside.
            LedgerSync.BindToAccount(_db, _auth.User.Id);

            // A null latestFileSeq never skips, and neither does an empty stored fingerprint, so
            // the first run and any run after ResetCursor always do the full work.
            if (CanSkip(latestFileSeq, ReadCursor(), _db.GetSetting(PushedFingerprintSetting, ""),
                    FolderFingerprint(_images), FileRetirement.Queued(_db).Count))
                return new Report(true, "Documents are up to date.", 0, 0);

            var userId = _auth.User.Id;
            // Pulling comes first, so a file brought down here already matches its manifest hash
            // and is not sent back.
            var downloaded = await PullAsync(token, userId, ct);

            // The server's own picture of what the account holds, read once. Pushing consults it
            // to avoid re-uploading a file the server already has, and retiring consults it to
            // decide which removed documents have a row to mark.
            var manifest = await ReadManifestAsync(token, userId, ct);

            // Retirement completes before the send, so a plan refusal on the send does not
            // strand the removals that already succeeded.
            var (removed, retireBlocked) = await RetireAsync(token, userId, manifest, ct);
            // Only the daily allowance stops the run here. A plan or quota refusal while retiring
            // still lets the send go ahead.
            if (retireBlocked == "daily-limit")
                return new Report(false,
                    "That is today's sync allowance used. It resets at midnight UTC — your books "
                    + "are safe on this device meanwhile.", 0, downloaded, retireBlocked);

            // Read before pushing, so a new file's own timestamp never counts as a change to
            // react to next time.
            var fingerprint = FolderFingerprint(_images);

            var (uploaded, blocked) = await PushAsync(token, userId, manifest, ct);
            if (blocked == "plan-limit")
                return new Report(false, "Whole Sync needs Pro. Your records still sync on any plan.", uploaded, downloaded, blocked);
            if (blocked == "quota")
                return new Report(false, "Document storage is full. Free some space, or keep sync on Records only.", uploaded, downloaded, blocked);
            if (blocked == "daily-limit")
                return new Report(false,
                    "That is today's sync allowance used. It resets at midnight UTC — your books "
                    + "are safe on this device meanwhile.", uploaded, downloaded, blocked);

            // Written only after a send that was not refused. A blocked or failed run keeps the
            // old fingerprint, so the next run cannot skip.
            _db.SetSetting(PushedFingerprintSetting, fingerprint);

            if (uploaded == 0 && downloaded == 0 && removed == 0)
                return new Report(true, "Documents are up to date.", 0, 0);
            var parts = new List<string>();
            if (downloaded > 0) parts.Add($"brought in {downloaded}");
            if (uploaded > 0) parts.Add($"sent {uploaded}");
            if (removed > 0) parts.Add($"removed {removed} whose record was deleted");
            return new Report(true, "Documents synced — " + string.Join(", ", parts) + ".", uploaded, downloaded);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation lands here. An HttpClient timeout also throws
            // TaskCanceledException, but with ct not cancelled, so it is reported below as
            // unreachable.
            return new Report(false, "Document sync stopped.", 0, 0);
        }
        catch (ConnectionBlockedException blocked)
        {
            return new Report(false, blocked.Message, 0, 0);
        }
        catch (LedgerSync.SyncRefusedException refused)
        {
            return new Report(false, refused.Message, 0, 0);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new Report(false, "Documents: Could not reach Soldeto Command.", 0, 0);
        }
        catch (Exception ex)
        {
            // Anything else, including an unexpected status from a server call, ends the whole run
            // with its message.
            return new Report(false, "Document sync failed: " + ex.Message, 0, 0);
        }
    }

    public sealed record Report(bool Ok, string Message, int Uploaded, int Downloaded, string? Blocked = null);

    /// <summary>
    /// What the server holds for one file in an account's folder. A row survives its own
    /// retirement as a tombstone so every other device learns there is something to remove;
    /// an absent entry means no row was ever recorded.
    /// </summary>
    internal sealed record Manifest(string FileName, long ByteSize, string Sha256, long Seq,
        bool Deleted)
    {
        public DateTimeOffset? DeletedAt { get; init; }
    }

    // ── The server's file catalogue, read once ─────────────────────────────

    /// <summary>
    /// Every file name the server holds for the account, including tombstones. Read once per run
    /// and shared between pushing (skip what is already there) and retiring.
    /// </summary>
    internal async Task<Dictionary<string, Manifest>> ReadManifestAsync(string token,
        string userId, CancellationToken ct)
    {
        // Ordinal, so names that differ only in case are separate entries.
        var map = new Dictionary<string, Manifest>(StringComparer.Ordinal);
        long after = 0;

        for (var page = 0; page < MaxPages; page++)
        {
            var rows = await ReadManifestPageAsync(token, userId, after, "Reading the document list", ct);
            if (rows.Count == 0) break;

            foreach (var row in rows)
                if (row.FileName.Length > 0) map[row.FileName] = row;

            var nextAfter = rows[^1].Seq;
            // The same stop rule as pulling: a page that does not advance, or a short page, ends
            // the read.
            if (nextAfter <= after || rows.Count < Page) break;
            after = nextAfter;
        }
        return map;
    }

    private async Task<List<Manifest>> ReadManifestPageAsync(string token, string userId,
        long after, string what, CancellationToken ct)
    {
        var path = $"sync_files?user_id=eq.{userId}&seq=gt.{after}" +
                   "&select=file_name,byte_size,sha256,seq,deleted_at" +
                   $"&order=seq.asc&limit={Page}";
        using var request = Request(HttpMethod.Get, path, token, Connector.BooksReceive);
        request.Headers.Add("Accept-Profile", "finance");

        using var response = await _http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // A refusal has to reach the person as what it is — a daily allowance used up, or
            // a paused connection — rather than as a bare status code.
            if (LedgerSync.RefusalSentence((int)response.StatusCode, body) is { } refusal)
                throw new LedgerSync.SyncRefusedException(refusal);
            throw new InvalidOperationException($"{what} returned {(int)response.StatusCode}.");
        }

        var rows = new List<Manifest>();
        using var doc = JsonDocument.Parse(body);
        // A body that is not an array reads as an empty page, which ends either paging loop.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return rows;

        foreach (var row in doc.RootElement.EnumerateArray())
            rows.Add(ToManifest(row, Text(row, "file_name") ?? ""));
        return rows;
    }

    /// <summary>
    /// Missing or non-numeric size and sequence become 0. Deleted depends only on deleted_at being
    /// a string, so an unparseable date still marks the row deleted, but with DeletedAt null.
    /// </summary>
    private static Manifest ToManifest(JsonElement row, string name) => new(
        name,
        row.TryGetProperty("byte_size", out var s) && s.TryGetInt64(out var n) ? n : 0,
        Text(row, "sha256") ?? "",
        row.TryGetProperty("seq", out var q) && q.TryGetInt64(out var v) ? v : 0,
        Deleted: Text(row, "deleted_at") != null)
    {
        DeletedAt = DateTimeOffset.TryParse(Text(row, "deleted_at"), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var t) ? t : null,
    };

    // ── Sending ───────────────────────────────────────────────────────────

    private async Task<(int Uploaded, string? Blocked)> PushAsync(string token, string userId,
        Dictionary<string, Manifest> manifest, CancellationToken ct)
    {
        if (!Directory.Exists(_images)) return (0, null);

        int uploaded = 0;
        var named = FileRetirement.Named(_db);
        foreach (var path in Directory.EnumerateFiles(_images))
        {
            ct.ThrowIfCancellationRequested();
            var name = Path.GetFileName(path);
            if (name.EndsWith(".incoming", StringComparison.OrdinalIgnoreCase)) continue;
            // Only names listed by FileRetirement.Named are sent. Other files in the folder stay
            // local.
            if (!named.Contains(name)) continue;
            var info = new FileInfo(path);
            // A file over MaxFileBytes is passed over on every run without being counted or
            // reported.
            if (!info.Exists || info.Length > MaxFileBytes) continue;

            var sha = HashOf(path);
            // A tombstoned row is sent again even when the hash matches, because that is a name
            // recreated after retirement.
            if (manifest.TryGetValue(name, out var already) && !already.Deleted
                && already.Sha256 == sha)
                continue;   // the server already holds this exact file

            var upload = await UploadAsync(token, userId, name, path, ct);
            // The bytes are stored before the row is written. The first refusal stops the send,
            // and files already sent stay counted.
            if (upload != null) return (uploaded, upload);

            var record = await RecordAsync(token, userId, name, info.Length, sha, ct);
            // If the row is refused after the upload, the next run finds no matching row and
            // uploads again. x-upsert lets that overwrite the object.
            if (record != null) return (uploaded, record);

            uploaded++;
        }
        return (uploaded, null);
    }

    /// <summary>
    /// Removes what this device retired, provided no record here still refers to it. The row is
    /// MARKED retired while it still exists, and only then is the stored copy removed: marking
    /// first means a device that reads the row knows why the bytes vanish, and removing first
    /// would strand a row that names something already gone.
    /// </summary>
    private async Task<(int Removed, string? Blocked)> RetireAsync(string token, string userId,
        Dictionary<string, Manifest> manifest, CancellationToken ct)
    {
        var queued = FileRetirement.Queued(_db);
        // Nothing queued means no server calls at all.
        if (queued.Count == 0) return (0, null);

        var named = FileRetirement.Named(_db);
        var waiting = new List<string>();
        int retired = 0;
        string? blocked = null;

        foreach (var name in queued)
        {
            ct.ThrowIfCancellationRequested();

            // A name can be re-used while this is still waiting in the queue; it is then no
            // longer part of the retirement and must never have its fresh local copy removed.
            if (named.Contains(name)) continue;

            // Local first, always, and immediately.
            var local = Path.Combine(_images, name);
            // The local copy goes even when this run is already blocked.
            if (File.Exists(local)) TryDelete(local);

            if (blocked != null)
            {
                // Keep it queued, so the pressure that stopped this sync does not erase
                // what still has to be removed.
                waiting.Add(name);
                continue;
            }

            // Mark first, while the row still names the file. A row already marked needs no
            // second write. A file that was never recorded at all is dropped silently: there is
            // no row to mark.
            if (manifest.TryGetValue(name, out var before))
            {
                if (!before.Deleted)
                {
                    var (marked, refused) = await MarkDeletedAsync(token, userId, before, ct);
                    // Once refused, every later name still loses its local copy but stays queued.
                    if (refused != null) { blocked = refused; waiting.Add(name); continue; }
                    // Not confirmed: keep it here, where a later sync retries it, rather than
                    // reporting a removal that did not happen.
                    if (!marked) { waiting.Add(name); continue; }

                    // Keeps the shared manifest matching the server for the send that follows.
                    manifest[name] = before with { Deleted = true };
                    // Counts marks made this run. A row already marked earlier is not counted, but
                    // its stored copy is still removed.
                    retired++;
                }

                // Removal waits until the row names why the bytes are going.
                if (!await RemoveObjectAsync(token, userId, name, ct)) waiting.Add(name);
            }
        }

        // The queue is rewritten from waiting alone. Names a record uses again, names with no
        // manifest row, and names both marked and removed all leave the queue here.
        FileRetirement.Save(_db, waiting);
        return (retired, blocked);
    }

    // ── Server calls ──────────────────────────────────────────────────────

    private HttpRequestMessage Request(HttpMethod method, string path, string token, Connector connector)
    {
        var request = new HttpRequestMessage(method, _auth.Config.RestEndpoint(path));
        request.Headers.Add("apikey", _auth.Config.PublishableKey);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        request.Options.Set(GatedHttp.ConnectorOption, connector);
        request.Headers.TryAddWithoutValidation("x-sync-install",
            new CloudSync(_db, _auth).InstallId);
        return request;
    }

    /// <summary>
    /// Stamps the row's update time together with its retirement mark, and retries once with a
    /// stamp past the row's own update time when the server did not take the mark.
    /// </summary>
    private async Task<(bool Marked, string? Blocked)> MarkDeletedAsync(string token,
        string userId, Manifest row, CancellationToken ct)
    {
        var stamp = DateTimeOffset.UtcNow;

        // One retry, for the ordinary change between the read and the update rather than for a
        // loop that could outlast a spent limit.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            using var request = Request(HttpMethod.Patch, "sync_files?user_id=eq." +
                Uri.EscapeDataString(userId) + "&file_name=eq." + Uri.EscapeDataString(row.FileName) +
                "&select=updated_at,deleted_at", token, Connector.BooksSend);
            request.Headers.Add("Prefer", "return=representation");
            request.Headers.Add("Accept-Profile", "finance");

            // The update time and the retirement mark share one stamp.
            var json = stamp.ToString("O");
            request.Content = JsonContent.Create(new { updated_at = json, deleted_at = json });
            request.Content.Headers.Add("Content-Profile", "finance");

            using var response = await _http.SendAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                // A refusal goes back as Blocked. Any other failure throws and ends the run
                // through the catch-all.
                return (false, RefusalOf(body) ?? throw new InvalidOperationException(
                    $"Retiring {row.FileName} returned {(int)response.StatusCode}: {body}"));
            }

            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "[]" : body);
            var updatedRows = doc.RootElement;
            // No rows back means the filter matched nothing, and that is taken as done.
            if (updatedRows.ValueKind != JsonValueKind.Array || updatedRows.GetArrayLength() == 0)
                return (true, null);

            var result = updatedRows[0];
            if (Text(result, "deleted_at") != null) return (true, null);

            // Catch up to the row's own write rather than a fixed interval.
            if (!DateTimeOffset.TryParse(Text(result, "updated_at"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var current)) break;
            // Example: the row reports 12:00:05, so the retry stamps 12:00:06.
            stamp = current.AddSeconds(1);
        }
        return (false, null);
    }

    /// <summary>
    /// Removes the stored copy of a retired document. An object that is already gone counts as
    /// removed; any other refusal leaves it for the next sync to ask again.
    /// </summary>
    private async Task<bool> RemoveObjectAsync(string token, string userId, string name,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete,
            _auth.Config.StorageEndpoint($"object/{Bucket}/{userId}/{Uri.EscapeDataString(name)}"));
        request.Headers.Add("apikey", _auth.Config.PublishableKey);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        request.Options.Set(GatedHttp.ConnectorOption, Connector.BooksSend);
        try
        {
            using var response = await _http.SendAsync(request, ct);
            // Removal is idempotent and an absent object is the intended end state.
            if (response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return true;

            // Supabase reports an object that is not there as a 400, not a 404, so treating that
            // as a failure would queue it forever.
            var body = await response.Content.ReadAsStringAsync(ct);
            // Any status other than success or 404 whose body has neither phrase counts as not
            // removed.
            return body.Contains("not_found", StringComparison.OrdinalIgnoreCase)
                || body.Contains("Object not found", StringComparison.OrdinalIgnoreCase);
        }
        catch (HttpRequestException) { return false; }
    }

    private async Task<string?> UploadAsync(string token, string userId, string name,
        string path, CancellationToken ct)
    {
        await using var file = File.OpenRead(path);
        using var request = new HttpRequestMessage(HttpMethod.Post,
            _auth.Config.StorageEndpoint($"object/{Bucket}/{userId}/{Uri.EscapeDataString(name)}"));
        request.Headers.Add("apikey", _auth.Config.PublishableKey);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // Overwrites an object already at this path, as a changed file or a recreated name needs.
        request.Headers.Add("x-upsert", "true");
        request.Options.Set(GatedHttp.ConnectorOption, Connector.BooksSend);
        request.Content = new StreamContent(file);
        request.Content.Headers.ContentType =
            new System.Net.Http.Headers.MediaTypeHeaderValue(ContentTypeFor(name));

        using var response = await _http.SendAsync(request, ct);
        if (response.IsSuccessStatusCode) return null;

        var body = await response.Content.ReadAsStringAsync(ct);
        return RefusalOf(body) ?? throw new InvalidOperationException(
            $"Uploading {name} returned {(int)response.StatusCode}: {body}");
    }

    private async Task<string?> RecordAsync(string token, string userId, string name,
        long bytes, string sha, CancellationToken ct)
    {
        // One row per user and file name. A second send merges into it.
        using var request = Request(HttpMethod.Post, "sync_files?on_conflict=user_id,file_name",
            token, Connector.BooksSend);
        request.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
        request.Content = JsonContent.Create(new[]
        {
            new
            {
                user_id = userId, file_name = name, byte_size = bytes, sha256 = sha,
                mime_type = ContentTypeFor(name),
                // An upload arrives only for a file that still exists, so the tombstone must be
                // cleared — otherwise a recreated name stays marked retired.
                uploaded_at = DateTimeOffset.UtcNow.ToString("O"), deleted_at = (string?)null
            }
        });
        request.Content.Headers.Add("Content-Profile", "finance");

        using var response = await _http.SendAsync(request, ct);
        if (response.IsSuccessStatusCode) return null;

        var body = await response.Content.ReadAsStringAsync(ct);
        return RefusalOf(body) ?? throw new InvalidOperationException(
            $"Recording {name} returned {(int)response.StatusCode}: {body}");
    }

    /// <summary>
    /// The server's allowance, plan and quota refusals are matched by their own words rather
    /// than a status code. The daily allowance is checked first.
    /// </summary>
    internal static string? RefusalOf(string body)
    {
        // Checked first, so a body mentioning both a daily limit and a plan is read as the daily
        // allowance.
        if (body.Contains("sync_limit:", StringComparison.Ordinal)) return "daily-limit";
        if (body.Contains("plan-limit", StringComparison.Ordinal) || body.Contains("Pro plan", StringComparison.Ordinal))
            return "plan-limit";
        // Ordinal and case-sensitive substring matches.
        if (body.Contains("quota", StringComparison.Ordinal) || body.Contains("storage is full", StringComparison.Ordinal))
            return "quota";
        return null;
    }

    // ── Receiving ─────────────────────────────────────────────────────────

    /// <summary>
    /// Downloads what another device has put on the server and this one lacks, and removes what
    /// was retired.
    ///
    /// The cursor is a manifest sequence, so a file another of the user's computers uploaded
    /// arrives here even though this device never recorded it.
    /// </summary>
    private async Task<int> PullAsync(string token, string userId, CancellationToken ct)
    {
        var cursor = ReadCursor();
        var named = FileRetirement.Named(_db);
        Directory.CreateDirectory(_images);
        int downloaded = 0;

        for (int page = 0; page < MaxPages; page++)
        {
            var rows = await ReadManifestPageAsync(token, userId, cursor, "Reading new documents", ct);
            if (rows.Count == 0) break;
            // The first attachment this run could not bring down. The cursor never moves past
            // it, so the next sync comes back for it.
            long? firstFailed = null;

            foreach (var row in rows)
            {
                ct.ThrowIfCancellationRequested();

                // Keyed by the final path segment, same as the upload path.
                var name = Path.GetFileName(row.FileName);
                // Only the last path segment is used, so a row naming a directory path still lands
                // directly in the images folder. An empty name is passed over without holding back
                // the cursor.
                if (string.IsNullOrWhiteSpace(name)) continue;
                var destination = Path.Combine(_images, name);

                // A removed document frees its own copy.
                if (row.Deleted)
                {
                    // A name a local record uses again holds a fresh copy, which stays.
                    if (File.Exists(destination) && !named.Contains(name)) TryDelete(destination);

                    // Best-effort and window-bounded: a recent mark also asks the server to drop
                    // the stored copy.
                    if (row.DeletedAt is { } removedAt
                        && DateTimeOffset.UtcNow - removedAt <= BackstopWindow)
                    {
                        try { await RemoveObjectAsync(token, userId, name, ct); }
                        catch (Exception) when (!ct.IsCancellationRequested) { }
                    }
                    continue;
                }
                // The same bytes under the same name is what this device already holds.
                if (File.Exists(destination) && HashOf(destination) == row.Sha256) continue;

                // Only the lowest failing sequence is kept. The rest of the page is still
                // attempted, but the cursor cannot pass the first failure.
                if (await DownloadAsync(token, userId, name, destination, ct)) downloaded++;
                else firstFailed ??= row.Seq;
            }

            // The cursor stops in front of the file that could not be read, and the next sync
            // comes back for it.
            if (firstFailed is { } failed)
            {
                // Example: the cursor is 100 and this page holds 101 to 300. If 101 fails, 100 is
                // not past the cursor, so nothing is saved. If 150 fails, the cursor becomes 149.
                // Rows after 150 that did arrive are read again next time and skipped by the hash
                // check.
                if (failed - 1 <= cursor) break; // the failure was the first thing read
                _db.SetSetting(PulledSeqSetting, (failed - 1).ToString());
                break;
            }

            var nextCursor = rows[^1].Seq;
            // Guards against a page that does not move past the cursor, which would otherwise read
            // the same page up to MaxPages times.
            if (nextCursor <= cursor) break;
            cursor = nextCursor;
            // Saved after every page, so a run cancelled on a later page keeps the progress
            // already made.
            _db.SetSetting(PulledSeqSetting, cursor.ToString());
            if (rows.Count < Page) break;
        }

        return downloaded;
    }

    /// <summary>
    /// Signed for a short time rather than served publicly — the bucket is private, so a
    /// document is only ever reachable by someone holding a link issued to them.
    /// </summary>
    private async Task<bool> DownloadAsync(string token, string userId, string name,
        string destination, CancellationToken ct)
    {
        string url;
        using (var sign = new HttpRequestMessage(HttpMethod.Post,
                   _auth.Config.StorageEndpoint($"object/sign/{Bucket}/{Uri.EscapeDataString(userId)}/{Uri.EscapeDataString(name)}")))
        {
            sign.Headers.Add("apikey", _auth.Config.PublishableKey);
            sign.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            sign.Options.Set(GatedHttp.ConnectorOption, Connector.BooksReceive);
            sign.Content = JsonContent.Create(new { expiresIn = SignedUrlSeconds });

            using var response = await _http.SendAsync(sign, ct);
            // A refused signing counts as a failed download, so the cursor waits for this row.
            if (!response.IsSuccessStatusCode) return false;

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // Both spellings of the field are accepted.
            var signed = Text(doc.RootElement, "signedURL") ?? Text(doc.RootElement, "signedUrl");
            if (signed == null) return false;

            // A relative signed path is joined to the storage endpoint.
            url = signed.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? signed
                : _auth.Config.StorageEndpoint(signed.TrimStart('/')).ToString();
        }

        // Written to a staging file first, so an interrupted download never replaces a copy.
        var staging = destination + ".incoming";
        try
        {
            using var fetch = new HttpRequestMessage(HttpMethod.Get, url);
            // No bearer token is sent here; the signed link itself grants access.
            fetch.Options.Set(GatedHttp.ConnectorOption, Connector.BooksReceive);
            using var response = await _http.SendAsync(fetch, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode) return false;

            await using (var target = File.Create(staging))
                await response.Content.CopyToAsync(target, ct);

            File.Move(staging, destination, overwrite: true);
            return true;
        }
        catch
        {
            TryDelete(staging);
            return false;
        }
        finally
        {
            if (File.Exists(staging)) TryDelete(staging);
        }
    }

    private static void TryDelete(string path)
    {
        // A file that cannot be deleted, for example because it is locked, stays where it is
        // without any error.
        try { File.Delete(path); } catch { }
    }

    // ── Small helpers ─────────────────────────────────────────────────────

    private static string HashOf(string path)
    {
        using var stream = File.OpenRead(path);
        // Lower-case hex, the same form RecordAsync stores, so the plain == comparisons against
        // the manifest match.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }


    private static string ContentTypeFor(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".heic" => "image/heic",
        ".heif" => "image/heif",
        ".svg" => "image/svg+xml",
        ".pdf" => "application/pdf",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Only JSON strings count. A JSON null deleted_at reads as null, meaning not deleted.
    /// </summary>
    private static string? Text(JsonElement row, string name)
        => row.ValueKind == JsonValueKind.Object
           && row.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() : null;

    // ── Cursor bookkeeping ────────────────────────────────────────────────

    internal static long ReadCursor(Db db)
        => long.TryParse(db.GetSetting(PulledSeqSetting, ""), out var c) ? c : 0;

    internal static long ReadFailedSeq(Db db)
        => long.TryParse(db.GetSetting(FailedSeqSetting, ""), out var f) ? f : 0;

    /// <summary>
    /// Records the sequence a finished run aimed for when the cursor fell short of it, and clears
    /// it once the cursor caught up. A cancelled run or one with no target leaves it alone.
    /// </summary>
    internal static void NoteRunReached(Db db, long? target, bool cancelled)
    {
        if (cancelled || target is not { } aim) return;
        // Example: the cursor is at 140 and the aim is 200, so "200" is stored. Once the cursor
        // reaches 200, the setting is cleared.
        db.SetSetting(FailedSeqSetting, ReadCursor(db) < aim ? aim.ToString() : "");
    }

    /// <summary>
    /// Clearing the fingerprint stops CanSkip from skipping the next run. With the cursor at 0, the
    /// whole manifest is read again, and files whose hash matches are not downloaded.
    /// </summary>
    public void ResetCursor()
    {
        _db.SetSetting(PulledSeqSetting, "0");
        _db.SetSetting(PushedFingerprintSetting, "");
        _db.SetSetting(FailedSeqSetting, "");
    }
}
