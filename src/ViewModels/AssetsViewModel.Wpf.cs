using System.Windows;

namespace CynoVo.ViewModels;

// The WPF half of AssetsViewModel (AssetsViewModel.cs), kept apart so the rest builds without WPF.
public partial class AssetsViewModel
{
    private partial bool Confirm(string message, string caption, bool warning) =>
        MessageBox.Show(message, caption, MessageBoxButton.YesNo,
            warning ? MessageBoxImage.Warning : MessageBoxImage.Question) == MessageBoxResult.Yes;
}
