/*
 * Computes how sunlight reaches the enabled points of an evaluated points group on one date.
 * Update reads the sun settings from the project, builds an InsolationComputation and subscribes
 * UpdateCompleted, and for a group inside an apartment it also refreshes that apartment's
 * insolated-rooms group. The computation runs Compute, which calls ComputePoint for each point in
 * turn; ComputePoint tests every sample time in parallel against occluding and opening geometry.
 * Compute returns the group, points, intervals and distances in a tuple, and UpdateCompleted
 * unpacks that tuple and passes it to ProcessComputationResult.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Computations;
using LorsaRa.Common.Containments;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;
using BuildingDesign;
using BuildingDesign.Computations;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.EN17037.EvaluatedPointsGroups;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Geolocation;
using BuildingDesign.Insolation;
using BuildingDesign.Insolation.EvaluatedPoints.ObservedValues;
using BuildingDesign.Insolation.Properties;
using BuildingDesign.Project;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using static BuildingDesign.Insolation.Helper;
using LorsaRa.Modelling.Scene.Nodes;

namespace BuildingDesign.EN17037.EvaluatedPoints.ObservedValues
{
	public class Insolation : InsolationBase, IEvaluatedPointValue, ISerializable, IHaveAvailableProperties, IEvaluatedPointValueAsync
	{
		protected Insolation(string name, EvaluatedPointValueMaterial material) : base(name, material)
		{
		}

		public string Id => "Insolation_EN17037";

		/// <summary>
		/// Yields an empty sequence, so no properties are offered for editing.
		/// </summary>
		public IEnumerable<IProperty> AvailableProperties { get { yield break; } }

		/// <summary>
		/// Only an InsolationComputation is expected here, because its date, location and sun
		/// settings drive the whole run.
		/// </summary>
		public ComputationResult Compute(Computation computation)
		{
			InsolationComputation? insolationComputation = computation as InsolationComputation;
			var group = insolationComputation!.EvaluatedPointsGroup;

			// Every result list built below lines up with this filtered array by index, so
			// disabled points get no entries.
			var points = group.EvaluatedPoints.Where(p => p.IsEnabled).ToArray();

			var area = group.Area();
			// Without an area there is no geometry to trace against. The null payload makes
			// UpdateCompleted skip processing.
			if (area.IsNull())
				return new ComputationResult(false, null);
			// This returns success with a null payload, so nothing is written back for grid groups
			// that belong to a room.
			if(!group.Room().IsNull() && group is GridNodeFactory)
			{
				return new ComputationResult(true, null);
			}

			var gridnodefactory2 = group as GridNodeOnSurfaceFactory;

			// ComputePoint later reads each point's WallNormalProperty to drop sun directions that
			// come from behind the surface.
			BuildingDesign.Insolation.Helper.SetWallNormalToPoints(gridnodefactory2, points);

			var gpsCoordinates = insolationComputation.GPSCoordinates;
			int day = insolationComputation.InsolationDate.Day;
			int month = insolationComputation.InsolationDate.Month;
			double angleToNorth = insolationComputation.AngleToNorth;
			var interval = insolationComputation.TimeInterval;
			var distances = new List<List<double>>();
			var resultsList = new List<InsolationInterval>();
			// Both hierarchies are built once per run and then shared by every point and every
			// parallel worker.
			var openingGeometriesBVH = GetOpeningIntersectables(area);
			var occludingGeometriesBVH = GetOcclusionIntersectables(area);

			var timeValues = ExtractTimeValues(interval);
			var minimalSunHeightAngle = insolationComputation.MinimalSunHeightAngle;

			// Progress below is i / Length. With 10 points the reports run 0.0, 0.1 … 0.9 as each
			// point finishes.
			insolationComputation.State.StepsTotal = points.Length;

			for (int i = 0; i < points.Length; i++)
			{
				var insolationInterval = new InsolationInterval();
				ComputePoint(points[i], timeValues, gpsCoordinates, angleToNorth, day, month,
							 minimalSunHeightAngle, occludingGeometriesBVH, openingGeometriesBVH, distances, insolationInterval);
				resultsList.Add(insolationInterval);
				insolationComputation.ReportProgress((double)i / points.Length, Resources.Insolation);
			}

			// The tuple's element types must match the cast in UpdateCompleted exactly, or the
			// cast yields null and the result is dropped.
			return new ComputationResult(true, Tuple.Create((IEvaluatedPointsGroup)group, points, resultsList.ToArray(), distances));
		}

		/// <summary>
		/// A null group yields 0 here, and the same holds for the mid and min getters.
		/// </summary>
		public double GetMaxValue(IEvaluatedPointsGroup? group)
		{
			if (!(group is null))
			{
				return group.Value(InsolationMaxProperty);
			}

			return 0;
		}

		public double GetMidValue(IEvaluatedPointsGroup? group)
		{
			if (!(group is null))
			{
				return group.Value(InsolationMidProperty);
			}

			return 0;
		}

		public double GetMinValue(IEvaluatedPointsGroup? group)
		{
			if (!(group is null))
			{
				return group.Value(InsolationMinProperty);
			}

			return 0;
		}

		public double GetDesiredMinimalValue(IEvaluatedPointsGroup? group)
		{
			return 0;
		}

		public double GetSurroundingsDesiredValue(IEvaluatedPointsGroup? group) => double.NaN;

		/// <summary>
		/// Returns only the insolation computation. The apartment group's Update is called for its
		/// effect, and its return value is not used.
		/// </summary>
		public IComputation[]? Update(IEvaluatedPointsGroup group, LightCalculator calculator)
		{
			Project.Project project = calculator.Project;
			var computation = new InsolationComputation(this, group,
				project.Value(BuildingDesign.Insolation.Helper.InsolationDateProperty),
				project.Value(BuildingDesign.Insolation.Helper.GPSCoordinatesProperty),
				project.Value(BuildingDesign.Insolation.Helper.AngleToNorthProperty),
				project.Value(BuildingDesign.Insolation.Helper.MinimalSunHeightAngleProperty),
				project.Value(BuildingDesign.Insolation.Helper.TimeIntervalProperty));

			computation.ComputationCompleted += UpdateCompleted;

			var apartment = group.Apartment();
			if (!(apartment is null))
			{
				// The first call for an apartment creates and attaches its
				// ApartmentInsolationGroup, and later calls reuse that group.
				var insc = apartment.Children.OfType<ApartmentInsolationGroup>().FirstOrDefault();
				if (insc is null)
				{
					insc = ApartmentInsolationGroup.CreateInitialized(group.Layer);
					apartment.Children.Add(insc);
				}
				var overheatedRooms = (insc.ObservedValue as InsolatedRooms);
				overheatedRooms!.Update(insc, calculator);
			}
			return new[] { computation };
		}

		/// <summary>
		/// A group counts as computed once any enabled child holds a value for Property.
		/// </summary>
		public bool IsComputed(IEvaluatedPointsGroup group)
		{
			return group.Children.Any(ch => ch.IsEnabled && ch.DP.Contains(Property));
		}

		public void OnObservedValueChanged(IEvaluatedPointsGroup group)
		{
			// Only room groups with no desired value are seeded, so a value that is already set is
			// never overwritten.
			if (group is RoomInsolationGroup && !group.DP.Contains(DesiredInsolationProperty))
			{
				group.DP.SetValueFast(DesiredInsolationProperty, BuildingDesign.Insolation.Helper.MinimalRoomInsolation);
			}
		}

		public static Insolation CreateInitialized(string name)
		{
			var material = new EvaluatedPointValueMaterial();
			material.SetViewEvaluationPointsValues(true);
			material.SetViewEvaluationPoints(true);
			return new Insolation(name, material);
		}

		/// <summary>
		/// distances and interval are both optional. Each element of the per-sample result array
		/// records whether the sun is blocked at that time and the hit distance.
		/// </summary>
		public static void ComputePoint(EvaluatedPoint point, double[] timeValues, GPSCoordinates gpsCoordinates, 
									 double angleToNorth, int day, int month, double minimalSunHeightAngle,
									 BoundingVolumeHierarchy<IIntersectable<Vector3>> occludingGeometriesBVH,
									 BoundingVolumeHierarchy<IIntersectable<Vector3>> openingGeometriesBVH,
									 List<List<double>>? distances, InsolationInterval? interval)			
		{
			var values = new List<double>();
			var normal = point.Value(WallNormalProperty);
			// A zero normal means the point has no wall, and then every sun direction is
			// ray-tested.
			bool hasNormal = normal.NormSquared > 1e-09;

			Vector3 pointPosition = Vector3.Zero;
			// The position is the local origin mapped to world space. With no transformation it
			// stays at Vector3.Zero.
			point.GlobalTransformation?.TransformPoint(ref pointPosition);

			// Each parallel iteration writes only its own slot, so the array needs no locking.
			var results = new (bool isBlocked, double distance)[timeValues.Length]; // isBlocked, distance
			// Each worker thread gets its own ComputationContext, which is passed to Intersects.
			// The final step has nothing to release.
			Parallel.For(0, timeValues.Length,
				LorsaRa.Lighting.Radiosity.Radiosity.CreateParallelOptions(),
				() => new ComputationContext(), // initialize thread-local context
				(i, state, context) =>
				{
					if (!Helper.GetToSunDirection(gpsCoordinates, day, month, timeValues[i], angleToNorth, 
										   minimalSunHeightAngle, out Vector3 toSunDirection))
					{
						// Sun below horizon or blocked
						results[i] = (true, -1);
						return context;
					}

					bool computeRadiosity = true;
					// A dot product of zero or less puts the sun on or behind the wall plane. For
					// example, normal (1,0,0) and sun (-0.5,0,0.87) give -0.5, so the sample is
					// marked blocked without casting a ray.
					if (hasNormal && toSunDirection.DotProduct(normal) <= 0)
					{
						// Sun from the opposite side
						computeRadiosity = false;
					}

					if (computeRadiosity)
					{
						// Stays -1 unless Intersects reports a hit distance.
						double distance = -1;
						bool blocked = Intersects(pointPosition, toSunDirection,
													occludingGeometriesBVH, openingGeometriesBVH,
													context, ref distance);
						results[i] = (blocked, distance);
					}
					else
					{
						results[i] = (true, -1); // always blocked
					}

					return context;
				},
				(ComputationContext buffer) => 
				{ 
				}
			);

			// This runs after Parallel.For returns, so every slot is filled. Compute calls
			// ComputePoint one point at a time, so distances gains one list per point in point
			// order.
			GetIntersectionDistances(results, timeValues, interval, 60, values);
			distances?.Add(values);
		}

		protected void UpdateCompleted(object sender, ComputationCompletedEventArgs eventArgs)
		{
			var result = eventArgs.Result as Tuple<IEvaluatedPointsGroup, EvaluatedPoint[], InsolationInterval[], List<List<double>>>;

			// Canceled runs and failed or null results leave the group's stored values untouched.
			if (!eventArgs.Canceled && !(result is null))
			{
				ProcessComputationResult(result.Item1, result.Item2, result.Item3, result.Item4, DesiredInsolationProperty);
			}
		}

		protected override void ProcessRoomInsolation(IEvaluatedPointsGroup group, EvaluatedPoint[] points, InsolationInterval[] values)
		{
			// Folds every point's interval into one room interval. An empty array stores a fresh,
			// unmerged interval.
			var resultInterval = new InsolationInterval();
			foreach (var value in values)
				resultInterval.Merge(value);

			group.DP.SetValueFast(InsolationProperty, resultInterval);
		}

		/// <summary>
		/// These explicit interface members forward to the inherited base members.
		/// </summary>
		string IEvaluatedPointValue.Name => base.Name;
		DynamicProperty IEvaluatedPointValue.Property => base.Property;
		bool IEvaluatedPointValue.NeedsUpdate => base.NeedsUpdate;
		EvaluatedPointValueMaterial IEvaluatedPointValue.Material => base.Material;
		IValuesProvider IEvaluatedPointValue.ValuesProvider => base.ValuesProvider;
		IEnumerable<IProperty> IEvaluatedPointValue.ReportProperties => base.ReportProperties;
		double IEvaluatedPointValue.GetDesiredValue(IEvaluatedPointsGroup group)
		{
			return base.GetDesiredValue(group);
		}
		void ISerializable.Serialize(ISerializationData data)
		{
			base.Serialize(data);
		}

		/// <summary>
		/// Holds the inputs for one run. The base receives the background and main-thread
		/// schedulers, and RunFunction is assigned inside the constructor body because it refers to
		/// this instance's Compute.
		/// </summary>
		private class InsolationComputation : Computation, IComparable
		{
			public InsolationComputation(Insolation insolation, IEvaluatedPointsGroup group, DateTime insolationDate, 
				GPSCoordinates gpsCoordinates, double angleToNorth, double minimalSunHeightAngle, IInterval<double> timeInterval)
				: base(((AppInitialization)AppInitialization<BuildingDesignInitialization>.Instance).BackgroundTaskScheduler,
					   ((AppInitialization)AppInitialization<BuildingDesignInitialization>.Instance).MainThreadTaskScheduler,
					   (RunFunctionDelegate)null)
			{
				ValidationHelper.ValidateNonNullArgument(insolation, nameof(insolation));
				ValidationHelper.ValidateNonNullArgument(group, nameof(group));
				_insolation = insolation;
				EvaluatedPointsGroup = group;
				State.StateMessage = Resources.Insolation;
				// A DispatcherTimer is tied to the dispatcher of the thread that creates it. Its
				// 100 ms tick re-reports progress while Compute runs.
				_progressTimer = new DispatcherTimer();
				_progressTimer.Tick += OnProgressTimerTick;
				_progressTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
				TimeInterval = timeInterval;
				RunFunction = Compute;

				InsolationDate = insolationDate;
				_gpsCoordinates = gpsCoordinates;
				AngleToNorth = angleToNorth;
				MinimalSunHeightAngle = minimalSunHeightAngle;
			}

			public DateTime InsolationDate { get; }
			public GPSCoordinates GPSCoordinates => _gpsCoordinates;
			public IEvaluatedPointsGroup EvaluatedPointsGroup { get; }
			public double AngleToNorth { get; }
			public double MinimalSunHeightAngle { get; }
			public IInterval<double> TimeInterval { get; }

			/// <summary>
			/// Orders this computation after any RadiosityComputation and treats it as equal to
			/// everything else.
			/// </summary>
			public int CompareTo(object obj)
			{
				if (obj is RadiosityComputation)
				{
					return 1;
				}
				return 0;
			}

			/// <summary>
			/// Stops the timer and unhooks the handler so that no ticks reach a disposed
			/// computation.
			/// </summary>
			public override void Dispose()
			{
				base.Dispose();
				_progressTimer.Stop();
				_progressTimer.Tick -= OnProgressTimerTick;
			}

			private ComputationResult Compute(object parameter)
			{
				// The timer ticks only while the run is active.
				_progressTimer.Start();
				var result = _insolation.Compute(this);
				_progressTimer.Stop();
				return result;
			}

			private void OnProgressTimerTick(object? sender, EventArgs e)
			{
				// Re-sends the latest progress so observers keep refreshing between per-point
				// reports.
				ReportProgress(State.Progress, State.StateMessage);
			}

			private readonly GPSCoordinates _gpsCoordinates;
			private readonly Insolation _insolation;
			private readonly DispatcherTimer _progressTimer;
		}

		/// <summary>
		/// Rebuilds an Insolation from serialized data. The name falls back to Resources.Insolation
		/// when it is missing.
		/// </summary>
		public new class Activator : LorsaRa.Common.XML.IObjectActivator
		{
			/// <summary>
			/// Returning false signals that FillProperties is not used, which is why that method
			/// throws.
			/// </summary>
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				return new Insolation(data.GetPropertyValue("Name", (string?)null) ?? Resources.Insolation,
						   data.GetPropertyValue("Material", (EvaluatedPointValueMaterial?)null)!);
			}

			public void FillProperties(IDeserializationData data, object item)
			{
				throw new NotSupportedException();
			}
		}
	}
}
