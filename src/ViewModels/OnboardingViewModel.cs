using System.Collections.ObjectModel;
using CynoVo.Data;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>One answer on a wizard page.</summary>
public partial class WizardOption : ObservableObject
{
    public string Text { get; init; } = "";
    [ObservableProperty] private bool _isChosen;
}

/// <summary>One question of the setup wizard, with the profile field its answers go to.</summary>
public sealed class WizardStep
{
    public WizardStep(string question, string[] options, bool multiple, List<string> answers, Action<UserProfile, List<string>> save)
    {
        Question = question;
        Multiple = multiple;
        Save = save;
        foreach (var text in options)
        {
            var option = new WizardOption { Text = text, IsChosen = answers.Contains(text) };
            // A one-answer question keeps only the latest choice.
            option.PropertyChanged += (_, e) =>
            {
                if (Multiple || e.PropertyName != nameof(WizardOption.IsChosen) || !option.IsChosen) return;
                foreach (var other in Options.Where(o => o != option)) other.IsChosen = false;
            };
            Options.Add(option);
        }
    }

    public string Question { get; }
    /// <summary>True where more than one answer may be ticked.</summary>
    public bool Multiple { get; }
    public ObservableCollection<WizardOption> Options { get; } = new();
    public Action<UserProfile, List<string>> Save { get; }
    public List<string> Chosen => Options.Where(o => o.IsChosen).Select(o => o.Text).ToList();
}

/// <summary>
/// The setup wizard: <see cref="UserProfile"/>'s questions one page at a time. Finishing saves the
/// answers and marks the profile complete; skipping marks it dismissed so it is not offered again.
/// </summary>
public partial class OnboardingViewModel : ObservableObject
{
    private readonly Db _db;
    private readonly Action _close;
    private readonly UserProfile _profile;

    public OnboardingViewModel(Db db, Action close)
    {
        _db = db;
        _close = close;
        _profile = UserProfile.Load(db);
        var p = _profile;
        static List<string> One(string answer) => answer.Length == 0 ? [] : [answer];
        Steps =
        [
            new("What can we help you with?", UserProfile.HelpOptions, true, p.HelpWith, (x, a) => x.HelpWith = a),
            new("What are your goals?", UserProfile.GoalOptions, true, p.Goals, (x, a) => x.Goals = a),
            new("What are you saving for?", UserProfile.SavingTargetOptions, false, One(p.SavingFor), (x, a) => x.SavingFor = a.FirstOrDefault() ?? ""),
            new("Which of these are true for you?", UserProfile.LifeFactOptions, true, p.LifeFacts, (x, a) => x.LifeFacts = a),
            new("How much have you budgeted before?", UserProfile.ExperienceOptions, false, One(p.Experience), (x, a) => x.Experience = a.FirstOrDefault() ?? ""),
            new("How much time a week would you like to spend on this?", UserProfile.TimeOptions, false, One(p.TimePerWeek), (x, a) => x.TimePerWeek = a.FirstOrDefault() ?? ""),
            new("How much guidance would you like?", UserProfile.GuidanceOptions, false, One(p.Guidance), (x, a) => x.Guidance = a.FirstOrDefault() ?? ""),
            new("Is there debt besides a mortgage?", UserProfile.DebtOptions, false, One(p.OtherDebt), (x, a) => x.OtherDebt = a.FirstOrDefault() ?? ""),
            new("How much is set aside for emergencies?", UserProfile.EmergencyBands, false, One(p.EmergencyBand), (x, a) => x.EmergencyBand = a.FirstOrDefault() ?? ""),
        ];
    }

    public IReadOnlyList<WizardStep> Steps { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Current), nameof(IsFirst), nameof(IsLast), nameof(Progress))]
    private int _index;

    public WizardStep Current => Steps[Index];
    public bool IsFirst => Index == 0;
    public bool IsLast => Index == Steps.Count - 1;
    public string Progress => $"{Index + 1} of {Steps.Count}";

    [RelayCommand]
    private void Next()
    {
        if (IsLast) Finish();
        else Index++;
    }

    [RelayCommand]
    private void Back()
    {
        if (!IsFirst) Index--;
    }

    /// <summary>Saves every answer and marks the setup complete.</summary>
    [RelayCommand]
    private void Finish()
    {
        foreach (var step in Steps) step.Save(_profile, step.Chosen);
        _profile.CompletedAt = DateTime.Now;
        _profile.Save(_db);
        _close();
    }

    /// <summary>Not now: the wizard is not offered again, and Settings can still open it.</summary>
    [RelayCommand]
    private void Skip()
    {
        _profile.Dismissed = true;
        _profile.Save(_db);
        _close();
    }
}
