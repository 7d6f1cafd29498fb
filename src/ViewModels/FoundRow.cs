using CynoVo.Services;

namespace CynoVo.ViewModels;

/// <summary>
/// One "I noticed this recurring charge" row, ready to show.
/// </summary>
public sealed class FoundRow
{
    /// <summary>The underlying charge.</summary>
    public required RecurringCharge Charge { get; init; }

    /// <summary>The merchant name.</summary>
    public string Merchant => Charge.Merchant;

    /// <summary>Cadence, e.g. "monthly".</summary>
    public string Cadence => Charge.CadenceDisplay;

    /// <summary>Amount, e.g. "$23.00" or "~$80".</summary>
    public string Amount => Charge.AmountDisplay;

    /// <summary>Next expected date, e.g. "next around 3 Jun".</summary>
    public string Next => $"next around {Charge.NextExpected:d MMM}";

    /// <summary>Why we think it recurs.</summary>
    public string Evidence => $"{Charge.ChargeCount} charges since "
        + $"{Charge.FirstSeen:MMM yyyy}"
        + (Charge.AmountVaries ? " · amount varies" : "");

    /// <summary>Suggested bill kind.</summary>
    public string Kind => Charge.AmountVaries ? "Variable bill" : "Subscription";
}
