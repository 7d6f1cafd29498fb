using CynoVo.Services;

namespace CynoVo.ViewModels;

// The WPF half of SettingsViewModel (SettingsViewModel.cs), kept apart so the rest builds without WPF.
public partial class SettingsViewModel
{
    public Palette[] Palettes => ThemeService.Palettes;
    public FeedbackViewModel Feedback { get; private set; } = null!;
    public WatchdogViewModel Watchdog { get; private set; } = null!;

    partial void BuildWpfSections()
    {
        Feedback = new FeedbackViewModel(Db) { Auth = Account.Auth };
        Watchdog = new WatchdogViewModel(Db) { Auth = Account.Auth };
    }

    partial void OnAccountChanged()
    {
        Feedback.Auth = Account.Auth;
        Watchdog.Auth = Account.Auth;
    }

    partial void ApplyTheme() => ThemeService.Apply(Db);
}
