/*
 * Shows the savings goals for one scope, loaded from Db, and lets the user create, fund and plan
 * them. Refresh rebuilds every GoalRow from the database, with its checkpoints, fund locations and
 * contribution graph, then recomputes the totals. Goals are created either directly from the form
 * fields or through a step-by-step survey that fills one shared draft Goal, which is saved with
 * suggested checkpoints at the end. Commands that save goals, contributions or checkpoints finish
 * by calling Refresh, so unsaved edits held in rows are dropped. Fund location edits stay in the
 * row until SaveFunds normalises and writes them.
 */
using System.Collections.ObjectModel;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>
/// Savings goals and the conversational survey that turns "I want X" into a target, a date,
/// a monthly plan and a reconciliation.
/// </summary>
public partial class GoalsViewModel : ObservableObject
{
    /// <summary>
    /// Every read and write goes through this store: goals, checkpoints, contributions, fund
    /// locations and per-goal settings.
    /// </summary>
    private readonly Db _db;

    /// <summary>
    /// Set once in the constructor. It filters which goals are loaded and is stamped on goals made
    /// by the form and by the survey.
    /// </summary>
    public string Scope { get; }

    /// <summary>
    /// Cleared and refilled on every Refresh, so a row keeps only what was stored or rebuilt from
    /// storage.
    /// </summary>
    public ObservableCollection<GoalRow> Goals { get; } = new();

    [ObservableProperty] private string _totalSavedDisplay = "$0";
    [ObservableProperty] private string _totalTargetDisplay = "$0";
    [ObservableProperty] private string _overallCaption = "";
    [ObservableProperty] private bool _hasGoals;

    // --- create-a-goal form ----------------------------------------------
    [ObservableProperty] private string _newIcon = "🎯";
    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private string _newTarget = "";
    [ObservableProperty] private string _newSaved = "";
    [ObservableProperty] private string _newTargetDate = "";
    [ObservableProperty] private string _formStatus = "";

    /// <summary>Where money sits is taken from a fixed list, so the plan can always
    /// say what's liquid and what isn't.</summary>
    public string[] FundKinds { get; } = FundLocationKinds.All;

    public System.Collections.Generic.List<string> IconChoices { get; } =
        new() { "🎯", "🏠", "🚗", "✈️", "💍", "🎓", "🏖️", "💻", "🛠️", "🐷", "🚨", "🎁" };

    // --- the survey ------------------------------------------------------
    [ObservableProperty] private bool _isSurveyOpen;

    /// <summary>
    /// The index into Survey. The dependent properties are computed from it, so these attributes
    /// raise their change notices whenever the step moves.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentQuestion))]
    [NotifyPropertyChangedFor(nameof(SurveyProgress))]
    [NotifyPropertyChangedFor(nameof(IsLastQuestion))]
    [NotifyPropertyChangedFor(nameof(CanGoBack))]
    private int _surveyStep;

    [ObservableProperty] private string _surveyAnswer = "";
    [ObservableProperty] private string _surveySummary = "";

    /// <summary>
    /// This one instance is reused by every survey. StartSurvey resets its fields, and FinishSurvey
    /// saves this same object.
    /// </summary>
    private readonly Goal _draft = new();
    /// <summary>
    /// How many checkpoints FinishSurvey asks GoalPlanner.Suggest for. A value of 0 means none are
    /// made.
    /// </summary>
    private int _checkpointCount = 4;

    public GoalsViewModel(Db db, string scope)
    {
        _db = db;
        Scope = scope;
        // Goals load as soon as the view model is built.
        Refresh();
    }

