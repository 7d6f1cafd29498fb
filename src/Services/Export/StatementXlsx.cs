/*
 * Builds a minimal .xlsx file from a StatementDocument. Write turns each sheet row into an XML
 * string through the local Row helper, in display order. It then wraps those rows in a worksheet
 * with four fixed column widths and adds the fixed package, relationship, workbook and stylesheet
 * parts. Each part is written as one zip entry. The style numbers Row writes (1 to 3) are
 * positions in the stylesheet's cellXfs list, so the two must be changed together.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace CynoVo.Services.Export;

/// <summary>
/// An Excel workbook of a <see cref="StatementDocument"/>: one sheet laid out like the CSV
/// (section, label, detail, amount), with the title on top, subtotals and the bottom line in
/// bold and amounts as numbers. Written with the framework's zip writer, as plain SpreadsheetML.
/// </summary>
public static class StatementXlsx
{
    public static void Write(StatementDocument doc, string path)
    {
        var rows = new List<string>();
        // Cells fill columns by position, starting at A. A null cell writes nothing, which leaves
        // that column empty while later cells keep their letters. The character arithmetic only
        // yields letters for the first 26 cells; every call here passes at most four.
        void Row(bool bold, params object?[] cells)
        {
            // The row number is one more than the rows already stored, so rows must be added top
            // to bottom. For example, the third call writes r="3" with cells A3, B3 and so on.
            var r = rows.Count + 1;
            var sb = new StringBuilder($"<row r=\"{r}\">");
            for (var i = 0; i < cells.Length; i++)
            {
                var at = $"{(char)('A' + i)}{r}";
                switch (cells[i])
                {
                    case null: break;
                    case decimal d:
                        // The invariant culture always writes '.' as the decimal separator, as the
                        // XML needs. Style 2 shows the #,##0.00 format, and style 3 adds bold.
                        sb.Append($"<c r=\"{at}\" s=\"{(bold ? 3 : 2)}\"><v>{d.ToString(CultureInfo.InvariantCulture)}</v></c>");
                        break;
                    default:
                        // Anything else is written as an inline string, XML-escaped, with
                        // xml:space="preserve" so spaces at either end survive. Bold text takes
                        // style 1; plain text has no s attribute, which means style 0.
                        sb.Append($"<c r=\"{at}\" t=\"inlineStr\"{(bold ? " s=\"1\"" : "")}><is><t xml:space=\"preserve\">{SecurityElement.Escape(cells[i]!.ToString())}</t></is></c>");
                        break;
                }
            }
            rows.Add(sb.Append("</row>").ToString());
        }

        Row(true, doc.Title);
        // The subtitle sits in column A only and stays unstyled.
        Row(false, $"{doc.ScopeLabel} · {doc.PeriodLabel} · generated {doc.GeneratedAt:yyyy-MM-dd HH:mm}");
        Row(true, "Section", "Label", "Detail", "Amount");
        foreach (var section in doc.Sections)
        {
            foreach (var line in section.Lines)
                Row(false, section.Title, line.Label, line.Detail, line.Amount);
            // A subtotal row repeats the section title in column A and leaves Detail (C) empty.
            Row(true, section.Title, "Subtotal — " + section.Title, null, section.Subtotal);
        }
        Row(true, null, doc.BottomLineLabel, null, doc.BottomLine);
        // The notes row appears only when there is note text, and the text goes in the Detail
        // column.
        if (doc.Notes.Length > 0) Row(false, null, "Notes", doc.Notes);

        var sheet = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
            + "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
            + "<cols><col min=\"1\" max=\"1\" width=\"24\" customWidth=\"1\"/><col min=\"2\" max=\"2\" width=\"44\" customWidth=\"1\"/>"
            + "<col min=\"3\" max=\"3\" width=\"36\" customWidth=\"1\"/><col min=\"4\" max=\"4\" width=\"16\" customWidth=\"1\"/></cols>"
            + "<sheetData>" + string.Join("", rows) + "</sheetData></worksheet>";

        // Keys are zip entry names with no leading slash, while the content-type overrides use
        // absolute part names. In the workbook's relationships, rId1 is the sheet and rId2 is the
        // styles part.
        var parts = new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"
                + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>"
                + "</Types>",
            ["_rels/.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>"
                + "</Relationships>",
            ["xl/workbook.xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
                + "<sheets><sheet name=\"Statement\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
            ["xl/_rels/workbook.xml.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>"
                + "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>"
                + "</Relationships>",
            // Styles: 0 plain, 1 bold text, 2 an amount, 3 a bold amount (#,##0.00 is built-in format 4).
            ["xl/styles.xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
                + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
                + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
                + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
                + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
                + "<cellXfs count=\"4\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>"
                + "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>"
                + "<xf numFmtId=\"4\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>"
                + "<xf numFmtId=\"4\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\" applyFont=\"1\"/></cellXfs>"
                + "</styleSheet>",
            ["xl/worksheets/sheet1.xml"] = sheet,
        };

        // Create mode needs a file that doesn't exist yet, so an older export at the same path is
        // removed first.
        if (File.Exists(path)) File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, xml) in parts)
        {
            // UTF8Encoding(false) writes no byte-order mark. Disposing the writer at the end of
            // each pass closes its entry, and in Create mode only one entry may be open at a time.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write(xml);
        }
    }
}
