/*
 * Opens a multi-select file dialog filtered to scans, PDFs and table exports, and hands the chosen
 * paths to AddFilesAsync. Cancelling adds nothing.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace CynoVo.ViewModels;

// The WPF half of ImportViewModel (ImportViewModel.cs): the file dialog, kept apart so the rest builds without WPF.
public partial class ImportViewModel
{
    /// <summary>
    /// Blocks a second run while this task, including the awaited import, is still running.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task PickFilesAsync()
    {
        const string images = "*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff";
        const string tabular = "*.csv;*.tsv;*.txt;*.xlsx;*.xlsm;*.xls;*.htm;*.html";
        var dialog = new OpenFileDialog
        {
            Title = "Choose documents, statements or exports",
            Multiselect = true,
            Filter = $"Everything importable ({images};*.pdf;{tabular})|{images};*.pdf;{tabular}"
                + $"|Scans and photos ({images})|{images}"
                + $"|PDF (*.pdf)|*.pdf"
                + $"|Spreadsheets and tables ({tabular})|{tabular}"
                + $"|All files (*.*)|*.*",
        };

        if (dialog.ShowDialog() == true)
        {
            await AddFilesAsync(dialog.FileNames);
        }
    }
}
