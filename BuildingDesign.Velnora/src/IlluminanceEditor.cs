using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using LorsaRa.UI.WPF;

namespace BuildingDesign.Velnora
{
	/// <summary>
	/// Edits a required illuminance (lx) of the property it is the assigning editor of: a value of
	/// the scale of EN 12464-1 is chosen, or any other typed in.
	/// </summary>
	public class IlluminanceEditor : ComboBox
	{
		/// <summary>
		/// The scale of maintained illuminances of EN 12464-1, in lx.
		/// </summary>
		public static readonly double[] StandardIlluminances = { 20, 30, 50, 75, 100, 150, 200, 300, 500, 750, 1000, 1500, 2000, 3000, 5000 };

		public IlluminanceEditor()
		{
			IsEditable = true;
			ItemsSource = StandardIlluminances;
			var binding = ValueControl.CreateAssigningEditorBinding(null, IlluminanceTextConverter.Instance);
			binding.UpdateSourceTrigger = UpdateSourceTrigger.LostFocus;
			SetBinding(TextProperty, binding);
		}

		/// <summary>
		/// Shows the illuminance as a number and reads a typed number back; a text that is no
		/// number leaves the value as it was.
		/// </summary>
		private sealed class IlluminanceTextConverter : IValueConverter
		{
			public static readonly IlluminanceTextConverter Instance = new IlluminanceTextConverter();

			public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			{
				return value is double d ? d.ToString(culture) : value?.ToString();
			}

			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
			{
				return double.TryParse(value as string, NumberStyles.Float, culture, out double d) ? d : Binding.DoNothing;
			}
		}
	}
}
