/*
 * Defines the illuminance quantities a group of evaluated points can show, each mainly by the kind
 * of receiver it builds for the radiosity engine at every point. IlluminationNormal wraps the
 * shared horizontal illuminance and computes direct light, adding reflected light once the
 * radiosity has iterated. The other classes derive from VelnoraIlluminationValue and override
 * RadiosityEvaluationPoint to return a planar, spherical, hemispherical, cylindrical or
 * semicylindrical point placed with GetPointFrame. Each class has its own property set built from
 * a prefix, a factory method and a nested Activator; those with extra settings save them, and most
 * mark themselves for update when they change.
 */
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Report;
using Resx = BuildingDesign.Velnora.Properties.Resources;

namespace BuildingDesign.Velnora.EvaluatedPoints.ObservedValues
{
	/// <summary>
	/// Horizontal illuminance of the artificial light.
	/// </summary>
	public class IlluminationNormal : BuildingDesign.EvaluatedPoints.ObservedValues.IlluminationNormal
	{
		/// <summary>
		/// Passes its id and the two illumination getters to the shared base class.
		/// </summary>
		protected IlluminationNormal()
			: base("IlluminationNormal", GetIllumination, GetCleanIllumination)
		{
		}

		/// <summary>
		/// Unlike the other factories in this file, this one also sets the default values provider.
		/// </summary>
		public static IlluminationNormal CreateInitialized()
		{
			var value = new IlluminationNormal();
			value.ValuesProvider = CreateDefaultValuesProvider();
			return value;
		}

		/// <summary>
		/// Limited to computation types that VelnoraIlluminationValue.IsArtificial accepts.
		/// </summary>
		public override bool IsCompatible(Radiosity.ComputationTypeEnum computationType) => VelnoraIlluminationValue.IsArtificial(computationType);

		protected override void ComputeAction(IEvaluationPoint point, Radiosity radiosity, Radiosity.IntersectionsContext context)
		{
			point.UpdateDirectIllumination(radiosity, context);
			// Reflected light exists only after the radiosity has iterated at least once; before
			// that the point holds direct light alone.
			if (radiosity.Iterations > 0)
			{
				point.UpdateReflectedIllumination(radiosity, context);
			}
		}

		protected override IList<PropertyValuePair> DoGetReportData(IEvaluatedPointsGroup evaluatedPointsGroup)
		{
			// Formats the group's value of a property with that property's metadata and the
			// converter the UI uses.
			string Format(DynamicProperty p) => System.Convert.ToString(LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValueWithToTextConverter(evaluatedPointsGroup.DP[p], p.Metadata, evaluatedPointsGroup, null));
			// The report lists minimum, average and maximum on one lux line followed by the
			// uniformity, then the surface group data are appended.
			var result = new List<PropertyValuePair>
			{
				new PropertyValuePair("Emin/Em/Emax: ", $"{Format(MinValueProperty)}/{Format(MidValueProperty)}/{Format(MaxValueProperty)} lx"),
				new PropertyValuePair(BuildingDesign.Properties.Resources.Uniformity + ": ", Format(UniformityProperty))
			};
			BuildingDesign.Report.Helper.AddSurfaceGroupData(evaluatedPointsGroup, result);
			return result;
		}

		public new class Activator : BuildingDesign.EvaluatedPoints.ObservedValues.IlluminationNormal.Activator
		{
			public override object CreateObject(IDeserializationData data) => new IlluminationNormal();
		}
	}

	/// <summary>
	/// Illuminance on the plane that faces the camera position from each point.
	/// </summary>
	public class IlluminationCamera : VelnoraIlluminationValue
	{
		/// <summary>
		/// Property set built from the prefix IlluminationToCamera; the public fields below expose
		/// its members.
		/// </summary>
		private static readonly IlluminationValueProperties Properties = new IlluminationValueProperties("IlluminationToCamera", "IlluminationToCamera");
		public static readonly DynamicProperty IlluminationToCameraValueProperty = Properties.Value;
		public static readonly DynamicProperty IlluminationToCameraDesiredValueProperty = Properties.Desired;
		public static readonly DynamicProperty IlluminationToCameraMinValueProperty = Properties.Min;
		public static readonly DynamicProperty IlluminationToCameraMidValueProperty = Properties.Mid;
		public static readonly DynamicProperty IlluminationToCameraMaxValueProperty = Properties.Max;
		public static readonly DynamicProperty IlluminationToCameraUniformityProperty = Properties.Uniformity;
		public static readonly DynamicProperty IlluminationToCameraMaintenanceFactorProperty = Properties.MaintenanceFactor;
		/// <summary>
		/// Descriptor that adds CameraPosition to the available properties.
		/// </summary>
		public static readonly IProperty CameraPositionProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<IlluminationCamera>(nameof(CameraPosition), true, false, new ResourceValue<string>("CameraPosition"));

