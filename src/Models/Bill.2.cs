using System;
using System.Collections.Generic;
using CynoVo.Services;

namespace CynoVo.Models;

/// <summary>
/// A bill that comes round on a schedule: a cadence and an anchor date, turned into due
/// dates by <see cref="Cadences"/>.
/// </summary>
public class Bill
{
    /// <summary>
    /// Assigned when the row is stored.
    /// </summary>
    public long Id { get; set; }
    public string Scope { get; set; } = nameof(StatementScope.Personal);

    /// <summary>
    /// Display name; matching uses MatchKey.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>The key charges are matched on. An identity, not a category.</summary>
    public string MatchKey { get; set; } = "";

    /// <summary>
    /// Used for grouping, never for matching charges.
    /// </summary>
    public string Category { get; set; } = "";

    /// <summary>
    /// The expected charge; actual charges may differ.
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>
    /// Due dates come from Cadences, not PayCadence.
    /// </summary>
    public Cadence Cadence { get; set; } = Cadence.Monthly;

    /// <summary>Any day the bill lands — the recurrence is measured from here.</summary>
    public DateTime AnchorDate { get; set; } = DateTime.Today;

    /// <summary>The account the bill is paid from.</summary>
    public long? AccountId { get; set; }
    /// <summary>
    /// "manual" unless something else creates the bill.
    /// </summary>
    public string Origin { get; set; } = "manual";

    /// <summary>
    /// Whether the payment is automatic.
    /// </summary>
    public bool IsAutoPay { get; set; }

    /// <summary>A muted bill is kept for its history but no longer expected.</summary>
    public bool IsMuted { get; set; }
    /// <summary>
    /// Free text.
    /// </summary>
    public string Notes { get; set; } = "";

    /// <summary>
    /// Recomputed from the anchor on every call, so moving AnchorDate shifts every future due date.
    /// </summary>
    public DateTime NextDue(DateTime from) => Cadences.NextOnOrAfter(AnchorDate, Cadence, from);

    /// <summary>
    /// Computed lazily from the anchor.
    /// </summary>
    public IEnumerable<DateTime> Occurrences(DateTime start, DateTime end) =>
        Cadences.Between(AnchorDate, Cadence, start, end);

    /// <summary>
    /// Local time.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
