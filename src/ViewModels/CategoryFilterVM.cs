using System.Collections.ObjectModel;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CynoVo.ViewModels;

public partial class CategoryFilterVM : ObservableObject
{
    /// <summary>
    /// Required, so every instance is built with a category and Header can read Icon and Name
    /// without checking for null.
    /// </summary>
    public required StoreCategory Category { get; init; }
    public string Header => Category.Icon + " " + Category.Name;

    /// <summary>
    /// Starts off, unlike chain toggles, which start on.
    /// </summary>
    [ObservableProperty] private bool _isOn;
    [ObservableProperty] private bool _expanded;

    /// <summary>
    /// All distinct chains that produce this category.
    /// Each has an IsOn toggle that defaults to ON.
    /// </summary>
    public ObservableCollection<ChainToggleVM> Chains { get; } = [];
}
