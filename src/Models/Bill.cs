using System;
using System.Collections.Generic;
using System.Linq;
using CynoVo.Services;

namespace CynoVo.Models
{
    /// <summary>
    /// A payment somebody keeps being charged — a bill, a loan repayment, a mortgage, a
    /// regular transfer. The bill is the shape of the charges, not the charges themselves:
    /// one row holds the cadence and amount that predict when it comes round next.
    /// </summary>
    public class Bill
    {
        public long Id { get; set; }
        public string Scope { get; set; } = "Personal";

        public string Name { get; set; } = "";
        /// <summary>
        /// How a new charge is joined back to this bill. It may be blank.
        /// </summary>
        public string MatchKey { get; set; } = "";

        /// <summary>What it costs <b>per occurrence</b>, in dollars.</summary>
        public decimal Amount { get; set; }
        public string Category { get; set; } = "";

        /// <summary>How often it happens — one of <see cref="Cadence"/>.</summary>
        public Cadence Cadence { get; set; } = Cadence.Monthly;

        /// <summary>
        /// A date the cadence's rhythm passes through — the date every prediction is drawn from.
        /// </summary>
        public DateTime AnchorDate { get; set; } = DateTime.Today;

        /// <summary>Every charge this bill accounts for, for <see cref="Cadence.Custom"/> — see <see cref="CustomDaySchedule"/>.</summary>
        public string CustomDays { get; set; } = "";

        /// <summary>The schedule <see cref="CustomDays"/> holds — parsed on each use.</summary>
        public CustomDaySchedule CustomSchedule => CustomDaySchedule.Parse(CustomDays);

        /// <summary>
        /// The account this bill comes out of, when it comes out of an account at all.
        /// </summary>
        public long? AccountId { get; set; }

        /// <summary>
        /// Whether it is paid by a direct debit or standing order, so it will simply
        /// appear without being paid by hand.
        /// </summary>
        public bool IsAutoPay { get; set; }

        /// <summary>
        /// Whether it has stopped being worth showing — a trial, a gym not gone to, a
        /// service that was switched off. A flag, not a delete, so it can be undone.
        /// </summary>
        public bool IsMuted { get; set; }

        public string Origin { get; set; } = "manual";
        public string Notes { get; set; } = "";
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// The first occurrence this bill should have, on or after <paramref name="from"/>.
        /// </summary>
        /// <remarks>
        /// A cadence with no rhythm predicts nothing and returns <c>null</c>. <b>Once</b>
        /// predicts the anchor itself, as long as it is not yet past.
        /// </remarks>
        public DateTime? NextDue(DateTime from)
        {
            switch (Cadence)
            {
                case Cadence.Once:
                    // Compared by date only, so an anchor earlier today still counts as due today;
                    // once it has passed, nothing is next.
                    return AnchorDate.Date >= from.Date ? (DateTime?)AnchorDate.Date : null;
                case Cadence.Custom:
                    return CustomSchedule.NextOnOrAfter(from);
                default:
                    // The IsRhythm check matters: Cadences.NextOnOrAfter answers the start date
                    // itself for a cadence with no rhythm, which would show an irregular bill as
                    // due today.
                    return Cadences.IsRhythm(Cadence)
                        ? Cadences.NextOnOrAfter(AnchorDate, Cadence, from) : (DateTime?)null;
            }
        }

        /// <summary>
        /// Every occurrence of this bill that falls on or between the two dates.
        /// </summary>
        public IEnumerable<DateTime> Occurrences(DateTime start, DateTime end)
        {
            switch (Cadence)
            {
                case Cadence.Once:
                    // The anchor counts only when it lies inside the period, or a one-off
                    // bill would turn up in every period since.
                    return AnchorDate.Date >= start.Date && AnchorDate.Date <= end.Date
                        ? new[] { AnchorDate.Date } : Array.Empty<DateTime>();
                case Cadence.Custom:
                    return CustomSchedule.Between(start, end);
                default:
                    // A cadence with no rhythm yields nothing here, so an irregular bill never
                    // appears in a period.
                    return Cadences.Between(AnchorDate, Cadence, start, end);
            }
        }

