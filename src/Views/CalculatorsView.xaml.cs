/*
 * Code-behind for the calculators view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace CynoVo.Views
{
    public partial class CalculatorsView : UserControl
    {
        public CalculatorsView()
        {
            InitializeComponent();
        }
    }
}
