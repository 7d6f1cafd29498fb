using System.Windows;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

// The WPF half of GoalsViewModel (GoalsViewModel.cs): deleting a goal asks first in a message box.
public partial class GoalsViewModel
{
    [RelayCommand]
    private void DeleteGoal(GoalRow? row)
    {
        if (row is null) return;
        // Deleting goes ahead only on an explicit Yes in the confirmation box.
        if (MessageBox.Show($"Delete the goal \"{row.Name}\"?", "Delete goal",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _db.DeleteGoal(row.Goal.Id);
        Refresh();
    }
}
