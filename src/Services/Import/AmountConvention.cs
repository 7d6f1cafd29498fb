namespace CynoVo.Services.Import;

/// <summary>How a statement says which way each amount went.</summary>
public enum AmountConvention
{
    /// <summary>Every amount is positive and nothing says in or out.</summary>
    Ambiguous,
    /// <summary>Separate debit and credit columns.</summary>
    DebitCreditColumns,
    /// <summary>One amount column whose sign is the direction.</summary>
    SignedAmount,
    /// <summary>An amount column plus a column saying debit or credit.</summary>
    TypeColumn,
}
