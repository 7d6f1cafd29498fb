using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Works out which of your categories a shop belongs in, and it gets stronger each time you
/// correct it.
///
/// Several things feed it, in order of trust. What you have taught it wins every time — a
/// person knows whether their Target run was a food shop or homewares. What the bank said,
/// when the feed carries a category. What the shop's own name gives away, which is a lookup
/// you ship rather than one you build. And, last, the items on the receipt.
/// </summary>
public static class MerchantCategorizer
{
    /// <summary>
    /// The fixed list of category names. Every value produced by Knowledge, FromIndustry, FromItems
    /// and FromProviderCategory is one of these strings, so a renamed category has to be renamed in
    /// all of them.
    /// </summary>
    public static readonly string[] Categories =
    [
        "Dining", "Groceries", "Fuel", "Transportation", "Travel", "Clothing",
        "Home & Hardware", "Electronics", "Healthcare", "Pharmacy", "Personal Care",
        "Entertainment", "Software & Subscriptions", "Utilities", "Insurance", "Education",
        "Pets", "Kids", "Gifts", "Charity", "Office Supplies", "General Merchandise",
        "Fees & Interest", "Income"
    ];

    /// <summary>
    /// Shops by name. Order within a category does not matter, and a shop matches if its
    /// name *contains* one of these — so "MCDONALD" catches "MCDONALDS D1234 ATLANTA GA".
    /// Keep keywords specific: "TARGET" would also fire on "TARGETED MARKETING LLC".
    /// </summary>
    private static readonly (string Category, string[] Names)[] Knowledge =
    [
        ("Dining", new[] {
            "ZAXBY", "CHICK FIL A", "CHICKFILA", "MCDONALD", "BURGER KING", "WENDY", "TACO BELL",
            "KFC", "POPEYES", "SUBWAY", "CHIPOTLE", "PANERA", "OLIVE GARDEN", "APPLEBEE", "CHILIS",
            "TGI FRIDAY", "OUTBACK", "TEXAS ROADHOUSE", "LONGHORN", "CRACKER BARREL", "IHOP",
            "DENNY", "WAFFLE HOUSE", "DOMINO", "PIZZA HUT", "PAPA JOHN", "LITTLE CAESAR",
            "FIVE GUYS", "SHAKE SHACK", "IN N OUT", "WHATABURGER", "JIMMY JOHN", "ARBY", "SONIC DRIVE",
            "DAIRY QUEEN", "HARDEE", "CARLS JR", "JACK IN THE BOX", "DEL TACO", "PANDA EXPRESS",
            "RAISING CANE", "BOJANGLES", "COOK OUT", "CULVER", "PORTILLO", "WINGSTOP", "BUFFALO WILD",
            "RED LOBSTER", "RED ROBIN", "CHEESECAKE FACTORY", "PF CHANG", "FIREHOUSE SUBS",
            "JERSEY MIKE", "POTBELLY", "QDOBA", "MOES SOUTHWEST", "NOODLES", "SWEETGREEN", "CAVA",
            "DOORDASH", "UBER EATS", "GRUBHUB", "POSTMATES", "SEAMLESS", "STARBUCKS", "DUNKIN",
            "PEETS", "CARIBOU COFFEE", "TIM HORTON", "RESTAURANT", "GRILL", "DINER", "BISTRO",
            "CAFE", "TAVERN", "BREWERY", "PIZZERIA", "STEAKHOUSE", "SUSHI", "TAQUERIA", "BARBECUE",
            "EATERY", "COFFEE", "BAKERY CAFE"
        }),
        ("Groceries", new[] {
            "TRADER JOE", "WHOLE FOODS", "ALDI", "LIDL", "SPROUTS", "WEGMANS", "PUBLIX",
            "KROGER", "FOOD LION", "HARRIS TEETER", "WINN DIXIE", "INGLES", "PIGGLY WIGGLY",
            "SAFEWAY", "VONS", "RALPHS", "FRED MEYER", "KING SOOPERS", "HY VEE", "HEB",
            "STOP AND SHOP", "SHOPRITE", "GIANT EAGLE", "ACME MARKET", "MEIJER", "INSTACART",
            "GROCERY", "SUPERMARKET", "FARMERS MARKET", "BUTCHER"
        }),
        ("Fuel", new[] {
            "SHELL OIL", "SHELL SERVICE", "EXXON", "MOBIL", "CHEVRON", "TEXACO", "SUNOCO", "CITGO",
            "MARATHON PETRO", "SPEEDWAY", "WAWA", "QUIKTRIP", "RACETRAC", "CIRCLE K", "PILOT TRAVEL",
            "LOVES TRAVEL", "BUC EE", "SHEETZ", "CASEYS GENERAL", "VALERO", "PHILLIPS 66", "ARCO",
            "GAS STATION", "FUEL"
        }),
        ("Transportation", new[] {
            "UBER", "LYFT", "TRANSIT AUTH", "METRO TRANSIT", "PARKING", "TOLL", "EZPASS", "AMTRAK",
            "GREYHOUND", "ZIPCAR", "TURO", "HERTZ", "AVIS", "ENTERPRISE RENT", "BUDGET RENT",
            "NATIONAL CAR", "DISCOUNT TIRE", "JIFFY LUBE", "VALVOLINE", "AUTOZONE", "OREILLY AUTO",
            "ADVANCE AUTO", "NAPA AUTO", "MIDAS", "FIRESTONE", "PEP BOYS", "CAR WASH", "DMV"
        }),
        ("Travel", new[] {
            "DELTA AIR", "UNITED AIRLINES", "AMERICAN AIRLINES", "SOUTHWEST AIR", "JETBLUE", "ALASKA AIR",
            "SPIRIT AIR", "FRONTIER AIR", "MARRIOTT", "HILTON", "HYATT", "HOLIDAY INN", "HAMPTON INN",
            "BEST WESTERN", "MOTEL 6", "AIRBNB", "VRBO", "EXPEDIA", "BOOKING COM", "PRICELINE",
            "TRIPADVISOR", "CARNIVAL CRUISE", "ROYAL CARIBBEAN", "HOTEL", "AIRLINE", "AIRPORT"
        }),
        ("Clothing", new[] {
            "JC PENNEY", "JCPENNEY", "JCP", "MACY", "NORDSTROM", "KOHL", "DILLARD", "BELK", "TJ MAXX",
            "TJMAXX", "MARSHALLS", "ROSS STORE", "ROSS DRESS", "BURLINGTON", "OLD NAVY", "BANANA REPUBLIC",
            "J CREW", "H AND M", "ZARA", "UNIQLO", "FOREVER 21", "AMERICAN EAGLE", "AEROPOSTALE",
            "ABERCROMBIE", "HOLLISTER", "LANE BRYANT", "TORRID", "VICTORIAS SECRET", "FOOT LOCKER",
            "FINISH LINE", "DSW", "SHOE CARNIVAL", "NIKE", "ADIDAS", "UNDER ARMOUR", "LULULEMON",
            "ATHLETA", "CARHARTT", "LEVI", "MENS WEARHOUSE", "CHICOS", "ANN TAYLOR", "TALBOTS",
            "SHEIN", "POSHMARK", "THREDUP", "PLATOS CLOSET", "CLOTHING", "APPAREL", "OUTFITTERS",
            "BOUTIQUE"
        }),
        ("Home & Hardware", new[] {
            "HOME DEPOT", "LOWES", "ACE HARDWARE", "MENARDS", "TRACTOR SUPPLY", "HARBOR FREIGHT",
            "SHERWIN WILLIAMS", "IKEA", "WAYFAIR", "HOMEGOODS", "BED BATH", "POTTERY BARN",
            "WILLIAMS SONOMA", "CRATE AND BARREL", "WEST ELM", "ASHLEY FURNITURE", "ROOMS TO GO",
            "LA Z BOY", "AT HOME", "CONTAINER STORE", "FLOOR AND DECOR", "HARDWARE", "FURNITURE",
            "LUMBER"
        }),
        ("Electronics", new[] {
            "BEST BUY", "APPLE STORE", "MICRO CENTER", "NEWEGG", "B AND H PHOTO", "GAMESTOP",
            "ADORAMA", "ELECTRONICS"
        }),
        ("Pharmacy", new[] {
            "CVS", "WALGREEN", "RITE AID", "DUANE READE", "GOODRX", "PHARMACY", "DRUG STORE"
        }),
        ("Healthcare", new[] {
            "QUEST DIAGNOSTIC", "LABCORP", "URGENT CARE", "HOSPITAL", "CLINIC", "DENTAL", "DENTIST",
            "ORTHODON", "OPTOMETR", "VISION CENTER", "MEDICAL", "PHYSICIAN", "PEDIATRIC", "DERMATOLOG",
            "FAMILY PRACTICE", "HEALTH CENTER"
        }),
        ("Personal Care", new[] {
            "ULTA", "SEPHORA", "BATH AND BODY", "SALLY BEAUTY", "GREAT CLIPS", "SPORT CLIPS", "SUPERCUTS",
            "PLANET FITNESS", "LA FITNESS", "GOLDS GYM", "ANYTIME FITNESS", "ORANGETHEORY", "CROSSFIT",
            "EQUINOX", "PELOTON", "SALON", "BARBER", "NAIL", "MASSAGE", "SPA", "GYM", "FITNESS"
        }),
        ("Entertainment", new[] {
            "NETFLIX", "HULU", "DISNEY PLUS", "DISNEYPLUS", "HBO", "PARAMOUNT PLUS", "PEACOCK",
            "SPOTIFY", "APPLE MUSIC", "PANDORA MEDIA", "YOUTUBE PREMIUM", "AMC THEATRE",
            "REGAL CINEMA", "CINEMARK", "FANDANGO", "TICKETMASTER", "STUBHUB", "LIVE NATION",
            "STEAMGAMES", "STEAM GAMES", "PLAYSTATION", "XBOX", "NINTENDO", "TWITCH", "PATREON",
            "AUDIBLE", "BARNES AND NOBLE", "TOPGOLF", "DAVE AND BUSTER", "SIX FLAGS", "UNIVERSAL STUDIOS",
            "CINEMA", "THEATRE", "THEATER", "BOWLING"
        }),
        ("Software & Subscriptions", new[] {
            "ADOBE", "MICROSOFT", "GOOGLE STORAGE", "GOOGLE ONE", "DROPBOX", "ICLOUD", "NOTION", "SLACK",
            "ZOOM VIDEO", "GITHUB", "OPENAI", "ANTHROPIC", "CANVA", "SQUARESPACE", "WIX COM", "GODADDY",
            "NAMECHEAP", "DIGITALOCEAN", "LINODE", "AWS", "AMAZON WEB SERVICES"
        }),
        ("Utilities", new[] {
            "DUKE ENERGY", "DOMINION ENERGY", "CON EDISON", "NATIONAL GRID", "GEORGIA POWER", "XCEL ENERGY",
            "AMEREN", "ENTERGY", "COMCAST", "XFINITY", "SPECTRUM", "AT AND T", "VERIZON", "T MOBILE",
            "COX COMMUNICATION", "CENTURYLINK", "GOOGLE FIBER", "STARLINK", "WASTE MANAGEMENT",
            "REPUBLIC SERVICES", "WATER DEPT", "SEWER", "ELECTRIC CO", "UTILITIES", "UTILITY"
        }),
        ("Insurance", new[] {
            "GEICO", "STATE FARM", "PROGRESSIVE", "ALLSTATE", "USAA", "NATIONWIDE", "LIBERTY MUTUAL",
            "FARMERS INS", "TRAVELERS INS", "AFLAC", "METLIFE", "BLUE CROSS", "ANTHEM", "AETNA",
            "CIGNA", "UNITEDHEALTH", "HUMANA", "KAISER", "INSURANCE"
        }),
        ("Education", new[] {
            "UNIVERSITY", "COLLEGE", "TUITION", "COURSERA", "UDEMY", "CHEGG", "PEARSON", "MCGRAW",
            "SCHOLASTIC", "SCHOOL"
        }),
        ("Pets", new[] { "PETCO", "PETSMART", "CHEWY", "BANFIELD", "VETERINAR", "PET SUPPLIES" }),
        ("Kids", new[] { "TOYS R US", "BUY BUY BABY", "CARTERS", "OSHKOSH", "DAYCARE", "CHILDCARE" }),
        ("Charity", new[] {
            "RED CROSS", "UNITED WAY", "SALVATION ARMY", "GOFUNDME", "CHARITY", "DONATION",
            "MINISTRIES", "CHURCH"
        }),
        ("Office Supplies", new[] { "STAPLES", "OFFICE DEPOT", "OFFICEMAX", "ULINE", "QUILL COM" }),
        ("Fees & Interest", new[] {
            "OVERDRAFT", "INTEREST CHARGE", "ANNUAL FEE", "LATE FEE", "ATM FEE", "SERVICE CHARGE",
            "FOREIGN TRANSACTION", "WIRE FEE", "NSF FEE", "FINANCE CHARGE"
        }),
        ("General Merchandise", new[] {
            "AMAZON", "AMZN", "WALMART", "TARGET", "COSTCO", "SAMS CLUB", "BJS WHOLESALE", "DOLLAR GENERAL",
            "DOLLAR TREE", "FAMILY DOLLAR", "FIVE BELOW", "BIG LOTS", "EBAY", "ETSY", "TEMU", "ALIEXPRESS"
        }),
    ];

