using System.Windows.Media;

namespace CynoVo.ViewModels;

// The WPF half of BudgetRow (BudgetViewModel.cs), kept apart so the rest builds without WPF.
public partial class BudgetRow
{
    public Brush BarBrush
    {
        get
        {
            if (IsOver)
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F87171"));
            }

            // Over-limit red is already handled. From 85% spent the bar turns amber, e.g. 213 of
            // 250 is 0.852. A zero or negative limit that isn't exceeded also counts as full, so
            // it is amber.
            double fraction = EffectiveLimit > 0m ? (double)(Spent / EffectiveLimit) : 1.0;
            string hex = fraction >= 0.85 ? "#FFB703" : "#4ADE80";
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
    }
}
