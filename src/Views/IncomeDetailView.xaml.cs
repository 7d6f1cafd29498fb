/*
 * Code-behind that does nothing except load its XAML content.
 */
using System.Windows.Controls;

namespace CynoVo.Views;

public partial class IncomeDetailView : UserControl
{
    public IncomeDetailView() => InitializeComponent();
}
