using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Worked out after the fact, the same way a brokerage reconstructs
/// your historic performance: no figure is stored per day. The money
/// flowing in and out of an account is added up per day, and the
/// balance is walked backwards from where it is now. A balance somebody
/// actually wrote down, such as a statement, is what the walk has to
/// come back to. Where one exists, it corrects the result.
/// This is a record of where you have been.
/// </summary>
public static class NetWorthHistory
{
    /// <summary>
    /// Returns an empty series only when the accounts cannot be read. A failure to read trades,
    /// items, ledger or balances leaves that source empty and still builds the rest.
    /// </summary>
    public static NetWorthSeries Build(Db db, string scope = "Personal",
                                       int monthsBack = 24,
                                       bool includePhysical = false,
                                       DateTime? today = null,
                                       NetWorthFilter? filter = null)
    {
        filter ??= NetWorthFilter.None;
        var now = (today ?? DateTime.Today).Date;
        List<Account> accounts;
        try { accounts = db.GetAccounts(true); }
        catch { return NetWorthSeries.Empty; }
        if (scope != "All")
            accounts = accounts.Where(a => a.Scope
                              .Equals(scope, StringComparison.OrdinalIgnoreCase)).ToList();

        List<AssetTransaction> trades;
        try { trades = db.GetAssetTransactions(scope == "All" ? null : scope); }
        catch { trades = new(); }

        List<PhysicalAsset> physical;
        try { physical = includePhysical
                ? db.GetPhysicalAssets(scope == "All" ? null : scope)
                : new(); }
        catch { physical = new(); }

        if (accounts.Count == 0 && trades.Count == 0 && physical.Count == 0)
            return NetWorthSeries.Empty;

        // Movement per account per day: money IN (+) and OUT (-). The
        // ledger's amount is already signed from the account's own side,
        // which is exactly the direction the walk needs.
        List<LedgerEntry> ledger;
        try { ledger = db.GetLedgerEntries(); }
        catch { ledger = new(); }

        // Entries with no account are dropped. Several entries on one account and day are summed
        // into one movement.
        var movement = ledger.Where(e => e.AccountId.HasValue)
                             .GroupBy(e => (e.AccountId!.Value, e.PostedAt.Date))
                             .ToDictionary(g => g.Key, g => g.Sum(e => e.Amount));

        // Every recorded balance, per account, oldest first.
        var anchors = new Dictionary<long, List<BalanceSnapshot>>();
        int recordedBalances = 0;
        try
        {
            // Sorting oldest first makes list[0] the earliest balance for the earliest-date check
            // below.
            foreach (var grp in db.GetBalanceSnapshots().GroupBy(s => s.AccountId))
            {
                anchors[grp.Key] = grp.OrderBy(s => s.AsOf).ToList();
                recordedBalances += anchors[grp.Key].Count;
            }
        }
        catch { }

        // The earliest thing the app knows about tells us how far back
        // there is anything to draw at all.
        var earliest = new List<DateTime>();
        if (ledger.Count > 0) earliest.Add(ledger.Min(e => e.PostedAt).Date);
        foreach (var list in anchors.Values) earliest.Add(list[0].AsOf.Date);
        if (trades.Count > 0) earliest.Add(trades.Min(t => t.At).Date);
        if (physical.Count > 0) earliest.Add(physical.Min(p => p.PurchasedAt).Date);
        var from = earliest.Count > 0 ? earliest.Min() : now;

        // Zero or negative monthsBack still reaches back one month.
        var cap = now.AddMonths(-Math.Max(1, monthsBack));
        // Never reach back further than the data actually does, and never
        // further than the requested number of months.
        var start = from > cap ? from : cap;

        var days = SampleDays(start, now);
        if (days.Count == 0) return NetWorthSeries.Empty;

        // balanceByAccountDay: the balance of each account at the end of
        // each sampled day, worked out in one pass backwards from today.
        var balanceOf = new Dictionary<long, Dictionary<DateTime, decimal>>();
        // Every account is walked, even one the filter excludes, so the lookup below never misses.
        // Exclusion only happens when the totals are summed.
        foreach (var a in accounts)
            balanceOf[a.Id] = WalkBack(a, days, movement,
                                       anchors.GetValueOrDefault(a.Id) ?? new(), now);

        var points = new List<NetWorthPoint>();
        foreach (var day in days)
        {
            decimal cash = 0m, debt = 0m, invested = 0m, physVal = 0m;
            foreach (var a in accounts)
            {
                // A source the active filter has turned off must not
                // move this line.
                if (filter.Excludes(a.Id)) continue;
                var b = balanceOf[a.Id].GetValueOrDefault(day);
                // Debt balances are added as stored, whatever their sign. The split into debt and
                // cash only decides which column they land in.
                if (IsDebt(a.Kind)) debt += b; else cash += b;
            }
            // What you paid for the holdings up to this day -- what you
            // put in, NOT what they are worth.
            invested = InvestedAt(trades, day);
            physVal = physical.Where(p => p.PurchasedAt.Date <= day).Sum(p => p.RetailPrice);
            // A component turned off by the filter is zeroed after summing, so that column reads 0
            // rather than dropping out of the point.
            if (filter.ExcludesComponent("Cash"))     cash = 0;
            if (filter.ExcludesComponent("Debt"))     debt = 0;
            if (filter.ExcludesComponent("Invested")) invested = 0;
            if (filter.ExcludesComponent("Physical")) physVal = 0;
            points.Add(new NetWorthPoint(day, Math.Round(cash, 2), Math.Round(debt, 2),
                                         Math.Round(invested, 2), Math.Round(physVal, 2)));
        }

        return new NetWorthSeries(points, start, recordedBalances, true,
            BasisText(start, now, recordedBalances, accounts.Count,
                      trades.Count, includePhysical));
    }

