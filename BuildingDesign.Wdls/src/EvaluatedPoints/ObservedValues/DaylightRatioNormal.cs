using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.UI.WPF.PropertyDefinitions;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Properties;
using BuildingDesign.Report;
using BuildingDesign.Wdls.EvaluatedPointsGroups;
using DaylightResources = BuildingDesign.Daylight.Properties.Resources;

namespace BuildingDesign.Wdls.EvaluatedPoints.ObservedValues
{
	/// <summary>
	/// Defines illumination indicator of type daylight ratio normal.
	/// </summary>
	public class DaylightRatioNormal : IlluminationNormal, IReportValuesSource
	{
		#region Fields

		/// <summary>
		/// Identifies the <see cref="DaylightRatioNormalUniformityProperty"/> uniformity.
		/// </summary>
		public static LorsaRa.Common.Collections.DynamicProperty DaylightRatioNormalUniformityProperty;

		/// <summary>
		/// Identifies the <see cref="DaylightRatioNormalMaintenanceFactorProperty"/> maintenance factor.
		/// </summary>
		public static LorsaRa.Common.Collections.DynamicProperty DaylightRatioNormalMaintenanceFactorProperty;

		/// <summary>
		/// Identifies the <see cref="DaylightRatioNormalMaxValueProperty"/> max value.
		/// </summary>
		public static LorsaRa.Common.Collections.DynamicProperty DaylightRatioNormalMaxValueProperty;

		/// <summary>
		/// Identifies the <see cref="DaylightRatioNormalMidValueProperty"/> mid value.
		/// </summary>
		public static LorsaRa.Common.Collections.DynamicProperty DaylightRatioNormalMidValueProperty;

		/// <summary>
		/// Identifies the <see cref="DaylightRatioNormalMinValueProperty"/> min value.
		/// </summary>
		public static LorsaRa.Common.Collections.DynamicProperty DaylightRatioNormalMinValueProperty;

		/// <summary>
		/// Identifies the <see cref="DaylightRatioNormalValueProperty"/> value.
		/// </summary>
		public static LorsaRa.Common.Collections.DynamicProperty DaylightRatioNormalValueProperty;

		/// <summary>
		/// Identifies the <see cref="DaylightRatioNormalDesiredValueProperty"/> desired value.
		/// </summary>
		public static LorsaRa.Common.Collections.DynamicProperty DaylightRatioNormalDesiredValueProperty;

		/// <summary>
		/// Identifies the <see cref="DaylightRatioNormalDesiredAverageValueProperty"/> desired average value.
		/// </summary>
		public static LorsaRa.Common.Collections.DynamicProperty DaylightRatioNormalDesiredAverageValueProperty;

		private string _name;

		#endregion

		#region Constructor

