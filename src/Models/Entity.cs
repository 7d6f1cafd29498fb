namespace CynoVo.Models;

/// <summary>
/// A merchant, institution, or other external party a ledger entry refers to.
/// Today only a "Merchant" kind exists; status tells a confirmed party from a suggested one.
/// </summary>
public class Entity
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "Merchant";
    public string Address { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>
    /// Defaults to "Suggested", so a new entity is unconfirmed until its status changes.
    /// </summary>
    public string Status { get; set; } = "Suggested";
}
