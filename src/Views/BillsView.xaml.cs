using System.Windows;
using System.Windows.Controls;
using CynoVo.Services;

namespace CynoVo.Views
{
    public partial class BillsView : UserControl
    {
        public BillsView()
        {
            InitializeComponent();
        }
    }
}
