using System.Windows.Controls;

namespace CynoVo.Views;

/// <summary>Goals, their survey, contributions, checkpoints, fund locations and graph; all in markup and bindings.</summary>
public partial class GoalsView : UserControl
{
    public GoalsView() => InitializeComponent();
}
