using System.Windows.Controls;

namespace CynoVo.Views;

/// <summary>
/// The receipts list (ReceiptsViewModel) through the document browser. Code-behind only loads the
/// XAML.
/// </summary>
public partial class ReceiptsView : UserControl
{
    public ReceiptsView() => InitializeComponent();
}
