/*
 * Turns a description string into one display line that starts with the localized memo label, for
 * one-way WPF bindings in the report.
 */
using System;
using System.Globalization;
using System.Windows.Data;
    
namespace BuildingDesign.Report
{
    public class DescriptionToTextConverter : IValueConverter
    {
        public static readonly DescriptionToTextConverter Instance = new DescriptionToTextConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string s = value as string;
            // Null, non-string and empty values give null rather than a label followed by nothing.
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }
            return LorsaRa.Common.Properties.Resources.Memo + ": " + s;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
