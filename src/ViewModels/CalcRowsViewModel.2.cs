/*
 * Manages a growable list of rows, where each row holds one CalcFieldViewModel per column spec and
 * every cell shares the group's change callback. Adding or removing a row notifies through the
 * same callback. WriteTo replaces all stored rows under the spec's prefix with one sub-input set
 * per row, in list order. ReadFrom rebuilds the list from those stored rows.
 */
using System.Collections.ObjectModel;
using CynoVo.Services.Calculators;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>
/// A repeatable group of rows that grows with a button.
/// </summary>
public sealed partial class CalcRowsViewModel : ObservableObject
{
    private readonly Action _changed;

    public ObservableCollection<CalcRowViewModel> Rows { get; } = new();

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

    public CalcRowViewModel NewRow()
    {
        // The Remove delegate captures this instance's Rows, so a row can only remove itself from
        // the group that created it.
        return new CalcRowViewModel
        {
            Cells = new ObservableCollection<CalcFieldViewModel>(Spec.Columns.Select(c => new CalcFieldViewModel(c, _changed))),
            Remove = row =>
            {
                Rows.Remove(row);
                _changed();
            }
        };
    }

    [RelayCommand]
    private void Add()
    {
        Rows.Add(NewRow());
        _changed();
    }

    public void WriteTo(ScenarioInputs inputs)
    {
        // Clearing first drops stored entries for rows the user has since removed.
        inputs.ClearRows(Spec.Prefix);

        foreach (var row in Rows)
            inputs.AddRow(Spec.Prefix, sub =>
            {
                foreach (var cell in row.Cells) cell.WriteTo(sub);
            });
    }

    public void ReadFrom(ScenarioInputs inputs)
    {
        Rows.Clear();

        foreach (var sub in inputs.Rows(Spec.Prefix))
        {
            var row = NewRow();
            // Cells are loaded before the row joins Rows. The cells' own change handlers may still
            // fire the shared callback during loading.
            foreach (var cell in row.Cells) cell.ReadFrom(sub);
            Rows.Add(row);
        }
    }
}
