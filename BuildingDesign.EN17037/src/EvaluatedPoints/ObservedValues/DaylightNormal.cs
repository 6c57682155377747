/*
 * Computes EN 17037 daylight illuminance for groups of evaluation points and judges how many
 * points meet the room's targets. Each point's value is its direct daylight, plus transmitted and
 * reflected daylight once radiosity has iterated, scaled by the enclosing area's median external
 * diffuse illuminance. When the observed value or a group's parent changes, the desired targets
 * are recomputed from the owning room's daylight requirement and the current project's country
 * code. The nested values provider counts enabled points at or above the targets and turns the
 * counts into percentages. Those percentages feed both summary items and report text: rooms with
 * only horizontal openings are checked against 95 %, and others against 95 % for the minimal
 * target and 50 % for the desired target.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF.PropertyDefinitions;
using BuildingDesign.Computations.Summary;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using BuildingDesign.Report;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Item = BuildingDesign.Computations.Summary.Item;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;

namespace BuildingDesign.EN17037.EvaluatedPoints.ObservedValues;

public class DaylightNormal : IlluminationNormal, IReportValuesSource
{
    /// <summary>
    /// Per-instance display name returned by Name. It is kept apart from the fixed key given to the
    /// base, is written as the "Name" attribute and is read back by Activator.
    /// </summary>
    private string _name;

    static DaylightNormal()
    {
    }

    /// <summary>
    /// Every instance passes the same key to the base, whatever its name; GetDaylight supplies each
    /// point's value.
    /// </summary>
    protected DaylightNormal(string name) : base($"{nameof(DaylightNormal)}_EN17037",
        GetDaylight, null)
    {
        _name = name;
    }

    public override string Name => _name;

    /// <summary>
    /// The constructor is protected, so code outside the class uses this factory to get an instance
    /// with its default material and values provider already set.
    /// </summary>
    public static DaylightNormal CreateInitialized(string name)
    {
        DaylightNormal obj = new DaylightNormal(name);
        obj.Material = obj.CreateDefaultMaterial();
        obj.ValuesProvider = new DaylightNormalValuesProvider();

        return obj;
    }

    public override void OnObservedValueChanged(IEvaluatedPointsGroup group)
    {
        base.OnObservedValueChanged(group);
        UpdateDesiredValues(group);
    }

    public override void OnEvaluatedPointsGroupPropertyChanged(IEvaluatedPointsGroup group,
        PropertyChangedEventArgs e)
    {
        base.OnEvaluatedPointsGroupPropertyChanged(group, e);

        // Only a change of Parent triggers a refresh, because the room that holds the daylight
        // requirement is found through the parent chain.
        if (e.SinglePropertyName() == nameof(group.Parent))
            UpdateDesiredValues(group);
    }

    /// <summary>
    /// Accepts any computation type that has the Floor or the Window flag; a type with neither is
    /// rejected.
    /// </summary>
    public override bool IsCompatible(Radiosity.ComputationTypeEnum computationType) =>
        computationType.HasFlag(Radiosity.ComputationTypeEnum.Floor) ||
        computationType.HasFlag(Radiosity.ComputationTypeEnum.Window);

    public override void Clear(IEvaluatedPointsGroup group, bool clearDesiredValue)
    {
        base.Clear(group, clearDesiredValue);

        // On top of the base clearing, this removes the group's minimal desired value when asked.
        if (clearDesiredValue)
            group.ClearValue(IlluminationNormalDesiredMinimalValueProperty);
    }

    public override void Serialize(ISerializationData data)
    {
        base.Serialize(data);
        // Stored as the attribute "Name" so that Activator.CreateObject can pass it back to the
        // constructor.
        data.Add(Name, "Name", SerializationType.Attribute);
    }

    public class Activator : IlluminationNormal.Activator
    {
        public override object CreateObject(IDeserializationData data) =>
            new DaylightNormal(data.GetPropertyValue<string>("Name"));
    }

    public class DaylightNormalValuesProvider : IValuesProvider, ISerializable
    {
        /// <summary>
        /// Reads both targets from the group, then counts enabled children. Each child's value is
        /// formatted to text with the DaylightRatioNormal value metadata and parsed back, so the
        /// comparison uses the displayed value. A value that does not yield a parseable string
        /// still counts toward the total but never as passing. Example: 8 enabled points, 6 at or
        /// above desired and all 8 at or above minimal give 75 and 100.
        /// </summary>
        public static void GetResultsForRoomWithVerticalOpenings(IEvaluatedPointsGroup group,
            out double desiredValue,
            out double desiredMinimalValue,
            out double desiredValuePercentage,
            out double minimalValuePercentage)
        {
            desiredValue = group.Value<double>(IlluminationNormalDesiredAverageValueProperty);
            desiredMinimalValue = group.Value<double>(IlluminationNormalDesiredMinimalValueProperty);

            int maxPointsCount = 0;
            int minPointsCount = 0;
            int totalPointsCount = 0;
            var metadata = DaylightRatioNormal.DaylightRatioNormalValueProperty.Metadata;

            foreach (var child in group.Children)
            {
                // Disabled points are left out of both the counts and the total.
                if (child.IsEnabledInStructure)
                {
                    totalPointsCount++;

                    object valueAsObject = child.Value<double>(IlluminationNormalValueProperty)
                        .FormatValueWithToTextConverter(metadata, group);

                    if (valueAsObject is string && double.TryParse(valueAsObject as string, out double value))
                    {
                        if (value >= desiredValue)
                            maxPointsCount++;

                        if (value >= desiredMinimalValue)
                            minPointsCount++;
                    }
                }
            }

            desiredValuePercentage = (double) maxPointsCount / totalPointsCount * 100;
            minimalValuePercentage = (double) minPointsCount / totalPointsCount * 100;
        }

        /// <summary>
        /// Same counting as the vertical case, but only against the desired average value, and it
        /// formats with the IlluminationNormal value metadata.
        /// </summary>
        public static void GetResultsForRoomWithHorizontalOpenings(IEvaluatedPointsGroup group,
            out double desiredValue,
            out double desiredValuePercentage)
        {
            desiredValue = group.Value<double>(IlluminationNormalDesiredAverageValueProperty);

            int maxPointsCount = 0;
            int totalPointsCount = 0;
            var metadata = IlluminationNormalValueProperty.Metadata;

            foreach (var child in group.Children)
            {
                if (child.IsEnabledInStructure)
                {
                    totalPointsCount++;

                    object valueAsObject = child.Value<double>(IlluminationNormalValueProperty)
                        .FormatValueWithToTextConverter(metadata, group);

                    if (valueAsObject is string && double.TryParse(valueAsObject as string, out double value))
                    {
                        if (value >= desiredValue)
                            maxPointsCount++;
                    }
                }
            }

            desiredValuePercentage = (double) maxPointsCount / totalPointsCount * 100;
        }
        
        /// <summary>
        /// Adds nothing when the group has no Room ancestor. Otherwise it adds the target rows that
        /// fit the opening type, then the maximum and uniformity rows. AddNotContained keeps each
        /// column from being listed twice when several groups share the property list.
        /// </summary>
        public void AddValues(Item item, IList<IProperty> properties, IEvaluatedPointsGroup group)
        {
            if (Project.Helper.FindSemanticParent(group,
                    "Room") is not Room.Room room)
                return;

            if (DaylightRatioNormal.GroupHasOnlyHorizontalOpenings(group))
            {
                GetResultsForRoomWithHorizontalOpenings(group, out double desiredValue,
                    out double desiredValueInPercentage);

                // Text reads "(target) percent". The pass flag compares the unrounded percentage
                // with 95, so 94.6 fails however it is displayed.
                item.SetValue(EvaluatedPointValue.SummaryItemDesiredValueProperty,
                    new ItemValueWithLimit(
                        $"({desiredValue.FormatWithRounding()}) {desiredValueInPercentage.FormatWithRounding("F0")}",
                        "95", "%", desiredValueInPercentage >= 95));

                properties.AddNotContained(EvaluatedPointValue.SummaryItemDesiredValueProperty.Property);
            }
            else
            {
                GetResultsForRoomWithVerticalOpenings(group, out double desiredValue, out double desiredMinimalValue,
                    out double desiredValueInPercentage, out double minimalValuePercentage);

                // Vertical openings carry two checks: the minimal target must cover 95 % of
                // points, and the desired target 50 %.
                item.SetValue(EvaluatedPointValue.SummaryItemMinimalValueProperty,
                    new ItemValueWithLimit(
                        $"({desiredMinimalValue.FormatWithRounding()}) {minimalValuePercentage.FormatWithRounding("F0")}",
                        "95", "%", minimalValuePercentage >= 95));

                item.SetValue(EvaluatedPointValue.SummaryItemDesiredValueProperty,
                    new ItemValueWithLimit(
                        $"({desiredValue.FormatWithRounding()}) {desiredValueInPercentage.FormatWithRounding("F0")}",
                        "50", "%", desiredValueInPercentage >= 50));

                properties.AddNotContained(EvaluatedPointValue.SummaryItemMinimalValueProperty.Property);
                properties.AddNotContained(EvaluatedPointValue.SummaryItemDesiredValueProperty.Property);
            }

            item.SetValue(group, IlluminationNormalMaxValueProperty,
                EvaluatedPointValue.SummaryItemMaximalValueProperty);
            properties.AddNotContained(EvaluatedPointValue.SummaryItemMaximalValueProperty.Property);

            item.SetValue(group, IlluminationNormalUniformityProperty,
                EvaluatedPointValue.SummaryItemUniformityProperty);
            properties.AddNotContained(EvaluatedPointValue.SummaryItemUniformityProperty.Property);
        }

        /// <summary>
        /// The provider holds no state, so nothing is written and the activator below simply builds
        /// a new one.
        /// </summary>
        public void Serialize(ISerializationData data)
        {
        }

        public class Activator : IObjectActivator
        {
            /// <summary>
            /// With CanFillProperties false, FillProperties has nothing to restore.
            /// </summary>
            public bool CanFillProperties => false;

            public object CreateObject(IDeserializationData data) => new DaylightNormalValuesProvider();

            public void FillProperties(IDeserializationData data, object item)
            {
            }
        }
    }

    /// <summary>
    /// Does nothing when the group has no Room ancestor. The project may be null if the application
    /// or the current project is unavailable, and then a null country code is passed on. The
    /// horizontal-only check is made on the room here, not on the group.
    /// </summary>
    private static void UpdateDesiredValues(IEvaluatedPointsGroup group)
    {
        var parentRoom = Project.Helper.FindSemanticParent(group, "Room");

        if (parentRoom == null)
            return;

        var project = AppInitialization<BuildingDesignInitialization>.Instance?.ProjectsViewModel?.CurrentProjectViewModel
            ?.Model as Project.Project;
        
        DaylightLevel daylightLevel =
            parentRoom.Value<DaylightLevel>(Helper.DaylightRequirementProperty);

        Helper.UpdateDesiredValues(new List<IEvaluatedPointsGroup> {group}, daylightLevel,
            project?.Address.CountryCode, DaylightRatioNormal.RoomHasOnlyHorizontalOpenings(parentRoom));
    }

    /// <summary>
    /// Uses 5000 when the point's node has no "Area" ancestor. Otherwise it uses the area's median
    /// external diffuse illuminance, narrowed to float for Daylight.
    /// </summary>
    private static Vector3 GetDaylight(IEvaluationPoint p)
    {
        var daylightValue = 5000d;
        var parentArea = Project.Helper.FindSemanticParent(p.Node, "Area");

        if (parentArea != null)
        {
            daylightValue = parentArea.Value<double>(Helper.MedianExternalDiffuseIlluminanceProperty);
        }

        return p.Daylight((float) daylightValue);
    }
    
    protected override EvaluatedPointValueMaterial CreateDefaultMaterial()
    {
        EvaluatedPointValueMaterial mat = base.CreateDefaultMaterial();
        // The normal-display flag is taken from application settings when the material is created.
        mat.SetViewEvaluationPointNormal(ApplicationSettings.Instance
            .GetValue<bool>(BuildingDesign.Helper.ViewEvaluationPointNormalProperty));
        return mat;
    }

    /// <summary>
    /// Uniformity here is minimum over maximum; the median is ignored. Example: min 120, max 600
    /// gives 0.2.
    /// </summary>
    protected override double ComputeUniformity(double minValue, double medValue, double maxValue) =>
        minValue / maxValue;

    protected override void ComputeAction(IEvaluationPoint point, Radiosity radiosity,
        Radiosity.IntersectionsContext context)
    {
        // Direct daylight is always updated. Transmitted and reflected parts are added only after
        // at least one radiosity iteration has run, because they depend on inter-reflection
        // results.
        point.UpdateDirectDaylight(radiosity, context);

        if (radiosity.Iterations > 0)
        {
            point.UpdateTransmitDaylight(radiosity, context);
            point.UpdateReflectedDaylight(radiosity, context);
        }
    }

    /// <summary>
    /// Mirrors AddValues as report text of the form "(target)  percent / limit %", and returns an
    /// empty list when there is no Room ancestor. Uniformity comes from the group's stored
    /// UniformityProperty, formatted without a group context, before surface group data is
    /// appended.
    /// </summary>
    protected override IList<PropertyValuePair> DoGetReportData(IEvaluatedPointsGroup evaluatedPointsGroup)
    {
        List<PropertyValuePair> pairs = new List<PropertyValuePair>();

        if (Project.Helper.FindSemanticParent(evaluatedPointsGroup,
                "Room") is not Room.Room room)
            return pairs;

        if (DaylightRatioNormal.GroupHasOnlyHorizontalOpenings(evaluatedPointsGroup))
        {
            DaylightNormalValuesProvider.GetResultsForRoomWithHorizontalOpenings(evaluatedPointsGroup,
                out double desiredValue, out double desiredValueInPercentage);

            pairs.Add(new PropertyValuePair(BuildingDesign.Properties.Resources.DesiredValue + ": ",
                $"({desiredValue.FormatWithRounding()})  {desiredValueInPercentage.FormatWithRounding("F0")} / 95 %"));
        }
        else
        {
            DaylightNormalValuesProvider.GetResultsForRoomWithVerticalOpenings(evaluatedPointsGroup,
                out double desiredValue, out double desiredMinimalValue,
                out double desiredValueInPercentage, out double minimalValuePercentage);

            pairs.Add(new PropertyValuePair(BuildingDesign.Properties.Resources.MinValue + ": ",
                $"({desiredMinimalValue.FormatWithRounding()})  {minimalValuePercentage.FormatWithRounding("F0")} / 95 %"));
            pairs.Add(new PropertyValuePair(BuildingDesign.Properties.Resources.DesiredValue + ": ",
                $"({desiredValue.FormatWithRounding()})  {desiredValueInPercentage.FormatWithRounding("F0")} / 50 %"));
        }

        var uniformity = evaluatedPointsGroup.DP[UniformityProperty].FormatValueWithToTextConverter(
            UniformityProperty.Metadata, null);

        pairs.Add(new PropertyValuePair(BuildingDesign.Properties.Resources.Uniformity + ": ", uniformity));
        Report.Helper.AddSurfaceGroupData(evaluatedPointsGroup, pairs);

        return pairs;
    }
}
