using CynoVo.Data;

namespace CynoVo.Services;

/// <summary>Spending and income aggregations.</summary>
public static class SpendingAnalytics
{
    /// <summary>
    /// Spending by top-level category for a scope over a date range. Items
    /// with a custom category are counted under the root of that category's
    /// subtree.
    /// </summary>
    public static Dictionary<string, decimal> CategorySpending(
        Db db, string scope, DateTime start, DateTime end)
    {
        // Categories are looked up in the tree so a custom category can be rolled up to the root
        // of its subtree.
        var tree = TagTree.Index(db.GetDefs("ItemCategories"));
        // Case-insensitive keys, so "food" and "Food" are added into one total.
        var map = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        void Add(string category, decimal amount)
        {
            // Zero amounts are skipped so a category that only ever saw zeros never appears in the
            // result.
            if (amount == 0) return;
            map[category] = map.GetValueOrDefault(category) + amount;
        }

        foreach (var r in db.GetReceipts(start, end))
        {
            // A receipt with no items can only be attributed by its own scope and total, so it all
            // lands in "Uncategorised".
            if (r.Items.Count == 0) // receipts without items
            {
                if (r.Scope == scope) Add("Uncategorised", r.Total);
                continue;
            }
            foreach (var it in r.Items)
            {
                // An item's own scope overrides the receipt's; an empty item scope inherits the
                // receipt's.
                if ((string.IsNullOrEmpty(it.Scope) ? r.Scope : it.Scope) != scope) continue;

                string? category;
                // Falls back to the item's plain category when the custom id has no root in the
                // tree.
                if (it.CustomCategoryId is { } id)
                    category = TagTree.Root(id, tree)?.Name ?? it.Category;
                else category = it.Category;

                // Blank or missing categories are grouped under "Other", distinct from
                // "Uncategorised".
                Add(string.IsNullOrWhiteSpace(category) ? "Other" : category, it.LineTotal);
            }
        }

        return map;
    }

    /// <summary>
    /// Uses receipt totals, so it can differ from the sum of CategorySpending when items carry a
    /// different scope than their receipt.
    /// </summary>
    public static decimal TotalSpending(Db db, string scope, DateTime start, DateTime end) =>
        db.GetReceipts(start, end).Where(r => r.Scope == scope).Sum(r => r.Total);

    public static decimal TotalIncome(Db db, string scope, DateTime start, DateTime end) =>
        db.GetIncomes(start, end).Where(i => i.Scope == scope).Sum(i => i.Net);

    public static List<string> CategoryNames(Db db)
    {
        var defs = db.GetDefs("ItemCategories");
        var names = defs.Where(d => d.ParentId == null).Select(d => d.Name).ToList();
        // With no parentless definitions, every definition name is listed instead.
        if (names.Count == 0) names = defs.Select(d => d.Name).ToList();
        names.Sort(StringComparer.OrdinalIgnoreCase);
        // "Uncategorised" is always present and, when added here, comes last rather than in sorted
        // order.
        if (!names.Contains("Uncategorised")) names.Add("Uncategorised");
        return names;
    }
}
