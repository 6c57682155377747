/*
 * Multi-binding converter that passes its input to PropertiesConverter.Split, with ready-made
 * first-half and second-half instances.
 */
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using System;
using System.Globalization;
using System.Windows.Data;

namespace BuildingDesign.Report;

public class PropertiesConverter2 : IMultiValueConverter
{
    private bool _firstHalf;

    public PropertiesConverter2(bool firstHalf)
    {
        _firstHalf = firstHalf;
    }

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Only an IProperty array is accepted. Any other sequence type, or null, produces null
        // instead of a split.
        if (values[0] is not IProperty[] properties) return null;
        return PropertiesConverter.Split(properties, values[1], parameter as string, _firstHalf);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotImplementedException();

    public static PropertiesConverter2 FirstHalf = new PropertiesConverter2(true);
    public static PropertiesConverter2 SecondHalf = new PropertiesConverter2(false);
}
