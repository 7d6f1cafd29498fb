using System.Linq;
using System.Windows;
using System.Windows.Media;
using CynoVo.Data;

namespace CynoVo.Services
{
    /// <summary>Built-in colour palettes. Gradient is an accent gradient only.</summary>
    public record Palette(string Name, string Description,
        string Bg, string Card, string CardBorder,
        string Field, string FieldBorder, string Hover, string Selected, string Sidebar,
        string TextDim, string Accent, string Accent2, string Text, string SidebarTextDim,
        string Danger,
        // Optional overrides for nav contrast; null = default (onAccent = readable on the accent, sidebar text = main).
        string? OnAccent = null, string? SidebarText = null, string? SidebarSelected = null,
        string? NavHeader = null, string? SidebarHover = null);

    /// <summary>Applies the chosen palette, UI font, font size and corner style to the app resources,
    /// live (no restart). Settings: UiPalette, UiAccent, UiAccent2, UiFont, UiFontSize, UiCorner.</summary>
    public static class ThemeService
    {
        /// <summary>
        /// Must match a Palette name exactly, because Apply compares names case-sensitively.
        /// </summary>
        public const string DefaultPalette = "Soldeto Light";
        public const string DefaultFont = "Inter";
        public const string MelodramaUri = "pack://application:,,,/CynoVo;component/Assets/Fonts/#Melodrama";

        /// <summary>One-time: move installs to the Soldeto Light palette + Melodrama headings and clear any
        /// custom accents, only while the UiBrandRefresh flag has not yet been set.</summary>
        public static void BrandRefreshOnce(Db db)
        {
            // The flag is read first and written last, so if any earlier write fails the whole
            // switch runs again on the next call.
            if (db.GetSetting("UiBrandRefresh", "") == "done") return;
            db.SetSetting("UiPalette", DefaultPalette);
            db.SetSetting("UiDisplayFont", MelodramaUri);
            // Empty accents make Pick in Apply fall back to the palette's own accents.
            db.SetSetting("UiAccent", "");
            db.SetSetting("UiAccent2", "");
            db.SetSetting("UiBrandRefresh", "done");
        }

        public static readonly Palette[] Palettes = new[]
        {
            new Palette("Soldeto Light", "The Soldeto look — ivory and deep teal with lime.",
                "#F9F6ED", "#FFFFFF", "#E6DDC9",          // bg, card, cardBorder
                "#FDFCF6", "#DBD0B4", "#F1EADA", "#E6DDC9", "#023D3E",   // field, fieldBorder, hover, selected, sidebar
                "#7FA9AA", "#023D3E", "#D2D758", "#023D3E", "#5E7A7B",   // textDim, accent(deep-teal), accent2(lime), text(deep-teal), sidebarTextDim
                "#C4453B",                                   // danger
                "#F9F6ED", "#F9F6ED", "#9EBFC0", "#0A5455", "#06494A"),  // onAccent(ivory), sidebarText(ivory), sidebarSelected, navHeader(teal-30), sidebarHover
            new Palette("Soldeto Dark", "Deep teal throughout, with lime and lavender accents.",
                "#012425", "#023D3E", "#0A5455",          // bg, card(DEEP-TEAL), cardBorder
                "#012425", "#0F6062", "#053435", "#0A5455", "#011A1B",   // field, fieldBorder, hover, selected, sidebar
                "#6E9899", "#D2D758", "#C1B1DD", "#F9F6ED", "#93B4B5",   // textDim(teal-soft), accent(lime), 2/lavender, text(ivory), sidebarTextDim
                "#E8827A",                                // danger
                "#012425", "#F9F6ED", "#7FA9AA", "#023D3E", "#02302F"),  // onAccent(deep-teal on lime), sidebarText(ivory), sidebarSelected(teal-50), navHeader(teal-70), sidebarHover(teal-90)
            new Palette("Midnight", "The original dark look — deep navy with violet.",
                "#0F1420", "#151B2C", "#232B3E",
                "#0F1420", "#2A3348", "#1B2234", "#232B3E", "#0B0F19",
                "#5B677E", "#7C6CFF", "#4CC9F0", "#E2E8F0", "#94A3B8",
                "#F87171"),
            new Palette("Daylight", "Bright and clean — for well-lit rooms.",
                "#F1F5F9", "#FFFFFF", "#E2E8F0",
                "#F8FAFC", "#CBD5E1", "#EEF2F7", "#E2E8F0", "#FFFFFF",
                "#94A3B8", "#6D5BD0", "#0EA5E9", "#1E293B", "#64748B",
                "#DC2626"),
            new Palette("Ocean", "Deep teal with sea-glass accents.",
                "#071E26", "#0B2B35", "#14404D",
                "#071E26", "#1A4E5D", "#0F3540", "#14404D", "#05161C",
                "#4E7A87", "#14B8A6", "#38BDF8", "#E0F2F1", "#86B0BC",
                "#F87171"),
            new Palette("Forest", "Calm greens, easy on the eyes at night.",
                "#101810", "#182418", "#2A3A2A",
                "#101810", "#334633", "#1E2E1E", "#2A3A2A", "#0B120B",
                "#6B8069", "#22C55E", "#A3E635", "#E7F0E7", "#9DB39D",
                "#F87171"),
            new Palette("Sunset", "Warm plum with magenta and gold.",
                "#1A1214", "#241A1E", "#3A2A30",
                "#1A1214", "#47333B", "#2C2026", "#3A2A30", "#120C0E",
                "#7E5B67", "#F72585", "#FFB703", "#F5E9ED", "#B8949F",
                "#FF6B6B"),
            new Palette("Graphite", "No color at all — monochrome focus.",
                "#131313", "#1C1C1C", "#2C2C2C",
                "#131313", "#383838", "#232323", "#2C2C2C", "#0E0E0E",
                "#6E6E6E", "#9CA3AF", "#E5E7EB", "#EDEDED", "#9A9A9A",
                "#F87171"),
        };

