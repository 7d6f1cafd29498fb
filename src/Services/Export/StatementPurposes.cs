namespace CynoVo.Services.Export;

/// Section keys a statement can include. A statement asks for whichever sections its purpose
/// needs. The purpose presets below only choose which of these to include.
public static class StatementSections
{
    /// Income by category.
    public const string Income = "income";
    /// Spending by category.
    public const string Expenses = "expenses";
    /// Cash & bank account balances.
    public const string Balances = "balances";
    /// Credit cards & loans.
    public const string Debts = "debts";
    /// Investments as book cost.
    public const string Investments = "investments";
    /// Physical assets such as cars, property and equipment.
    public const string Physical = "physical";

    /// Plain-English label for a key, used as the section heading everywhere.
    public static string Label(string key)
    {
        // Unknown keys come back unchanged as their own heading, so a new key added without an arm
        // here shows its raw lowercase key instead of failing.
        return key switch
        {
            Income => "Income",
            Expenses => "Expenses",
            Balances => "Cash & bank balances",
            Debts => "Credit & loans",
            Investments => "Investments (at cost)",
            Physical => "Physical assets",
            _ => key,
        };
    }

    /// Every key, in the order the picker shows them.
    public static readonly string[] All = { Income, Expenses, Balances, Debts, Investments, Physical };
}

/// Named presets for building a statement, each of which pre-selects a set of sections
/// and a matching default business/personal scope, mapped onto the fixed set of
/// <see cref="StatementSections"/> above.
public static class StatementPurposes
{
    /// <summary>
    /// These display titles also serve as the matching keys in the switches below, so changing a
    /// title's text changes which arm it hits.
    /// </summary>
    public const string PersonalReview = "Personal review";
    public const string Bookkeeping = "Business bookkeeping";
    public const string LoanApplication = "Loan application";
    public const string Taxes = "Tax preparation";
    public const string NetWorth = "Net-worth snapshot";
    public const string Custom = "Custom";

    /// Default sections for a purpose.
    public static string[] DefaultSections(string purpose)
    {
        // Any purpose not listed, including PersonalReview, null, or an unknown or renamed string,
        // falls to the income and expenses default, so this switch never throws. The Custom arm
        // returns the shared StatementSections.All array itself, not a copy, so a caller that
        // edits the result changes All for everyone.
        return purpose switch
        {
            Bookkeeping => new[] { StatementSections.Income, StatementSections.Expenses, StatementSections.Balances, StatementSections.Debts },
            LoanApplication => new[] { StatementSections.Income, StatementSections.Balances, StatementSections.Debts, StatementSections.Investments, StatementSections.Physical },
            Taxes => new[] { StatementSections.Income, StatementSections.Expenses },
            NetWorth => new[] { StatementSections.Balances, StatementSections.Debts, StatementSections.Investments, StatementSections.Physical },
            Custom => StatementSections.All,
            _ => new[] { StatementSections.Income, StatementSections.Expenses }, // PersonalReview, and any unrecognised/legacy value
        };
    }

    /// "Business" or "Personal" — the default scope for this purpose: a bookkeeping statement
    /// is business-scoped, everything else defaults to personal.
    public static string DefaultScope(string purpose)
    {
        // This is an exact, case-sensitive match on the Bookkeeping title, so every other value,
        // null included, gets "Personal". Renaming that title also changes which stored purposes
        // count as business.
        return purpose == Bookkeeping ? "Business" : "Personal";
    }

    /// The statement's net/difference line, named to fit which kinds of sections the
    /// statement includes.
    public static string BottomLineLabel(bool hasPeriodSections, bool hasBalanceSections)
    {
        if (hasPeriodSections && !hasBalanceSections)
        {
            return "Net for the period"; // only period sections — income less expenses
        }

        if (!hasPeriodSections && hasBalanceSections)
        {
            return "Net position"; // no period flow at all — just what's there vs what's owed
        }

        // This covers both mixed statements and statements with neither kind of section, so an
        // empty selection also gets "Bottom line".
        return "Bottom line";
    }

    /// Every purpose, in the order the picker shows them.
    public static readonly string[] All = { PersonalReview, Bookkeeping, LoanApplication, Taxes, NetWorth, Custom };
}
