using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CynoVo.Data;
using CynoVo.Services;

namespace CynoVo.Services;

/// <summary>
/// Works out which bank, brokerage or crypto exchange produced a statement, from
/// the statement's recognised text.
///
/// A name the caller supplies wins outright; otherwise three passes run:
/// <list type="number">
/// <item>Learned fingerprints — what the user has already confirmed here.</item>
/// <item>Catalog match — the earliest line naming a known institution.</item>
/// <item>Structural fallback — a name-like line near the top reads as a company name.</item>
/// </list>
/// A low-confidence guess is still returned so the UI can pre-fill it as a guess.
/// What mustn't happen is a false "high confidence", because that gets trusted
/// silently and misfiles the sheet — hence the deliberately low ceilings below.
/// </summary>
public static class InstitutionDetector
{
    /// <summary>
    /// How many leading lines count as the header. Bank and brokerage statements
    /// put the institution in the top band: the letterhead, the masthead, the
    /// "questions → 1-800" line. Further down and a mention of "Chase" is usually
    /// a bill-pay payee or a transfer counterparty.
    /// </summary>
    private const int HeaderLines = 12;

    /// <summary>
    /// Prefix for learned fingerprints, which are stored as vendor aliases so the
    /// existing upsert/get helpers serve them.
    /// </summary>
    private const string AliasPrefix = "inst::";

    /// <summary>
    /// Pivot the raw OCR text into a <see cref="InstitutionGuess"/>.
    /// <paramref name="db"/> is optional so this works without a database.
    /// </summary>
    /// <param name="text">The sheet's OCR text.</param>
    /// <param name="db">Optional — enables the learned-fingerprint pass.</param>
    /// <param name="hint">
    /// A name the caller already knows (a prior confirmation, or what the UI pre-filled).
    /// Returned as-is at full confidence: a value the user has supplied is the one thing
    /// this code must never second-guess.
    /// </param>
    public static InstitutionGuess Detect(string text, Db db = null, string hint = null)
    {
        // A hint the user supplied is the one thing this code must not touch: show it
        // in its own right, against the catalog's default kind if we happen to know it.
        if (!string.IsNullOrWhiteSpace(hint))
        {
            // Find trims the hint before comparing, so " chase " resolves to the catalog entry
            // "Chase" and carries its default kind. A hint the catalog lacks is returned trimmed
            // with a null kind.
            var known = InstitutionCatalog.Find(hint);
            // The hint check comes before the text is even looked at, so a hint wins even when the
            // text is empty or names another institution.
            return new InstitutionGuess(
                known?.Name ?? hint.Trim(),
                known?.DefaultKind,
                1.0,
                "You told the scanner which institution this is.");
        }

        // A null, empty or whitespace-only text with no hint gives Unknown without touching the
        // database.
        if (string.IsNullOrWhiteSpace(text)) return InstitutionGuess.Unknown;

        // Lines drops blank lines, so line numbers here and in the messages count only non-empty
        // lines, not the page's physical rows.
        var lines = Lines(text);
        // Text made only of line breaks still gets past the check above, so this check is still
        // needed.
        if (lines.Count == 0) return InstitutionGuess.Unknown;

        // 1) A fingerprint we've already stored beats everything below it: it's the
        //    user's own confirmation of one of their statements, so a near-perfect
        //    score is honest.
        if (db != null)
        {
            // The fingerprint is built from the same trimmed, non-blank lines that Learn used, so
            // a statement with the same header lines gets the same key.
            var print = Fingerprint(lines);
            // An empty fingerprint means no header line kept four letters; looking up the bare
            // prefix could match nothing sensible, so it is skipped.
            if (print is { Length: > 0 })
            {
                // A database failure reads as "nothing learned", and detection falls through to
                // the catalog instead of failing.
                var learned = TryGetAlias(db, print);
                if (!string.IsNullOrWhiteSpace(learned))
                {
                    // A learned name need not be in the catalog; it is still returned at 0.97,
                    // just with a null kind.
                    var known = InstitutionCatalog.Find(learned);
                    return new InstitutionGuess(
                        learned,
                        known?.DefaultKind,
                        0.97,
                        $"This document's header matches one you already confirmed as {learned}.");
                }
            }
        }

        // 2) The catalog. An earlier line beats a later one, and header hits score
        //    higher than body hits.
        var fromCatalog = FromCatalog(lines);
        // A catalog hit at any line, even deep in the body at 0.55, stops the structural fallback
        // from running.
        if (fromCatalog != null) return fromCatalog;

        // 3) Structural fallback — a name-like line near the top reads as a company name.
        return FromShape(lines);
    }