		private Vector3 _cameraPosition;

		protected IlluminationCamera() : base(nameof(IlluminationCamera), Properties)
		{
		}

		public static IlluminationCamera CreateInitialized() => new IlluminationCamera();

		public override string Name => Resx.IlluminationToCamera;

		/// <summary>
		/// The camera position in the space of the group.
		/// </summary>
		public Vector3 CameraPosition
		{
			get => _cameraPosition;
			set => SetValue(nameof(CameraPosition), _cameraPosition != value, value, ref _cameraPosition);
		}

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[] { CameraPositionProperty });

		protected override IEvaluationPoint RadiosityEvaluationPoint(EvaluatedPoint point, IEvaluatedPointsGroup group, Vector3 radiosityOffset)
		{
			// The camera is moved by the group's global transformation and then by the radiosity
			// offset so it lies in the same space as the point's position.
			var camera = _cameraPosition;
			group.GlobalTransformation?.TransformPoint(ref camera);
			var direction = Vector3.Zero;
			// Only the position is used here; the zero direction passed in is not used afterwards.
			GetPointFrame(point, radiosityOffset, ref direction, out Vector3 position);
			// The plane faces the camera: its normal is the unit vector from the point to the
			// camera.
			return new PlanarEvaluationPoint(point, position, (camera + radiosityOffset - position).Normalized);
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
			// Moving the camera changes every point's plane, so the stored results must be
			// recomputed.
			if (propertyName == nameof(CameraPosition))
				NeedsUpdate = true;
		}