        /// <summary>
        /// How many times a year it recurs — <see cref="Cadences.PerYear"/> for a rhythm,
        /// the schedule's own count for <see cref="Cadence.Custom"/>, and zero for
        /// <see cref="Cadence.Once"/>.
        /// </summary>
        public decimal TimesPerYear => Cadence switch
        {
            Cadence.Once => 0m,
            Cadence.Custom => CustomSchedule.TimesPerYear,
            _ => Cadences.PerYear(Cadence),
        };

        /// <summary>
        /// The charge <b>amortised over a month</b> — a weekly $20 bill costs $86.67 a month.
        /// </summary>
        /// <remarks>
        /// <b>Once</b> amortises to zero: a bill that is not coming back is not a running cost.
        /// </remarks>
        public decimal MonthlyCost => Amount * TimesPerYear / 12m;

        /// <summary>What the same charge costs across a year.</summary>
        public decimal AnnualCost => Amount * TimesPerYear;

        /// <summary>
        /// The cadence in words, or the schedule describing itself for
        /// <see cref="Cadence.Custom"/>.
        /// </summary>
        public string CadenceDisplay =>
            Cadence == Cadence.Custom ? CustomSchedule.Describe() : Cadences.Label(Cadence);

        /// <summary>
        /// When it is next expected, in words, measured from today.
        /// </summary>
        public string NextDueDisplay => NextDueText(DateTime.Today);

        /// <summary>
        /// The same words measured from any day, for views that start somewhere other than today.
        /// </summary>
        public string NextDueText(DateTime today)
        {
            DateTime? next = NextDue(today);
            // NextDue is null for a past Once, a Custom schedule with nothing left, and any
            // cadence with no rhythm; the words below tell those apart.
            if (next is DateTime due)
            {
                return $"next {due:d MMM yyyy}";
            }

            // Sorted ascending, so the last entry is the latest picked day. Parsed even for bills
            // that aren't Custom, where blank text gives an empty list.
            IReadOnlyList<DateTime> days = CustomSchedule.Days;
            return Cadence == Cadence.Once
                ? $"was due {AnchorDate:d MMM yyyy}"
                : Cadence == Cadence.Custom && days.Count > 0
                    ? $"last due {days[days.Count - 1]:d MMM yyyy}"
                    : "nothing due";
        }
    }

    /// <summary>
    /// The days a <see cref="Cadence.Custom"/> bill is charged, and whether they repeat.
    /// Stored as <c>kind:yyyy-MM-dd,…</c>, e.g. <c>Monthly:2026-01-03,2026-04-27</c>.
    /// </summary>
    public sealed class CustomDaySchedule
    {
        public CustomRepeat Repeat { get; }

        /// <summary>The days, sorted and distinct.</summary>
        public IReadOnlyList<DateTime> Days { get; }

        public CustomDaySchedule(CustomRepeat repeat, IEnumerable<DateTime> days)
        {
            // A value outside the three named ones, such as a cast integer, falls back to Never,
            // so the stepping code only ever sees Never, Monthly or Yearly.
            Repeat = Enum.IsDefined(repeat) ? repeat : CustomRepeat.Never;
            // Times of day are dropped, repeats removed and the days sorted; the early exit in
            // Between and the last-day text on Bill both rely on that order.
            Days = days.Select(d => d.Date).Distinct().OrderBy(d => d).ToList();
        }

        /// <summary>
        /// One shared empty schedule; nothing on it can change after construction.
        /// </summary>
        public static readonly CustomDaySchedule None = new CustomDaySchedule(CustomRepeat.Never, Array.Empty<DateTime>());

        /// <summary>The repeat form and its days — or a bare day list, which repeats never.</summary>
        public static CustomDaySchedule Parse(string? text)
        {
            // Null, empty and whitespace-only text all give the empty schedule.
            string raw = (text ?? "").Trim();
            if (raw.Length == 0)
            {
                return None;
            }

            // Only the first colon splits kind from days.
            int colon = raw.IndexOf(':');

            // No prefix means "just these days".
            if (colon < 0)
            {
                return new CustomDaySchedule(CustomRepeat.Never, ReadDays(raw));
            }

            // The kind is matched ignoring case. Any other word, including Never itself, keeps the
            // days and repeats never.
            string kind = raw[..colon].Trim();
            return new CustomDaySchedule(
                kind.Equals(nameof(CustomRepeat.Monthly), StringComparison.OrdinalIgnoreCase)
                    ? CustomRepeat.Monthly
                    : kind.Equals(nameof(CustomRepeat.Yearly), StringComparison.OrdinalIgnoreCase)
                        ? CustomRepeat.Yearly
                        : CustomRepeat.Never,
                ReadDays(raw[(colon + 1)..]));
        }

