using System.Windows.Controls;

namespace CynoVo.Views;

/// <summary>
/// One transaction and its evidence (TransactionDetailViewModel): the Transactions page's detail
/// pane, and the page a receipt opens as. Code-behind only loads the XAML.
/// </summary>
public partial class TransactionDetailView : UserControl
{
    public TransactionDetailView() => InitializeComponent();
}
