namespace CynoVo.Models;

/// <summary>One box in a flow diagram: where money comes from or goes to, placed in a column.</summary>
public record SankeyNode(string Id, string Label, decimal Value, int Column, string Color);

/// <summary>One band in a flow diagram, from one node to another.</summary>
public record SankeyLink(string FromId, string ToId, decimal Value, string Color);

/// <summary>A whole flow diagram: its nodes and the links between them.</summary>
public record SankeyData(IReadOnlyList<SankeyNode> Nodes, IReadOnlyList<SankeyLink> Links)
{
    /// <summary>
    /// A diagram counts as empty unless it has at least one node and at least one link; nodes alone
    /// are not enough.
    /// </summary>
    public bool HasData => Nodes.Count > 0 && Links.Count > 0;
}
