using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace CynoVo.Services.Supabase;

/// Turn the 2FA QR into a drawable image with no QR library and no inference.
///
/// GoTrue's `totp.qr_code` is NOT the SVG image the name suggests: it is a `data:` URI of a BARE
/// path fragment, no `<svg>` element, no viewBox, e.g.
///   data:image/svg+xml;utf-8,<rect x="0" y="0" width="4" height="4" fill="#fff"/><path fill="#000000" d="..."/>
///
/// Parsing reads `<rect>` and `<path>` elements; `<svg>`, viewBox and width/height are read when
/// present and left out otherwise. Light-filled shapes are background, not modules, and are skipped.
///
/// Produces a frozen DrawingImage, so no network, no IO and no UI thread are needed.
public static partial class TotpQr
{
    /// <summary>
    /// Exactly one of Box or PathData is set: Box for a rect, PathData for a path.
    /// </summary>
    public sealed record Shape(Rect? Box, string? PathData);

    /// Parsed geometry of the QR: the SVG canvas (null when none is declared) and the dark modules.
    public sealed record Parsed(Size? Canvas, IReadOnlyList<Shape> Shapes);

    /// The data-URI payload as text. Gotrue sends base64 for the `data:...;base64,` form and
    /// percent-encoded UTF-8 for the charset form.
    public static string Unwrap(string qr)
    {
        string value = (qr ?? "").Trim();
        if (!value.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            // Anything that is not a data URI is treated as the markup itself.
            return value;
        }
        int comma = value.IndexOf(',');
        if (comma < 0)
        {
            // A data URI with no comma has no payload, so nothing is parsed.
            return "";
        }
        string meta = value[..comma];
        string payload = value[(comma + 1)..];
        if (meta.EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            }
            catch (FormatException)
            {
                // Bad base64 yields empty text, so ToImage returns null.
                return "";
            }
        }
        // The charset form may arrive raw or percent-encoded; a payload with no '%' is returned as
        // is.
        return payload.Contains('%') ? Uri.UnescapeDataString(payload) : payload;
    }

    public static Parsed Parse(string qr)
    {
        string svg = Unwrap(qr);
        var shapes = new List<Shape>();

        foreach (Match m in RectTag().Matches(svg))
        {
            var attrs = Attributes(m.Groups[1].Value);
            if (IsLight(FillOf(attrs)))
            {
                continue;
            }
            double width = Num(attrs, "width"), height = Num(attrs, "height");
            // A missing, zero or unparsable size drops the rect.
            if (width > 0 && height > 0)
            {
                shapes.Add(new Shape(new Rect(Num(attrs, "x"), Num(attrs, "y"), width, height), null));
            }
        }
        foreach (Match m in PathTag().Matches(svg))
        {
            var attrs = Attributes(m.Groups[1].Value);
            if (!IsLight(FillOf(attrs)) && attrs.TryGetValue("d", out string? d) && d.Trim().Length > 0)
            {
                shapes.Add(new Shape(null, d));
            }
        }

        return new Parsed(CanvasOf(svg), shapes);
    }

    /// The QR as an ImageSource, or null when nothing renderable could be read. The image is
    /// frozen, so it can be used from any thread.
    public static ImageSource? ToImage(string qr)
    {
        try
        {
            Parsed parsed = Parse(qr);
            // With no dark shapes, return null rather than a blank white square.
            if (parsed.Shapes.Count == 0)
            {
                return null;
            }
            // Nonzero keeps overlapping rects and subpaths filled; EvenOdd would punch holes where
            // modules overlap.
            var group = new GeometryGroup { FillRule = FillRule.Nonzero };
            foreach (Shape shape in parsed.Shapes)
            {
                if (shape.Box is { } box)
                {
                    group.Children.Add(new RectangleGeometry(box));
                }
                else if (shape.PathData is { } data)
                {
                    // Presentation's default path parser throws FormatException on a malformed `d`,
                    // so an unrecognised generator degrades to "no image" rather than a half drawn one.
                    group.Children.Add(Geometry.Parse(data));
                }
            }
            Rect modules = group.Bounds;
            // The declared canvas is used when it CONTAINS the modules. Otherwise fall back to the
            // content bounds with a quiet margin.
            Rect area = parsed.Canvas is { } canvas && canvas.Width >= modules.Right && canvas.Height >= modules.Bottom
                ? new Rect(0, 0, canvas.Width, canvas.Height)
                : Rect.Inflate(modules, modules.Width / 8, modules.Height / 8);

            DrawingGroup drawing = new();
            // The background is added first so it draws beneath the modules.
            drawing.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(area)));
            drawing.Children.Add(new GeometryDrawing(Brushes.Black, null, group));

            var image = new DrawingImage(drawing);
            image.Freeze();

            return image;
        }
        catch
        {
            // Any parse or geometry failure, such as a bad `d`, means no image.
            return null;
        }
    }

    private static Size? CanvasOf(string svg)
    {
        Match tag = SvgTag().Match(svg);
        if (!tag.Success)
        {
            return null;
        }
        var attrs = Attributes(tag.Groups[1].Value);
        if (attrs.TryGetValue("viewBox", out string? viewBox))
        {
            // For "0 0 25 25" this gives 25x25; min-x and min-y are ignored.
            string[] parts = viewBox.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 4
                && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double w)
                && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double h)
                && w > 0 && h > 0)
            {
                return new Size(w, h);
            }
        }
        double width = Num(attrs, "width"), height = Num(attrs, "height");
        return width > 0 && height > 0 ? new Size(width, height) : null;
    }

    private static Dictionary<string, string> Attributes(string text)
    {
        // Names are matched case-insensitively, so "viewbox" is found as "viewBox".
        var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Attribute().Matches(text))
        {
            // Group 3 holds a double-quoted value and group 4 a single-quoted one. A repeated
            // attribute keeps its last value.
            attrs[m.Groups[1].Value] = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
        }
        return attrs;
    }

    private static string FillOf(Dictionary<string, string> attrs)
    {
        // CSS precedence: an inline `style` declaration overrides the presentation attribute,
        // so check it FIRST. `<rect style="fill:#fff" height="4" width="4"/>` is a background
        // that must be skipped; reading `fill` first would paint it dark.
        if (attrs.TryGetValue("style", out string? style))
        {
            foreach (string decl in style.Split(';'))
            {
                string[] kv = decl.Split(':', 2);
                if (kv.Length == 2 && kv[0].Trim().Equals("fill", StringComparison.OrdinalIgnoreCase))
                {
                    return kv[1].Trim();
                }
            }
        }
        // No fill given means the SVG default, black, so an unfilled shape counts as a dark
        // module.
        return attrs.TryGetValue("fill", out string? fill) ? fill.Trim() : "black";
    }

    /// Only light fills (the white background) are skipped; everything else is a dark module that
    /// must reach the image, since silently painting nothing would be a wrong-but-plausible picture.
    private static bool IsLight(string fill)
    {
        // Spaces are removed so "rgb(255, 255, 255)" matches too.
        string f = fill.Replace(" ", "").ToLowerInvariant();
        return f is "none" or "transparent" or "white" or "#fff" or "#ffffff" or "rgb(255,255,255)";
    }

    private static double Num(Dictionary<string, string> attrs, string name)
    {
        if (!attrs.TryGetValue(name, out string? value))
        {
            return 0;
        }
        value = value.Trim();
        if (value.EndsWith("px", StringComparison.OrdinalIgnoreCase))
        {
            // "4px" becomes 4; any other unit fails to parse and yields 0.
            value = value[..^2];
        }
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ? result : 0;
    }

    [GeneratedRegex(@"<svg\b([^>]*)>", RegexOptions.IgnoreCase)] private static partial Regex SvgTag();
    /// <summary>
    /// The lazy match with an optional slash keeps a self-closing "/" out of the attribute text.
    /// </summary>
    [GeneratedRegex(@"<rect\b([^>]*?)/?>", RegexOptions.IgnoreCase)] private static partial Regex RectTag();
    [GeneratedRegex(@"<path\b([^>]*?)/?>", RegexOptions.IgnoreCase)] private static partial Regex PathTag();
    [GeneratedRegex("""([\w:-]+)\s*=\s*("([^"]*)"|'([^']*)')""")] private static partial Regex Attribute();
}
