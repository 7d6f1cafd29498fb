using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CynoVo.Data;
using CynoVo.Services;

namespace CynoVo.ViewModels;

/// <summary>
/// The debts page: the debts on file, the payoff plan under the chosen method with the extra paid
/// on top of the minimums, and the comparison of avalanche, snowball and minimums only.
/// </summary>
public partial class DebtViewModel : ObservableObject
{
    private readonly Db _db;
    public string Scope { get; }

    public ObservableCollection<DebtLine> Debts { get; } = new();
    public string[] Methods { get; } = DebtMethod.All;

    [ObservableProperty] private string _method;
    [ObservableProperty] private string _extra;
    [ObservableProperty] private DebtPlan _plan = DebtPlan.None(DebtMethod.Avalanche, "");
    [ObservableProperty] private DebtComparison? _comparison;
    [ObservableProperty] private string _status = "";

    public DebtViewModel(Db db, string scope)
    {
        _db = db;
        Scope = scope;
        _method = DebtPlanner.LoadMethod(db, scope);
        _extra = DebtPlanner.LoadExtra(db, scope).ToString("0.##");
        Refresh();
    }

    public string MethodLabel => DebtMethod.Label(Method);

    partial void OnMethodChanged(string value)
    {
        DebtPlanner.SaveMethod(_db, Scope, value);
        OnPropertyChanged(nameof(MethodLabel));
        Refresh();
    }

    /// <summary>Saves the extra a month typed in and plans again with it.</summary>
    [RelayCommand]
    private void Apply()
    {
        if (!decimal.TryParse(Extra.Replace("$", "").Replace(",", "").Trim(), out var extra) || extra < 0)
        {
            Status = "Enter the extra a month as an amount, like 150.";
            return;
        }
        DebtPlanner.SaveExtra(_db, Scope, extra);
        Status = "";
        Refresh();
    }

    public void Refresh()
    {
        Debts.Clear();
        foreach (var debt in DebtPlanner.Debts(_db, Scope)) Debts.Add(debt);
        var extra = DebtPlanner.LoadExtra(_db, Scope);
        Comparison = DebtPlanner.Compare(_db, Scope, extra, Method);
        Plan = Method == DebtMethod.Snowball ? Comparison.Snowball : Comparison.Avalanche;
    }
}