    /// <summary>
    /// Every keyword paired with its category, longest keyword first, so "BAKERY CAFE" (11) is
    /// tried before "CAFE" (4), "UBER EATS" before "UBER", and "AMAZON WEB SERVICES" before
    /// "AMAZON". OrderByDescending is stable, so keywords of equal length keep their order in
    /// Knowledge.
    /// </summary>
    private static readonly (string Name, string Category)[] ByLength =
        Knowledge.SelectMany(entry => entry.Names.Select(name => (name, entry.Category)))
                 .OrderByDescending(pair => pair.name.Length)
                 .ToArray();

    private static readonly Dictionary<string, string> FromIndustry =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Supermarkets"]        = "General Merchandise",
            ["Groceries"]           = "Groceries",
            ["Hardware & Home"]     = "Home & Hardware",
            ["Pharmacy & Health"]   = "Pharmacy",
            ["Convenience & Fuel"]  = "Fuel",
            ["Discount & Dollar"]   = "General Merchandise",
            ["Electronics & Office"]= "Electronics",
            ["Auto Parts"]          = "Transportation",
        };

    private static readonly Dictionary<string, string> FromItems =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Food & Groceries"]  = "Groceries",
            ["Snacks & Drinks"]   = "Groceries",
            ["Health & Medicine"] = "Pharmacy",
            ["Toiletries"]        = "Personal Care",
            ["Clothing"]          = "Clothing",
            ["Hardware"]          = "Home & Hardware",
            ["Home"]              = "Home & Hardware",
            ["Garden"]            = "Home & Hardware",
            ["Office Supplies"]   = "Office Supplies",
            ["Toys"]              = "Kids",
            ["Electronics"]       = "Electronics",
        };

    // ------------------------------------------------------------------

    /// <summary>
    /// The best category for a shop this app has not necessarily seen before. Every
    /// argument beyond <paramref name="merchant"/> is a hint, and each is optional.
    /// </summary>
    public static CategorySuggestion Suggest(Db? db,
                                             string? merchant,
                                             string? providerCategory = null,
                                             IEnumerable<ReceiptItem>? items = null)
    {
        // Normalize pads its result with spaces, so input made only of punctuation or store
        // numbers comes back as "  " rather than empty. That is why the emptiness test trims
        // first.
        string name = Normalize(merchant);
        if (name.Trim().Length == 0) return CategorySuggestion.None;

        // 1. What the user has taught it about this shop.
        if (db != null && Learned(db, name) is { } taught)
            return new CategorySuggestion(taught, 1.0, $"You filed this shop under {taught} before.");

        // 2. Whatever the bank's own feed says it is.
        if (FromProviderCategory(providerCategory) is { } provided)
            return new CategorySuggestion(provided, 0.85, $"Your bank classified this as {providerCategory}.");

        // 3. The built-in shop names, longest first so the most specific one wins.
        foreach (var (keyword, category) in ByLength)
        {
            // An ordinal comparison works only because Normalize upper-cases the name. Every
            // keyword in Knowledge must therefore be upper case with no punctuation, or it will
            // never match.
            if (name.Contains(" " + keyword, StringComparison.Ordinal))
                return new CategorySuggestion(category, 0.8, $"{Pretty(keyword)} is usually {category.ToLowerInvariant()}.");
        }

        // 4. The chain catalogue.
        var chain = string.IsNullOrWhiteSpace(merchant) ? null : StoreCatalog.Match(merchant);
        // A chain whose industry has no entry in FromIndustry gives no suggestion, and the item
        // vote is tried next.
        if (chain != null && FromIndustry.TryGetValue(chain.Category, out var industry))
            return new CategorySuggestion(industry, 0.7, $"{chain.Name} is a {chain.Category.ToLowerInvariant()} store.");

        // 5. And only as a last resort, the receipt's line items as a whole — which for a big
        //    store means whichever aisle had the most money through it.
        if (FromLineItems(items) is { } fromReceipt)
            return new CategorySuggestion(fromReceipt, 0.55, "Worked out from the items on the receipt.");

        // CategorySuggestion.None is returned when no source has an opinion. Adopt then changes
        // nothing, because it requires HasValue.
        return CategorySuggestion.None;
    }

    /// <summary>
    /// Looks for a taught shop name that contains, or is contained in, this name. The longest such
    /// name wins; on a tie the first one seen is kept. Any database failure yields null, so the
    /// suggestion falls through to the weaker sources instead of throwing.
    /// </summary>
    private static string? Learned(Db db, string name)
    {
        Dictionary<string, string> taught;
        try { taught = db.GetMerchantCategories(); }
        catch { return null; }

        string? category = null;
        int best = 0;
        foreach (var (seen, filed) in taught)
        {
            // A padded empty key is "  " (length 2). Skipping lengths of 2 or less stops it, or a
            // one-letter name, from matching every shop.
            if (seen.Length <= 2) continue;
            if (!name.Contains(seen, StringComparison.OrdinalIgnoreCase) &&
                !seen.Contains(name, StringComparison.OrdinalIgnoreCase)) continue;

            if (seen.Length > best) { category = filed; best = seen.Length; }
        }
        return category;
    }

    /// <summary>
    /// Plaid-style categories arrive as "FOOD_AND_DRINK", "TRANSPORTATION_TAXIS_AND_RIDE_SHARES",
    /// "GENERAL_MERCHANDISE_SUPERSTORES" and so on. Map the hierarchy's head.
    /// </summary>
    private static string? FromProviderCategory(string? provider)
    {
        // Underscores become spaces so "FOOD_AND_DRINK" compares as "FOOD AND DRINK". Only whole
        // labels listed in the switch map; any other label returns null.
        string key = (provider ?? "").Replace('_', ' ').Trim();
        if (key.Length == 0) return null;

        return key.ToUpperInvariant() switch
        {
            "FOOD AND DRINK" or "RESTAURANTS" or "DINING" or "FAST FOOD" => "Dining",
            "GROCERIES" or "SUPERMARKETS"      => "Groceries",
            "GAS STATIONS" or "GAS"            => "Fuel",
            "TRANSPORTATION" or "TAXI" or "AUTOMOTIVE" => "Transportation",
            "TRAVEL" or "AIRLINES AND AVIATION SERVICES" or "LODGING" => "Travel",
            "CLOTHING" or "CLOTHING AND ACCESSORIES"  => "Clothing",
            "FURNITURE" or "HOME IMPROVEMENT"         => "Home & Hardware",
            "ELECTRONICS" or "COMPUTERS AND ELECTRONICS" => "Electronics",
            "HEALTHCARE" or "MEDICAL"                 => "Healthcare",
            "PHARMACIES" or "PHARMACY"                => "Pharmacy",
            "GYMS AND FITNESS CENTERS" or "PERSONAL CARE" => "Personal Care",
            "RECREATION" or "ENTERTAINMENT"           => "Entertainment",
            "UTILITIES" or "SERVICE" or "RENT AND UTILITIES" => "Utilities",
            "INSURANCE"                               => "Insurance",
            "EDUCATION"                               => "Education",
            "DONATIONS" or "CHARITY"                  => "Charity",
            "BANK FEES" or "INTEREST"                 => "Fees & Interest",
            "SHOPPING" or "GENERAL MERCHANDISE" or "SHOPS" => "General Merchandise",
            "TRANSFER IN" or "INCOME"                 => "Income",
            _ => null,
        };
    }

    /// <summary>
    /// Votes for a receipt's line items. Only used when the shop name gave nothing, and only
    /// when one of these is present — a receipt that reads nothing back has to wait for a human
    /// with a Save button rather than being confidently wrong here.
    /// </summary>
    private static string? FromLineItems(IEnumerable<ReceiptItem>? items)
    {
        if (items == null) return null;

        // Lines are grouped by their item category, ignoring case. Each group's weight is the sum
        // of absolute line totals, so refunds and discounts add to a group's weight rather than
        // cancelling it. Example: items of 30 and -5 in one group weigh 35.
        var votes = items.Where(i => !string.IsNullOrWhiteSpace(i.Category))
                         .GroupBy(i => i.Category!, StringComparer.OrdinalIgnoreCase)
                         .Select(g => (Category: g.Key, Spend: g.Sum(i => Math.Abs(i.LineTotal))))
                         .OrderByDescending(g => g.Spend)
                         .ToList();

        // Groups are tried from highest spend down. An item category with no mapping is skipped,
        // and the next heaviest mapped one wins. No items, or none with a category, gives null.
        foreach (var (itemCategory, _) in votes)
        {
            if (FromItems.TryGetValue(itemCategory, out var spending)) return spending;
        }
        return null;
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// The integration point. Call once after a receipt is built (scan, email, photo) with the
    /// line items attached. An empty category is filled in, and an existing one is replaced only
    /// by a category the user taught for this shop.
    /// </summary>
    /// <returns>The suggestion, so the caller can show "why did it pick this?" in the UI.</returns>
    public static CategorySuggestion Apply(Db db, Receipt receipt)
    {
        // Receipts carry no bank category, so suggestions for them come only from taught names,
        // shop keywords, the chain catalogue or the items.
        var suggestion = Suggest(db, receipt.Store, items: receipt.Items);

        // Adopt writes to the receipt only when the slot is empty or the user's teaching disagrees
        // with it. A suggestion equal to the current category, ignoring case, leaves the object
        // untouched.
        if (Adopt(receipt.Category, suggestion))
            receipt.Category = suggestion.Category;

        return suggestion;
    }

    public static CategorySuggestion Apply(Db db, LedgerEntry entry)
    {
        // A blank Merchant falls back to the free-text Description.
        string shop = string.IsNullOrWhiteSpace(entry.Merchant) ? entry.Description : entry.Merchant;
        // The entry's own category is passed as the provider hint. A bank label already stored
        // there can therefore map to one of the app's categories. An existing app category that is
        // not in the provider switch is simply ignored as a hint.
        var suggestion = Suggest(db, shop, entry.Category);

        if (Adopt(entry.Category, suggestion))
            entry.Category = suggestion.Category;

        return suggestion;
    }

    /// <summary>Adopt a suggestion into an empty slot, or replace a category only when the
    /// suggestion is certain — that is, the user taught it.</summary>
    private static bool Adopt(string? existing, CategorySuggestion suggestion)
        => suggestion.HasValue && (string.IsNullOrWhiteSpace(existing)
               || (suggestion.Confidence >= 1.0
                   && !existing.Equals(suggestion.Category, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Remember that a shop belongs somewhere, so the next one categorises itself.
    /// Call it from the place that corrects a category.</summary>
    public static void Learn(Db db, string? merchant, string? category)
    {
        string name = Normalize(merchant);
        // The category is trimmed before storing so that later comparisons, which ignore case but
        // not spaces, match it.
        if (name.Length == 0 || string.IsNullOrWhiteSpace(category)) return;

        // Swallowing the exception keeps a failed write from propagating to the caller's save.
        try { db.SetMerchantCategory(name, category.Trim()); }
        catch { /* learning is best-effort; a failed insert must not fail the save */ }
    }

    // ------------------------------------------------------------------
    // Name normalisation
    // ------------------------------------------------------------------

    /// <summary>
    /// Uppercase, strip card-processor prefixes like "SQ *" and "TST*", drop numeric-only words
    /// (store numbers), and wrap in spaces so a short keyword cannot match inside a longer word.
    /// </summary>
    internal static string Normalize(string? merchant)
    {
        string name = (merchant ?? "").ToUpperInvariant();
        if (name.Length == 0) return "";

        string[] prefixes = { "SQ *", "SQ*", "TST*", "PY *", "PY*", "PP*", "PAYPAL *", "IN *", "POS " };
        // Prefixes are tested in list order against the shrinking name, so a name can lose more
        // than one of them when an earlier strip exposes a later prefix. Longer forms such as "SQ
        // *" sit before "SQ*" so the space is removed with the prefix.
        foreach (string prefix in prefixes)
            if (name.StartsWith(prefix, StringComparison.Ordinal))
                name = name[prefix.Length..];

        // Every character that is not a letter or digit becomes a space, so "CHICK-FIL-A" reads as
        // "CHICK FIL A" and "MCDONALD'S" as "MCDONALD S". Keywords are written in that form.
        string cleaned = new string(name.Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray());
        // Only all-digit words of three or more characters are dropped. This removes store numbers
        // like "1234" but keeps "66", so "PHILLIPS 66" still matches. Example: "SQ *JOE'S CAFE
        // #1234" becomes " JOE S CAFE ".
        var words = cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                           .Where(w => w.Length < 3 || !w.All(char.IsDigit));
        // The surrounding spaces are part of the stored key. Learn saves this padded form and
        // Learned compares against the same form, so both must keep calling Normalize.
        return " " + string.Join(" ", words) + " ";
    }

    private static string Pretty(string fragment)
    {
        // Words longer than three letters are title-cased and shorter ones stay upper case. For
        // example, "BURGER KING" becomes "Burger King" and "KFC" stays "KFC".
        var words = fragment.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                            .Select(w => w.Length > 3 ? char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant() : w);
        return string.Join(" ", words);
    }
}
