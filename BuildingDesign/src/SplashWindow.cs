using LorsaRa.Common;
using LorsaRa.Modelling;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BuildingDesign
{
    /// <summary>
    /// Class <see cref="SplashWindow"/> is used for showing the SplashScreen art.
    /// </summary>
    public class SplashWindow : Window
    {

        #region Fields
        /// <summary>
        /// Single shared instance; ShowSplash and CloseSplash use it so at most one splash is open.
        /// </summary>
        static SplashWindow _splashWindow;
        #endregion

        #region Constructor
        private SplashWindow()
        {
            BitmapImage bi3 = new BitmapImage(new Uri("pack://application:,,,/BuildingDesign;component/Data/SplashScreen.png", UriKind.Absolute));
            // Frozen so the bitmap is read-only and may be used from other threads.
            bi3.Freeze();

            Image splashImage = new Image()
            {
                Width = bi3.Width,
                Height = bi3.Height,
                Source = bi3,
                Margin = new Thickness(0, 21, 0, 0)
            };

            this.UseLayoutRounding = false; // holte Property von der Window-Klasse zum Ermöglichen von Rendern des SplashScreens mit nicht ganzzahligen Maßen
            this.SnapsToDevicePixels = true;
            this.Content = splashImage;
            this.Background = null;
            // Together with a null background and no window style this lets transparent areas of
            // the image show the desktop.
            this.AllowsTransparency = true;
            this.ShowInTaskbar = false;
            this.Topmost = true;

            this.WindowStyle = WindowStyle.None;
            this.ResizeMode = ResizeMode.NoResize;
            // The window takes the size of the image plus its margin.
            this.SizeToContent = SizeToContent.WidthAndHeight;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        #endregion

        #region public static void ShowSplash()
        /// <summary>
        /// Shows the splash window.
        /// </summary>
        public static void ShowSplash()
        {
            // A second call while a splash is shown does nothing.
            if (_splashWindow != null) return;
            try
            {
                _splashWindow = new SplashWindow();
            }
            catch (Exception ex)
            {
                // A failure to load the image is only logged, so startup carries on without a
                // splash.
                ApplicationLog.Instance.AddException(ex);
                return;
            }

            _splashWindow.Show();
        }
        #endregion

        #region public static void CloseSplash()
        /// <summary>
        /// Closes the splash window.
        /// </summary>
        public static void CloseSplash()
        {
            if (_splashWindow != null)
            {
                _splashWindow.Close();
                // Cleared so a later ShowSplash may create a new window.
                _splashWindow = null;
            }
        }
        #endregion

        #region protected override void OnClosed(EventArgs e)
        /// <summary>
        /// Frees the image source.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosed(EventArgs e)
        {
            Image image = this.Content as Image;
            if (image == null) return;
            // base.OnClosed is skipped when the content is not an image with a BitmapImage source.
            if ((image.Source as BitmapImage) == null) return;

            // Releases the references to the bitmap so it can be collected after the splash
            // closes.
            image.Source = null;
            this.Content = null;

            base.OnClosed(e);
        }
        #endregion

        #region private static void SaveAsPng(BitmapSource src, Stream outputStream)
        /// <summary>
        /// Saves the bitmap source as .png at the given stream.
        /// </summary>
        /// <param name="src">The image with is written.</param>
        /// <param name="outputStream">The destination stream.</param>
        private static void SaveAsPng(BitmapSource src, System.IO.Stream outputStream)
        {
            // A null source writes nothing rather than throwing.
            if (src == null) return;
            ValidationHelper.ValidateNonNullArgument(outputStream, "outputStream");

            PngBitmapEncoder encoder1 = new PngBitmapEncoder();
            encoder1.Frames.Add(BitmapFrame.Create(src));
            encoder1.Save(outputStream);
        }
        #endregion

        #region private static RenderTargetBitmap GetImage(FrameworkElement view)
        /// <summary>
        /// Gets the image of the given framework element.
        /// </summary>
        /// <param name="view">The framework element from which to get the image.</param>
        /// <returns>The image of the view.</returns>
        private static RenderTargetBitmap GetImage(FrameworkElement view)
        {
            // Get size and create rendertarget
            Size size = new Size((int)view.ActualWidth, (int)view.ActualHeight);
            // Widths are truncated to whole pixels first; Size.IsEmpty is true only for the
            // special empty size, not for zero width.
            if (size.IsEmpty) return null;

            // Rendered at 96 dpi, so one device-independent unit maps to one pixel.
            RenderTargetBitmap renderTarget = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);

            // Draw to context
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext context = drawingVisual.RenderOpen())
            {
                // The element is painted through a VisualBrush, so it need not be the root of a
                // visual tree.
                context.DrawRectangle(new VisualBrush(view), null, new Rect(new Point(), size));
                context.Close();
            }

            // Render context to the bitmap
            renderTarget.Render(drawingVisual);
            return renderTarget;
        }
        #endregion
    }
}