    // ---- The catalog ----

    /// <summary>
    /// Find the earliest line containing a known institution alias.
    /// </summary>
    private static InstitutionGuess? FromCatalog(List<string> lines)
    {
        // Any hit replaces the start value of bestLine, int.MaxValue, so once best is set bestLine
        // is always a real line index.
        InstitutionCatalog.Institution best = null;
        var bestLine = int.MaxValue;

        // All lines are scanned, not just the header, so body mentions still count at low
        // confidence when the header names nobody.
        for (var i = 0; i < lines.Count; i++)
        {
            // ToLowerInvariant keeps matching the same on every machine culture; aliases are
            // stored lowercase to match this.
            var lower = lines[i].ToLowerInvariant();

            // ByAlias is pre-sorted longest-first so a hit on "charles schwab" wins
            // over a bare "schwab" on the same line.
            foreach (var (alias, institution) in InstitutionCatalog.ByAlias)
            {
                // This is a plain substring test with no word boundaries, so "strike" also matches
                // inside "strikethrough" and "chase" inside "purchase". That is why the "citi "
                // alias carries a trailing space.
                if (!lower.Contains(alias, StringComparison.Ordinal)) continue;

                // Only the *earliest* line wins; within a line the longest alias
                // wins, which the ordering above already guarantees.
                if (i < bestLine)
                {
                    // Because the first line that matches sets bestLine and later lines can't beat
                    // it, the check on i only ever passes once. The break then keeps the longest
                    // alias on that line.
                    best = institution;
                    bestLine = i;
                    break;
                }
            }

            // This line only stops the loop early; scanning further could not change a line-0
            // result.
            if (bestLine == 0) break; // can't do better than line 0
        }

        // The fallback for no alias anywhere is the structural pass, not Unknown.
        if (best is null) return null;

        // Confidence tracks how tightly the match sits to the top: a letterhead is
        // a letterhead, but a match further down could be a bill-pay payee.
        var confidence = bestLine switch
        {
            0 => 0.95,
            <= 2 => 0.9,
            < HeaderLines => 0.8,
            _ => 0.55
        };

        // This matches the confidence bands: lines 0 to 11 count as the header. For example,
        // bestLine 11 gives 0.8 "at the top", while 12 gives 0.55 "in the body".
        var where = bestLine < HeaderLines ? "at the top of the document" : "in the document body";
        return new InstitutionGuess(
            best.Name,
            best.DefaultKind,
            confidence,
            $"“{best.Name}” appears {where} (line {bestLine + 1}).");
    }

    // ---- Structural fallback ----

    /// <summary>
    /// Statements whose issuer we've never catalogued — a regional credit union,
    /// an exchange abroad — still almost always carry their own name near the
    /// top. Cheaper to guess-and-confirm than to leave the field at "Unknown".
    /// </summary>
    private static InstitutionGuess FromShape(List<string> lines)
    {
        // Only the header band is tried; a name-like line at line 13 is never offered.
        for (var i = 0; i < Math.Min(lines.Count, HeaderLines); i++)
        {
            var line = lines[i];
            // The first line that passes wins, so letterhead lines placed above the real name
            // decide the result.
            if (!LooksLikeAName(line)) continue;

            // Tidy can shrink a line, so its length is checked again: "Co Inc" passes as a name
            // but becomes "Co", which is dropped.
            var name = Tidy(line);
            if (name.Length < 3) continue;

            // The further down the header the line sits, the less likely it is to be
            // the issuer's name.
            var confidence = i == 0 ? 0.50 : i < 3 ? 0.42 : 0.35;
            // The kind is left null because an uncatalogued name has no default. The ceiling of
            // 0.50 stays below every catalog score.
            return new InstitutionGuess(
                name,
                null,
                confidence,
                $"Line {i + 1} reads like a company name and nothing in the catalog matched — check it.");
        }

        // This is also reached when the text has lines but none in the header looks like a name.
        return InstitutionGuess.Unknown;
    }

