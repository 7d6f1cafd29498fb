namespace CynoVo.ViewModels;

// The tests build the view models without their WPF halves (*.Wpf.cs), so they answer the boxes
// those halves show: every yes/no question yes, and the save box with the path the test sets.
public partial class IncomeDetailViewModel { private partial bool Confirm(string message, string caption, bool warning) => true; }
public partial class TransactionDetailViewModel { private partial bool Confirm(string message, string caption, bool warning) => true; }
public partial class TransactionsViewModel { private partial bool Confirm(string message, string caption, bool warning) => true; }

public partial class ExportStatementViewModel
{
    internal string? SaveTo { get; set; }
    private partial string? AskSavePath(string filter, string fileName) => SaveTo;
}
public partial class ManageRecordsViewModel { private partial bool Confirm(string message, string caption, bool warning) => true; }
public partial class AssetsViewModel { private partial bool Confirm(string message, string caption, bool warning) => true; }
