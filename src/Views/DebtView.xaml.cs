/*
 * Code-behind that only loads the control's XAML-defined content.
 */
using System.Windows.Controls;

namespace CynoVo.Views;

public partial class DebtView : UserControl
{
    public DebtView() => InitializeComponent();
}
