using System.Windows;
using CynoVo.Data;
using CynoVo.Services;
using CynoVo.ViewModels;

namespace CynoVo.Views
{
    /// <summary>Onboarding tutorial window.</summary>
    public partial class OnboardingWindow : Window
    {
        private readonly Db _db;

        /// <summary>
        /// Whichever way the window closes, the Closed handler persists Dismissed, and it skips the
        /// save when the flag is already set.
        /// </summary>
        public OnboardingWindow(Db db)
        {
            InitializeComponent();
            _db = db;
            DataContext = new OnboardingViewModel(db, Close);
            Closed += (_, _) =>
            {
                // Mark shown no matter how it closes (finish, skip, or X) — never re-prompt.
                var p = UserProfile.Load(_db);
                if (!p.Dismissed) { p.Dismissed = true; p.Save(_db); }
            };
        }
    }
}
