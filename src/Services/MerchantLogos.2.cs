using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CynoVo.Services;

/// <summary>
/// Resolves a merchant name to a display mark, which is either a bundled logo or a coloured initial
/// tile. Results are memoised for the life of the process, so a catalog or manifest change only
/// shows after a restart.
/// </summary>
public static class MerchantLogos
{
    // Familiar chains the catalog does not carry — each resolves to the brand's
    // domain, so their bundled mark is found like any other.
    private static readonly (string needle, string domain)[] Extra =
    {
        ("mcdonald", "mcdonalds.com"), ("zaxby", "zaxbys.com"), ("subway", "subway.com"),
        ("burger king", "bk.com"), ("wendy", "wendys.com"), ("taco bell", "tacobell.com"),
        ("kfc", "kfc.com"), ("kentucky fried", "kfc.com"), ("chick-fil", "chick-fil-a.com"),
        ("chickfila", "chick-fil-a.com"), ("chick fil", "chick-fil-a.com"), ("chipotle", "chipotle.com"),
        ("domino", "dominos.com"), ("pizza hut", "pizzahut.com"), ("starbucks", "starbucks.com"),
        ("dunkin", "dunkindonuts.com"), ("arby", "arbys.com"), ("popeye", "popeyes.com"),
        ("whataburger", "whataburger.com"), ("five guys", "fiveguys.com"), ("sonic drive", "sonicdrivein.com"),
        ("dairy queen", "dairyqueen.com"), ("papa john", "papajohns.com"), ("little caesar", "littlecaesars.com"),
        ("raising cane", "raisingcanes.com"), ("culver", "culvers.com"), ("jimmy john", "jimmyjohns.com"),
        ("panera", "panerabread.com"), ("jack in the box", "jackinthebox.com"), ("bojangles", "bojangles.com"),
        ("cook out", "cookout.com"), ("cookout", "cookout.com"), ("hardee", "hardees.com"),
        ("wingstop", "wingstop.com"), ("jersey mike", "jerseymikes.com"), ("chili", "chilis.com"),
        ("applebee", "applebees.com"), ("olive garden", "olivegarden.com"), ("ihop", "ihop.com"),
        ("denny", "dennys.com"), ("waffle house", "wafflehouse.com"), ("panda express", "pandaexpress.com"),
        ("qdoba", "qdoba.com"), ("shake shack", "shakeshack.com"), ("kohl", "kohls.com"),
        ("burlington", "burlington.com"), ("macy", "macys.com"), ("nordstrom", "nordstrom.com"),
        ("tj maxx", "tjmaxx.com"), ("tjmaxx", "tjmaxx.com"), ("ross dress", "rossstores.com"),
        ("marshalls", "marshalls.com"), ("old navy", "oldnavy.com"), ("nike", "nike.com"),
        ("adidas", "adidas.com"), ("american eagle", "ae.com"), ("forever 21", "forever21.com"),
        ("forever21", "forever21.com"), ("dillard", "dillards.com"), ("jcpenney", "jcpenney.com"),
        ("jc penney", "jcpenney.com"), ("belk", "belk.com"), ("victoria's secret", "victoriassecret.com"),
        ("victorias secret", "victoriassecret.com"), ("lululemon", "lululemon.com"),
        ("under armour", "underarmour.com"), ("under armor", "underarmour.com"),
        ("foot locker", "footlocker.com"), ("footlocker", "footlocker.com"), ("dick's sporting", "dickssportinggoods.com"),
        ("dicks sporting", "dickssportinggoods.com"), ("shell", "shell.com"), ("exxon", "exxon.com"),
        ("chevron", "chevron.com"), ("murphy usa", "murphyusa.com"), ("murphy", "murphyusa.com"),
        ("buc-ee", "bucees.com"), ("bucee", "bucees.com"), ("buc ee", "bucees.com"),
        ("valero", "valero.com"), ("texaco", "texaco.com"), ("phillips 66", "phillips66.com"),
        ("phillips66", "phillips66.com"), ("sunoco", "sunoco.com"), ("citgo", "citgo.com"),
        ("casey", "caseys.com"), ("racetrac", "racetrac.com"), ("race trac", "racetrac.com"),
        ("love's travel", "loves.com"), ("loves travel", "loves.com"),
    };

