/*
 * Keeps the app's look in line with saved settings: colour palettes, body and title fonts, a text
 * size scale and corner roundness are stored as string settings in the database, and Apply turns
 * them into brushes, font families, sizes and corner radii in the application's resource
 * dictionary. BrandRefreshOnce rewrites those settings a single time, guarded by its own flag, and
 * only takes visible effect once Apply runs afterwards. The public arrays feed the pickers, and
 * their labels or names must match the strings Apply looks up. Bad colour strings are ignored per
 * resource, so the previous value stays in place.
 */
using System;
using System.Windows;
using System.Windows.Media;
using CynoVo.Data;
using System.Linq;

namespace CynoVo.Services;

public static class ThemeService
{
    /// <summary>
    /// Used both as the value written by BrandRefreshOnce and as the fallback when no palette is
    /// stored, so it must equal the name of an entry in Palettes.
    /// </summary>
    public const string DefaultPalette = "Soldeto Light";   // new install + one-time refresh
    public const string DefaultFont = "Inter";
    // Melodrama (brand display font, Assets/Fonts/Melodrama.ttf; pack URI keeps `#FamilyName`).
    public const string MelodramaUri = "pack://application:,,,/CynoVo;component/Assets/Fonts/#Melodrama";

    /// <summary>One-time brand refresh: switch UX from the unwanted dark/neon scheme to the
    /// Soldeto Light default. Runs once (UiBrandRefresh flag), so later explicit choices
    /// are never overwritten. Clears any stored accent overrides so the palette shows.</summary>
    public static void BrandRefreshOnce(Db db)
    {
        // The "done" marker is checked first and written last, after the other settings have been
        // issued, so a user's later picks are not replaced on the next start.
        if (db.GetSetting("UiBrandRefresh", "") == "done") return;
        db.SetSetting("UiPalette", DefaultPalette);
        db.SetSetting("UiDisplayFont", MelodramaUri);
        // Empty overrides count as unset in Apply, so the palette's own accent colours are used.
        db.SetSetting("UiAccent", "");
        db.SetSetting("UiAccent2", "");
        db.SetSetting("UiBrandRefresh", "done");
    }

    /// <summary>
    /// Order matters: Apply falls back to the first entry when the stored name matches none, so the
    /// first palette is the default look.
    /// </summary>
    public static readonly Palette[] Palettes =
    {
        // The Soldeto palette. Main area: ivory bg, white cards, deep teal actions,
        // lime highlights. Sidebar: deep teal.
        new("Soldeto Light", "The Soldeto look — ivory and deep teal with lime.",
            bg:"#F9F6ED", card:"#FFFFFF", cardBorder:"#E6DDC9",
            field:"#FDFCF6", fieldBorder:"#DBD0B4", hover:"#F1EADA", selected:"#E6DDC9",
            sidebar:"#023D3E", navHeader:"#7FA9AA", sidebarText:"#F9F6ED", sidebarTextDim:"#9EBFC0",
            sidebarSelected:"#0A5455", sidebarHover:"#06494A",
            accent:"#023D3E", accent2:"#D2D758", text:"#023D3E", textDim:"#5E7A7B",
            danger:"#C4453B", onAccent:"#F9F6ED"),
        // Same Soldeto brand in night mode.
        new("Soldeto Dark", "Deep teal throughout, with lime and lavender accents.",
            bg:"#012425", card:"#023D3E", cardBorder:"#0A5455",
            field:"#012425", fieldBorder:"#0F6062", hover:"#053435", selected:"#0A5455",
            sidebar:"#011A1B", navHeader:"#6E9899", sidebarText:"#F9F6ED", sidebarTextDim:"#7FA9AA",
            sidebarSelected:"#023D3E", sidebarHover:"#02302F",
            accent:"#D2D758", accent2:"#C1B1DD", text:"#F9F6ED", textDim:"#93B4B5",
            danger:"#E8827A", onAccent:"#012425"),
        new("Midnight", "The original dark look — deep navy with violet.",
            bg:"#0F1420", card:"#151B2C", cardBorder:"#232B3E",
            field:"#0F1420", fieldBorder:"#2A3348", hover:"#1B2234", selected:"#232B3E",
            sidebar:"#0B0F19", navHeader:"#5B677E",
            accent:"#7C6CFF", accent2:"#4CC9F0", text:"#E2E8F0", textDim:"#94A3B8",
            danger:"#F87171"),
        new("Daylight", "Bright and clean — for well-lit rooms.",
            bg:"#F1F5F9", card:"#FFFFFF", cardBorder:"#E2E8F0",
            field:"#F8FAFC", fieldBorder:"#CBD5E1", hover:"#EEF2F7", selected:"#E2E8F0",
            sidebar:"#FFFFFF", navHeader:"#94A3B8",
            accent:"#6D5BD0", accent2:"#0EA5E9", text:"#1E293B", textDim:"#64748B",
            danger:"#DC2626"),
        new("Ocean", "Deep teal with sea-glass accents.",
            bg:"#071E26", card:"#0B2B35", cardBorder:"#14404D",
            field:"#071E26", fieldBorder:"#1A4E5D", hover:"#0F3540", selected:"#14404D",
            sidebar:"#05161C", navHeader:"#4E7A87",
            accent:"#14B8A6", accent2:"#38BDF8", text:"#E0F2F1", textDim:"#86B0BC",
            danger:"#F87171"),
        new("Forest", "Calm greens, easy on the eyes at night.",
            bg:"#101810", card:"#182418", cardBorder:"#2A3A2A",
            field:"#101810", fieldBorder:"#334633", hover:"#1E2E1E", selected:"#2A3A2A",
            sidebar:"#0B120B", navHeader:"#6B8069",
            accent:"#22C55E", accent2:"#A3E635", text:"#E7F0E7", textDim:"#9DB39D",
            danger:"#F87171"),
        new("Sunset", "Warm plum with magenta and gold.",
            bg:"#1A1214", card:"#241A1E", cardBorder:"#3A2A30",
            field:"#1A1214", fieldBorder:"#47333B", hover:"#2C2026", selected:"#3A2A30",
            sidebar:"#120C0E", navHeader:"#7E5B67",
            accent:"#F72585", accent2:"#FFB703", text:"#F5E9ED", textDim:"#B8949F",
            danger:"#FF6B6B"),
        new("Graphite", "No color at all — monochrome focus.",
            bg:"#131313", card:"#1C1C1C", cardBorder:"#2C2C2C",
            field:"#131313", fieldBorder:"#383838", hover:"#232323", selected:"#2C2C2C",
            sidebar:"#0E0E0E", navHeader:"#6E6E6E",
            accent:"#9CA3AF", accent2:"#E5E7EB", text:"#EDEDED", textDim:"#9A9A9A",
            danger:"#F87171"),
    };

