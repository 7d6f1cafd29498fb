/*
 * Code-behind that only loads this control's XAML content.
 */
using System.Windows.Controls;

namespace CynoVo.Views;

public partial class EducationView : UserControl
{
    public EducationView() => InitializeComponent();
}
