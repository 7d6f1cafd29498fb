using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CynoVo.Data;
using CynoVo.Services;

namespace CynoVo.ViewModels;

/// <summary>
/// The education page: the library's lessons by category, the one being read, and whether it has
/// been read. A lesson's page link is followed through the main window's navigation.
/// </summary>
public partial class EducationViewModel : ObservableObject
{
    private readonly Db _db;

    public string[] Categories { get; } = EducationLibrary.Categories.Prepend("All").ToArray();
    public string Disclaimer => EducationLibrary.Disclaimer;
    public ObservableCollection<Lesson> Lessons { get; } = new();

    [ObservableProperty] private string _category = "All";
    [ObservableProperty] private Lesson? _selected;
    [ObservableProperty] private bool _isRead;
    [ObservableProperty] private string _progress = "";

    public EducationViewModel(Db db)
    {
        _db = db;
        Refresh();
    }

    partial void OnCategoryChanged(string value) => Refresh();

    partial void OnSelectedChanged(Lesson? value) =>
        IsRead = value != null && EducationLibrary.ReadLessons(_db).Contains(value.Id);

    partial void OnIsReadChanged(bool value)
    {
        if (Selected == null) return;
        EducationLibrary.MarkRead(_db, Selected.Id, value);
        ShowProgress();
    }

    public void Refresh()
    {
        var open = Selected?.Id;
        Lessons.Clear();
        foreach (var lesson in EducationLibrary.InCategory(Category)) Lessons.Add(lesson);
        // The lesson being read stays open where the list still holds it; its read mark reloads.
        Selected = Lessons.FirstOrDefault(l => l.Id == open) ?? Lessons.FirstOrDefault();
        OnSelectedChanged(Selected);
        ShowProgress();
    }

    private void ShowProgress()
    {
        var read = EducationLibrary.ReadLessons(_db);
        Progress = $"{EducationLibrary.Lessons.Count(l => read.Contains(l.Id))} of {EducationLibrary.Lessons.Count} lessons read · "
                   + $"{EducationLibrary.TotalReadMinutes} minutes in all";
    }
}