    public static readonly string[] Fonts =
        { "Inter", "Segoe UI", "Calibri", "Cambria", "Georgia", "Verdana", "Tahoma", "Trebuchet MS", "Bahnschrift", "Consolas", "Comic Sans MS" };

    /// <summary>
    /// Apply matches the stored UiFontSize against these labels; for example "Large" gives a body
    /// size of 13 × 1.12 = 14.56.
    /// </summary>
    public static readonly (string Label, double Scale)[] SizeChoices =
        { ("Compact", 0.90), ("Default", 1.00), ("Large", 1.12), ("Extra large", 1.25) };

    /// <summary>
    /// These labels match the cases of the corner switch in Apply; any other stored value gets the
    /// "Rounded" radii.
    /// </summary>
    public static readonly string[] ButtonStyles = { "Rounded", "Pill", "Square" };

    /// <summary>Picker choices for the display (title) font. Value "" = same as body font.</summary>
    public static readonly (string Label, string FamilyValue)[] DisplayFonts =
        { ("Melodrama (brand)", MelodramaUri), ("Same as body text", ""), ("Georgia", "Georgia"), ("Cambria", "Cambria") };

    /// <summary>Apply the saved theme to the running app.</summary>
    public static void Apply(Db db)
    {
        var app = Application.Current;
        if (app is null) return;

        // The setting is read inside the predicate, once per palette examined, and an unknown or
        // renamed palette falls back to Palettes[0].
        var palette = Palettes.FirstOrDefault(p => p.Name == db.GetSetting("UiPalette", DefaultPalette)) ?? Palettes[0];
        // Only the two accents, the background and the text colour can be overridden; a blank or
        // unparsable stored value yields the palette colour instead.
        string Override(string key, string fallback)
        {
            var v = db.GetSetting(key, "");
            if (string.IsNullOrWhiteSpace(v)) return fallback;
            // The conversion only validates; the stored string itself is returned unchanged.
            try { _ = (Color)ColorConverter.ConvertFromString(v); return v; } catch { return fallback; }
        }
        var accent  = Override("UiAccent",  palette.Accent);
        var accent2 = Override("UiAccent2", palette.Accent2);

        SetBrush(app, "BgBrush",        Override("UiBg", palette.Bg));
        SetBrush(app, "CardBrush",      palette.Card);
        SetBrush(app, "CardBorderBrush", palette.CardBorder);
        SetBrush(app, "FieldBgBrush",   palette.Field);
        SetBrush(app, "FieldBorderBrush", palette.FieldBorder);
        SetBrush(app, "HoverBrush",     palette.Hover);
        SetBrush(app, "SelectedBrush",  palette.Selected);
        SetBrush(app, "SidebarBrush",   palette.Sidebar);
        SetBrush(app, "NavHeaderBrush", palette.NavHeader);
        SetBrush(app, "AccentBrush",    accent);
        SetBrush(app, "Accent2Brush",   accent2);
        SetBrush(app, "TextBrush",      Override("UiText", palette.Text));
        SetBrush(app, "TextDimBrush",   palette.TextDim);
        SetBrush(app, "DangerBrush",    palette.Danger);
        // The gradient runs from the accent at the top-left corner to the second accent at the
        // bottom-right, in coordinates relative to the painted element's bounds.
        SetGradient(app, "AccentGradient", accent, accent2);
        // Text on a filled accent button: themes may pin its color;
        // otherwise auto light/dark from the accent luminance.
        SetBrush(app, "OnAccentBrush", palette.OnAccent ?? ReadableOn(accent));

        // Sidebar is its own accent domain.
        SetBrush(app, "SidebarTextBrush",     palette.SidebarText ?? palette.Text);
        // When a palette leaves a sidebar colour null, the matching main-area colour is used.
        SetBrush(app, "SidebarTextDimBrush",  palette.SidebarTextDim ?? palette.TextDim);
        SetBrush(app, "SidebarSelectedBrush", palette.SidebarSelected ?? palette.Selected);
        SetBrush(app, "SidebarHoverBrush",    palette.SidebarHover ?? palette.Hover);

        var fontName = db.GetSetting("UiFont", DefaultFont);
        // If creating the font family fails, the earlier AppFontFamily resource stays.
        try { app.Resources["AppFontFamily"] = new FontFamily(fontName); } catch { }
        // Display/title font: falls back to the body font when unset.
        var displayName = db.GetSetting("UiDisplayFont", MelodramaUri);
        // A blank display-font setting reuses the body font name, which is how the "Same as body
        // text" choice works.
        try { app.Resources["DisplayFontFamily"] = string.IsNullOrWhiteSpace(displayName) ? new FontFamily(fontName) : new FontFamily(displayName); } catch { }

        // An unmatched label makes FirstOrDefault return a default tuple whose Scale is 0, which
        // the next line turns into 1.0.
        var scale = SizeChoices.FirstOrDefault(s => s.Label == db.GetSetting("UiFontSize", "Default")).Scale;
        if (scale <= 0) scale = 1.0;
        // All six sizes scale together from fixed base points, so the hierarchy between labels,
        // body text and headings is kept.
        app.Resources["FontSizeLabel"] = 11.0 * scale;
        app.Resources["FontSizeSmall"] = 12.0 * scale;
        app.Resources["FontSizeBody"]  = 13.0 * scale;
        app.Resources["FontSizeH2"]    = 16.0 * scale;
        app.Resources["FontSizeStat"]  = 22.0 * scale;
        app.Resources["FontSizeH1"]    = 26.0 * scale;

        // The tuple holds the button, field and card radii in that order.
        var (btn, field, card) = db.GetSetting("UiCorner", "Rounded") switch
        {
            "Pill"   => (18d, 12d, 22d),
            "Square" => (2d, 2d, 4d),
            _        => (10d, 8d, 16d),
        };
        app.Resources["ButtonCornerRadius"] = new CornerRadius(btn);
        app.Resources["FieldCornerRadius"]  = new CornerRadius(field);
        app.Resources["CardCornerRadius"]   = new CornerRadius(card);
    }