		/// <summary>
		/// Saves the camera position in the group's space, before any transformation.
		/// </summary>
		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddValueType(_cameraPosition, nameof(CameraPosition));
		}

		public new class Activator : VelnoraIlluminationValue.Activator
		{
			public override object CreateObject(IDeserializationData data) => new IlluminationCamera();

			public override void FillProperties(IDeserializationData data, object item)
			{
				// After the base restore the field is written directly, skipping the setter and
				// DoOnPropertyChanged; a missing value leaves the camera at the origin.
				base.FillProperties(data, item);
				((IlluminationCamera)item)._cameraPosition = data.GetPropertyValue(nameof(CameraPosition), Vector3.Zero);
			}
		}
	}

	/// <summary>
	/// Mean illuminance on a small sphere at each point (spherical illuminance).
	/// </summary>
	public class IlluminationSpheric : VelnoraIlluminationValue
	{
		/// <summary>
		/// Property set built from the prefix IlluminationSphere; the public fields expose its
		/// members.
		/// </summary>
		private static readonly IlluminationValueProperties Properties = new IlluminationValueProperties("IlluminationSphere", "IlluminationSpheric");
		public static readonly DynamicProperty IlluminationSphereValueProperty = Properties.Value;
		public static readonly DynamicProperty IlluminationSphereDesiredValueProperty = Properties.Desired;
		public static readonly DynamicProperty IlluminationSphereMinValueProperty = Properties.Min;
		public static readonly DynamicProperty IlluminationSphereMidValueProperty = Properties.Mid;
		public static readonly DynamicProperty IlluminationSphereMaxValueProperty = Properties.Max;
		public static readonly DynamicProperty IlluminationSphereUniformityProperty = Properties.Uniformity;
		public static readonly DynamicProperty IlluminationSphereMaintenanceFactorProperty = Properties.MaintenanceFactor;

		protected IlluminationSpheric() : base(nameof(IlluminationSpheric), Properties)
		{
		}

		public static IlluminationSpheric CreateInitialized() => new IlluminationSpheric();

		public override string Name => Resx.IlluminationSpheric;

		protected override IEvaluationPoint RadiosityEvaluationPoint(EvaluatedPoint point, IEvaluatedPointsGroup group, Vector3 radiosityOffset)
		{
			var direction = Vector3.Zero;
			// A sphere has no orientation, so only the position is taken from GetPointFrame.
			GetPointFrame(point, radiosityOffset, ref direction, out Vector3 position);
			return new SphericEvaluationPoint(point, position);
		}

		public new class Activator : VelnoraIlluminationValue.Activator
		{
			public override object CreateObject(IDeserializationData data) => new IlluminationSpheric();
		}
	}

	/// <summary>
	/// Illuminance on a small hemisphere facing up at each point (hemispherical illuminance).
	/// </summary>
	public class IlluminationHemispheric : VelnoraIlluminationValue
	{
		private static readonly IlluminationValueProperties Properties = new IlluminationValueProperties("IlluminationHemisphere", "IlluminationHemispheric");
		public static readonly DynamicProperty IlluminationSphereDesiredValueProperty = Properties.Desired;

		protected IlluminationHemispheric() : base(nameof(IlluminationHemispheric), Properties)
		{
		}

		public static IlluminationHemispheric CreateInitialized() => new IlluminationHemispheric();

		public override string Name => Resx.IlluminationHemispheric;

		protected override IEvaluationPoint RadiosityEvaluationPoint(EvaluatedPoint point, IEvaluatedPointsGroup group, Vector3 radiosityOffset)
		{
			// The hemisphere's normal starts as E2 and goes through GetPointFrame together with
			// the position.
			var normal = Vector3.E2;
			GetPointFrame(point, radiosityOffset, ref normal, out Vector3 position);
			return new HemisphericEvaluationPoint(point, position, normal);
		}

		public new class Activator : VelnoraIlluminationValue.Activator
		{
			public override object CreateObject(IDeserializationData data) => new IlluminationHemispheric();
		}
	}

	/// <summary>
	/// Mean illuminance on a small vertical cylinder at each point (cylindrical illuminance).
	/// </summary>
	public class IlluminationCylindric : VelnoraIlluminationValue
	{
		private static readonly IlluminationValueProperties Properties = new IlluminationValueProperties("IlluminationCylinder", "IlluminationCylindric");
		public static readonly DynamicProperty IlluminationCylinderValueProperty = Properties.Value;
		public static readonly DynamicProperty IlluminationCylinderDesiredValueProperty = Properties.Desired;
		public static readonly DynamicProperty IlluminationCylinderMinValueProperty = Properties.Min;
		public static readonly DynamicProperty IlluminationCylinderMidValueProperty = Properties.Mid;
		public static readonly DynamicProperty IlluminationCylinderMaxValueProperty = Properties.Max;
		public static readonly DynamicProperty IlluminationCylinderUniformityProperty = Properties.Uniformity;
		public static readonly DynamicProperty IlluminationCylinderMaintenanceFactorProperty = Properties.MaintenanceFactor;
		public static readonly IProperty AxisDirectionProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<IlluminationCylindric>(nameof(AxisDirection), true, false, new ResourceValue<string>("AxisDirection"));

		/// <summary>
		/// Default axis E2; the activator falls back to the same vector when none was stored.
		/// </summary>
		private Vector3 _axisDirection = Vector3.E2;

		protected IlluminationCylindric() : base(nameof(IlluminationCylindric), Properties)
		{
		}

		public static IlluminationCylindric CreateInitialized() => new IlluminationCylindric();

		public override string Name => Resx.IlluminationCylindric;

		/// <summary>
		/// The axis of the cylinder, vertical by default.
		/// </summary>
		public Vector3 AxisDirection
		{
			get => _axisDirection;
			set => SetValue(nameof(AxisDirection), _axisDirection != value, value, ref _axisDirection);
		}

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[] { AxisDirectionProperty });

		protected override IEvaluationPoint RadiosityEvaluationPoint(EvaluatedPoint point, IEvaluatedPointsGroup group, Vector3 radiosityOffset)
		{
			var axis = _axisDirection;
			// The axis is handed to GetPointFrame by reference and used as it comes back.
			GetPointFrame(point, radiosityOffset, ref axis, out Vector3 position);
			return new CylindricEvaluationPoint(point, position, axis);
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
			// A new axis changes every receiver, so results are marked for recomputation.
			if (propertyName == nameof(AxisDirection))
				NeedsUpdate = true;
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddValueType(_axisDirection, nameof(AxisDirection));
		}

		public new class Activator : VelnoraIlluminationValue.Activator
		{
			public override object CreateObject(IDeserializationData data) => new IlluminationCylindric();

			public override void FillProperties(IDeserializationData data, object item)
			{
				// Writes the axis field directly after the base restore, bypassing the setter.
				base.FillProperties(data, item);
				((IlluminationCylindric)item)._axisDirection = data.GetPropertyValue(nameof(AxisDirection), Vector3.E2);
			}
		}
	}

	/// <summary>
	/// Illuminance on a small vertical half cylinder facing along the group's depth direction at
	/// each point (semicylindrical illuminance, as the pedestrian classes ask for it).
	/// </summary>
	public class IlluminationSemicylindric : VelnoraIlluminationValue
	{
		/// <summary>
		/// Property set built from the prefix IlluminationSemicylinder.
		/// </summary>
		private static readonly IlluminationValueProperties Properties = new IlluminationValueProperties("IlluminationSemicylinder", "IlluminationSemicylindric");
		public static readonly DynamicProperty IlluminationSemicylinderValueProperty = Properties.Value;

		protected IlluminationSemicylindric() : base(nameof(IlluminationSemicylindric), Properties)
		{
		}

		public static IlluminationSemicylindric CreateInitialized() => new IlluminationSemicylindric();

		public override string Name => Resx.IlluminationSemicylindric;

		protected override IEvaluationPoint RadiosityEvaluationPoint(EvaluatedPoint point, IEvaluatedPointsGroup group, Vector3 radiosityOffset)
		{
			// Axis E2 and front -E3 define the half cylinder; the front follows the point's own
			// global transformation, while the axis goes through GetPointFrame.
			var axis = Vector3.E2;
			var front = Vector3.E3Negated;
			// A point without a transformation keeps -E3 as its front.
			point.GlobalTransformation?.TransformVector(ref front);
			GetPointFrame(point, radiosityOffset, ref axis, out Vector3 position);
			return new SemicylindricEvaluationPoint(point, position, axis, front);
		}

		public new class Activator : VelnoraIlluminationValue.Activator
		{
			public override object CreateObject(IDeserializationData data) => new IlluminationSemicylindric();
		}
	}

	/// <summary>
	/// Illuminance on the vertical plane facing <see cref="Direction"/> at each point.
	/// </summary>
	public class IlluminationVertical : VelnoraIlluminationValue
	{
		/// <summary>
		/// Property set built from the prefix IlluminationVertical; CrosswalkIlluminationVertical
		/// passes its own set through the second constructor.
		/// </summary>
		private static readonly IlluminationValueProperties Properties = new IlluminationValueProperties("IlluminationVertical", "IlluminationVertical");
		public static readonly DynamicProperty IlluminationVerticalValueProperty = Properties.Value;

		/// <summary>
		/// Default facing direction -E3, also the fallback of the activator.
		/// </summary>
		private Vector3 _direction = Vector3.E3Negated;

		protected IlluminationVertical() : this(nameof(IlluminationVertical), Properties)
		{
		}

		/// <summary>
		/// Lets derived values reuse the vertical receiver under their own id and property set.
		/// </summary>
		protected IlluminationVertical(string id, IlluminationValueProperties properties) : base(id, properties)
		{
		}

		public static IlluminationVertical CreateInitialized() => new IlluminationVertical();

		public override string Name => Resx.IlluminationVertical;

		/// <summary>
		/// The horizontal direction the plane faces, in the space of the group.
		/// </summary>
		public Vector3 Direction
		{
			get => _direction;
			set => SetValue(nameof(Direction), _direction != value, value, ref _direction);
		}

		protected override IEvaluationPoint RadiosityEvaluationPoint(EvaluatedPoint point, IEvaluatedPointsGroup group, Vector3 radiosityOffset)
		{
			// The stored direction goes through GetPointFrame with the position and becomes the
			// plane normal.
			var normal = _direction;
			GetPointFrame(point, radiosityOffset, ref normal, out Vector3 position);
			return new PlanarEvaluationPoint(point, position, normal);
		}

		/// <summary>
		/// Saves the facing direction after the base data.
		/// </summary>
		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddValueType(_direction, nameof(Direction));
		}

		public new class Activator : VelnoraIlluminationValue.Activator
		{
			public override object CreateObject(IDeserializationData data) => new IlluminationVertical();

			public override void FillProperties(IDeserializationData data, object item)
			{
				// Writes the direction field directly after the base restore; a missing value
				// gives -E3.
				base.FillProperties(data, item);
				((IlluminationVertical)item)._direction = data.GetPropertyValue(nameof(Direction), Vector3.E3Negated);
			}
		}
	}

	/// <summary>
	/// Vertical illuminance on a crosswalk, facing the drivers; its average must stay under the
	/// maximal average the crosswalk class gives.
	/// </summary>
	public class CrosswalkIlluminationVertical : IlluminationVertical
	{
		/// <summary>
		/// Own property set with the prefix CrosswalkIlluminationVertical, so crosswalk values are
		/// kept apart from the plain vertical ones.
		/// </summary>
		private static readonly IlluminationValueProperties Properties = new IlluminationValueProperties("CrosswalkIlluminationVertical", "IlluminationVertical");
		/// <summary>
		/// The desired-value property of that set serves as the maximal average.
		/// </summary>
		public static readonly DynamicProperty CrosswalkIlluminationVerticalMaximalAverageValueProperty = Properties.Desired;

		protected CrosswalkIlluminationVertical() : base(nameof(CrosswalkIlluminationVertical), Properties)
		{
		}

		public new static CrosswalkIlluminationVertical CreateInitialized() => new CrosswalkIlluminationVertical();

		/// <summary>
		/// Inherits the restore of Direction from IlluminationVertical.Activator and only changes
		/// the created type.
		/// </summary>
		public new class Activator : IlluminationVertical.Activator
		{
			public override object CreateObject(IDeserializationData data) => new CrosswalkIlluminationVertical();
		}
	}

	/// <summary>
	/// Horizontal illuminance of the emergency lighting on the floor of an open area (anti-panic):
	/// uniformity is the ratio of the maximal to the minimal value.
	/// </summary>
	public class AntiPanicIllumination : VelnoraIlluminationValue
	{
		/// <summary>
		/// Property set built from the prefix AntiPanicIllumination.
		/// </summary>
		private static readonly IlluminationValueProperties Properties = new IlluminationValueProperties("AntiPanicIllumination", "AntiPanicIllumination");
		public static readonly DynamicProperty AntiPanicIlluminationDesiredValueProperty = Properties.Desired;

		protected AntiPanicIllumination() : base(nameof(AntiPanicIllumination), Properties)
		{
		}

		public static AntiPanicIllumination CreateInitialized() => new AntiPanicIllumination();

		public override string Name => Resx.AntiPanicIllumination;

		/// <summary>
		/// Default desired value 0.5 for every group.
		/// </summary>
		public override double GetDefaultDesiredValue(IEvaluatedPointsGroup group) => 0.5;

		/// <summary>
		/// Uniformity is max over min here, so larger means less even. Example: min 0.5 and max 10
		/// give 20; a minimum of 0 or less gives 0 instead of dividing by zero.
		/// </summary>
		protected override double ComputeUniformity(double minValue, double medValue, double maxValue) => minValue > 0 ? maxValue / minValue : 0;

		/// <summary>
		/// A horizontal plane facing E2 at each point.
		/// </summary>
		protected override IEvaluationPoint RadiosityEvaluationPoint(EvaluatedPoint point, IEvaluatedPointsGroup group, Vector3 radiosityOffset)
		{
			var normal = Vector3.E2;
			GetPointFrame(point, radiosityOffset, ref normal, out Vector3 position);
			return new PlanarEvaluationPoint(point, position, normal);
		}

		public new class Activator : VelnoraIlluminationValue.Activator
		{
			public override object CreateObject(IDeserializationData data) => new AntiPanicIllumination();
		}
	}

	/// <summary>
	/// Horizontal illuminance of the emergency lighting on an escape route: the points on the
	/// route axis are held to the axis value, the others to the border value.
	/// </summary>
	public class EscapeRouteIllumination : VelnoraIlluminationValue
	{
		/// <summary>
		/// Property set built from the prefix RouteAxisIllumination.
		/// </summary>
		private static readonly IlluminationValueProperties Properties = new IlluminationValueProperties("RouteAxisIllumination", "RouteAxisIllumination");
		public static readonly DynamicProperty RouteAxisIlluminationDesiredValueProperty = Properties.Desired;

		protected EscapeRouteIllumination() : base(nameof(EscapeRouteIllumination), Properties)
		{
		}

		public static EscapeRouteIllumination CreateInitialized() => new EscapeRouteIllumination();

		public override string Name => Resx.RouteAxisIllumination;

		/// <summary>
		/// Default desired value 1.0 for every group.
		/// </summary>
		public override double GetDefaultDesiredValue(IEvaluatedPointsGroup group) => 1.0;

		/// <summary>
		/// Same max over min uniformity as AntiPanicIllumination, with 0 when the minimum is not
		/// positive.
		/// </summary>
		protected override double ComputeUniformity(double minValue, double medValue, double maxValue) => minValue > 0 ? maxValue / minValue : 0;

		/// <summary>
		/// As in AntiPanicIllumination, the receiver is a horizontal plane facing E2.
		/// </summary>
		protected override IEvaluationPoint RadiosityEvaluationPoint(EvaluatedPoint point, IEvaluatedPointsGroup group, Vector3 radiosityOffset)
		{
			var normal = Vector3.E2;
			GetPointFrame(point, radiosityOffset, ref normal, out Vector3 position);
			return new PlanarEvaluationPoint(point, position, normal);
		}

		public new class Activator : VelnoraIlluminationValue.Activator
		{
			public override object CreateObject(IDeserializationData data) => new EscapeRouteIllumination();
		}
	}
}
