using LorsaRa.Common.Collections;
using LorsaRa.Products.Electrical;

namespace BuildingDesign.Velnora
{
	/// <summary>
	/// Converter class to convert an <see cref="Luminaire"/> to a concatenation of its lamp types.
	/// </summary>
	public class LuminaireLampsTypeConverter : System.Windows.Data.IValueConverter
	{
		/// <summary>
		/// The singleton instance of an <see cref="LuminaireLampsTypeConverter"/>.
		/// </summary>
		public static readonly LuminaireLampsTypeConverter Instance = new LuminaireLampsTypeConverter();

		/// <inheritdoc />
		public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			Luminaire luminaire = value as Luminaire;
			// A luminaire with no lamps shows nothing (null) rather than an empty string.
			if ((luminaire == null) || luminaire.Lamps.IsNullOrEmpty())
				return null;

			string output = string.Empty;
			foreach (var lampItem in luminaire.Lamps)
			{
				// Ask for the lamp's type.
				string lampType = lampItem.Item?.Type?.Current;
				// Lamps with no item, type or current type are skipped, so no empty entries appear
				// between separators.
				if (!string.IsNullOrEmpty(lampType))
				{
					// Concatenate lamp types.
					if (!output.IsEmpty())
						output += ", ";
					output += lampType;
				}
			}
			// Example: lamp types "T5" and "LED" give "T5, LED"; if every lamp lacks a type the
			// result is an empty string, not null.
			return output;
		}

		/// <inheritdoc />
		public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new System.NotImplementedException();
		}
	}
}
