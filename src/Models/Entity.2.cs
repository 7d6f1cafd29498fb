namespace CynoVo.Models;

/// <summary>A counterparty we've learned.</summary>
public class Entity
{
    /// <summary>
    /// Assigned when the row is stored.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Free text; uniqueness is not enforced here.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>Where this counterparty has been seen, free text.</summary>
    public string Address { get; set; } = "";

    /// <summary>Merchant · Employer · Institution.</summary>
    public string Kind { get; set; } = "Merchant";

    /// <summary>
    /// Free text.
    /// </summary>
    public string Notes { get; set; } = "";

    /// <summary>Suggested until someone confirms it, so a wrong guess can be corrected.</summary>
    public string Status { get; set; } = "Suggested";
}