    private static void SetBrush(Application app, string key, string hex)
    {
        try
        {
            // Freezing makes the brush immutable and lets WPF share it without tracking changes;
            // if parsing fails, the catch leaves the existing resource under this key.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            app.Resources[key] = brush;
        }
        catch { /* keep previous value on a bad colour string */ }
    }

    private static void SetGradient(Application app, string key, string hex1, string hex2)
    {
        try
        {
            var c1 = (Color)ColorConverter.ConvertFromString(hex1);
            var c2 = (Color)ColorConverter.ConvertFromString(hex2);
            // Both colours must parse; if either fails, no gradient is stored and the old one
            // stays.
            var g = new LinearGradientBrush(c1, c2, new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
            g.Freeze();
            app.Resources[key] = g;
        }
        catch { }
    }

    /// <summary>Is this a valid colour string?</summary>
    public static bool IsValidHex(string hex)
    {
        // Surrounding whitespace is trimmed first; a null input throws inside the try and so
        // returns false.
        try { _ = (Color)ColorConverter.ConvertFromString(hex.Trim()); return true; }
        catch { return false; }
    }

    /// <summary>Pick a readable foreground (dark teal or ivory) for the given background colour.</summary>
    private static string ReadableOn(string backgroundHex)
    {
        // Converts an 8-bit sRGB channel to linear light, using a straight division for very dark
        // values and a power curve above the 0.03928 cut-off.
        static double Channel(byte v) { double c = v / 255.0; return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4); }
        try
        {
            var c = (Color)ColorConverter.ConvertFromString(backgroundHex);
            // Relative luminance weights green most; for example #7C6CFF gives about 0.2126·0.20 +
            // 0.7152·0.15 + 0.0722·1.0 ≈ 0.22.
            var lum = 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
            // Backgrounds brighter than 0.4 get the dark teal text and darker ones get ivory, so
            // the #7C6CFF example gets ivory; an unparsable background also gets ivory.
            return lum > 0.4 ? "#012425" : "#F9F6ED";
        }
        catch { return "#F9F6ED"; }
    }
}
