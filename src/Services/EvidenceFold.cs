using CynoVo.Models;

namespace CynoVo.Services;

/// <remarks>
/// Confirmed links are folded unconditionally. Proposed links are considered in
/// score order, greedily, against the components built so far: a candidate is
/// taken only when its two endpoints are still in different components AND the
/// two components hold no origin in common. See <see cref="Supersedes"/>.
/// </remarks>
public static class EvidenceFold
{
    public sealed record Result(List<DocumentLink> Links, List<DocumentLink> Provisional);

    /// <returns>
    /// Confirmed links first, then the accepted proposed links; the accepted
    /// proposed links are also listed as provisional.
    /// </returns>
    public static Result Fold(
        IReadOnlyDictionary<string, EvidenceOrigin> origins,
        IEnumerable<DocumentLink> candidates)
    {
        // Components as union-find over endpoints, each root carrying the set of
        // origins its component holds.
        var parent = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only current roots have an entry here; Union removes the entry of the root it absorbs.
        var held = new Dictionary<string, HashSet<EvidenceOrigin>>(StringComparer.OrdinalIgnoreCase);
        var all = candidates.ToList();

        string Find(string key)
        {
            if (!parent.ContainsKey(key))
            {
                parent[key] = key;
                // An endpoint with no known origin holds an empty set, so it never causes an
                // overlap.
                held[key] = origins.TryGetValue(key, out var o) ? [o] : [];
            }
            var root = key;
            while (!parent[root].Equals(root, StringComparison.OrdinalIgnoreCase)) root = parent[root];
            // Path compression.
            var node = key;
            while (!node.Equals(root, StringComparison.OrdinalIgnoreCase))
            {
                var next = parent[node];
                parent[node] = root;
                node = next;
            }
            return root;
        }

        void Union(string a, string b)
        {
            // No rank is kept, so chains can lengthen; Find's path compression keeps lookups
            // short.
            parent[b] = a;
            held[a].UnionWith(held[b]);
            held.Remove(b);
        }

        var linksList = new List<DocumentLink>();
        var provisionalList = new List<DocumentLink>();

        static string Status(DocumentLink link) => link.Status.Trim().ToLowerInvariant();

        // Confirmed first: a confirmed link is a human assertion and is folded in
        // full regardless of the pair's origins. Proposed links are then considered
        // in score order, highest first, with Id as the tiebreak so the fold is
        // deterministic.
        foreach (var link in all.Where(l => Status(l) == "confirmed"))
        {
            var a = Find($"{link.LeftKind}:{link.LeftId}");
            var b = Find($"{link.RightKind}:{link.RightId}");
            // Confirmed links whose endpoints are already joined are still listed.
            if (!a.Equals(b, StringComparison.OrdinalIgnoreCase)) Union(a, b);
            linksList.Add(link);
        }

        foreach (var link in all
            .Where(l => Status(l) == "proposed")
            .Where(l =>
            {
                // An unknown origin on either side fails Supersedes, so only scan-to-institutional
                // pairs are ever proposed.
                EvidenceOrigin? lOrigin = origins.TryGetValue($"{l.LeftKind}:{l.LeftId}", out var lo) ? lo : null;
                EvidenceOrigin? rOrigin = origins.TryGetValue($"{l.RightKind}:{l.RightId}", out var ro) ? ro : null;
                return Supersedes(lOrigin, rOrigin);
            })
            .OrderByDescending(l => l.Score)
            .ThenBy(l => l.Id)
            .ToList())
        {
            var a = Find($"{link.LeftKind}:{link.LeftId}");
            var b = Find($"{link.RightKind}:{link.RightId}");
            // Example: scan A confirmed with tax T1 holds {Scan, InstitutionalTax}; proposing A to
            // tax T2 overlaps on InstitutionalTax and is rejected.
            if (!a.Equals(b, StringComparison.OrdinalIgnoreCase) && !held[a].Overlaps(held[b]))
            {
                Union(a, b);
                linksList.Add(link);
                provisionalList.Add(link);
            }
        }

        return new Result(linksList, provisionalList);
    }

    /// <summary>
    /// True when one endpoint is a scan and the other an institutional origin.
    /// </summary>
    public static bool Supersedes(EvidenceOrigin? a, EvidenceOrigin? b)
        => a == EvidenceOrigin.Scan && IsInstitutional(b)
        || b == EvidenceOrigin.Scan && IsInstitutional(a);

    private static bool IsInstitutional(EvidenceOrigin? origin)
        => origin is EvidenceOrigin.Statement or EvidenceOrigin.Bank;
}
