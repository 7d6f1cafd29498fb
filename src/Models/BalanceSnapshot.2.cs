using System;

namespace CynoVo.Models;

/// <summary>One balance, reported on one day — and nothing else.
///
/// A snapshot attests a position at a moment; it is not a movement in the ledger, and a
/// correction is a second reading dated later rather than one added on top of the first.
/// </summary>
public class BalanceSnapshot
{
    /// <summary>
    /// Assigned when the row is stored.
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// Every snapshot belongs to exactly one account.
    /// </summary>
    public long AccountId { get; set; }

    /// <summary>
    /// The balance reported as of AsOf, not a change.
    /// </summary>
    public decimal Balance { get; set; }

    /// <summary>The day the institution says the position is true.</summary>
    public DateTime AsOf { get; set; } = DateTime.Today;

    /// <summary>Manual · Sync · Statement.</summary>
    public string Source { get; set; } = SnapshotSource.Manual;

    /// <summary>
    /// When it was recorded, which can be later than AsOf.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>Where a snapshot's balance came from.</summary>
public static class SnapshotSource
{
    /// <summary>
    /// Stored strings; changing one strands saved snapshots.
    /// </summary>
    public const string Manual = "manual";
    public const string Sync = "sync";
    public const string Statement = "statement";

    /// <summary>
    /// Anything unrecognised, blank included, reads as entered by hand.
    /// </summary>
    public static string Label(string source) => source switch
    {
        Sync => "from a bank sync",
        Statement => "from a statement",
        _ => "entered by hand",
    };
}
