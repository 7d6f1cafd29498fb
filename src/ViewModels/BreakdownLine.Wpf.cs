namespace CynoVo.ViewModels;

// The WPF half of BreakdownLine (CalcGroupViewModel.cs), kept apart so the rest builds without WPF.
public sealed partial record BreakdownLine
{
    /// <summary>Subtotal lines are the ones the rest of the screen hangs off, so they carry the eye.</summary>
    public System.Windows.FontWeight Weight => IsSubtotal ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
}
