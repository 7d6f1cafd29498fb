using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CynoVo.Views
{
    /// <summary>A screenshot in a bordered frame, blown up where the pointer points.</summary>
    /// <remarks>
    /// The scale about the pointer needs code - XAML has no transform origin
    /// that follows the mouse.
    /// </remarks>
    public partial class ZoomableImage : UserControl
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register(nameof(Source), typeof(ImageSource), typeof(ZoomableImage));

        public ImageSource? Source
        {
            get => (ImageSource?)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        private const double ZoomFactor = 2.5;

        public ZoomableImage()
        {
            InitializeComponent();
        }

        private void Frame_MouseMove(object sender, MouseEventArgs e)
        {
            // Waits until there is a picture with a laid-out size, so the division below never
            // uses a zero size.
            if (Img.Source == null || Img.ActualWidth < 1 || Img.ActualHeight < 1) return;

            var pointer = e.GetPosition(Img);
            // Undo the current scale so the pointer is in the image's unscaled layout space.
            var ox = Img.RenderTransformOrigin.X * Img.ActualWidth;
            var oy = Img.RenderTransformOrigin.Y * Img.ActualHeight;
            pointer = new Point(ox + (pointer.X - ox) * Zoom.ScaleX, oy + (pointer.Y - oy) * Zoom.ScaleY);

            // Scale about the pointer: the point under the cursor stays put
            // while the rest of the screen spreads out around it.
            Img.RenderTransformOrigin = new Point(
                Math.Clamp(pointer.X / Img.ActualWidth, 0, 1),
                Math.Clamp(pointer.Y / Img.ActualHeight, 0, 1));
            // Set on every move. Repeating the same scale leaves it unchanged.
            Zoom.ScaleX = ZoomFactor;
            Zoom.ScaleY = ZoomFactor;
            Hint.Visibility = Visibility.Collapsed;
        }

        private void Frame_MouseLeave(object sender, MouseEventArgs e)
        {
            Zoom.ScaleX = 1;
            Zoom.ScaleY = 1;
            // The origin goes back to the centre. At scale 1 it makes no visible difference.
            Img.RenderTransformOrigin = new Point(0.5, 0.5);
            Hint.Visibility = Visibility.Visible;
        }
    }
}
