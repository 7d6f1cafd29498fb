/*
 * Mirrors the calendar's picked dates into the bills view model's list of custom due days.
 */
using System.Windows;
using System.Windows.Controls;
using CynoVo.Services;

namespace CynoVo.Views
{
    public partial class BillsView : UserControl
    {
        public BillsView()
        {
            InitializeComponent();
        }

        /// <summary>The days picked on the calendar are a custom bill's due days.</summary>
        private void CustomDays_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // The change is ignored unless a BillsViewModel is the DataContext.
            if (DataContext is not ViewModels.BillsViewModel vm) return;
            // Removals are applied before additions.
            foreach (System.DateTime day in e.RemovedItems) vm.CustomDayPicks.Remove(day);
            // The Contains check keeps each added day in the list only once.
            foreach (System.DateTime day in e.AddedItems)
                if (!vm.CustomDayPicks.Contains(day)) vm.CustomDayPicks.Add(day);
        }
    }
}
