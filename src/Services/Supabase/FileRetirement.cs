using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CynoVo.Data;

namespace CynoVo.Services.Supabase;

/// <summary>
/// Removes local image files whose storage object was retired elsewhere.
/// The names of those files are kept in a queue in the settings store.
/// </summary>
public static class FileRetirement
{
    internal const string Setting = "FilesToRetire";

    /// <summary>
    /// The queue is JSON, so every runner rewrites the whole list. It is
    /// capped at this many names.
    /// </summary>
    internal const int MaxQueued = 5000;

    /// <summary>Names currently queued (bare, distinct, in queue order).</summary>
    public static List<string> Queued(Db db)
    {
        var raw = db.GetSetting(Setting, "");
        if (string.IsNullOrWhiteSpace(raw)) return new List<string>();
        try
        {
            // JSON "null" deserializes to null and gives an empty list.
            return JsonSerializer.Deserialize<List<string>>(raw)?
                       .Select(BareName)
                       .Where(n => n.Length > 0)
                       .Distinct(StringComparer.OrdinalIgnoreCase)
                       .ToList()
                   ?? new List<string>();
        }
        catch (JsonException)
        {
            // A malformed setting reads as an empty queue, and the next Save overwrites it.
            return new List<string>();
        }
    }

    /// <summary>
    /// Queues the bare names of the given references, skipping names that
    /// are already queued.
    /// </summary>
    public static void Queue(Db db, IEnumerable<string?> references)
    {
        var queued = Queued(db);
        var known = new HashSet<string>(queued, StringComparer.OrdinalIgnoreCase);
        foreach (var reference in references)
        {
            var name = BareName(reference);
            if (name.Length > 0 && known.Add(name)) queued.Add(name);
        }

        Save(db, queued);
    }

    /// <summary>
    /// Writes the queue, capped at MaxQueued (the oldest names go first).
    /// An empty queue is stored as an empty setting.
    /// </summary>
    internal static void Save(Db db, IEnumerable<string> names)
    {
        var kept = names
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Keeps the newest names; with 5003 names, the first 3 are dropped.
        if (kept.Count > MaxQueued) kept = kept.Skip(kept.Count - MaxQueued).ToList();
        db.SetSetting(Setting, kept.Count == 0 ? "" : JsonSerializer.Serialize(kept));
    }

    /// <summary>Bare names the local database still references.</summary>
    public static HashSet<string> Named(Db db) =>
        db.GetAllImageReferences()
            .Select(BareName)
            .Where(n => n.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A database reference as a file name on this machine: the basename,
    /// with '/' treated as a separator too. Empty for a value that cannot
    /// name a file — it is never queued for deletion.
    /// </summary>
    public static string BareName(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference)) return "";
        // With '/' turned into '\', "img/a/b.png" gives "b.png".
        var name = Path.GetFileName(reference.Trim().Replace('/', '\\'));
        // Rejects "." and ".." as well as hidden names, so Path.Combine cannot point at the images
        // folder itself or its parent.
        if (name.Length == 0 || name.StartsWith('.')) return "";
        // A name with a character that is invalid in file names, such as ':', yields "" and is
        // never queued.
        return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 ? name : "";
    }

    /// <summary>
    /// Deletes the queued files nothing references any more, and returns how
    /// many were removed. A name the database still holds is dropped from the
    /// queue without a delete.
    /// </summary>
    public static int SweepLocal(Db db, string imagesFolder)
    {
        var queued = Queued(db);
        // An empty queue returns before reading every image reference.
        if (queued.Count == 0) return 0;

        var named = Named(db);
        var removed = 0;
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (Directory.Exists(imagesFolder))
        {
            // A name still referenced is never deleted, even though it was queued; the match
            // ignores case, as in Queued and Save.
            foreach (var name in queued.Where(n => !named.Contains(n)))
            {
                var file = Path.Combine(imagesFolder, name);
                // A file that is already gone is not counted as removed.
                if (!File.Exists(file))
                {
                    done.Add(name);
                    continue;
                }
                try
                {
                    File.Delete(file);
                    removed++;
                    done.Add(name);
                }
                catch
                {
                    // The name stays queued for a later sweep.
                }
            }
        }

        // Names the database still references, and names whose file is now gone, leave the queue here.
        Save(db, queued.Where(n => !named.Contains(n) && !done.Contains(n)));
        return removed;
    }
}
