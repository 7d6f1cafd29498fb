using CommunityToolkit.Mvvm.ComponentModel;

namespace CynoVo.ViewModels;

/// <summary>
/// One document in the all-documents grid of Manage Records. Title, DateText and AmountText are
/// edited in place and written back by SaveDoc; Selected is the row's tick box.
/// </summary>
public partial class DocumentRow : ObservableObject
{
    public string Kind { get; init; } = "";
    public long Id { get; init; }
    public string Title { get; set; } = "";
    public string DateText { get; set; } = "";
    public string AmountText { get; set; } = "";
    public string Scope { get; init; } = "";
    public string AddedText { get; init; } = "";
    public string? ImagePath { get; init; }

    [ObservableProperty] private bool _selected;
}
