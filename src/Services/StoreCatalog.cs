using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoVo.Services;

/// <summary>A real retail store/chain this app can attribute spend to, with the
/// brand logo served for its web domain.</summary>
public record StoreChain(string Name, string Category, string Domain, string[] Aliases)
{
    /// <summary>
    /// Domain is inserted as-is, so it must be a bare host such as "walmart.com", with no scheme or
    /// path.
    /// </summary>
    public string LogoUrl => $"https://logo.clearbit.com/{Domain}";
}

/// <summary>Broad store categories, each with the OpenStreetMap (Overpass) tag clause
/// that selects its shops and whether the category is on by default.</summary>
public record StoreCategory(string Name, string Icon, string OverpassClause, bool DefaultOn);

/// <summary>
/// A searchable catalog of major US retail chains, each with its brand logo and
/// store category, used to match merchant names and suggest stores.
/// </summary>
public static class StoreCatalog
{
    /// <summary>The store category chips, each with the OSM tags that select its shops.</summary>
    public static readonly StoreCategory[] Categories =
    {
        new("Supermarkets",     "🛒", "[\"shop\"~\"supermarket|department_store|wholesale\"]", DefaultOn: true),
        new("Groceries",        "🥕", "[\"shop\"~\"grocery|greengrocer|health_food|farm|butcher|bakery\"]", DefaultOn: true),
        new("Hardware & Home",  "🔨", "[\"shop\"~\"doityourself|hardware|garden_centre|country_store|trade|paint\"]", false),
        new("Pharmacy & Health","💊", "[\"amenity\"=\"pharmacy\"]", false),
        new("Convenience & Fuel","⛽","[\"shop\"=\"convenience\"]", false),
        new("Discount & Dollar","💲", "[\"shop\"~\"variety_store|discount\"]", false),
        new("Electronics & Office","💻","[\"shop\"~\"electronics|stationery|office_supplies|computer\"]", false),
        new("Auto Parts",       "🚗", "[\"shop\"~\"car_parts|car_repair|tyres\"]", false)
    };

