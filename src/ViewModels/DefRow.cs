using CommunityToolkit.Mvvm.ComponentModel;

namespace CynoVo.ViewModels;

/// <summary>
/// One tag, field, item category or document type in Manage Records, and the parent picker's
/// choices. Name is edited in place and saved by Rename; an Id of 0 is the "(top level)" choice.
/// Item categories carry the picker of tags they apply, shown while RulesExpanded.
/// </summary>
public partial class DefRow : ObservableObject
{
    public DefRow(string name) => _name = name;

    [ObservableProperty] private string _name;
    public long Id { get; init; }
    public long? ParentId { get; init; }
    public int Depth { get; init; }
    public TagPickerViewModel? RulePicker { get; init; }
    [ObservableProperty] private bool _rulesExpanded;

    public override string ToString() => Name;
}
