/*
 * Opens a non-modal proofreading window for the view model's Db when the button is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using CynoVo.ViewModels;

namespace CynoVo.Views;

public partial class TransactionsView : UserControl
{
    public TransactionsView()
    {
        InitializeComponent();
        ProofreadButton.Click += (_, _) =>
        {
            // The click does nothing unless the DataContext is a TransactionsViewModel.
            if (DataContext is not TransactionsViewModel vm) return;
            // Non-modal: the list is refreshed once the window closes.
            var window = new ProofreadWindow(vm.Db) { Owner = Window.GetWindow(this) };
            // Closing the window reloads the transaction list through vm.Refresh.
            window.Closed += (_, _) => vm.Refresh();
            window.Show();
        };
    }
}
