namespace CynoVo.Services
{
    /// <summary>
    /// Guesses a category from a line item's name so the Categories and
    /// Items tabs can show where the money is going instead of an
    /// "(uncategorized)" wall. Keyword based and fully offline: the point
    /// is to decide Snacks from Hardware on receipts that never gave us
    /// the retailer's own category.
    ///
    /// Keywords are matched anywhere in the upper-cased name, which is
    /// padded with a space on each side so that keywords ending in a space
    /// only match at the end of a word.
    /// </summary>
    public static class Categorizer
    {
        /// <summary>The buckets, in the order the picker should show them.</summary>
        public static readonly string[] Categories =
        {
            "Food & Groceries", "Snacks & Drinks", "Health & Medicine",
            "Toiletries", "Clothing", "Hardware", "Home", "Garden",
            "Office Supplies", "Toys", "Electronics", "Other"
        };

        // Order matters: the first bucket with a matching keyword wins, so
        // "Gatorade" lands in Snacks rather than Food.
        private static readonly (string Category, string[] Words)[] Map =
        {
            ("Snacks & Drinks", new[] { "SODA", "COLA", "PEPSI", "COKE", "SPRITE", "CHIP", "CHIPS",
                "DORITO", "CANDY", "CHOC", "COOKIE", "SNACK", "GATORADE", "ENERGY DRINK", "REDBULL",
                "MONSTER", "JUICE", "WATER BTL", "PRETZEL", "POPCORN", "GUM", "BEER", "WINE", "LATTE", "COFFEE", "TEA" }),

            ("Food & Groceries", new[] { "MILK", "BREAD", "EGG", "CHEESE", "BUTTER", "YOGURT", "CHICKEN", "BEEF", "PORK",
                "FISH", "APPLE", "BANANA", "ORANGE", "GRAPE", "LETTUCE", "TOMATO", "ONION", "POTATO", "RICE",
                "PASTA", "CEREAL", "FLOUR", "SUGAR", "SALT", "MEAT", "PRODUCE", "BAKERY", "DELI", "FROZEN",
                "PIZZA", "SOUP", "BACON", "HAM", "TURKEY", "SALAD" }),

            ("Health & Medicine", new[] { "IBUPROFEN", "TYLENOL", "ADVIL", "ASPIRIN", "VITAMIN", "MEDICINE", "COLD",
                "FLU", "COUGH", "BANDAGE", "BAND-AID", "RX", "PHARM", "ALLERGY", "ANTACID", "SUPPLEMENT", "FIRST AID" }),

            ("Toiletries", new[] { "SHAMPOO", "SOAP", "TOOTHPASTE", "TOOTHBRUSH", "DEODORANT", "RAZOR", "LOTION",
                "TISSUE", "TOILET PAPER", "TP ", "FLOSS", "MOUTHWASH", "CONDITIONER", "BODY WASH", "WIPES" }),

            ("Clothing", new[] { "SHIRT", "PANTS", "JEANS", "SOCK", "SHOE", "JACKET", "HOODIE", "DRESS", "HAT", "GLOVE", "BELT",
                "UNDERWEAR", "TEE ", "SWEATER", "SHORTS", "BOOTS", "SANDAL" }),

            ("Hardware", new[] { "SCREW", "NAIL", "BOLT", "DRILL", "HAMMER", "WRENCH", "SAW", "TAPE MEASURE", "PLIERS",
                "LUMBER", "PLYWOOD", "PAINT", "CAULK", "ADHESIVE", "TOOL", "SANDPAPER", "PVC", "FITTING", "DUCT TAPE",
                "FASTENER", "HINGE", "ANCHOR" }),

            ("Home", new[] { "TOWEL", "PILLOW", "BLANKET", "SHEET", "CURTAIN", "LAMP", "CANDLE", "DETERGENT", "BLEACH",
                "CLEANER", "MOP", "BROOM", "TRASH BAG", "STORAGE", "HANGER", "COOKWARE", "PAN ", "POT ", "UTENSIL",
                "DISH", "PLATE", "CUP ", "MUG" }),

            ("Garden", new[] { "SEED", "SOIL", "MULCH", "FERTILIZER", "PLANT", "FLOWER", "POTTING", "HOSE",
                "SPRINKLER", "PRUNER", "SHOVEL", "RAKE", "WEED", "GRASS", "SHRUB", "TREE" }),

            ("Office Supplies", new[] { "PEN ", "PENCIL", "PAPER", "NOTEBOOK", "STAPLER", "STAPLES", "FOLDER", "BINDER", "INK",
                "TONER", "ENVELOPE", "MARKER", "HIGHLIGHTER", "POST-IT", "CLIPBOARD", "LABEL" }),

            ("Toys", new[] { "TOY", "LEGO", "DOLL", "PUZZLE", "GAME", "ACTION FIG", "PLUSH", "NERF", "BOARD GAME", "PLAYSET", "BLOCKS" }),

            ("Electronics", new[] { "USB", "CABLE", "CHARGER", "BATTERY", "HEADPHONE", "EARBUD", "MOUSE", "KEYBOARD", "HDMI",
                "SPEAKER", "PHONE CASE", "SD CARD", "ADAPTER", "BULB", "LED" })
        };

        /// <summary>Best category for a line item name, or "Other".</summary>
        public static string Categorize(string itemName)
        {
            // Null, empty or blank names skip matching and fall straight to "Other", the same as a
            // name with no keyword hit.
            if (string.IsNullOrWhiteSpace(itemName)) return "Other";
            // Upper-casing before the match makes keywords case-insensitive. The space padding
            // lets a word-final keyword like "TP " match a name that ends in TP.
            string name = " " + itemName.ToUpperInvariant() + " ";

            // This is a first-match scan over buckets in order and then keywords in order, so
            // overlaps resolve toward earlier buckets.
            foreach (var (category, words) in Map)
            {
                foreach (string w in words)
                {
                    // Matching is by substring, so short keywords also hit longer words containing
                    // them: "TEA" matches inside "STEAK", sending it to Snacks ahead of Food, and
                    // "COLD" wins Health for any name containing it.
                    if (name.Contains(w, StringComparison.Ordinal)) return category;
                }
            }
            // "Other" is listed in Categories but has no entry in Map, so it is reached only as
            // this fallback.
            return "Other";
        }
    }
}
