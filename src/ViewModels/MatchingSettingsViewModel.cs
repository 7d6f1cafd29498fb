using System.Collections.ObjectModel;
using CynoVo.Data;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>
/// The settings behind <see cref="TransactionMatcher"/> — when a receipt and a bank line are treated as
/// the same payment, and which entities are allowed to take part.
/// </summary>
public partial class MatchingSettingsViewModel : ObservableObject
{
    private readonly Db _db;
    /// <summary>
    /// AutoSave does nothing while this is set, so filling the controls in bulk writes nothing.
    /// </summary>
    private bool _loading;

    public IReadOnlyList<WindowChoice> WindowChoices { get; } =
        MatchingSettings.WindowChoices.Select(s => new WindowChoice(s, MatchingSettings.DescribeWindow(s))).ToList();

    [ObservableProperty] private int _windowSeconds;

    public string WindowDisplay => MatchingSettings.DescribeWindow(WindowSeconds);

    /// <summary>The amount limit, as the amount field shows it.</summary>
    [ObservableProperty] private string _amountToleranceText;

    [ObservableProperty] private int _tipAllowancePercent;

    [ObservableProperty] private int _minimumScorePercent;

    [ObservableProperty] private bool _matchReceipts;

    [ObservableProperty] private bool _matchIncome;

    [ObservableProperty] private bool _matchDuplicateScans;

    [ObservableProperty] private bool _isBusy;

    /// <summary>Every entity on file, with the choice already made about each one.</summary>
    public ObservableCollection<EntityRule> Entities { get; } = new();

    /// <summary>What the Automatch report said after the last run, or why nothing was done.</summary>
    [ObservableProperty] private string _status = "";

    /// <summary>Narrows the entity list.</summary>
    [ObservableProperty] private string _entitySearch = "";

    public MatchingSettingsViewModel(Db db)
    {
        _db = db;
        var settings = MatchingSettings.Load(db);
        _loading = true;
        _windowSeconds = settings.WindowSeconds;
        _amountToleranceText = settings.AmountTolerance.ToString("0.00");
        // Stored as a fraction and shown as a whole percent. Rounding keeps 0.29 from showing as
        // 28, because 0.29 * 100 is just under 29 as a double.
        _tipAllowancePercent = (int)Math.Round(settings.TipAllowance * 100);
        _minimumScorePercent = (int)Math.Round(settings.MinimumScore * 100);
        _matchReceipts = settings.MatchReceipts;
        _matchIncome = settings.MatchIncome;
        _matchDuplicateScans = settings.MatchDuplicateScans;
        LoadEntities(settings);
        _loading = false;
    }

