using System;
using System.Collections.Generic;
using System.Linq;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Pure hierarchy helpers over the flat <see cref="TagDef"/> list. No database,
/// no UI — given definitions, answer who a tag's ancestors are, its path, and
/// which subtree of rows to walk.
///
/// The tree is defensive by construction: an unknown parent simply means
/// "no parent", never a crash, and ancestor walks are capped so they always
/// terminate.
/// </summary>
public static class TagTree
{
    /// <summary>Index every tag by id.</summary>
    public static Dictionary<long, TagDef> Index(IEnumerable<TagDef> defs)
        => defs.ToDictionary(d => d.Id);

    /// <summary>A tag itself plus every ancestor, root first. Walks
    /// parent-ward with a step cap so a stray self link or cycle cannot
    /// spin forever, and simply stops at anything it cannot resolve.</summary>
    public static List<TagDef> AncestorChain(long id, Dictionary<long, TagDef> index)
    {
        // The walk runs from the tag up to its root, and the chain is reversed at the end.
        var chain = new List<TagDef>();
        long? cursor = id;

        // At most 65 steps, so a cycle yields a bounded chain that may repeat tags instead of
        // looping forever.
        for (var guard = 0; cursor is { } current && guard <= 64; guard++)
        {
            // An unknown id ends the chain there. An unknown starting id gives an empty list.
            if (!index.TryGetValue(current, out var def))
                break;

            chain.Add(def);
            cursor = def.ParentId;
        }

        // Returned reading downward, root first, so callers can join it directly.
        chain.Reverse();
        return chain;
    }

    /// <summary>A chosen id set, expanded with every ancestor.</summary>
    public static HashSet<long> ResolveWithAncestors(IEnumerable<long> chosenIds, Dictionary<long, TagDef> index)
    {
        // The set removes duplicates when chosen tags share ancestors.
        var resolved = new HashSet<long>();

        foreach (var id in chosenIds)
            foreach (var ancestor in AncestorChain(id, index))
                resolved.Add(ancestor.Id);

        return resolved;
    }

    /// <summary>Full path to a tag as a single string. Empty when the id is not
    /// known rather than throwing — a missing row reads as "no path", not an
    /// exception.</summary>
    public static string Path(long id, Dictionary<long, TagDef> index, string separator = " › ")
        => string.Join(separator, AncestorChain(id, index).Select(d => d.Name));

    /// <summary>The root of a tag's subtree — the tag itself when it has no
    /// parent.</summary>
    public static TagDef? Root(long id, Dictionary<long, TagDef> index)
    {
        // The first element is the topmost resolvable ancestor, not necessarily a true root if a
        // parent link dangles.
        var chain = AncestorChain(id, index);
        return chain.Count == 0 ? null : chain[0];
    }

    /// <summary>The set rows flattened parent-before-children with a depth,
    /// siblings sorted by name. Roots are rows without a parent; a row that
    /// names itself as parent is not walked into again.</summary>
    public static List<(TagDef Def, int Depth)> Flatten(IReadOnlyCollection<TagDef> defs)
    {
        // A null parent is keyed as 0, so roots are walked from key 0.
        var byParent = defs
            .GroupBy(d => d.ParentId)
            .ToDictionary(g => g.Key ?? 0, g => g.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList());

        var result = new List<(TagDef, int)>();

        void Walk(long parentKey, int depth)
        {
            if (!byParent.TryGetValue(parentKey, out var children)) return;

            foreach (var def in children)
            {
                result.Add((def, depth));
                // Only a direct self-parent link is skipped. The row is still listed once at its
                // depth.
                if (def.Id != parentKey)
                    Walk(def.Id, depth + 1);
            }
        }

        // Only rows reachable from the null-parent group appear. A row whose parent id matches no
        // row is not listed.
        Walk(0, 0);
        return result;
    }

    /// <summary>A tag's own id plus every descendant's, depth-first, parent
    /// before its children.</summary>
    public static List<long> WithDescendants(long id, IReadOnlyCollection<TagDef> defs)
    {
        // The lookup maps a parent id to its children's ids. Root rows have no parent entry and
        // are excluded.
        var byParent = defs
            .Where(d => d.ParentId is not null)
            .GroupBy(d => d.ParentId!.Value)
            .ToDictionary(g => g.Key, g => g.Select(d => d.Id).ToList());

        var result = new List<long>();
        var pending = new Stack<long>();
        var visited = new HashSet<long>();
        // The starting id is always first in the result, even when no row has it.
        pending.Push(id);

        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (!visited.Add(current))
                continue;
            result.Add(current);

            // Children are pushed in list order, so they come out last-pushed first.
            if (byParent.TryGetValue(current, out var children))
                foreach (var child in children)
                    pending.Push(child);
        }

        return result;
    }
}