        /// <summary>
        /// Back to storable text, in the shape <see cref="Parse"/> reads.
        /// </summary>
        public string Format() =>
            $"{Repeat}:{string.Join(",", Days.Select(d => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)))}";

        public override string ToString() => Format();

        /// <summary>
        /// Every charge it accounts for inside a period, in date order.
        /// </summary>
        public IReadOnlyList<DateTime> Between(DateTime start, DateTime end)
        {
            // Compared as dates, so times on either bound are ignored. An end before the start, or
            // no days at all, gives nothing.
            DateTime from = start.Date;
            DateTime to = end.Date;
            if (to < from || Days.Count == 0)
            {
                return Array.Empty<DateTime>();
            }

            // A set, because two picked days can step onto one date: monthly days 30 and 31
            // January both land on 28 February 2026, which is listed once. It also keeps the
            // result in date order.
            var found = new SortedSet<DateTime>();
            foreach (DateTime day in Days)
            {
                if (day > to)
                {
                    break; // sorted: nothing later falls inside the period
                }

                if (Repeat == CustomRepeat.Never)
                {
                    if (day >= from)
                    {
                        found.Add(day);
                    }

                    continue;
                }

                // Start at the step FirstStep estimates instead of walking every repeat from the
                // picked day.
                int k = FirstStep(day, from);

                // Bounded, so a day far in the past cannot busy-loop a dashboard.
                for (int steps = 0; steps < MaxSteps; steps++)
                {
                    // Null means the next repeat would pass year 9999; that ends this day's walk.
                    DateTime? due = Step(day, k);
                    if (due is not DateTime d || d > to)
                    {
                        break;
                    }

                    // Repeats before the period are stepped past without being counted.
                    if (d >= from)
                    {
                        found.Add(d);
                    }

                    k++;
                }
            }

            return found.ToList();
        }

        /// <summary>
        /// The soonest charge on or after <paramref name="from"/>, or null when every day has
        /// passed.
        /// </summary>
        public DateTime? NextOnOrAfter(DateTime from)
        {
            DateTime day = from.Date;
            DateTime? best = null;

            foreach (DateTime anchor in Days)
            {
                DateTime? hit = null;

                if (Repeat == CustomRepeat.Never)
                {
                    if (anchor >= day)
                    {
                        hit = anchor;
                    }
                }
                else
                {
                    // Starting from FirstStep's estimate, only a few steps are needed to reach the
                    // first repeat on or after the start.
                    int k = FirstStep(anchor, day);
                    for (int steps = 0; steps < MaxSteps; steps++)
                    {
                        DateTime? due = Step(anchor, k);
                        if (due is null)
                        {
                            break;
                        }

                        if (due.Value >= day)
                        {
                            hit = due;
                            break;
                        }

                        k++;
                    }
                }

                // Keep the earliest hit across all picked days; the result stays null when no day
                // has one.
                if (hit is DateTime d && (best is null || d < best.Value))
                {
                    best = d;
                }
            }

            return best;
        }

        /// <summary>
        /// Charges a year: monthly is twelve for each distinct day of the month picked,
        /// yearly is one for each distinct day of the year, and a schedule that never
        /// repeats has none.
        /// </summary>
        public decimal TimesPerYear => Repeat switch
        {
            CustomRepeat.Monthly => 12m * Days.Select(d => d.Day).Distinct().Count(),
            CustomRepeat.Yearly => Days.Select(d => (d.Month, d.Day)).Distinct().Count(),
            _ => 0m,
        };

        /// <summary>
        /// What to call it, from the days: a few as their own dates, and many only as a count.
        /// </summary>
        public string Describe()
        {
            if (Days.Count == 0)
            {
                return "no days picked";
            }

            switch (Repeat)
            {
                case CustomRepeat.Monthly:
                {
                    // Monthly names days of the month only: picked days 3 January and 27 April
                    // read as "3rd & 27th monthly".
                    List<int> dates = Days.Select(d => d.Day).Distinct().OrderBy(d => d).ToList();
                    return dates.Count <= MaxNamed
                        ? $"{Words(dates.Select(Ordinal))} monthly"
                        : $"{dates.Count} days a month";
                }
                case CustomRepeat.Yearly:
                {
                    // 2000 is a leap year, so 29 February has a place among the others.
                    List<DateTime> dates = Days.Select(d => new DateTime(2000, d.Month, d.Day)).Distinct().OrderBy(d => d).ToList();
                    return dates.Count <= MaxNamed
                        ? $"{Words(dates.Select(d => d.ToString("d MMM")))} yearly"
                        : $"{dates.Count} days a year";
                }
                default:
                    return Days.Count <= MaxNamed
                        ? Words(Days.Select(d => d.ToString("d MMM")))
                        : $"{Days.Count} set days";
            }
        }

