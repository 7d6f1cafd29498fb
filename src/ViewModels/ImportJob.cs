/*
 * Holds the observable state of one queued file import: its path, a status icon and text, what the
 * file was filed as, the move options offered for it, and a reason.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CynoVo.ViewModels;

public partial class ImportJob : ObservableObject
{
    public string FilePath { get; init; } = "";
    /// <summary>
    /// Recomputed from FilePath on each read; FilePath is init-only, so this never changes after
    /// construction.
    /// </summary>
    public string FileName => Path.GetFileName(FilePath);

    [ObservableProperty] private string _icon = "⏳";
    [ObservableProperty] private string _status = "Queued";
    [ObservableProperty] private string _detail = "";

    [ObservableProperty] private string _filedKind = "";
    [ObservableProperty] private long   _filedId;
    [ObservableProperty] private bool   _canChangeDivision;
    public ObservableCollection<MoveOption> MoveOptions { get; } = new();
    [ObservableProperty] private string _reason = "";
}
