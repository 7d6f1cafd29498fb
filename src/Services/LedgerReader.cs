using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Ledger reads that every report goes through. A report asks for movements that
/// belong to its scope instead of comparing raw table kinds.
/// </summary>
public static class LedgerReader
{
    /// <summary>
    /// Every money movement that belongs to the requested scope. Its kind says whether
    /// it is income or spending.
    /// </summary>
    public static List<Movement> Movements(Db db, string scope, DateTime start, DateTime end)
    {
        var result = new List<Movement>();

        // A merged pair already represents the same bank debit and the same purchase.
        // Counting both rows would make spending and transfer reports overstate money.
        HashSet<string> redundant;
        // When the redundant-pair lookup fails, nothing is treated as merged, so both rows of a
        // pair may be counted.
        try { redundant = TransactionAssembler.RedundantKeys(db); }
        catch { redundant = new HashSet<string>(StringComparer.OrdinalIgnoreCase); }

        // Receipts: each chosen line belongs to a scope and a category of its own.
        // A line with no scope of its own belongs to the whole receipt.
        try
        {
            foreach (var r in db.GetReceipts(start, end))
            {
                if (redundant.Contains($"Receipt:{r.Id}")) continue;
                // A receipt without lines contributes its full total once, under Uncategorised,
                // and only when the receipt's own scope matches.
                if (r.Items.Count == 0)
                {
                    if (r.Scope != scope) continue;
                    result.Add(new Movement(r.PurchasedAt, r.Total, "Uncategorised", r.Store, false));
                    continue;
                }
                foreach (var i in r.Items)
                {
                    // An empty line scope falls back to the receipt scope, so one receipt can
                    // split across scopes by line.
                    string lineScope = string.IsNullOrEmpty(i.Scope) ? r.Scope : i.Scope;
                    // Receipt and income scopes compare case-sensitively, while bank rows below
                    // compare ignoring case.
                    if (lineScope != scope) continue;
                    string cat = string.IsNullOrWhiteSpace(i.Category) ? "Uncategorised" : i.Category;
                    result.Add(new Movement(r.PurchasedAt, i.LineTotal, cat, r.Store, false));
                }
            }
        }
        catch { }

        // Income posted directly, outside a bank row, is still income.
        try
        {
            foreach (var inc in db.GetIncomes(start, end))
            {
                if (inc.Scope != scope) continue;
                if (redundant.Contains($"Income:{inc.Id}")) continue;
                result.Add(new Movement(inc.ReceivedAt, inc.Net, "Income", inc.Source, true));
            }
        }
        catch { }

        // A multi-division bank row contributes one movement per division, not one for
        // the whole amount. Scope then decides whether it counts at all.
        Dictionary<long, IReadOnlyList<ScopeShare>> splits;
        // When the split lookup fails, every bank row is read as a single row under its own scope.
        try { splits = TransactionAssembler.SplitLedgerRows(db); }
        catch { splits = new Dictionary<long, IReadOnlyList<ScopeShare>>(); }

        try
        {
            foreach (var e in db.GetLedgerEntries(start, end, null))
            {
                // A transfer is money moving between your own accounts. It is never
                // spending or income, so it never appears in any money report.
                if (e.TransferGroup != null) continue;
                if (redundant.Contains($"Ledger:{e.Id}")) continue;
                string name = string.IsNullOrWhiteSpace(e.Merchant) ? e.Description : e.Merchant;
                // A split row counts only through its divisions; the row's own scope and category
                // are ignored, and a division's sign is dropped.
                if (splits.TryGetValue(e.Id, out var rows))
                {
                    foreach (var s in rows.Where(s => s.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (e.Kind == MoneyKind.Income)
                            result.Add(new Movement(e.PostedAt, Math.Abs(s.Amount), "Income", name, true));
                        else if (e.Kind == MoneyKind.Expense)
                            result.Add(new Movement(e.PostedAt, Math.Abs(s.Amount),
                                string.IsNullOrWhiteSpace(s.Category) ? "Uncategorised" : s.Category, name, false));
                    }
                    // Skipping here stops a split row from also being added whole under its own
                    // scope.
                    continue;
                }
                if (!string.Equals(e.Scope, scope, StringComparison.OrdinalIgnoreCase)) continue;
                // Kinds other than Income and Expense add nothing.
                if (e.Kind == MoneyKind.Income)
                    result.Add(new Movement(e.PostedAt, e.Magnitude, "Income", e.Merchant, true));
                else if (e.Kind == MoneyKind.Expense)
                    result.Add(new Movement(e.PostedAt, e.Magnitude,
                        string.IsNullOrWhiteSpace(e.Category) ? "Uncategorised" : e.Category, name, false));
            }
        }
        catch { }

        return result;
    }

    /// <summary>
    /// Monthly totals per category for the scoped movements. The end is rounded out to the
    /// end of its month (movements are read before the next month's first day), so the last
    /// month is never dropped.
    /// </summary>
    public static Dictionary<string, List<decimal>> MonthlyByCategory(Db db, string scope, DateTime start, DateTime end)
    {
        var months = MonthsBetween(start, end);
        var index = months.Select((m, i) => (m, i)).ToDictionary(x => x.m, x => x.i);
        var matrix = new Dictionary<string, List<decimal>>(StringComparer.OrdinalIgnoreCase);

        foreach (var m in Movements(db, scope, start, new DateTime(end.Year, end.Month, 1).AddMonths(1)))
        {
            // Only spending enters this matrix; income is totalled by MonthlyIncome.
            if (m.IsIncome) continue;
            var month = new DateTime(m.When.Year, m.When.Month, 1);
            // Movements outside the month columns, such as those past the 240-month cap, are
            // dropped.
            if (!index.TryGetValue(month, out int col)) continue;
            if (!matrix.TryGetValue(m.Category, out var row))
                matrix[m.Category] = row = Enumerable.Repeat(0m, months.Count).ToList();
            row[col] += m.Amount;
        }
        return matrix;
    }

    public static List<decimal> MonthlyIncome(Db db, string scope, DateTime start, DateTime end)
    {
        var months = MonthsBetween(start, end);
        var index = months.Select((m, i) => (m, i)).ToDictionary(x => x.m, x => x.i);
        var totals = Enumerable.Repeat(0m, months.Count).ToList();
        foreach (var m in Movements(db, scope, start, end))
        {
            if (!m.IsIncome) continue;
            var month = new DateTime(m.When.Year, m.When.Month, 1);
            if (index.TryGetValue(month, out int col)) totals[col] += m.Amount;
        }
        return totals;
    }

    /// <summary>First day of every calendar month the window touches.</summary>
    internal static List<DateTime> MonthsBetween(DateTime start, DateTime end)
    {
        var months = new List<DateTime>();
        var cur = new DateTime(start.Year, start.Month, 1);
        var last = new DateTime(end.Year, end.Month, 1);
        // Capped at 240 months. When end is before start, the list is empty and every total comes
        // back empty or zero.
        while (cur <= last && months.Count < 240)
        {
            months.Add(cur);
            cur = cur.AddMonths(1);
        }
        return months;
    }

    /// <summary>Middle value of a series.</summary>
    public static decimal Median(IReadOnlyList<decimal> values)
    {
        if (values.Count == 0) return 0m;
        var sorted = values.OrderBy(v => v).ToList();
        int mid = sorted.Count / 2;
        // Even counts average the two middle values and round to 2 places: {10, 20, 25, 40} gives
        // 22.50.
        return sorted.Count % 2 == 1 ? sorted[mid] : Math.Round((sorted[mid - 1] + sorted[mid]) / 2m, 2);
    }
}