        /// <summary>Body text font choices — family names resolved from the system.</summary>
        public static readonly string[] Fonts = new[]
        {
            "Inter", "Segoe UI", "Calibri", "Cambria", "Georgia", "Verdana", "Tahoma",
            "Trebuchet MS", "Bahnschrift", "Consolas", "Comic Sans MS",
        };

        public static readonly (string Name, double Scale)[] SizeChoices =
        {
            ("Compact", 0.9), ("Default", 1.0), ("Large", 1.12), ("Extra large", 1.25),
        };

        public static readonly string[] ButtonStyles = { "Rounded", "Pill", "Square" };

        /// <summary>Headings/display font choices — "" (none) means headings use the body font. The Melodrama
        /// option is bundled with the app (CynoVo/Assets/Fonts) and always available.</summary>
        public static readonly (string Name, string Value)[] DisplayFonts =
        {
            ("Melodrama (brand)", MelodramaUri), ("Same as body text", ""),
            ("Georgia", "Georgia"), ("Cambria", "Cambria"),
        };

        public static void Apply(Db db)
        {
            var app = System.Windows.Application.Current;
            // Without a running Application there are no resources to update, so nothing is
            // applied.
            if (app is null) return;

            var paletteName = db.GetSetting("UiPalette", DefaultPalette);
            // An unknown or removed palette name falls back to the first entry, so keep the
            // default palette first in the array.
            var p = Palettes.FirstOrDefault(x => x.Name == paletteName) ?? Palettes[0];

            string Pick(string key, string fallback)
            {
                var v = db.GetSetting(key, "");
                if (string.IsNullOrWhiteSpace(v)) return fallback;
                // A stored value is used only if WPF can parse it. Checking here rather than
                // relying on SetBrush matters because the accents also feed the gradient and the
                // readable-text choice. A bad value gives the palette colour instead of leaving an
                // earlier theme's brush in place.
                try { ColorConverter.ConvertFromString(v); return v; } catch { return fallback; }
            }

            var accent = Pick("UiAccent", p.Accent);
            var accent2 = Pick("UiAccent2", p.Accent2);

            // Only background, text and the two accents can be overridden by setting (UiBg,
            // UiText, UiAccent, UiAccent2). Every other brush comes from the palette.
            SetBrush(app, "BgBrush", Pick("UiBg", p.Bg));
            SetBrush(app, "CardBrush", p.Card);
            SetBrush(app, "CardBorderBrush", p.CardBorder);
            SetBrush(app, "FieldBgBrush", p.Field);
            SetBrush(app, "FieldBorderBrush", p.FieldBorder);
            SetBrush(app, "HoverBrush", p.Hover);
            SetBrush(app, "SelectedBrush", p.Selected);
            SetBrush(app, "SidebarBrush", p.Sidebar);
            SetBrush(app, "NavHeaderBrush", p.NavHeader ?? p.Sidebar);
            SetBrush(app, "AccentBrush", accent);
            SetBrush(app, "Accent2Brush", accent2);
            SetBrush(app, "TextBrush", Pick("UiText", p.Text));
            SetBrush(app, "TextDimBrush", p.TextDim);
            SetBrush(app, "DangerBrush", p.Danger);
            SetGradient(app, "AccentGradient", accent, accent2);

            // Be explicit (fixes navbar-looks-different-per-install contrast issues):
            // a button's label = readable against its background; the active sidebar link keeps that
            // against its own background; sidebar links use the explicit sidebar text colours.
            SetBrush(app, "OnAccentBrush", p.OnAccent ?? ReadableOn(accent));
            SetBrush(app, "SidebarTextBrush", p.SidebarText ?? p.Text);
            SetBrush(app, "SidebarTextDimBrush", p.SidebarTextDim ?? p.TextDim);
            SetBrush(app, "SidebarSelectedBrush", p.SidebarSelected ?? p.Selected);
            SetBrush(app, "SidebarHoverBrush", p.SidebarHover ?? p.Hover);   // text-on-hover must be readable

            // Font family — body text uses UiFont; PAGE HEADINGS (display text) use UiDisplayFont, defaulting to
            // the bundled Melodrama brand font (so even a change to the body font keeps the headings on-brand).
            var uiFamily = db.GetSetting("UiFont", DefaultFont);
            // An unusable family name throws, and the empty catch leaves the previous font
            // resource in place.
            try { app.Resources["AppFontFamily"] = new FontFamily(uiFamily); } catch { }
            var displayFamily = db.GetSetting("UiDisplayFont", MelodramaUri);
            try
            {
                // An empty display setting makes headings follow the body font.
                app.Resources["DisplayFontFamily"] = string.IsNullOrWhiteSpace(displayFamily)
                    ? new FontFamily(uiFamily)
                    : new FontFamily(displayFamily);      // "#Melodrama" resolves against this assembly's Fonts folder
            }
            catch { }

            // Font size — a multiplier over base pixel sizes.
            var scale = SizeChoices.FirstOrDefault(s => s.Name == db.GetSetting("UiFontSize", "Default")).Scale;
            // FirstOrDefault on a tuple array yields (null, 0) for an unknown name, so a Scale of
            // 0 means no match and is reset to 1.0.
            if (scale <= 0) scale = 1.0;
            app.Resources["FontSizeLabel"]  = 11.0 * scale;
            app.Resources["FontSizeSmall"]  = 12.0 * scale;
            // For example, "Large" gives 13 × 1.12 = 14.56 px body text and 26 × 1.12 = 29.12 px
            // headings.
            app.Resources["FontSizeBody"]   = 13.0 * scale;
            app.Resources["FontSizeH2"]     = 16.0 * scale;
            app.Resources["FontSizeStat"]   = 22.0 * scale;
            app.Resources["FontSizeH1"]     = 26.0 * scale;

            // Corners.
            var (btn, field, card) = db.GetSetting("UiCorner", "Rounded") switch
            {
                "Pill"   => (18.0, 12.0, 22.0),
                "Square" => (2.0, 2.0, 4.0),
                _        => (10.0, 8.0, 16.0),   // Rounded (default)
            };
            app.Resources["ButtonCornerRadius"] = new CornerRadius(btn);
            app.Resources["FieldCornerRadius"]  = new CornerRadius(field);
            app.Resources["CardCornerRadius"]   = new CornerRadius(card);
        }

