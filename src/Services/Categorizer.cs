/*
 * Categorizer assigns a free-text item name to a spend category. It uppercases and space-pads the
 * name, then walks the prioritised keyword map and returns the first category with a keyword found
 * anywhere in the name. Names that are empty or match nothing fall back to "Other", which has no
 * keywords of its own.
 */
namespace CynoVo.Services;

/// <summary>
/// Bucket a line item into one of the household spend categories. Word-matched
/// against the item name, in priority order.
/// </summary>
public static class Categorizer
{
    /// <summary>
    /// Holds every string Categorize can return: the eleven Map category names spelled exactly
    /// alike, plus "Other". Categorize does not read this array, so a new category must be added to
    /// Map to ever be returned. The order here differs from Map's priority order.
    /// </summary>
    public static readonly string[] Categories =
    [
        "Food & Groceries",
        "Snacks & Drinks",
        "Health & Medicine",
        "Toiletries",
        "Clothing",
        "Hardware",
        "Home",
        "Garden",
        "Office Supplies",
        "Toys",
        "Electronics",
        "Other",
    ];

    // Highest priority first. Each keyword is matched against " ITEM NAME ", so the
    // start of the string can match as well as the middle, and a trailing space in a
    // keyword marks the end of a word.
    private static readonly (string Category, string[] Words)[] Map =
    [
        ("Snacks & Drinks", new[]
        {
            "SODA", "COLA", "PEPSI", "COKE", "SPRITE", "CHIP", "CHIPS", "DORITO",
            "CANDY", "CHOC", "COOKIE", "SNACK", "GATORADE", "ENERGY DRINK", "REDBULL", "MONSTER",
            "JUICE", "WATER BTL", "PRETZEL", "POPCORN", "GUM", "BEER", "WINE",
            "LATTE", "COFFEE", "TEA",
        }),
        ("Food & Groceries", new[]
        {
            "MILK", "BREAD", "EGG", "CHEESE", "BUTTER", "YOGURT", "CHICKEN", "BEEF", "PORK",
            "FISH", "APPLE", "BANANA", "ORANGE", "GRAPE", "LETTUCE", "TOMATO", "ONION", "POTATO", "RICE",
            "PASTA", "CEREAL", "FLOUR", "SUGAR", "SALT", "MEAT", "PRODUCE", "BAKERY", "DELI",
            "FROZEN", "PIZZA", "SOUP", "BACON", "HAM", "TURKEY", "SALAD",
        }),
        ("Health & Medicine", new[]
        {
            "IBUPROFEN", "TYLENOL", "ADVIL", "ASPIRIN", "VITAMIN", "MEDICINE", "COLD", "FLU",
            "COUGH", "BANDAGE", "BAND-AID", "RX", "PHARM", "ALLERGY", "ANTACID", "SUPPLEMENT",
            "FIRST AID",
        }),
        ("Toiletries", new[]
        {
            "SHAMPOO", "SOAP", "TOOTHPASTE", "TOOTHBRUSH", "DEODORANT", "RAZOR", "LOTION",
            "TISSUE", "TOILET PAPER", "TP ", "FLOSS", "MOUTHWASH", "CONDITIONER", "BODY WASH", "WIPES",
        }),
        ("Clothing", new[]
        {
            "SHIRT", "PANTS", "JEANS", "SOCK", "SHOE", "JACKET", "HOODIE", "DRESS", "HAT", "GLOVE",
            "BELT", "UNDERWEAR", "TEE ", "SWEATER", "SHORTS", "BOOTS", "SANDAL",
        }),
        ("Hardware", new[]
        {
            "SCREW", "NAIL", "BOLT", "DRILL", "HAMMER", "WRENCH", "SAW", "TAPE MEASURE",
            "PLIERS", "LUMBER", "PLYWOOD", "PAINT", "CAULK", "ADHESIVE", "TOOL",
            "SANDPAPER", "PVC", "FITTING", "DUCT TAPE", "FASTENER", "HINGE", "ANCHOR",
        }),
        ("Home", new[]
        {
            "TOWEL", "PILLOW", "BLANKET", "SHEET", "CURTAIN", "LAMP", "CANDLE",
            "DETERGENT", "BLEACH", "CLEANER", "MOP", "BROOM", "TRASH BAG", "STORAGE",
            "HANGER", "COOKWARE", "PAN ", "POT ", "UTENSIL", "DISH", "PLATE", "CUP ", "MUG",
        }),
        ("Garden", new[]
        {
            "SEED", "SOIL", "MULCH", "FERTILIZER", "PLANT", "FLOWER", "POTTING", "HOSE",
            "SPRINKLER", "PRUNER", "SHOVEL", "RAKE", "WEED", "GRASS", "SHRUB", "TREE",
        }),
        ("Office Supplies", new[]
        {
            "PEN ", "PENCIL", "PAPER", "NOTEBOOK", "STAPLER", "STAPLES", "FOLDER", "BINDER",
            "INK", "TONER", "ENVELOPE", "MARKER", "HIGHLIGHTER", "POST-IT", "CLIPBOARD", "LABEL",
        }),
        ("Toys", new[]
        {
            "TOY", "LEGO", "DOLL", "PUZZLE", "GAME", "ACTION FIG", "PLUSH", "NERF",
            "BOARD GAME", "PLAYSET", "BLOCKS",
        }),
        ("Electronics", new[]
        {
            "USB", "CABLE", "CHARGER", "BATTERY", "HEADPHONE", "EARBUD", "MOUSE", "KEYBOARD",
            "HDMI", "SPEAKER", "PHONE CASE", "SD CARD", "ADAPTER", "BULB", "LED",
        }),
    ];

    /// <summary>
    /// Example: "Chocolate milk" becomes " CHOCOLATE MILK ". Snacks &amp; Drinks is checked first
    /// and "CHOC" matches, so MILK under Food &amp; Groceries is never reached. Likewise "Paper
    /// towel" lands in Home via "TOWEL", because Home is checked before Office Supplies' "PAPER".
    /// </summary>
    public static string Categorize(string itemName)
    {
        // This covers null, empty and whitespace-only names. Returning here keeps ToUpperInvariant
        // from being called on null.
        if (string.IsNullOrWhiteSpace(itemName)) return "Other";
        // Keywords are uppercase and the comparison is ordinal, so the name must be uppercased to
        // match. The trailing pad lets an end-marked keyword like "TP " match a name that ends in
        // TP. Keywords carry no leading space, so they match inside longer words too.
        var padded = " " + itemName.ToUpperInvariant() + " ";

        // The first hit wins. Both the order of Map and the order of words within it decide the
        // result.
        foreach (var (category, words) in Map)
            foreach (var word in words)
                if (padded.Contains(word, StringComparison.Ordinal))
                    return category;

        // Reached only when no keyword in any category appears in the padded name.
        return "Other";
    }
}