    /// <summary>
    /// A line that could plausibly be an institution's written-out name: short,
    /// mostly letters, not a date, not money, not an address fragment, not a form
    /// label. Deliberately conservative — the cost of rejecting a real "Big
    /// Credit Union" here is one re-read by the user, while accepting a line of
    /// middle words ("Your Account Summary") misfiles the sheet.
    /// </summary>
    private static bool LooksLikeAName(string line)
    {
        // Too short or too long for a name.
        if (line.Length is < 3 or > 48) return false;

        // Nothing but digits and punctuation.
        if (MostlyDigits.IsMatch(line)) return false;

        // A currency amount or a date. "Wells Fargo, $24.17" or "07/14/2026  iShares
        // Core S&P" are transaction rows, not letterheads.
        if (HasMoney.IsMatch(line) || HasDate.IsMatch(line)) return false;

        // A state-and-ZIP address line: "NY 10001".
        if (ZipLine.IsMatch(line)) return false;

        // A leading bare number is a street address or the like.
        if (StreetNumber.IsMatch(line)) return false;

        // Word-boundary terms here also reject real names that contain them, such as "Main Street
        // Bank". This is part of the conservative trade stated above.
        if (NotAName.IsMatch(line)) return false;

        // Mostly letters: at least 3 of them, and at least half the line.
        var letters = line.Count(char.IsLetter);
        // Integer division rounds down: a 7-character line needs only 3 letters (7 / 2 = 3).
        return letters >= 3 && letters >= line.Length / 2;
    }

    // ---- Learning: remember a fingerprint  ----

    /// <summary>
    /// Store a confirmed (text, institution) pair so this exact statement layout
    /// is detected instantly next time. No-op for a null/blank text or institution.
    /// </summary>
    public static void Learn(Db db, string text, string institution)
    {
        // Callers can pass the raw confirmation straight through; blank input is ignored rather
        // than thrown on.
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(institution)) return;

        // The unknown placeholder is never learned.
        if (institution == InstitutionGuess.Unknown.Name) return;
        // The text goes through the same Lines and Fingerprint steps as in Detect, so the stored
        // key lines up with later lookups.
        var print = Fingerprint(Lines(text));
        // Without this check every text with no usable header would share the key "inst::" and
        // overwrite each other.
        if (print.Length == 0) return;