    /// <summary>US-market retail chains.</summary>
    public static readonly StoreChain[] Chains =
    {
        // ---- Supermarkets ----
        new("Walmart", "Supermarkets", "walmart.com", new[] { "walmart", "wal-mart", "wal mart", "wal*mart" }),
        new("Target", "Supermarkets", "target.com", new[] { "target" }),
        new("Publix", "Supermarkets", "publix.com", new[] { "publix" }),
        new("Kroger", "Supermarkets", "kroger.com", new[] { "kroger" }),
        new("Costco", "Supermarkets", "costco.com", new[] { "costco" }),
        new("Sam's Club", "Supermarkets", "samsclub.com", new[] { "sams club", "sam's club", "sam s club" }),
        new("Food Lion", "Supermarkets", "foodlion.com", new[] { "food lion" }),
        new("Harris Teeter", "Supermarkets", "harristeeter.com", new[] { "harris teeter" }),
        new("Winn-Dixie", "Supermarkets", "winndixie.com", new[] { "winn-dixie", "winn dixie" }),
        new("Ingles", "Supermarkets", "ingles-markets.com", new[] { "ingles" }),
        new("Piggly Wiggly", "Supermarkets", "pigglywiggly.com", new[] { "piggly wiggly", "piggly" }),
        new("Meijer", "Supermarkets", "meijer.com", new[] { "meijer" }),
        new("Safeway", "Supermarkets", "safeway.com", new[] { "safeway" }),
        new("Albertsons", "Supermarkets", "albertsons.com", new[] { "albertsons" }),
        new("H-E-B", "Supermarkets", "heb.com", new[] { "heb", "h-e-b" }),
        new("Wegmans", "Supermarkets", "wegmans.com", new[] { "wegmans" }),
        new("Giant", "Supermarkets", "giantfood.com", new[] { "giant food", "giant" }),
        new("Stop & Shop", "Supermarkets", "stopandshop.com", new[] { "stop & shop", "stop and shop" }),
        new("ShopRite", "Supermarkets", "shoprite.com", new[] { "shoprite", "shop rite" }),
        new("Hannaford", "Supermarkets", "hannaford.com", new[] { "hannaford" }),
        new("Vons", "Supermarkets", "vons.com", new[] { "vons" }),

        // ---- Groceries (smaller / specialty) ----
        new("Aldi", "Groceries", "aldi.us", new[] { "aldi" }),
        new("Lidl", "Groceries", "lidl.com", new[] { "lidl" }),
        new("Lowes Foods", "Groceries", "lowesfoods.com", new[] { "lowes foods", "lowe's foods", "lowes food" }),
        new("Trader Joe's", "Groceries", "traderjoes.com", new[] { "trader joe", "trader joes", "trader joe's" }),
        new("Whole Foods", "Groceries", "wholefoodsmarket.com", new[] { "whole foods" }),
        new("Sprouts", "Groceries", "sprouts.com", new[] { "sprouts" }),
        new("Save A Lot", "Groceries", "savealot.com", new[] { "save a lot", "save-a-lot" }),
        new("The Fresh Market", "Groceries", "thefreshmarket.com", new[] { "fresh market" }),

        // ---- Hardware & Home ----
        new("The Home Depot", "Hardware & Home", "homedepot.com", new[] { "home depot", "homedepot" }),
        new("Lowe's", "Hardware & Home", "lowes.com", new[] { "lowes", "lowe's" }),
        new("Tractor Supply", "Hardware & Home", "tractorsupply.com", new[] { "tractor supply" }),
        new("Ace Hardware", "Hardware & Home", "acehardware.com", new[] { "ace hardware" }),
        new("Harbor Freight", "Hardware & Home", "harborfreight.com", new[] { "harbor freight" }),

        // ---- Pharmacy & Health ----
        new("CVS", "Pharmacy & Health", "cvs.com", new[] { "cvs" }),
        new("Walgreens", "Pharmacy & Health", "walgreens.com", new[] { "walgreens", "walgreen" }),
        new("Rite Aid", "Pharmacy & Health", "riteaid.com", new[] { "rite aid", "riteaid" }),

        // ---- Convenience & Fuel ----
        new("7-Eleven", "Convenience & Fuel", "7-eleven.com", new[] { "7-eleven", "7 eleven", "seven eleven" }),
        new("Circle K", "Convenience & Fuel", "circlek.com", new[] { "circle k" }),
        new("QuikTrip", "Convenience & Fuel", "quiktrip.com", new[] { "quiktrip", "quik trip", "qt" }),
        new("Speedway", "Convenience & Fuel", "speedway.com", new[] { "speedway" }),
        new("Sheetz", "Convenience & Fuel", "sheetz.com", new[] { "sheetz" }),
        new("Wawa", "Convenience & Fuel", "wawa.com", new[] { "wawa" }),

        // ---- Discount & Dollar ----
        new("Dollar General", "Discount & Dollar", "dollargeneral.com", new[] { "dollar general" }),
        new("Dollar Tree", "Discount & Dollar", "dollartree.com", new[] { "dollar tree" }),
        new("Family Dollar", "Discount & Dollar", "familydollar.com", new[] { "family dollar" }),
        new("Big Lots", "Discount & Dollar", "biglots.com", new[] { "big lots" }),

        // ---- Electronics & Office ----
        new("Best Buy", "Electronics & Office", "bestbuy.com", new[] { "best buy", "bestbuy" }),
        new("Staples", "Electronics & Office", "staples.com", new[] { "staples" }),
        new("Office Depot", "Electronics & Office", "officedepot.com", new[] { "office depot" }),

        // ---- Auto Parts ----
        new("AutoZone", "Auto Parts", "autozone.com", new[] { "autozone", "auto zone" }),
        new("Advance Auto Parts", "Auto Parts", "advanceautoparts.com", new[] { "advance auto" }),
        new("O'Reilly Auto Parts", "Auto Parts", "oreillyauto.com", new[] { "oreilly", "o'reilly" }),
    };

    /// <summary>
    /// Aliases are compared as stored, so they must already be lower case with straight
    /// apostrophes. This maps the typographic apostrophe so "Trader Joe’s" meets "trader joe's". A
    /// null argument throws here.
    /// </summary>
    static string Norm(string s) => s.ToLowerInvariant().Replace("’", "'").Trim();

