using System.Windows;

namespace CynoVo.ViewModels;

// The WPF half of ManageRecordsViewModel (ManageRecordsViewModel.cs), kept apart so the rest builds without WPF.
public partial class ManageRecordsViewModel
{
    private partial bool Confirm(string message, string caption, bool warning) =>
        MessageBox.Show(message, caption, MessageBoxButton.OKCancel,
            warning ? MessageBoxImage.Warning : MessageBoxImage.Question) == MessageBoxResult.OK;
}
