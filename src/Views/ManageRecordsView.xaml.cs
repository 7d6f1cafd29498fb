/*
 * Adds a proofread button that opens a separate proofreading window on the view model's database.
 * When that window closes, it refreshes the view model's badge and reloads its records.
 */
using System.Windows;
using System.Windows.Controls;
using CynoVo.ViewModels;

namespace CynoVo.Views;

public partial class ManageRecordsView : UserControl
{
    public ManageRecordsView()
    {
        InitializeComponent();
        ProofreadButton.Click += (_, _) =>
        {
            if (DataContext is not ManageRecordsViewModel vm) return;
            // The owner window keeps the non-modal proofread window tied to this one. Returning
            // early skips all of this when the DataContext is not the expected view model.
            var win = new ProofreadWindow(vm.Db) { Owner = Window.GetWindow(this) };
            // Refresh the badge + the visible grid once it closes.
            win.Closed += (_, _) => { vm.RefreshProofreadBadge(); vm.Reload(); };
            win.Show();
        };
    }
}
