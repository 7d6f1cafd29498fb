using System;

namespace CynoVo.Services;

/// <summary>One charge: when it was made and its amount.</summary>
public sealed record SubscriptionCharge(DateTime At, decimal Amount);
