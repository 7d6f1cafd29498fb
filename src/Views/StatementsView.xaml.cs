/*
 * Code-behind adds no logic; InitializeComponent builds the control from XAML.
 */
namespace CynoVo.Views;

public partial class StatementsView : System.Windows.Controls.UserControl
{
    public StatementsView()
    {
        InitializeComponent();
    }
}
