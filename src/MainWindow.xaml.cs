using System.ComponentModel;
using System.Windows;
using CynoVo.ViewModels;
using CynoVo.Views;

namespace CynoVo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loaded can fire more than once for a window, so the wizard check runs only on the first
        /// load.
        /// </summary>
        private bool _checkedForWizard;
        private bool _booksFlushedOnClose;

        public MainWindow()
        {
            InitializeComponent();

            Loaded += (_, _) =>
            {
                if (_checkedForWizard || App.StylesOnly) return;
                _checkedForWizard = true;
                if (DataContext is not MainViewModel vm) return;
                if (!Services.UserProfile.ShouldOfferWizard(vm.Db)) return;

                // Show once. If closed without finishing, it won't auto-repeat.
                Services.UserProfile.MarkWizardOffered(vm.Db);
                var wiz = new OnboardingWindow(vm.Db) { Owner = this };
                // Runs whether the wizard was finished or dismissed.
                wiz.Closed += (_, _) => vm.ProfileChanged();
                wiz.ShowDialog();
            };

            Activated += (_, _) => { if (!App.StylesOnly) (DataContext as MainViewModel)?.OnWindowActivated(); };
            StateChanged += (_, _) => (DataContext as MainViewModel)?.OnWindowMinimised(WindowState == WindowState.Minimized);

            // Flush pending Books postings before quitting. We cancel the first
            // close to run the async flush, then close for real once it lands.
            Closing += OnClosing;
        }

        private async void OnClosing(object? sender, CancelEventArgs e)
        {
            if (_booksFlushedOnClose || App.StylesOnly) return;
            if (DataContext is not MainViewModel vm) return;
            bool wantsFlush;
            // A failing check counts as nothing pending, so the window closes normally.
            try { wantsFlush = vm.WantsBooksCloseFlush(); } catch { wantsFlush = false; }
            if (!wantsFlush) return;                         // nothing pending → close normally

            // Set before the await: the Close() below re-enters this handler and must return
            // early.
            _booksFlushedOnClose = true;
            // Cancel must be set before the first await, because the close decision is read once
            // the handler yields.
            e.Cancel = true;
            Hide();                                          // don't leave the window on screen while we wait
            try { await vm.FlushBooksOnCloseAsync(); } catch { /* never block the quit */ }
            Close();                                         // closes for real this time
        }
    }
}
