using System.Windows.Controls;

namespace CynoVo.Views;

/// <summary>
/// The Scan page (ImportViewModel): the drop zone from ScanDocWidgets, the queue, the review and
/// the online order. Code-behind only loads the XAML.
/// </summary>
public partial class ImportView : UserControl
{
    public ImportView() => InitializeComponent();
}