        private static void SetBrush(Application app, string key, string hex)
        {
            try
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                // Frozen brushes are read-only, so one instance can be shared by every element
                // using the resource, across threads, without change tracking.
                brush.Freeze();
                app.Resources[key] = brush;
            }
            catch { /* invalid color string — keep the existing resource */ }
        }

        private static void SetGradient(Application app, string key, string hex1, string hex2)
        {
            try
            {
                var c1 = (Color)ColorConverter.ConvertFromString(hex1);
                var c2 = (Color)ColorConverter.ConvertFromString(hex2);
                // The gradient runs diagonally from top-left (accent) to bottom-right (accent2).
                var brush = new LinearGradientBrush(c1, c2,
                    new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
                brush.Freeze();
                app.Resources[key] = brush;
            }
            catch { }
        }

        /// <summary>True if the string is a colour WPF can parse (e.g. "#F9F6ED"). For theme checks.</summary>
        public static bool IsValidHex(string hex)
        {
            // Leading and trailing spaces are ignored. Null or unparsable input returns false
            // because the exception is caught.
            try { ColorConverter.ConvertFromString(hex.Trim()); return true; }
            catch { return false; }
        }

        /// <summary>Deep teal or ivory, whichever reads best on the given background (WCAG relative luminance).</summary>
        private static string ReadableOn(string backgroundHex)
        {
            static double Channel(byte v)
            {
                double c = v / 255.0;
                // This is sRGB channel linearisation as used by WCAG relative luminance.
                return c <= 0.03928 ? c / 12.92 : System.Math.Pow((c + 0.055) / 1.055, 2.4);
            }
            try
            {
                var c = (Color)ColorConverter.ConvertFromString(backgroundHex);
                var lum = 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
                // For example, lime #D2D758 gives about 0.137 + 0.486 + 0.007 = 0.63, which is
                // above 0.4, so it gets deep-teal ink. Unparsable colours get ivory.
                return lum > 0.4 ? "#012425" : "#F9F6ED";   // light bg → teal-900 ink, dark bg → ivory
            }
            catch { return "#F9F6ED"; }
        }
    }
}