		/// <summary>
		/// Initializes the <see cref="DaylightRatioNormal"/> class.
		/// </summary>
		static DaylightRatioNormal()
		{
			// The value starts as NaN, so a point that has not been computed can be told apart
			// from a computed zero.
			var property = DaylightRatioNormalValueProperty = LorsaRa.Common.Collections.DynamicProperty.RegisterInitilized<double>("DaylightRatioNormalValue", double.NaN, true, new ResourceValue<string>(nameof(DaylightResources.DaylightRatio)), BuildingDesign.Helper.ComputationGroup, LorsaRa.Common.Qualities.SI.Derived.Effectivity, null);
			property = DaylightRatioNormalDesiredValueProperty = LorsaRa.Common.Collections.DynamicProperty.RegisterInitilized("DaylightRatioNormalDesiredValue", 0.0, false, new ResourceValue<string>(nameof(Resources.DesiredMinimalValue)), Resources.Group_Design, LorsaRa.Common.Qualities.SI.Derived.Effectivity, null);
			// Registered without the initializing helper, so the name, group, quality and
			// writability are set through metadata below.
			property = DaylightRatioNormalDesiredAverageValueProperty = LorsaRa.Common.Collections.DynamicProperty.Register("DaylightRatioNormalDesiredAverageValue", 0.0, true);
			LorsaRa.Common.Metadata.IsReadOnly[property.Metadata] = false;
			LorsaRa.Common.Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>(nameof(Resources.DesiredAverageValue)));
			LorsaRa.Common.Metadata.Group[property.Metadata] = Resources.Group_Design;
			LorsaRa.Common.Metadata.Quality[property.Metadata] = LorsaRa.Common.Qualities.SI.Derived.Effectivity;
			property = DaylightRatioNormalMinValueProperty = LorsaRa.Common.Collections.DynamicProperty.RegisterInitilized("DaylightRatioNormalMinValue", 0.00, true, new ResourceValue<string>(nameof(Resources.MinValue)), BuildingDesign.Helper.ComputationGroup, LorsaRa.Common.Qualities.SI.Derived.Effectivity, null);
			property = DaylightRatioNormalMidValueProperty = LorsaRa.Common.Collections.DynamicProperty.RegisterInitilized("DaylightRatioNormalMidValue", 0.00, true, new ResourceValue<string>(nameof(Resources.MedValue)), BuildingDesign.Helper.ComputationGroup, LorsaRa.Common.Qualities.SI.Derived.Effectivity, null);
			property = DaylightRatioNormalMaxValueProperty = LorsaRa.Common.Collections.DynamicProperty.RegisterInitilized("DaylightRatioNormalMaxValue", 0.00, true, new ResourceValue<string>(nameof(Resources.MaxValue)), BuildingDesign.Helper.ComputationGroup, LorsaRa.Common.Qualities.SI.Derived.Effectivity, null);
			// The maintenance factor is registered but disabled, so it is shown as not editable.
			property = DaylightRatioNormalMaintenanceFactorProperty = LorsaRa.Common.Collections.DynamicProperty.Register("DaylightRatioNormalMaintenanceFactor", 0.0, true);
			LorsaRa.Common.Metadata.IsEnabled[property.Metadata] = false;
			property = DaylightRatioNormalUniformityProperty = LorsaRa.Common.Collections.DynamicProperty.Register("DaylightRatioNormalUniformity", 0.00, true);
			LorsaRa.Common.Metadata.IsReadOnly[property.Metadata] = true;
			LorsaRa.Common.Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>(nameof(Resources.Uniformity)));
			LorsaRa.Common.Metadata.Group.SetValue(property.Metadata, BuildingDesign.Helper.ComputationGroup);
			LorsaRa.Common.Metadata.NumberFormat[property.Metadata] = "F2";
			LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ToTextConverter[property.Metadata] = BuildingDesign.EvaluatedPoints.Helper.ValueToTextConverter;

			// These numbers fix where each computed property sorts in the property grid. Changing
			// them reorders the display.
			var propertyMap = PropertiesGroupNameComparer.Instance.PropertyMap;
			propertyMap[DaylightRatioNormalMinValueProperty.Name] = 101;
			propertyMap[DaylightRatioNormalMaxValueProperty.Name] = 102;
			propertyMap[DaylightRatioNormalMidValueProperty.Name] = 103;
			propertyMap[DaylightRatioNormalUniformityProperty.Name] = 104;
			propertyMap[DaylightRatioNormalMaintenanceFactorProperty.Name] = 105;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DaylightRatioNormal"/> class.
		/// </summary>
		/// <param name="name">The name.</param>
		public DaylightRatioNormal(string name)
			: base(nameof(DaylightRatioNormal), point => IlluminationValue.GetDaylightRatio(point))
		{
			// The name given here is what Serialize writes and what the Activator reads back as
			// "Name".
			_name = name;
		}
		#endregion

		#region Properties

		/// <summary>
		/// Gets the value property.
		/// </summary>
		/// <value>
		/// The value property.
		/// </value>
		public override LorsaRa.Common.Collections.DynamicProperty Property => DaylightRatioNormalValueProperty;

		/// <summary>
		/// Gets the observed value name.
		/// </summary>
		/// <value>
		/// The observed value name.
		/// </value>
		public override string Name => _name;

		#endregion

		#region Methods

		/// <summary>
		/// Creates the initialized instance
		/// </summary>
		/// <param name="name">The name.</param>
		/// <returns>The initialized instance.</returns>
		public static DaylightRatioNormal CreateInitialized(string name)
		{
			var value = new DaylightRatioNormal(name);
			// The material must be set before ValuesProvider, because both are needed before the
			// value can be used outside deserialization.
			value.Material = value.CreateDefaultMaterial();
			value.ValuesProvider = CreateDaylightRatioNormalValuesProvider();
			return value;
		}

