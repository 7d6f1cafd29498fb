/*
 * Code-behind that only initializes this control from its XAML.
 */
using System.Windows.Controls;

namespace CynoVo.Views;

public partial class IncomeView : UserControl
{
    public IncomeView() => InitializeComponent();
}
