/*
 * Builds the logo tile shown for a merchant name. For trims the name and returns a cached
 * MerchantMark when one exists. Otherwise it looks up a domain, first in StoreCatalog and then in
 * the substring table, and loads a bundled PNG only when LogoManifest lists it. It pairs the
 * result with an initial and a colour derived from the name. All lookups and cache writes run
 * under one lock, and every image and brush handed out is frozen.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CynoVo.Models;

namespace CynoVo.Services
{
    /// <summary>Logo tile for a merchant: a bundled logo when the merchant is known, otherwise its initial on a stable colour.</summary>
    public static class MerchantLogos
    {
        public static MerchantMark For(string merchant)
        {
            // Null becomes the empty key, and surrounding spaces are dropped. Keys compare
            // case-sensitively, so "Acme" and "acme" are cached separately.
            var key = (merchant ?? "").Trim();
            lock (Gate)
            {
                // Misses are cached too, with a null logo, so an unknown merchant is resolved only
                // once.
                if (Cache.TryGetValue(key, out var hit)) return hit;

                // The substring table is used when the catalog returns no match or a match whose
                // Domain is null.
                var domain = StoreCatalog.Match(key)?.Domain ?? ExtraDomain(key);

                // With no domain, the mark still gets its initial and colour; only the image is
                // null.
                var logo = domain == null ? null : Load(domain);
                var mark = new MerchantMark(logo, InitialOf(key), TileColorFor(key));
                Cache[key] = mark;
                return mark;
            }
        }

        private static string? ExtraDomain(string name)
        {
            // Names under two characters skip the table, so an empty or one-letter name never
            // matches a needle.
            if (name.Length < 2) return null;
            var lower = name.ToLowerInvariant();
            // Matching is by lower-cased substring in table order, so a short needle inside a
            // longer name wins if it is listed first.
            foreach (var (needle, domain) in Extra)
                if (lower.Contains(needle)) return domain;
            return null;
        }

        private static ImageSource? Load(string domain)
        {
            // The domain becomes an asset file stem, for example "example.com" becomes
            // "example-com".
            var file = domain.Replace('.', '-');
            // Checking the manifest first means a domain with no bundled asset returns null
            // without building a pack URI.
            if (!LogoManifest.Keys.Contains(file)) return null;
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                // A pack URI with "application:,,," resolves to a resource compiled into the
                // application.
                bi.UriSource = new Uri("pack://application:,,,/Assets/logos/" + file + ".png", UriKind.Absolute);
                // OnLoad decodes the whole image during EndInit, so decode errors surface inside
                // this try.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                // Setting only the width keeps the aspect ratio and decodes to a small
                // 64-pixel-wide bitmap.
                bi.DecodePixelWidth = 64;
                bi.EndInit();
                // Frozen images are read-only and can be shared from the cache across threads.
                bi.Freeze();
                return bi;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the first letter or digit, upper-cased: "  #acme" gives "A". A name with neither
        /// gives "?".
        /// </summary>
        private static string InitialOf(string name)
        {
            foreach (var c in name ?? "") if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c).ToString();
            return "?";
        }

        /// <summary>Stable colour from the name, so the same merchant always gets the same tile colour.</summary>
        private static Brush TileColorFor(string name)
        {
            // Example: StableHash("ab") = 97*31+98 = 3105, and 3105 % 10 = 5, so "ab" always gets
            // Palette[5].
            var hex = name.Length == 0 ? "#64748B" : Palette[StableHash(name) % Palette.Length];
            // Brushes are cached by hex string, so at most eleven distinct brushes exist: ten
            // palette colours plus the fallback.
            if (BrushCache.TryGetValue(hex, out var b)) return b;
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            BrushCache[hex] = brush;
            return brush;
        }

        /// <summary>
        /// A fixed 31-multiplier hash is used because string.GetHashCode is randomised per process
        /// in .NET Core. The mask clears the sign bit so the modulo above is never negative.
        /// </summary>
        private static int StableHash(string s) { unchecked { int h = 0; foreach (var c in s) h = h * 31 + c; return h & 0x7fffffff; } }

        /// <summary>Substring -> domain, used when the catalog has no match. The first matching substring wins.</summary>
        private static readonly (string Needle, string Domain)[] Extra =
        {
            ("mcdonald", "mcdonalds.com"), ("zaxby", "zaxbys.com"), ("subway", "subway.com"),
            ("burger king", "bk.com"), ("wendy", "wendys.com"), ("taco bell", "tacobell.com"),
            ("kfc", "kfc.com"), ("kentucky fried", "kfc.com"),
            ("chick-fil", "chick-fil-a.com"), ("chickfila", "chick-fil-a.com"), ("chick fil", "chick-fil-a.com"),
            ("chipotle", "chipotle.com"), ("domino", "dominos.com"), ("pizza hut", "pizzahut.com"),
            ("starbucks", "starbucks.com"), ("dunkin", "dunkindonuts.com"), ("arby", "arbys.com"),
            ("popeye", "popeyes.com"), ("whataburger", "whataburger.com"), ("five guys", "fiveguys.com"),
            ("sonic drive", "sonicdrivein.com"), ("dairy queen", "dairyqueen.com"), ("papa john", "papajohns.com"),
            ("little caesar", "littlecaesars.com"), ("raising cane", "raisingcanes.com"), ("culver", "culvers.com"),
            ("jimmy john", "jimmyjohns.com"), ("panera", "panerabread.com"), ("jack in the box", "jackinthebox.com"),
            ("bojangles", "bojangles.com"), ("cook out", "cookout.com"), ("cookout", "cookout.com"), ("hardee", "hardees.com"),
            ("wingstop", "wingstop.com"), ("jersey mike", "jerseymikes.com"),
            ("chili", "chilis.com"), ("applebee", "applebees.com"), ("olive garden", "olivegarden.com"), ("ihop", "ihop.com"),
            ("denny", "dennys.com"), ("waffle house", "wafflehouse.com"), ("panda express", "pandaexpress.com"),
            ("qdoba", "qdoba.com"), ("shake shack", "shakeshack.com"),
            ("kohl", "kohls.com"), ("burlington", "burlington.com"),
            ("macy", "macys.com"), ("nordstrom", "nordstrom.com"),
            ("tj maxx", "tjmaxx.com"), ("tjmaxx", "tjmaxx.com"), ("ross dress", "rossstores.com"),
            ("marshalls", "marshalls.com"), ("old navy", "oldnavy.com"), ("nike", "nike.com"), ("adidas", "adidas.com"),
            ("american eagle", "ae.com"), ("forever 21", "forever21.com"), ("forever21", "forever21.com"),
            ("dillard", "dillards.com"), ("jcpenney", "jcpenney.com"), ("jc penney", "jcpenney.com"), ("belk", "belk.com"),
            ("victoria's secret", "victoriassecret.com"), ("victorias secret", "victoriassecret.com"),
            ("lululemon", "lululemon.com"), ("under armour", "underarmour.com"), ("under armor", "underarmour.com"),
            ("foot locker", "footlocker.com"), ("footlocker", "footlocker.com"),
            ("dick's sporting", "dickssportinggoods.com"), ("dicks sporting", "dickssportinggoods.com"),
            ("shell", "shell.com"), ("exxon", "exxon.com"), ("chevron", "chevron.com"),
            ("murphy usa", "murphyusa.com"), ("murphy", "murphyusa.com"),
            ("buc-ee", "bucees.com"), ("bucee", "bucees.com"), ("buc ee", "bucees.com"),
            ("valero", "valero.com"), ("texaco", "texaco.com"), ("phillips 66", "phillips66.com"), ("phillips66", "phillips66.com"),
            ("sunoco", "sunoco.com"), ("citgo", "citgo.com"), ("casey", "caseys.com"), ("racetrac", "racetrac.com"),
            ("race trac", "racetrac.com"), ("love's travel", "loves.com"), ("loves travel", "loves.com"),
        };

        /// <summary>
        /// Entries are never removed, including those without a logo.
        /// </summary>
        private static readonly Dictionary<string, MerchantMark> Cache = new();
        private static readonly Dictionary<string, Brush> BrushCache = new();
        /// <summary>
        /// Guards both Cache and BrushCache; Dictionary is not safe for concurrent writes.
        /// </summary>
        private static readonly object Gate = new();

        /// <summary>
        /// Adding, removing or reordering entries changes the tile colour of every merchant.
        /// </summary>
        private static readonly string[] Palette =
        {
            "#0F766E", "#7C3AED", "#B91C1C", "#B45309", "#1D4ED8",
            "#0E7490", "#9D174D", "#15803D", "#4338CA", "#A16207",
        };
    }
}
