/*
 * Picks the text color for a results property cell: black when the row's value for that property
 * is an ItemValueWithLimit, gray otherwise; it converts one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace BuildingDesign.Computations.Summary.Results
{
    public class PropertyForegroundConverter : IMultiValueConverter
    {
        public static PropertyForegroundConverter Instance = new PropertyForegroundConverter();

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {          
            // values[0] is the property definition and values[1] the row object, and the
            // property's indexer reads that row's value.
            return (values[0] as LorsaRa.Common.PropertyDefinitions.IProperty)[values[1]] is ItemValueWithLimit ? Brushes.Black : Brushes.Gray;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }      
    }
}
