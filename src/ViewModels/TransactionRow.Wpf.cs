using CynoVo.Services;

namespace CynoVo.ViewModels;

// The WPF half of TransactionRow (TransactionRow.cs), kept apart so the rest builds without WPF.
public partial class TransactionRow
{
    // The brand lookup is done once per row and then cached.
    private MerchantMark? _mark;
    /// <summary>
    /// Looked up on first read and kept for the row's lifetime, so a later change to the title does
    /// not refresh the mark.
    /// </summary>
    public MerchantMark Mark => _mark ??= MerchantLogos.For(Title);
}
