/*
 * Records which column index holds each field of an imported statement, with -1 meaning no column
 * was found, along with how the amount columns show whether money went in or out.
 */
namespace CynoVo.Services.Import
{
    public sealed class ColumnMap
    {
        public int HeaderRow { get; init; } = -1;
        public int Date { get; init; } = -1;
        public int Description { get; init; } = -1;
        public int Amount { get; init; } = -1;
        public int Debit { get; init; } = -1;
        public int Credit { get; init; } = -1;
        public int Type { get; init; } = -1;
        public int Category { get; init; } = -1;
        public int Balance { get; init; } = -1;

        public AmountConvention Convention { get; set; } = AmountConvention.Ambiguous;

        /// <summary>
        /// A map counts as usable only with a date column and at least one money column, whether
        /// that is a single amount, a debit or a credit column.
        /// </summary>
        public bool IsUsable => Date >= 0 && (Amount >= 0 || Debit >= 0 || Credit >= 0);

        public string Describe() => Convention switch
        {
            AmountConvention.DebitCreditColumns => "separate debit and credit columns",
            AmountConvention.SignedAmount => "one amount column with signs",
            AmountConvention.TypeColumn => "an amount column plus a debit/credit indicator",
            _ => "one amount column with no direction given",
        };
    }
}
