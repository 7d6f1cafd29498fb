/*
 * Finds the most table-like grid of cell text in an HTML page using regular expressions, without
 * building a DOM. Parse strips script, style and comment blocks, collects every table region by
 * pairing opening and closing tags on a stack, blanks out tables nested inside each region, reads
 * rows into lists of cell text and keeps the grid with the highest score. The page's plain text is
 * always returned as well, so callers still have content when no table yields a row. LooksLikeHtml
 * sniffs the start of a file for common HTML markers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace CynoVo.Services.Import
{
    public static class HtmlTable
    {
        public static TableData Read(string path) => Parse(DelimitedTable.ReadAllText(path));

        public static TableData Parse(string html)
        {
            // This runs before any table matching, so markup-like text inside scripts, styles or
            // comments cannot open or close a table region.
            html = NoiseRx.Replace(html, " ");

            var tables = TableRegions(html)
                .Select(inner => ReadGrid(RemoveNestedTables(inner)))
                .Where(g => g.Count > 0)
                .ToList();

            // Reached when no region produced a row with any non-empty cell.
            if (tables.Count == 0)
                return TableData.Empty("HTML", PlainText(html));

            // Ordering is stable, so on a tie the region listed first wins, which is the one whose
            // closing tag appears earliest.
            var rows = tables.OrderByDescending(Score).First();

            return new TableData
            {
                Rows = rows,
                Format = "HTML",
                Detail = tables.Count == 1 ? "1 table found" : $"best of {tables.Count} tables",
                Text = PlainText(html),
            };
        }

        private static readonly RegexOptions Options =
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline;

        private static readonly Regex NoiseRx =
            new("<(script|style)\\b[^>]*>.*?</\\1\\s*>|<!--.*?-->", Options);

        private static readonly Regex TableRx =
            new("<table\\b[^>]*>(.*?)</table\\s*>", Options);

        private static readonly Regex TableTagRx =
            new("<\\s*(/?)\\s*table\\b[^>]*>", Options);

        private static readonly Regex RowRx =
            new("<tr\\b[^>]*>(.*?)(?=</tr\\s*>|<tr\\b|$)", Options);

        private static readonly Regex CellRx =
            new("<t([dh])\\b[^>]*>(.*?)(?=</t\\1\\s*>|<t[dh]\\b|</tr\\b|$)", Options);

        private static readonly Regex TagRx = new("<[^>]*>", Options);

        private static readonly Regex BreakRx =
            new("<\\s*br\\s*/?>|</\\s*(p|div|li)\\s*>", Options);

        /// <summary>
        /// Rewards grids whose rows mostly share one width, with wider and longer grids scoring
        /// higher up to caps of 15 columns and 200 rows. For example, 10 rows of which 8 have 5
        /// cells score 80 + 15 + 5 = 100. Grids under 2 rows, or whose most common width is below
        /// 2, score 0.
        /// </summary>
        private static double Score(List<List<string>> grid)
        {
            if (grid.Count < 2) return 0;

            var widest = grid.GroupBy(r => r.Count).OrderByDescending(g => g.Count()).First();
            if (widest.Key < 2) return 0;

            return widest.Count() / (double)grid.Count * 100
                   + System.Math.Min(widest.Key, 15) * 3
                   + System.Math.Min(grid.Count, 200) * 0.5;
        }

        /// <summary>
        /// Each opening tag pushes the position just after it, and each closing tag pops the most
        /// recent one and records the text in between. Inner tables are therefore listed before the
        /// tables that hold them, closing tags with nothing open are ignored, and unclosed tables
        /// run to the end of the page.
        /// </summary>
        private static List<string> TableRegions(string html)
        {
            var regions = new List<string>();
            var open = new Stack<int>();

            foreach (Match tag in TableTagRx.Matches(html))
            {
                if (tag.Groups[1].Value.Length == 0)
                    open.Push(tag.Index + tag.Length);
                else if (open.Count > 0)
                {
                    int from = open.Pop();
                    regions.Add(html[from..tag.Index]);
                }
            }
            while (open.Count > 0)
                regions.Add(html[open.Pop()..]);

            return regions;
        }

        /// <summary>
        /// Each pass blanks the text from a table tag to the nearest closing tag, so rows of nested
        /// tables are not counted in this region. Passes stop once no table tag is left, after 20
        /// passes, or when a pass changes nothing, as happens with an unclosed inner table.
        /// </summary>
        private static string RemoveNestedTables(string inner)
        {
            for (int pass = 0; pass < 20 && inner.Contains("<table", System.StringComparison.OrdinalIgnoreCase); pass++)
            {
                var next = TableRx.Replace(inner, " ");
                if (next == inner) break;
                inner = next;
            }
            return inner;
        }

        /// <summary>
        /// Rows and cells end at the next opening or closing tag by lookahead, so omitted closing
        /// tags still split the grid. Header cells count like data cells, rows may differ in width,
        /// and rows whose cells are all empty are dropped.
        /// </summary>
        private static List<List<string>> ReadGrid(string tableInner)
        {
            var grid = new List<List<string>>();
            foreach (Match row in RowRx.Matches(tableInner))
            {
                var cells = CellRx.Matches(row.Groups[1].Value)
                                  .Select(c => CellText(c.Groups[2].Value))
                                  .ToList();
                if (cells.Any(c => c.Length > 0))
                    grid.Add(cells);
            }
            return grid;
        }

        private static string CellText(string inner)
        {
            var stripped = TagRx.Replace(inner, "");
            // Non-breaking spaces are turned into ordinary spaces after decoding, so an encoded
            // non-breaking space collapses with the other whitespace.
            var decoded = WebUtility.HtmlDecode(stripped).Replace((char)0xA0, ' ');
            return Regex.Replace(decoded, "\\s+", " ").Trim();
        }

        private static string PlainText(string html)
        {
            // Break tags and closing paragraph, div and list-item tags become newlines before the
            // other tags are stripped. Only spaces and tabs are collapsed afterwards, so these
            // line breaks survive.
            var withBreaks = BreakRx.Replace(html, "\n");
            var stripped = TagRx.Replace(withBreaks, " ");
            var decoded = WebUtility.HtmlDecode(stripped).Replace((char)0xA0, ' ');
            return Regex.Replace(decoded, "[ \\t]+", " ").Trim();
        }

        public static bool LooksLikeHtml(string path)
        {
            try
            {
                var firstKb = DelimitedTable.ReadAllText(path);
                // The whole file is read, but only its first 2000 characters are checked for
                // markers.
                firstKb = firstKb.Length > 2000 ? firstKb[..2000] : firstKb;
                return Regex.IsMatch(firstKb,
                    "<\\s*(!doctype\\s+html|html|table|body|head)\\b", RegexOptions.IgnoreCase);
            }
            catch (System.IO.IOException)
            {
                // Only I/O errors count as not HTML; any other exception reaches the caller.
                return false;
            }
        }
    }
}
