using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services
{
    /// <summary>
    /// Projects liquid balances one day at a time from today through the horizon, adding dated
    /// income and bills plus flat daily spend, and reports the first day below zero and the lowest
    /// point.
    /// </summary>
    public static class CashflowForecast
    {
        private const int LookbackDays = 90;

        public static CashflowProjection Project(
            Db db, string scope, int horizonDays = 45,
            CashflowAssumptions? assumptions = null, DateTime? today = null)
        {
            CashflowAssumptions what = assumptions ?? CashflowAssumptions.AsThingsAre;
            var now = (today ?? DateTime.Today).Date;
            // The horizon is clamped to at least one day, and the loop includes both today and the
            // end day, so 45 gives 46 rows.
            DateTime end = now.AddDays(Math.Max(1, horizonDays));

            // Only checking, savings and cash are money you can actually spend
            // before a statement lands. A credit card balance is owed, and it never
            // runs dry, so it has no place in a falling-balance forecast.
            List<Account> accounts;
            try { accounts = db.GetAccounts(false); }
            catch { return CashflowProjection.None("No accounts on file, so there is no balance to project."); }

            List<Account> liquid = accounts
                .Where(a => a.Kind is AccountKind.Checking or AccountKind.Savings or AccountKind.Cash)
                .Where(a => scope == "All" || a.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (liquid.Count == 0)
                return CashflowProjection.None(
                    "No checking, savings or cash account on this set of books yet. " +
                    "Link a bank or add an account and this can say when money gets tight.");

            // The starting balance is the sum over the filtered accounts only; a scope that
            // matches none has already returned above.
            decimal balance = liquid.Sum(a => a.Balance);

            // What is already owed, dated. Reuse what the Upcoming tab knows rather
            // than write a second calendar: it follows real money arriving (paydays)
            // and to the card account (statements), and it is sorted so that money in
            // lands on a day before money out.
            BillsOutlook outlook;
            try { outlook = BillsCalendar.Build(db, scope, now, end, asOf: now); }
            catch { outlook = BillsOutlook.Empty; }

            decimal everyday = EverydaySpendPerDay(db, scope, now);

            // The knobs the reader turns. They only ever run on the forecast: what
            // is booked on the books is booked, and changing the books is a second
            // job entirely.
            everyday = Math.Max(0, everyday * (1 + what.SpendingChangePercent / 100m));
            // 30.44 is roughly the average month length, so 300 a month becomes about 9.86 a day.
            decimal extraIncomePerDay = what.ExtraMonthlyIncome / 30.44m;

            // Income is expected in as whole sums on the day it lands, which is what
            // a bill calendar knows. Folding it in as a flat rate instead would be a
            // second model of pay, and it drifts the moment the day shifts.
            var incomeOn = outlook.Incoming
                .GroupBy(i => i.On.Date)
                .ToDictionary(g => g.Key, g => g.Sum(i => i.Amount));
            var billsOn = outlook.Outgoing
                .GroupBy(i => i.On.Date)
                .ToDictionary(g => g.Key, g => g.Sum(i => i.Amount));

            var days = new List<CashflowDay>();
            DateTime? firstShortfall = null;
            decimal lowest = balance;
            DateTime lowestOn = now;

            // Today's flows are applied to today's row, so the first row is already after one day
            // of movement, not the opening balance.
            for (DateTime day = now; day <= end; day = day.AddDays(1))
            {
                decimal incoming = (incomeOn.GetValueOrDefault(day)) + extraIncomePerDay;
                decimal outgoing = (billsOn.GetValueOrDefault(day)) + everyday;

                // The one-off lands once, only on the day whose date matches, and is added as
                // income, so a negative amount acts as a one-off cost.
                if (what.OneOffOn is { } body && body.Date == day)
                    incoming += what.OneOffAmount;

                balance += incoming - outgoing;

                days.Add(new CashflowDay(day, Math.Round(balance, 2),
                    Math.Round(incoming, 2), Math.Round(outgoing, 2)));

                // A strict less-than keeps the earliest day of a tied low. If no day goes lower,
                // lowestOn stays today and the lowest is the starting balance.
                if (balance < lowest)
                {
                    lowest = balance;
                    lowestOn = day;
                }
                // This is recorded only once, so later dips below zero do not move the first
                // shortfall.
                if (balance < 0 && firstShortfall is null)
                    firstShortfall = day;
            }

            return new CashflowProjection(
                days,
                Math.Round(liquid.Sum(a => a.Balance), 2),
                firstShortfall,
                Math.Round(lowest, 2),
                lowestOn,
                Math.Round(everyday, 2),
                Reliable: true,
                Basis: BasisText(liquid.Count, outlook, everyday, what));
        }

        /// <summary>
        /// The everyday spend figure the forecast rests on, as its own number. The
        /// "where does this go" levers tab multiplies exactly this by the number of
        /// days a scenario stretches, so cutting the eating budget shortens the
        /// forecast by the right amount without the two drifting apart the way a
        /// private copy of this method would.
        /// </summary>
        internal static decimal EverydaySpendPerDay(Db db, string scope, DateTime now)
        {
            List<Movement> moves;
            try { moves = LedgerReader.Movements(db, scope, now.AddDays(-LookbackDays), now); }
            catch { return 0m; }

            // Money out only, card statement repayments and transfers excluded the
            // same way the rest of the money surfaces are: they are not spending.
            var debits = moves.Where(m => !m.IsIncome).ToList();
            // With no debits in the window, this returns zero and skips the recurring deduction
            // entirely.
            if (debits.Count == 0) return 0m;

            // Per calendar day, then the median across those days. Spending is
            // lumpy, so a plain sum or mean gets dragged up by the odd big day.
            Dictionary<DateTime, decimal> perDay = debits
                .GroupBy(m => m.When.Date)
                .ToDictionary(g => g.Key, g => g.Sum(m => m.Amount));

            var series = new List<decimal>();
            // Days with no spending are filled in as zero, so the median covers all 90 days. If
            // most days are quiet, the median can be zero.
            for (DateTime day = now.AddDays(-LookbackDays); day < now; day = day.AddDays(1))
                series.Add(perDay.GetValueOrDefault(day));

            decimal daily = LedgerReader.Median(series);

            // If the same firm bills every month, that money leaves on its own,
            // which is how the bills above already look. Counting it again as
            // "everyday spending" would charge it twice.
            decimal charged = 0m;
            try
            {
                // The yearly cost of active recurring charges is spread per day, so 1,200 a year
                // takes about 3.29 off the daily figure. If the scan fails, nothing is deducted.
                charged = RecurringDetector.Scan(db, scope, 40, asOf: now)
                    .Where(c => !c.LooksInactive)
                    .Sum(c => c.AnnualCost) / 365m;
            }
            catch { }

            // Clamped at zero so heavy recurring charges never turn everyday spending into income.
            return Math.Max(0m, daily - charged);
        }

        private static string BasisText(int accounts, BillsOutlook outlook,
            decimal everyday, CashflowAssumptions what)
        {
            string basis = $"{accounts} liquid account(s), " +
                           $"{outlook.Outgoing.Count()} payment(s) due, " +
                           $"{outlook.Incoming.Count()} payday(s) expected, and about " +
                           $"{everyday:C0} a day of everyday spending on top.";

            // Only what was changed is narrated on the basis line. The knobs that
            // were left alone produce nothing, and the line stays exactly what it
            // was when there was a fixed base case.
            if (!what.IsUnchanged) basis += " " + what.Describe();

            return basis;
        }
    }
}
