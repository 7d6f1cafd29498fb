using System;
using System.Collections.Generic;

namespace CynoVo.Services;

/// <summary>
/// Maps user / bank category labels onto the CynoVo budget benchmark keys
/// (<see cref="SpendingBenchmarks"/>). Custom labels pass through when they already match
/// a benchmark key; unknown labels return null.
/// </summary>
public static class BenchmarkCategories
{
    /// <summary>
    /// Values must be keys known to SpendingBenchmarks. Unlike pass-through labels, they are
    /// returned without that check.
    /// </summary>
    private static readonly Dictionary<string, string> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Food & Groceries"] = "Food & Groceries",
        ["Snacks & Drinks"] = "Snacks & Drinks",
        ["Health & Medicine"] = "Healthcare",
        ["Toiletries"] = "Toiletries",
        ["Clothing"] = "Clothing",
        ["Hardware"] = "Hardware",
        ["Home"] = "Home",
        ["Garden"] = "Garden",
        ["Office Supplies"] = "Office Supplies",
        ["Toys"] = "Toys",
        ["Electronics"] = "Electronics",
        // Common bank / institution spellings
        ["Food And Drink"] = "Food",
        ["Food and Drink"] = "Food",
        ["Restaurants"] = "Food away from home",
        ["Dining"] = "Food away from home",
        ["Groceries"] = "Food & Groceries",
        ["Transportation"] = "Transportation",
        ["Travel"] = "Transportation",
        ["Gas"] = "Transportation",
        ["Automotive"] = "Transportation",
        ["Rent And Utilities"] = "Housing",
        ["Rent and Utilities"] = "Housing",
        ["Housing"] = "Housing",
        ["Utilities"] = "Housing",
        ["Mortgage"] = "Housing",
        ["Home Improvement"] = "Home",
        ["Medical"] = "Healthcare",
        ["Healthcare"] = "Healthcare",
        ["Entertainment"] = "Entertainment",
        ["Personal Care"] = "Toiletries",
        ["General Merchandise"] = "Home",
        ["Education"] = "Education",
        ["Charity"] = "Charity",
        ["Donations"] = "Charity",
        ["Insurance"] = "Insurance & pensions",
        ["Alcohol"] = "Alcohol",
    };

    /// <summary>Returns the benchmark category key, or null when no mapping applies.</summary>
    public static string? Normalize(string? raw)
    {
        // A null, empty or whitespace-only label gives null rather than an empty key.
        var t = (raw ?? "").Trim();
        if (t.Length == 0) return null;
        // Bank spellings are mapped first, so a label such as "Restaurants" becomes "Food away
        // from home" before any pass-through check. The dictionary ignores case, so the duplicate
        // "And"/"and" entries act as the same key.
        if (Map.TryGetValue(t, out var mapped)) return mapped;
        // A label with no mapping is returned as typed, trimmed, only when the benchmark set
        // recognises it. Otherwise the result is null, so callers must handle null.
        return SpendingBenchmarks.Knows(t) ? t : null;
    }
}
