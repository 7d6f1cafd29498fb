using System.Collections.ObjectModel;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>
/// The rules page. Personal and business rules are listed separately, and the rules can
/// be checked on demand.
/// </summary>
public partial class AlertSettingsViewModel : ObservableObject
{
    private readonly Db _db;

    public ObservableCollection<AlertRuleRow> PersonalRules { get; } = new();
    public ObservableCollection<AlertRuleRow> BusinessRules { get; } = new();

    [ObservableProperty]
    private string _status = "";

    public AlertSettingsViewModel(Db db)
    {
        _db = db;
        // Rules are read once here. Later changes show only after another Reload.
        Reload();
    }

    public void Reload()
    {
        // Both lists are cleared before the read. If the business read throws, the personal rows
        // already added stay and the business list is left empty.
        PersonalRules.Clear();
        BusinessRules.Clear();
        try
        {
            foreach (AlertRule rule in _db.GetAlertRules("Personal"))
                PersonalRules.Add(new AlertRuleRow(_db, rule));
            foreach (AlertRule rule in _db.GetAlertRules("Business"))
                BusinessRules.Add(new AlertRuleRow(_db, rule));
        }
        catch
        {
            Status = "Could not read the alert rules. The rest of the app is unaffected.";
        }
    }

    /// <summary>After a check: the Alerts page and its badge read what it raised.</summary>
    public Action? OnChecked { get; set; }

    [RelayCommand]
    private void CheckNow()
    {
        // On demand, so the person gets the answer right away.
        try
        {
            AlertRun run = AlertEngine.EvaluateAll(_db);
            // Resolved is a plain count, while Raised and Open are lists. Three raised, one
            // resolved and five open reads "3 new · 1 no longer apply · 5 open".
            Status = $"{run.Raised.Count} new · {run.Resolved} no longer apply · {run.Open.Count} open. See the Alerts page.";
            OnChecked?.Invoke();
        }
        catch
        {
            Status = "Something went wrong evaluating the rules.";
        }
    }
}
