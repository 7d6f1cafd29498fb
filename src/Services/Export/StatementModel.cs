using System.Collections.Generic;
using System.Linq;

namespace CynoVo.Services.Export
{
    /// <summary>One block of a personal statement — a named group of lines and its subtotal.</summary>
    public sealed record StatementSection(string Title, IReadOnlyList<StatementLine> Lines, int Sign)
    {
        /// <summary>
        /// Plain sum of the lines, so an empty section gives 0. The Sign is applied only in
        /// BottomLine: income 5,000 at +1 and expenses 3,200 at -1 give 1,800.
        /// </summary>
        public decimal Subtotal => Lines.Sum(l => l.Amount);
    }

    /// <summary>
    /// The fully assembled view model the <c>nodes://nodes/app/statement</c> print template binds to — populated
    /// by StatementService and delivered through NodesUiState.
    /// </summary>
    public sealed record StatementDocument(
        string Title,
        string Purpose,
        string ScopeLabel,
        string PeriodLabel,
        System.DateTime GeneratedAt,
        IReadOnlyList<StatementSection> Sections,
        string BottomLineLabel,
        string Notes)
    {
        /// <summary>Income minus expenses across the period sections — zero on a point-in-time-only statement.</summary>
        public decimal BottomLine => Sections.Sum(s => s.Sign * s.Subtotal);
        /// <summary>
        /// True once any section has a line, even if every amount is zero. No sections or only
        /// empty ones gives false.
        /// </summary>
        public bool HasAnything => Sections.Any(s => s.Lines.Count > 0);
    }

    /// <summary>One hand-typed figure for a statement section — what makes a statement personal, since a
    /// node's assets and cash are off-chain by design and have no working on-chain reader.</summary>
    public sealed record ManualStatementLine(string Section, string Label, decimal Amount);

    /// <summary>The statement-builder form posts this to /api/statement (5.A.17) — the full composition context
    /// StatementService needs (period, scope, section set, manual lines). In-memory, same as RecurringTxRequest.</summary>
    public sealed record StatementRequest(
        string Purpose,
        string Scope,
        System.DateTime Start,
        System.DateTime End,
        IReadOnlyList<string> Sections,
        IReadOnlyList<ManualStatementLine> ManualLines,
        string Notes);

    /// <summary>The section keys a personal statement can include — each maps to a fixed display order.</summary>
    public static class StatementSections
    {
        /// <summary>
        /// These lowercase keys are matched exactly, case included, by Label and by the arrays in
        /// DefaultSections.
        /// </summary>
        public const string Income = "income";
        public const string Expenses = "expenses";
        public const string Balances = "balances";
        public const string Debts = "debts";
        public const string Investments = "investments";
        public const string Physical = "physical";

        /// <summary>Display order for a statement's sections — period-dependent sections first, point-in-time after.</summary>
        public static readonly string[] All =
        {
            Income, Expenses, Balances, Debts, Investments, Physical
        };

        /// <summary>
        /// An unrecognised key comes back as its own label, so an unexpected section still prints
        /// under its key.
        /// </summary>
        public static string Label(string key) => key switch
        {
            Income => "Income",
            Expenses => "Expenses",
            Balances => "Cash & bank balances",
            Debts => "Credit & loans",
            Investments => "Investments (at cost)",
            Physical => "Physical assets",
            _ => key
        };
    }

    /// <summary>The purpose picker's options — each seeds a sensible default section set (an editable starting point,
    /// not a constraint), matching the report's "Personal · business · both" / bookkeeping-vs-loan-application choice.</summary>
    public static class StatementPurposes
    {
        /// <summary>
        /// These strings are both the text shown in the picker and the values DefaultSections and
        /// DefaultScope match on, so editing the wording changes which defaults a purpose gets.
        /// </summary>
        public const string PersonalReview = "Personal review";
        public const string Bookkeeping = "Business bookkeeping";
        public const string LoanApplication = "Loan application";
        public const string Taxes = "Tax preparation";
        public const string NetWorth = "Net-worth snapshot";
        public const string Custom = "Custom";

        public static readonly string[] All =
        {
            PersonalReview, Bookkeeping, LoanApplication, Taxes, NetWorth, Custom
        };

        /// <summary>
        /// Personal review and any unrecognised purpose get income and expenses. Custom returns the
        /// shared All array in display order.
        /// </summary>
        public static string[] DefaultSections(string purpose) => purpose switch
        {
            Bookkeeping => new[] { StatementSections.Income, StatementSections.Expenses, StatementSections.Balances, StatementSections.Debts },
            LoanApplication => new[] { StatementSections.Income, StatementSections.Balances, StatementSections.Debts, StatementSections.Investments, StatementSections.Physical },
            Taxes => new[] { StatementSections.Income, StatementSections.Expenses },
            NetWorth => new[] { StatementSections.Balances, StatementSections.Debts, StatementSections.Investments, StatementSections.Physical },
            Custom => StatementSections.All,
            _ => new[] { StatementSections.Income, StatementSections.Expenses }
        };

        /// <summary>The default scope label for a purpose — only bookkeeping defaults to business; everything else defaults to personal.</summary>
        public static string DefaultScope(string purpose) => purpose == Bookkeeping ? "Business" : "Personal";

        /// <summary>The final statement's bottom-line label — depends on what the selected sections actually contain.</summary>
        public static string BottomLineLabel(bool hasPeriodSections, bool hasBalanceSections) =>
            hasPeriodSections && hasBalanceSections ? "Bottom line"
            : hasPeriodSections ? "Net for the period"
            : hasBalanceSections ? "Net position"
            : "Bottom line";
    }
}
