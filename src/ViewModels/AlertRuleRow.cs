/*
 * Wraps one stored alert rule for the rules page, writing each change of its switch or threshold
 * straight back into the rule and saving it through Db.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.ViewModels;

/// <summary>One alert rule on the rules page. Switching it or changing its threshold saves it.</summary>
public partial class AlertRuleRow : ObservableObject
{
    private readonly Db _db;
    private readonly AlertRule _rule;

    public AlertRuleRow(Db db, AlertRule rule)
    {
        _db = db;
        _rule = rule;
        // The backing fields are set directly so that copying in the rule's own values does not
        // run the change hooks and save at once.
        _isEnabled = rule.IsEnabled;
        _threshold = rule.Threshold;
    }

    public string Label => _rule.Label;
    public string ThresholdLabel => _rule.ThresholdLabel;

    [ObservableProperty] private bool _isEnabled;
    [ObservableProperty] private decimal _threshold;

    partial void OnIsEnabledChanged(bool value) { _rule.IsEnabled = value; _db.SaveAlertRule(_rule); }
    partial void OnThresholdChanged(decimal value) { _rule.Threshold = value; _db.SaveAlertRule(_rule); }
}
