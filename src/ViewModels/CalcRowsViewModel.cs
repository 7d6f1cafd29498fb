using System.Collections.ObjectModel;
using CynoVo.Services.Calculators;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>
/// One deletable entry of a repeating group, with one cell per column the
/// registry declares.
/// </summary>
public sealed partial class CalcRowViewModel : ObservableObject
{
    public required ObservableCollection<CalcFieldViewModel> Cells { get; init; }

    /// <summary>
    /// The owning group supplies this. Delete passes the row itself, so the callback needs no
    /// index.
    /// </summary>
    public required Action<CalcRowViewModel> Remove { get; init; }

    [RelayCommand]
    private void Delete() => Remove(this);
}

/// <summary>
/// A repeatable group of rows, as the calculator's schema declares it.
/// </summary>
public sealed partial class CalcRowsViewModel : ObservableObject
{
    private readonly Action _changed;

    public CalcRowsViewModel(RowSpec spec, Action changed)
    {
        Spec = spec;
        _changed = changed;
    }

    public RowSpec Spec { get; }

    public string Title => Spec.Title;
    public string AddLabel => Spec.AddLabel;
    public string Blurb => Spec.Blurb;
    public bool HasBlurb => !string.IsNullOrWhiteSpace(Spec.Blurb);

    public IReadOnlyList<FieldSpec> Columns => Spec.Columns;
    public ObservableCollection<CalcRowViewModel> Rows { get; } = new();

    /// <summary>
    /// Builds a row with one cell per column; deleting it removes it from
    /// <see cref="Rows"/>.
    /// </summary>
    public CalcRowViewModel NewRow() => new()
    {
        Cells = new ObservableCollection<CalcFieldViewModel>(Spec.Columns.Select(c => new CalcFieldViewModel(c, _changed))),
        Remove = r =>
        {
            // The row leaves Rows before the callback fires, so any recalculation no longer sees
            // it.
            Rows.Remove(r);
            _changed();
        }
    };

    [RelayCommand]
    private void Add()
    {
        Rows.Add(NewRow());
        _changed();
    }

    /// <summary>
    /// Each row goes into the snapshot under the group's own prefix, in the
    /// order the rows are shown.
    /// </summary>
    /// <param name="inputs">The scenario inputs to write into.</param>
    public void WriteTo(ScenarioInputs inputs)
    {
        // Clearing first means deleted rows leave nothing behind, and an empty group stores no
        // rows under its prefix.
        inputs.ClearRows(Spec.Prefix);
        foreach (var row in Rows)
        {
            inputs.AddRow(Spec.Prefix, sub =>
            {
                foreach (var cell in row.Cells)
                {
                    cell.WriteTo(sub);
                }
            });
        }
    }

    /// <summary>
    /// Rebuilds the rows from the rows stored under the group's prefix.
    /// </summary>
    /// <seealso cref="WriteTo(ScenarioInputs)"/>
    public void ReadFrom(ScenarioInputs inputs)
    {
        // Rows are rebuilt from scratch rather than matched to existing ones. Each new cell's
        // ReadFrom can still fire the change callback.
        Rows.Clear();
        foreach (var sub in inputs.Rows(Spec.Prefix))
        {
            var row = NewRow();
            foreach (var cell in row.Cells)
            {
                cell.ReadFrom(sub);
            }

            // A row joins Rows only after all its cells are filled, so the view never shows a
            // half-read row.
            Rows.Add(row);
        }
    }
}
