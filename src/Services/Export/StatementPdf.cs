/*
 * Writes a StatementDocument as a hand-built PDF. Paginate lays the document out top to bottom as
 * content-stream operators and starts a new stream whenever the next block would cross the bottom
 * margin. Write wraps each stream in a page object beside a catalog, a page tree and two Helvetica
 * fonts, then appends the cross-reference table and trailer.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace CynoVo.Services.Export;

/// <summary>
/// Renders a <see cref="StatementDocument"/> as a PDF written directly, without a document library.
/// Text is the built-in Helvetica in WinAnsi encoding, which means the handful of typographic
/// characters the screens use (—, ·, ’) are folded to their plain equivalents rather than drawn.
/// </summary>
public static class StatementPdf
{
	/// <summary>
	/// These are in PDF points: a 612 by 792 page, text between x 54 and 558, and nothing placed
	/// below y 60, with y measured up from the bottom edge.
	/// </summary>
	private const double PageW = 612, PageH = 792, Left = 54, Right = 558, Bottom = 60;

	public static void Write(StatementDocument doc, string path)
	{
		var pages = Paginate(doc);
		var objects = new List<string>();
		var kids = new List<int>();

		// Page objects are numbered 5, 7, 9 and so on, because objects 1 to 4 are the catalog, the
		// page tree and the two fonts, and each page is followed by its content stream.
		for (var i = 0; i < pages.Count; i++) { kids.Add(5 + i * 2); }

		objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
		objects.Add($"<< /Type /Pages /Kids [{string.Join(" ", kids.Select(k => $"{k} 0 R"))}] /Count {pages.Count} >>");
		objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
		objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");

		foreach (var content in pages)
		{
			// objects.Count is 4 + 2i before the page is added, so the Contents reference is 6 +
			// 2i, which is the stream added on the next line; for the first page that is object 6.
			objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {PageW} {PageH}] " +
				$"/Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {objects.Count + 2} 0 R >>");
			objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
		}

		var sb = new StringBuilder("%PDF-1.4\n");
		var offsets = new List<int>();
		for (var i = 0; i < objects.Count; i++)
		{
			// Each offset is a character position, and Latin-1 writes one byte per character, so
			// it is also the byte offset the xref table needs.
			offsets.Add(sb.Length);
			sb.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
		}

		var xref = sb.Length;
		sb.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
		foreach (var offset in offsets) { sb.Append($"{offset:0000000000} 00000 n \n"); }
		sb.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");

		File.WriteAllBytes(path, Encoding.Latin1.GetBytes(sb.ToString()));
	}

	// --- layout ---------------------------------------------------------------

	private static List<string> Paginate(StatementDocument doc)
	{
		var pages = new List<string>();
		var sb = new StringBuilder();
		var y = 0.0;

		// NewPage stores what has been drawn so far as a finished page and resets y. The first
		// page is not started by NewPage, so its top is set separately to 728, while later pages
		// start at 736.
		void NewPage() { pages.Add(sb.ToString()); sb = new StringBuilder(); y = PageH - 56; }
		void Room(double height) { if (y - height < Bottom) NewPage(); }

		void Text(double x, double at, string text, double size, bool bold = false, double gray = 0)
			=> sb.Append($"BT /F{(bold ? 2 : 1)} {S(size)} Tf {S(gray)} g {S(x)} {S(at)} Td ({Escape(text)}) Tj ET\n");

		void Rule(double at, double weight = 0.6)
			=> sb.Append($"{S(weight)} w 0 G {S(Left)} {S(at)} m {S(Right)} {S(at)} l S\n");

		// Right-align by measuring what we are about to draw, rather than guessing a gap.
		void Amount(double at, string text, double size, bool bold = false)
			=> Text(Right - Width(text, size), at, text, size, bold);

		y = PageH - 64;
		Text(Left, y, doc.Title, 17, bold: true);
		y -= 16;
		Text(Left, y, $"{doc.ScopeLabel}  |  {doc.PeriodLabel}  |  generated {doc.GeneratedAt:MMM d, yyyy HH:mm}", 9, false, 0.42);
		y -= 24;

		foreach (var section in doc.Sections)
		{
			// Asking for 48 points, more than the title's own 15, moves a title to a new page
			// rather than leaving it at the bottom with no room for lines beneath it.
			Room(48);
			Text(Left, y, section.Title, 11.5, bold: true);
			y -= 15;

			foreach (var line in section.Lines)
			{
				Room(14);
				Text(Left, y, Clip(line.Label, 52), 9.5);
				if (line.Detail.Length > 0) { Text(300, y, Clip(line.Detail, 34), 8, false, 0.45); }
				Amount(y, line.Amount.ToString("C2"), 9.5);
				y -= 13;
			}

			Room(16);
			Rule(y + 9, 0.8);
			Text(Left, y - 3, "Subtotal - " + section.Title, 9.5, bold: true);
			Amount(y - 3, section.Subtotal.ToString("C2"), 9.5, bold: true);
			y -= 24;
		}

		Room(30);
		Rule(y + 10, 1.4);
		Text(Left, y - 4, doc.BottomLineLabel, 12, bold: true);
		Amount(y - 4, doc.BottomLine.ToString("C2"), 12, bold: true);
		y -= 26;

		if (doc.Notes.Length > 0)
		{
			foreach (var line in Wrap(doc.Notes, 100))
			{
				Room(12);
				Text(Left, y, line, 8.5, false, 0.3);
				y -= 11;
			}
		}

		Room(14);
		// The footer sits at y 42, because Bottom less 24 is 36 and the larger value wins; it is
		// drawn only on the last page.
		Text(Left, Math.Max(42, Bottom - 24), "Prepared with CynoVo from the user's own records. Period figures count each transaction once.", 7.5, false, 0.55);

		NewPage();
		return pages;
	}

	// Courier would make alignment trivial, but Helvetica reads like a finance document rather
	// than a terminal. Approximate widths per character are close enough for right alignment.
	private static double Width(string text, double size)
	{
		var units = 0.0;
		foreach (var c in text)
		{
			// Widths are approximate Helvetica widths in thousandths of an em. For "$1,234.56" at
			// 9.5 points, seven glyphs at 556 plus two at 278 give 4448 units, so the text is
			// 42.26 points wide and starts at 515.74.
			units += c is >= '0' and <= '9' or '$' ? 556 : c is ',' or '.' or ' ' ? 278 : c is '(' or ')' or '-' ? 333 : 500;
		}
		return units / 1000 * size;
	}

	private static string Escape(string text)
	{
		var clean = Sanitize(text);
		var sb = new StringBuilder(clean.Length);
		foreach (var c in clean)
		{
			// PDF literal strings are delimited by parentheses and use backslash as their escape,
			// so these three characters each need a backslash.
			if (c is '(' or ')' or '\\') { sb.Append('\\'); }
			sb.Append(c);
		}
		return sb.ToString();
	}

	private static string Sanitize(string text) => text
		.Replace('—', '-').Replace('–', '-').Replace('·', '-').Replace("····", "x")
		.Replace('‘', '\'').Replace('’', '\'').Replace('“', '"').Replace('”', '"')
		.Replace('…', '.').Replace("▸", ">").Replace("→", ">");

	private static string Clip(string text, int max) => text.Length <= max ? text : text[..(max - 1)] + "...";

	private static IEnumerable<string> Wrap(string text, int width)
	{
		var words = text.Replace("\r", "").Replace("\n", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries);
		var line = new StringBuilder();
		foreach (var word in words)
		{
			if (line.Length + word.Length + 1 > width)
			{
				yield return line.ToString();
				line.Clear();
			}
			if (line.Length > 0) { line.Append(' '); }
			line.Append(word);
		}
		if (line.Length > 0) { yield return line.ToString(); }
	}

	/// <summary>
	/// Invariant culture keeps the decimal point a period in PDF operators whatever the locale, so
	/// 515.744 is written as 515.74.
	/// </summary>
	private static string S(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
