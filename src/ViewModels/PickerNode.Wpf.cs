using System.Windows;

namespace CynoVo.ViewModels;

// The WPF half of PickerNode (StatementsModels.cs), kept apart so the rest builds without WPF.
public partial class PickerNode
{
    /// <summary>
    /// Indents 16 px per level, so depth 2 gives a 32 px left margin.
    /// </summary>
    public Thickness Indent => new(Depth * 16, 0, 0, 0);
}
