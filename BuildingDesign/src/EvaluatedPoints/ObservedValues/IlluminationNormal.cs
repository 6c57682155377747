/*
 * Defines an illuminance quantity evaluated on a plane whose orientation comes from a per-instance
 * normal, built on the radiosity-driven statistics of IlluminationValue. A static constructor
 * registers the dynamic properties that hold computed results (per-point value, minimum, average,
 * maximum, uniformity, maintenance factor, colour rendering index) and the editable design
 * targets, and attaches display metadata to each. The overrides map the base class's abstract
 * property slots onto these registrations, and CreateDefaultValuesProvider pairs each computed
 * statistic with its target for comparison. At computation time each enabled point becomes a
 * planar evaluation point facing the normal, transformed into global space. Changing the normal
 * marks the instance for recomputation, and the normal is saved and restored through
 * serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Properties;
using LorsaRa.Common.Qualities;
using static LorsaRa.Common.Qualities.SI.Derived;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.CAD;
using BuildingDesign.Computations;
using BuildingDesign.EvaluatedPointsGroups;
using Metadata = LorsaRa.Common.Metadata;
using PropertyDefinitions = LorsaRa.UI.WPF.PropertyDefinitions;
using Point3D = LorsaRa.Math.LinearAlgebra.Vector3;

namespace BuildingDesign.EvaluatedPoints.ObservedValues
{
	public abstract class IlluminationNormal : IlluminationValue
	{
		/// <summary>
		/// Describes the Normal CLR property rather than a dynamic value; AvailableProperties
		/// appends it so it appears in the Settings group.
		/// </summary>
		public static readonly IProperty NormalProperty;
		public static readonly DynamicProperty ColorRenderingIndexProperty;
		/// <summary>
		/// Holds the per-point result: Property returns this registration, so ProcessPointsResults
		/// in the base class writes each point's value onto its node under it.
		/// </summary>
		public static readonly DynamicProperty IlluminationNormalValueProperty;
		public static readonly DynamicProperty IlluminationNormalMinValueProperty;
		public static readonly DynamicProperty IlluminationNormalMidValueProperty;
		public static readonly DynamicProperty IlluminationNormalMaxValueProperty;
		public static readonly DynamicProperty IlluminationNormalMaintenanceFactorProperty;
		public static readonly DynamicProperty IlluminationNormalUniformityProperty;
		public static readonly DynamicProperty DesiredColorRenderingIndexProperty;
		public static readonly DynamicProperty IlluminationNormalDesiredMinimalValueProperty;
		public static readonly DynamicProperty IlluminationNormalDesiredAverageValueProperty;
		public static readonly DynamicProperty DesiredUniformityProperty;

		/// <summary>
		/// Kept normalized when assigned through Normal; the Activator writes it directly from
		/// saved data.
		/// </summary>
		private Point3D _normal;

		static IlluminationNormal()
		{
			NormalProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<IlluminationNormal>(nameof(Normal));
			Metadata.Name.SetValue(NormalProperty.Metadata, new ResourceValue<string>("Normal"));
			Metadata.Group[NormalProperty.Metadata] = LorsaRa.Common.Properties.Resources.Group_Settings;

			// Computed-result properties are created through RegisterInitilized with the shared
			// computation group, while the desired-value properties below use Register and get
			// their metadata one entry at a time.
			ColorRenderingIndexProperty = DynamicProperty.RegisterInitilized<double>("ColorRenderingIndex", 0, true,
				new ResourceValue<string>("ColorRenderingIndex"), BuildingDesign.Helper.ComputationGroup);
			Metadata.NumberFormat[ColorRenderingIndexProperty.Metadata] = "F2";
			PropertyDefinitions.Metadata.ToTextConverter[ColorRenderingIndexProperty.Metadata] =
				Helper.ValueToTextConverter;

			
			DesiredColorRenderingIndexProperty = DynamicProperty.RegisterInitilized<double>(
				"DesiredColorRenderingIndex", 0, true,
				new ResourceValue<string>("DesiredColorRenderingIndex"), BuildingDesign.Helper.ComputationGroup);
			Metadata.NumberFormat[DesiredColorRenderingIndexProperty.Metadata] = "F2";
			PropertyDefinitions.Metadata.ToTextConverter[DesiredColorRenderingIndexProperty.Metadata] =
				Helper.ValueToTextConverter;

			// Defaults to NaN rather than 0, so a point's node reads NaN until a computation
			// writes its value.
			IlluminationNormalValueProperty = DynamicProperty.RegisterInitilized<double>("IlluminationNormalValue", double.NaN, true,
				new ResourceValue<string>("IlluminationNM"), BuildingDesign.Helper.ComputationGroup, Lux);
			PropertyDefinitions.Metadata.ToTextConverter[IlluminationNormalValueProperty.Metadata] =
				Helper.ValueToTextConverter;

			// Design targets are made editable explicitly (IsReadOnly false) and placed in the
			// Design group in lux; CreateDefaultValuesProvider compares the computed minimum with
			// this one.
			IlluminationNormalDesiredMinimalValueProperty = DynamicProperty.Register<double>(
				"IlluminationNormalDesiredMinimalValue", 0, true, null, true);
			Metadata.IsReadOnly[IlluminationNormalDesiredMinimalValueProperty.Metadata] = false;
			Metadata.Name.SetValue(IlluminationNormalDesiredMinimalValueProperty.Metadata, new ResourceValue<string>("DesiredMinimalValue"));
			Metadata.Group[IlluminationNormalDesiredMinimalValueProperty.Metadata] = Properties.Resources.Group_Design;
			Metadata.Quality[IlluminationNormalDesiredMinimalValueProperty.Metadata] = Lux;
			Metadata.NumberFormat[IlluminationNormalDesiredMinimalValueProperty.Metadata] = "F1";
			PropertyDefinitions.Metadata.ToTextConverter[IlluminationNormalDesiredMinimalValueProperty.Metadata] = Helper.ValueToTextConverter;

			// Registered under the name IlluminationNormalDesiredValue; DesiredValueProperty below
			// returns it as the base class's general desired value.
			IlluminationNormalDesiredAverageValueProperty = DynamicProperty.Register<double>("IlluminationNormalDesiredValue", 0, true, null, true);
			Metadata.IsReadOnly[IlluminationNormalDesiredAverageValueProperty.Metadata] = false;
			Metadata.Name.SetValue(IlluminationNormalDesiredAverageValueProperty.Metadata, new ResourceValue<string>("DesiredValue"));
			Metadata.Group[IlluminationNormalDesiredAverageValueProperty.Metadata] = Properties.Resources.Group_Design;
			Metadata.Quality[IlluminationNormalDesiredAverageValueProperty.Metadata] = Lux;
			Metadata.NumberFormat[IlluminationNormalDesiredAverageValueProperty.Metadata] = "F1";
			PropertyDefinitions.Metadata.ToTextConverter[IlluminationNormalDesiredAverageValueProperty.Metadata] = Helper.ValueToTextConverter;

			IlluminationNormalMinValueProperty = DynamicProperty.RegisterInitilized<double>("IlluminationNormalMinValue", 0, true, new ResourceValue<string>("MinValue"), BuildingDesign.Helper.ComputationGroup, Lux);
			PropertyDefinitions.Metadata.ToTextConverter[IlluminationNormalMinValueProperty.Metadata] = Helper.ValueToTextConverter;

			IlluminationNormalMidValueProperty = DynamicProperty.RegisterInitilized<double>("IlluminationNormalMidValue", 0, true, new ResourceValue<string>("MainteinedIlluminance"), BuildingDesign.Helper.ComputationGroup, Lux);
			PropertyDefinitions.Metadata.ToTextConverter[IlluminationNormalMidValueProperty.Metadata] = Helper.ValueToTextConverter;

			IlluminationNormalMaxValueProperty = DynamicProperty.RegisterInitilized<double>("IlluminationNormalMaxValue", 0, true, new ResourceValue<string>("MaxValue"), BuildingDesign.Helper.ComputationGroup, Lux);
			PropertyDefinitions.Metadata.ToTextConverter[IlluminationNormalMaxValueProperty.Metadata] = Helper.ValueToTextConverter;

			IlluminationNormalMaintenanceFactorProperty = DynamicProperty.RegisterInitilized<double>("IlluminationNormalMaintenanceFactor", 0, true, new ResourceValue<string>("MaintenanceFactor"), BuildingDesign.Helper.ComputationGroup);
			Metadata.NumberFormat[IlluminationNormalMaintenanceFactorProperty.Metadata] = "F2";

			IlluminationNormalUniformityProperty = DynamicProperty.RegisterInitilized<double>("IlluminationNormalUniformity", 0, true, new ResourceValue<string>("Uniformity"), BuildingDesign.Helper.ComputationGroup);
			Metadata.NumberFormat[IlluminationNormalUniformityProperty.Metadata] = "F2";
			PropertyDefinitions.Metadata.ToTextConverter[IlluminationNormalUniformityProperty.Metadata] = Helper.ValueToTextConverter;
			// Desired uniformity is a unitless ratio; the editor steps it by 0.05 and applies the
			// helper's GreaterThanOrZeroToOneValidationRule.
			DesiredUniformityProperty = DynamicProperty.Register<double>("IlluminationNormalDesiredUniformity", 0, true, null, true);
			Metadata.IsReadOnlyValue[DesiredUniformityProperty.Metadata] = true;
			Metadata.IsReadOnlyValueAccess[DesiredUniformityProperty.Metadata] = false;
			Metadata.Name.SetValue(DesiredUniformityProperty.Metadata, new ResourceValue<string>("DesiredUniformity"));
			Metadata.Group[DesiredUniformityProperty.Metadata] = Properties.Resources.Group_Design;
			Metadata.StepChange[DesiredUniformityProperty.Metadata] = 0.05;
			LorsaRa.Common.WPF.Metadata.ValidationRule[DesiredUniformityProperty.Metadata] = BuildingDesign.Helper.GreaterThanOrZeroToOneValidationRule;
			Metadata.NumberFormat[DesiredUniformityProperty.Metadata] = "F2";
			PropertyDefinitions.Metadata.ToTextConverter[DesiredUniformityProperty.Metadata] = Helper.ValueToTextConverter;
		}


		protected IlluminationNormal(string id, Func<IEvaluationPoint, Vector3> getValue,
			Func<IEvaluationPoint, Vector3> getCleanValue = null)
			: base(id, getValue, getCleanValue)
		{
			// Starts at the E2 basis vector. It is assigned to the field, so no change
			// notification or NeedsUpdate flag is raised during construction.
			_normal = Point3D.E2;
		}

		public override string Name
		{
			get { return Properties.Resources.IlluminationNormal; }
		}

		public Point3D Normal
		{
			get { return _normal; }
			set
			{
				// SetValue is given both the new and the current value, but the callback stores
				// the normalized vector, so setting (0, 0, 2) keeps (0, 0, 1).
				SetValue(nameof(Normal), value, _normal, v =>
				{
					_normal = v.Normalized;
				}, false);
			}
		}

		public override DynamicProperty Property { get { return IlluminationNormalValueProperty; } }

		public override IEnumerable<IProperty> AvailableProperties
		{
			// Appends NormalProperty to whatever the base class exposes, so the normal can be
			// edited next to the inherited properties.
			get { return base.AvailableProperties.Concat(new[] { NormalProperty }); }
		}


		public override void Clear(IEvaluatedPointsGroup group, bool clearDesiredValue)
		{
			base.Clear(group, clearDesiredValue);
			// Desired uniformity is a user target, so it is removed only when the caller asks to
			// clear desired values; the base call clears the computed maintenance factor and
			// uniformity.
			if (clearDesiredValue)
			{
				group.DP.ClearValue(DesiredUniformityProperty);
			}
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			// Stored under the key "Normal", which Activator.FillProperties reads back.
			data.AddValueType(Normal, "Normal");
		}

		/// <summary>
		/// Each Add links a computed statistic, its desired target, the summary property it feeds
		/// and a comparison. The three targeted pairs use GreaterThanOrEqual, meaning the computed
		/// value is to be at least its target. Maximum has no target and is only carried to the
		/// summary.
		/// </summary>
		public static ValuesProvider CreateDefaultValuesProvider()
		{
			ValuesProvider valuesProvider = new ValuesProvider();
			valuesProvider.Add(IlluminationNormalMinValueProperty, IlluminationNormalDesiredMinimalValueProperty,
				SummaryItemMinimalValueProperty, ComparisonOperators.GreaterThanOrEqual);
			valuesProvider.Add(IlluminationNormalMidValueProperty, IlluminationNormalDesiredAverageValueProperty,
				SummaryItemAverageValueProperty, ComparisonOperators.GreaterThanOrEqual);
			valuesProvider.Add(IlluminationNormalMaxValueProperty, SummaryItemMaximalValueProperty);
			valuesProvider.Add(IlluminationNormalUniformityProperty, DesiredUniformityProperty,
				SummaryItemUniformityProperty, ComparisonOperators.GreaterThanOrEqual);
			return valuesProvider;
		}


		protected override DynamicProperty DesiredValueProperty
		{
			get { return IlluminationNormalDesiredAverageValueProperty; }
		}
		protected override DynamicProperty MinValueProperty
		{
			get { return IlluminationNormalMinValueProperty; }
		}
		protected override DynamicProperty MidValueProperty
		{
			get { return IlluminationNormalMidValueProperty; }
		}
		protected override DynamicProperty MaxValueProperty
		{
			get { return IlluminationNormalMaxValueProperty; }
		}
		protected override DynamicProperty MaintenanceFactorProperty
		{
			get { return IlluminationNormalMaintenanceFactorProperty; }
		}
		protected override DynamicProperty UniformityProperty
		{
			get { return IlluminationNormalUniformityProperty; }
		}
		protected override DynamicProperty DesiredSurroundingsValueProperty
		{
			// This quantity has no desired surroundings value.
			get { return null; }
		}


		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
			// A new normal changes the plane that every point is evaluated on, so stored results
			// are marked stale through NeedsUpdate.
			if (propertyName.Equals(nameof(Normal)))
			{
				NeedsUpdate = true;
			}
		}

		protected override IEvaluationPoint RadiosityEvaluationPoint(
			EvaluatedPoint point, IEvaluatedPointsGroup group, Point3D radiosityOffset)
		{
			// Transforming the zero vector as the line's origin gives the point's position in
			// global space, and the normal is turned with it. With no transformation, both stay
			// local. For a point translated to (1, 2, 3) without rotation, the evaluation plane
			// passes through (1, 2, 3) plus radiosityOffset and keeps the normal unchanged.
			var offset = Point3D.Zero;
			var direction = Normal;
			var transformation = point.GlobalTransformation;
			transformation?.TransformLine(ref offset, ref direction);
			return new PlanarEvaluationPoint(point, offset + radiosityOffset, direction);
		}


		public abstract class Activator : EvaluatedPointValue.Activator
		{
			public override void FillProperties(IDeserializationData data, object item)
			{
				// After the base fills its properties, the normal is written to the field
				// directly, so the setter's normalization and change handling do not run and the
				// value is used exactly as saved.
				base.FillProperties(data, item);
				(item as IlluminationNormal)._normal = (Point3D)data.GetPropertyValue("Normal");
			}
		}
	}
}
