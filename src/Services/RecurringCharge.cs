using System;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// One detected recurring spend: a subscription, an everyday recurring store, or a
/// repeating bill. The merchant appears on a regular schedule with a plausibly stable
/// (or, for utilities, band-bound) amount — neither a one-off purchase nor a transfer,
/// and neither a charitable donation on repeat.
/// </summary>
public sealed record RecurringCharge(
    string Merchant,
    string MatchKey,
    RecurringKind Kind,
    Cadence Cadence,
    decimal TypicalAmount,   // the amount you normally pay (a per-charge figure, not a monthly total)
    decimal LowAmount,
    decimal HighAmount,
    decimal AnnualCost,      // what it actually works out to per year at this cadence
    string Category,
    DateTime FirstSeen,
    DateTime LastSeen,
    DateTime NextExpected,
    int ChargeCount,
    double Confidence)
{
    /// <summary>
    /// Only a VariableBill counts as varying, so every other kind shows TypicalAmount with cents
    /// even when LowAmount and HighAmount differ. A variable bill instead shows its
    /// LowAmount–HighAmount band rounded to whole currency units. Both forms use the current
    /// culture's currency format.
    /// </summary>
    public bool AmountVaries => Kind == RecurringKind.VariableBill;

    /// <summary>“$14.99” or “$120–$180” — the amount cell, without a cadence unit.</summary>
    public string AmountDisplay
        => AmountVaries ? $"{LowAmount:C0}–{HighAmount:C0}" : TypicalAmount.ToString("C");

    /// <summary>“monthly”, “every 2 months”, “yearly” …</summary>
    public string CadenceDisplay => Cadences.Label(Cadence);

    /// <summary>
    /// The merchant has missed its usual window by a margin: far enough past the expected
    /// date that it reads as cancelled rather than merely late. Surfaced as a hint only —
    /// the charge may simply have shifted, so nothing here is removed.
    /// </summary>
    public bool LooksInactive
        => DateTime.Today > NextExpected.AddDays(Cadences.Days(Cadence) * 0.6);
}
