/*
 * Code-behind for the alerts view; it only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace CynoVo.Views
{
    public partial class AlertsView : UserControl
    {
        public AlertsView()
        {
            InitializeComponent();
        }
    }
}
