namespace CynoVo.Models;

/// <summary>
/// A user tag on a line in some entry type — "≥ $1M", "deductible", "to scan", a year —
/// and the tag TREE: "to scan" can sit under "Tasks" nested in "Home".
/// </summary>
public class TagDef
{
    /// <summary>
    /// A tag's depth in the tree is the length of its ParentId chain up to a root.
    /// </summary>
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>The parent tag's id; null = a root.</summary>
    public long? ParentId { get; set; }
}
