/*
 * Opens a non-modal proofreading window over the view model's database, owned by the window that
 * hosts this view.
 */
using System.Windows;
using System.Windows.Controls;
using CynoVo.ViewModels;

namespace CynoVo.Views
{
    public partial class TransactionsView : UserControl
    {
        public TransactionsView()
        {
            InitializeComponent();

            ProofreadButton.Click += (_, _) =>
            {
                if (DataContext is not TransactionsViewModel vm)
                    return;
                var window = new ProofreadWindow(vm.Db) { Owner = Window.GetWindow(this) };
                // Show returns at once, so the list is reloaded only after the proofreading window
                // closes.
                window.Closed += (_, _) => vm.Refresh();
                window.Show();
            };
        }
    }
}
