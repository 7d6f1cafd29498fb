using CynoVo.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CynoVo.ViewModels;

/// <summary>One errand stop on the list. Done is its own property so ticking it can be saved at once.</summary>
public partial class ErrandRow : ObservableObject
{
    public ErrandStop Stop { get; init; } = new();
    public string Label => Stop.Label;
    public string Address => Stop.Address;

    [ObservableProperty] private bool _done;
}
