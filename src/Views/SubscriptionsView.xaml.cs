/*
 * WPF user control; all layout and behaviour come from its XAML.
 */
namespace CynoVo.Views;

public partial class SubscriptionsView : System.Windows.Controls.UserControl
{
    public SubscriptionsView()
    {
        InitializeComponent();
    }
}