    public void Refresh()
    {
        Goals.Clear();
        foreach (var goal in _db.GetGoals(Scope))
        {
            // Credit any checkpoints that were reached since the last look.
            try { GoalPlanner.MarkReached(_db, goal); }
            catch { /* the ledger still loads without the checkpoint credit */ }

            var row = new GoalRow { Goal = goal };
            // Any stored value other than "0", including the "1" passed as the fallback, keeps the
            // graph shown.
            row.ShowGraph = _db.GetSetting(GraphSettingKey(goal.Id), "1") != "0";
            // Gives the row a way to ask this view model to rebuild its graph.
            row.OnGraphChanged = BuildGraph;
            try
            {
                foreach (var c in _db.GetCheckpoints(goal.Id))
                    row.Checkpoints.Add(new CheckpointRow { Checkpoint = c, Saved = goal.Saved });
                foreach (var location in _db.GetFundLocations(goal.Id))
                    row.Locations.Add(location);
            }
            catch { /* the goal itself still loads without them */ }
            BuildGraph(row);
            row.Reload();
            Goals.Add(row);
        }

        HasGoals = Goals.Count > 0;
        // Totals are summed over the loaded rows. For example, goals with 300 of 1000 and 200 of
        // 500 saved read "$500 saved toward $1,500 across 2 goal(s)".
        var saved = Goals.Sum(g => g.Saved);
        var target = Goals.Sum(g => g.Target);
        TotalSavedDisplay = saved.ToString("C0");
        TotalTargetDisplay = target.ToString("C0");
        var reached = Goals.Count(g => g.Reached);
        OverallCaption = Goals.Count == 0
            ? "Set a goal to start tracking your progress"
            : $"{saved:C0} saved toward {target:C0} across {Goals.Count} goal(s) · {reached} reached";
    }

    [RelayCommand]
    private void AddGoal()
    {
        var name = NewName.Trim();
        if (name.Length == 0) { FormStatus = "Give your goal a name."; return; }

        // Only "$" is stripped. A blank, unparseable, zero or negative target stops creation with
        // a message.
        if (!decimal.TryParse(NewTarget.Replace("$", "").Trim(), out var target) || target <= 0)
        { FormStatus = "Enter a target amount greater than 0."; return; }

        // An unparseable or blank saved amount leaves saved at 0.
        decimal.TryParse(NewSaved.Replace("$", "").Trim(), out var saved);
        // An unparseable date creates the goal with no target date.
        DateTime? date = DateTime.TryParse(NewTargetDate.Trim(), out var d) ? d : null;

        var goal = new Goal
        {
            Scope = Scope,
            Name = name,
            Icon = string.IsNullOrWhiteSpace(NewIcon) ? "🎯" : NewIcon.Trim(),
            Target = target,
            Saved = Math.Min(saved, target),
            TargetDate = date,
            CreatedAt = DateTime.Now
        };
        // The contribution below uses goal.Id, so the goal is saved first.
        _db.SaveGoal(goal);

        // Money already set aside is a real top-up, so it counts as progress and
        // joins the record alongside any deposits made later.
        if (goal.Saved > 0)
            _db.AddGoalContribution(goal.Id, goal.Saved, DateTime.Now);

        FormStatus = $"Goal \"{name}\" created.";
        // The form is cleared only after a successful save.
        NewName = NewTarget = NewSaved = NewTargetDate = "";
        NewIcon = "🎯";
        Refresh();
    }

    [RelayCommand]
    private void Contribute(GoalRow? row)
    {
        if (row is null) return;
        // Zero is rejected, and negative amounts are treated as withdrawals.
        if (!decimal.TryParse(row.ContributeText.Replace("$", "").Trim(), out var amount) || amount == 0)
        { FormStatus = "Enter an amount to add to that goal."; return; }
        var goal = row.Goal;
        // A withdrawal larger than the balance floors Saved at 0, and only the amount actually
        // removed is written to the contribution record. For example, removing 150 from a balance
        // of 100 leaves Saved at 0 and records -100.
        var before = goal.Saved;
        goal.Saved = Math.Max(0, goal.Saved + amount);
        amount = goal.Saved - before;
        _db.SaveGoal(goal);
        _db.AddGoalContribution(goal.Id, amount, DateTime.Now);
        FormStatus = $"{(amount >= 0 ? "Added" : "Removed")} {Math.Abs(amount):C0} {(amount >= 0 ? "to" : "from")} \"{goal.Name}\".";
        Refresh();
    }

    private static string GraphSettingKey(long goalId) => $"GoalGraph.Show.{goalId}";

    [RelayCommand]
    private void ToggleGraph(GoalRow? row)
    {
        if (row is null) return;
        row.ShowGraph = !row.ShowGraph;
        // Persisted per goal, so the next Refresh restores the choice.
        _db.SetSetting(GraphSettingKey(row.Goal.Id), row.ShowGraph ? "1" : "0");
    }