		/// <summary>
		/// Creates the daylight ratio normal values provider.
		/// </summary>
		/// <returns>The daylight ratio normal values provider.</returns>
		public static IValuesProvider CreateDaylightRatioNormalValuesProvider()
		{
			var summaryRow = new ValuesProvider();
			// The minimum, average and uniformity rows pass when the actual value is greater than
			// or equal to the desired one. The maximum row has no target.
			summaryRow.Add(DaylightRatioNormalMinValueProperty, DaylightRatioNormalDesiredValueProperty, SummaryItemMinimalValueProperty, ComparisonOperators.GreaterEqualTo);
			summaryRow.Add(DaylightRatioNormalMidValueProperty, DaylightRatioNormalDesiredAverageValueProperty, SummaryItemAverageValueProperty, ComparisonOperators.GreaterEqualTo);
			summaryRow.Add(DaylightRatioNormalMaxValueProperty, SummaryItemMaximalValueProperty);
			summaryRow.Add(DaylightRatioNormalUniformityProperty, DesiredUniformityProperty, SummaryItemUniformityProperty, ComparisonOperators.GreaterEqualTo);
			return summaryRow;
		}

		/// <summary>
		/// Sets the numbers format and units
		/// </summary>
		public static void SetNumberFormat()
		{
			BuildingDesign.EvaluatedPoints.Helper.SetNumberFormat(BuildingDesign.Daylight.Helper.DaylightRatioNormalNumberOfDecimalPlacesProperty,
				DaylightRatioNormalValueProperty.Metadata,
				DaylightRatioNormalDesiredValueProperty.Metadata,
				DaylightRatioNormalDesiredAverageValueProperty.Metadata,
				DaylightRatioNormalMinValueProperty.Metadata,
				DaylightRatioNormalMidValueProperty.Metadata,
				DaylightRatioNormalMaxValueProperty.Metadata);
		}

		/// <summary>
		/// Called when observed value changed.
		/// </summary>
		/// <param name="group">The group.</param>
		public override void OnObservedValueChanged(IEvaluatedPointsGroup group)
		{
			base.OnObservedValueChanged(group);
			// The desired minimum is reset to the group's default every time the observed value
			// changes, so any value the user entered is replaced.
			group.DP.SetValue(DaylightRatioNormalDesiredValueProperty, GetDefaultDesiredValue(group));
			if (group is DaylightRatioInRoomGroup)
			{
				// Only in-room groups get a default desired average. Other groups keep whatever
				// desired average they already had.
				group.DP.SetValue(DaylightRatioNormalDesiredAverageValueProperty, 0.9);
			}
		}

		/// <summary>
		/// Determines whether the observed value is compatible with the computation type.
		/// </summary>
		/// <param name="computationType">Type of the computation.</param>
		/// <returns>True if the evaluated value type is compatible with the computation type.</returns>
		public override bool IsCompatible(Radiosity.ComputationTypeEnum computationType)
		{
			return computationType.HasFlag(Radiosity.ComputationTypeEnum.Daylight);
		}

