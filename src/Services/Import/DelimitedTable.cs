using System.IO;
using System.Text;

namespace CynoVo.Services.Import;

/// <summary>
/// Reads a delimited text export (CSV, TSV, semicolon or pipe separated) into a <see cref="TableData"/>.
/// The separator is the one that splits the first lines into the most columns, the same number on
/// each line; quoted cells keep their separators and line breaks.
/// </summary>
public static class DelimitedTable
{
    private static readonly char[] Separators = { ',', ';', '\t', '|' };

    public static TableData Read(string path) => Parse(ReadAllText(path));

    /// <summary>Delimited text read as a table, with the separator that fits its lines best.</summary>
    public static TableData Parse(string text)
    {
        var separator = Guess(text);
        return new TableData
        {
            Rows = Split(text, separator),
            Format = separator switch { '\t' => "TSV", ',' => "CSV", _ => "Text" },
            Detail = separator is ',' or '\t' ? "" : $"separated by “{separator}”",
            Text = text,
        };
    }

    /// <summary>
    /// The whole file as text: UTF-8 (with or without a byte-order mark) or UTF-16 with a mark,
    /// and Windows-1252 for the older exports that are neither.
    /// </summary>
    public static string ReadAllText(string path)
    {
        var bytes = File.ReadAllBytes(path);
        using var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, true), true);
        try { return reader.ReadToEnd(); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(bytes); }
    }

    private static char Guess(string text)
    {
        var sample = text.Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0).Take(20).ToList();
        var best = ',';
        var bestScore = 0;
        foreach (var separator in Separators)
        {
            var widths = sample.Select(l => SplitLine(l, separator).Count).ToList();
            if (widths.Count == 0) continue;
            // The width most lines share, times how many share it: a title line of another width
            // costs little, a separator that only turns up in descriptions scores low.
            var common = widths.GroupBy(w => w).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).First();
            var score = common.Key > 1 ? common.Key * common.Count() : 0;
            if (score > bestScore) { bestScore = score; best = separator; }
        }
        return best;
    }

    /// <summary>Splits the text into rows, letting a quoted cell run over a line break.</summary>
    public static List<List<string>> Split(string text, char separator)
    {
        var rows = new List<List<string>>();
        var pending = new StringBuilder();
        foreach (var line in text.Replace("\r", "").Split('\n'))
        {
            if (pending.Length > 0) pending.Append('\n');
            pending.Append(line);
            // An odd number of quotes leaves a cell open, so the next line belongs to it.
            if (pending.ToString().Count(c => c == '"') % 2 == 1) continue;
            var cells = SplitLine(pending.ToString(), separator);
            pending.Clear();
            if (cells.Any(c => c.Trim().Length > 0)) rows.Add(cells);
        }
        if (pending.Length > 0) rows.Add(SplitLine(pending.ToString(), separator));
        return rows;
    }

    private static List<string> SplitLine(string line, char separator)
    {
        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (c == separator && !quoted) { cells.Add(cell.ToString()); cell.Clear(); }
            else cell.Append(c);
        }
        cells.Add(cell.ToString());
        return cells;
    }
}
