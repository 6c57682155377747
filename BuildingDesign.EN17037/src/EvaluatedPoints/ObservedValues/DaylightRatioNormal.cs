/*
 * Defines an observed value that computes a daylight ratio on evaluation-point normals and
 * registers the dynamic properties that hold the result, the desired values, the min/mid/max
 * statistics, the maintenance factor and the uniformity. During computation each point gets its
 * direct daylight, plus transmitted and reflected parts once radiosity has iterated. Whenever the
 * observed value changes, the desired values are refreshed from the room's daylight requirement,
 * the current project's country code and the horizontal-openings test. That test either reads an
 * explicit openings-type setting or inspects the extrusion directions of the room's openings
 * against the bounding boxes of its daylight point groups. Report rows switch between a
 * horizontal-openings layout and a vertical-openings layout based on the same test and on the
 * daylight level id.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.UI.WPF.PropertyDefinitions;
using BuildingDesign.Computations;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.Daylight;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using BuildingDesign.Properties;
using BuildingDesign.Report;
using BuildingDesign.Room;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BuildingDesign.EN17037.EvaluatedPoints.ObservedValues
{
    public class DaylightRatioNormal : IlluminationNormal, IReportValuesSource
    {
        /// <summary>
        /// Runs once per type load, registering every property and its metadata; the property map
        /// at the end reads the names of properties registered above, so it must stay after them.
        /// </summary>
        static DaylightRatioNormal()
        {
            DynamicProperty dp;

            // Unlike the other properties, this one is registered with EvaluatedPoint as owner and
            // defaults to NaN rather than 0.
            DaylightRatioNormalValueProperty = dp = DynamicProperty.Register<double>("DaylightRatioNormalValue_EN17037", typeof(EvaluatedPoint), double.NaN, true, null, true);
            LorsaRa.Common.Metadata.Name.SetValue(dp.Metadata, new ResourceValue<string>("DaylightRatio"), null, null);
            ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group).SetValue(dp.Metadata, BuildingDesign.Helper.ComputationGroup, null, null);
            LorsaRa.Common.Metadata.Quality[dp.Metadata] = LorsaRa.Common.Qualities.SI.Derived.Effectivity;

            DaylightRatioNormalDesiredValueProperty = dp = DynamicProperty.Register<double>("DaylightRatioNormalDesiredValue_EN17037", 0d, true, null, true);
            LorsaRa.Common.Metadata.IsReadOnly[dp.Metadata] = true;
            LorsaRa.Common.Metadata.Name.SetValue(dp.Metadata, new ResourceValue<string>("DesiredDaylightRatioValue"), null, null);
            ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group)[dp.Metadata] = Resources.Group_Design;
            LorsaRa.Common.Metadata.Quality[dp.Metadata] = LorsaRa.Common.Qualities.SI.Derived.Effectivity;

            DaylightRatioNormalDesiredMinimalValueProperty = dp = DynamicProperty.Register<double>("DaylightRatioNormalDesiredMinimalValue_EN17037", 0d, true, null, true);
            LorsaRa.Common.Metadata.IsReadOnly[dp.Metadata] = true;
            LorsaRa.Common.Metadata.Name.SetValue(dp.Metadata, new ResourceValue<string>("DesiredMinimalDaylightRatioValue"), null, null);
            ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group)[dp.Metadata] = Resources.Group_Design;
            LorsaRa.Common.Metadata.Quality[dp.Metadata] = LorsaRa.Common.Qualities.SI.Derived.Effectivity;

            DaylightRatioNormalMinValueProperty = dp = DynamicProperty.Register<double>("DaylightRatioNormalMinValue_EN17037", 0d, true, null, true);
            LorsaRa.Common.Metadata.IsReadOnly[dp.Metadata] = true;
            LorsaRa.Common.Metadata.Name.SetValue(dp.Metadata, new ResourceValue<string>("MinValue"), null, null);
            ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group).SetValue(dp.Metadata, BuildingDesign.Helper.ComputationGroup, null, null);
            LorsaRa.Common.Metadata.Quality[dp.Metadata] = LorsaRa.Common.Qualities.SI.Derived.Effectivity;

            DaylightRatioNormalMidValueProperty = dp = DynamicProperty.Register<double>("DaylightRatioNormalMidValue_EN17037", 0d, true, null, true);
            LorsaRa.Common.Metadata.IsReadOnly[dp.Metadata] = true;
            LorsaRa.Common.Metadata.Name.SetValue(dp.Metadata, new ResourceValue<string>("MedValue"), null, null);
            ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group).SetValue(dp.Metadata, BuildingDesign.Helper.ComputationGroup, null, null);
            LorsaRa.Common.Metadata.Quality[dp.Metadata] = LorsaRa.Common.Qualities.SI.Derived.Effectivity;

            DaylightRatioNormalMaxValueProperty = dp = DynamicProperty.Register<double>("DaylightRatioNormalMaxValue_EN17037", 0d, true, null, true);
            LorsaRa.Common.Metadata.IsReadOnly[dp.Metadata] = true;
            LorsaRa.Common.Metadata.Name.SetValue(dp.Metadata, new ResourceValue<string>("MaxValue"), null, null);
            ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group).SetValue(dp.Metadata, BuildingDesign.Helper.ComputationGroup, null, null);
            LorsaRa.Common.Metadata.Quality[dp.Metadata] = LorsaRa.Common.Qualities.SI.Derived.Effectivity;

            // Only this property gets no name, group or read-only flag; it is marked disabled
            // instead.
            DaylightRatioNormalMaintenanceFactorProperty = dp = DynamicProperty.Register<double>("DaylightRatioNormalMaintenanceFactor_EN17037", 0d, true, null, true);
            LorsaRa.Common.Metadata.IsEnabled[dp.Metadata] = false;

            DaylightRatioNormalUniformityProperty = dp = DynamicProperty.Register<double>("DaylightRatioNormalUniformity_EN17037", 0d, true, null, true);
            LorsaRa.Common.Metadata.IsReadOnly[dp.Metadata] = true;
            LorsaRa.Common.Metadata.Name.SetValue(dp.Metadata, new ResourceValue<string>("Uniformity"), null, null);
            ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group).SetValue(dp.Metadata, BuildingDesign.Helper.ComputationGroup, null, null);
            // Uniformity gets a fixed two-decimal format and its own text converter, so
            // SetNumberFormat leaves it alone.
            LorsaRa.Common.Metadata.NumberFormat[dp.Metadata] = "F2";
            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ToTextConverter[DaylightRatioNormalUniformityProperty.Metadata] = BuildingDesign.EvaluatedPoints.Helper.ValueToTextConverter;

            // Assigns the numbers 101 to 105 by property name in the order min, max, mid,
            // uniformity, maintenance factor; mid gets 103, after max.
            var dpMap = ((PropertiesNameComparer)PropertiesGroupNameComparer.Instance).PropertyMap;
            dpMap[DaylightRatioNormalMinValueProperty.Name] = 101;
            dpMap[DaylightRatioNormalMaxValueProperty.Name] = 102;
            dpMap[DaylightRatioNormalMidValueProperty.Name] = 103;
            dpMap[DaylightRatioNormalUniformityProperty.Name] = 104;
            dpMap[DaylightRatioNormalMaintenanceFactorProperty.Name] = 105;
        }

        /// <summary>
        /// Passes a fixed key and IlluminationValue.GetDaylightRatio to the base; the name is kept
        /// only for Name and serialization, and Material and ValuesProvider stay unset.
        /// </summary>
        public DaylightRatioNormal(String name)
            : base("DaylightRatioNormal_EN17037", IlluminationValue.GetDaylightRatio, null)
        {
            _name = name;
        }

        /// <summary>
        /// Returns the shared static array itself, so every instance sees the same 32 values.
        /// </summary>
        public override double[] DefaultIsoValues
        {
            get
            {
                return _defaultIsoValues;
            }
        }

        /// <summary>
        /// Unlike the bare constructor, which the Activator uses, this also attaches the default
        /// material and a fresh values provider.
        /// </summary>
        public static DaylightRatioNormal CreateInitialized(String name)
        {
            DaylightRatioNormal result = new DaylightRatioNormal(name);
            result.Material = result.CreateDefaultMaterial();
            result.ValuesProvider = new DaylightRatioNormalValuesProvider();
            return result;
        }

        /// <summary>
        /// Applies the decimal-places setting to five properties; the desired minimal value and the
        /// uniformity are not included.
        /// </summary>
        public static void SetNumberFormat()
        {
            BuildingDesign.EvaluatedPoints.Helper.SetNumberFormat(BuildingDesign.Daylight.Helper.DaylightRatioNormalNumberOfDecimalPlacesProperty,
                DaylightRatioNormalValueProperty.Metadata, DaylightRatioNormalDesiredValueProperty.Metadata,
                DaylightRatioNormalMinValueProperty.Metadata, DaylightRatioNormalMidValueProperty.Metadata,
                DaylightRatioNormalMaxValueProperty.Metadata);
        }

        public override DynamicProperty Property
        {
            get
            {
                return DaylightRatioNormalValueProperty;
            }
        }

        /// <summary>
        /// Desired values are refreshed only when the group has a Room semantic parent; otherwise
        /// only the base handling runs.
        /// </summary>
        public override void OnObservedValueChanged(IEvaluatedPointsGroup group)
        {
            base.OnObservedValueChanged(group);
            ISceneNode<Vector3> room = BuildingDesign.Project.Helper.FindSemanticParent((ISceneNode<Vector3>)group, "Room");
            if (room != null)
            {
                // Each step is null-conditional, so with no current project the update receives a
                // null country code.
                BuildingDesign.Project.Project project = AppInitialization<BuildingDesignInitialization>.Instance?.ProjectsViewModel?.CurrentProjectViewModel?.Model as BuildingDesign.Project.Project;
                DaylightLevel level = room.Value<DaylightLevel>(Helper.DaylightRequirementProperty);
                Helper.UpdateDesiredValues(new List<IEvaluatedPointsGroup>(){group}, level, project?.Address.CountryCode,
                    RoomHasOnlyHorizontalOpenings(room));
            }
        }

        public override bool IsCompatible(Radiosity.ComputationTypeEnum computationType)
        {
            // Either flag is enough, so a combined computation type containing RT or RG also
            // counts as compatible.
            return computationType.HasFlag(Radiosity.ComputationTypeEnum.RT) ||
                computationType.HasFlag(Radiosity.ComputationTypeEnum.RG);
        }

        /// <summary>
        /// The desired minimal value has no overridden accessor on this class, so it is cleared
        /// here explicitly, and only when desired values are being cleared.
        /// </summary>
        public override void Clear(IEvaluatedPointsGroup group, bool clearDesiredValue)
        {
            base.Clear(group, clearDesiredValue);
            if (clearDesiredValue)
            {
                group.ClearValue(DaylightRatioNormalDesiredMinimalValueProperty);
            }
        }

        public override void Serialize(ISerializationData data)
        {
            base.Serialize(data);
            // Stored under "Name", the key the Activator reads back.
            data.Add(Name, "Name");
        }

        /// <summary>
        /// An explicit openings type on the room wins; only Auto triggers the geometric test, and a
        /// room with no openings at all is never treated as horizontal-only.
        /// </summary>
        public static bool RoomHasOnlyHorizontalOpenings(ISceneNode<Vector3> room)
        {
            ValidationHelper.ValidateNonNullArgument(room,nameof(room));
            OpeningsType type = room.Value<OpeningsType>(Helper.OpeningsTypeProperty);
            if (type != OpeningsType.Auto) return type == OpeningsType.Horizontal;

            List<KeyValuePair<bool, IGeometryNode>> openings = new List<KeyValuePair<bool, IGeometryNode>>();
            BuildingDesign.Computations.Helper.FindRoomOpenings(room as Room.Room, openings);
            if (openings.Count == 0) return false;
            // PositiveInfinity marks that no group box has been seen yet; it ends as the highest
            // top X2 over all daylight ratio or daylight groups.
            double maxX = Double.PositiveInfinity;
            foreach(IEvaluatedPointsGroup g in BuildingDesign.Project.Helper.FindSemanticPath(room, "EvaluatedPointsGroup",true).OfType<IEvaluatedPointsGroup>())
            {
                if (g.ObservedValue is DaylightRatioNormal || g.ObservedValue is DaylightNormal)
                {
                    IBoundingBox<Vector3> groupBound = ((ISceneNode<Vector3>)g).GlobalBoundingBox;
                    if (groupBound != null)
                    {
                        // The infinity check lets the first box set maxX; after that only a higher
                        // X2 replaces it, e.g. group tops 0.85 and 1.2 give 1.2.
                        if (groupBound.MaxCorner.X2 > maxX || maxX == Double.PositiveInfinity)
                        {
                            maxX = groupBound.MaxCorner.X2;
                        }
                    }
                }
            }
            // Only extruded openings are judged; others are skipped and cannot make the result
            // false.
            foreach (KeyValuePair<bool, IGeometryNode> openingPair in openings)
            {
                if (openingPair.Value.Geometry is LorsaRa.Math.LinearAlgebra.Geometry.D3.ExtrudedGeometryVector eg)
                {
                    Vector3 dir = eg.ExtrusionVector;
                    // With no global transformation the local extrusion vector is measured as is.
                    openingPair.Value.GlobalTransformation?.TransformVector(ref dir);
                    double angle = LorsaRa.Math.LinearAlgebra.Helper.Angle(dir, Vector3.E2);
                    // Above 85 degrees from E2 the room fails at once; up to 5 degrees the opening
                    // counts as horizontal.
                    if (angle > AngleHelper.DegreeToRadian(85)) return false;
                    // A tilted opening is tolerated only if its lowest X2 lies above every group
                    // top: with maxX 1.2, a 30-degree opening starting at 1.5 is skipped, one
                    // starting at 1.0 returns false. When no group was found maxX stays infinite,
                    // so any tilted opening returns false.
                    if (angle > AngleHelper.DegreeToRadian(5))
                    {
                        IBoundingBox<Vector3> openingBound = openingPair.Value.GlobalBoundingBox;
                        if (openingBound != null)
                        {
                            if (openingBound.MinCorner.X2 > maxX)
                            {
                                continue;
                            }
                        }
                        return false;
                    }                    
                }
            }
            return true;
        }

        /// <summary>
        /// A group-level openings type overrides the room's; on Auto the room decides, and a parent
        /// that is not a Room reaches RoomHasOnlyHorizontalOpenings as null.
        /// </summary>
        public static bool GroupHasOnlyHorizontalOpenings(ISceneNode<Vector3> evaluatedPointsGroup)
        {
            OpeningsType type = evaluatedPointsGroup.Value<OpeningsType>(Helper.OpeningsTypeProperty);
            if (type != OpeningsType.Auto) return type == OpeningsType.Horizontal;
            return RoomHasOnlyHorizontalOpenings(BuildingDesign.Project.Helper.FindSemanticParent(evaluatedPointsGroup, "Room") as Room.Room);
        }

        /// <summary>
        /// These accessors let the base class read and write this class's own properties instead of
        /// the generic illumination ones.
        /// </summary>
        protected override DynamicProperty DesiredValueProperty
        {
            get
            {
                return DaylightRatioNormalDesiredValueProperty;
            }
        }


        protected override DynamicProperty MinValueProperty
        {
            get
            {
                return DaylightRatioNormalMinValueProperty;
            }
        }

        protected override DynamicProperty MidValueProperty
        {
            get
            {
                return DaylightRatioNormalMidValueProperty;
            }
        }

        protected override DynamicProperty MaxValueProperty
        {
            get
            {
                return DaylightRatioNormalMaxValueProperty;
            }
        }

        protected override DynamicProperty MaintenanceFactorProperty
        {
            get
            {
                return DaylightRatioNormalMaintenanceFactorProperty;
            }
        }

        protected override DynamicProperty UniformityProperty
        {
            get
            {
                return DaylightRatioNormalUniformityProperty;
            }
        }

        /// <summary>
        /// The view-normal flag is read from application settings when the material is created.
        /// </summary>
        protected override EvaluatedPointValueMaterial CreateDefaultMaterial()
        {
            EvaluatedPointValueMaterial material = base.CreateDefaultMaterial();
            material.SetViewEvaluationPointNormal(ApplicationSettings.Instance.GetValue<bool>(BuildingDesign.Helper.ViewEvaluationPointNormalProperty));
            return material;
        }

        /// <summary>
        /// Uses min over max, not min over median: min 1.2 and max 6.0 give 0.2; a max of 0 yields
        /// NaN or infinity under floating-point division.
        /// </summary>
        protected override double ComputeUniformity(double minValue, double medValue, double maxValue)
        {
            return minValue / maxValue;
        }


        protected override void ComputeAction(IEvaluationPoint point, Radiosity radiosity, Radiosity.IntersectionsContext context)
        {
            point.UpdateDirectDaylight(radiosity, context);
            // With zero radiosity iterations only the direct contribution is computed.
            if (radiosity.Iterations > 0)
            {
                point.UpdateTransmitDaylight(radiosity, context);
                point.UpdateReflectedDaylight(radiosity, context);
            }
        }

        protected override IList<PropertyValuePair> DoGetReportData(IEvaluatedPointsGroup evaluatedPointsGroup)
        {
            List<PropertyValuePair> data = new List<PropertyValuePair>();
            // A group without a Room parent produces an empty report.
            if (!(BuildingDesign.Project.Helper.FindSemanticParent((ISceneNode<Vector3>)evaluatedPointsGroup, "Room") is Room.Room room)) return data;

            DaylightLevel dlv = evaluatedPointsGroup.Value<DaylightLevel>(Helper.DaylightRequirementProperty);
            // A missing level, or one set to follow the room, falls back to the room's daylight
            // requirement.
            if (dlv == null || dlv.Id == DaylightLevel.ByRoomLevelId)
            {
                dlv = BuildingDesign.Project.Helper.Room((ISceneNode<Vector3>)evaluatedPointsGroup).Value<DaylightLevel>(Helper.DaylightRequirementProperty);
            }
            // A level with this id always uses the vertical-openings layout, even when openings
            // are horizontal.
            bool isDaylight13607 = dlv.Id == "NV_361:2024";

            if (GroupHasOnlyHorizontalOpenings(evaluatedPointsGroup)&&!isDaylight13607)
            {
                DaylightRatioNormalValuesProvider.GetResultsForRoomWithHorizontalOpenings(evaluatedPointsGroup, out var dValue, out var hValue);
                // One row: the first value rounded to one decimal in parentheses, then the second
                // with no decimals, followed by "/ 95 %".
                data.Add(new PropertyValuePair($"{Resources.DesiredValue}: ", $"({dValue.FormatWithRounding("F1", null)})  {hValue.FormatWithRounding("F0", null)} / 95 %"));
            }
            else
            {
                // Two rows in the same format: the minimum row ends in 95 % and the desired row
                // ends in 50 %.
                DaylightRatioNormalValuesProvider.GetResultsForRoomWithVerticalOpenings(evaluatedPointsGroup,out double minDValue, out double minValue, out double maxDValue, out double maxValue);
                data.Add(new PropertyValuePair($"{Resources.MinValue}: ", $"({minValue.FormatWithRounding("F1", null)})  {maxValue.FormatWithRounding("F0", null)} / 95 %"));
                data.Add(new PropertyValuePair($"{Resources.DesiredValue}: ", $"({minDValue.FormatWithRounding("F1", null)})  {maxDValue.FormatWithRounding("F0", null)} / 50 %"));
            }
            // Uniformity is read from the group's dynamic properties and formatted with the
            // converter set in the static constructor, then surface data is appended last.
            Object u = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(((IHaveDynamicProperties)evaluatedPointsGroup).DP[UniformityProperty], UniformityProperty.Metadata, null, null);
            data.Add(new PropertyValuePair($"{Resources.Uniformity}: ", u));
            BuildingDesign.Report.Helper.AddSurfaceGroupData(evaluatedPointsGroup, data);
            return data;
        }

        protected override void ProcessComputationResult(IEvaluatedPointsGroup group, List<IEvaluationPoint> points)
        {
            // Adds nothing to the base processing.
            base.ProcessComputationResult(group, points);
        }

        public override String Name
        {
            get
            {
                // Null when deserialized data carried no "Name" entry.
                return _name;
            }
        }


        private String _name;
        /// <summary>
        /// 32 ascending values from 0.1 to 100000, shared by all instances.
        /// </summary>
        private static double[] _defaultIsoValues = { 0.1, 0.2, 0.3, 0.5, 0.7, 1.0, 1.5, 2.0, 3.0, 5.0, 7.5, 10.0, 20.0,
            30.0, 50.0, 75.0, 100.0, 200.0, 300.0, 500.0, 750, 1000, 2000, 3000, 5000, 7500, 10000, 20000, 30000, 50000, 75000,
                100000 };

        /// <summary>
        /// Rebuilds an instance from its serialized name only; Material and ValuesProvider are not
        /// set here, unlike CreateInitialized.
        /// </summary>
        public class Activator : IlluminationNormal.Activator
        {
            public override object CreateObject(IDeserializationData data)
            {
                return new DaylightRatioNormal(data.GetPropertyValue<String>("Name", null));
            }
        }

        /// <summary>
        /// Assigned once in the static constructor; they are public and writable, so reassigning
        /// one would change the property every instance uses.
        /// </summary>
        public static DynamicProperty DaylightRatioNormalUniformityProperty;
        public static DynamicProperty DaylightRatioNormalMaintenanceFactorProperty;
        public static DynamicProperty DaylightRatioNormalMaxValueProperty;
        public static DynamicProperty DaylightRatioNormalMidValueProperty;
        public static DynamicProperty DaylightRatioNormalMinValueProperty;
        public static DynamicProperty DaylightRatioNormalValueProperty;
        public static DynamicProperty DaylightRatioNormalDesiredMinimalValueProperty;
        public static DynamicProperty DaylightRatioNormalDesiredValueProperty;
    }
}
