/*
 * Turns a bound Uri into a new remote image view model set up with the Velnora plugin's local and
 * remote image paths. A string converter parameter holding an integer sets the decode width.
 * Conversion back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using BuildingDesign.Plugin;

namespace BuildingDesign.Velnora
{
    public class UriToVelnoraRemoteImageViewModelConverter : IValueConverter
    {
        /// <summary>
        /// One shared instance can serve all bindings because the converter keeps no state.
        /// </summary>
        public static UriToVelnoraRemoteImageViewModelConverter Instance = new UriToVelnoraRemoteImageViewModelConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var uri = value as Uri;

            // Any value that is not a Uri, including null, yields null, and no view model is
            // built.
            if (uri == null) return null;

            var viewModel = new RemoteImageAppearanceViewModel();
        
            viewModel.PluginName = "Velnora";
            viewModel.LocalImagesPathPrefix = PluginBase.GetDataPath("Velnora");
            viewModel.RemoteImagesPathPrefix = Velnora.RemoteImagePathPrefix;
            viewModel.ImageUri = uri;

            int decodePixelWidth;

            // For example, "64" sets DecodePixelWidth to 64, while "abc" or a parameter that is
            // not a string leaves it unset.
            if (parameter is string && int.TryParse(parameter as string, out decodePixelWidth))
            {
                viewModel.DecodePixelWidth = decodePixelWidth;
            }

            return viewModel;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
