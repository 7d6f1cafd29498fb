/*
 * WPF user control code-behind; constructor only loads the paired XAML markup.
 */
using System.Windows.Controls;

namespace CynoVo.Views;

public partial class TagPickerControl : UserControl
{
    public TagPickerControl()
    {
        InitializeComponent();
    }
}
