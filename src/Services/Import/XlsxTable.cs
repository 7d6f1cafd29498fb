using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;

namespace CynoVo.Services.Import;

/// <summary>
/// Reads the first worksheet of an .xlsx workbook into a <see cref="TableData"/>, with the
/// framework's zip and XML readers. Shared and inline strings come back as text, numbers in the
/// invariant culture, and a number formatted as a date as yyyy-MM-dd.
/// </summary>
public static class XlsxTable
{
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>True when the file starts like a zip archive, as every .xlsx does.</summary>
    public static bool IsZipContainer(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var head = new byte[4];
            return stream.Read(head, 0, 4) == 4 && head[0] == 'P' && head[1] == 'K' && head[2] == 3 && head[3] == 4;
        }
        catch (IOException)
        {
            return false;
        }
    }

    public static TableData Read(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        XDocument? Load(string name) => zip.GetEntry(name) is { } entry ? XDocument.Load(entry.Open()) : null;

        var book = Load("xl/workbook.xml") ?? throw new InvalidDataException("This workbook has no sheets.");
        var sheet = book.Descendants(Main + "sheet").FirstOrDefault()
            ?? throw new InvalidDataException("This workbook has no sheets.");
        var target = Load("xl/_rels/workbook.xml.rels")?.Descendants(PackageRel + "Relationship")
            .FirstOrDefault(r => (string?)r.Attribute("Id") == (string?)sheet.Attribute(Rel + "id"))
            ?.Attribute("Target")?.Value ?? "worksheets/sheet1.xml";
        var sheetPath = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;

        var shared = Load("xl/sharedStrings.xml")?.Root?.Elements(Main + "si")
            .Select(si => string.Concat(si.Descendants(Main + "t").Select(t => t.Value))).ToList() ?? new List<string>();
        var dateStyles = DateStyles(Load("xl/styles.xml"));

        var rows = new List<List<string>>();
        foreach (var row in (Load(sheetPath) ?? throw new InvalidDataException("The first sheet is missing.")).Descendants(Main + "row"))
        {
            var cells = new List<string>();
            foreach (var c in row.Elements(Main + "c"))
            {
                var column = ColumnOf((string?)c.Attribute("r")) ?? cells.Count;
                while (cells.Count < column) cells.Add("");
                cells.Add(CellText(c, shared, dateStyles));
            }
            if (cells.Any(x => x.Trim().Length > 0)) rows.Add(cells);
        }

        return new TableData
        {
            Rows = rows,
            Format = "Excel",
            Detail = $"sheet “{(string?)sheet.Attribute("name")}”",
        };
    }

    private static string CellText(XElement c, List<string> shared, HashSet<int> dateStyles)
    {
        var type = (string?)c.Attribute("t");
        var value = c.Element(Main + "v")?.Value ?? "";
        switch (type)
        {
            case "s":
                return int.TryParse(value, out var i) && i >= 0 && i < shared.Count ? shared[i] : "";
            case "inlineStr":
                return string.Concat(c.Descendants(Main + "t").Select(t => t.Value));
            case "b":
                return value == "1" ? "TRUE" : "FALSE";
            case "str":
            case "e":
                return value;
        }

        // A number whose style is a date format is an OLE date serial.
        var style = (int?)c.Attribute("s") ?? 0;
        if (dateStyles.Contains(style) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial))
            return DateTime.FromOADate(serial).ToString(serial % 1 == 0 ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        return value;
    }

    /// <summary>The indexes of the cell formats that show a number as a date.</summary>
    private static HashSet<int> DateStyles(XDocument? styles)
    {
        var result = new HashSet<int>();
        if (styles?.Root is not { } root) return result;

        var custom = root.Element(Main + "numFmts")?.Elements(Main + "numFmt")
            .Where(f => LooksLikeDate((string?)f.Attribute("formatCode") ?? ""))
            .Select(f => (int?)f.Attribute("numFmtId") ?? -1)
            .ToHashSet() ?? new HashSet<int>();

        var index = 0;
        foreach (var xf in root.Element(Main + "cellXfs")?.Elements(Main + "xf") ?? Enumerable.Empty<XElement>())
        {
            var id = (int?)xf.Attribute("numFmtId") ?? 0;
            // 14 to 22 and 45 to 47 are the built-in date and time formats.
            if (id is >= 14 and <= 22 or >= 45 and <= 47 || custom.Contains(id)) result.Add(index);
            index++;
        }
        return result;
    }

    private static bool LooksLikeDate(string code)
    {
        // Quoted text and bracketed colours or conditions aren't part of the pattern.
        var bare = System.Text.RegularExpressions.Regex.Replace(code, "\"[^\"]*\"|\\[[^\\]]*\\]", "");
        return bare.IndexOfAny(new[] { 'd', 'y' }) >= 0 || bare.Contains("mmm");
    }

    /// <summary>"C7" gives 2: the zero-based column of a cell reference.</summary>
    private static int? ColumnOf(string? reference)
    {
        if (string.IsNullOrEmpty(reference)) return null;
        var column = 0;
        foreach (var ch in reference.TakeWhile(char.IsLetter))
            column = column * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        return column == 0 ? null : column - 1;
    }
}
