using System.Text.RegularExpressions;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services.Import;

namespace CynoVo.Services;

/// <summary>
/// Reads the document-level facts of a statement out of its text: who issued it, the period it
/// covers, the account it is for, and its opening, closing and portfolio figures. The rows
/// themselves are read by <see cref="StatementReader"/> and <see cref="TradeReader"/>.
///
/// Like the pay stub parser, a figure is only taken from beside its label.
/// </summary>
public static class StatementParser
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Compiled;

    private const string DatePattern =
        @"\d{1,4}[/\-.]\d{1,2}[/\-.]\d{2,4}|[A-Za-z]{3,9}\.?\s+\d{1,2},?\s+\d{4}|\d{1,2}\s+[A-Za-z]{3,9}\.?\s+\d{4}";

    private static readonly Regex PeriodRx = new(
        $@"(?<from>{DatePattern})\s*(?:-|–|—|to|through|thru)\s*(?<to>{DatePattern})", Options);

    private static readonly Regex AnyDateRx = new(DatePattern, Options);

    private static readonly Regex MoneyRx = new(@"\(?-?\$?\s*\d{1,3}(?:,\d{3})*(?:\.\d{2})\)?(?:\s*(?:CR|DR))?|\(?-?\$?\s*\d+\.\d{2}\)?", Options);

    // Labels of the account number, and what follows: masked digits ending in the last four.
    private static readonly Regex AccountRx = new(
        @"\b(?:account|acct|card)\b[^\n\d]{0,30}?(?:number|no\.?|#|ending(?:\s+in)?)?\s*[:#]?\s*(?<digits>[\dXx*•·\- ]{4,24}\d{4})\b", Options);

    private static readonly Regex EndingInRx = new(@"\bending\s+in\s*[:#]?\s*(?<digits>\d{4})\b", Options);

    private static readonly Regex OpeningRx = new(@"\b(beginning|opening|previous|starting)\s+(account\s+)?balance\b", Options);
    private static readonly Regex ClosingRx = new(@"\b(ending|closing|new)\s+(account\s+)?balance\b", Options);
    private static readonly Regex PortfolioRx = new(
        @"\b(total\s+account\s+value|ending\s+account\s+value|portfolio\s+value|total\s+portfolio\s+value|total\s+market\s+value|account\s+value)\b", Options);

    /// <summary>Which institution issued the statement; a hint the person gave wins.</summary>
    public static InstitutionGuess DetectInstitution(string text, Db? db, string? hint)
        => InstitutionDetector.Detect(text ?? "", db, hint);

    /// <summary>
    /// A statement card for the text. <paramref name="kindFallback"/> is the kind to file it as
    /// unless the issuer is recognised with a kind of its own.
    /// </summary>
    public static Statement Parse(string text, Db? db, string? hint, string kindFallback)
    {
        text ??= "";
        var guess = DetectInstitution(text, db, hint);
        var kind = guess.IsKnown && guess.SuggestedKind is { } suggested && guess.Confidence >= 0.8
            ? suggested
            : string.IsNullOrWhiteSpace(kindFallback) ? StatementKinds.Bank : kindFallback;

        var statement = new Statement
        {
            Institution = guess.Name,
            Kind = kind,
            RawText = text,
        };

        var lines = text.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

        var period = lines.Select(l => PeriodRx.Match(l)).FirstOrDefault(m => m.Success);
        if (period is not null)
        {
            statement.PeriodStart = ParseDate(period.Groups["from"].Value);
            statement.PeriodEnd = ParseDate(period.Groups["to"].Value);
        }

        statement.StatementDate = statement.PeriodEnd
            ?? lines.Select(l => AnyDateRx.Match(l)).Where(m => m.Success).Select(m => ParseDate(m.Value)).FirstOrDefault(d => d is not null)
            ?? DateTime.Today;

        if (ReadAccountLast4(text) is { } last4)
        {
            statement.AccountLast4 = last4;
            statement.AccountLabel = "•••• " + last4;
        }

        statement.OpeningBalance = Labelled(lines, OpeningRx);
        statement.ClosingBalance = Labelled(lines, ClosingRx);
        statement.PortfolioValue = Labelled(lines, PortfolioRx);
        return statement;
    }

    /// <summary>The last four digits of the account number the text prints, or null.</summary>
    public static string? ReadAccountLast4(string text)
    {
        var m = AccountRx.Match(text ?? "");
        if (!m.Success) m = EndingInRx.Match(text ?? "");
        if (!m.Success) return null;
        var digits = Regex.Replace(m.Groups["digits"].Value, @"\D", "");
        return digits.Length >= 4 ? digits[^4..] : null;
    }

    /// <summary>The first amount printed after the label, on the label's line.</summary>
    private static decimal? Labelled(List<string> lines, Regex label)
    {
        foreach (var line in lines)
        {
            var hit = label.Match(line);
            if (!hit.Success) continue;
            var money = MoneyRx.Match(line, hit.Index + hit.Length);
            if (money.Success && StatementReader.ParseMoney(money.Value) is { } value) return value;
        }
        return null;
    }

    /// <summary>"Jan. 5, 2024" reads as "Jan 5, 2024"; the formats are the statement reader's.</summary>
    private static DateTime? ParseDate(string text)
        => StatementReader.ParseDate(Regex.Replace(text, @"(?<=[A-Za-z])\.", ""));
}
