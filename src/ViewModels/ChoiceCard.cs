using CommunityToolkit.Mvvm.ComponentModel;

namespace CynoVo.ViewModels;

/// <summary>
/// A choice drawn as a card rather than a button.
/// </summary>
public partial class ChoiceCard : ObservableObject
{
    public string Label { get; init; } = "";
    public string Icon { get; init; } = "•";
    /// <summary>
    /// Raises change notifications, so a bound card updates when its selection changes.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}