    // Decoding and freezing a PNG is the slow part. Cache the frozen mark per
    // merchant so that work happens once.
    private static readonly Dictionary<string, MerchantMark> Cache = new();
    // One solid brush per palette colour, built and frozen once and shared by
    // every mark.
    private static readonly Dictionary<string, Brush> BrushCache = new();
    /// <summary>
    /// Guards both caches, because the Dictionary instances are not safe for concurrent writers.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// A null or blank merchant is allowed. It trims to the empty key, gets the initial "?" and the
    /// neutral grey tile.
    /// </summary>
    public static MerchantMark For(string merchant)
    {
        // Trimming before the cache lookup means " Shell" and "Shell" share one entry. Case is not
        // folded, so "SHELL" and "Shell" are cached separately, although both resolve to the same
        // domain.
        string name = (merchant ?? "").Trim();

        lock (Gate)
        {
            if (Cache.TryGetValue(name, out MerchantMark? cached))
                return cached;

            // The catalog is consulted first, and the hand-kept list is used only when the catalog
            // has no match.
            string? domain = StoreCatalog.Match(name)?.Domain ?? ExtraDomain(name);
            var mark = new MerchantMark(domain is null ? null : Load(domain),
                                        InitialOf(name), TileColorFor(name));
            Cache[name] = mark;
            return mark;
        }
    }

    /// <summary>
    /// This is a substring match in array order, so the first needle found wins. Short needles such
    /// as "chili", "shell", "casey" or "murphy" can hit unrelated names. A more specific needle
    /// only takes effect if it is listed before a shorter one that also matches.
    /// </summary>
    private static string? ExtraDomain(string name)
    {
        if (name.Length < 2) return null;    // too short to name a chain

        string lower = name.ToLowerInvariant();
        foreach ((string needle, string domain) in Extra)
            if (lower.Contains(needle)) return domain;

        return null;
    }

    // Every real mark ships in the exe as a 64px PNG resource.
    private static ImageSource? Load(string domain)
    {
        // The resource key is the domain with dots turned to hyphens, so "bk.com" looks for
        // "Assets/logos/bk-com.png".
        string key = domain.Replace('.', '-');

        // A mark missing from the manifest never reached the exe, so loading it
        // would fail; the initial tile renders instead.
        if (!LogoManifest.Keys.Contains(key)) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri($"pack://application:,,,/Assets/logos/{key}.png", UriKind.Absolute);
            // With OnLoad, the image is fully read during EndInit, which lets Freeze succeed and
            // lets the frozen image cross threads.
            image.CacheOption = BitmapCacheOption.OnLoad;   // release the file handle once read
            // Decoding at 64px keeps memory small. The height scales to keep the aspect ratio.
            image.DecodePixelWidth = 64;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch { return null; }   // the initial tile renders instead
    }

    /// <summary>
    /// Uses the first letter or digit, so a name such as "7-Eleven" gives "7". A name with no
    /// letters or digits gives "?".
    /// </summary>
    private static string InitialOf(string name)
    {
        foreach (char c in name)
            if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c).ToString();
        return "?";
    }

    // A deterministic pick from the app's own muted ramp, so the initial marks
    // read as part of the palette.
    private static readonly string[] Palette =
    {
        "#0F766E", "#7C3AED", "#B91C1C", "#B45309", "#1D4ED8",
        "#0E7490", "#9D174D", "#15803D", "#4338CA", "#A16207",
    };

    private static Brush TileColorFor(string name)
    {
        // The empty name always takes the neutral slate tile instead of a palette colour.
        // StableHash is non-negative, so the modulo always gives an index from 0 to 9.
        string hex = name.Length == 0 ? "#64748B" : Palette[StableHash(name) % Palette.Length];

        if (BrushCache.TryGetValue(hex, out Brush? cached))
            return cached;

        // The hex strings are fixed literals, so the parse cannot fail at runtime unless someone
        // edits the palette.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        BrushCache[hex] = brush;
        return brush;
    }

    // string.GetHashCode is randomised per process on .NET, so this must stay
    // deterministic or a merchant's tile colour changes on every launch.
    private static int StableHash(string s)
    {
        int hash = 0;
        foreach (char c in s)
            hash = unchecked(hash * 31 + c) & 0x7FFFFFFF;
        return hash;
    }
}
