/*
 * Labels ledger entries as expense, income, debt, savings, transfer or unknown, each with a
 * confidence and a reason. ClassifyAll first pairs opposite-signed entries of equal size in
 * different accounts; those pairs are written at once and skipped afterwards. Every other entry
 * that the user has not classified goes through Classify, an ordered cascade keyed on amount sign,
 * account kind and regex wording. The first rule that matches wins. Apply stamps automatic
 * results, ApplyUserCorrection stamps manual ones, and NeedingReview lists entries still unknown
 * or below the threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CynoVo.Models;

namespace CynoVo.Services
{
    /// <summary>What a piece of classifier work decided, and why.</summary>
    public record Classification(MoneyKind Kind, double Confidence, string Reason, string? TransferGroup = null);

    /// <summary>
    /// Decides what each transaction really is.
    ///
    /// Transfers between two of YOUR own accounts are paired first, so nothing else gets a chance
    /// to count one transfer as both spending and income.
    ///
    /// Everything else is judged from the account type and the wording: charges on a card are spending,
    /// activity on a loan is debt, payments toward a card or loan are debt service, and money set aside
    /// goes to savings. Results below the review threshold are surfaced for review rather than
    /// quietly inflating a number.
    /// </summary>
    public static class MoneyClassifier
    {
        /// <summary>
        /// NeedingReview uses a strict less-than, so results at exactly 0.6 (a card refund or
        /// unexplained income) are not flagged, but 0.55 is.
        /// </summary>
        public const double ReviewThreshold = 0.6;
        /// <summary>
        /// Both halves may be up to four days apart in either direction, and the bound is
        /// inclusive.
        /// </summary>
        private static readonly TimeSpan TransferWindow = TimeSpan.FromDays(4);

        // Wording banks and card issuers use.
        private static readonly Regex CardPaymentWords = new(
            @"\b(payment|pmt|autopay|auto\s*pay|e-?payment|online\s*payment|bill\s*pay)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Word boundaries stop a pattern from matching inside longer words, so "internal" does not
        /// match "internals".
        /// </summary>
        private static readonly Regex TransferWords = new(
            @"\b(transfer|xfer|trnsfr|to\s+savings|from\s+savings|internal|move\s+money|zelle\s+to\s+self)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Refunds, dividends and interest count as earnings here, but only for positive amounts
        /// that no account rule caught first.
        /// </summary>
        private static readonly Regex PayrollWords = new(
            @"\b(payroll|direct\s*dep(osit)?|dir\s*dep|salary|wages|paycheck|employer|dividend|interest\s+paid|refund|reimburse\w*)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Only consulted for outflows from depository accounts. Outflows whose wording also reads
        /// as a debt payment are caught before this pattern is tried.
        /// </summary>
        private static readonly Regex SavingsWords = new(
            @"\b(savings|save|emergency\s*fund|hysa|brokerage|vanguard|fidelity|schwab|401k|ira|roth)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Classify every entry in a batch, pairing transfer halves where they line up.</summary>
        public static void ClassifyAll(IList<LedgerEntry> entries, IReadOnlyDictionary<long, Account> accounts)
        {
            // Pairing must run first, because pairs already have their result written and the loop
            // below skips them.
            var paired = MatchTransfers(entries, accounts);
            foreach (var e in entries)
            {
                // Entries the user has classified are never overwritten.
                if (e.IsUserClassified || paired.Contains(e)) continue;
                var result = Classify(e, accounts);
                Apply(e, result);
            }
        }

        /// <summary>
        /// Every result written here gets KindSource "auto", which distinguishes it from the "user"
        /// label set by ApplyUserCorrection.
        /// </summary>
        private static void Apply(LedgerEntry entry, Classification result)
        {
            entry.Kind = result.Kind;
            entry.KindConfidence = result.Confidence;
            entry.KindReason = result.Reason;
            entry.KindSource = "auto";
            // Classify results carry no group, so an existing TransferGroup on the entry survives
            // reclassification.
            if (result.TransferGroup != null) entry.TransferGroup = result.TransferGroup;
        }

        public static Classification Classify(LedgerEntry entry, IReadOnlyDictionary<long, Account> accounts)
        {
            // An entry with no AccountId, or with an id missing from the dictionary, gets a null
            // account. Most account-based rules below then fall through.
            Account? account = entry.AccountId is long id && accounts.TryGetValue(id, out var a) ? a : null;
            // Merchant and description are matched together as one string.
            var text = $"{entry.Merchant} {entry.Description}".Trim();

            // Negative amounts are money out, and rule order decides ties: for example, a card
            // charge is spending even if its wording mentions a transfer.
            if (entry.Amount < 0)
            {
                if (account?.Kind == AccountKind.CreditCard)
                    return new Classification(MoneyKind.Expense, 0.85,
                        $"A charge on {account.Name}. Buying on credit is still spending — paying the card off later is what counts as debt.");

                if (account?.Kind == AccountKind.Loan)
                    return new Classification(MoneyKind.Debt, 0.9, $"Activity on the loan {account.Name} — debt, never spending.");

                // A cash leg that looks like a card/loan payment: pays debt down, is not spending.
                if (account?.IsDepository == true && CardPaymentWords.IsMatch(text) && LooksLikeDebtTarget(text, accounts))
                    return new Classification(MoneyKind.Debt, 0.85,
                        $"\"{Trim(entry.Description)}\" looks like a payment toward a card or loan, so it reduces debt rather than counting as spending.");

                // Savings wording means a withdrawal on a savings account but saving on any other
                // depository account.
                if (account?.IsDepository == true && SavingsWords.IsMatch(text))
                    return account.Kind == AccountKind.Savings
                        ? new Classification(MoneyKind.Transfer, 0.7,
                            $"Money leaving the savings account {account.Name} — a withdrawal rather than saving.")
                        : new Classification(MoneyKind.Savings, 0.8,
                            $"\"{Trim(entry.Description)}\" moves money into savings or investments — set aside, not spent.");

                // Reached only when no earlier rule applied, so an investment outflow is never
                // treated as spending.
                if (account?.Kind == AccountKind.Investment)
                    return new Classification(MoneyKind.Transfer, 0.7,
                        $"Money leaving the investment account {account.Name} — a withdrawal rather than spending.");

                // Transfer wording is checked after the savings and debt rules, so "transfer to
                // savings" from checking becomes Savings.
                if (account?.IsDepository == true && TransferWords.IsMatch(text))
                    return new Classification(MoneyKind.Transfer, 0.7,
                        $"\"{Trim(entry.Description)}\" reads like a transfer out of {account.Name} — not counted as spending.");

                // With no account the confidence is 0.55, below the threshold, so the entry
                // appears in NeedingReview.
                return new Classification(MoneyKind.Expense, account == null ? 0.55 : 0.75,
                    account == null
                        ? "Money out with no account attached — assumed spending. Assign an account to improve this."
                        : $"Money leaving {account.Name}, with nothing to suggest a transfer, saving or debt payment.");
            }

            // Positive amounts are money in.
            if (entry.Amount > 0)
            {
                // Payment wording on any debt account gives debt service at 0.9.
                if (account?.IsDebt == true && CardPaymentWords.IsMatch(text))
                    return new Classification(MoneyKind.Debt, 0.9,
                        $"A payment credited to {account.Name} reduces what you owe — debt service, not income.");

                // A card credit without payment wording stays Expense with a positive amount, read
                // as a refund.
                if (account?.Kind == AccountKind.CreditCard)
                    return new Classification(MoneyKind.Expense, ReviewThreshold,
                        $"A credit to {account.Name} with no payment wording — most likely a refund.");

                if (account?.Kind == AccountKind.Loan)
                    return new Classification(MoneyKind.Debt, 0.85, $"A credit to the loan {account.Name} — debt service.");

                // Inflows to savings or investment accounts are caught before the earnings words,
                // so a dividend into a brokerage account is Savings, not Income.
                if (account?.Kind is AccountKind.Savings or AccountKind.Investment)
                    return new Classification(MoneyKind.Savings, 0.75,
                        $"Money arriving in {account.Name} — counted as saving.");

                // This needs no account, so it also applies to entries with no account attached.
                if (PayrollWords.IsMatch(text))
                    return new Classification(MoneyKind.Income, 0.9,
                        $"\"{Trim(entry.Description)}\" matches how earnings are usually described.");

                if (account?.IsDepository == true && TransferWords.IsMatch(text))
                    return new Classification(MoneyKind.Transfer, 0.7,
                        $"\"{Trim(entry.Description)}\" reads like a transfer into {account.Name} — not counted as income.");

                // The fallback sits exactly at the threshold, so it is labelled Income without
                // being flagged.
                return new Classification(MoneyKind.Income, ReviewThreshold,
                    $"Money arriving{(account == null ? "" : " in " + account.Name)} with no sign of being a transfer.");
            }

            // Zero amounts have confidence 0 and always appear in NeedingReview.
            return new Classification(MoneyKind.Unknown, 0, "Zero amount — nothing to classify.");
        }

        // --- transfers -------------------------------------------------

        /// <summary>
        /// Link the two halves of a transfer between your own accounts.
        /// A transfer settles on different days in each account, but the same amount with opposite sign,
        /// in two different accounts and a few days apart, is strong evidence — and matching them is what
        /// stops one transfer being counted as both spending *and* income.
        /// </summary>
        private static HashSet<LedgerEntry> MatchTransfers(IList<LedgerEntry> entries, IReadOnlyDictionary<long, Account> accounts)
        {
            var paired = new HashSet<LedgerEntry>();
            // Candidates need an account and a nonzero amount. Sorting by date makes the earliest
            // outflow pick first and FirstOrDefault take the earliest eligible inflow, not the
            // closest one.
            var unmatched = entries
                .Where(e => !e.IsUserClassified && e.AccountId != null && e.Amount != 0)
                .OrderBy(e => e.PostedAt).ToList();

            foreach (var outflow in unmatched.Where(e => e.Amount < 0))
            {
                if (paired.Contains(outflow)) continue;
                // Amounts must match exactly (decimal). Example: -500 on day 1 in checking and
                // +500 on day 3 in savings pair up, and +500 on day 6 would not.
                var match = unmatched.FirstOrDefault(inflow =>
                    !paired.Contains(inflow) &&
                    inflow.Amount > 0 &&
                    inflow.AccountId != outflow.AccountId &&
                    inflow.Amount == -outflow.Amount &&
                    Math.Abs((inflow.PostedAt - outflow.PostedAt).TotalDays) <= TransferWindow.TotalDays);

                if (match == null) continue;
                // The receiving account decides the label; if its id is missing from the
                // dictionary, the pair falls through to a plain transfer.
                var target = match.AccountId != null && accounts.TryGetValue((long)match.AccountId, out var a) ? a : null;

                // Both halves share one group id and the same reason, so the payment is reported
                // once as debt service.
                if (target?.IsDebt == true)
                {
                    var reason = $"Paired with money leaving {NameOf(outflow.AccountId, accounts)} — a payment toward {target.Name}.";
                    var group = NewGroup();
                    Apply(outflow, new(MoneyKind.Debt, 0.95, reason, group));
                    Apply(match, new(MoneyKind.Debt, 0.95, reason, group));
                    paired.Add(outflow); paired.Add(match);
                    continue;
                }

                // Checked after the debt rule, so an account counts as a savings target only if it
                // is not also debt.
                if (target?.Kind is AccountKind.Savings or AccountKind.Investment)
                {
                    var reason = $"{Money(outflow.Magnitude)} moved from {NameOf(outflow.AccountId, accounts)} into {target.Name} — counted once, as saving.";
                    var group = NewGroup();
                    Apply(outflow, new(MoneyKind.Savings, 0.95, reason, group));
                    Apply(match, new(MoneyKind.Savings, 0.95, reason, group));
                    paired.Add(outflow); paired.Add(match);
                    continue;
                }

                // The default for a pair: neither half counts as spending or income.
                var transferReason = $"{Money(outflow.Magnitude)} moved from {NameOf(outflow.AccountId, accounts)} to {NameOf(match.AccountId, accounts)} — " +
                                     "both halves of your own transfer, so it is not counted as spending or income.";
                var tGroup = NewGroup();
                Apply(outflow, new(MoneyKind.Transfer, 0.95, transferReason, tGroup));
                Apply(match, new(MoneyKind.Transfer, 0.95, transferReason, tGroup));
                paired.Add(outflow); paired.Add(match);
            }
            // The returned set lets ClassifyAll skip both halves of every pair.
            return paired;
        }

        /// <summary>Record a manual correction and treat it as authoritative from now on.</summary>
        public static void ApplyUserCorrection(LedgerEntry entry, MoneyKind kind)
        {
            // Confidence 1.0 keeps the entry out of NeedingReview, and its user status keeps it
            // out of later pairing and reclassification.
            entry.Kind = kind;
            entry.KindConfidence = 1.0;
            entry.KindSource = "user";
            entry.KindReason = "You set this yourself.";
            // Only this entry's group id is cleared; a paired partner keeps its own.
            if (kind != MoneyKind.Transfer) entry.TransferGroup = null;
        }

        /// <summary>Entries the app is not confident enough about to report on without asking first.</summary>
        public static IEnumerable<LedgerEntry> NeedingReview(IEnumerable<LedgerEntry> entries) =>
            entries.Where(e => !e.IsUserClassified && (e.Kind == MoneyKind.Unknown || e.KindConfidence < ReviewThreshold));

        // --- helpers ---------------------------------------------------

        private static bool LooksLikeDebtTarget(string text, IReadOnlyDictionary<long, Account> accounts)
        {
            // Any card or loan word counts, without checking that such an account exists.
            if (Regex.IsMatch(text, @"\b(card|visa|mastercard|amex|discover|loan|mortgage|student)\b", RegexOptions.IgnoreCase))
                return true;
            // Otherwise the text must name a debt account or its institution.
            return accounts.Values.Any(a => a.IsDebt && (Contains(text, a.Name) || Contains(text, a.Institution)));
        }

        /// <summary>
        /// Needles shorter than three characters never match, so an empty name or institution
        /// cannot match every text.
        /// </summary>
        private static bool Contains(string haystack, string needle) =>
            needle.Length >= 3 && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Falls back to "another account" when the id is null or unknown.
        /// </summary>
        private static string NameOf(long? accountId, IReadOnlyDictionary<long, Account> accounts) =>
            accountId is long id && accounts.TryGetValue(id, out var a) ? a.Name : "another account";

        /// <summary>
        /// Card, loan and investment get readable names; any other kind is its enum name in lower
        /// case.
        /// </summary>
        private static string Describe(AccountKind kind) => kind switch
        {
            AccountKind.CreditCard => "credit card",
            AccountKind.Loan => "loan",
            AccountKind.Investment => "investment",
            _ => kind.ToString().ToLowerInvariant(),
        };

        /// <summary>
        /// C0 formats as currency with no decimals in the current culture, for example 1234.4
        /// becomes "$1,234" under en-US.
        /// </summary>
        private static string Money(decimal amount) => amount.ToString("C0");

        private static string Trim(string text, int max = 40)
        {
            text = text.Trim();
            // Long text keeps max - 1 characters plus an ellipsis, so the result is at most 40
            // characters.
            return text.Length > max ? text[..(max - 1)] + "…" : text;
        }

        /// <summary>
        /// Takes the first 12 of the 32 hex digits of a new GUID; both halves of a pair share the
        /// one value.
        /// </summary>
        private static string NewGroup() => Guid.NewGuid().ToString("N")[..12];
    }
}
