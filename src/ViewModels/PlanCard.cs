using CynoVo.Services;

namespace CynoVo.ViewModels;

/// <summary>One rung of the plan ladder as the plan page offers it: its name, price, what it
/// includes, and the tier choosing it grants.</summary>
public sealed record PlanCard(string Name, string Price, string[] Features, PlanTier Tier);
