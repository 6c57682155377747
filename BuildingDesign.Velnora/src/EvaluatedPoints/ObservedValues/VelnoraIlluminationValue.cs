/*
 * Defines the set of dynamic properties that one kind of illuminance writes its results into, and
 * the abstract base for illuminance values of artificial light that reads and fills them. Each
 * kind builds one IlluminationValueProperties with its own prefix, and the base class points its
 * property slots at that set. Computing a point adds direct light first and reflected light only
 * when the radiosity runs bounces. The report shows the group's minimum, average and maximum in
 * lux, its uniformity, and then the surface data of the group.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Report;
using static LorsaRa.Common.Qualities.SI.Derived;

namespace BuildingDesign.Velnora.EvaluatedPoints.ObservedValues
{
	/// <summary>
	/// The properties of one kind of illuminance: the value of each point and the group's desired,
	/// minimal, maximal and average values, uniformity and maintenance factor.
	/// </summary>
	public sealed class IlluminationValueProperties
	{
		/// <summary>
		/// The prefix keeps the names of each kind apart: prefix "X" registers "XValue",
		/// "XDesiredValue", "XMinValue" and so on.
		/// </summary>
		public IlluminationValueProperties(string prefix, string valueName)
		{
			// The point value starts as NaN, so a point that has not been computed shows no
			// number, while the group figures start at 0.
			Value = DynamicProperty.RegisterInitilized<double>(prefix + "Value", double.NaN, true, new ResourceValue<string>(valueName), BuildingDesign.Helper.ComputationGroup, Lux);
			// The desired value is set by the user, so after registering it the metadata is set by
			// hand: editable, named, in the design group, in lux, with one decimal place.
			Desired = DynamicProperty.Register<double>(prefix + "DesiredValue", 0, true, null, true);
			Metadata.IsReadOnly[Desired.Metadata] = false;
			Metadata.Name.SetValue(Desired.Metadata, new ResourceValue<string>("DesiredValue"));
			Metadata.Group[Desired.Metadata] = BuildingDesign.Properties.Resources.Group_Design;
			Metadata.Quality[Desired.Metadata] = Lux;
			Metadata.NumberFormat[Desired.Metadata] = "F1";
			Min = DynamicProperty.RegisterInitilized<double>(prefix + "MinValue", 0, true, new ResourceValue<string>("MinValue"), BuildingDesign.Helper.ComputationGroup, Lux);
			Mid = DynamicProperty.RegisterInitilized<double>(prefix + "MidValue", 0, true, new ResourceValue<string>("MainteinedIlluminance"), BuildingDesign.Helper.ComputationGroup, Lux);
			Max = DynamicProperty.RegisterInitilized<double>(prefix + "MaxValue", 0, true, new ResourceValue<string>("MaxValue"), BuildingDesign.Helper.ComputationGroup, Lux);
			// Uniformity and maintenance factor are ratios, so they carry no unit and show two
			// decimal places.
			Uniformity = DynamicProperty.RegisterInitilized<double>(prefix + "Uniformity", 0, true, new ResourceValue<string>("Uniformity"), BuildingDesign.Helper.ComputationGroup, null, "F2");
			MaintenanceFactor = DynamicProperty.RegisterInitilized<double>(prefix + "MaintenanceFactor", 0, true, new ResourceValue<string>("MaintenanceFactor"), BuildingDesign.Helper.ComputationGroup, null, "F2");
		}

		public DynamicProperty Value { get; }
		public DynamicProperty Desired { get; }
		public DynamicProperty Min { get; }
		public DynamicProperty Mid { get; }
		public DynamicProperty Max { get; }
		public DynamicProperty Uniformity { get; }
		public DynamicProperty MaintenanceFactor { get; }
	}

	/// <summary>
	/// An illuminance of the artificial light computed at the points of a group: the points of
	/// the radiosity are made by the kinds (planar, spheric, cylindric...), the light is the direct
	/// light of the luminaires and, with bounces, the light they reflect.
	/// </summary>
	public abstract class VelnoraIlluminationValue : IlluminationValue
	{
		private readonly IlluminationValueProperties _properties;

		protected VelnoraIlluminationValue(string id, IlluminationValueProperties properties)
			: base(id, GetIllumination, GetCleanIllumination)
		{
			_properties = properties;
		}

		public override DynamicProperty Property => _properties.Value;
		protected override DynamicProperty DesiredValueProperty => _properties.Desired;
		protected override DynamicProperty MinValueProperty => _properties.Min;
		protected override DynamicProperty MidValueProperty => _properties.Mid;
		protected override DynamicProperty MaxValueProperty => _properties.Max;
		protected override DynamicProperty UniformityProperty => _properties.Uniformity;
		protected override DynamicProperty MaintenanceFactorProperty => _properties.MaintenanceFactor;

		/// <summary>
		/// Only the Artificial flag is tested, so a computation type that combines Artificial with
		/// other flags also matches.
		/// </summary>
		public override bool IsCompatible(Radiosity.ComputationTypeEnum computationType) => IsArtificial(computationType);

		public static bool IsArtificial(Radiosity.ComputationTypeEnum computationType) => (computationType & Radiosity.ComputationTypeEnum.Artificial) != 0;

		/// <summary>
		/// The values that a point of the group is made of, in world space, moved by the offset of
		/// the radiosity.
		/// </summary>
		protected static void GetPointFrame(EvaluatedPoint point, Vector3 radiosityOffset, ref Vector3 direction, out Vector3 position)
		{
			// The point's frame is found by transforming the local origin and the given direction;
			// with no global transformation both stay as passed. Example: no transformation and
			// offset (1, 0, 2) give position (1, 0, 2).
			position = Vector3.Zero;
			point.GlobalTransformation?.TransformLine(ref position, ref direction);
			position += radiosityOffset;
		}

		protected override void ComputeAction(IEvaluationPoint point, Radiosity radiosity, Radiosity.IntersectionsContext context)
		{
			point.UpdateDirectIllumination(radiosity, context);
			// With zero iterations the radiosity has no bounces, so the reflected part is skipped
			// and only direct light counts.
			if (radiosity.Iterations > 0)
			{
				point.UpdateReflectedIllumination(radiosity, context);
			}
		}

		protected override IList<PropertyValuePair> DoGetReportData(IEvaluatedPointsGroup evaluatedPointsGroup)
		{
			// Each figure is the group's stored value, turned into text with that property's
			// metadata, such as its number format.
			string Format(DynamicProperty p) => Convert.ToString(LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(evaluatedPointsGroup.DP[p], p.Metadata, evaluatedPointsGroup, null));
			var result = new List<PropertyValuePair>
			{
				new PropertyValuePair("Emin/Em/Emax: ", $"{Format(MinValueProperty)}/{Format(MidValueProperty)}/{Format(MaxValueProperty)} lx"),
				new PropertyValuePair(BuildingDesign.Properties.Resources.Uniformity + ": ", Format(UniformityProperty))
			};
			// The surface data of the group follows the illuminance lines in the report.
			BuildingDesign.Report.Helper.AddSurfaceGroupData(evaluatedPointsGroup, result);
			return result;
		}

		public new abstract class Activator : EvaluatedPointValue.Activator
		{
		}
	}
}
