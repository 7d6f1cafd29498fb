/*
 * Maps free-form merchant text to a fixed list of store chains, and derives a logo URL and a
 * category lane from the matched chain. Text is normalised by Norm, then Match walks Chains in
 * declaration order and returns the first chain whose alias contains the text, is contained in it,
 * or is one edit away from it. LogoUrl and CategoryOf both go through Match. Suggest instead
 * scores every chain through Score and returns the best few, so it ranks rather than stopping at
 * the first hit. Categories and Chains are static readonly fields shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoVo.Services;

/// <summary>
/// Chain catalog: aliases that map noisy receipt/description text to a canonical chain, plus
/// official domains used for logos.
/// </summary>
public static class StoreCatalog
{
    /// <summary>
    /// Lowercases with the invariant culture, turns the typographic right single quote into a plain
    /// apostrophe so "Lowe’s" and "Lowe's" compare equal, and trims outer whitespace. Inner spacing
    /// is left as is, which is why chains carry separate spaced and unspaced aliases.
    /// </summary>
    private static string Norm(string s) => s.ToLowerInvariant().Replace("’", "'").Trim();

    /// <summary>Returns the chain matching the merchant text, or null.</summary>
    public static StoreChain? Match(string? text)
    {
        // Aliases are compared as stored, so they must already be in the lowercase,
        // straight-apostrophe form that Norm produces.
        var t = Norm(text);
        // Below two characters the alias-contains-text test would hit almost any chain; for
        // example, "a" is inside "walmart".
        if (t.Length < 2) return null;
        // The first hit wins, so Chains order decides overlaps: "lowes foods #12" contains "lowes
        // foods" and stops at Lowes Foods before reaching Lowe's, whose "lowes" alias would also
        // match.
        foreach (var c in Chains)
            foreach (var a in c.Aliases)
                if (t.Contains(a) || a.Contains(t) || Close(t, a))
                    return c;
        return null;
    }

    /// <summary>
    /// Ranked "did you mean" matches for the merchant box. Tiered so what the user typed
    /// decides the order: exact alias → prefix → an alias CONTAINING what was typed →
    /// one-typo closeness, last. The 2-char floor gates keystrokes that could never match.
    /// </summary>
    public static List<StoreChain> Suggest(string? typed, int max = 6)
    {
        var t = Norm(typed);
        // Returns an empty list rather than null below the same two-character floor that Match
        // uses.
        if (t.Length < 2) return new List<StoreChain>();
        // Every chain is scored and zero scores are dropped. The rest are sorted highest score
        // first, with equal scores ordered by name, and at most max are kept; typing "lowes" puts
        // Lowe's (exact alias, 100) ahead of Lowes Foods (prefix, 80).
        return Chains.Select(c => (c, s: Score(c, t))).Where(x => x.s > 0)
            .OrderByDescending(x => x.s).ThenBy(x => x.c.Name).Take(max).Select(x => x.c).ToList();
    }

    /// <summary>One-typo closeness for catching transposed letters ("waalmart" → Walmart).</summary>
    private static bool Close(string a, string b)
    {
        // Accepts at most one insertion, deletion or substitution between the strings. The
        // length-gap check and the four-character floor on a reject anything else early, and
        // together they mean a two-letter alias such as "qt" can never fuzzy-match.
        if (Math.Abs(a.Length - b.Length) > 1 || a.Length < 4) return false;
        int i = 0, j = 0, diff = 0;
        while (i < a.Length && j < b.Length)
        {
            if (a[i] == b[j]) { i++; j++; continue; }
            // A second mismatch ends the scan at once, so the cost stays linear in the string
            // length.
            if (++diff > 1) return false;
            // On a mismatch, the cursor in the longer string skips one character as an inserted
            // letter, while equal lengths step both cursors as a substitution. For "waalmart" vs
            // "walmart", the strings mismatch at index 2, the extra "a" in a is skipped, and the
            // rest matches to the end with diff 1.
            if (a.Length > b.Length) i++;
            else if (b.Length > a.Length) j++;
            else { i++; j++; }
        }
        // Characters left unread after the loop count as further edits. For "walmartx" vs
        // "walmart", the loop ends with i at 7 of 8, j at 7 of 7 and diff 0, giving 0 + 1 + 0 = 1
        // and a match.
        return diff + (a.Length - i) + (b.Length - j) <= 1;
    }

    /// <summary>Logo URL for a merchant name/brand line, when its chain is catalogued.</summary>
    public static string? LogoUrl(string brandOrName) => Match(brandOrName)?.LogoUrl;

    /// <summary>Category lane for grouping merchants ("Walmart" → "Supermarkets").</summary>
    public static string CategoryOf(string brandOrName) => Match(brandOrName)?.Category ?? "Other";

    /// <summary>Catalogued chains in a category lane.</summary>
    public static IEnumerable<StoreChain> ChainsIn(string category) =>
        Chains.Where(c => c.Category == category);

    // ---------------- data ----------------

    public static readonly StoreCategory[] Categories =
    {
        new("Supermarkets", "🛒", "[\"shop\"~\"supermarket|department_store|wholesale\"]", true),
        new("Groceries", "🥕", "[\"shop\"~\"grocery|greengrocer|health_food|farm|butcher|bakery\"]", true),
        new("Hardware & Home", "🔨", "[\"shop\"~\"doityourself|hardware|garden_centre|country_store|trade|paint\"]", false),
        new("Pharmacy & Health", "💊", "[\"amenity\"=\"pharmacy\"]", false),
        new("Convenience & Fuel", "⛽", "[\"shop\"=\"convenience\"]", false),
        new("Discount & Dollar", "💲", "[\"shop\"~\"variety_store|discount\"]", false),
        new("Electronics & Office", "💻", "[\"shop\"~\"electronics|stationery|office_supplies|computer\"]", false),
        new("Auto Parts", "🚗", "[\"shop\"~\"car_parts|car_repair|tyres\"]", false),
    };

    /// <summary>
    /// Order matters for Match, since the first chain with a matching alias wins. Each entry gives
    /// the name, category lane, official domain and then its aliases. ChainsIn compares the lane
    /// with ==, so the text must equal a Categories name exactly.
    /// </summary>
    public static readonly StoreChain[] Chains =
    {
        new("Walmart", "Supermarkets", "walmart.com", "walmart", "wal-mart", "wal mart", "wal*mart"),
        new("Target", "Supermarkets", "target.com", "target"),
        new("Publix", "Supermarkets", "publix.com", "publix"),
        new("Kroger", "Supermarkets", "kroger.com", "kroger"),
        new("Costco", "Supermarkets", "costco.com", "costco"),
        new("Sam's Club", "Supermarkets", "samsclub.com", "sams club", "sam's club", "sam s club"),
        new("Food Lion", "Supermarkets", "foodlion.com", "food lion"),
        new("Harris Teeter", "Supermarkets", "harristeeter.com", "harris teeter"),
        new("Winn-Dixie", "Supermarkets", "winndixie.com", "winn-dixie", "winn dixie"),
        new("Ingles", "Supermarkets", "ingles-markets.com", "ingles"),
        new("Piggly Wiggly", "Supermarkets", "pigglywiggly.com", "piggly wiggly", "piggly"),
        new("Meijer", "Supermarkets", "meijer.com", "meijer"),
        new("Safeway", "Supermarkets", "safeway.com", "safeway"),
        new("Albertsons", "Supermarkets", "albertsons.com", "albertsons"),
        new("H-E-B", "Supermarkets", "heb.com", "heb", "h-e-b"),
        new("Wegmans", "Supermarkets", "wegmans.com", "wegmans"),
        new("Giant", "Supermarkets", "giantfood.com", "giant food", "giant"),
        new("Stop & Shop", "Supermarkets", "stopandshop.com", "stop & shop", "stop and shop"),
        new("ShopRite", "Supermarkets", "shoprite.com", "shoprite", "shop rite"),
        new("Hannaford", "Supermarkets", "hannaford.com", "hannaford"),
        new("Vons", "Supermarkets", "vons.com", "vons"),

        new("Aldi", "Groceries", "aldi.us", "aldi"),
        new("Lidl", "Groceries", "lidl.com", "lidl"),
        new("Lowes Foods", "Groceries", "lowesfoods.com", "lowes foods", "lowe's foods", "lowes food"),
        new("Trader Joe's", "Groceries", "traderjoes.com", "trader joe", "trader joes", "trader joe's"),
        new("Whole Foods", "Groceries", "wholefoodsmarket.com", "whole foods"),
        new("Sprouts", "Groceries", "sprouts.com", "sprouts"),
        new("Save A Lot", "Groceries", "savealot.com", "save a lot", "save-a-lot"),
        new("The Fresh Market", "Groceries", "thefreshmarket.com", "fresh market"),

        new("The Home Depot", "Hardware & Home", "homedepot.com", "home depot", "homedepot"),
        new("Lowe's", "Hardware & Home", "lowes.com", "lowes", "lowe's"),
        new("Tractor Supply", "Hardware & Home", "tractorsupply.com", "tractor supply"),
        new("Ace Hardware", "Hardware & Home", "acehardware.com", "ace hardware"),
        new("Harbor Freight", "Hardware & Home", "harborfreight.com", "harbor freight"),

        new("CVS", "Pharmacy & Health", "cvs.com", "cvs"),
        new("Walgreens", "Pharmacy & Health", "walgreens.com", "walgreens", "walgreen"),
        new("Rite Aid", "Pharmacy & Health", "riteaid.com", "rite aid", "riteaid"),

        new("7-Eleven", "Convenience & Fuel", "7-eleven.com", "7-eleven", "7 eleven", "seven eleven"),
        new("Circle K", "Convenience & Fuel", "circlek.com", "circle k"),
        new("QuikTrip", "Convenience & Fuel", "quiktrip.com", "quiktrip", "quik trip", "qt"),
        new("Speedway", "Convenience & Fuel", "speedway.com", "speedway"),
        new("Sheetz", "Convenience & Fuel", "sheetz.com", "sheetz"),
        new("Wawa", "Convenience & Fuel", "wawa.com", "wawa"),

        new("Dollar General", "Discount & Dollar", "dollargeneral.com", "dollar general"),
        new("Dollar Tree", "Discount & Dollar", "dollartree.com", "dollar tree"),
        new("Family Dollar", "Discount & Dollar", "familydollar.com", "family dollar"),
        new("Big Lots", "Discount & Dollar", "biglots.com", "big lots"),

        new("Best Buy", "Electronics & Office", "bestbuy.com", "best buy", "bestbuy"),
        new("Staples", "Electronics & Office", "staples.com", "staples"),
        new("Office Depot", "Electronics & Office", "officedepot.com", "office depot"),

        new("AutoZone", "Auto Parts", "autozone.com", "autozone", "auto zone"),
        new("Advance Auto Parts", "Auto Parts", "advanceautoparts.com", "advance auto"),
        new("O'Reilly Auto Parts", "Auto Parts", "oreillyauto.com", "oreilly", "o'reilly"),
    };

    /// <summary>
    /// Gives a chain the best tier any of its aliases reaches against the normalised typed text t:
    /// 100 for exact, 80 for prefix, 50 for substring, 30 for within one edit, and 0 for none.
    /// </summary>
    private static int Score(StoreChain c, string t)
    {
        int s = 0;
        // The normalised chain name is added as one more alias, so "the home" prefix-matches "the
        // home depot" even though that chain's aliases start at "home depot".
        foreach (var a in c.Aliases.Append(Norm(c.Name)))
        {
            // The else-if chain gives each alias only its strongest tier, and Math.Max keeps the
            // best tier across aliases. Typed "giant" scores Giant 100 from its "giant" alias,
            // even though "giant food" alone would reach only 80.
            if (a == t) s = Math.Max(s, 100);
            else if (a.StartsWith(t)) s = Math.Max(s, 80);
            else if (a.Contains(t)) s = Math.Max(s, 50);
            else if (Close(t, a)) s = Math.Max(s, 30);
        }
        // Zero means no alias matched in any tier, and Suggest filters such chains out.
        return s;
    }
}