    private static bool IsDebt(AccountKind k)
        => k is AccountKind.CreditCard or AccountKind.Loan;

    /// <summary>
    /// The last day of every month from the month of <paramref name="from"/>
    /// to <paramref name="to"/>. The last sampled day is always
    /// <paramref name="to"/>.
    /// </summary>
    internal static List<DateTime> SampleDays(DateTime from, DateTime to)
    {
        var days = new List<DateTime>();
        if (to < from) return days;

        // The end of from's month is never before from, so the first month is always sampled.
        var cursor = new DateTime(from.Year, from.Month, 1).AddMonths(1).AddDays(-1); // end of from's month
        // A strict < keeps to from being added twice when it falls on a month end. From Jan 15 to
        // Mar 10 the days are Jan 31, the end of Feb, and Mar 10.
        while (cursor < to)
        {
            if (cursor >= from) days.Add(cursor);
            cursor = cursor.AddMonths(1);
            // This snaps back to the month end, because AddMonths from Jan 31 gives Feb 28 and
            // then Mar 28. Without it the later samples would drift off the last day.
            cursor = new DateTime(cursor.Year, cursor.Month,
                                  DateTime.DaysInMonth(cursor.Year, cursor.Month));
        }
        days.Add(to);
        return days;
    }

    /// <summary>
    /// Balance on each sampled day for one account, worked out backwards from
    /// <paramref name="now"/>. Each day's ledger movement is undone from the
    /// current balance: for debt accounts walking backwards ADDs the movement,
    /// for all others it subtracts it.
    /// </summary>
    private static Dictionary<DateTime, decimal> WalkBack(
        Account account, List<DateTime> days,
        Dictionary<(long, DateTime), decimal> movement,
        List<BalanceSnapshot> anchors, DateTime now)
    {
        var result = new Dictionary<DateTime, decimal>();
        bool debt = IsDebt(account.Kind);
        decimal running = account.Balance;

        // A statement recorded today is the best truth we have about
        // today; the ledger only has to explain the way here from it.
        var today = anchors.LastOrDefault(a => a.AsOf.Date <= now);
        // The walk starts at now and only goes backwards, so days are visited newest first. Cursor
        // marks how far the undoing has got.
        DateTime cursor = now;               // ledger is summed from just after this day back to start
        if (today != null && today.AsOf.Date == now)
            running = today.Balance;

        foreach (var day in days.ToList().AsEnumerable().Reverse())
        {
            // Up to and including "cursor", the ledger is already inside
            // the current balance; step back, undoing each day's movement.
            for (DateTime d = cursor; d > day; d = d.AddDays(-1))
            {
                // A balance recorded on a day between samples is that day's closing figure.
                var recorded = anchors.LastOrDefault(a => a.AsOf.Date == d);
                if (recorded != null) running = recorded.Balance;
                decimal move = movement.GetValueOrDefault((account.Id, d));
                running = debt ? running + move : running - move;
            }
            cursor = day;

            // A recorded balance dated on this day REPLACES the walked
            // value.
            var anchor = anchors.LastOrDefault(a => a.AsOf.Date <= day);
            // Here only a balance dated exactly on this sampled day takes effect. Older days keep walking
            // from the replaced value, so ledger gaps after it do not carry further back. Balances
            // on days that are not sampled are applied while stepping back above.
            if (anchor != null && anchor.AsOf.Date == day)
                running = anchor.Balance;

            result[day] = running;
        }
        return result;
    }

    /// <summary>
    /// Net amount put into holdings up to and including the day — what
    /// the owner handed over, so unsold growth is not counted as value.
    /// </summary>
    internal static decimal InvestedAt(IEnumerable<AssetTransaction> trades, DateTime day)
    {
        decimal cost = 0m;
        // The order matters because the floor at zero below is applied after each trade.
        foreach (var t in trades.Where(t => t.At.Date <= day).OrderBy(t => t.At))
        {
            // A sell takes away its proceeds less fees, and a buy adds its cost plus fees. For
            // example, buy 10 at 5 with fee 1 gives 51. Sell 10 at 8 with fee 2 gives 51 - 78 =
            // -27, which is floored to 0.
            cost += t.Action.Equals("Sell", StringComparison.OrdinalIgnoreCase)
                ? -(t.Price * t.Quantity - t.Fees)
                :   t.Price * t.Quantity + t.Fees;
            if (cost < 0m) cost = 0m;
        }
        return cost;
    }

    private static string BasisText(DateTime from, DateTime now, int anchors,
                                    int accounts, int trades, bool includePhysical)
    {
        // 30.44 is the average month length in days, so 365 days gives 12. The result is at least
        // 1.
        int months = Math.Max(1, (int)Math.Round((now - from).TotalDays / 30.44));
        var text = $"Worked out from {accounts} account(s) and {months} month(s) of records";
        text += anchors > 0
            ? $", corrected against {anchors} recorded balance(s)."
            : ". No recorded balances yet, so every figure before today is the ledger's own account of itself — add a statement balance to pin it down.";
        if (trades > 0)
            text += " Investments count at what you paid for them: there is no price feed in this app, so growth in the market does not show here.";
        if (includePhysical)
            text += " Physical items count at their purchase price, with no depreciation.";
        return text;
    }
}
