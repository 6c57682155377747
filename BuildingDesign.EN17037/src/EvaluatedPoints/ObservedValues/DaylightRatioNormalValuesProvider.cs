/*
 * Builds daylight-ratio summary entries for a group of evaluated points. AddValues first resolves
 * the daylight requirement, falling back to the room's requirement when the group defers to it. It
 * then runs either the horizontal-openings or the vertical-openings evaluation, and writes
 * ItemValueWithLimit results, the maximum and the uniformity onto the summary item. Both
 * evaluation helpers walk the group's enabled child points, render each value through its text
 * converter, parse it back and report the percentage of points reaching the group's thresholds.
 * The provider keeps no state.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Computations;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.XML;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF;
using BuildingDesign.Computations;
using BuildingDesign.Computations.Summary;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.EN17037.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;

namespace BuildingDesign.EN17037.EvaluatedPoints.ObservedValues
{
  public class DaylightRatioNormalValuesProvider : IValuesProvider, ISerializable
  {
    /// <summary>
    /// Only enabled points count. A point whose formatted value does not parse stays in the
    /// denominator but passes neither threshold. Example: 10 enabled points, 6 at or above
    /// desiredValue and 9 at or above desiredMinimalValue, give 60 and 90 percent.
    /// </summary>
    public static void GetResultsForRoomWithVerticalOpenings(IEvaluatedPointsGroup group, out double desiredValue, out double desiredMinimalValue, out double desiredValuePercentage, out double minimalValuePercentage)
    {
      desiredValue = group.Value<double>(DaylightRatioNormal.DaylightRatioNormalDesiredValueProperty);
      desiredMinimalValue = group.Value<double>(DaylightRatioNormal.DaylightRatioNormalDesiredMinimalValueProperty);

      int countDesiredValuesForVerticalWindows = 0;
      int countMinimallyCompliant = 0;
      int numOfConsideredEvaluatedPoints = 0;
      MetadataCollection metaData = DaylightRatioNormal.DaylightRatioNormalValueProperty.Metadata;
      foreach (ISceneNode<Vector3> child in group.Children)
      {
        if (!child.IsEnabledInStructure) continue;
        numOfConsideredEvaluatedPoints++;
        // The thresholds are checked against the text the property's converter produces, so any
        // unit conversion or rounding applied for display also affects which points pass.
        object valueObj = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(child.Value<double>(DaylightRatioNormal.DaylightRatioNormalValueProperty), metaData, group);
        if (valueObj is string stringValue)
        {
          if (double.TryParse(stringValue, out double valueWithoutUnit))
          {
            // desiredValue
            if (valueWithoutUnit >= desiredValue)
              countDesiredValuesForVerticalWindows++;
            if (valueWithoutUnit >= desiredMinimalValue)
              countMinimallyCompliant++;
          }
        }
      }
      // With no enabled points both percentages are reported as 0 instead of dividing by zero.
      if (numOfConsideredEvaluatedPoints > 0)
      {
        desiredValuePercentage = ((double)countDesiredValuesForVerticalWindows / (double)numOfConsideredEvaluatedPoints) * 100;
        minimalValuePercentage = ((double)countMinimallyCompliant / (double)numOfConsideredEvaluatedPoints) * 100;
      }
      else
      {
        desiredValuePercentage = 0;
        minimalValuePercentage = 0;
      }
    }

    /// <summary>
    /// Counts the same way as the vertical case, but against the desired value only. Disabled
    /// points are skipped, and unparseable ones still count toward the total.
    /// </summary>
    public static void GetResultsForRoomWithHorizontalOpenings(IEvaluatedPointsGroup group, out double desiredValue, out double desiredValuePercentage)
    {
      desiredValue = group.Value<double>(DaylightRatioNormal.DaylightRatioNormalDesiredValueProperty);

      int countDesiredValuesForHorizontalWindows = 0;
      int numOfConsideredEvaluatedPoints = 0;
      MetadataCollection metaData = DaylightRatioNormal.DaylightRatioNormalValueProperty.Metadata;
      foreach (ISceneNode<Vector3> child in group.Children)
      {
        if (!child.IsEnabledInStructure) continue;
        numOfConsideredEvaluatedPoints++;
        object valueObj = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(child.Value<double>(DaylightRatioNormal.DaylightRatioNormalValueProperty), metaData, group);
        if (valueObj is string stringValue)
        {
          if (double.TryParse(stringValue, out double valueWithoutUnit))
          {
            if (valueWithoutUnit >= desiredValue)
              countDesiredValuesForHorizontalWindows++;
          }
        }
      }
      if (numOfConsideredEvaluatedPoints > 0)
      {
        desiredValuePercentage = ((double)countDesiredValuesForHorizontalWindows / (double)numOfConsideredEvaluatedPoints) * 100;
      }
      else
      {
        desiredValuePercentage = 0;
      }
    }

    #region IValuesProvider
    public void AddValues(BuildingDesign.Computations.Summary.Item item, IList<IProperty> properties, IEvaluatedPointsGroup group)
    {
      DaylightLevel daylightRequirement = group.Value<DaylightLevel>(Helper.DaylightRequirementProperty);
      // A missing requirement, or the by-room id, means the group takes the requirement set on its
      // room.
      if (daylightRequirement == null || daylightRequirement.Id == (DaylightLevel.ByRoomLevelId))
      {
        ISceneNode<Vector3> room = group.Room();
        if (room == null)
        {
          // Without a room nothing is written to the item, not even the maximum and uniformity
          // entries.
          ApplicationLog.Instance.AddEntry("No room found for Daylight ratio normal.");
          return;
        }
        else
          daylightRequirement = room.Value<DaylightLevel>(Helper.DaylightRequirementProperty);
      }
      // The null-conditional lets a room without a requirement through; such a group is treated as
      // not uniform-light.
      bool isUniformLight = (daylightRequirement?.Id == "NV_361:2024");

      // Horizontal-only groups get a single desired-value check with a 95 percent target. The
      // uniform-light requirement sends them through the vertical path with both thresholds
      // instead.
      if (DaylightRatioNormal.GroupHasOnlyHorizontalOpenings(group) && !isUniformLight)
      {
        GetResultsForRoomWithHorizontalOpenings(group, out double desiredValue, out double desiredValuePercentage);
        // The text reads "(threshold) percent", e.g. "(2.0) 96". The pass test uses the unrounded
        // percentage, so 94.6 fails here, whereas CreateItem would round it to 95 and pass.
        item.SetValue(EvaluatedPointValue.SummaryItemDesiredValueProperty, new ItemValueWithLimit($"({desiredValue.FormatWithRounding("F1")}) {desiredValuePercentage.FormatWithRounding("F0")}", "95", "%", desiredValuePercentage >= 95));
        properties.AddNotContained(EvaluatedPointValue.SummaryItemDesiredValueProperty.Property);
      }
      else{
        GetResultsForRoomWithVerticalOpenings(group, out double desiredValue, out double minimalValue, out double desiredValuePercentage, out double minimalValuePercentage);
        // On the vertical path, 95 percent of points must reach the minimal value and 50 percent
        // the desired value.
        var minimalValueItem = CreateItem(minimalValue, minimalValuePercentage, desiredSatisfiedValuesPercentage: 95);
        var desiredValueItem = CreateItem(desiredValue, desiredValuePercentage, desiredSatisfiedValuesPercentage: 50);

        item.SetValue(EvaluatedPointValue.SummaryItemMinimalValueProperty, minimalValueItem);
        item.SetValue(EvaluatedPointValue.SummaryItemDesiredValueProperty, desiredValueItem);
        properties.AddNotContained(EvaluatedPointValue.SummaryItemMinimalValueProperty.Property);
        properties.AddNotContained(EvaluatedPointValue.SummaryItemDesiredValueProperty.Property);
      }
      // Maximum value
      item.SetValue(group, DaylightRatioNormal.DaylightRatioNormalMaxValueProperty, EvaluatedPointValue.SummaryItemMaximalValueProperty);
      properties.AddNotContained(EvaluatedPointValue.SummaryItemMaximalValueProperty.Property);
      // Uniformity
      item.SetValue(group, DaylightRatioNormal.DaylightRatioNormalUniformityProperty, EvaluatedPointValue.SummaryItemUniformityProperty);
      properties.AddNotContained(EvaluatedPointValue.SummaryItemUniformityProperty.Property);
    }

    /// <summary>
    /// The pass test rounds both percentages with Convert.ToInt32, which rounds halves to even. So
    /// 94.6 becomes 95 and meets a 95 target, while 94.5 becomes 94 and does not.
    /// </summary>
    public static ItemValueWithLimit CreateItem(double desiredValue, double satisfiedValuesPercentage, double desiredSatisfiedValuesPercentage)
    {
      return new ItemValueWithLimit($"({desiredValue.FormatWithRounding("F1")}) {satisfiedValuesPercentage.FormatWithRounding("F0")}",
       $"{desiredSatisfiedValuesPercentage.FormatWithRounding("F0")}",
       " % ",
       Convert.ToInt32(satisfiedValuesPercentage) >= Convert.ToInt32(desiredSatisfiedValuesPercentage));
    }
    #endregion

    #region ISerializable
    /// <summary>
    /// Nothing is written because the provider has no fields; the activator below rebuilds it
    /// without reading any data.
    /// </summary>
    public void Serialize(ISerializationData data)
    {}

    public class Activator : IObjectActivator
    {
      public bool CanFillProperties => false;
      public object CreateObject(IDeserializationData data)
      {
        return new DaylightRatioNormalValuesProvider();
      }

      public void FillProperties(IDeserializationData data, object item)
      {
      }
    }
    #endregion
  }
}
