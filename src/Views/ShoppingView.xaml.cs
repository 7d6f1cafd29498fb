/*
 * WPF user control code-behind; constructor only loads its XAML-defined layout.
 */
namespace CynoVo.Views;

public partial class ShoppingView : System.Windows.Controls.UserControl
{
    public ShoppingView()
    {
        InitializeComponent();
    }
}
