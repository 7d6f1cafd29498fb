using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services.Export;

/// <summary>
/// Builds the contents of a statement.
///
/// Every figure is a rollup of what the books already hold: deposits
/// by source, spending by category, balances of depositories and
/// debts, net investment at cost, and physical assets at retail price.
/// Lines the user entered by hand are carried in as they are.
/// </summary>
public static class StatementBuilder
{
    public static StatementDocument Build(Db db, StatementRequest request)
    {
        // "Both" expands to the two books in that order. Any other value is used as a single scope
        // name as it stands.
        var scopes = request.Scope == "Both" ? new[] { "Personal", "Business" } : new[] { request.Scope };
        var sections = new List<StatementSection>();

        // The flow sections (income, expenses) cover a period. Every other section is a
        // point-in-time balance. These two flags choose the period heading and the bottom-line
        // label.
        bool hasFlow = request.Sections.Intersect(new[] { "income", "expenses" }).Any();
        bool hasPoint = request.Sections.Except(new[] { "income", "expenses" }).Any();

        // Sections appear in the order of StatementSections.All, not the order the request lists
        // them.
        foreach (var key in StatementSections.All)
        {
            if (!request.Sections.Contains(key)) continue;

            var lines = new List<StatementLine>();
            foreach (var scope in scopes)
                lines.AddRange(Lines(db, key, scope, request, tagScope: scopes.Length > 1));

            // A line the user added by hand is theirs, in their own
            // terms, and carried into the statement untouched.
            lines.AddRange(request.ManualLines
                .Where(m => m.Section == key)
                .Select(m => new StatementLine(m.Label, m.Amount, "entered by hand", true)));

            // The sign only affects how the section total is coloured. Amounts are passed through
            // unchanged.
            sections.Add(new StatementSection(StatementSections.Label(key), lines, SignOf(key)));
        }

        // A line whose section is off the page still belongs somewhere
        // in the document — it was the user's, and a paper they are
        // meant to hand over in its entirety.
        var elsewhere = request.ManualLines
            .Where(m => !request.Sections.Contains(m.Section))
            .Select(m => new StatementLine(m.Label, m.Amount, "entered by hand", true))
            .ToList();
        // Leftover hand-entered lines are always shown with a positive sign, whatever section they
        // were written for.
        if (elsewhere.Count > 0) sections.Add(new StatementSection("Your additions", elsewhere, 1));

        return new StatementDocument(
            request.Purpose == "Custom" ? "Financial statement" : request.Purpose,
            request.Purpose,
            request.Scope == "Both" ? "Personal + Business (merged intentionally)" : request.Scope,
            hasFlow
                ? $"{request.Start:MMM d, yyyy} – {request.End:MMM d, yyyy}" + (hasPoint
                    ? $" · balances as of {DateTime.Today:MMM d, yyyy}" : "")
                : $"As of {DateTime.Today:MMM d, yyyy}",
            DateTime.Now,
            sections,
            StatementPurposes.BottomLineLabel(hasFlow, hasPoint),
            request.Notes);
    }

    /// <summary>+1 where a big number is good news, -1 where it means
    /// the person owes it. Decides the colour of the total.</summary>
    private static int SignOf(string key) => key == "expenses" || key == "debts" ? -1 : 1;

