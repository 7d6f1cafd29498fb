using System.Collections.ObjectModel;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CynoVo.ViewModels;

/// <summary>
/// One goal card: the goal, plus the transient editor/graph state the UI binds to.
/// <see cref="IsEditingFunds"/> and <see cref="ShowGraph"/> live here rather than on the
/// view so each card keeps its own state.
/// </summary>
public partial class GoalRow : ObservableObject
{
    /// <summary>The stored goal — kept whole rather than duplicated as fields.</summary>
    public Goal Goal { get; init; } = new();

    /// <summary>Where the money sits.</summary>
    public ObservableCollection<FundLocation> Locations { get; } = new();

    /// <summary>Named milestones toward the target.</summary>
    public ObservableCollection<CheckpointRow> Checkpoints { get; } = new();

    /// <summary>One bar per graph interval, in order.</summary>
    public ObservableCollection<GoalBar> GraphBars { get; } = new();

    [ObservableProperty] private string _contributeText = "";
    [ObservableProperty] private bool _isEditingFunds;
    [ObservableProperty] private bool _showGraph = true;
    [ObservableProperty] private string _graphGranularity = "Month";
    [ObservableProperty] private string _graphSummary = "";
    [ObservableProperty] private bool _hasContributions;

    public string Icon => Goal.Icon;
    public string Name => Goal.Name;
    public decimal Target => Goal.Target;
    public decimal Saved => Goal.Saved;

    public bool Reached => Saved >= Target && Target > 0;

    /// <summary>Dollar amount for the progress bar's scale.</summary>
    public double SavedValue => (double)Saved;

    /// <summary>The bar's full scale; never zero so a new goal still renders an empty track.</summary>
    public double TargetValue => (double)Math.Max(Target, 0.01m);

    /// <summary>
    /// Capped at 100, so 150 saved of 100 shows 100. A zero target shows 0 instead of dividing by
    /// zero.
    /// </summary>
    public double Percent => Target > 0 ? Math.Min(100, (double)(Saved / Target) * 100) : 0;

    public string ProgressText => $"{Saved:C0} of {Target:C0}  ·  {Percent:0}%";

    public string StatusText
    {
        get
        {
            if (Reached) return "🎉 Goal reached!";
            var remaining = Target - Saved;
            if (Goal.TargetDate is not { } due) return $"{remaining:C0} to go";
            // Counts calendar months, with a floor of 1. A due date three months ahead gives 3, so
            // $1,200 remaining shows $400/mo. A date this month or already past gives 1.
            var months = Math.Max(1, (due.Year - DateTime.Today.Year) * 12 + due.Month - DateTime.Today.Month);
            var perMonth = remaining / months;
            return due < DateTime.Today
                ? $"{remaining:C0} to go · target date passed"
                : $"{perMonth:C0}/mo to finish by {due:MMM yyyy}";
        }
    }

    public bool HasCheckpoints => Checkpoints.Count > 0;

    /// <summary>
    /// The first unreached checkpoint in collection order, so the order of Checkpoints decides
    /// which one is next.
    /// </summary>
    public CheckpointRow? NextCheckpoint =>
        Checkpoints.FirstOrDefault(c => !c.Reached);

    public string NextCheckpointText =>
        NextCheckpoint is { } next
            ? $"Next: {next.Name} at {next.Amount:C0} · {Math.Max(0, next.Amount - Saved):C0} to go"
            : (Reached ? "Every checkpoint passed." : "");

    public bool HasLocations => Locations.Count > 0;

    public string AccessText => GoalPlanner.DescribeAccess(Locations.ToList());

    public string[] GranularityOptions => GoalGraph.Granularities;

    /// <summary>Fixed height of the chart.</summary>
    public double ChartHeight => 80;

    /// <summary>Called when the graph's granularity changes.</summary>
    public System.Action<GoalRow>? OnGraphChanged { get; set; }

    /// <summary>
    /// These properties are computed from Checkpoints and Locations, and editing those collections
    /// raises nothing for them. Call this after changing either one.
    /// </summary>
    public void Reload()
    {
        OnPropertyChanged(nameof(HasCheckpoints));
        OnPropertyChanged(nameof(NextCheckpoint));
        OnPropertyChanged(nameof(NextCheckpointText));
        OnPropertyChanged(nameof(HasLocations));
        OnPropertyChanged(nameof(AccessText));
    }

    public string EyeGlyph => ShowGraph ? "👁" : "🚫";

    partial void OnShowGraphChanged(bool value) => OnPropertyChanged(nameof(EyeGlyph));

    /// <summary>
    /// The owner handles granularity changes through this callback. If it is unset, nothing
    /// happens.
    /// </summary>
    partial void OnGraphGranularityChanged(string value) => OnGraphChanged?.Invoke(this);
}

/// <summary>One checkpoint with its reached status.</summary>
public sealed class CheckpointRow
{
    public required GoalCheckpoint Checkpoint { get; init; }
    /// <summary>
    /// Saved is a snapshot taken when the row is built. Reached does not follow later changes to
    /// the goal's Saved until the row is recreated.
    /// </summary>
    public required decimal Saved { get; init; }

    public string Name => Checkpoint.Name;
    public decimal Amount => Checkpoint.Amount;
    public bool Reached => Checkpoint.IsReached(Saved);

    public string Mark => Reached ? "✓" : "○";
    public string DueText => Checkpoint.DueDate is { } due ? due.ToString("MMM yyyy") : "";
    public string AmountText => Amount.ToString("C0");
}
