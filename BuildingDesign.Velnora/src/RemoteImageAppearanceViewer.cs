/*
 * Shows the image an IUri refers to inside the templated Border, or a gray not-available text, and
 * fetches missing images from a web server. Each time the template is applied or ImageUri changes,
 * UpdateContent resolves a local path: an absolute URI's LocalPath, or a relative one under the
 * data folder. A non-empty local file is displayed directly; otherwise, for a UriContainer, a
 * non-empty copy in an InternetCache subfolder is copied to the local path and the method re-runs,
 * and failing that the file is downloaded into the cache and the completion handler queues
 * UpdateContent again. Only one WebClient is tracked at a time, and a newer call cancels the
 * previous download. Clicking the displayed image opens an enlarged copy in a popup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LorsaRa.Common;
using LorsaRa.Data;
using LorsaRa.UI.WPF;
using BuildingDesign.Velnora.Properties;

namespace BuildingDesign.Velnora
{
    public class RemoteImageAppearanceViewer : Control
    {
        /// <summary>
        /// Changing ImageUri re-runs the whole lookup through OnImageUriChanged; the default null
        /// shows the not-available text.
        /// </summary>
        public static readonly DependencyProperty ImageUriProperty = DependencyProperty.Register(
         "ImageUri", typeof(IUri), typeof(RemoteImageAppearanceViewer),
         new PropertyMetadata(null, OnImageUriChanged));

        /// <summary>
        /// Applied only when SetupImage first creates the Image, so later changes don't reach an
        /// existing Image.
        /// </summary>
        public static readonly DependencyProperty ImageMarginProperty = DependencyProperty.Register(
            "ImageMargin", typeof(Thickness), typeof(RemoteImageAppearanceViewer)
        );


        /// <summary>
        /// Extracts the Uri of the first ImageAppearance from a list of appearances so such a list
        /// can be bound to ImageUri; converting back is not supported.
        /// </summary>
        public class AppearancesConverter : IValueConverter
        {
            public static readonly AppearancesConverter Instance = new AppearancesConverter();

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Anything that isn't an IList<IAppearance>, including null, yields null, as does
                // a list with no ImageAppearance.
                var appearances = value as IList<IAppearance>;
                if (appearances == null)
                {
                    return null;
                }
                var iesAppearance = appearances.OfType<ImageAppearance>().FirstOrDefault();
                if (iesAppearance != null)
                {
                    return iesAppearance.Uri;
                }
                return null;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        public IUri ImageUri
        {
            get { return (IUri)GetValue(ImageUriProperty); }
            set { SetValue(ImageUriProperty, value); }
        }

        public Thickness ImageMargin
        {
            get { return (Thickness)GetValue(ImageMarginProperty); }
            set { SetValue(ImageMarginProperty, value); }
        }

        static RemoteImageAppearanceViewer()
        {
            // Makes the control use the default style keyed by its own type, which supplies the
            // template that holds the Border.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RemoteImageAppearanceViewer), new FrameworkPropertyMetadata(typeof(RemoteImageAppearanceViewer)));
        }

        private Border _border;
        private Image _image;
        private Button _button;
        private WebClient _webClient;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Content goes into the first Border found in the template; until this has run,
            // UpdateContent returns at once.
            _border = LorsaRa.UI.WPF.Helper.FindChild<Border>(this, false);
            UpdateContent();
        }

        /// <summary>
        /// Null when ImageUri is null; relative URIs are combined with the application data folder,
        /// absolute ones give their LocalPath.
        /// </summary>
        protected string Path
        {
            get
            {
                string fullPath = null;
                var imageUri = ImageUri;
                if (imageUri != null)
                {
                    if (imageUri.Value.IsAbsoluteUri)
                    {
                        fullPath = imageUri.Value.LocalPath;
                    }
                    else
                    {
                        fullPath = System.IO.Path.Combine(Velnora.Instance.DataPath, imageUri.Value.OriginalString);
                    }
                }
                return fullPath;
            }
        }

        private void UpdateContent()
        {
            if (_border == null)
            {
                return;
            }

            // Cancelling makes the old handler run with Cancelled set; it deletes its cache file
            // but, being no longer the tracked client, neither changes the display nor re-runs the
            // lookup.
            if (_webClient != null)
            {
                _webClient.CancelAsync();
                _webClient = null;
            }


            var uri = ImageUri;
            if (uri == null)
            {
                SetImageIsNotAvailable();
                return;
            }
            var path = Path;
            // A zero-length file counts as missing: it is deleted and the lookup goes on to the
            // cache and download steps.
            if (File.Exists(path))
            {
                if (new FileInfo(path).Length > 0)
                {
                    SetupImage(path);
                    return;
                }
                TryDelete(path);

            }
            // Only UriContainer values can be fetched remotely; other IUri kinds without a local
            // file leave the border's current child as it is.
            UriContainer container = uri as UriContainer;
            if (container == null)
                return;
            var originalUri = container.Uri.OriginalString;
            // The cache mirrors the URI's original string under InternetCache\Velnora.
            var cacheRoot = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.InternetCache), "Velnora");
            var cachePath = System.IO.Path.Combine(cacheRoot, originalUri);
            // Stops when the URI string would put the cache file outside the cache root, or a
            // relative URI's local path outside the data folder, for example through ..\ segments.
            if (!IsInsideFolder(cacheRoot, cachePath) ||
                (!uri.Value.IsAbsoluteUri && !IsInsideFolder(Velnora.Instance.DataPath, path)))
            {
                SetImageIsNotAvailable();
                return;
            }
            // A non-empty cached download is moved to the local path and UpdateContent re-runs,
            // this time finding the local file and displaying it; an empty cached file is
            // discarded.
            if (File.Exists(cachePath))
            {
                if (new FileInfo(cachePath).Length > 0)
                {
                    EnsureDirectory(Path);
                    File.Copy(cachePath, Path);
                    TryDelete(cachePath);
                    UpdateContent();
                    return;
                }
                TryDelete(cachePath);
            }

            // The download address is joined from the ImagesUrl setting, the application name, the
            // fixed Velnora and Data segments and the URI string.
            var webPath = System.IO.Path.Combine(
            Properties.Settings.Default.ImagesUrl,
            DeploymentManager.Instance.ApplicationName,
            "Velnora",
            "Data",
            originalUri
                );
            // The cache path is also passed as user state, so the completion handler knows which
            // file to check or delete.
            EnsureDirectory(cachePath);
            _webClient = new WebClient();
            _webClient.Headers.Add(HttpRequestHeader.UserAgent, BuildingDesign.Helper.WebClientIdentifier);
            _webClient.Proxy = DeploymentManager.Instance.Proxy;
            _webClient.DownloadFileCompleted += OnDownloadCompleted;
            _webClient.DownloadFileAsync(new Uri(webPath), cachePath, cachePath);
        }

        /// <summary>
        /// The Image and its toolbar-styled Button are built once and reused; each call only swaps
        /// the bitmap and reattaches the button to the Border.
        /// </summary>
        private void SetupImage(string path)
        {
            if (_image == null)
            {
                _image = new Image();
                _image.Margin = ImageMargin;
                _image.Stretch = System.Windows.Media.Stretch.Uniform;

                _button = new Button();
                _button.Style = Application.Current.FindResource(ToolBar.ButtonStyleKey) as Style;
                _button.Content = _image;
                _button.Click += OnButtonClicked;
                _button.Cursor = Cursors.Hand;
            }
            _image.Source = new BitmapImage(new Uri(path));
            _border.Child = _button;
        }

        /// <summary>
        /// The popup gets a new Image sharing the current bitmap, centered on the current window,
        /// so the embedded image stays in its button.
        /// </summary>
        void OnButtonClicked(object sender, RoutedEventArgs e)
        {
            var image = new Image();
            image.Source = _image.Source;
            image.Stretch = System.Windows.Media.Stretch.Uniform;

            var popup = image.ToPopup(null, true, null, false, true, true);
            popup.PlacementTarget = LorsaRa.UI.WPF.Helper.GetCurrentWindow();
            popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Center;
            PopupHelper.OpenAndFocus(popup);
        }

        /// <summary>
        /// Runs when a download finishes, fails or is cancelled; the client is detached and
        /// disposed each time, and cleared only if it is still the tracked one.
        /// </summary>
        private void OnDownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            var webClient = sender as WebClient;
            webClient.DownloadFileCompleted -= OnDownloadCompleted;
            webClient.Dispose();
            var isCurrent = webClient == _webClient;
            if (isCurrent)
            {
                _webClient = null;
            }


            var path = e.UserState as string;
            // Errors, cancellation and empty files delete the cache file, and only the current
            // download shows the not-available text; success queues UpdateContent, which then
            // finds the cached file and moves it to the local path.
            if (e.Error != null || e.Cancelled || (File.Exists(path) && new FileInfo(path).Length == 0))
            {
                TryDelete(path);
                if (isCurrent)
                {
                    this.Dispatcher.BeginInvoke(new Action(
                            SetImageIsNotAvailable
                        ));
                }
                return;
            }
            this.Dispatcher.BeginInvoke(new Action(
                    UpdateContent
                ));

        }

        /// <summary>
        /// The folder is taken as everything before the last backslash of the path.
        /// </summary>
        private void EnsureDirectory(string imagePath)
        {
            var directory = imagePath.Substring(0, imagePath.LastIndexOf("\\"));
            if (!System.IO.Directory.Exists(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }
        }

        private void SetImageIsNotAvailable()
        {
            _border.Child = new TextBlock()
            {
                Text = Properties.Resources.LuminaireImageNotAvailable,
                Foreground = Brushes.Gray,
                FontSize = 12,
                TextTrimming= TextTrimming.WordEllipsis,
                HorizontalAlignment= HorizontalAlignment.Center,
                VerticalAlignment= VerticalAlignment.Center,
                Margin = new Thickness(10, 5, 10, 5)
            };
        }


        /// <summary>
        /// Compares full paths case-insensitively after giving the root a trailing separator, so
        /// C:\CacheX is not taken as inside C:\Cache; an empty base means the current directory,
        /// and any path error yields false.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            try
            {
                var root = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
                if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    root += System.IO.Path.DirectorySeparatorChar;
                }
                return System.IO.Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Failures are swallowed so cleanup never interrupts the lookup.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }

        private static void OnImageUriChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as RemoteImageAppearanceViewer).UpdateContent();
        }
    }
}