    /// <summary>
    /// Rows are rebuilt from scratch each time. An empty or blank search keeps every entity.
    /// </summary>
    private void LoadEntities(MatchingSettings settings)
    {
        var search = EntitySearch.Trim();
        Entities.Clear();
        try
        {
            foreach (var entity in _db.GetEntities())
            {
                if (search.Length > 0 && !entity.Name.Contains(search, StringComparison.OrdinalIgnoreCase)) continue;
                // Exclusion is checked first, so a name on both stored lists shows as Never.
                var rule = settings.ExcludedEntities.Contains(entity.Name, StringComparer.OrdinalIgnoreCase) ? "Never"
                         : settings.IncludedEntities.Contains(entity.Name, StringComparer.OrdinalIgnoreCase) ? "Always"
                         : "Auto";
                // The rule is set before the handler is attached, so filling the list saves
                // nothing.
                var row = new EntityRule { Name = entity.Name, Kind = entity.Kind, Rule = rule };
                // Save as the choice changes, so the matcher's own view of the setting is never behind
                // what's on screen.
                row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(EntityRule.Rule)) AutoSave(); };
                Entities.Add(row);
            }
        }
        catch { }
    }

    /// <summary>Reads the entities again, as the page opens, with the choices stored for them.</summary>
    public void Reload() => LoadEntities(MatchingSettings.Load(_db));

    /// <summary>The settings as the controls describe them.</summary>
    private MatchingSettings Build()
    {
        // A "$" sign is accepted, so "$2.50" gives 2.50. Unreadable text saves 0, and negatives
        // become 0.
        var amount = decimal.TryParse(AmountToleranceText.Replace("$", "").Trim(), out var a)
            ? Math.Max(0, a) : 0m;

        var result = new MatchingSettings
        {
            WindowSeconds = WindowSeconds,
            AmountTolerance = amount,
            TipAllowance = Math.Clamp(TipAllowancePercent, 0, 100) / 100.0,
            MinimumScore = Math.Clamp(MinimumScorePercent, 10, 100) / 100.0,
            MatchReceipts = MatchReceipts,
            MatchIncome = MatchIncome,
            MatchDuplicateScans = MatchDuplicateScans,
        };
        // Entities off screen keep the choices already stored, so a search never wipes out the rest.
        var stored = MatchingSettings.Load(_db);
        // Start from the stored lists and overwrite only the rows on screen.
        var excluded = new HashSet<string>(stored.ExcludedEntities, StringComparer.OrdinalIgnoreCase);
        var included = new HashSet<string>(stored.IncludedEntities, StringComparer.OrdinalIgnoreCase);
        foreach (var row in Entities)
        {
            // Clearing both lists first keeps a name on at most one of them. Moving from Always to
            // Never drops it from the included list.
            excluded.Remove(row.Name);
            included.Remove(row.Name);
            if (row.Rule == "Never") excluded.Add(row.Name);
            else if (row.Rule == "Always") included.Add(row.Name);
        }
        result.ExcludedEntities = excluded.ToList();
        result.IncludedEntities = included.ToList();
        return result;
    }

    /// <summary>Writes the settings as they stand, so the matcher's next run follows the screen.</summary>
    private void AutoSave()
    {
        if (_loading) return;
        var built = Build();
        built.Save(_db);
        // Any Always choice is reported ahead of exclusions.
        var scope = built.IncludedEntities.Count > 0
            ? $"only {built.IncludedEntities.Count} chosen entity(ies)"
            : built.ExcludedEntities.Count > 0
                ? $"everything except {built.ExcludedEntities.Count} excluded entity(ies)"
                : "every entity";
        Status = $"Saved — pairing documents within {built.WindowDisplay} of each other, across {scope}.";
    }

    [RelayCommand]
    private void ResetDefaults()
    {
        // Silently, so clearing the controls isn't followed by one save per control changed.
        _loading = true;
        var defaults = new MatchingSettings();
        WindowSeconds = defaults.WindowSeconds;
        AmountToleranceText = defaults.AmountTolerance.ToString("0.00");
        TipAllowancePercent = (int)Math.Round(defaults.TipAllowance * 100);
        MinimumScorePercent = (int)Math.Round(defaults.MinimumScore * 100);
        MatchReceipts = defaults.MatchReceipts;
        MatchIncome = defaults.MatchIncome;
        MatchDuplicateScans = defaults.MatchDuplicateScans;
        foreach (var row in Entities) row.Rule = "Auto";
        _loading = false;
        // One write after all the controls are set, instead of one per control.
        defaults.Save(_db);
        Status = "Back to the defaults, and every entity rule cleared.";
    }

    /// <summary>
    /// The toolkit's async command refuses a second run while this one is still awaiting.
    /// </summary>
    [RelayCommand]
    private async Task RunNowAsync()
    {
        IsBusy = true;
        Status = "Looking for documents that describe the same payment…";
        try
        {
            // Saved first, so the stored settings match what this run uses.
            var settings = Build();
            settings.Save(_db);
            var db = _db;
            // The matcher runs off the UI thread, and the await returns to it, so Status is set
            // there.
            var run = await Task.Run(() => TransactionMatcher.Run(db, settings));
            Status = $"{run.Message} Checked {run.Examined} document(s). " +
                     "Open Manage Records ▸ Proofread Docs to go through them.";
        }
        catch (Exception ex)
        {
            Status = "Couldn't run the matcher: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// WindowDisplay is derived from WindowSeconds, so its change is announced here.
    /// </summary>
    partial void OnWindowSecondsChanged(int value) { OnPropertyChanged(nameof(WindowDisplay)); AutoSave(); }
    partial void OnAmountToleranceTextChanged(string value) => AutoSave();
    partial void OnTipAllowancePercentChanged(int value) => AutoSave();
    partial void OnMinimumScorePercentChanged(int value) => AutoSave();
    partial void OnMatchReceiptsChanged(bool value) => AutoSave();
    partial void OnMatchIncomeChanged(bool value) => AutoSave();
    partial void OnMatchDuplicateScansChanged(bool value) => AutoSave();
    // The entity search only narrows the list — it isn't something to save.
    partial void OnEntitySearchChanged(string value) => LoadEntities(Build());
}

/// <summary>A window size, and the words that describe it.</summary>
public sealed record WindowChoice(int Seconds, string Label)
{
    /// <summary>
    /// A list with no item template shows ToString, so this gives the words rather than the
    /// record's own text.
    /// </summary>
    public override string ToString() => Label;
}
