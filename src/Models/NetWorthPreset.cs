using System;
using System.Collections.Generic;

namespace CynoVo.Models;

/// <summary>A saved net-worth view: which accounts and components to leave out.</summary>
public class NetWorthPreset
{
    public long Id { get; set; }
    public string Scope { get; set; } = nameof(StatementScope.Personal);
    public string Name { get; set; } = "";
    /// <summary>
    /// Empty sets mean nothing is excluded, the full net worth.
    /// </summary>
    public HashSet<long> ExcludedAccountIds { get; set; } = new HashSet<long>();
    /// <summary>
    /// Case-insensitive, so "Cash" and "cash" name the same component.
    /// </summary>
    public HashSet<string> ExcludedComponents { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
