using System.Text.RegularExpressions;

namespace CynoVo.Services.Import;

/// <summary>
/// What reading a statement's text line by line came to: how many lines there were, how many
/// began with a date, how many were read as rows, and how many were dated with no year that the
/// document's period could supply. Says why no rows came out when none did.
/// </summary>
public sealed class LinePatternScan
{
    public int Lines { get; init; }
    public int Dated { get; init; }
    public int Rows { get; init; }
    public int YearUnknown { get; init; }

    /// <summary>The end of the sentence "no transactions were read from it, because …".</summary>
    public string WhyNoRows()
    {
        if (Lines == 0) return "the document has no text to read.";
        if (YearUnknown > 0 && Rows == 0)
            return $"its {YearUnknown} dated line(s) give no year and the document doesn't say what period it covers.";
        if (Dated == 0) return "no line of it starts with a date.";
        if (Rows == 0) return $"none of its {Dated} dated line(s) ends with an amount.";
        return "its rows didn't line up with a date and an amount column.";
    }
}

public static partial class PdfText
{
    private static readonly Regex NoYearRx = new(@"^(?<lead>\s*)(?<m>\d{1,2})[/\-](?<d>\d{1,2})(?=\s+\S)", RegexOptions.Compiled);

    /// <summary>
    /// Reads a statement's text (a text layer, a scan's OCR, or stored text) the way <see cref="Read"/>
    /// reads a PDF. A line dated like “03/29” takes its year from the period the document states;
    /// without one it is counted, not guessed at.
    /// </summary>
    public static TableData ReadText(string text, string format, string detail)
    {
        text ??= "";
        var period = StatementParser.Parse(text, null, null, "");
        var lines = text.Replace("\r", "").Split('\n');
        var yearUnknown = 0;
        for (var i = 0; i < lines.Length; i++)
        {
            var m = NoYearRx.Match(lines[i]);
            if (!m.Success || DateLeadRx.IsMatch(lines[i])) continue;
            var month = int.Parse(m.Groups["m"].Value);
            if (month is < 1 or > 12) continue;
            if (period.PeriodEnd is not { } end) { yearUnknown++; continue; }
            // A December line on a statement ending in January belongs to the year before.
            var year = month > end.Month && period.PeriodStart is { } start && start.Year < end.Year ? start.Year : end.Year;
            lines[i] = $"{m.Groups["lead"].Value}{month}/{m.Groups["d"].Value}/{year}{lines[i][(m.Index + m.Length)..]}";
        }

        var dated = string.Join("\n", lines);
        var spaced = SpacedGrid(dated);
        var pattern = PatternGrid(dated);
        var columnar = LooksColumnar(spaced);
        var scan = new LinePatternScan
        {
            Lines = lines.Count(l => l.Trim().Length > 0),
            Dated = lines.Count(l => DateLeadRx.IsMatch(l)),
            Rows = Math.Max(0, pattern.Count - 1),
            YearUnknown = yearUnknown,
        };

        return new TableData
        {
            Rows = columnar || pattern.Count <= 1 ? spaced : pattern,
            Format = format,
            Detail = columnar || pattern.Count <= 1 ? detail : (detail.Length > 0 ? detail + ", " : "") + "rows read by pattern",
            Text = text,
            Scan = scan,
        };
    }
}
