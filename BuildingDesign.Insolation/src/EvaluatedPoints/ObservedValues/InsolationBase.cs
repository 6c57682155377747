namespace BuildingDesign.Insolation.EvaluatedPoints.ObservedValues
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using LorsaRa.Common;
	using LorsaRa.Common.Collections;
	using LorsaRa.Common.Computations;
	using LorsaRa.Common.Events;
	using LorsaRa.Common.PropertyDefinitions;
	using LorsaRa.Common.Qualities;
	using LorsaRa.Common.WPF.Converters;
	using LorsaRa.Common.XML;
	using LorsaRa.Lighting.Radiosity;
	using LorsaRa.Math.LinearAlgebra;
	using LorsaRa.Math.LinearAlgebra.Geometry;
	using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
	using LorsaRa.Math.LinearAlgebra.Geometry.D3;
	using LorsaRa.Modelling.Scene.Nodes;
	using LorsaRa.Modelling.Scene.Nodes.D3;
	using LorsaRa.UI.WPF;

	using BuildingDesign.Computations;
	using BuildingDesign.Computations.Summary.Results;
	using BuildingDesign.EvaluatedPoints;
	using BuildingDesign.EvaluatedPointsGroups;
	using BuildingDesign.Insolation.EvaluatedPointsGroups;
	using BuildingDesign.Opening;
	using BuildingDesign.Project;
	using BuildingDesign.Report;

	using static LorsaRa.Common.Metadata;

	using CommonMetadata = LorsaRa.Common.Metadata;
	using Metadata = BuildingDesign.BDMetadata;
	using SIBase = LorsaRa.Common.Qualities.SI.Base;
	using SIDerived = LorsaRa.Common.Qualities.SI.Derived;
	using WPFMetadata = LorsaRa.Common.WPF.Metadata;
	using UIMetadata = LorsaRa.UI.WPF.PropertyDefinitions.Metadata;

	/// <summary>
	/// Class representing insolation values of an <see cref="EvaluatedPoint"/>.
	/// </summary>
	public abstract class InsolationBase : NotifyPropertyChange
	{
		/// <summary>
		/// Defines an insolation as a property of an <see cref="EvaluatedPoint"/>.
		/// </summary>
		public static readonly DynamicProperty InsolationProperty;

		/// <summary>
		/// Defines desired value for an insolation as a property of an <see cref="EvaluatedPointsGroup"/>.
		/// </summary>
		public static readonly DynamicProperty DesiredInsolationProperty;

		/// <summary>
		/// Defines an insolation percentage as a property of an <see cref="EvaluatedPointsGroup"/>.
		/// </summary>
		public static readonly DynamicProperty InsolationPercentageProperty;

		/// <summary>
		/// Defines distances between every insolation interval of an <see cref="EvaluatedPoint"/> as a property of an <see cref="EvaluatedPoint"/>.
		/// </summary>
		public static readonly DynamicProperty IntersectionDistancesProperty;

		/// <summary>
		/// Defines a minimum insolation as a property of an <see cref="EvaluatedPointsGroup"/>.
		/// </summary>
		public static readonly DynamicProperty InsolationMinProperty;

		/// <summary>
		/// Defines a middle insolation as a property of an <see cref="EvaluatedPointsGroup"/>.
		/// </summary>
		public static readonly DynamicProperty InsolationMidProperty;

		/// <summary>
		/// Defines a maximal insolation as a property of an <see cref="EvaluatedPointsGroup"/>.
		/// </summary>
		public static readonly DynamicProperty InsolationMaxProperty;

		/// <summary>
		/// Defines an <see cref="EvaluatedPointValueMaterial"/> as property.
		/// </summary>
		public static readonly IProperty MaterialProperty;

		/// <summary>
		/// Defines an <see cref="InsolationBase"/> as a property of an <see cref="Computations.Summary.Item"/>.
		/// </summary>
		public static DynamicProperty SummaryItemInsolationProperty = DynamicProperty.Register<object>(
			"SummaryItemInsolation",
			typeof(BuildingDesign.Computations.Summary.Item),
			null,
			true,
			register: true);

		/// <summary>
		/// Marks result values as not up to date.
		/// </summary>
		private bool _needsUpdate;

		/// <summary>
		/// Initializes the <see cref="InsolationBase"/> class.
		/// </summary>
		static InsolationBase()
		{
			MaterialProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<InsolationBase>("Material");
			CommonMetadata.Name.SetValue(
				MaterialProperty.Metadata,
				new ResourceValue<string>(nameof(BuildingDesign.Properties.Resources.EvaluatedPointValueMaterial)));
			Group[MaterialProperty.Metadata] = new ResourceValue<string>(
				nameof(BuildingDesign.Properties.Resources.Group_Design));

			ResourceValue<string> commonNameValue = new(nameof(Properties.Resources.Insolation));

			// Insolation
			InsolationProperty = DynamicProperty.Register<InsolationInterval>(
				nameof(Insolation),
				InsolationInterval.Empty,
				true,
				register: true);
			CommonMetadata.Name.SetValue(InsolationProperty.Metadata, commonNameValue);
			Group[InsolationProperty.Metadata] = new ResourceValue<string>(
				nameof(BuildingDesign.Properties.Resources.Computation));
			IsReadOnly[InsolationProperty.Metadata] = true;
			// Iso lines are rounded to 1800 s, which is 30 minutes.
			BDMetadata.IsoLinesRoundingBase[InsolationProperty.Metadata] = 1800d;
			// Formatting failures are logged and turn into a null text, so a bad value does not
			// break display.
			UIMetadata.ToTextConverter[InsolationProperty.Metadata] = new DelegateConverter(v =>
			{
				try
				{
					return Insolation.Helper.FormatTime(Convert.ToDouble(v));
				}
				catch (Exception e)
				{
					ApplicationLog.Instance.AddException(e);
				}

				return null;
			});

			// Desired insolation
			DesiredInsolationProperty = DynamicProperty.Register<double>(
				"DesiredInsolation",
				0d,
				true,
				register: true);
			CommonMetadata.Name.SetValue(
				DesiredInsolationProperty.Metadata,
				new ResourceValue<string>(nameof(BuildingDesign.Properties.Resources.DesiredValue)));
			Group[DesiredInsolationProperty.Metadata] = new ResourceValue<string>(
				nameof(BuildingDesign.Properties.Resources.Computation));
			Quality.SetValue(DesiredInsolationProperty.Metadata, SIBase.Second);
			DisplayQuality[DesiredInsolationProperty.Metadata] = Units.Hour;
			// The editor changes the desired value in steps of 600 s, which is 10 minutes.
			StepChange.SetValue(DesiredInsolationProperty.Metadata, 600);
			WPFMetadata.AssigningEditorTemplate[DesiredInsolationProperty.Metadata] =
				LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(InsolationBase), "DesiredInsolationEditor");

			// Insolation percentage
			InsolationPercentageProperty = DynamicProperty.Register<double>(
				"InsolationPercentage",
				0d,
				true,
				register: true);
			CommonMetadata.Name.SetValue(
				InsolationPercentageProperty.Metadata,
				commonNameValue);
			Group[InsolationPercentageProperty.Metadata] = BuildingDesign.Properties.Resources.Computation;
			Quality[InsolationPercentageProperty.Metadata] = SIDerived.Effectivity;
			NumberFormat[InsolationPercentageProperty.Metadata] = "F1";
			IsReadOnly[InsolationPercentageProperty.Metadata] = true;

			// Intersection distances
			IntersectionDistancesProperty = DynamicProperty.Register<List<double>>(
				"IntersectionDistances",
				null,
				true,
				register: true);
			IsEnabled[IntersectionDistancesProperty.Metadata] = false;
			// Clones share the same distances list, so editing one clone's list in place affects
			// the others.
			IntersectionDistancesProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.ShallowCopy;

			// Insolation min
			InsolationMinProperty = DynamicProperty.Register<double>(
				"InsolationMin",
				0d,
				true,
				register: true);
			CommonMetadata.Name.SetValue(
				InsolationMinProperty.Metadata,
				new ResourceValue<string>(nameof(BuildingDesign.Properties.Resources.MinValue)));
			Group[InsolationMinProperty.Metadata] = BuildingDesign.Properties.Resources.Computation;
			Quality[InsolationMinProperty.Metadata] = SIBase.Second;
			DisplayQuality[InsolationMinProperty.Metadata] = Units.Hour;
			IsReadOnly[InsolationMinProperty.Metadata] = true;
			UIMetadata.ToTextConverter[InsolationMinProperty.Metadata] =
				new DelegateConverter(o => HoursToTime((double)o));

			// Insolation mid
			InsolationMidProperty = DynamicProperty.Register<double>(
				"InsolationMid",
				0d,
				true,
				register: true);
			Group[InsolationMidProperty.Metadata] = BuildingDesign.Properties.Resources.Computation;
			Quality[InsolationMidProperty.Metadata] = SIBase.Second;
			DisplayQuality[InsolationMidProperty.Metadata] = Units.Hour;
			CommonMetadata.Name.SetValue(
				InsolationMidProperty.Metadata,
				new ResourceValue<string>(nameof(BuildingDesign.Properties.Resources.MedValue)));
			IsReadOnly[InsolationMidProperty.Metadata] = true;
			UIMetadata.ToTextConverter[InsolationMidProperty.Metadata] =
				new DelegateConverter(o => HoursToTime((double)o));

			// Insolation max
			InsolationMaxProperty = DynamicProperty.Register<double>(
				"InsolationMax",
				0d,
				true,
				register: true);
			Group[InsolationMaxProperty.Metadata] = BuildingDesign.Properties.Resources.Computation;
			Quality[InsolationMaxProperty.Metadata] = SIBase.Second;
			DisplayQuality[InsolationMaxProperty.Metadata] = Units.Hour;
			CommonMetadata.Name.SetValue(
				InsolationMaxProperty.Metadata,
				new ResourceValue<string>(nameof(BuildingDesign.Properties.Resources.MaxValue)));
			IsReadOnly[InsolationMaxProperty.Metadata] = true;
			UIMetadata.ToTextConverter[InsolationMaxProperty.Metadata] =
				new DelegateConverter(o => HoursToTime((double)o));

			// SummaryItemInsolation
			CommonMetadata.Name.SetValue(
				SummaryItemInsolationProperty.Metadata,
				commonNameValue);
			Report.Helper.InitParagraphAllocator(SummaryItemInsolationProperty.Property);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="InsolationBase"/> class.
		/// </summary>
		/// <param name="name">The user friendly name of the <see cref="EvaluatedPointValueMaterial"/>.</param>
		/// <param name="material">An <see cref="EvaluatedPointValueMaterial"/> of the <see cref="EvaluatedPoint"/>.</param>
		protected InsolationBase(string name, EvaluatedPointValueMaterial material)
		{
			ValidationHelper.ValidateNonNullOrEmptyArgument(name, nameof(name));
			ValidationHelper.ValidateNonNullArgument(material, nameof(material));

			this.Name = name;
			this.Material = material;
			// Changes inside the material are relayed as changes of this object.
			this.RegisterSubChanged(true, this.Material, nameof(this.Material));
		}

		/// <summary>
		/// Gets the user friendly name of the <see cref="EvaluatedPointValueMaterial"/>.
		/// </summary>
		public string Name
		{
			get;
			private set;
		}

		/// <summary>
		/// Specifies that the result values are not up to date.
		/// </summary>
		public bool NeedsUpdate
		{
			get
			{
				return this._needsUpdate;
			}

			set
			{
				// A notification is raised only when the value actually changes.
				SetValue(nameof(this.NeedsUpdate), this._needsUpdate != value, value, ref this._needsUpdate, true);
			}
		}

		/// <summary>
		/// Gets a <see cref="DynamicProperty"/> defining <see cref="EvaluatedPoint.Insolation"/>.
		/// </summary>
		public DynamicProperty Property
		{
			get
			{
				return InsolationProperty;
			}
		}

		/// <summary>
		/// Gets a <see cref="EvaluatedPointValueMaterial"/> of the <see cref="EvaluatedPoint"/>.
		/// </summary>
		public EvaluatedPointValueMaterial Material
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets a list of <see cref="IProperty"/> that defines properties this insolation should appear in reports.
		/// </summary>
		public IEnumerable<IProperty> ReportProperties
		{
			get
			{
				yield break;
			}
		}

		/// <summary>
		/// Gets values provider to get <see cref="Computations.Summary.Item"/> values for this <see cref="InsolationBase"/>.
		/// </summary>
		public IValuesProvider ValuesProvider
		{
			get
			{
				return InsolationValuesProvider.Instance;
			}
		}

		/// <summary>
		/// Creates a copy of this <see cref="InsolationBase"/>.
		/// </summary>
		/// <param name="context">The context information for input <see cref="object"/>.</param>
		/// <returns>A copy of this <see cref="InsolationBase"/>.</returns>
		protected override object DoClone(object context)
		{
			// The material is cloned separately and its change subscription re-registered on the
			// clone. Without this, the clone would forward or react to changes of the original's
			// material.
			var clone = (InsolationBase)base.DoClone(context);
			clone.Material = LorsaRa.Common.Helper.CloneOrDefault(this.Material);
			clone.RegisterSubChanged(true, clone.Material, nameof(clone.Material));
			return clone;
		}

		/// <summary>
		/// Creates set of occluding geometries intersectables where occluding geometries contain building geometries, objects, openings, walls, floors and ceilings.
		/// </summary>
		/// <param name="area">The area to get occluding geometries from.</param>
		/// <returns>List of intersectables.</returns>
		public static BoundingVolumeHierarchy<IIntersectable<Vector3>> GetOcclusionIntersectables(ISceneNode<Vector3> area)
		{
			ValidationHelper.ValidateNonNullArgument(area, nameof(area));

			var semanticDeclarations = new List<string>
			{
				Metadata.SemanticDeclaration.BuildingGeometry,
				Metadata.SemanticDeclaration.Object,
				Metadata.SemanticDeclaration.Opening,
				Metadata.SemanticDeclaration.Wall,
				Metadata.SemanticDeclaration.Floor,
				Metadata.SemanticDeclaration.Ceiling
			};

			List<IGeometryNode> occludingNodes = LightComputationMethod.GetOcclusionNodes(area, semanticDeclarations);

			var occludingGeometries = new List<IIntersectable<Vector3>>();
			var boundings = new List<PointTuple<Vector3>>();
			// Both mesh steps are 0.1, in model units, for ordinary and for round geometry.
			AddOccludingGeometries(area, occludingNodes, 0.1, 0.1, occludingGeometries, boundings);

			return new BoundingVolumeHierarchy<IIntersectable<Vector3>>(occludingGeometries, boundings);
		}

		/// <summary>
		/// Creates set of opening geometries intersectables.
		/// </summary>
		/// <param name="area">The area to get openings geometries from.</param>
		/// <returns>List of intersectables.</returns>
		public static BoundingVolumeHierarchy<IIntersectable<Vector3>> GetOpeningIntersectables(ISceneNode<Vector3> area)
		{
			ValidationHelper.ValidateNonNullArgument(area, nameof(area));

			var geometryIntersectables = new List<IIntersectable<Vector3>>();
			var boundingVolumes = new List<PointTuple<Vector3>>();

			foreach (IGeometryNode openingGeometryNode in from path in BuildingDesign.Project.Helper.FindSemanticPath(
				                                               area,
				                                               Metadata.SemanticDeclaration.Opening,
				                                               true)
			                                               from node in path.ThisAndAllChildren()
			                                               where node is IGeometryNode
			                                               select node as IGeometryNode)
			{
				IIntersectable<Vector3>
					sceneIntersectables = openingGeometryNode.Intersectable;
				IBoundingBox<Vector3> sceneBoundingBox = openingGeometryNode.GlobalBoundingBox;

				// Only nodes that have both an intersectable and a box are added, which keeps the
				// two lists parallel for the BVH.
				if (sceneIntersectables != null && sceneBoundingBox != null)
				{
					geometryIntersectables.Add(sceneIntersectables);
					boundingVolumes.Add(new PointTuple<Vector3>(sceneBoundingBox.MinCorner, sceneBoundingBox.MaxCorner));
				}
			}

			return new BoundingVolumeHierarchy<IIntersectable<Vector3>>(geometryIntersectables, boundingVolumes);
		}

		/// <summary>
		/// Clears this <see cref="InsolationBase"/> from <paramref name="group"/>.
		/// </summary>
		/// <param name="group">Group containing evaluated points insolation information.</param>
		/// <param name="clearDesiredValue">Determines whether to clear desired value or not.</param>
		public virtual void Clear(IEvaluatedPointsGroup group, bool clearDesiredValue)
		{
			// The results are marked stale before values are removed, so listeners notified by the
			// change see the cleared state as outdated.
			this.NeedsUpdate = true;

			DynamicProperty insolationProperty = this.Property;

			group.DP.ClearValueFast(insolationProperty);
			group.DP.ClearValueFast(InsolationMinProperty);
			group.DP.ClearValueFast(InsolationMaxProperty);
			group.DP.ClearValueFast(InsolationMidProperty);
			group.DP.ClearValueFast(InsolationPercentageProperty);

			// Only direct children are cleared here. The desired value is a user setting and is
			// kept unless asked for.
			foreach (IHaveDynamicProperties child in group.Children)
			{
				child.DP.ClearValueFast(insolationProperty);
				child.DP.ClearValueFast(IntersectionDistancesProperty);
				child.DP.ClearValueFast(Insolation.Helper.WallNormalProperty);
			}

			if (clearDesiredValue)
			{
				group.DP.ClearValueFast(DesiredInsolationProperty);
			}
		}

		/// <summary>
		/// Gets value that defines desired value.
		/// </summary>
		/// <param name="group">An <see cref="EvaluatedPointsGroup"/>.</param>
		/// <returns>Either value from <see cref="DesiredInsolationProperty"/> or 5400 for <see cref="RoomInsolationGroupBase"/>, 10800 otherwise.</returns>
		public double GetDesiredValue(IEvaluatedPointsGroup group)
		{
			// A stored zero means "not set", so an explicit desired value of zero cannot be kept.
			// Defaults are 5400 s (1.5 h) for room groups and 10800 s (3 h) for others.
			double optimal = group.Value<double>(DesiredInsolationProperty);
			if (optimal != 0d)
			{
				return optimal;
			}

			if (group is RoomInsolationGroupBase)
			{
				return Insolation.Helper.MinimalRoomInsolation;
			}

			return Insolation.Helper.MinimalSurfaceInsolation;
		}

		/// <summary>
		/// Serialize this <see cref="InsolationBase"/> to <paramref name="data"/>.
		/// </summary>
		/// <param name="data">An output <see cref="ISerializationData"/>.</param>
		public void Serialize(ISerializationData data)
		{
			data.Add(this.Material, nameof(this.Material), SerializationType.RememberType);
			data.Add(this.Name, nameof(this.Name), SerializationType.RememberType);
		}

		/// <summary>
		/// Computes insolation interval based on desired insolation and daylight opening characteristics.
		/// </summary>
		/// <param name="pointInsolationIntervals">An array of evaluated points insolation intervals.</param>
		/// <param name="openingAreas">An array of opening areas.</param>
		/// <param name="requiredOpeningArea">Required opening area.</param>
		/// <returns>Computed room insolation interval.</returns>
		public static InsolationInterval ComputeRoomInsolationInterval(
			InsolationInterval[] pointInsolationIntervals,
			double[] openingAreas,
			double requiredOpeningArea)
		{
			List<InsolationInterval.Interval> intersections = CreateValuesIntersections(pointInsolationIntervals);
			var roomInsolationInterval = new InsolationInterval();

			// Each candidate interval comes from CreateValuesIntersections. It counts for the room
			// only when the points sunlit over the whole of it carry enough opening area.
			for (int intervalIndex = 0; intervalIndex < intersections.Count; intervalIndex++)
			{
				double usedArea = 0;
				InsolationInterval.Interval currentInterval = intersections[intervalIndex];
				double middleTime = (currentInterval.Start + currentInterval.End) * 0.5;

				for (int valueIndex = 0; valueIndex < pointInsolationIntervals.Length; valueIndex++)
				{
					InsolationInterval pointsInsolationInterval = pointInsolationIntervals[valueIndex];
					// Start, end and midpoint are all tested, so a point whose own interval covers
					// only part of the candidate interval adds no area.
					if (pointsInsolationInterval.Contains(currentInterval.Start) &&
						pointsInsolationInterval.Contains(currentInterval.End) &&
						pointsInsolationInterval.Contains(middleTime))
					{
						// openingAreas is indexed in parallel with pointInsolationIntervals and
						// must be at least as long.
						usedArea += openingAreas[valueIndex];
					}

					// Scanning stops as soon as the required area is reached. Further points
					// cannot change the outcome.
					if (usedArea >= requiredOpeningArea)
					{
						break;
					}
				}

				if (usedArea >= requiredOpeningArea)
				{
					roomInsolationInterval.Add(currentInterval.Start, currentInterval.End);
				}
			}

			return roomInsolationInterval;
		}

		/// <summary>
		/// Updates insolation for <paramref name="group"/>.
		/// </summary>
		/// <param name="group">An <see cref="EvaluatedPointsGroup"/>.</param>
		/// <param name="radiosity">Radiosity to be used for the computation.</param>
		/// <returns>Null if there is no computation.</returns>
		protected IComputation Update(IEvaluatedPointsGroup group, Radiosity radiosity)
		{
			return null;
		}

		/// <summary>
		/// Processes insolation computation result.
		/// </summary>
		/// <param name="group">An <see cref="EvaluatedPointsGroup"/>.</param>
		/// <param name="points">An array of <see cref="EvaluatedPoint"/>.</param>
		/// <param name="values">An array of insolation intervals.</param>
		/// <param name="intersectionDistances">An array of distances where intersections.</param>
		/// <param name="desiredInsolationProperty">A property that defines desired insolation value.</param>
		protected void ProcessComputationResult(
			IEvaluatedPointsGroup group,
			EvaluatedPoint[] points,
			InsolationInterval[] values,
			List<List<double>> intersectionDistances,
			DynamicProperty desiredInsolationProperty)
		{
			// Room groups store the per-point values first, so the derived ProcessRoomInsolation
			// can read them. Surface groups compute the group statistics in the same pass.
			if (group is RoomInsolationGroupBase)
			{
				this.SetPointsValues(points, values, intersectionDistances);
				this.ProcessRoomInsolation(group, points, values);
			}
			else
			{
				this.ProcessInsolationOnSurface(group, points, values, intersectionDistances, desiredInsolationProperty);
			}

			// The flag is cleared only after all values are written. An exception above leaves the
			// results marked as stale.
			NeedsUpdate = false;
		}

		/// <summary>
		/// Processes room insolation.
		/// </summary>
		/// <param name="group">An <see cref="EvaluatedPointsGroup"/>.</param>
		/// <param name="points">An array of <see cref="EvaluatedPoint"/>.</param>
		/// <param name="values">An array of insolation intervals.</param>
		protected abstract void ProcessRoomInsolation(IEvaluatedPointsGroup group, EvaluatedPoint[] points, InsolationInterval[] values);

		/// <summary>
		/// Gets a value indicating whether a position interects occluding geometries and gets distance to those geometries.
		/// </summary>
		/// <param name="pointPosition">An <see cref="EvaluatedPoint"/> position.</param>
		/// <param name="toSunDirection">Normalized direction vector from <paramref name="pointPosition"/> to the sun.</param>
		/// <param name="occludingGeometriesBVH">A <see cref="BoundingVolumeHierarchy{ValueType}"/> containing occluding geometries.</param>
		/// <param name="openingGeometriesBVH">A <see cref="BoundingVolumeHierarchy{ValueType}"/> containing opening geometries.</param>
		/// <param name="context">A computation helper data.</param>
		/// <param name="distance">The distance to the closest intersection.</param>
		/// <returns>True when given position intersects occluding geometries, false otherwise.</returns>
		protected static bool Intersects(Vector3 pointPosition, Vector3 toSunDirection, BoundingVolumeHierarchy<IIntersectable<Vector3>> occludingGeometriesBVH, BoundingVolumeHierarchy<IIntersectable<Vector3>> openingGeometriesBVH, ComputationContext context, ref double distance)
		{
			// The same tolerance of 1e-06 is used for the BVH query, the opening test and the
			// self-hit filter below. Changing it shifts all three together.
			double tolerance = 1e-06;
			int intersectionsCount = 0;
			context.IntersectablesBuffer.Clear();
			openingGeometriesBVH.AddIntersectables(
				context.IntersectablesBuffer,
				ref pointPosition,
				ref toSunDirection,
				LineTypes.Line,
				tolerance);
			// A ray that crosses two or more opening geometries is treated as blocked. The
			// distance is set to -1 so that GetIntersectionDistances can tell this case apart from
			// a real obstacle distance.
			foreach (IIntersectable<Vector3> intersectable in context.IntersectablesBuffer)
			{
				if (intersectable.Intersects(pointPosition, toSunDirection, LineTypes.Line, tolerance))
				{
					intersectionsCount++;
					if (intersectionsCount > 1)
					{
						distance = -1d;
						return true;
					}
				}
			}

			// Both shared buffers are cleared before the occluder pass, so results from the
			// opening pass, or from the previous call on this context, are not counted.
			context.IntersectablesBuffer.Clear();
			context.IntersectionsBuffer.Clear();

			occludingGeometriesBVH.AddIntersectables(
				context.IntersectablesBuffer,
				ref pointPosition,
				ref toSunDirection,
				LineTypes.Line,
				tolerance);
			foreach (IIntersectable<Vector3> intersectable in context.IntersectablesBuffer)
			{
				intersectable.IntersectionPoints(
					context.IntersectionsBuffer,
					pointPosition,
					toSunDirection,
					LineTypes.Line,
					tolerance);
			}

			if (context.IntersectionsBuffer.Count == 0)
			{
				return false;
			}

			double minIntersectionDistanceSquared = double.MaxValue;
			bool intersects = false;

			// Check all intersections to find closest one.
			foreach (PointIntersection<Vector3> intersection in context.IntersectionsBuffer)
			{
				// Hits closer than sqrt(1e-06), that is 0.001, to the point are skipped, so the
				// surface the point lies on does not shadow itself.
				double distanceSquared = intersection.Point.DistanceSquared(pointPosition);
				if (distanceSquared < tolerance || distanceSquared > minIntersectionDistanceSquared)
				{
					continue;
				}

				minIntersectionDistanceSquared = distanceSquared;
				intersects = true;
			}

			// If every hit was filtered out, the distance becomes sqrt(double.MaxValue) and false
			// is returned. Callers should check the return value before using the distance.
			distance = Math.Sqrt(minIntersectionDistanceSquared);
			return intersects;
		}

		/// <summary>
		/// Gets all distances where intersections change.
		/// </summary>
		/// <param name="intersections">An array of intersections.</param>
		/// <param name="timeValues">An array of time values.</param>
		/// <param name="interval">The insolation values.</param>
		/// <param name="timeStep">Time between two evaluation steps.</param>
		/// <param name="intersectionDistances">An output distances where intersections changes its value.</param>
		protected static void GetIntersectionDistances(
			(bool intersects, double distance)[] intersections,
			double[] timeValues,
			InsolationInterval interval,
			double timeStep,
			List<double> intersectionDistances)
		{
			// double.MinValue marks that no sunlit interval is open. Time values are therefore
			// expected to be positive, since a start value of zero or below would read as "not
			// open".
			double startValue = double.MinValue;

			// Creating intervals
			for (int i = 0; i < timeValues.Length; i++)
			{
				var currentTimeValue = timeValues[i];
				bool currentIntersects = intersections[i].intersects;
				double intersectionDistance = intersections[i].distance;

				// Sun intersects.
				if (currentIntersects)
				{
					// Interval containing sun has ended.
					if (startValue > 0 && currentTimeValue - timeStep > startValue)
					{
						interval.Add(startValue, currentTimeValue - timeStep);
						startValue = double.MinValue;

						intersectionDistances.Add(intersectionDistance);
					}
				}
				else if (startValue < 0)
				{
					// When a sunlit run opens, the distance is taken from the previous, still
					// blocked step, so it describes the obstacle the sun just cleared.
					startValue = currentTimeValue;

					if (i > 0)
					{
						intersectionDistances.Add(intersections[i - 1].distance);
					}
					else
					{
						intersectionDistances.Add(intersectionDistance);
					}
				}
			}

			// A single negative distance means the first step was already unblocked because the
			// ray passed through more than one opening, and no later step closed an interval. The
			// distances become 2 and the interval spans the first to the last unblocked time
			// value.
			if (intersectionDistances.Count == 1 && intersectionDistances[0] < 0)
			{
				intersectionDistances[0] = 2d;
				intersectionDistances.Add(2d);

				// There is at least one unblocked step here, because a distance is only recorded
				// when an unblocked step opens an interval, so Min and Max do not see an empty
				// sequence.
				IEnumerable<int> indexes = LorsaRa.Common.Collections.Helper.IndexesOf(intersections, i => !i.intersects);

				int minIndex = indexes.Min();
				int maxIndex = indexes.Max();

				interval.Add(timeValues[minIndex], timeValues[maxIndex]);
			}
			else
			{
				// Distances come in start/end pairs: even indexes open an interval and odd ones
				// close it. A negative entry, from rays through several openings, takes its
				// partner's distance. If both partners are negative, both become 2.
				for (int i = 0; i < intersectionDistances.Count; i++)
				{
					if (intersectionDistances[i] >= 0)
					{
						continue;
					}

					int comparedIndex = i;
					// An even index relies on its odd partner being present. That holds only while
					// every opened interval was also closed and recorded.
					if (i % 2 == 0)
					{
						comparedIndex++;
					}
					else
					{
						comparedIndex--;
					}

					if (intersectionDistances[comparedIndex] < 0)
					{
						intersectionDistances[i] = intersectionDistances[comparedIndex] =
							2d;
					}
					else
					{
						intersectionDistances[i] = intersectionDistances[comparedIndex];
					}
				}
			}


			// Every interval needs exactly one start distance and one end distance, and later
			// consumers of IntersectionDistancesProperty rely on that pairing. A mismatch stops
			// the computation instead of storing misaligned data.
			if (intersectionDistances.Count != interval.Intervals.Length * 2)
			{
				throw new InvalidOperationException(
					$"Intersections count and intervals count values are invalid. " +
					$"intersections count:{intersectionDistances.Count}" +
					$", intervals count:{interval.Intervals.Length * 2} ");
			}
		}

		/// <summary>
		/// Processes insolation computed for points.
		/// </summary>
		/// <param name="points">An array of <see cref="EvaluatedPoint"/>.</param>
		/// <param name="values">An array of insolation intervals.</param>
		/// <param name="intersectionDistances">A distances where insolation should be determined.</param>
		private void SetPointsValues(
			EvaluatedPoint[] points,
			InsolationInterval[] values,
			List<List<double>> intersectionDistances)
		{
			DynamicProperty insolationProperty = this.Property;
			for (int i = 0; i < points.Length; i++)
			{
				points[i].SetValueFast(insolationProperty, values[i]);
				points[i].SetValueFast(IntersectionDistancesProperty, intersectionDistances[i]);
			}
		}

		/// <summary>
		/// Processes insolation computed for insolation values.
		/// </summary>
		/// <param name="group">An <see cref="EvaluatedPointsGroup"/>.</param>
		/// <param name="points">An array of <see cref="EvaluatedPoint"/>.</param>
		/// <param name="values">An array of insolation intervals.</param>
		/// <param name="intersectionDistances">A distances where insolation should be determined.</param>
		/// <param name="desiredInsolationProperty">A property that defines desired insolation.</param>
		private void ProcessInsolationOnSurface(
			IEvaluatedPointsGroup group,
			EvaluatedPoint[] points,
			InsolationInterval[] values,
			List<List<double>> intersectionDistances,
			DynamicProperty desiredInsolationProperty)
		{
			DynamicProperty insolationProperty = this.Property;
			double withDesiredInsolation = 0d;
			double min = double.MaxValue;
			double max = double.MinValue;
			double sum = 0d;
			// The same zero-means-default rule applies as in GetDesiredValue, but with 10800 s for
			// every group, since only non-room groups reach this method.
			var optimal = group.Value<double>(desiredInsolationProperty);
			if (optimal == 0d)
			{
				optimal = Insolation.Helper.MinimalSurfaceInsolation;
			}

			for (int i = 0; i < points.Length; i++)
			{
				// values and intersectionDistances must be index-aligned with points and at least
				// as long.
				double currentPointInsolation = values[i].InsolationLength;
				if (currentPointInsolation >= optimal)
				{
					withDesiredInsolation++;
				}

				if (currentPointInsolation > max)
				{
					max = currentPointInsolation;
				}

				if (currentPointInsolation < min)
				{
					min = currentPointInsolation;
				}

				sum += currentPointInsolation;

				points[i].SetValueFast(insolationProperty, values[i]);
				points[i].SetValueFast(IntersectionDistancesProperty, intersectionDistances[i]);
			}

			// The result is the share of points as a percentage. For example, 3 of 4 points at or
			// above the desired value gives 75. With no points the division gives NaN for the
			// percentage and mid, and min and max keep their seed values.
			withDesiredInsolation /= points.Length;
			withDesiredInsolation *= 100d;

			group.DP.SetValueFast(InsolationMinProperty, min);
			group.DP.SetValueFast(InsolationMaxProperty, max);
			group.DP.SetValueFast(InsolationMidProperty, sum / points.Length);
			group.DP.SetValueFast(InsolationPercentageProperty, withDesiredInsolation);
		}

		/// <summary>
		/// Populates <paramref name="occludingGeometries"/>, <paramref name="boundings"/>.
		/// </summary>
		/// <param name="areaNode">An area <see cref="ISceneNode{ValueType}"/>.</param>
		/// <param name="occludingNodes">Nodes of occluding geometries.</param>
		/// <param name="meshStep">Mesh step to use when mesh occluding geometries.</param>
		/// <param name="roundMeshStep">Mesh step to use when mesh round occluding geometries.</param>
		/// <param name="occludingGeometries">An output occluding geometries.</param>
		/// <param name="boundings">An output occluding geometries bounding boxes.</param>
		private static void AddOccludingGeometries(
			ISceneNode<Vector3> areaNode,
			IList<IGeometryNode> occludingNodes,
			double meshStep,
			double roundMeshStep,
			List<IIntersectable<Vector3>> occludingGeometries,
			List<PointTuple<Vector3>> boundings)
		{
			var surfaceChannels = new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position);
			var edgeChannels = new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position);
			// Both mesh parameter sets share the channel declarations and this minimum triangle
			// size of 100.
			double minTriangleSize = 100.0d;
			var parameters = new SurfaceMeshParameters<Vector3>(
				new UniformParametricCurveMesher(meshStep),
				new UniformParametricSurfaceMesher(meshStep),
				surfaceChannels,
				edgeChannels,
				minTriangleSize);
			var roundParameters = new SurfaceMeshParameters<Vector3>(
				new UniformParametricCurveMesher(roundMeshStep),
				new UniformParametricSurfaceMesher(roundMeshStep, true),
				surfaceChannels,
				edgeChannels,
				minTriangleSize);

			var openingNodes = new List<IGeometryNode>();

			// Openings are collected from the area itself when the node is an area, and otherwise
			// from its whole building.
			if (BuildingDesign.Project.Helper.IsArea(areaNode))
			{
				Opening.Helper.FindEnabledOpeningGeometryNodes(areaNode, openingNodes);
			}
			else
			{
				Opening.Helper.FindEnabledOpeningGeometryNodes(BuildingDesign.Project.Helper.Building(areaNode), openingNodes);
			}

			foreach (IGeometryNode occludingNode in occludingNodes)
			{
				IBoundingBox<Vector3> boundingBox = occludingNode.GlobalBoundingBox;

				// Nodes without a global bounding box are skipped, because the BVH needs one box
				// per intersectable. The two output lists stay index-aligned.
				if (boundingBox == null)
				{
					continue;
				}

				// A stored geometry mesh takes precedence and is triangulated into global space.
				// Otherwise the node's own intersectable is used.
				PolygonMesh geometryMesh = occludingNode.Value<PolygonMesh>(Opening.Helper.GeometryMeshProperty);
				if (geometryMesh != null)
				{
					IIntersectable<Vector3> occludingGeometry = geometryMesh
						.ToTriangles(parameters)
						.CreateIntersectable(occludingNode.GlobalTransformation);
					if (occludingGeometry != null)
					{
						occludingGeometries.Add(occludingGeometry);
						boundings.Add(new PointTuple<Vector3>(boundingBox.MinCorner, boundingBox.MaxCorner));
					}
				}
				else if (occludingNode != null)
				{
					IIntersectable<Vector3> occludingGeometry = occludingNode.Intersectable;

					if (occludingGeometry != null)
					{
						occludingGeometries.Add(occludingGeometry);
						boundings.Add(new PointTuple<Vector3>(boundingBox.MinCorner, boundingBox.MaxCorner));
					}
				}
			}
		}

		/// <summary>
		/// Creates a list of all intersections between <paramref name="values"/>.
		/// </summary>
		/// <param name="values">Insolation intervals of evaluated point group.</param>
		/// <returns>List of all intersections.</returns>
		private static List<InsolationInterval.Interval> CreateValuesIntersections(InsolationInterval[] values)
		{
			var intersections = new List<InsolationInterval.Interval>();
			foreach (InsolationInterval valuesInterval in values)
			{
				foreach (InsolationInterval.Interval interval in valuesInterval.Intervals)
				{
					InsolationInterval.AddIntersections(intersections, interval);
				}
			}

			return intersections;
		}

		/// <summary>
		/// Converts hours to short time string.
		/// </summary>
		/// <param name="hours">A time value to be converted.</param>
		/// <returns>String representation of short time.</returns>
		private static string HoursToTime(double hours)
		{
			// The output has the form "h:mm". Whole days are not included in the text.
			return TimeSpan.FromHours(hours).ToString("h':'mm");
		}

		/// <summary>
		/// Reusable scratch lists for Intersects. One instance should not be shared by concurrent
		/// ray casts, because every call clears and refills both lists.
		/// </summary>
		public class ComputationContext
		{
			public List<IIntersectable<Vector3>> IntersectablesBuffer;
			public List<PointIntersection<Vector3>> IntersectionsBuffer;

			public ComputationContext()
			{
				this.IntersectablesBuffer = new List<IIntersectable<Vector3>>();
				this.IntersectionsBuffer = new List<PointIntersection<Vector3>>();
			}
		}
	}
}
