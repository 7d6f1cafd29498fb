namespace CynoVo.Services.Import;

/// <summary>
/// What the header row of a statement exposed. Each index is the zero-based column of
/// the field within a cell split the same way the rows of that file are split.
/// </summary>
public sealed class ColumnMap
{
    /// <summary>
    /// -1 on any index means the header did not name that column.
    /// </summary>
    public int HeaderRow { get; init; } = -1;
    public int Date        { get; init; } = -1;
    public int Description { get; init; } = -1;
    public int Amount      { get; init; } = -1;
    public int Debit       { get; init; } = -1;
    public int Credit      { get; init; } = -1;
    public int Type        { get; init; } = -1;
    public int Category    { get; init; } = -1;
    public int Balance     { get; init; } = -1;

    /// <summary>How this statement gives direction. Set from the header, and where the
    /// header does not say, from the rows.</summary>
    public AmountConvention Convention { get; set; } = AmountConvention.Ambiguous;

    /// <summary>
    /// A description column is not required. Date plus any one money column is enough.
    /// </summary>
    public bool IsUsable => Date >= 0 && (Amount >= 0 || Debit >= 0 || Credit >= 0);

    /// <summary>
    /// Ambiguous, and any value added later, fall to the last line.
    /// </summary>
    public string Describe() => Convention switch
    {
        AmountConvention.DebitCreditColumns => "separate debit and credit columns",
        AmountConvention.SignedAmount       => "one amount column with signs",
        AmountConvention.TypeColumn         => "an amount column plus a debit/credit indicator",
        _                                   => "one amount column with no direction given"
    };
}

/// <summary>
/// One statement transaction, after reading but before it is worth anything to the ledger.
///
/// Kept as its own type rather than as a Transaction because this is where the two things
/// a statement can get wrong are still visible: which way the money moved, and whether the
/// line was real. Neither can be written back afterwards.
/// </summary>
public sealed record ParsedRow(
    DateTime PostedAt,
    string Description,
    decimal Amount,
    string Category,
    string SourceRef,
    double DirectionConfidence,
    string DirectionReason)
{
    /// <summary>
    /// The reference this row carried before dates joined the key. Always null out of the
    /// parser, so nothing built here can be mistaken for a reference loaded from an old file.
    /// </summary>
    public string? LegacyRef { get; init; }
}

public sealed record RejectedRow(int LineNumber, string Reason, string Raw);

public sealed record StatementRead(
    ColumnMap Map,
    IReadOnlyList<ParsedRow> Rows,
    IReadOnlyList<RejectedRow> Rejected);