        try
        {
            // Upsert means that confirming the same layout again with another name replaces the
            // earlier name.
            db.UpsertVendorAlias(AliasPrefix + print, institution.Trim());
        }
        catch
        {
            // Best-effort: losing a learned fingerprint costs one extra confirmation
            // on the next import of the same layout; failing the scan over it would not.
        }
    }

    /// <summary>Look up a stored fingerprint, or null. Best-effort read.</summary>
    private static string TryGetAlias(Db db, string print)
    {
        try
        {
            // The prefix keeps fingerprint keys apart from ordinary vendor aliases in the same
            // table.
            return db.GetVendorByAlias(AliasPrefix + print);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A stable key for "this document's header": of its first six lines, up to
    /// three that still hold at least four characters once reduced to uppercase
    /// letters and spaces, joined with "|". Empty when none qualify.
    /// </summary>
    internal static string Fingerprint(List<string> lines)
    {
        // Uppercasing comes before stripping, so letters are kept whatever their case, while
        // digits such as account numbers and dates are removed. For example, "Statement 07/2024"
        // becomes "STATEMENT".
        var collected = lines
            .Take(6)
            .Select(l => Regex.Replace(l.ToUpperInvariant(), "[^A-Z ]", "").Trim())
            .Where(l => l.Length >= 4)
            .Take(3)
            .ToList();

        // For example, the lines "CHASE", "PO Box 1", "Acct 123" give "CHASE|PO BOX|ACCT".
        return collected.Count == 0 ? "" : string.Join("|", collected);
    }

    // ---- Helpers ----

    private static List<string> Lines(string text)
        => text.Replace("\r", "").Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();

    /// <summary>"Fidelity Brokerage Services LLC" → tidy to the core name — drop legal suffixes and normalize caps.</summary>
    private static string Tidy(string line)
    {
        // The regex \w also keeps digits and underscores. Other symbols become spaces, which the
        // next step collapses.
        var t = Regex.Replace(line, @"[^\w&'.,\- ]", " ");
        t = Regex.Replace(t, @"\s+", " ").Trim();

        // Trailing legal suffixes only — "Fidelity Brokerage Services LLC" should
        // become "Fidelity Brokerage Services".
        t = Regex.Replace(t, @"[, ]+(inc|llc|l\.l\.c|ltd|corp|corporation|co|n\.a|na|plc|company)\.?$", "", RegexOptions.IgnoreCase).Trim();

        // Title-case all-caps lines: "KRAKEN" → "Kraken"; mixed-case lines stay as they are.
        if (t == t.ToUpperInvariant())
            return ToTitleCase(t);
        // Mixed-case text is kept exactly as read, apart from removing the suffix.
        return t;
    }

    /// <summary>
    /// A word is title-cased from its first character only, so "AT&amp;T" becomes "At&amp;t". Short
    /// all-caps tokens of three letters or fewer are left as they are.
    /// </summary>
    private static string ToTitleCase(string text) =>
        string.Join(" ", text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Length <= 3 && w == w.ToUpperInvariant()
                ? w // Keep short all-caps tokens like "LLC", "NA"
                : char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));

    /// <summary>
    /// This is matched anywhere in the line and ignores case, so "Statement" or "Balance" inside a
    /// letterhead also rejects that line.
    /// </summary>
    private static readonly Regex NotAName = new(
        @"\b(statement|account\s+summary|summary\s+of|page\s+\d|period|beginning|ending|balance|transaction|activity|deposits?|withdrawals?|important|please|customer\s+service|member\s+fdic|equal\s+housing|www\.|\.com|http|questions|contact|notice|disclosure|p\.?o\.?\s*box|suite|floor|apt\b|unit\b|street|avenue|road|drive|boulevard|lane|court|place|terrace|circle|highway|parkway|way\b|\bst\b|\bave\b|\brd\b|\bdr\b|\bln\b|\bblvd\b|confidential|prepared\s+for|as\s+of|year[- ]end|form\s+\d|copy\s+[A-C]\b)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// One to six leading digits followed by a space, as in "1200 Main".
    /// </summary>
    private static readonly Regex StreetNumber = new(@"^\d{1,6}\s+\S", RegexOptions.Compiled);
    /// <summary>
    /// This also matches a line with no letters at all, such as "----".
    /// </summary>
    private static readonly Regex MostlyDigits = new(@"^[\W\d]*$", RegexOptions.Compiled);
    /// <summary>
    /// Any decimal with two places counts as money, so "Rate 4.25" is rejected too.
    /// </summary>
    private static readonly Regex HasMoney = new(@"[$€£]\s*\d|\d+\.\d{2}\b", RegexOptions.Compiled);
    /// <summary>
    /// A year can come first or last: "2026-07-14" and "7.14.26" both match.
    /// </summary>
    private static readonly Regex HasDate = new(@"\d{1,4}[/\-.]\d{1,2}[/\-.]\d{2,4}", RegexOptions.Compiled);
    /// <summary>
    /// This is case-sensitive on purpose: only two capital letters count as a state code.
    /// </summary>
    private static readonly Regex ZipLine = new(@"\b[A-Z]{2}\s+\d{5}(-\d{4})?\b", RegexOptions.Compiled);

}
