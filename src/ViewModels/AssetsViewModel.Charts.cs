using CynoVo.Models;
using CynoVo.Services;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;

namespace CynoVo.ViewModels;

// The two charts of the Assets page, drawn from NetWorthHistory: what was put into the holdings
// month by month, and the net worth line with its saved view beside it.
public partial class AssetsViewModel
{
    private void BuildValueLine(List<AssetTransaction> txns)
    {
        // Month ends from the first trade to today, each valued at what had been put in by then.
        var days = txns.Count == 0
            ? new List<DateTime>()
            : NetWorthHistory.SampleDays(txns.Min(t => t.At).Date, DateTime.Today);
        ValueSeries = days.Count == 0
            ? Array.Empty<ISeries>()
            : new ISeries[] { Line("Put in", days.Select(d => (double)NetWorthHistory.InvestedAt(txns, d)), Accent) };
        XAxes = new[] { MakeXAxis(days.Select(d => d.ToString("MMM yy")).ToArray()) };
        YAxes = new[] { MakeYAxis() };
    }

    private void BuildNetWorth()
    {
        var months = WorthMonths switch { "12 months" => 12, "5 years" => 60, _ => 24 };
        var series = NetWorthHistory.Build(_db, Scope, months, IncludePhysical);
        var lines = new List<ISeries>();
        var latest = series.Latest;
        HasNetWorth = series.HasData && latest is not null;
        NetWorthBasis = series.Basis;
        NetWorthDisplay = (latest?.NetWorth ?? 0m).ToString("C0");
        NetWorthRose = series.Change >= 0;
        NetWorthChangeDisplay = series.Change is decimal change
            ? $"{(change >= 0 ? "+" : "−")}{Math.Abs(change):C0} since {series.Earliest!.On:MMM yyyy}"
            : "";
        NetWorthBreakdown = latest is null ? ""
            : $"Cash {latest.Cash:C0} · Invested {latest.Invested:C0}"
              + (IncludePhysical ? $" · Physical {latest.Physical:C0}" : "")
              + $" · Debt {latest.Debt:C0}";
        if (latest is not null)
            lines.Add(Line("Net worth", series.Points.Select(p => (double)p.NetWorth), Accent));
        AddCustomView(lines, months);
        WorthSeries = lines.ToArray();
        WorthXAxes = new[] { MakeXAxis(series.Points.Select(p => p.On.ToString("MMM yy")).ToArray()) };
        WorthYAxes = new[] { MakeSignedYAxis() };
    }

    private static LineSeries<double> Line(string name, IEnumerable<double> values, SkiaSharp.SKColor color) => new()
    {
        Values = values.ToArray(),
        Name = name,
        Stroke = new SolidColorPaint(color) { StrokeThickness = 2.6f },
        Fill = null,
        GeometrySize = 0,
        LineSmoothness = 0.4
    };
}
