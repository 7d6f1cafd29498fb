using System.Windows;

namespace CynoVo.ViewModels;

// The WPF half of TransactionDetailViewModel (TransactionDetailViewModel.2.cs), kept apart so the rest builds without WPF.
public partial class TransactionDetailViewModel
{
    private partial bool Confirm(string message, string caption, bool warning) =>
        MessageBox.Show(message, caption, MessageBoxButton.YesNo,
            warning ? MessageBoxImage.Warning : MessageBoxImage.Question) == MessageBoxResult.Yes;
}
