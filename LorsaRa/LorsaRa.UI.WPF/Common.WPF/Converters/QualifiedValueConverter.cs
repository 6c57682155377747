using System;
using System.Globalization;
using System.Windows.Data;
using LorsaRa.Common.Qualities;

namespace LorsaRa.Common.WPF.Converters
{
	/// <summary>
	/// Converts numbers from the quality they are stored in to the quality they are shown in,
	/// and back.
	/// </summary>
	public class QualifiedValueConverter : IValueConverter
	{
		readonly IQuality _quality;
		readonly IQuality _displayQuality;

		public QualifiedValueConverter(IQuality quality, IQuality displayQuality)
		{
			_quality = quality;
			_displayQuality = displayQuality;
		}

		static object Convert(object value, IQuality from, IQuality to)
		{
			return value is double number && !double.IsNaN(number) ? LorsaRa.Common.Qualities.Helper.Convert(number, from, to) : value;
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => Convert(value, _quality, _displayQuality);

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Convert(value, _displayQuality, _quality);
	}
}
