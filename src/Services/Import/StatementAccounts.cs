using System.Text.RegularExpressions;
using CynoVo.Models;

namespace CynoVo.Services.Import;

/// <summary>
/// The account a statement's rows belong to. A statement is not filed against a kind —
/// without an account it is just a pile of rows, and nothing at the other end knows whose
/// they are. These three rules are pulled out because the import flow, the commit and the
/// tests must all mean the same thing by them.
/// </summary>
public static class StatementAccounts
{
    // How much of a statement's text is read as its header, where its card type is printed.
    private const int HeaderChars = 1500;

    /// <summary>
    /// The kind of account a statement is for. "Bank" names no type — a checking statement
    /// and a savings statement are read the same — so that alone is not enough to pick by.
    /// </summary>
    public static AccountKind? KindFor(Statement statement) => statement.EffectiveCategory switch
    {
        "Investment Brokerage" => AccountKind.Investment,
        "Credit card" => AccountKind.CreditCard,
        "Loan" => AccountKind.Loan,
        "Bank" => SaysSavings(statement.RawText) ? AccountKind.Savings : AccountKind.Checking,
        _ => null,
    };

    // A word, not a substring: "savings" must not match inside "nonrecurring savings
    // charges", and a checking statement's own recommendations paragraph does exactly that.
    private static readonly Regex SavingsRx = new(@"\bsavings\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// A header that names checking is read as a bank account even if it also says savings.
    /// </summary>
    private static readonly Regex CheckingRx = new(@"\bchecking\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Null text gives false, so a "Bank" statement with no text is filed as Bank rather than
    /// Savings.
    /// </summary>
    private static bool SaysSavings(string text)
    {
        var header = (text ?? "");
        // Only the first HeaderChars characters are searched, so a mention further down the
        // statement cannot make it a savings one.
        header = header.Length <= HeaderChars ? header : header[..HeaderChars];
        return SavingsRx.IsMatch(header) && !CheckingRx.IsMatch(header);
    }

    /// <summary>The last four digits a statement prints, or null when it prints none.</summary>
    public static string? Last4Of(Statement statement)
    {
        // Separators are stripped first, so "x-1234" gives "1234". Five digits, or two like
        // "••12", give null rather than a guess.
        var digits = Digits(statement.AccountLast4);
        return digits?.Length == 4 ? digits : null;
    }

    /// <summary>Statement rows have no identity yet, so this is what makes a re-imported one the same file.</summary>
    public static string DedupeKey(Statement statement) => Last4Of(statement) ?? "";

    /// <summary>
    /// Reads off a statement the account it is a statement of — and if among the accounts
    /// already here there is not yet one, proposes one. The number a statement prints is
    /// the most dependable thing on it: it matches no other way of writing the same account,
    /// and two accounts with one name still have to be told apart. Failing that, the kind
    /// and the institution are enough, and only if they point at exactly one account.
    /// Otherwise the user chooses, or asks for one to be made.
    /// </summary>
    public static AccountSuggestion Suggest(Statement statement, IReadOnlyList<Account> accounts)
    {
        // Closed accounts are never proposed, even when their number matches exactly.
        var open = accounts.Where(a => !a.IsClosed).ToList();
        var last4 = Last4Of(statement);

        if (last4 != null)
        {
            // Both sides are compared as digits only, so an account saved as "12-34" matches a
            // statement printing 1234.
            var matched = open.Where(a => Digits(a.Last4) == last4).ToList();
            if (matched.Count > 1)
            {
                // The same four digits can belong to two of these at two institutions.
                var same = matched.Where(a => SameInstitution(a.Institution, statement.Institution)).ToList();
                // If none of the matches shares the statement's institution, all of them are kept
                // and the user is asked to choose.
                if (same.Count > 0) matched = same;
            }
            if (matched.Count == 1)
                return new AccountSuggestion(
                    matched[0], null, false,
                    $"Filed to {matched[0].Name}: its number ends in {last4}, the same four digits this statement prints.");
            if (matched.Count > 1)
                return new AccountSuggestion(
                    null, null, false,
                    $"{matched.Count} accounts here end in {last4}. Choose the one these rows came out of.");

            // Draft is null when the category gives no kind. The number alone does not make an
            // account.
            var made = Draft(statement, last4);
            // This is the only branch that passes true.
            if (made != null)
                return new AccountSuggestion(
                    null, made, true,
                    $"No account here ends in {last4}, so this makes one for it — {made.Name}. "
                    + "Choose another, or none, if that's wrong.");

            return new AccountSuggestion(
                null, null, false,
                $"This statement's account ends in {last4} and no account here does. "
                + "Choose one if these rows belong to it.");
        }

        var kind = KindFor(statement);
        // The placeholder "Unknown institution" counts as no institution, the same as blank.
        var prints = !string.IsNullOrWhiteSpace(statement.Institution)
                     && !statement.Institution.Equals("Unknown institution", StringComparison.OrdinalIgnoreCase);
        if (kind != null && prints)
        {
            var matched = open.Where(a => a.Kind == kind && SameInstitution(a.Institution, statement.Institution)).ToList();
            // Zero matches and two or more matches both fall through, because kind and institution
            // are only trusted when they single out one account.
            if (matched.Count == 1)
                return new AccountSuggestion(
                    matched[0], null, false,
                    $"This statement prints no account number. {matched[0].Name} is the only "
                    + $"{KindLabel(kind.Value)} account at {statement.Institution} here, so it's chosen — change it if that's wrong.");
        }

        // The draft may be null here, and it is passed with false.
        return new AccountSuggestion(
            null, Draft(statement, null), false,
            "This statement prints no account number, so choose the account its rows came out of. "
            + "Without one, every row is a guess: a card payment can't be told from income, or a transfer from spending.");
    }

    /// <summary>
    /// The account a statement calls for and no account here is — or null when the file
    /// proves nothing about its account. A kind on its own is not enough: "bank" is a
    /// setting on a card too, and an account is a number plus an institution plus a type,
    /// of which a statement often prints only the institution and the type.
    /// </summary>
    public static Account? Draft(Statement statement, string? last4)
    {
        if (KindFor(statement) is not { } kind) return null;

        // A blank or placeholder institution becomes "", so the name falls back to the kind word.
        var institution = string.IsNullOrWhiteSpace(statement.Institution)
                          || statement.Institution.Equals("Unknown institution", StringComparison.OrdinalIgnoreCase)
                          ? "" : statement.Institution.Trim();
        var word = NameWord(kind);
        // With a number, the name is "{institution} ••{last4}", or "Card ••1234" when there is no
        // institution. Without a number it is "{institution} card", or just "Card".
        var name = last4 != null
            ? $"{(institution.Length > 0 ? institution : Capitalise(word))} ••{last4}"
            : institution.Length > 0 ? $"{institution} {word}" : Capitalise(word);

        return new Account
        {
            Name = name,
            Institution = institution,
            Kind = kind,
            Last4 = last4,
            Scope = string.IsNullOrWhiteSpace(statement.Scope) ? "Personal" : statement.Scope,
            Notes = "Made from a filed statement.",
            CreatedAt = DateTime.Now,
        };
    }

    /// <summary>An account already here that this statement belongs to — same kind, institution and number.</summary>
    public static Account? Existing(Account draft, IEnumerable<Account> accounts)
        => accounts
            .Where(a => !a.IsClosed
                        && a.Kind == draft.Kind
                        && SameInstitution(a.Institution, draft.Institution)
                        && Digits(a.Last4) == Digits(draft.Last4))
            .OrderBy(a => a.Id)
            .FirstOrDefault();

    /// <summary>
    /// This differs from NameWord only for Investment: messages say "investment", but names say
    /// "brokerage".
    /// </summary>
    public static string KindLabel(AccountKind kind) => kind switch
    {
        AccountKind.CreditCard => "card",
        AccountKind.Investment => "investment",
        _ => kind.ToString().ToLowerInvariant(),
    };

    private static string NameWord(AccountKind kind) => kind switch
    {
        AccountKind.CreditCard => "card",
        AccountKind.Investment => "brokerage",
        _ => kind.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// An empty word is returned unchanged, which avoids indexing past its end.
    /// </summary>
    private static string Capitalise(string word)
        => word.Length == 0 ? word : char.ToUpperInvariant(word[0]) + word[1..];

    /// <summary>
    /// Null, blank and padded names compare as the same, so two accounts with no institution count
    /// as one institution.
    /// </summary>
    private static bool SameInstitution(string? a, string? b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This never returns null. A missing number becomes "", so a draft with no Last4 matches
    /// accounts that also have none.
    /// </summary>
    private static string Digits(string? s) => Regex.Replace(s ?? "", @"\D", "");
}
