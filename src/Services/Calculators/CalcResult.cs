using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoVo.Services.Calculators
{
    /// <summary>
    /// The common shape for every calculator's output.
    /// </summary>
    public sealed record CalcResult(
        string Kind,
        IReadOnlyList<CalcIssue> Issues,
        CalcSummary Summary,
        IReadOnlyList<CalcBreakdown> Breakdowns,
        IReadOnlyList<CalcMonth> Timeline,
        IReadOnlyList<CalcSeries> Series,
        string Assumptions)
    {
        /// <summary>True when no issue blocks a trustworthy display.</summary>
        public bool IsValid => !Issues.Any(i => i.IsBlocker);

        /// <summary>Only the blocking issues — these explain a stopped result.</summary>
        public IEnumerable<CalcIssue> Blockers => Issues.Where(i => i.IsBlocker);

        /// <summary>Non-blocking cautions — surfaced alongside a valid result.</summary>
        public IEnumerable<CalcIssue> Cautions => Issues.Where(i => !i.IsBlocker);

        /// <summary>
        /// False for every result built by Invalid, which always carries an empty timeline. A valid
        /// result can also be false, since the constructor accepts any list, so IsValid alone does
        /// not mean there are month-by-month rows to show.
        /// </summary>
        public bool HasTimeline => Timeline.Count > 0;

        /// <summary>An invalid result with no values and a set of issues.</summary>
        public static CalcResult Invalid(string kind, IEnumerable<CalcIssue> issues,
            string assumptions = "")
            => new(kind, issues.ToList(), CalcSummary.Empty,
                Array.Empty<CalcBreakdown>(), Array.Empty<CalcMonth>(),
                Array.Empty<CalcSeries>(), assumptions);

        /// <summary>An invalid result with a single inline issue.</summary>
        public static CalcResult Invalid(string kind, string field, string message)
            => Invalid(kind, new[] { CalcIssue.Blocker(field, message) });

        /// <summary>A named chart series, or null when this calculator has none by that name.</summary>
        public CalcSeries? SeriesNamed(string name)
            => Series.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }
}
