/*
 * Computes and stores view results for evaluation points. For each point enabled in the structure,
 * it records the average distance to outside surfaces seen through exterior openings, the summed
 * horizontal angle that the openings cover, and the names of the visible surface semantics, plus
 * "Sky" when open sky is reachable. The static constructor registers the dynamic properties that
 * hold these results and the desired minimums. Update finds the nearest ancestor light calculation
 * and wraps it in an EvaluatedPointsComputation, which later calls Compute to trace each point and
 * write the group maximums. OnObservedValueChanged copies the desired minimums from the room's
 * view requirement, and Serialize pairs with Activator to rebuild an instance from its material
 * and values provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Computations;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using SI = LorsaRa.Common.Qualities.SI;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Computations;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.EN17037.Properties;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.Project;

namespace BuildingDesign.EN17037.EvaluatedPoints.ObservedValues
{
	/// <summary>
	/// Represents an observed value for view evaluation.
	/// </summary>
	public class View : NotifyPropertyChange, IEvaluatedPointValue, ISerializable, IHaveAvailableProperties, IEvaluatedPointValueAsync
	{
		#region Static - - - - - - - - - -
		/// <summary>
		/// Defines the <see cref="DynamicProperty"/> for the <see cref="ViewLength"/> property.
		/// </summary>
		public static readonly DynamicProperty ViewLengthProperty;
		/// <summary>
		/// Defines the <see cref="DynamicProperty"/> for the <see cref="HorizontalViewAngle"/> property.
		/// </summary>
		public static readonly DynamicProperty HorizontalViewAngleProperty;
		/// <summary>
		/// Defines the <see cref="DynamicProperty"/> for the <see cref="ViewVisibleLayers"/> property.
		/// </summary>
		public static readonly DynamicProperty ViewVisibleLayersProperty;
		/// <summary>
		/// Defines the <see cref="DynamicProperty"/> for the <see cref="ViewDesiredMinimalViewLength"/> property.
		/// </summary>
		public static DynamicProperty ViewDesiredMinimalViewLengthProperty;
		/// <summary>
		/// Defines the <see cref="DynamicProperty"/> for the <see cref="ViewDesiredMinimalHorizontalViewAngle"/> property.
		/// </summary>
		public static DynamicProperty ViewDesiredMinimalHorizontalViewAngleProperty;

		/// <summary>
		/// Defines the <see cref="DynamicProperty"/> for the <see cref="ViewLength"/> property of the <see cref="Computations.Summary.Item"/>.
		/// </summary>
		public static DynamicProperty SummaryItemViewLengthProperty;
		/// <summary>
		/// Defines the <see cref="DynamicProperty"/> for the <see cref="HorizontalViewAngle"/> property of the <see cref="Computations.Summary.Item"/>.
		/// </summary>
		public static DynamicProperty SummaryItemHorizontalViewAngleProperty;

		/// <summary>
		/// Registers the two summary-item properties on the Summary.Item type with null defaults,
		/// then registers each point property with its display metadata. The summary properties get
		/// their names and paragraph allocators only at the end, once the point properties exist.
		/// </summary>
		static View()
		{
			SummaryItemViewLengthProperty = DynamicProperty.Register<object>("SummaryItemViewLength", typeof(BuildingDesign.Computations.Summary.Item), null);
			SummaryItemHorizontalViewAngleProperty = DynamicProperty.Register<object>("SummaryItemHorizontalViewAngle", typeof(BuildingDesign.Computations.Summary.Item), null);

			DynamicProperty dp;
			// View length is a double defaulting to 0, shown in meters with one decimal, in the
			// computation group.
			ViewLengthProperty = dp = DynamicProperty.Register("ViewLength", 0.0);
			Metadata.Name.SetValue(dp.Metadata, new ResourceValue<string>("ViewLength"));
			Metadata.Quality[dp.Metadata] = SI.Base.Meter;
			Metadata.NumberFormat[dp.Metadata] = "F1";
			((IMetadataKey<string,object>)Metadata.Group).SetValue(dp.Metadata, BuildingDesign.Helper.ComputationGroup);

			// The angle is stored in radians, matching the value ComputeHorizontalAngle returns,
			// and is also shown with one decimal.
			HorizontalViewAngleProperty = dp = DynamicProperty.Register("HorizontalViewAngle", 0.0);
			Metadata.Name.SetValue(dp.Metadata, new ResourceValue<string>("HorizontalViewAngle"));
			Metadata.Quality[dp.Metadata] = SI.Derived.Radian;
			Metadata.NumberFormat[dp.Metadata] = "F1";
			((IMetadataKey<string, object>)Metadata.Group).SetValue(dp.Metadata, BuildingDesign.Helper.ComputationGroup);

			// A read-only array of semantic names with a null default; Compute fills it per point,
			// so it stays null until a computation has run.
			ViewVisibleLayersProperty = dp = DynamicProperty.Register<string[]>("ViewVisibleLayers", null);
			Metadata.Name.SetValue(dp.Metadata, new ResourceValue<string>("ViewVisibleLayers"));
			((IMetadataKey<string, object>)Metadata.Group).SetValue(dp.Metadata, BuildingDesign.Helper.ComputationGroup);
			Metadata.IsReadOnly[dp.Metadata] = true;

			// The desired minimums are editable and sit in the design group rather than the
			// computation group; OnObservedValueChanged overwrites them from the room's
			// requirement.
			ViewDesiredMinimalViewLengthProperty = dp = DynamicProperty.Register("ViewDesiredMinimalViewLength", 0.0);
			Metadata.IsReadOnly[dp.Metadata] = false;
			Metadata.Name.SetValue(dp.Metadata, new ResourceValue<string>("DesiredMinimalViewLength"));
			((IMetadataKey<string, object>)Metadata.Group)[dp.Metadata] = BuildingDesign.Properties.Resources.Group_Design;
			Metadata.Quality[dp.Metadata] = SI.Base.Meter;

			ViewDesiredMinimalHorizontalViewAngleProperty = dp = DynamicProperty.Register("ViewDesiredMinimalHorizontalViewAngle", 0.0);
			Metadata.IsReadOnly[dp.Metadata] = false;
			Metadata.Name.SetValue(dp.Metadata, new ResourceValue<string>("DesiredMinimalHorizontalViewAngle"));
			((IMetadataKey<string, object>)Metadata.Group)[dp.Metadata] = BuildingDesign.Properties.Resources.Group_Design;
			Metadata.Quality[dp.Metadata] = SI.Derived.Radian;

			// The summary-item properties reuse the same display names as the point properties
			// they summarize.
			Metadata.Name.SetValue(SummaryItemViewLengthProperty.Metadata, new ResourceValue<string>("ViewLength"));
			Metadata.Name.SetValue(SummaryItemHorizontalViewAngleProperty.Metadata, new ResourceValue<string>("HorizontalViewAngle"));
			Report.Helper.InitParagraphAllocator(SummaryItemViewLengthProperty.Property);
			Report.Helper.InitParagraphAllocator(SummaryItemHorizontalViewAngleProperty.Property);
		}
		#endregion Static - - - - - - - - - -

		#region Fields - - - - - - - - - -
		/// <summary>
		/// Backing field for NeedsUpdate; changes go through SetValue so listeners are notified.
		/// </summary>
		private bool _needsUpdate;
		#endregion Fields - - - - - - - - - -

		#region Constructors - - - - - - - - - -
		/// <summary>
		/// Used only by Activator: it takes the deserialized material and provider as they are,
		/// with no defaults rebuilt, and forwards change notifications from the material.
		/// </summary>
		private View(EvaluatedPointValueMaterial material, IValuesProvider valuesProvider)
		{
			Material = material;
			RegisterSubChanged(true, Material, nameof(Material));

			ValuesProvider = valuesProvider;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="View"/> class.
		/// </summary>
		public View()
		{
			// The default constructor builds a fresh material set up for view evaluation and
			// forwards its change notifications.
			var material = new EvaluatedPointValueMaterial();
			BuildingDesign.Helper.SetViewEvaluationPoints(material, true);
			Material = material;
			RegisterSubChanged(true, Material, nameof(Material));

			var valuesProvider = new BuildingDesign.Computations.Summary.Results.ValuesProvider();
			// Each Add links a computed property with its desired-minimum property and its
			// summary-item property, compared with GreaterThanOrEqual. For example, a view length
			// of 52.3 m is at or above a desired 50 m.
			valuesProvider.Add(ViewLengthProperty, ViewDesiredMinimalViewLengthProperty, SummaryItemViewLengthProperty, ComparisonOperators.GreaterThanOrEqual);
			valuesProvider.Add(HorizontalViewAngleProperty, ViewDesiredMinimalHorizontalViewAngleProperty, SummaryItemHorizontalViewAngleProperty, ComparisonOperators.GreaterThanOrEqual);
			ValuesProvider = valuesProvider;
		}
		#endregion Constructors - - - - - - - - - -

		#region IEvaluatedPointValue Members - - - - - - - - - -
		/// <inheritdoc/>
		public string Id
		{
			get { return "View"; }
		}

		/// <inheritdoc/>
		public string Name
		{
			get { return Resources.View; }
		}

		/// <inheritdoc/>
		public DynamicProperty Property
		{
			// IsComputed tests points for this property, so the presence of a view length marks a
			// group as computed.
			get { return ViewLengthProperty; }
		}

		/// <inheritdoc/>
		public bool NeedsUpdate
		{
			get { return _needsUpdate; }
			// SetValue is told whether the value actually differs, so assigning the same value
			// raises no change.
			set { SetValue("NeedsUpdate", _needsUpdate != value, value, ref _needsUpdate); }
		}

		/// <inheritdoc/>
		public EvaluatedPointValueMaterial Material { get; private set; }

		/// <inheritdoc/>
		public IValuesProvider ValuesProvider { get; private set; }

		/// <inheritdoc/>
		public IEnumerable<IProperty> ReportProperties
		{
			// Enumerating this throws NotSupportedException, so report code must not ask a View
			// for its report properties.
			get { throw new NotSupportedException(); }
		}

		/// <inheritdoc/>
		public IEnumerable<IProperty> AvailableProperties
		{
			// Yields an empty sequence.
			get { yield break; }
		}

		/// <inheritdoc/>
		public void Clear(BuildingDesign.EvaluatedPointsGroups.IEvaluatedPointsGroup group, bool clearDesiredValue)
		{
			// Computed values are cleared from every child. The group's desired minimums are
			// cleared only when clearDesiredValue is true, so a recompute can keep user-set
			// targets.
			foreach (var child in group.Children)
			{
				child.ClearValue(ViewLengthProperty);
				child.ClearValue(HorizontalViewAngleProperty);
			}
			if (clearDesiredValue)
			{
				group.ClearValue(ViewDesiredMinimalViewLengthProperty);
				group.ClearValue(ViewDesiredMinimalHorizontalViewAngleProperty);
			}
		}

		/// <inheritdoc/>
		public double GetDesiredValue(BuildingDesign.EvaluatedPointsGroups.IEvaluatedPointsGroup group)
		{
			// These getters ignore the group and return fixed values, NaN here and 0.0 for the
			// desired minimum.
			return double.NaN;
		}

		/// <inheritdoc/>
		public double GetDesiredMinimalValue(BuildingDesign.EvaluatedPointsGroups.IEvaluatedPointsGroup group)
		{
			return 0.0;
		}

		/// <inheritdoc/>
		public double GetMaxValue(BuildingDesign.EvaluatedPointsGroups.IEvaluatedPointsGroup group)
		{
			return double.NaN;
		}

		/// <inheritdoc/>
		public double GetMidValue(BuildingDesign.EvaluatedPointsGroups.IEvaluatedPointsGroup group)
		{
			return double.NaN;
		}

		/// <inheritdoc/>
		public double GetMinValue(BuildingDesign.EvaluatedPointsGroups.IEvaluatedPointsGroup group)
		{
			return double.NaN;
		}

		/// <inheritdoc/>
		public double GetSurroundingsDesiredValue(BuildingDesign.EvaluatedPointsGroups.IEvaluatedPointsGroup group)
		{
			return double.NaN;
		}

		/// <inheritdoc/>
		public bool IsComputed(BuildingDesign.EvaluatedPointsGroups.IEvaluatedPointsGroup group)
		{
			// Only the first enabled point is checked. The group counts as computed when that
			// point holds the observed value's property, and as not computed when no point is
			// enabled.
			var point = group.EvaluatedPoints.FirstOrDefault(p => p.IsEnabled);
			if (point != null)
			{
				if (point.DP.Contains(group.ObservedValue.Property))
					return true;
			}
			return false;
		}

		/// <inheritdoc/>
		public void OnObservedValueChanged(BuildingDesign.EvaluatedPointsGroups.IEvaluatedPointsGroup group)
		{
			// Without a Room semantic parent the group's desired minimums are left as they are.
			var room = group.FindSemanticParent("Room");
			if (room == null)
				return;

			// The room's ViewLevel supplies both targets, which are copied onto the group as the
			// two desired-minimum properties.
			var viewLevel = room.Value<ViewLevel>(Helper.ViewRequirementProperty);

			group.SetValue(ViewDesiredMinimalViewLengthProperty, viewLevel.ViewLength);
			group.SetValue(ViewDesiredMinimalHorizontalViewAngleProperty, viewLevel.HorizontalViewAngle);
		}

		/// <summary>
		/// The two keys written here are the ones Activator.CreateObject reads back.
		/// </summary>
		public void Serialize(ISerializationData data)
		{
			data.Add(Material, "Material");
			data.Add(ValuesProvider, "ValuesProvider");
		}
		#endregion IEvaluatedPointValue Members - - - - - - - - - -

		#region IEvaluatedPointValueAsync Members - - - - - - - - - -
		/// <inheritdoc/>
		public IComputation[] Update(BuildingDesign.EvaluatedPointsGroups.IEvaluatedPointsGroup group, LightCalculator calculator)
		{
			// A null computation mode makes ValidateNonNullArgument reject the call before any
			// ancestor is searched.
			var mode = group.ComputationMode();
			ValidationHelper.ValidateNonNullArgument(mode, "ComputationMode");
			// Ancestors are searched from the parent upward, and the first one with a light
			// calculation for this mode wins. If none has one, null is returned and no computation
			// is created.
			for (var ancestor = group.Parent; ancestor != null; ancestor = ancestor.Parent)
			{
				var radiosity = ancestor.LightCalculation(mode);
				if (radiosity != null)
				{
					var computation = new EvaluatedPointsComputation(radiosity, this, group, 0);
					// The handler is attached so that UpdateCompleted can detach itself and
					// dispose the computation when it finishes.
					computation.ComputationCompleted += UpdateCompleted;
					return [computation];
				}
			}
			return null;
		}

		/// <inheritdoc/>
		public ComputationResult Compute(Computation computation)
		{
			// The radiosity and the group come from the EvaluatedPointsComputation that Update
			// created.
			var evaluatedPointComputation = (computation as EvaluatedPointsComputation);
			var radiosity = evaluatedPointComputation.Radiosity;
			var group = evaluatedPointComputation.EvaluatedPointsGroup;
			var points = group.EvaluatedPoints;
			var room = group.FindSemanticParent("Room");
			// The maxima start at 0, so a group with no enabled points gets 0 for both values.
			double maxViewLength = 0.0, maxHorizontalViewAngle = 0.0;
			HashSet<string> intersectedSemantics = new HashSet<string>();
			foreach (var point in points)
			{
				if (!point.IsEnabledInStructure)
					continue;
				// One set is reused across points and cleared here, so each point's layer list
				// holds only what that point sees.
				intersectedSemantics.Clear();
				// Tracing uses the point's global position shifted by the radiosity offset. The
				// angle uses the point's position relative to the room, which is the frame the
				// opening corners are transformed into.
				var globalPosition = point.GlobalTransformation.ToMatrixD3().Offset + radiosity.Offset;
				var globalRoomPosition = point.Transformation(room).ToMatrixD3().Offset;
				var viewLength = ComputeViewLength((Vector3F)globalPosition, radiosity, intersectedSemantics);
				var horizontalViewAngle = ComputeHorizontalAngle(globalRoomPosition, radiosity, room);

				// The sky check runs after ComputeViewLength has filled the set, so "Sky" is added
				// alongside the surface semantics.
				if (IsSkyVisible((Vector3F)globalPosition, radiosity))
				{
					intersectedSemantics.Add("Sky");
				}

				// ToArray takes a snapshot because the set is cleared for the next point.
				point.SetValueFast(ViewLengthProperty, viewLength);
				point.SetValueFast(HorizontalViewAngleProperty, horizontalViewAngle);
				point.SetValueFast(ViewVisibleLayersProperty, intersectedSemantics.ToArray());

				// The group keeps the best point. For example, points with lengths 12.0, 30.5 and
				// 8.2 give the group 30.5.
				if (viewLength > maxViewLength)
					maxViewLength = viewLength;

				if (horizontalViewAngle > maxHorizontalViewAngle)
					maxHorizontalViewAngle = horizontalViewAngle;
			}
			group.DP.SetValueFast(ViewLengthProperty, maxViewLength);
			group.DP.SetValueFast(HorizontalViewAngleProperty, maxHorizontalViewAngle);

			return new ComputationResult(true);
		}

		/// <summary>
		/// Returns true at the first sample on an exterior opening side where the inside segment
		/// from the point to the sample is unobstructed and a 1000-unit ray from the sample,
		/// continuing in the same direction, meets nothing in the outer radiosity.
		/// </summary>
		private static bool IsSkyVisible(Vector3F position, Radiosity radiosity)
		{
			// TransmitRatio needs a ratio passed by ref; its result is never read.
			var ignoredRatio = Vector3F.One;
			foreach (var OpeningSide in radiosity.Openings)
			{
				if (!OpeningSide.OuterRadiosity.IsExterior)
					continue;

				var elements = OpeningSide.SurfaceElements(position);
				for (var i = 0; i < elements.PositionsX1.Length; i++)
				{
					var entPosition = elements.GetPosition(i);
					var direction = (entPosition - position).Normalized;
					if (radiosity.TransmitRatio(position, entPosition, direction, ref ignoredRatio) == Radiosity.IntersectedNodesResult.NoIntersection)
					{
						if (OpeningSide.OuterRadiosity.TransmitRatio(entPosition, entPosition + direction * 1000f, direction, ref ignoredRatio) == Radiosity.IntersectedNodesResult.NoIntersection)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// For each opening, the bounding box's min corner and a max corner dropped to the min
		/// corner's X3 form one edge. Both corners are moved into room coordinates and set to the
		/// point's X2, and the angle between the two directions from the point is added. For
		/// example, openings covering 0.6 and 0.4 rad give 1.0 rad.
		/// </summary>
		private static double ComputeHorizontalAngle(Vector3 position, Radiosity radiosity, ISceneNode<Vector3> room)
		{
			if (radiosity.Openings.Count == 0)
				return 0.0;

			var angle = 0.0;
			foreach (var openingSide in radiosity.Openings)
			{
				var box = openingSide.Node.BoundingBox;

				var transformedMinCorner = box.MinCorner;
				var transformedMaxCorner = box.MaxCorner;
				transformedMaxCorner.X3 = transformedMinCorner.X3;

				var transformation = openingSide.Node.Parent.Transformation(room);
				transformation.TransformPoint(ref transformedMinCorner);
				transformation.TransformPoint(ref transformedMaxCorner);
				transformedMinCorner.X2 = transformedMaxCorner.X2 = position.X2;

				var direction1 = transformedMinCorner - position;
				var direction2 = transformedMaxCorner - position;

				angle += LorsaRa.Math.LinearAlgebra.Helper.Angle<Vector3>(direction1, direction2);
			}

			return angle;
		}

		/// <summary>
		/// Uses only the first exterior outer radiosity and skips geometry with the semantic
		/// "Opening". A surface element counts when both the outer and the inner radiosity report
		/// no intersection. The result is the mean distance, so visible elements at 20 m and 40 m
		/// give 30 m, and no visible element gives 0. Each counted element's semantic is added to
		/// the set.
		/// </summary>
		private static double ComputeViewLength(Vector3F position, Radiosity radiosity, HashSet<string> intersectedSemantics)
		{
			if (radiosity.Openings.Count == 0)
				return 0.0;

			// If no opening leads to an exterior radiosity, there is nothing outside to measure
			// and the length is 0.
			var refl = radiosity.Openings.Select(o => o.OuterRadiosity).FirstOrDefault(r => r.IsExterior);
			if (refl == null)
				return 0.0;

			var result = 0.0;
			var count = 0;
			var ignoredRatio = Vector3F.One;

			foreach (var ig in refl.IlluminatedGeometries)
			{
				if (ig.Semantic == "Opening")
					continue;

				for (var j = 0; j < ig.SurfaceElementPositionsX1.Length; j++)
				{
					var surfaceElementPosition = ig.GetPosition(j);
					var distance = surfaceElementPosition - position;
					distance.Normalize();
					if (refl.TransmitRatio(position, surfaceElementPosition, distance, ref ignoredRatio) == Radiosity.IntersectedNodesResult.NoIntersection)
					{
						if (radiosity.TransmitRatio(position, surfaceElementPosition, distance, ref ignoredRatio) == Radiosity.IntersectedNodesResult.NoIntersection)
						{
							result += position.Distance(surfaceElementPosition);
							count++;
							intersectedSemantics.Add(ig.Semantic);
						}
					}
				}
			}
			if (result > 0.0)
				return result / count;
			return 0.0;
		}

		/// <summary>
		/// The handler is detached before the computation is disposed, so a completed computation
		/// holds no reference back to this View.
		/// </summary>
		protected void UpdateCompleted(object sender, ComputationCompletedEventArgs eventArgs)
		{
			var computation = sender as BuildingDesign.EvaluatedPoints.ObservedValues.EvaluatedPointsComputation;

			computation.ComputationCompleted -= UpdateCompleted;
			computation?.Dispose();
		}
		#endregion IEvaluatedPointValueAsync Members - - - - - - - - - -

		#region IObjectActivator - - - - - - - - - -
		/// <summary>
		/// Implementation of the <see cref="IObjectActivator"/> interface for the <see cref="View"/> class.
		/// </summary>
		public class Activator : IObjectActivator
		{
			#region IObjectActivator Members - - - - - - - - - -
			/// <inheritdoc/>
			public bool CanFillProperties
			{
				// Because this is false, all state must reach CreateObject through the
				// constructor, and FillProperties is never meant to be used.
				get { return false; }
			}

			/// <inheritdoc/>
			public object CreateObject(IDeserializationData data)
			{
				// A missing key yields null, which is passed unchanged to the private constructor.
				var material = data.GetPropertyValue("Material", (EvaluatedPointValueMaterial)null);
				var provider = data.GetPropertyValue("ValuesProvider", (IValuesProvider)null);
				return new View(material, provider);
			}

			/// <inheritdoc/>
			public void FillProperties(IDeserializationData data, object item)
			{
				throw new NotSupportedException();
			}
			#endregion IObjectActivator Members - - - - - - - - - -
		}
		#endregion IObjectActivator - - - - - - - - - -
	}
}
