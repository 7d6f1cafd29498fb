using System.Windows;
using System.Windows.Controls;
using CynoVo.ViewModels;

namespace CynoVo.Views
{
    /// <summary>
    /// The drop zone at the head of Scan.
    /// </summary>
    /// <remarks>
    /// Drag-and-drop needs code behind, so it cannot live in the resource
    /// dictionary alone - the pieces this needs to wire are named here and the
    /// templates that carry them are in the dictionary.
    /// </remarks>
    public partial class ScanDocWidgets : ResourceDictionary
    {
        public ScanDocWidgets()
        {
            InitializeComponent();
        }

        private static ImportViewModel? ViewModelFor(object? sender)
        {
            // Every handler here is wired on the drop zone, whose data context
            // is Import's own view model.
            return (sender as FrameworkElement)?.DataContext as ImportViewModel;
        }

        private async void DropZone_Drop(object sender, DragEventArgs e)
        {
            if (ViewModelFor(sender) is not { } vm) return;
            // Only a non-empty list of file paths reaches the view model. Other dropped data does
            // nothing.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
                await vm.AddFilesAsync(paths);
        }

        private void DropZone_DragOver(object sender, DragEventArgs e)
        {
            // Files show the copy cursor. Anything else shows the no-drop cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            // Handled so the effect set here stands for this drag-over.
            e.Handled = true;
        }
    }
}
