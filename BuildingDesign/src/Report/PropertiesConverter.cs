/*
 * Splits an owner's enabled properties into two halves by group so they can be shown side by side.
 * Split filters by IsEnabled metadata, removes the position property and, for Area scene nodes,
 * the transformation, then groups by group text. The FirstHalf and SecondHalf instances pass
 * opposite flags, so together they return every remaining property once.
 */
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace BuildingDesign.Report;


public class PropertiesConverter : IMultiValueConverter
{
    private bool _firstHalf;

    public PropertiesConverter(bool firstHalf)
    {
        _firstHalf = firstHalf;
    }

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // values[0] carries the properties, values[1] the owner, and the converter parameter the
        // metadata context.
        var properties = values[0] as IEnumerable<IProperty>;
        if (properties == null) return null;
        return Split(properties, values[1], parameter as string, _firstHalf);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotImplementedException();

    public static List<IProperty> Split(IEnumerable<IProperty> properties, object owner, string context, bool firstHalf)
    {
        var properties2 = properties.Where(p => LorsaRa.Common.Metadata.IsEnabled.GetValue(p.Metadata, owner, context)).ToList();
        properties2.Remove(Project.Helper.PositionProperty.Property);// Do not return value for position

        if (owner is ISceneNode<Vector3> && Project.Helper.Semantic(owner as ISceneNode<Vector3>) == "Area")
        {
            properties2.Remove(SceneNode<Vector3>.TransformationProperty);
        }
       
        var a = properties2.GroupBy(p => LorsaRa.Common.Metadata.GetGroupText(p, owner, context), StringComparer.Ordinal).ToArray();
        
        // With zero or one group, the first half receives the whole filtered list and the second
        // half receives null.
        if (a.Length < 2) return firstHalf ? properties2 : null;
        properties2.Clear();
        // GroupBy keeps the groups in order of first appearance, and the first half takes the
        // rounded-down half. For example, five groups give two to the first half and three to the
        // second.
        var b = a.Length / 2;
        if (firstHalf)
            properties2.AddRange(a.Take(b).SelectMany(g => g));
        else
            properties2.AddRange(a.Skip(b).SelectMany(g => g));
        return properties2;
    }

    public static PropertiesConverter FirstHalf = new PropertiesConverter(true);

    public static PropertiesConverter SecondHalf = new PropertiesConverter(false);
}
