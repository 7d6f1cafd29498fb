namespace CynoVo.Services;

/// <summary>
/// How often something recurs: a bill, a subscription, a payday. Stored by name.
/// <see cref="Irregular"/> is what detection gives when the gaps follow no single step.
/// </summary>
public enum Cadence { Weekly, Fortnightly, Monthly, Quarterly, Yearly, Once, Custom, Irregular }
