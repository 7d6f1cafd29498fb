using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Decides what each activity row means before any total is added up.
///
/// The whole point of this class is that the dashboard never has to guess.
/// A $200 debit from checking that is paying a card off is not spending, and
/// naive apps count it as spending forever. A $200 credit that is a payment
/// FROM checking is not income, however an importer sees the sign.
///
/// Rules, most trusted first:
///   1. a value the user chose always wins;
///   2. an outflow matched to an equal inflow in another of the user's own
///      accounts is a transfer, and BOTH halves are excluded from spending;
///   3. payment-style wording pointed at a card or loan is debt service;
///   4. anything out of a card is a charge; anything in a card is not income;
///   5. bank activity is judged against its account kind and description.
///
/// Everything carries a confidence and a reason so the choice is reviewable
/// and can be put back by hand.
/// </summary>
public static class MoneyClassifier
{
    /// <summary>Below this, a row is shown as needing a look rather than trusted.</summary>
    public const double ReviewThreshold = 0.6;

    private static readonly Regex CardPaymentWords = new(
        @"\b(payment|pmt|autopay|auto\s*pay|e-?payment|online\s*payment|bill\s*pay)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex TransferWords = new(
        @"\b(transfer|xfer|trnsfr|to\s+savings|from\s+savings|internal|move\s+money|zelle\s+to\s+self)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex PayrollWords = new(
        @"\b(payroll|direct\s*dep(osit)?|dir\s*dep|salary|wages|paycheck|employer|dividend|interest\s+paid|refund|reimburse\w*)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex SavingsWords = new(
        @"\b(savings|save|emergency\s*fund|hysa|brokerage|vanguard|fidelity|schwab|401k|ira|roth)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // How far apart, in days, the two halves of one transfer can land.
    private static readonly TimeSpan TransferWindow = TimeSpan.FromDays(4);

    /// <summary>
    /// Pairing runs before per-row rules so that rows already paired, whether as transfers, debt
    /// or savings, are skipped below and keep the kind and group the pairing gave them.
    /// </summary>
    public static void ClassifyAll(IList<LedgerEntry> entries, IReadOnlyDictionary<long, Account> accounts)
    {
        MatchTransfers(entries, accounts);

        foreach (var entry in entries)
        {
            if (entry.IsUserClassified) continue;                  // never overrule a human
            // Any row with a group is treated as settled, whether it was paired as a transfer,
            // debt or savings.
            if (entry.TransferGroup != null) continue;

            Apply(entry, Classify(entry, accounts));
        }
    }

    private static void Apply(LedgerEntry entry, Classification result)
    {
        entry.Kind = result.Kind;
        entry.KindConfidence = result.Confidence;
        entry.KindReason = result.Reason;
        // Marks the row as machine-set. This differs from the "user" source, which
        // ApplyUserCorrection writes and which pairing and ClassifyAll leave alone.
        entry.KindSource = "auto";
        if (result.TransferGroup != null) entry.TransferGroup = result.TransferGroup;
    }

    public static Classification Classify(LedgerEntry entry, IReadOnlyDictionary<long, Account> accounts)
    {
        // If the account id is missing or unknown, account stays null. Every account-based rule
        // below is then skipped, and the row drops to the low-confidence fallback.
        Account? account = entry.AccountId is long id && accounts.TryGetValue(id, out var found) ? found : null;
        // Merchant and description are joined so the wording rules see both. A null part becomes
        // an empty string in the concatenation.
        string text = (entry.Merchant + " " + entry.Description).Trim();

        // Sign is the source of direction: negative means money out, positive means money in, and
        // zero falls to Unknown.
        if (entry.Amount < 0)
        {
            // Out of a card: the price really did leave the ledger at the
            // terminal. Repaying the card later is a separate row, in the
            // other direction.
            if (account?.Kind == AccountKind.CreditCard)
                return new(MoneyKind.Expense, 0.85,
                    $"A charge on {account.Name}. Buying on credit is still spending — paying the card off later is what counts as debt.");

            if (account?.Kind == AccountKind.Loan)
                return new(MoneyKind.Debt, 0.9,
                    $"Activity on the loan {account.Name} — debt, never spending.");

            // Payment wording alone is not enough here. The text must also name a card or loan, or
            // a known debt account, or the row stays spending.
            if (account?.IsDepository == true && CardPaymentWords.IsMatch(text)
                && LooksLikeDebtTarget(text, accounts))
                return new(MoneyKind.Debt, 0.85,
                    $"\"{Trim(entry.Description)}\" looks like a payment toward a card or loan, so it reduces debt rather than counting as spending.");

            if (account?.IsDepository == true && SavingsWords.IsMatch(text))
                return new(MoneyKind.Savings, 0.8,
                    $"\"{Trim(entry.Description)}\" moves money into savings or investments — set aside, not spent.");

            if (account?.Kind == AccountKind.Investment)
                // Getting money OUT of an investment account is a withdrawal, not
                // a purchase. (Moving money in is a transfer, handled by matching.)
                return new(MoneyKind.Transfer, 0.7,
                    $"Money leaving the investment account {account.Name} — a withdrawal rather than spending.");

            // A row with no account scores 0.55, which is below ReviewThreshold, so it is always
            // offered for review.
            return new(MoneyKind.Expense, account is null ? 0.55 : 0.75,
                account is null
                    ? "Money out with no account attached — assumed spending. Assign an account to improve this."
                    : $"Money leaving {account.Name}, with nothing to suggest a transfer, saving or debt payment.");
        }

        if (entry.Amount > 0)
        {
            // Money arriving at a debt account is a payment reducing what is owed.
            if (account?.IsDebt == true && CardPaymentWords.IsMatch(text))
                return new(MoneyKind.Debt, 0.9,
                    $"A payment credited to {account.Name} reduces what you owe — debt service, not income.");

            // A refund or reversal on a card is real, but it is not earnings.
            if (account?.Kind == AccountKind.CreditCard)
                return new(MoneyKind.Expense, ReviewThreshold,
                    $"A credit to {account.Name} with no payment wording — most likely a refund.");

            if (account?.Kind == AccountKind.Loan)
                return new(MoneyKind.Debt, 0.85,
                    $"A credit to the loan {account.Name} — debt service.");

            if (account?.Kind is AccountKind.Savings or AccountKind.Investment)
                return new(MoneyKind.Savings, 0.75,
                    $"Money arriving in {account.Name} — counted as saving.");

            // Payroll wording is checked only after every account-kind rule. A refund on a card
            // never reaches this line.
            if (PayrollWords.IsMatch(text))
                return new(MoneyKind.Income, 0.9, $"\"{Trim(entry.Description)}\" matches how earnings are usually described.");

            return new(MoneyKind.Income, ReviewThreshold,
                $"Money arriving{(account is null ? "" : " in " + account.Name)} with no sign of being a transfer.");
        }

        return new(MoneyKind.Unknown, 0, "Zero amount — nothing to classify.");
    }

    // ---- transfer matching ------------------------------------------------

    /// <summary>
    /// Pair an outflow with the inflow that is its other half.
    /// Two registers can each record the same move — one as a debit, one as a
    /// credit — and a client that handles only one of them will count it twice.
    /// </summary>
    private static void MatchTransfers(IList<LedgerEntry> entries, IReadOnlyDictionary<long, Account> accounts)
    {
        // Candidates are sorted by date, so each outflow pairs with the earliest eligible inflow.
        // User-set rows, rows with no account and zero amounts are never paired.
        var candidates = entries
            .Where(e => !e.IsUserClassified && e.AccountId != null && e.Amount != 0)
            .OrderBy(e => e.PostedAt)
            .ToList();

        var paired = new HashSet<LedgerEntry>();

        foreach (var outflow in candidates.Where(e => e.Amount < 0))
        {
            if (paired.Contains(outflow)) continue;

            // A match needs an exactly equal magnitude, a different account, and posting dates no
            // more than 4 days apart in either direction. For example, -200 on day 1 pairs with
            // +200 on day 4, but not on day 6.
            var match = candidates.FirstOrDefault(inflow =>
                !paired.Contains(inflow)
                && inflow.Amount > 0
                && inflow.AccountId != outflow.AccountId
                && inflow.Amount == -outflow.Amount
                && (inflow.PostedAt - outflow.PostedAt).Duration() <= TransferWindow);

            if (match == null) continue;

            // The inflow's account decides the pair's kind: a debt account gives Debt, Savings or
            // Investment gives Savings, and anything else, including an unknown account, gives
            // Transfer.
            accounts.TryGetValue(match.AccountId!.Value, out var destination);

            if (destination?.IsDebt == true)
            {
                // Money leaving for a card or loan is us settling our own books;
                // treat the pair as debt reduction rather than as an expense on
                // one side and unexplained income on the other.
                var reason = $"Paired with money leaving {NameOf(outflow.AccountId, accounts)} — a payment toward {destination.Name}.";
                // Each pair gets a fresh group id so its halves can be found together and excluded
                // together.
                var group = NewGroup();
                Apply(outflow, new(MoneyKind.Debt, 0.95, reason, group));
                Apply(match, new(MoneyKind.Debt, 0.95, reason, group));
                paired.Add(outflow);
                paired.Add(match);
            }
            else if (destination?.Kind is AccountKind.Savings or AccountKind.Investment)
            {
                var reason =
                    $"{Money(outflow.Magnitude)} moved from {NameOf(outflow.AccountId, accounts)} into {destination.Name} " +
                    "— counted once, as saving.";
                var group = NewGroup();
                Apply(outflow, new(MoneyKind.Savings, 0.95, reason, group));
                Apply(match, new(MoneyKind.Savings, 0.95, reason, group));
                paired.Add(outflow);
                paired.Add(match);
            }
            else
            {
                var reason =
                    $"{Money(outflow.Magnitude)} moved from {NameOf(outflow.AccountId, accounts)} to {NameOf(match.AccountId, accounts)} — " +
                    "both halves of your own transfer, so it is not counted as spending or income.";
                var group = NewGroup();
                Apply(outflow, new(MoneyKind.Transfer, 0.95, reason, group));
                Apply(match, new(MoneyKind.Transfer, 0.95, reason, group));
                paired.Add(outflow);
                paired.Add(match);
            }
        }
    }

    /// <summary>
    /// Put the user's choice in, and keep it. A manual value is preserved the
    /// next time imports are reapplied, and normalisation will not overwrite it.
    /// </summary>
    public static void ApplyUserCorrection(LedgerEntry entry, MoneyKind kind)
    {
        entry.Kind = kind;
        entry.KindConfidence = 1;
        entry.KindSource = "user";
        entry.KindReason = "You set this yourself.";
        // Any kind other than Transfer drops the group, so a row the user reclassified no longer
        // counts as half of a pair.
        if (kind != MoneyKind.Transfer) entry.TransferGroup = null;
    }

    /// <summary>
    /// User-set rows are never listed. Otherwise a row is listed when it is Unknown or its
    /// confidence is strictly below 0.6.
    /// </summary>
    public static IEnumerable<LedgerEntry> NeedingReview(IEnumerable<LedgerEntry> entries)
        => entries.Where(e => !e.IsUserClassified
            && (e.Kind == MoneyKind.Unknown || e.KindConfidence < ReviewThreshold));

    // ---- helpers ---------------------------------------------------------

    private static bool LooksLikeDebtTarget(string text, IReadOnlyDictionary<long, Account> accounts)
    {
        // Generic payment wording is suggestive ("AMEX CARD PAYMENT"), but a row
        // that also names a known card or loan is decisive.
        if (Regex.IsMatch(text, @"\b(card|visa|mastercard|amex|discover|loan|mortgage|student)\b", RegexOptions.IgnoreCase))
            return true;

        // Names or institutions shorter than 3 characters are ignored, to avoid matching stray
        // fragments.
        return accounts.Values.Any(a => a.IsDebt
            && (Contains(text, a.Name) || Contains(text, a.Institution)));
    }

    private static bool Contains(string haystack, string needle)
        => needle.Length >= 3 && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

    private static string NameOf(long? accountId, IReadOnlyDictionary<long, Account> accounts)
        => accountId is long id && accounts.TryGetValue(id, out var a) ? a.Name : "another account";

    private static string Describe(AccountKind kind) => kind switch
    {
        AccountKind.CreditCard => "credit card",
        AccountKind.Loan => "loan",
        AccountKind.Investment => "investment",
        _ => kind.ToString().ToLowerInvariant()
    };

    private static string Money(decimal amount) => amount.ToString("C0");

    /// <summary>
    /// Cuts the text to max characters including the ellipsis. With the default of 40, a 50-char
    /// description becomes 39 chars plus "…". A null description becomes an empty string.
    /// </summary>
    private static string Trim(string text, int max = 40)
    {
        text = text?.Trim() ?? "";
        return text.Length <= max ? text : text[..(max - 1)] + "…";
    }

    /// <summary>
    /// Takes 12 hex digits of a random GUID, which is short enough for display. Uniqueness is
    /// probabilistic, not guaranteed.
    /// </summary>
    private static string NewGroup() => Guid.NewGuid().ToString("N")[..12];
}