        /// <summary>The most days named one by one before counting instead.</summary>
        private const int MaxNamed = 3;

        private static IEnumerable<DateTime> ReadDays(string list)
        {
            // Pieces that don't read as a date are dropped without error, so
            // "Monthly:2026-01-03,soon" keeps one day.
            foreach (string piece in list.Split(','))
            {
                if (TryReadDay(piece.Trim(), out DateTime day))
                {
                    yield return day;
                }
            }
        }

        private static bool TryReadDay(string piece, out DateTime day)
        {
            day = default;
            // Only the exact ten-character shape is accepted, dashes at positions 4 and 7 and
            // digits everywhere else.
            if (piece.Length != 10 || piece[4] != '-' || piece[7] != '-')
            {
                return false;
            }

            for (int i = 0; i < piece.Length; i++)
            {
                bool sep = i == 4 || i == 7;
                if (sep ? piece[i] != '-' : piece[i] is < '0' or > '9')
                {
                    return false;
                }
            }

            // Invariant culture, so stored text reads the same on any machine. Digits in the right
            // shape can still name no real day, such as 2026-02-30, and are rejected here.
            return DateTime.TryParseExact(piece, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out day);
        }

        /// <summary>A repeat step at or just before the first charge on or after <paramref name="from"/>.</summary>
        private int FirstStep(DateTime day, DateTime from)
        {
            // A day not yet reached starts at its own first occurrence.
            if (day >= from)
            {
                return 0;
            }

            // Whole months from the day to the start, ignoring day of month. Backing off one step
            // lands in the month before the start, so the walk never begins past the first hit.
            // Example: day 5 January 2026, start 10 March 2026: gap 2, first step 1 (5 February),
            // 5 March is still early and 5 April is the hit.
            int gap = (from.Year - day.Year) * 12 + from.Month - day.Month;
            // Yearly uses whole years of the gap: day 15 June 2020, start 1 May 2026 gives gap 71,
            // step 4, and the walk reaches 15 June 2026.
            return Math.Max(0, (Repeat == CustomRepeat.Yearly ? gap / 12 : gap) - 1);
        }

        /// <summary>
        /// Where a day lands a whole number of repeats on, or null past the end of the calendar.
        /// The day is clamped to the last day the month has, never rolled over.
        /// </summary>
        private DateTime? Step(DateTime day, int k)
        {
            if (Repeat == CustomRepeat.Yearly)
            {
                // AddYears would throw past year 9999, so that case is answered with null first.
                return day.Year + k > DateTime.MaxValue.Year ? (DateTime?)null : day.AddYears(k);
            }

            // This value is the year the step lands in; it is checked so AddMonths never goes past
            // year 9999.
            int months = day.Year + (day.Month - 1 + k) / 12;
            // Each repeat is counted from the original day, so 31 January steps to 28 February and
            // then 31 March, not 28 March.
            return months > DateTime.MaxValue.Year ? (DateTime?)null : day.AddMonths(k);
        }

        private static string Ordinal(int n)
        {
            // 11, 12 and 13, including 111 to 113, take "th" whatever their last digit: 11th and
            // 12th, but 21st and 22nd.
            int tens = n % 100;
            string suffix = tens is >= 11 and <= 13 ? "th" : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
            return $"{n}{suffix}";
        }

        private static string Words(IEnumerable<string> words)
        {
            var list = words.ToList();
            // Joins as "a, b & c"; one word stands alone and none gives an empty string.
            return list.Count > 1
                ? $"{string.Join(", ", list.Take(list.Count - 1))} & {list[list.Count - 1]}"
                : string.Concat(list);
        }

        /// <summary>
        /// A cap on the repeats walked for one day, so a dashboard cannot busy-loop.
        /// </summary>
        private const int MaxSteps = 600;
    }
}
