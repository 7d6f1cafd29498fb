/*
 * Code-behind for the budget view; it only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;
using CynoVo.Services;

namespace CynoVo.Views
{
    public partial class BudgetView : UserControl
    {
        public BudgetView()
        {
            InitializeComponent();
        }
    }
}
