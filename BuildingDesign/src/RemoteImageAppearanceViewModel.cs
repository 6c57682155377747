/*
 * Loads a plugin image that may first have to be fetched from a remote location and holds it as a
 * frozen bitmap model. Setting ImageUri runs UpdateModel, which looks for a local copy under
 * LocalImagesPathPrefix. If that file is missing it starts an asynchronous download from the
 * plugin's remote path; otherwise it decodes the file at DecodePixelWidth. The download callback
 * returns to the UI thread and runs UpdateModel again. A left click shows the image at full
 * resolution in a centered popup, and the nested converter picks an image URI out of an appearance
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using LorsaRa.Common;
using LorsaRa.Data;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.MVVM;

using BuildingDesign.Plugin;

namespace BuildingDesign
{
	public class RemoteImageAppearanceViewModel : ViewModelBase<BitmapImage>
	{
		/// <summary>
		/// Only ImageUri has a change callback, so the prefixes, plugin name and decode width must
		/// be set before ImageUri to affect the loaded image.
		/// </summary>
		public static readonly DependencyProperty ImageUriProperty = DependencyProperty.Register(nameof(ImageUri), typeof(Uri), typeof(RemoteImageAppearanceViewModel), new PropertyMetadata(null, OnImageUriChanged));
		public static readonly DependencyProperty ImageMarginProperty = DependencyProperty.Register(nameof(ImageMargin), typeof(Thickness), typeof(RemoteImageAppearanceViewModel));
		public static readonly DependencyProperty LocalImagesPathPrefixProperty = DependencyProperty.Register(nameof(LocalImagesPathPrefix), typeof(string), typeof(RemoteImageAppearanceViewModel), new PropertyMetadata(null));
		public static readonly DependencyProperty RemoteImagesPathPrefixProperty = DependencyProperty.Register(nameof(RemoteImagesPathPrefix), typeof(string), typeof(RemoteImageAppearanceViewModel), new PropertyMetadata(null));
		public static readonly DependencyProperty PluginNameProperty = DependencyProperty.Register(nameof(PluginName), typeof(string), typeof(RemoteImageAppearanceViewModel), new PropertyMetadata(null));
		/// <summary>
		/// Zero, the default, leaves the decode width unset, so the bitmap is decoded at its
		/// natural size.
		/// </summary>
		public static readonly DependencyProperty DecodePixelWidthProperty = DependencyProperty.Register(nameof(DecodePixelWidth), typeof(int), typeof(RemoteImageAppearanceViewModel), new PropertyMetadata(0));

		public RemoteImageAppearanceViewModel()
		{
		}

		public Uri ImageUri
		{
			get { return (Uri)GetValue(ImageUriProperty); }
			set { SetValue(ImageUriProperty, value); }
		}

		public Thickness ImageMargin
		{
			get { return (Thickness)GetValue(ImageMarginProperty); }
			set { SetValue(ImageMarginProperty, value); }
		}

		public string LocalImagesPathPrefix
		{
			get { return (string)GetValue(LocalImagesPathPrefixProperty); }
			set { SetValue(LocalImagesPathPrefixProperty, value); }
		}

		public string RemoteImagesPathPrefix
		{
			get { return (string)GetValue(RemoteImagesPathPrefixProperty); }
			set { SetValue(RemoteImagesPathPrefixProperty, value); }
		}

		public string PluginName
		{
			get { return (string)GetValue(PluginNameProperty); }
			set { SetValue(PluginNameProperty, value); }
		}

		public int DecodePixelWidth
		{
			get { return (int)GetValue(DecodePixelWidthProperty); }
			set { SetValue(DecodePixelWidthProperty, value); }
		}

		public override void Clear()
		{
			base.Clear();

			Model = null;
		}

		/// <summary>
		/// Prefetches an image into the plugin's data directory without creating a model. The
		/// download runs without a completion callback, so nothing is updated when it ends.
		/// </summary>
		public static void DownloadImageIfNeccessary(Uri imageUri, string pluginId)
		{
			if (imageUri == null)
			{
				return;
			}
			var dataDirectory = PluginBase.GetDataPath(pluginId);
			var remotePath = FileProvider.GetRemotePath(pluginId, imageUri);
			bool exist;
			var localPath = FileProvider.GetLocalPath(dataDirectory, imageUri, out exist);

			if (string.IsNullOrEmpty(localPath))
			{
				return;
			}
			if (!exist && FileProvider.Instance.NeedsToDownloadFile(localPath))
			{
				FileProvider.Instance.DownloadFileAsync(remotePath, localPath, null);
			}
		}

		protected override void InitCommands()
		{
			Commands.Add<MouseButtonEventArgs>(OnButtonUp, null, "ButtonUp", "ButtonUp");
		}

		private void OnButtonUp(MouseButtonEventArgs e)
		{
			// Only left-button releases open the preview, and only once a model has been loaded.
			if (e.ChangedButton != MouseButton.Left || Model == null)
			{
				return;
			}

			try
			{
				// The preview decodes from the model's source URI again without DecodePixelWidth,
				// so it shows the full-resolution image rather than the possibly scaled-down
				// model.
				var image = new Image();
				var target = new BitmapImage();
				target.BeginInit();
				// OnLoad reads the whole file during EndInit, and freezing lets the bitmap be
				// shared and used off the thread that created it.
				target.CacheOption = BitmapCacheOption.OnLoad;
				target.UriSource = Model.UriSource;
				target.EndInit();
				if (target.CanFreeze)
				{
					target.Freeze();
				}

				image.Source = target;
				image.Stretch = Stretch.Uniform;
				image.StretchDirection = StretchDirection.DownOnly;

				var window = LorsaRa.UI.WPF.Helper.GetCurrentWindow();
				var bounds = LorsaRa.UI.WPF.Helper.GetScreenBounds(window);

				// The popup is centered on the current window and capped at 90% of the screen,
				// e.g. 1728 by 972 on a 1920 by 1080 screen. With DownOnly the image shrinks to
				// fit but is never enlarged.
				var popup = image.ToPopup(null, true, null, false, true, false);
				popup.PlacementTarget = window;
				popup.Placement = PlacementMode.Center;
				popup.MaxWidth = bounds.Width * 0.9;
				popup.MaxHeight = bounds.Height * 0.9;
				popup.OpenAndFocus();
			}
			catch (Exception ex)
			{
				ApplicationLog.Instance.AddException(ex);
			}
		}

		private void UpdateModel()
		{
			// Without a URI or a plugin name neither path can be resolved, so the model is
			// cleared.
			if ((ImageUri == null) || string.IsNullOrEmpty(PluginName))
			{
				Model = null;
				return;
			}

			bool exist;
			var localPath = FileProvider.GetLocalPath(LocalImagesPathPrefix, ImageUri, out exist);
			if (string.IsNullOrEmpty(localPath))
			{
				Model = null;
				return;
			}

			// While a download is running, the model keeps its current value until OnDownloaded
			// runs. A null remote path means the image cannot be fetched, so the model is cleared.
			if (!exist && FileProvider.Instance.NeedsToDownloadFile(localPath))
			{
				var remotePath = FileProvider.GetRemotePath(PluginName, ImageUri);
				if (remotePath != null)
				{
					FileProvider.Instance.DownloadFileAsync(remotePath, localPath, OnDownloaded);
				}
				else
				{
					Model = null;
				}
			}
			else
			{
				// Decoding errors are logged and leave the previous model in place.
				try
				{
					var image = new BitmapImage();
					image.BeginInit();
					image.CacheOption = BitmapCacheOption.OnLoad;
					image.DecodePixelWidth = DecodePixelWidth;
					image.UriSource = new Uri(localPath);
					image.EndInit();
					if (image.CanFreeze)
					{
						image.Freeze();
					}

					Model = image;
				}
				catch (Exception ex)
				{
					ApplicationLog.Instance.AddException(ex);
				}
			}
		}

        private void OnDownloaded(string path, bool success)
        {
            // The download callback may arrive on a worker thread, so the update is marshalled
            // onto the view model's dispatcher. On success UpdateModel runs again and now finds
            // the local file; on failure the model is cleared.
            if (Dispatcher.CheckAccess())
            {
                if (success)
                {
                    UpdateModel();
                }
                else
                {
                    Model = null;
                }
            }
            else
            {
                Dispatcher.BeginInvoke((object v) =>
                {
                    if ((bool)v)
                    {
                        UpdateModel();
                    }
                    else
                    {
                        Model = null;
                    }
                }, success);
            }
        }

		private static void OnImageUriChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// The property is registered with this type as owner, so d is this view model.
			var viewModel = d as RemoteImageAppearanceViewModel;
			viewModel.UpdateModel();
		}

        public class AppearancesConverter : IValueConverter
        {
            public static readonly AppearancesConverter Instance = new AppearancesConverter();

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                var appearances = value as IList<IAppearance>;
                if (appearances == null)
                {
                    return null;
                }

                // Returns the URI value of the first ImageAppearance in the list. The result is
                // null when the list is missing, holds no ImageAppearance, or that appearance has
                // no Uri.
                var imageAppearance = appearances.OfType<ImageAppearance>().FirstOrDefault();
                return imageAppearance?.Uri?.Value;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }
    }
}