    /// <summary>
    /// One section's lines for one scope. <paramref name="tagScope"/>
    /// stamps which half a figure belongs to when the document covers both.
    /// </summary>
    private static IEnumerable<StatementLine> Lines(Db db, string key, string scope,
        StatementRequest request, bool tagScope)
    {
        // The label gets a scope suffix, for example "Rent  ·  Business", so the same source in
        // both books stays on two separate lines.
        string Label(string label) => tagScope ? label + "  ·  " + scope : label;

        switch (key)
        {
            // Money in. Deposits, so that a salary counts and a refund
            // counts — spending alone misses every other way money
            // reaches the account.
            case "income":
                // End.AddDays(1) is passed as the upper bound so that movements on the End date
                // itself fall inside the range. Sources are grouped case-insensitively, so "ACME"
                // and "Acme" become one line. Groups that net to zero are dropped.
                foreach (var (source, amount, count) in WidgetDataService.Movements(db, scope, request.Start, request.End.AddDays(1))
                    .Where(m => m.IsIncome)
                    .GroupBy(m => string.IsNullOrWhiteSpace(m.Merchant) ? "Unknown source" : m.Merchant, StringComparer.OrdinalIgnoreCase)
                    .Select(g => (Key: g.Key, Sum: g.Sum(m => m.Amount), Count: g.Count()))
                    .Where(x => x.Sum != 0)
                    .OrderByDescending(x => x.Sum))
                    yield return new StatementLine(Label(source), amount, $"{count} deposit{(count == 1 ? "" : "s")} over the period");
                yield break;

            case "expenses":
                // Category rollup, counted once each: a transfer between
                // two of your own accounts carries both categories on its
                // two rows, and grouping by category twice would count it
                // twice.
                foreach (var (cat, amount, count) in WidgetDataService.Movements(db, scope, request.Start, request.End.AddDays(1))
                    .Where(m => !m.IsIncome)
                    .GroupBy(m => string.IsNullOrWhiteSpace(m.Category) ? "Uncategorised" : m.Category, StringComparer.OrdinalIgnoreCase)
                    .Select(g => (Key: g.Key, Sum: g.Sum(m => m.Amount), Count: g.Count()))
                    .Where(x => x.Sum != 0)
                    .OrderByDescending(x => x.Sum))
                    yield return new StatementLine(Label(cat), amount, $"{count} transaction{(count == 1 ? "" : "s")}, counted once each");
                yield break;

            case "balances":
                // includeClosed is true, so closed accounts still appear with whatever balance they
                // last held.
                foreach (var a in db.GetAccounts(includeClosed: true).Where(a => a.Scope == scope && a.IsDepository).OrderByDescending(a => a.Balance))
                    yield return new StatementLine(Label(a.Name + " · " + a.Institution + (a.Last4?.Length > 0 ? " ····" + a.Last4 : "")),
                        a.Balance, "as last synced or entered");
                yield break;

            case "debts":
                // Debts are listed largest balance first, as stored. The sign is applied at the
                // section level, not per line.
                foreach (var a in db.GetAccounts(includeClosed: true).Where(a => a.Scope == scope && a.IsDebt).OrderByDescending(a => a.Balance))
                    yield return new StatementLine(Label(a.Name + " · " + a.Institution + (a.Last4?.Length > 0 ? " ····" + a.Last4 : "")),
                        a.Balance, "owed, as last synced or entered");
                yield break;

            // Worked example: a buy of 1000 with 10 in fees adds 1010. A sell of 600 with 5 in
            // fees subtracts 595. The net invested is 415. The symbol is the grouping key, and the
            // name is used when the symbol is blank.
            case "investments":
                // Net invested, at cost: what went into the account net
                // of what came back out.
                foreach (var (ticker, amount, count) in db.GetAssetTransactions(scope)
                    .GroupBy(t => string.IsNullOrWhiteSpace(t.Symbol) ? t.Name : t.Symbol, StringComparer.OrdinalIgnoreCase)
                    .Select(g => (Key: g.Key, Sum: g.Sum(t => t.Action == "Sell" ? -(t.GrossValue - t.Fees) : (t.GrossValue + t.Fees)), Count: g.Count()))
                    .Where(x => x.Sum != 0)
                    .OrderByDescending(x => x.Sum))
                    yield return new StatementLine(Label(ticker), amount, $"net invested over {count} trade{(count == 1 ? "" : "s")}, at cost");
                yield break;

            case "physical":
                // Assets with no retail price, or a price of zero or less, are left off rather
                // than shown at zero.
                foreach (var a in db.GetPhysicalAssets(scope).Where(a => a.RetailPrice > 0).OrderByDescending(a => a.RetailPrice))
                    yield return new StatementLine(Label(a.Name), a.RetailPrice, "at retail price, as entered");
                yield break;
        }
    }
}
