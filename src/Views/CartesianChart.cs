using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace CynoVo.Views;

/// <summary>
/// A chart of the view models' LiveCharts series and axes. The registry serves no WPF chart control
/// for this LiveCharts version, so LiveCharts' own in-memory chart draws them at the control's size
/// and the picture is shown; the properties carry the WPF control's names.
/// </summary>
public sealed class CartesianChart : FrameworkElement
{
    public static readonly DependencyProperty SeriesProperty = Register(nameof(Series), typeof(IEnumerable<ISeries>));
    public static readonly DependencyProperty XAxesProperty = Register(nameof(XAxes), typeof(IEnumerable<ICartesianAxis>));
    public static readonly DependencyProperty YAxesProperty = Register(nameof(YAxes), typeof(IEnumerable<ICartesianAxis>));
    public static readonly DependencyProperty LegendTextPaintProperty = Register(nameof(LegendTextPaint), typeof(Paint));

    private static DependencyProperty Register(string name, Type type) =>
        DependencyProperty.Register(name, type, typeof(CartesianChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public IEnumerable<ISeries>? Series { get => (IEnumerable<ISeries>?)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }
    public IEnumerable<ICartesianAxis>? XAxes { get => (IEnumerable<ICartesianAxis>?)GetValue(XAxesProperty); set => SetValue(XAxesProperty, value); }
    public IEnumerable<ICartesianAxis>? YAxes { get => (IEnumerable<ICartesianAxis>?)GetValue(YAxesProperty); set => SetValue(YAxesProperty, value); }
    public Paint? LegendTextPaint { get => (Paint?)GetValue(LegendTextPaintProperty); set => SetValue(LegendTextPaintProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        if (Series is not { } series || ActualWidth < 20 || ActualHeight < 20) return;
        var chart = new SKCartesianChart
        {
            Width = (int)ActualWidth,
            Height = (int)ActualHeight,
            Series = series,
            Background = SKColors.Transparent,
            LegendPosition = LegendTextPaint == null ? LegendPosition.Hidden : LegendPosition.Bottom,
            LegendTextPaint = LegendTextPaint,
        };
        if (XAxes?.Any() == true) chart.XAxes = XAxes;
        if (YAxes?.Any() == true) chart.YAxes = YAxes;

        using var image = chart.GetImage();
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = png.AsStream();
        bitmap.EndInit();
        dc.DrawImage(bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
    }
}
