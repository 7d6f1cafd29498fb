using System.Windows.Controls;

namespace CynoVo.Views;

/// <summary>
/// Export a statement (ExportStatementViewModel): purpose, book, period, sections, lines of one's
/// own, templates, export and preview. Code-behind only loads the XAML.
/// </summary>
public partial class ExportStatementView : UserControl
{
    public ExportStatementView() => InitializeComponent();
}
