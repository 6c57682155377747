/*
 * Turns a Uri, or any value the appearances converter maps to a Uri, into a
 * RemoteImageAppearanceViewModel. The view model is tied to the Evtatec plugin's local data path
 * and remote image prefix. Converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
namespace BuildingDesign.Evtatec;

/// <summary>
/// Implements a converter for converting Uris to RemoteImageAppearanceViewModel instances.
/// </summary>
public class UriToEvtatecRemoteImageViewModelConverter : IValueConverter
{
    /// <summary>
    /// The singleton instance of this class.
    /// </summary>
    public static UriToEvtatecRemoteImageViewModelConverter Instance = new UriToEvtatecRemoteImageViewModelConverter();

    #region IValueConverter

    /// <inheritdoc/>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A direct Uri wins. Otherwise the general appearances converter is tried, and a result
        // that is not a Uri becomes null through the as cast.
        Uri imageUri = (value as Uri) ??
                       RemoteImageAppearanceViewModel.AppearancesConverter.Instance.Convert(value, targetType, parameter, culture) as Uri;
        // With no usable Uri, the binding receives null instead of an empty view model.
        if (imageUri == default(Uri)) { return null; }
        return new RemoteImageAppearanceViewModel()
               {
                   PluginName = "Evtatec",
                   LocalImagesPathPrefix = Evtatec.Instance.DataPath,
                   RemoteImagesPathPrefix = Evtatec.Instance.RemoteImagePathPrefix,
                   ImageUri = imageUri
               };
    }

    /// <inheritdoc/>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }

    #endregion
}
