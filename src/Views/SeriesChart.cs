using System.Collections.Generic;
using System.IO;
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
/// Shows a view model's LiveCharts series: the cartesian series on their axes, or the pie series
/// with their legend. The package's WPF chart control is not served here, so the series are drawn
/// by LiveCharts' own in-memory Skia chart at the control's size and shown as a picture.
/// </summary>
public sealed class SeriesChart : FrameworkElement
{
    public static readonly DependencyProperty SeriesProperty = Register(nameof(Series), typeof(IEnumerable<ISeries>));
    public static readonly DependencyProperty XAxesProperty = Register(nameof(XAxes), typeof(IEnumerable<ICartesianAxis>));
    public static readonly DependencyProperty YAxesProperty = Register(nameof(YAxes), typeof(IEnumerable<ICartesianAxis>));
    public static readonly DependencyProperty IsPieProperty = Register(nameof(IsPie), typeof(bool), false);
    public static readonly DependencyProperty LegendTextPaintProperty = Register(nameof(LegendTextPaint), typeof(Paint));

    public IEnumerable<ISeries>? Series { get => (IEnumerable<ISeries>?)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }
    public IEnumerable<ICartesianAxis>? XAxes { get => (IEnumerable<ICartesianAxis>?)GetValue(XAxesProperty); set => SetValue(XAxesProperty, value); }
    public IEnumerable<ICartesianAxis>? YAxes { get => (IEnumerable<ICartesianAxis>?)GetValue(YAxesProperty); set => SetValue(YAxesProperty, value); }
    public bool IsPie { get => (bool)GetValue(IsPieProperty); set => SetValue(IsPieProperty, value); }
    /// <summary>Where set, a cartesian chart shows its legend below, in this paint.</summary>
    public Paint? LegendTextPaint { get => (Paint?)GetValue(LegendTextPaintProperty); set => SetValue(LegendTextPaintProperty, value); }

    private static DependencyProperty Register(string name, System.Type type, object? fallback = null) =>
        DependencyProperty.Register(name, type, typeof(SeriesChart),
            new FrameworkPropertyMetadata(fallback, FrameworkPropertyMetadataOptions.AffectsRender));

    protected override void OnRender(DrawingContext dc)
    {
        int width = (int)ActualWidth, height = (int)ActualHeight;
        if (Series is not { } series || width < 40 || height < 40) return;

        InMemorySkiaSharpChart chart = IsPie
            ? new SKPieChart { Series = series, LegendPosition = LegendPosition.Right }
            : new SKCartesianChart
            {
                Series = series, XAxes = XAxes ?? [], YAxes = YAxes ?? [],
                LegendPosition = LegendTextPaint == null ? LegendPosition.Hidden : LegendPosition.Bottom,
                LegendTextPaint = LegendTextPaint,
            };
        chart.Width = width;
        chart.Height = height;
        chart.Background = SKColors.Transparent;

        using var image = chart.GetImage();
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        var picture = new BitmapImage();
        picture.BeginInit();
        picture.CacheOption = BitmapCacheOption.OnLoad;
        picture.StreamSource = new MemoryStream(png.ToArray());
        picture.EndInit();
        dc.DrawImage(picture, new Rect(0, 0, width, height));
    }
}
