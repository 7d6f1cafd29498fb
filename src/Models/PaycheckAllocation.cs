using System;

namespace CynoVo.Models
{
    /// <summary>One line of a paycheck plan — where some of a pay is meant to go.</summary>
    public class PaycheckAllocation
    {
        public long Id { get; set; }
        public string Scope { get; set; } = "Personal";

        /// <summary>The income source this applies to; blank applies it to every pay.</summary>
        public string Source { get; set; } = "";

        /// <summary>
        /// Savings shows as "Savings"; every other kind shows Target.
        /// </summary>
        public AllocationTarget TargetKind { get; set; }

        /// <summary>The goal's or debt's name — meaningless for <see cref="AllocationTarget.Savings"/>.</summary>
        public string Target { get; set; } = "";

        public AllocationMode Mode { get; set; }
        /// <summary>
        /// Under Percent a whole-number percentage, so 15 on a $2,500 pay gives $375.00, rounded to
        /// cents; in any other mode a fixed dollar amount taken as is.
        /// </summary>
        public decimal Value { get; set; }
        public int SortOrder { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>A pay's worth of this line, in dollars — computed, never stored, because it changes with the pay.</summary>
        public decimal AmountOf(decimal pay) =>
            Mode == AllocationMode.Percent ? Math.Round(pay * Value / 100m, 2) : Value;

        /// <summary>What to call the target among the goals and debts list.</summary>
        public string TargetDisplay => TargetKind switch
        {
            AllocationTarget.Savings => "Savings",
            AllocationTarget.Goal => Target,
            AllocationTarget.Debt => Target,
            _ => Target,
        };
    }
}
