/*
 * Writes a StatementDocument as CSV or as a standalone HTML page, following the same order in
 * both: each section's lines, then its subtotal, then the bottom line, then optional notes, plus a
 * footer in HTML. Text fields pass through Quote for CSV and Escape for HTML before they are
 * written.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace CynoVo.Services.Export;

/// <summary>
/// CSV and HTML renderings of a <see cref="StatementDocument"/>.
///
/// HTML is self-contained: one file with inline styles and a print rule, so it opens offline
/// anywhere and prints cleanly.
/// </summary>
public static class StatementWriters
{
	public static void WriteCsv(StatementDocument doc, string path)
	{
		var sb = new StringBuilder();
		sb.AppendLine($"# {doc.Title} · {doc.ScopeLabel} · {doc.PeriodLabel} · generated {doc.GeneratedAt:yyyy-MM-dd HH:mm}");
		sb.AppendLine("Section,Label,Detail,Amount");
		foreach (var section in doc.Sections)
		{
			foreach (var line in section.Lines)
			{
				// Amounts use plain 0.00 without a currency symbol or grouping, so spreadsheets
				// parse them as numbers. The decimal separator is always a period.
				sb.AppendLine($"{Quote(section.Title)},{Quote(line.Label)},{Quote(line.Detail)},{line.Amount.ToString("0.00", CultureInfo.InvariantCulture)}");
			}
			// Subtotal rows leave Detail empty, and the bottom-line row below leaves Section
			// empty, so every row keeps four columns.
			sb.AppendLine($"{Quote(section.Title)},{Quote("Subtotal — " + section.Title)},,{section.Subtotal.ToString("0.00", CultureInfo.InvariantCulture)}");
		}
		sb.AppendLine($",{Quote(doc.BottomLineLabel)},,{doc.BottomLine.ToString("0.00", CultureInfo.InvariantCulture)}");
		if (doc.Notes.Length > 0) { sb.AppendLine($",{Quote("Notes")},{Quote(doc.Notes)},"); }
		// UTF8Encoding(true) writes a byte order mark, which lets spreadsheet programs detect
		// UTF-8 for characters such as the · in the header line.
		File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
	}

	/// <summary>
	/// Every text field is quoted and its inner quotes are doubled, so commas and line breaks stay
	/// inside one field; He said "hi" becomes "He said ""hi""".
	/// </summary>
	private static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

	public static void WriteHtml(StatementDocument doc, string path)
	{
		var sb = new StringBuilder();
		// In a $$ raw string, single braces are literal CSS and only double braces interpolate.
		sb.Append($$"""
<!doctype html><html><head><meta charset="utf-8">
<title>{{Escape(doc.Title)}}</title>
<style>
  body { font-family: 'Segoe UI', Arial, sans-serif; color: #1c2b2b; margin: 48px auto; max-width: 760px; }
  h1 { font-size: 26px; margin: 0 0 2px; }
  .meta { color: #5e7a7b; font-size: 13px; margin-bottom: 28px; }
  table { width: 100%; border-collapse: collapse; margin-bottom: 24px; }
  caption { text-align: left; font-weight: 600; font-size: 15px; padding-bottom: 6px; }
  td { padding: 5px 8px; font-size: 13px; border-bottom: 1px solid #e6e0d2; vertical-align: top; }
  td.amount { text-align: right; white-space: nowrap; font-variant-numeric: tabular-nums; }
  td.detail { color: #5e7a7b; font-size: 11.5px; }
  tr.subtotal td { font-weight: 700; border-bottom: 2px solid #1c2b2b; }
  .bottom { font-size: 17px; font-weight: 700; text-align: right; padding: 10px 8px;
            border-top: 3px double #1c2b2b; }
  .notes { color: #444; font-size: 12.5px; white-space: pre-wrap; margin-top: 8px; }
  .foot { color: #8a8a80; font-size: 10.5px; margin-top: 36px; }
  @media print { body { margin: 0; } table { page-break-inside: avoid; } }
</style></head><body>
<h1>{{Escape(doc.Title)}}</h1>
<div class="meta">{{Escape(doc.ScopeLabel)}} · {{Escape(doc.PeriodLabel)}} ·
  generated {{doc.GeneratedAt:MMMM d, yyyy 'at' h:mm tt}}</div>
""");

		foreach (var section in doc.Sections)
		{
			sb.Append($"<table><caption>{Escape(section.Title)}</caption>");
			foreach (var line in section.Lines)
			{
				// Amounts here are formatted with C2 in the current culture, unlike the invariant
				// plain numbers written to the CSV.
				sb.Append($"<tr><td>{Escape(line.Label)}</td><td class=\"detail\">{Escape(line.Detail)}</td>" +
					$"<td class=\"amount\">{line.Amount:C2}</td></tr>");
			}
			sb.Append($"<tr class=\"subtotal\"><td>Subtotal — {Escape(section.Title)}</td><td></td>" +
				$"<td class=\"amount\">{section.Subtotal:C2}</td></tr></table>");
		}

		sb.Append($"<div class=\"bottom\">{Escape(doc.BottomLineLabel)}: {doc.BottomLine:C2}</div>");
		if (doc.Notes.Length > 0) { sb.Append($"<div class=\"notes\">{Escape(doc.Notes)}</div>"); }

		sb.Append("<div class=\"foot\">Prepared with CynoVo from the user's own records. Period figures count each transaction once, however many documents describe it; balances are as last synced or entered.</div>");
		sb.Append("</body></html>");
		// No byte order mark is written here, since the meta charset tag already declares UTF-8.
		File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
	}

	/// <summary>
	/// The ampersand is replaced first so the entities added by the later replacements are not
	/// escaped again; "&lt;a&amp;b&gt;" becomes "&amp;lt;a&amp;amp;b&amp;gt;".
	/// </summary>
	private static string Escape(string value) => value
		.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
