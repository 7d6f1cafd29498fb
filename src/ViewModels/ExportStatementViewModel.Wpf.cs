using Microsoft.Win32;

namespace CynoVo.ViewModels;

// The WPF half of ExportStatementViewModel (ExportStatementViewModel.cs), kept apart so the rest builds without WPF.
public partial class ExportStatementViewModel
{
    private partial string? AskSavePath(string filter, string fileName)
    {
        var dialog = new SaveFileDialog { Filter = filter, FileName = fileName };
        // ShowDialog returns null or false on cancel.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
