using System.IO;

namespace CynoVo.Services.Import;

/// <summary>
/// What <see cref="TableExtractor"/> hands back: a grid of rows and columns, plus where it
/// came from. Everything downstream works on this and never needs to know whether the
/// statement was a .pdf, an .xlsx or a .csv.
/// </summary>
public sealed class TableData
{
    public List<List<string>> Rows { get; init; } = new();

    /// <summary>What kind of file the table came from.</summary>
    public string Format { get; init; } = "";

    /// <summary>Extra notes on how the file was read; empty when there are none.</summary>
    public string Detail { get; init; } = "";

    /// <summary>The plain text, when the source was text.</summary>
    public string Text { get; init; }

    /// <summary>How the text's lines were read, when the rows came from text by pattern.</summary>
    public LinePatternScan? Scan { get; init; }

    /// <summary>
    /// Rows can be ragged, so the width is the longest row.
    /// </summary>
    public int Width => Rows.Count == 0 ? 0 : Rows.Max(r => r.Count);

    public bool LooksTabular => Rows.Count >= 2 && Width >= 2;

    public static TableData Empty(string format, string text = null) =>
        new() { Format = format, Text = text };

    /// <summary>
    /// Any out-of-range row or column, including the -1 used for "not found", reads as an empty
    /// string. Callers can pass unmatched column indexes without checking them first.
    /// </summary>
    public string Cell(int row, int column) =>
        row >= 0 && row < Rows.Count && column >= 0 && column < Rows[row].Count
            ? Rows[row][column].Trim()
            : "";
}

/// <summary>
/// Picks the right reader for a statement file and returns it as a <see cref="TableData"/>.
/// PDFs go through <see cref="PdfText"/>; spreadsheets through <see cref="XlsxTable"/>;
/// everything else is read as delimited text.
/// </summary>
public static class TableExtractor
{
    public static readonly string[] TabularExtensions =
        { ".csv", ".tsv", ".txt", ".xlsx", ".xlsm", ".xls", ".htm", ".html", ".pdf" };

    public static readonly string[] ImageExtensions =
        { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff" };

    public static bool IsImage(string path) =>
        ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    public static bool IsTabular(string path) =>
        TabularExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    public static TableData Read(string path)
    {
        // The extension only picks the reader; it is not validated against the content.
        string ext = Path.GetExtension(path).ToLowerInvariant();

        if (ext == ".pdf")
            return PdfText.Read(path);

        // A zip container is read as a workbook, whatever its extension.
        if (XlsxTable.IsZipContainer(path))
            return XlsxTable.Read(path);

        if (ext is ".xls" or ".xlsx" or ".xlsm")
        {
            // Legacy .xls (binary BIFF) can't be read — say so plainly.
            if (HtmlTable.LooksLikeHtml(path)) return HtmlTable.Read(path);

            TableData asText = DelimitedTable.Read(path);
            // Text that doesn't form at least two rows and two columns is treated as an unreadable
            // binary workbook.
            if (asText.LooksTabular) return asText;

            throw new InvalidDataException(
                "This is a legacy .xls workbook (the pre-2007 binary format), which can't be read directly. "
                + "Open it in Excel or Google Sheets and save it as .xlsx or .csv, then import that.");
        }

        if (HtmlTable.LooksLikeHtml(path)) return HtmlTable.Read(path);

        return DelimitedTable.Read(path);
    }

    /// <summary>A one-line description of what was read, for the review's provenance note.</summary>
    public static string Describe(TableData table)
        => table.Detail.Length == 0 ? table.Format : $"{table.Format} · {table.Detail}";
}
