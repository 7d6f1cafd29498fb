/*
 * WPF user control whose constructor just loads its compiled XAML markup.
 */
namespace CynoVo.Views;

public partial class StatementDetailView : System.Windows.Controls.UserControl
{
    public StatementDetailView()
    {
        InitializeComponent();
    }
}
