/*
 * Pairs a name with an observable on/off flag for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CynoVo.ViewModels;

public partial class ChainToggleVM : ObservableObject
{
    public string Name { get; init; } = "";
    /// <summary>
    /// Starts true, so each new instance begins switched on.
    /// </summary>
    [ObservableProperty] private bool _isOn = true;
}
