/*
 * Turns a bool binding value into a label suffix. True gives " - " followed by the vertical
 * illumination text, false gives an empty string, and null or a non-bool value gives null.
 * Conversion works one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Resx = BuildingDesign.Velnora.Properties.Resources;

namespace BuildingDesign.Velnora.Sport
{
    public class BoolToVerticalOrHorizontalConverter : IValueConverter
    {
        /// <summary>
        /// One shared instance that bindings can reference without creating their own.
        /// </summary>
        public static BoolToVerticalOrHorizontalConverter Instance = new BoolToVerticalOrHorizontalConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            // A boxed value of any other type, for example the string "true", yields null rather
            // than throwing on the cast below.
            if (!(value is bool))
            {
                return null;
            }

            bool boolValue = (bool)value;

            if (boolValue)
            {
                return " - "+Resx.IlluminationVertical;
            }
            else
            {
                // An empty string leaves any text it is appended to unchanged for horizontal
                // areas.
                return "";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Throws, so the converter works only with OneWay bindings.
            throw new NotSupportedException();
        }
    }
}
