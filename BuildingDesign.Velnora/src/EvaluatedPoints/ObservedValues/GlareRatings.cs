/*
 * Computes glare ratings at the enabled points of a group under artificial lighting and stores
 * them on the points. GlareRatingBase owns the viewing directions and builds the radiosity
 * computation. It runs ComputeRating for each direction of each point through the radiosity
 * engine, then writes each point's GlareRatingValue and the group's minimum, average and maximum
 * once the run completes. UGR, UGR_NV361 and GR supply ComputeRating, using shared helpers that
 * list unobstructed luminaires, project luminous areas and measure background illuminance.
 * Changing a direction setting marks the rating for update, and nested Activator classes rebuild
 * serialized instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Computations;
using LorsaRa.Common.PropertyDefinitions;
using PropertyDefinitionsHelper = LorsaRa.Common.PropertyDefinitions.Helper;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using Resx = BuildingDesign.Velnora.Properties.Resources;

namespace BuildingDesign.Velnora.EvaluatedPoints.ObservedValues
{
	/// <summary>
	/// The glare ratings of one point: one for each viewing direction, keyed by the horizontal
	/// angle (X1) and the angle below the horizon (X2) of the direction.
	/// </summary>
	public class GlareRatingValue : ISerializable, IComparable
	{
		/// <summary>
		/// Keeps the given dictionary as is; Compute builds one entry per viewing direction, and
		/// the activator passes an empty dictionary when none was stored.
		/// </summary>
		public GlareRatingValue(IDictionary<Vector2, double> values)
		{
			Values = values;
		}

		public IDictionary<Vector2, double> Values { get; }

		/// <summary>
		/// The rating of the point: the worst of its directions.
		/// </summary>
		public double Value => Values.Count == 0 ? double.NaN : Values.Values.Max();

		public int CompareTo(object obj) => Value.CompareTo((obj as GlareRatingValue)?.Value ?? Convert.ToDouble(obj));

		/// <summary>
		/// Shows the worst rating with one decimal; an empty rating prints the NaN symbol.
		/// </summary>
		public override string ToString() => Value.ToString("F1");

		public void Serialize(ISerializationData data)
		{
			// Only the direction-to-rating map is stored; Value is recomputed from it after
			// loading.
			data.AddDictionary(Values, nameof(Values));
		}

		/// <summary>
		/// Builds the whole object in CreateObject from the stored map, so there is no second fill
		/// pass and FillProperties is not supported.
		/// </summary>
		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			/// <summary>
			/// A missing map becomes an empty dictionary, giving a rating whose Value is NaN rather
			/// than a null Values.
			/// </summary>
			public object CreateObject(IDeserializationData data) => new GlareRatingValue(data.GetPropertyValue<IDictionary<Vector2, double>>(nameof(Values)) ?? new Dictionary<Vector2, double>());

			public void FillProperties(IDeserializationData data, object item) => throw new NotSupportedException();
		}
	}

	/// <summary>
	/// A glare rating computed at the points of a group for <see cref="DirectionCount"/> viewing
	/// directions spread evenly around the point from <see cref="InitialAngle"/>, each
	/// <see cref="PlaneAngle"/> below the horizon. The value of a point is its worst direction.
	/// </summary>
	public abstract class GlareRatingBase : EvaluatedPointValue
	{
		/// <summary>
		/// Property descriptors for the three direction settings; AvailableProperties appends them
		/// to the base list.
		/// </summary>
		public static readonly IProperty DirectionCountProperty = PropertyDefinitionsHelper.PropertyOf<GlareRatingBase>(nameof(DirectionCount), true, false, new ResourceValue<string>("UGRDirectionCount"));
		public static readonly IProperty PlaneAngleProperty = PropertyDefinitionsHelper.PropertyOf<GlareRatingBase>(nameof(PlaneAngle), true, false, new ResourceValue<string>("UGRPlaneAngle"));
		public static readonly IProperty InitialAngleProperty = PropertyDefinitionsHelper.PropertyOf<GlareRatingBase>(nameof(InitialAngle), true, false, new ResourceValue<string>("UGRInitialAngle"));

		/// <summary>
		/// Direction settings read by Directions at compute time; a change through any of their
		/// setters sets NeedsUpdate via DoOnPropertyChanged.
		/// </summary>
		private int _directionCount;
		private double _planeAngle;
		private double _initialAngle;

		/// <summary>
		/// Direction count and plane angle start from the application settings; the initial angle
		/// is left at 0, so the first direction has X1 = 0 and looks along E1 when level.
		/// </summary>
		protected GlareRatingBase(string id)
			: base(id)
		{
			_directionCount = ApplicationSettings.Instance.GetValue<int>((DynamicProperty)Helper.GR_DirectionsCountProperty);
			_planeAngle = ApplicationSettings.Instance.GetValue<double>((DynamicProperty)Helper.GR_PlaneAngleProperty);
		}

		public int DirectionCount
		{
			get => _directionCount;
			set => SetValue(nameof(DirectionCount), _directionCount != value, value, ref _directionCount);
		}

		/// <summary>
		/// The angle of the viewing directions below the horizon, in radians.
		/// </summary>
		public double PlaneAngle
		{
			get => _planeAngle;
			set => SetValue(nameof(PlaneAngle), _planeAngle != value, value, ref _planeAngle);
		}

		/// <summary>
		/// The horizontal angle of the first viewing direction, in radians.
		/// </summary>
		public double InitialAngle
		{
			get => _initialAngle;
			set => SetValue(nameof(InitialAngle), _initialAngle != value, value, ref _initialAngle);
		}

		/// <summary>
		/// The same default iso levels serve every rating derived from this class unless it
		/// overrides them.
		/// </summary>
		public override double[] DefaultIsoValues => new double[] { 10, 13, 16, 19, 22, 25, 28, 30, 35, 40, 45, 50, 55, 60 };

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[] { DirectionCountProperty, PlaneAngleProperty, InitialAngleProperty });

		/// <summary>
		/// Glare is computed only for computation types that VelnoraIlluminationValue.IsArtificial
		/// accepts; Compute returns an empty result for any other.
		/// </summary>
		public override bool IsCompatible(Radiosity.ComputationTypeEnum computationType) => VelnoraIlluminationValue.IsArtificial(computationType);

		/// <summary>
		/// The viewing directions as (horizontal angle, angle below the horizon).
		/// </summary>
		public IEnumerable<Vector2> Directions
		{
			get
			{
				// A count of zero or less still yields one direction, so every computed point gets
				// at least one rating and its Value is not NaN.
				int count = Math.Max(1, _directionCount);
				// Directions are spaced 2π/count apart from the initial angle, all at the same
				// plane angle: with 4 directions and initial angle 0, X1 runs 0, π/2, π, 3π/2.
				for (int i = 0; i < count; i++)
					yield return new Vector2(_initialAngle + i * 2 * Math.PI / count, _planeAngle);
			}
		}

		/// <summary>
		/// The unit vector of a viewing direction: the horizontal angle turns from E1 towards -E3.
		/// </summary>
		public static Vector3 ViewVector(Vector2 angles) => new Vector3(Math.Cos(angles.X1) * Math.Cos(angles.X2), -Math.Sin(angles.X2), -Math.Sin(angles.X1) * Math.Cos(angles.X2));

		/// <summary>
		/// Gives the rating of one point for one viewing direction; position is already in
		/// radiosity space, including the radiosity offset.
		/// </summary>
		protected abstract double ComputeRating(Radiosity radiosity, Radiosity.IntersectionsContext context, ISceneNode<Vector3> point, Vector3 position, Vector2 direction);

		public override IComputation CreateComputation(IEvaluatedPointsGroup group, Radiosity radiosity)
		{
			// Clears the stored values before anything else, so the clearing happens even when no
			// computation is returned.
			Clear(group, false);
			if (radiosity == null || !radiosity.IsValid)
				return null;
			var computation = new EvaluatedPointsComputation(radiosity, this, group, 0);
			// UpdateCompleted writes the results back once the computation finishes; it receives
			// the tuple returned by Compute.
			computation.ComputationCompleted += UpdateCompleted;
			return computation;
		}

		public sealed override ComputationResult Compute(Computation computation)
		{
			var data = (EvaluatedPointsComputation)computation;
			var radiosity = data.Radiosity;
			var group = data.EvaluatedPointsGroup;
			// Returning a null result makes UpdateCompleted skip writing values.
			if (!IsCompatible(radiosity.ComputationType))
				return new ComputationResult(true, null);

			// Disabled points are left out and keep whatever value they had; results, points and
			// the indices carried by IndexedPoint all follow this filtered list.
			var points = group.EvaluatedPoints.Where(p => p.IsEnabled).ToList();
			var results = new GlareRatingValue[points.Count];
			var directions = Directions.ToArray();
			// One progress step per enabled point.
			computation.State.StepsTotal = points.Count;
			// Each point is wrapped with its list index so the callback can put its rating into
			// the matching slot of results whatever order the points are handled in.
			var evaluationPoints = points.Select((p, i) => (IEvaluationPoint)new IndexedPoint(p, i)).ToList();
			bool completed = radiosity.ComputePoints(evaluationPoints, computation.State, (ep, r, context) =>
			{
				var indexed = (IndexedPoint)ep;
				// The position is the node origin taken through its global transformation, then
				// shifted by the radiosity offset; a node without a transformation stays at the
				// origin before the shift.
				var position = Vector3.Zero;
				indexed.Node.GlobalTransformation?.TransformPoint(ref position);
				position += r.Offset;
				var values = new Dictionary<Vector2, double>();
				// One rating per direction, keyed by the same (X1, X2) vector that Directions
				// produced.
				foreach (var direction in directions)
					values[direction] = ComputeRating(r, context, indexed.Node, position, direction);
				results[indexed.Index] = new GlareRatingValue(values);
			});
			// A computation that did not finish yields a null result, so no partial ratings are
			// written.
			if (!completed)
				return new ComputationResult(true, null);
			// The group, the enabled points and their ratings travel together so UpdateCompleted
			// can match them by index.
			return new ComputationResult(true, Tuple.Create(group, points, results));
		}

		protected override void UpdateCompleted(object sender, ComputationCompletedEventArgs eventArgs)
		{
			// Writes only for an uncancelled run whose result has the tuple shape Compute returns
			// and holds at least one point; otherwise this method leaves the values and
			// NeedsUpdate alone.
			if (!eventArgs.Canceled && eventArgs.Result is Tuple<IEvaluatedPointsGroup, List<EvaluatedPoint>, GlareRatingValue[]> result && result.Item2.Count > 0)
			{
				var group = result.Item1;
				// Point i receives rating i, the same pairing Compute built from the filtered
				// list.
				for (int i = 0; i < result.Item2.Count; i++)
					result.Item2[i].DP.SetValueFast(Property, result.Item3[i]);
				// Group statistics use each point's worst direction; NaN ratings are left out, and
				// when none remain the previous minimum, average and maximum are not replaced.
				var values = result.Item3.Select(v => v.Value).Where(v => !double.IsNaN(v)).ToArray();
				if (values.Length > 0)
				{
					SetMinValue(group, values.Min());
					SetMidValue(group, values.Average());
					SetMaxValue(group, values.Max());
				}
				(group as DynamicProperties)?.NotifyAvailablePropertiesChanged();
				// Cleared only after a successful write, so a cancelled or failed run leaves the
				// rating marked for update.
				NeedsUpdate = false;
			}
			// The base handler runs in every case, after the values have been written.
			base.UpdateCompleted(sender, eventArgs);
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
			// Any change to the direction settings invalidates the stored ratings.
			if (propertyName is nameof(DirectionCount) or nameof(PlaneAngle) or nameof(InitialAngle))
				NeedsUpdate = true;
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			// Saves the direction settings after the base data; the activators read them back
			// under the same names.
			data.AddValueType(_directionCount, nameof(DirectionCount));
			data.AddValueType(_planeAngle, nameof(PlaneAngle));
			data.AddValueType(_initialAngle, nameof(InitialAngle));
		}

		/// <summary>
		/// The luminaires that light <paramref name="position"/> unobstructed, with the direction
		/// from each to the position and the intensity it sends there.
		/// </summary>
		protected static IEnumerable<(LuminescentGeometry Light, Vector3 Direction, double Distance, double Intensity)> VisibleLights(Radiosity radiosity, Vector3 position)
		{
			// Each luminaire is tested on its own; the results follow the order of
			// radiosity.LuminescentGeometries.
			foreach (var light in radiosity.LuminescentGeometries)
			{
				var lightPosition = (Vector3)light.Position;
				var direction = position - lightPosition;
				double distance = direction.Norm;
				// A luminaire sitting at the position has no defined direction and is skipped
				// before the division below.
				if (distance < 1e-6)
					continue;
				direction /= distance;
				var transmit = Vector3F.Zero;
				// The ray from the luminaire towards the position is traced; an opaque node on it
				// hides the luminaire, while any other result keeps it.
				if (radiosity.TransmitRatio(light.Position, (Vector3F)position, (Vector3F)direction, ref transmit) == Radiosity.IntersectedNodesResult.OpaqueNodesIntersected)
					continue;
				// Intensity is the luminaire's clean intensity towards the position scaled by its
				// reduction factor; only positive values are returned.
				double intensity = light.CleanLuminousIntensity(direction) * light.ReductionFactor;
				if (intensity > 0)
					yield return (light, direction, distance, intensity);
			}
		}

		/// <summary>
		/// The luminous area of <paramref name="light"/> seen from the direction opposite to
		/// <paramref name="direction"/>.
		/// </summary>
		protected static double ProjectedArea(LuminescentGeometry light, Vector3 direction, double distance)
		{
			// The luminaire's surface is split into elements for the squared distance, each with
			// an area and a normal.
			var surface = light.SurfaceElements(distance * distance);
			double area = 0;
			// Each element counts with its area times the cosine between its normal and direction,
			// clamped at 0: 0.2 m² at cosine 0.5 plus 0.1 m² facing away gives 0.1 m².
			for (int i = 0; i < surface.Areas.Length; i++)
				area += surface.Areas[i] * Math.Max(0, surface.GetNormal(i).DotProduct((Vector3F)direction));
			return area;
		}

		/// <summary>
		/// Indirect illuminance on the eye looking in <paramref name="view"/>.
		/// </summary>
		protected static double BackgroundIlluminance(Radiosity radiosity, Radiosity.IntersectionsContext context, ISceneNode<Vector3> point, Vector3 position, Vector3 view)
		{
			// A planar point at the eye with its normal along the view collects only reflected
			// light, so luminaires seen directly stay out of the background.
			var eye = new PlanarEvaluationPoint(point, position, view);
			eye.UpdateReflectedIllumination(radiosity, context);
			// The result is the mean of the three components of the reflected illumination; UGR
			// divides it by π to get the background luminance.
			return ((Vector3)eye.ReflectedIllumination).SumComponent() / 3;
		}

		/// <summary>
		/// Spherical evaluation point that also carries the index of its point in the list Compute
		/// built.
		/// </summary>
		private sealed class IndexedPoint : SphericEvaluationPoint
		{
			public IndexedPoint(EvaluatedPoint point, int index) : base(point, Vector3.Zero)
			{
				Index = index;
			}

			public int Index { get; }
		}
	}

	/// <summary>
	/// Unified glare rating (CIE 117): UGR = 8 log10(0.25 / Lb * sum(L² ω / p²)) of the
	/// luminaires seen from the point.
	/// </summary>
	public class UGR : GlareRatingBase
	{
		/// <summary>
		/// The five properties of this rating, filled by RegisterProperties with the prefix
		/// UgrFactor in the static constructor.
		/// </summary>
		public static readonly DynamicProperty UgrFactorProperty;
		public static readonly DynamicProperty UgrFactorDesiredValueProperty;
		public static readonly DynamicProperty UgrFactorMinProperty;
		public static readonly DynamicProperty UgrFactorMidProperty;
		public static readonly DynamicProperty UgrFactorMaxProperty;

		/// <summary>
		/// One shared provider gives the position index for every UGR instance.
		/// </summary>
		private static readonly IPositionIndexProvider PositionIndexProvider = new PositionIndexProvider();

		static UGR()
		{
			RegisterProperties("UgrFactor", out UgrFactorProperty, out UgrFactorDesiredValueProperty, out UgrFactorMinProperty, out UgrFactorMidProperty, out UgrFactorMaxProperty);
		}

		/// <summary>
		/// Registers the value, desired, minimum, average and maximum properties under one prefix;
		/// UGR_NV361 and GR call it with their own prefixes so each rating keeps separate
		/// properties.
		/// </summary>
		internal static void RegisterProperties(string prefix, out DynamicProperty value, out DynamicProperty desired, out DynamicProperty min, out DynamicProperty mid, out DynamicProperty max)
		{
			value = DynamicProperty.RegisterInitilized<object>(prefix, null, true, new ResourceValue<string>(prefix), BuildingDesign.Helper.ComputationGroup);
			desired = DynamicProperty.Register<double>(prefix + "DesiredValue", 0, true, null, true);
			// The desired value is made editable, named, placed in the design group and shown with
			// one decimal, unlike the computed properties registered in the computation group.
			Metadata.IsReadOnly[desired.Metadata] = false;
			Metadata.Name.SetValue(desired.Metadata, new ResourceValue<string>("DesiredValue"));
			Metadata.Group[desired.Metadata] = BuildingDesign.Properties.Resources.Group_Design;
			Metadata.NumberFormat[desired.Metadata] = "F1";
			min = DynamicProperty.RegisterInitilized<double>(prefix + "Min", 0, true, new ResourceValue<string>("MinValue"), BuildingDesign.Helper.ComputationGroup, null, "F1");
			mid = DynamicProperty.RegisterInitilized<double>(prefix + "Mid", 0, true, new ResourceValue<string>("Average"), BuildingDesign.Helper.ComputationGroup, null, "F1");
			max = DynamicProperty.RegisterInitilized<double>(prefix + "Max", 0, true, new ResourceValue<string>("MaxValue"), BuildingDesign.Helper.ComputationGroup, null, "F1");
		}

		protected UGR() : this(nameof(UGR))
		{
		}

		protected UGR(string id) : base(id)
		{
		}

		/// <summary>
		/// Creates a UGR with the default id and the direction settings from the application
		/// settings.
		/// </summary>
		public static UGR CreateInitialized() => new UGR();

		public override string Name => Resx.UgrFactor;

		public override DynamicProperty Property => UgrFactorProperty;
		protected override DynamicProperty DesiredValueProperty => UgrFactorDesiredValueProperty;
		protected override DynamicProperty MinValueProperty => UgrFactorMinProperty;
		protected override DynamicProperty MidValueProperty => UgrFactorMidProperty;
		protected override DynamicProperty MaxValueProperty => UgrFactorMaxProperty;

		/// <summary>
		/// Default target: a rating of 19 for every group.
		/// </summary>
		public override double GetDefaultDesiredValue(IEvaluatedPointsGroup group) => 19;

		/// <summary>
		/// The angle below the horizon is negated before it reaches the provider, which receives
		/// -X2 as its second angle.
		/// </summary>
		protected virtual double PositionIndex(Vector3 observer, Vector3 light, Vector2 direction) => PositionIndexProvider.PositionIndex(observer, light, new Vector2(direction.X1, -direction.X2));

		protected override double ComputeRating(Radiosity radiosity, Radiosity.IntersectionsContext context, ISceneNode<Vector3> point, Vector3 position, Vector2 direction)
		{
			// ViewVector turns (0, 0) into E1 and (π/2, 0) into -E3; a positive X2 tilts the view
			// towards -E2.
			var view = ViewVector(direction);
			double sum = 0;
			foreach (var (light, toObserver, distance, intensity) in VisibleLights(radiosity, position))
			{
				// Only the luminaires in front of the observer are seen.
				if (-toObserver.DotProduct(view) <= 0)
					continue;
				// The luminous area is taken along the direction from the observer to the
				// luminaire.
				double area = ProjectedArea(light, -toObserver, distance);
				double p = PositionIndex(position, (Vector3)light.Position, direction);
				// Luminaires with no visible area or an unusable position index (NaN, zero,
				// negative or double.MaxValue) add nothing to the sum.
				if (area <= 0 || double.IsNaN(p) || p <= 0 || p == double.MaxValue)
					continue;
				// Luminance is intensity over projected area and the solid angle is that area over
				// the squared distance. Example: 2000 cd over 0.5 m² at 4 m gives L = 4000 cd/m²
				// and ω = 0.03125 sr; with p = 2 the term is 4000² × 0.03125 / 4 = 125000.
				double luminance = intensity / area;
				double solidAngle = area / (distance * distance);
				sum += luminance * luminance * solidAngle / (p * p);
			}
			// Background luminance Lb is the background illuminance divided by π.
			double background = BackgroundIlluminance(radiosity, context, point, position, view) / Math.PI;
			// No visible luminaire or no background light gives a rating of 0 instead of a
			// logarithm of zero or a division by zero.
			if (sum <= 0 || background <= 0)
				return 0;
			// Continuing the example with 100 lx of background: Lb ≈ 31.83, 0.25 / 31.83 × 125000
			// ≈ 981.7, and 8 × log10(981.7) ≈ 23.9.
			return 8 * Math.Log10(0.25 / background * sum);
		}

		/// <summary>
		/// Restores a UGR; the activators of UGR_NV361 and GR derive from it and so share
		/// FillProperties.
		/// </summary>
		public new class Activator : EvaluatedPointValue.Activator
		{
			public override object CreateObject(IDeserializationData data) => new UGR();

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var value = (GlareRatingBase)item;
				// Each setting falls back to the value the new instance already holds when it was
				// not stored; the property setters run, so each value goes through SetValue.
				value.DirectionCount = data.GetPropertyValue(nameof(DirectionCount), value.DirectionCount);
				value.PlaneAngle = data.GetPropertyValue(nameof(PlaneAngle), value.PlaneAngle);
				value.InitialAngle = data.GetPropertyValue(nameof(InitialAngle), value.InitialAngle);
			}
		}
	}

	/// <summary>
	/// Unified glare rating with the position index read from the Guth table, as NV 361 asks.
	/// </summary>
	public class UGR_NV361 : UGR
	{
		/// <summary>
		/// Hide the UGR properties so this rating registers and reports its own set under the
		/// prefix UgrFactorNV361.
		/// </summary>
		public new static readonly DynamicProperty UgrFactorProperty;
		public new static readonly DynamicProperty UgrFactorDesiredValueProperty;
		public new static readonly DynamicProperty UgrFactorMinProperty;
		public new static readonly DynamicProperty UgrFactorMidProperty;
		public new static readonly DynamicProperty UgrFactorMaxProperty;

		/// <summary>
		/// Provider used here only for its tabular position index.
		/// </summary>
		private static readonly PositionIndexProvider TableProvider = new PositionIndexProvider();

		static UGR_NV361()
		{
			RegisterProperties("UgrFactorNV361", out UgrFactorProperty, out UgrFactorDesiredValueProperty, out UgrFactorMinProperty, out UgrFactorMidProperty, out UgrFactorMaxProperty);
		}

		/// <summary>
		/// Uses its own id so it is told apart from UGR.
		/// </summary>
		protected UGR_NV361() : base(nameof(UGR_NV361))
		{
		}

		public new static UGR_NV361 CreateInitialized() => new UGR_NV361();

		public override DynamicProperty Property => UgrFactorProperty;
		protected override DynamicProperty DesiredValueProperty => UgrFactorDesiredValueProperty;
		protected override DynamicProperty MinValueProperty => UgrFactorMinProperty;
		protected override DynamicProperty MidValueProperty => UgrFactorMidProperty;
		protected override DynamicProperty MaxValueProperty => UgrFactorMaxProperty;

		/// <summary>
		/// H/R and T/R of the luminaire in the frame of the view (R along the view, T across it, H
		/// above the eye).
		/// </summary>
		protected override double PositionIndex(Vector3 observer, Vector3 light, Vector2 direction)
		{
			// Works in the horizontal frame of the view; the plane angle X2 is not used.
			var toLight = light - observer;
			// Unit horizontal vector of the view, the same as ViewVector with X2 = 0.
			var horizontal = new Vector3(Math.Cos(direction.X1), 0, -Math.Sin(direction.X1));
			double r = toLight.DotProduct(horizontal);
			// A luminaire level with or behind the observer gives NaN, which the caller skips.
			if (r <= 0)
				return double.NaN;
			// T is the horizontal distance of the luminaire from the line of sight, taken as an
			// absolute value so both sides count the same.
			double t = Math.Abs(toLight.X1 * horizontal.X3 - toLight.X3 * horizontal.X1);
			// H is the absolute vertical offset. Example: observer at the origin, X1 = 0 and
			// luminaire at (4, 2, 1) give R = 4, T = 1, so the table is read at H/R = 0.5 and T/R
			// = 0.25.
			return TableProvider.TabularPositionIndex(Math.Abs(toLight.X2) / r, t / r);
		}

		public new class Activator : UGR.Activator
		{
			/// <summary>
			/// Only the created type changes; the direction settings are restored by UGR.Activator.
			/// </summary>
			public override object CreateObject(IDeserializationData data) => new UGR_NV361();
		}
	}

	/// <summary>
	/// Glare rating of outdoor areas (CIE 112): GR = 27 + 24 log10(Lvl / Lve^0.9), with the veiling
	/// luminance of the luminaires Lvl = 10 sum(Eeye / θ²) (θ in degrees) and the one of the
	/// surroundings Lve = 0.035 ρ Eh / π, ρ = 0.2.
	/// </summary>
	public class GR : GlareRatingBase
	{
		/// <summary>
		/// The five properties of this rating, registered by UGR.RegisterProperties with the prefix
		/// GrFactor.
		/// </summary>
		public static readonly DynamicProperty GrFactorProperty;
		public static readonly DynamicProperty GrFactorDesiredValueProperty;
		public static readonly DynamicProperty GrFactorMinProperty;
		public static readonly DynamicProperty GrFactorMidProperty;
		public static readonly DynamicProperty GrFactorMaxProperty;

		static GR()
		{
			UGR.RegisterProperties("GrFactor", out GrFactorProperty, out GrFactorDesiredValueProperty, out GrFactorMinProperty, out GrFactorMidProperty, out GrFactorMaxProperty);
		}

		protected GR() : base(nameof(GR))
		{
		}

		public static GR CreateInitialized() => new GR();

		public override string Name => Resx.GrFactor;

		public override DynamicProperty Property => GrFactorProperty;
		protected override DynamicProperty DesiredValueProperty => GrFactorDesiredValueProperty;
		protected override DynamicProperty MinValueProperty => GrFactorMinProperty;
		protected override DynamicProperty MidValueProperty => GrFactorMidProperty;
		protected override DynamicProperty MaxValueProperty => GrFactorMaxProperty;

		/// <summary>
		/// Default target: a rating of 50 for every group.
		/// </summary>
		public override double GetDefaultDesiredValue(IEvaluatedPointsGroup group) => 50;

		protected override double ComputeRating(Radiosity radiosity, Radiosity.IntersectionsContext context, ISceneNode<Vector3> point, Vector3 position, Vector2 direction)
		{
			var view = ViewVector(direction);
			double veiling = 0;
			foreach (var (light, toObserver, distance, intensity) in VisibleLights(radiosity, position))
			{
				// Cosine between the view and the direction towards the luminaire; luminaires at
				// 90° or more from the view are ignored.
				double cos = -toObserver.DotProduct(view);
				if (cos <= 0)
					continue;
				// θ in degrees is clamped to at least 1.5, and the cosine to at most 1 before Acos
				// so rounding cannot give NaN; a luminaire straight ahead counts as 1.5°.
				double theta = Math.Max(1.5, AngleHelper.RadianToDegree(Math.Acos(Math.Min(1, cos))));
				// Illuminance at the eye is intensity × cos / distance². Example: 1000 cd at 10 m
				// and 60° adds 10 × 1000 × 0.5 / 100 / 3600 ≈ 0.0139.
				veiling += 10 * intensity * cos / (distance * distance) / (theta * theta);
			}
			// The surroundings come from a horizontal plane facing E2 at the point, lit by direct
			// light only.
			var floor = new PlanarEvaluationPoint(point, position, Vector3.E2);
			floor.UpdateDirectIllumination(radiosity, context);
			// Eh is the mean of the three illumination components. Example: 20 lx gives 0.035 ×
			// 0.2 × 20 / π ≈ 0.0446.
			double surroundings = 0.035 * 0.2 * ((Vector3)floor.Illumination).SumComponent() / 3 / Math.PI;
			// No veiling or no surroundings light returns 0, avoiding a logarithm of zero and a
			// division by zero.
			if (veiling <= 0 || surroundings <= 0)
				return 0;
			// With the two examples: 0.0446^0.9 ≈ 0.0609, 0.0139 / 0.0609 ≈ 0.228, log10 ≈ -0.64,
			// giving 27 - 15.4 ≈ 11.6.
			return 27 + 24 * Math.Log10(veiling / Math.Pow(surroundings, 0.9));
		}

		/// <summary>
		/// Derives from UGR.Activator to reuse its restore of the direction settings.
		/// </summary>
		public new class Activator : UGR.Activator
		{
			public override object CreateObject(IDeserializationData data) => new GR();
		}
	}
}
