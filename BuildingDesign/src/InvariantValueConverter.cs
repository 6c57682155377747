/*
 * Lets bindings show an InvariantValue<string> as a MultiCulture<string> built from its Current
 * value. Every other value, and every value converted back, passes through unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using LorsaRa.Common.Collections;

namespace BuildingDesign
{
	public class InvariantValueConverter : IValueConverter
	{
		public static InvariantValueConverter Instance = new InvariantValueConverter();

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is InvariantValue<string>)
			{
				return new MultiCulture<string>((value as InvariantValue<string>).Current);
			}
			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value;
		}
	}
}