    private void BuildGraph(GoalRow row)
    {
        try
        {
            // Any failure while building leaves the row with an empty graph instead of stopping
            // the load.
            var result = GoalGraph.Build(row.Goal, _db.GetGoalContributions(row.Goal.Id), row.GraphGranularity);
            row.GraphBars.Clear();
            foreach (var bar in result.Bars) row.GraphBars.Add(bar);
            row.GraphSummary = result.Summary;
            row.HasContributions = result.HasData;
        }
        catch
        {
            row.GraphBars.Clear();
            row.GraphSummary = "";
            row.HasContributions = false;
        }
    }

    // --- survey ----------------------------------------------------------

    public GoalPlanner.Question[] Survey => GoalPlanner.Survey;
    /// <summary>
    /// Clamping keeps the index valid even when SurveyStep is outside the array.
    /// </summary>
    public GoalPlanner.Question CurrentQuestion => Survey[Math.Clamp(SurveyStep, 0, Survey.Length - 1)];
    /// <summary>
    /// Caps the shown number at the question count.
    /// </summary>
    public string SurveyProgress => $"Question {Math.Min(SurveyStep + 1, Survey.Length)} of {Survey.Length}";
    public bool IsLastQuestion => SurveyStep >= Survey.Length - 1;
    public bool CanGoBack => SurveyStep > 0;

    [RelayCommand]
    private void StartSurvey()
    {
        // The draft, the checkpoint count and the survey text are all reset, so nothing carries
        // over from an earlier survey.
        _draft.Id = 0; _draft.Scope = Scope; _draft.Icon = "🎯";
        _draft.Name = _draft.Why = _draft.Stakes = "";
        _draft.Target = _draft.Saved = _draft.MonthlyPlan = 0;
        _draft.TargetDate = null; _draft.CreatedAt = DateTime.Now;
        _checkpointCount = 4;
        SurveyStep = 0; SurveyAnswer = ""; SurveySummary = "";
        IsSurveyOpen = true;
    }

    [RelayCommand]
    private void CloseSurvey() => IsSurveyOpen = false;

    [RelayCommand]
    private void SurveyBack()
    {
        if (SurveyStep == 0) return;
        SurveyStep--;
        // Going back reloads the answer stored for that question. Whatever was typed on the step
        // being left is not stored.
        SurveyAnswer = Recall(CurrentQuestion.Field);
    }

    [RelayCommand]
    private void SurveyNext()
    {
        // An answer reaches the draft only when Next is pressed on its question.
        var answer = SurveyAnswer.Trim();

        // Validate the question being left; an optional question may be blank.
        switch (CurrentQuestion.Field)
        {
            case nameof(Goal.Name):
                if (answer.Length == 0) { SurveySummary = "This one does need an answer."; return; }
                _draft.Name = answer;
                break;
            case nameof(Goal.Why):
                _draft.Why = answer;
                break;
            case nameof(Goal.Stakes):
                _draft.Stakes = answer;
                break;
            case nameof(Goal.Target):
                if (!TryMoney(answer, out var target) || target <= 0)
                { SurveySummary = "Give a target amount greater than zero."; return; }
                _draft.Target = target;
                break;
            case nameof(Goal.TargetDate):
                // A blank or unparseable answer clears the target date.
                _draft.TargetDate = DateTime.TryParse(answer, out var d) ? d : null;
                break;
            case nameof(Goal.MonthlyPlan):
                // A failed parse gives 0, and negative plans are floored at 0.
                TryMoney(answer, out var plan);
                _draft.MonthlyPlan = Math.Max(0, plan);
                break;
            case "Checkpoints":
                // An answer starting with "No" gives 0, a number is taken as given, and anything
                // else falls back to 4. For example, "no thanks" gives 0, "6" gives 6 and "a few"
                // gives 4.
                _checkpointCount = answer.StartsWith("No", StringComparison.OrdinalIgnoreCase) ? 0 :
                                   int.TryParse(answer, out var c) ? c : 4;
                break;
        }

        // Next on the last question saves the goal instead of moving on.
        if (IsLastQuestion)
        {
            FinishSurvey();
            return;
        }

        SurveyStep++;
        SurveyAnswer = Recall(CurrentQuestion.Field);
        // The reconciliation appears only once a target has been entered.
        SurveySummary = _draft.Target > 0 ? GoalPlanner.Reconcile(_draft) : "";
    }

