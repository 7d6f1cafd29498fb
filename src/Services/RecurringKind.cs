namespace CynoVo.Services;

/// <summary>A found repeating charge: a fixed-price subscription, or a bill whose amount varies.</summary>
public enum RecurringKind { Subscription, VariableBill }