    /// <summary>The chain a merchant/brand name belongs to, or null. The text matches when
    /// it contains an alias, is contained in one, or is one edit away from one.</summary>
    public static StoreChain Match(string text)
    {
        var t = Norm(text);
        // This guards the contains-checks below: an empty string is contained in every alias, so
        // blank text would otherwise match the first chain, Walmart.
        if (t.Length < 2) return null;
        // The first chain in array order with a hit wins, so order matters: "lowes foods" reaches
        // Lowes Foods only because it sits before Lowe's, whose alias "lowes" it also contains.
        foreach (var c in Chains)
            foreach (var a in c.Aliases)
                if (t.Contains(a) || a.Contains(t) || Close(t, a)) return c;
        return null;
    }

    /// <summary>Store suggestions for a partial typed query — exact, then prefix, then
    /// substring, then close matches, ties by name. "targ" offers Target.</summary>
    public static List<StoreChain> Suggest(string typed, int max = 6)
    {
        var t = Norm(typed);
        // This is the same guard as in Match. An empty query would prefix-match every alias at 80.
        if (t.Length < 2) return new List<StoreChain>();
        return Chains
            .Select(c => (store: c, score: Score(c, t)))
            .Where(x => x.score > 0)
            .OrderByDescending(x => x.score)
            .ThenBy(x => x.store.Name)
            .Take(max)
            .Select(x => x.store)
            .ToList();
    }

    /// <summary>
    /// Returns the best tier over all aliases plus the normalised display name. A score of 0 means
    /// no match and is filtered out by Suggest. "targ" scores 80 as a prefix of "target"; "walmrt"
    /// scores 30, one edit from "walmart".
    /// </summary>
    internal static int Score(StoreChain c, string t)
    {
        int best = 0;
        // Including the name lets a query such as "the h" reach The Home Depot, though no alias
        // starts that way.
        foreach (var a in c.Aliases.Append(Norm(c.Name)))
        {
            // Math.Max lets a tier only raise the score, so alias order never changes the result.
            if (a == t) best = Math.Max(best, 100);
            else if (a.StartsWith(t)) best = Math.Max(best, 80);
            else if (a.Contains(t)) best = Math.Max(best, 50);
            else if (Close(t, a)) best = Math.Max(best, 30);
        }
        return best;
    }

    // Levenshtein distance ≤ 1, gated to a 4+ char needle so a 3-letter brand never
    // catches an unrelated short word.
    static bool Close(string a, string b)
    {
        // Lengths two or more apart can never be within one edit. The four-character gate checks
        // only the first argument, which callers pass as the typed or merchant text.
        if (Math.Abs(a.Length - b.Length) > 1 || a.Length < 4) return false;
        int i = 0, j = 0, edits = 0;
        while (i < a.Length && j < b.Length)
        {
            if (a[i] == b[j]) { i++; j++; continue; }
            if (++edits > 1) return false;
            // On a mismatch, skip a character in the longer string (an insertion or deletion), or
            // in both when the lengths are equal (a substitution). A swapped pair, as in "kroegr"
            // against "kroger", therefore costs two edits and fails.
            if (a.Length > b.Length) i++;
            else if (b.Length > a.Length) j++;
            else { i++; j++; }
        }
        // Characters left unread in either string each count as an edit. For "costc" against
        // "costco" the loop ends with one "o" unread, giving 1.
        edits += (a.Length - i) + (b.Length - j);
        return edits <= 1;
    }

    /// <summary>
    /// Returns null when no chain matches, including for text under two characters.
    /// </summary>
    public static string LogoUrl(string brandOrName) => Match(brandOrName)?.LogoUrl;

    /// <summary>The store category a merchant/brand belongs to.</summary>
    public static string CategoryOf(string brandOrName) => Match(brandOrName)?.Category ?? "Other";

    /// <summary>Every known chain within a store category.</summary>
    public static IEnumerable<StoreChain> ChainsIn(string category) => Chains.Where(c => c.Category == category);
}
