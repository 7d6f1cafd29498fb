/*
 * Code-behind for the assets view; it only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace CynoVo.Views
{
    public partial class AssetsView : UserControl
    {
        public AssetsView()
        {
            InitializeComponent();
        }
    }
}