		/// <summary>
		/// Serializes the value within the specified XmlWriter.
		/// </summary>
		/// <param name="data">The serialization data.</param>
		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.Add(Name, nameof(Name), SerializationType.Attribute);
		}
		/// <summary>
		/// Gets the <see cref="DesiredValueProperty"/>
		/// </summary>
		protected override LorsaRa.Common.Collections.DynamicProperty DesiredValueProperty => DaylightRatioNormalDesiredValueProperty;

		/// <summary>
		/// Gets the <see cref="MinValueProperty"/>
		/// </summary>
		protected override LorsaRa.Common.Collections.DynamicProperty MinValueProperty => DaylightRatioNormalMinValueProperty;

		/// <summary>
		/// Gets the <see cref="MidValueProperty"/>
		/// </summary>
		protected override LorsaRa.Common.Collections.DynamicProperty MidValueProperty => DaylightRatioNormalMidValueProperty;

		/// <summary>
		/// Gets the <see cref="MaxValueProperty"/>
		/// </summary>
		protected override LorsaRa.Common.Collections.DynamicProperty MaxValueProperty => DaylightRatioNormalMaxValueProperty;

		/// <summary>
		/// Gets the <see cref="MaintenanceFactorProperty"/>
		/// </summary>
		protected override LorsaRa.Common.Collections.DynamicProperty MaintenanceFactorProperty => DaylightRatioNormalMaintenanceFactorProperty;

		/// <summary>
		/// Gets the <see cref="UniformityProperty"/>
		/// </summary>
		protected override LorsaRa.Common.Collections.DynamicProperty UniformityProperty => DaylightRatioNormalUniformityProperty;

		/// <summary>
		/// Creates the default material.
		/// </summary>
		/// <returns>The new created material.</returns>
		protected override EvaluatedPointValueMaterial CreateDefaultMaterial()
		{
			var result = base.CreateDefaultMaterial();
			result.SetViewEvaluationPointNormal(ApplicationSettings.Instance.GetValue<bool>(BuildingDesign.Helper.ViewEvaluationPointNormalProperty));
			return result;
		}

		/// <summary>
		/// Computes the uniformity.
		/// </summary>
		/// <param name="minValue">The minimum value.</param>
		/// <param name="medValue">The mid value.</param>
		/// <param name="maxValue">The maximum value.</param>
		/// <returns>The uniformity.</returns>
		protected override double ComputeUniformity(double minValue, double medValue, double maxValue)
		{
			// Uniformity is min / max, and the mid value is ignored. For example, min 1.2 and max
			// 4.8 give 0.25. A max of 0 gives NaN or infinity, so callers must guard against it.
			return minValue / maxValue;
		}

		/// <inheritdoc />
		protected override void ComputeAction(IEvaluationPoint point, Radiosity radiosity, Radiosity.IntersectionsContext context)
		{
			// Direct daylight is always computed. Transmitted and reflected daylight need at least
			// one radiosity iteration, so with zero iterations the point holds direct daylight
			// only.
			point.UpdateDirectDaylight(radiosity, context);
			if (radiosity.Iterations > 0)
			{
				point.UpdateTransmitDaylight(radiosity, context);
				point.UpdateReflectedDaylight(radiosity, context);
			}
		}

		/// <inheritdoc />
		protected override IEvaluationPoint RadiosityEvaluationPoint(EvaluatedPoint point, IEvaluatedPointsGroup group, Vector3 radiosityOffset)
		{
			// Opening groups are sampled on a plane through the point's transformed origin, along
			// this value's normal. The origin and normal stay untransformed when the point has no
			// global transformation.
			if (group is DaylightRatioOnOpeningsGroup)
			{
				var position = Vector3.Zero;
				var normal = Normal;
				if (point.GlobalTransformation != null)
				{
					point.GlobalTransformation.TransformLine(ref position, ref normal);
				}
				return new PlanarEvaluationPoint(point, position + radiosityOffset, normal);
			}
			return base.RadiosityEvaluationPoint(point, group, radiosityOffset);
		}

		/// <inheritdoc />
		protected override void ProcessComputationResult(IEvaluatedPointsGroup group, List<IEvaluationPoint> points)
		{
			// In-room groups use pairwise processing and skip the base processing entirely.
			if (group is DaylightRatioInRoomGroup)
			{
				ProcessDaylightratioInRoomGroup(group, points);
				return;
			}
			base.ProcessComputationResult(group, points);
		}

		/// <inheritdoc />
		protected override IList<PropertyValuePair> DoGetReportData(IEvaluatedPointsGroup evaluatedPointsGroup)
		{
			var result = new List<PropertyValuePair>();
			double minValue = GetMinValue(evaluatedPointsGroup);
			double midValue = GetMidValue(evaluatedPointsGroup);
			double maxValue = GetMaxValue(evaluatedPointsGroup);
			// Uniformity is read as stored in the group, while min, mid and max come through the
			// getters.
			var uniformity = evaluatedPointsGroup.DP[UniformityProperty];

			var dmin = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(minValue, MinValueProperty.Metadata, null, null);
			var dm = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(midValue, MidValueProperty.Metadata, null, null);
			var dmax = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(maxValue, MaxValueProperty.Metadata, null, null);
			var u = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(uniformity, UniformityProperty.Metadata, null, null);
			// All three values share one unit suffix after the formatted numbers.
			result.Add(new PropertyValuePair("Dmin/Dm/Dmax: ", $"{dmin}/{dm}/{dmax} %"));
			result.Add(new PropertyValuePair(Resources.Uniformity + ": ", u));
			BuildingDesign.Report.Helper.AddSurfaceGroupData(evaluatedPointsGroup, result);
			return result;
		}
		#endregion

		#region Private methods

		/// <summary>
		/// Averages paired points for an in-room group, where points come in consecutive pairs (i,
		/// i+1). An empty list or an odd count leaves the group's min, mid, max and uniformity
		/// untouched and NeedsUpdate unchanged.
		/// </summary>
		private void ProcessDaylightratioInRoomGroup(IEvaluatedPointsGroup group, List<IEvaluationPoint> points)
		{
			if (points.Count == 0 || points.Count % 2 != 0)
			{
				// Error during computation some points are missing
				return;
			}
			// Min and max both start at double.MinValue, so the first pair always replaces them.
			// If no pair wins, nothing is written back until the loop ends.
			double min = double.MinValue;
			double max = double.MinValue;
			double mid = 0.0;
			for (int i = 0; i < points.Count; i += 2)
			{
				var p1 = points[i];
				var p2 = points[i + 1];
				var p1D = GetValue(p1);
				var p2D = GetValue(p2);
				// Each point's value is the mean of its three components, which SumComponent adds
				// up. For example, (0.6, 0.9, 1.2) gives 2.7 / 3 = 0.9.
				var v1 = p1D.SumComponent() / 3;
				var v2 = p2D.SumComponent() / 3;
				// Each pair is rated by its weaker point, and the group keeps the pair whose
				// weaker point is largest. The group max is that same pair's stronger point, not
				// the largest value overall. For example, pairs (1, 3) and (2, 2.5) give min 2,
				// max 2.5 and mid 2.25.
				var v = Math.Min(v1, v2);
				if (min < v)
				{
					min = v;
					max = Math.Max(v1, v2);
					// Mid is the midpoint of the chosen pair, not an average over all points.
					mid = (min + max) / 2;
				}
				// Both points of every pair store their own averaged value, whether or not their
				// pair was chosen.
				p1.Node.DP[this.Property] = v1;
				p2.Node.DP[this.Property] = v2;
			}

			SetMinValue(group, min);
			SetMidValue(group, mid);
			SetMaxValue(group, max);
			// Uniformity is only computed when mid is positive. Otherwise it is set to 0.0, which
			// keeps a zero or negative max from reaching the division in ComputeUniformity.
			if (mid > 0)
			{
				SetUniformity(group, ComputeUniformity(min, mid, max));
			}
			else
			{
				SetUniformity(group, 0.0);
			}

			// Listeners are told only when the number of available properties differs from the
			// count stored in PreClearAvailablePropertiesCount.
			if (group is DynamicProperties groupDynamicProperties && PreClearAvailablePropertiesCount != (group as LorsaRa.Common.PropertyDefinitions.IHaveAvailableProperties).AvailableProperties.Count())
			{
				groupDynamicProperties.NotifyAvailablePropertiesChanged();
			}

			// Set only after the group values are written, so an early return leaves the value
			// marked as needing an update.
			NeedsUpdate = false;
		}

		/// <summary>
		/// Returns the default minimum design target for the group type. Groups that are neither
		/// in-room nor on-openings get 1.5.
		/// </summary>
		private static double GetDefaultDesiredValue(IEvaluatedPointsGroup group)
		{
			if (group is DaylightRatioInRoomGroup)
			{
				return 0.7;
			}
			if (group is DaylightRatioOnOpeningsGroup)
			{
				return 32.0;
			}
			return 1.5;
		}

		#endregion

		#region Nested Classes

		/// <summary>
		/// Defines instances activator.
		/// </summary>
		public class Activator : IlluminationNormal.Activator
		{
			/// <summary>
			/// Creates an instance of the specified type containing the specified values.
			/// </summary>
			/// <param name="data">A XmlReader that reads from an XML file.</param>
			/// <returns>The new created instance.</returns>
			public override object CreateObject(IDeserializationData data)
			{
				// Files without a Name attribute fall back to the resource display name.
				return new DaylightRatioNormal(data.GetPropertyValue<string>("Name") ?? DaylightResources.DaylightRatio);
			}

			/// <summary>
			/// Retrieves and sets serialized object properties.
			/// </summary>
			/// <param name="data">The <see cref="IDeserializationData"/> object holding values.</param>
			/// <param name="item">Instance to set the properties.</param>
			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var point = item as DaylightRatioNormal;
				// Projects saved before version 25 may lack a values provider, so one is rebuilt
				// here. Newer files keep whatever was deserialized, including null.
				if (data.Reader.Version < 25 && point.ValuesProvider == null)
				{
					point.ValuesProvider = CreateDaylightRatioNormalValuesProvider();
				}
			}
		}
		#endregion
	}
}
