/*
 * Holds a fixed list of two properties, the scene item name and the daylight ratio normal value,
 * built once by the static constructor and exposed with a private setter.
 */
using System.Security.Cryptography;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Modelling.Scene;
using BuildingDesign.EvaluatedPointsGroups;

namespace BuildingDesign.Wdls.Report
{
    public static class Helper
    {
        static Helper()
        {
            DaylightRatioOnOpeningsGroupProperties = new IProperty[]
            {
                SceneItem.NameProperty,
                BuildingDesign.Wdls.EvaluatedPoints.ObservedValues.DaylightRatioNormal.DaylightRatioNormalValueProperty.Property
            };
        }

        public static IProperty[] DaylightRatioOnOpeningsGroupProperties { get; private set; }
    }
}