    private void FinishSurvey()
    {
        // The checkpoints below take _draft.Id, so the draft is saved first.
        _db.SaveGoal(_draft);

        var made = 0;
        if (_checkpointCount > 0)
        {
            foreach (var cp in GoalPlanner.Suggest(_draft, _checkpointCount))
            {
                cp.GoalId = _draft.Id;
                _db.SaveCheckpoint(cp);
                made++;
            }
        }

        IsSurveyOpen = false;
        FormStatus = $"\"{_draft.Name}\" set up" + (made > 0 ? $" with {made} checkpoint(s)." : ".") +
                     " " + GoalPlanner.Reconcile(_draft);
        Refresh();
    }

    /// <summary>
    /// Turns stored draft values back into answer text for the current question. Zero amounts show
    /// as blank, and 2500.5 shows as "2500.5".
    /// </summary>
    private string Recall(string field) => field switch
    {
        nameof(Goal.Name) => _draft.Name,
        nameof(Goal.Why) => _draft.Why,
        nameof(Goal.Stakes) => _draft.Stakes,
        nameof(Goal.Target) => _draft.Target > 0 ? _draft.Target.ToString("0.##") : "",
        nameof(Goal.TargetDate) => _draft.TargetDate?.ToString("yyyy-MM-dd") ?? "",
        nameof(Goal.MonthlyPlan) => _draft.MonthlyPlan > 0 ? _draft.MonthlyPlan.ToString("0.##") : "",
        "Checkpoints" => _checkpointCount == 0 ? "No checkpoints" : _checkpointCount.ToString(),
        _ => ""
    };

    /// <summary>
    /// Strips "$" and "," before parsing, so "$1,250" reads as 1250.
    /// </summary>
    private static bool TryMoney(string text, out decimal value) =>
        decimal.TryParse(text.Replace("$", "").Replace(",", "").Trim(), out value);

    [RelayCommand]
    private void AddCheckpoints(GoalRow? row)
    {
        if (row is null) return;
        // Any existing checkpoints for the goal are deleted and replaced with four fresh
        // suggestions.
        _db.DeleteCheckpointsFor(row.Goal.Id);
        foreach (var cp in GoalPlanner.Suggest(row.Goal, 4))
        {
            cp.GoalId = row.Goal.Id;
            _db.SaveCheckpoint(cp);
        }
        FormStatus = $"Broke \"{row.Name}\" into checkpoints.";
        Refresh();
    }

    /// <summary>Opens the where-the-money-lives editor, seeded with one empty place
    /// so there's always a line to fill in.</summary>
    [RelayCommand]
    private void EditFunds(GoalRow? row)
    {
        if (row is null) return;
        // Seeds one bank account line with a share of 1 when the goal has no places yet.
        if (row.Locations.Count == 0)
            row.Locations.Add(new FundLocation { GoalId = row.Goal.Id, Kind = "Bank account", Name = "", Share = 1 });
        // The same command both opens and closes the editor.
        row.IsEditingFunds = !row.IsEditingFunds;
    }

    [RelayCommand]
    private void AddFundLocation(GoalRow? row)
    {
        if (row is null) return;
        // Adding stops once the row already holds 20 places.
        if (row.Locations.Count >= 20)
        {
            FormStatus = "20 places is the limit for one goal.";
            return;
        }
        row.Locations.Add(new FundLocation { GoalId = row.Goal.Id, Kind = "Bank account" });
        row.Reload();
    }

    [RelayCommand]
    private void RemoveFundLocation(FundLocation? location)
    {
        if (location is null) return;
        // Only the location is passed in, so its row is found through GoalId.
        var row = Goals.FirstOrDefault(g => g.Goal.Id == location.GoalId);
        row?.Locations.Remove(location);
        row?.Reload();
    }

    [RelayCommand]
    private void SaveFunds(GoalRow? row)
    {
        if (row is null) return;
        // The normalised list replaces the row's entries, so the editor shows exactly what is
        // saved.
        var cleaned = GoalPlanner.Normalise(row.Locations.ToList());
        row.Locations.Clear();
        foreach (var l in cleaned) row.Locations.Add(l);

        var saved = _db.SaveFundLocations(row.Goal.Id, cleaned);
        row.IsEditingFunds = false;
        row.Reload();
        // When the save count is 0, the message reports the places as cleared.
        FormStatus = saved == 0
            ? $"Cleared where \"{row.Name}\" is held."
            : $"\"{row.Name}\" is held in {saved} place(s). {GoalPlanner.DescribeAccess(cleaned)}";
    }
}
