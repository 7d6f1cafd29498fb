/*
 * Records an account's balance as it stood on one day, tagged with where the figure came from, and
 * turns that tag into words for display.
 */
using System;

namespace CynoVo.Models
{
    public class BalanceSnapshot
    {
        public long Id { get; set; }
        public long AccountId { get; set; }
        public decimal Balance { get; set; }
        public DateTime AsOf { get; set; } = DateTime.Today;
        public string Source { get; set; } = "manual";
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    public static class SnapshotSource
    {
        public const string Manual = "manual";
        public const string Sync = "sync";
        public const string Statement = "statement";

        /// <summary>
        /// Sync and statement get their own wording; manual or any unrecognised tag reads as
        /// entered by hand.
        /// </summary>
        public static string Label(string source) =>
            source switch
            {
                Sync => "from a bank sync",
                SnapshotSource.Statement => "from a statement",
                _ => "entered by hand",
            };
    }
}
