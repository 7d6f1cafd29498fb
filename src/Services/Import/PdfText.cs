/*
 * Turns the text layer of a PDF, read page by page through Docnet, into a grid of cells. Read
 * first splits each line on runs of two or more spaces or on tabs, and keeps that grid if enough
 * lines yield three or more cells. Otherwise it rebuilds rows from lines that begin with a date
 * and end in one or two money amounts, giving a grid headed Date, Description, Amount and an
 * optional Balance. HasTextLayer samples up to three pages to judge whether the PDF holds enough
 * letters and digits to read at all.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Docnet.Core;
using Docnet.Core.Models;

namespace CynoVo.Services.Import
{
    public static partial class PdfText
    {
        /// <summary>
        /// This is a per-page figure: with three pages sampled, at least 360 letters or digits are
        /// needed.
        /// </summary>
        private const int MeaningfulCharsPerPage = 120;
        private const int MaxPages = 40;

        public static string Extract(string pdfPath, int maxPages = MaxPages)
        {
            var sb = new StringBuilder();
            using var reader = DocLib.Instance.GetDocReader(pdfPath, new PageDimensions(1600, 2800));
            int pages = System.Math.Min(reader.GetPageCount(), maxPages);
            for (int i = 0; i < pages; i++)
            {
                using var page = reader.GetPageReader(i);
                var text = page.GetText();
                // Blank pages add nothing, and every kept page ends with a line break.
                if (!string.IsNullOrWhiteSpace(text))
                    sb.AppendLine(text);
            }
            return sb.ToString();
        }

        public static bool HasTextLayer(string pdfPath)
        {
            try
            {
                using var reader = DocLib.Instance.GetDocReader(pdfPath, new PageDimensions(1600, 2800));
                int pages = System.Math.Min(reader.GetPageCount(), 3);
                if (pages == 0) return false;

                int letters = 0;
                for (int i = 0; i < pages; i++)
                {
                    using var page = reader.GetPageReader(i);
                    letters += (page.GetText() ?? "").Count(char.IsLetterOrDigit);
                }
                // For example, two sampled pages with 250 letters and digits in total pass, since
                // 250 is at least 240.
                return letters >= MeaningfulCharsPerPage * pages;
            }
            catch
            {
                // Any failure while opening or reading the file counts as having no text layer.
                return false;
            }
        }

        public static TableData Read(string pdfPath)
        {
            var text = Extract(pdfPath, MaxPages);
            if (string.IsNullOrWhiteSpace(text))
                return TableData.Empty("PDF", null);

            var spaced = SpacedGrid(text);
            if (LooksColumnar(spaced))
                return new TableData { Rows = spaced, Format = "PDF", Detail = "text layer", Text = text };

            var rows = PatternGrid(text);
            // When the pattern pass finds no data rows beneath its header, the column split is
            // returned anyway so the caller still has a grid.
            if (rows.Count <= 1)
                return new TableData { Rows = spaced, Format = "PDF", Detail = "text layer", Text = text };

            return new TableData
            {
                Rows = rows,
                Format = "PDF",
                Detail = "text layer, rows read by pattern",
                Text = text,
            };
        }

        private static List<List<string>> SpacedGrid(string text)
        {
            var grid = new List<List<string>>();
            foreach (var line in text.Replace("\r", "").Split('\n'))
            {
                if (line.Trim().Length == 0) continue;
                var cells = Regex.Split(line.TrimEnd(), "\\s{2,}|\\t")
                                 .Select(c => c.Trim())
                                 .Where(c => c.Length > 0)
                                 .ToList();
                if (cells.Count > 0)
                    grid.Add(cells);
            }
            return grid;
        }

        /// <summary>
        /// Requires at least 2 rows with three or more cells, making up at least half of all rows.
        /// For example, 5 such rows out of 10 pass, but 4 out of 10 do not.
        /// </summary>
        private static bool LooksColumnar(List<List<string>> rows)
        {
            if (rows.Count < 2) return false;
            int withColumns = rows.Count(r => r.Count >= 3);
            return withColumns >= 2 && withColumns * 2 >= rows.Count;
        }

        /// <summary>
        /// Accepts three date shapes at the start of a line: numbers joined by slash, dash or dot;
        /// a day, a month name and a year; or a month name, a day and a year. Whitespace must
        /// follow the date, and then the rest of the line.
        /// </summary>
        private static readonly Regex DateLeadRx = new(
            "^\\s*(?<date>\\d{1,4}[/\\-.]\\d{1,2}[/\\-.]\\d{2,4}|\\d{1,2}\\s+[A-Za-z]{3,9}\\.?\\s+\\d{2,4}|[A-Za-z]{3,9}\\.?\\s+\\d{1,2},?\\s+\\d{2,4})\\s+(?<rest>\\S.*)$",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches a single amount at the very end of the text, preceded by whitespace or standing
        /// alone. It needs exactly two decimals and may carry parentheses, a sign, a dollar sign,
        /// thousands commas, a trailing minus or a DR/CR suffix.
        /// </summary>
        private static readonly Regex TrailingMoneyRx = new(
            "(?:^|\\s)(?<amount>\\(?[-+]?\\$?\\d[\\d,]*\\.\\d{2}\\)?-?(?:\\s*(?:DR|CR))?)$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static List<List<string>> PatternGrid(string text)
        {
            var parsed = new List<(string Date, string Description, List<string> Money)>();
            int widest = 0;

            foreach (var raw in text.Replace("\r", "").Split('\n'))
            {
                var m = DateLeadRx.Match(raw);
                if (!m.Success) continue;

                var tail = m.Groups["rest"].Value.TrimEnd();
                var money = new List<string>();

                // Amounts are taken from the right, and each is inserted at the front, so line
                // order is kept. For example, "Coffee 4.50 1,234.56" gives the amounts 4.50 and
                // 1,234.56 with "Coffee" as the description.
                while (money.Count < 2)
                {
                    var hit = TrailingMoneyRx.Match(tail);
                    if (!hit.Success) break;
                    money.Insert(0, hit.Groups["amount"].Value.Trim());
                    tail = tail[..hit.Index].TrimEnd();
                }

                // Lines with no trailing amount, or with nothing left over for a description, are
                // skipped.
                if (money.Count == 0 || tail.Length == 0) continue;

                parsed.Add((m.Groups["date"].Value.Trim(), tail, money));
                widest = System.Math.Max(widest, money.Count);
            }

            var grid = new List<List<string>>();
            if (parsed.Count == 0) return grid;

            var header = new List<string> { "Date", "Description", "Amount" };
            // A Balance column appears when any row had two amounts. Rows with only one amount
            // then get an empty balance cell.
            if (widest >= 2) header.Add("Balance");
            grid.Add(header);

            foreach (var (date, desc, money) in parsed)
            {
                var row = new List<string> { date, desc, money[0] };
                if (widest >= 2)
                    row.Add(money.Count > 1 ? money[1] : "");
                grid.Add(row);
            }
            return grid;
        }
    }
}
