using System;
using System.Collections.Generic;
using System.Linq;
using CynoVo.Services;

namespace CynoVo.Models
{
    /// <summary>
    /// Dated rhythms — <b>when</b> something repeats, and how many times a year.
    /// </summary>
    public static class Cadences
    {
        /// <summary>
        /// The average number of days one period spans, used to estimate how many steps
        /// lie between two dates.
        /// </summary>
        public static double Days(Cadence cadence) =>
            cadence switch
            {
                Cadence.Weekly => 7d,
                Cadence.Fortnightly => 14d,
                Cadence.Monthly => 30.44,
                Cadence.Quarterly => 91.31,
                Cadence.Yearly => 365.25,
                _ => 0d,
            };

        /// <summary>How many times a year a cadence recurs; zero for one that has no rhythm.</summary>
        public static decimal PerYear(Cadence cadence) =>
            cadence switch
            {
                Cadence.Weekly => 52m,
                Cadence.Fortnightly => 26m,
                Cadence.Monthly => 12m,
                Cadence.Quarterly => 4m,
                Cadence.Yearly => 1m,
                _ => 0m,
            };

        /// <summary>
        /// The words the bills page shows and the dropdown binds. Kept here, alongside
        /// the cadence it names, so it cannot be spelled two different ways somewhere.
        /// </summary>
        public static string Label(Cadence cadence) =>
            cadence switch
            {
                Cadence.Weekly => "Weekly",
                Cadence.Fortnightly => "Every 2 weeks",
                Cadence.Monthly => "Monthly",
                Cadence.Quarterly => "Quarterly",
                Cadence.Yearly => "Yearly",
                Cadence.Once => "One time pay",
                Cadence.Custom => "Custom days",
                _ => "Irregular",
            };

        /// <summary>The cadences that recur like a <b>clock</b>.</summary>
        public static readonly Cadence[] Rhythms =
        {
            Cadence.Weekly, Cadence.Fortnightly, Cadence.Monthly, Cadence.Quarterly, Cadence.Yearly,
        };

        /// <summary>
        /// Whether this cadence recurs like a clock.
        /// </summary>
        public static bool IsRhythm(Cadence cadence) =>
            Array.IndexOf(Rhythms, cadence) >= 0;

        /// <summary>
        /// Every cadence a bill can be <b>chosen</b> to have, in the order the page offers them.
        /// </summary>
        public static readonly Cadence[] Choosable =
        {
            Cadence.Weekly, Cadence.Fortnightly, Cadence.Monthly, Cadence.Quarterly,
            Cadence.Yearly, Cadence.Once, Cadence.Custom,
        };

        /// <summary>Parses <see cref="Label"/>'s text back — for what the dropdown hands over.</summary>
        public static Cadence? FromLabel(string label) =>
            Choosable.Select(c => (Cadence?)c).FirstOrDefault(c => Label(c!.Value) == label);

        /// <summary>
        /// Where the <b>nth</b> repeat of <paramref name="anchor"/> falls, measured from it.
        /// Weekly steps exactly seven days; monthly steps a calendar month, with the day
        /// clamped to the month's last day rather than rolled over.
        /// </summary>
        public static DateTime Occurrence(DateTime anchor, Cadence cadence, int step) =>
            cadence switch
            {
                Cadence.Weekly => anchor.Date.AddDays(7 * step),
                Cadence.Fortnightly => anchor.Date.AddDays(14 * step),
                Cadence.Monthly => anchor.Date.AddMonths(step),
                Cadence.Quarterly => anchor.Date.AddMonths(3 * step),
                Cadence.Yearly => anchor.Date.AddYears(step),
                _ => anchor.Date,
            };

        /// <summary>
        /// The next repeat after <paramref name="date"/>.
        /// </summary>
        public static DateTime Advance(DateTime date, Cadence cadence) => Occurrence(date, cadence, 1);

        /// <summary>
        /// The first repeat of <paramref name="anchor"/> that falls on or after
        /// <paramref name="from"/>, found without walking every step before it.
        /// A cadence with no rhythm answers <paramref name="from"/> itself.
        /// </summary>
        public static DateTime NextOnOrAfter(DateTime anchor, Cadence cadence, DateTime from)
        {
            if (!IsRhythm(cadence))
            {
                // The start date itself, not null; callers that need "no date" check IsRhythm
                // first, as Bill does.
                return from.Date;
            }

            anchor = anchor.Date;
            from = from.Date;

            // Monthly clamps the day of the month, so a step is not a fixed number of
            // days apart — estimate with the mean and correct by the dates themselves.
            double days = Days(cadence);
            // A first guess from the average period length. A start before the anchor gives a
            // negative step, so the rhythm runs backwards too: monthly from anchor 1 May 2026 with
            // start 1 January 2026 answers 1 January.
            int step = days > 0 ? (int)Math.Floor((from - anchor).TotalDays / days) : 0;
            while (Occurrence(anchor, cadence, step) < from)
            {
                step++;
            }

            // Back off while the previous repeat also qualifies, in case the guess overshot; this
            // never goes below step zero.
            while (step > 0 && Occurrence(anchor, cadence, step - 1) >= from)
            {
                step--;
            }

            // Example: anchor 31 January, monthly, start 28 February: the guess is step 0, too
            // early, and step 1 clamps to 28 February.
            return Occurrence(anchor, cadence, step);
        }

        /// <summary>
        /// Every repeat that falls on or between the two dates, oldest first.
        /// </summary>
        public static IEnumerable<DateTime> Between(
            DateTime anchor, Cadence cadence, DateTime start, DateTime end)
        {
            if (!IsRhythm(cadence))
            {
                yield break;
            }

            DateTime from = NextOnOrAfter(anchor, cadence, start);
            double days = Days(cadence);
            // The start found above is itself a repeat, so rounding its distance recovers its
            // step; floor would fall one short where clamping makes a month shorter than the mean.
            int step = days > 0 ? (int)Math.Round((from - anchor.Date).TotalDays / days) : 0;

            // Bounded at five hundred repeats, so a very long period cannot spin.
            for (int i = 0; i < 500; i++)
            {
                // Every date is taken from the anchor, so clamping doesn't build up. The loop
                // stops after five hundred repeats, about nine and a half years of weekly dates.
                DateTime due = Occurrence(anchor, cadence, step + i);
                if (due > end.Date)
                {
                    yield break;
                }

                // Anything the rounding lands before the start is skipped.
                if (due >= start.Date)
                {
                    yield return due;
                }
            }
        }
    }
}
