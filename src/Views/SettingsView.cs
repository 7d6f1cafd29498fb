/*
 * Code-behind that connects the settings view's controls to the SettingsViewModel found in
 * DataContext. Palette clicks run the view-model's select command, the two password boxes push
 * their text into the view-model, and buttons open onboarding and personality windows. A WebView2
 * map is initialised on load, retried on later loads until it succeeds, and its web messages go to
 * ApplyStateRate. The map is disposed when the owning window closes.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using CynoVo.Services;
using CynoVo.ViewModels;

namespace CynoVo.Views;

/// <summary>
/// Settings page. Password boxes cannot bind, so the bank secret and the sync-account
/// password are pushed to the view-model on change; the hosted map reports the picked
/// state back to the view-model.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// Stops the map from being initialised again when Loaded fires on later visits.
    /// </summary>
    private bool _mapReady;
    private bool _teardownHooked;

    public SettingsView()
    {
        InitializeComponent();
        // Walks up from the clicked element until it reaches an element whose DataContext is a
        // Palette, stopping at PaletteHost.
        PaletteHost.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (DataContext is not SettingsViewModel vm) return;
            var from = e.OriginalSource as FrameworkElement;
            while (from != null && !ReferenceEquals(from, PaletteHost))
            {
                if (from.DataContext is Palette p)
                {
                    vm.SelectPaletteCommand.Execute(p.Name);
                    e.Handled = true;
                    return;
                }
                // Prefers the logical parent and falls back to the visual parent, for elements
                // created from templates.
                from = from.Parent as FrameworkElement ?? System.Windows.Media.VisualTreeHelper.GetParent(from) as FrameworkElement;
            }
        };
        // The password is written only when the view-model has a non-null Account.
        AccountPassword.PasswordChanged += (_, _) =>
        {
            if (DataContext is SettingsViewModel vm && vm.Account is { } acct)
                acct.Password = AccountPassword.Password;
        };
        PlaidSecret.PasswordChanged += (_, _) =>
        {
            if (DataContext is SettingsViewModel vm) vm.Banks.Secret = PlaidSecret.Password;
        };
        DataContextChanged += (_, _) =>
        {
            // Fills the secret box only while it is empty, so typed text is not overwritten;
            // setting Password raises PasswordChanged, which writes the same value back.
            if (DataContext is SettingsViewModel vm && PlaidSecret.Password.Length == 0)
                PlaidSecret.Password = vm.Banks.Secret;
        };
        Loaded += (_, _) =>
        {
            if (DataContext is not SettingsViewModel vm) return;
            // The wizard is modal; when it closes, the profile is refreshed and OnProfileChanged
            // is raised.
            vm.OpenWizard = () =>
            {
                var wizard = new OnboardingWindow(vm.Db) { Owner = Window.GetWindow(this) };
                wizard.Closed += (_, _) => { vm.RefreshProfile(); vm.OnProfileChanged?.Invoke(); };
                wizard.ShowDialog();
            };
        };
        TakeTestButton.Click += (_, _) => OpenPersonality(false);
        DevInsightButton.Click += (_, _) => OpenPersonality(true);

        Loaded += async (_, _) =>
        {
            // The dispose handler is hooked only once; if no owner window exists yet, a later
            // Loaded tries again.
            if (!_teardownHooked)
            {
                var owner = Window.GetWindow(this);
                if (owner != null) { _teardownHooked = true; owner.Closed += (_, _) => { try { Map.Dispose(); } catch { } }; }
            }
            if (_mapReady) return;
            // Any failure here hides the map, and _mapReady stays false, so the next Loaded
            // retries.
            try
            {
                await Map.EnsureCoreWebView2Async();
                Map.CoreWebView2.WebMessageReceived += (_, e) =>
                    (DataContext as SettingsViewModel)?.ApplyStateRate(e.TryGetWebMessageAsString());
                Map.NavigateToString(SettingsViewModel.BuildMapHtml());
                _mapReady = true;
            }
            catch { Map.Visibility = Visibility.Collapsed; }
        };
    }

    private void OpenPersonality(bool devMode)
    {
        if (DataContext is not SettingsViewModel vm) return;
        var wizard = new PersonalityWindow(vm.Db, devMode) { Owner = Window.GetWindow(this) };
        // Only the normal test refreshes the personality status on close; both modes open a
        // non-modal window.
        if (!devMode) wizard.Closed += (_, _) => vm.RefreshPersonalityStatus();
        wizard.Show();
    }
}
