/*
 * Code-behind for the dashboard that opens planner and payday dialogs from user clicks and
 * refreshes the view model when a dialog is accepted. Each handler reads the view model from
 * DataContext and does nothing if it is missing. Every dialog is owned by the window that hosts
 * this control.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CynoVo.Services;
using CynoVo.ViewModels;

namespace CynoVo.Views;

public partial class DashboardView : UserControl
{
    public DashboardView() => InitializeComponent();

    private DashboardViewModel Vm => DataContext as DashboardViewModel;

    /// <summary>
    /// Lists the planner series names to offer as existing categories, leaving out "Income",
    /// "Other" and empty names.
    /// </summary>
    private static IEnumerable<string> SheetCategories(DashboardViewModel vm)
        => vm.WeekPlanner.Frame.Series.Select(s => s.Name)
            .Where(n => n is not ("Income" or "Other" or ""));

    private void Planner_CellClicked(object sender, PlannerHit hit)
    {
        var vm = Vm;
        if (vm is null) return;
        // A click on the income row opens the payday dialog instead of the entry window.
        if (hit.IsIncomeRow) { OpenPayday(vm); return; }

        // The add button passes day -1 instead of a weekday, and the week always starts from
        // today.
        var win = new PlannerEntryWindow(vm.Db, vm.ScopeFilter,
            WidgetDataService.StartOfWeek(System.DateTime.Today),
            day: hit.IsAddButton ? -1 : hit.Day, category: hit.Category,
            existingCategories: SheetCategories(vm))
        { Owner = Window.GetWindow(this) };
        // The view refreshes only when the dialog returns true, so a cancelled dialog leaves the
        // current data unchanged.
        if (win.ShowDialog() == true) vm.Refresh();
    }

    private void PlannerAdd_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;
        var win = new PlannerEntryWindow(vm.Db, vm.ScopeFilter,
            WidgetDataService.StartOfWeek(System.DateTime.Today), day: -1, category: null,
            existingCategories: SheetCategories(vm)) { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true) vm.Refresh();
    }

    private void Payday_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Vm is { } vm) OpenPayday(vm);
    }

    private void OpenPayday(DashboardViewModel vm)
    {
        var win = new PaydayWindow(vm.Db, vm.ScopeFilter)
        { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true) vm.Refresh();
    }
}
