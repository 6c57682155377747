/*
 * Computes how long the sun reaches the enabled points of an evaluated-points group and stores the
 * processed result on the group. Update reads the date, GPS coordinates, angle to north, minimal
 * sun height and time interval from the project into an InsolationComputation, subscribes
 * UpdateCompleted, and also refreshes an apartment-level insolation group. When the computation
 * runs, it calls Compute, which builds occlusion and opening hierarchies once per run and calls
 * ComputePoint for each point. ComputePoint samples sun directions in parallel and ray-tests them.
 * The finished tuple goes to ProcessComputationResult, with ProcessRoomInsolation weighting room
 * results by opening area.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Computations;
using LorsaRa.Common.Containments;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;
using BuildingDesign.Computations;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Geolocation;
using BuildingDesign.Computations.Summary.Results;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using System.Buffers;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using System.Threading.Tasks;
using BuildingDesign.Insolation.EvaluatedPoints.ObservedValues;
using BuildingDesign.Project;
using BuildingDesign.Mimetra.EvaluatedPointsGroups;

namespace BuildingDesign.Mimetra.EvaluatedPoints.ObservedValues;

public class Insolation : InsolationBase, IEvaluatedPointValue, INotifyPropertyChanged, ISerializable, IHaveAvailableProperties, IEvaluatedPointValueAsync
{
    #region factory methods

    /// <summary>
    /// The same identifier is used for every instance, since it is the type name rather than the
    /// instance name.
    /// </summary>
    public string Id => nameof(Insolation);

    /// <summary>
    /// The constructor is protected, so this method and Activator are the ways to create an
    /// instance; this one switches on point values, points, iso lines and filled iso lines in a new
    /// material.
    /// </summary>
    public static Insolation CreateInitialized(string name)
    {
        EvaluatedPointValueMaterial m = new EvaluatedPointValueMaterial();
        m.SetViewEvaluationPointsValues(true);
        m.SetViewEvaluationPoints(true);
        m.SetViewIsoLines(true);
        m.SetViewFilledIsoLines(true);

        return new Insolation(name, m);
    }
    #endregion

    #region Properties
    /// <summary>
    /// Yields only material properties whose group text equals the resource
    /// "ViewEvaluationPointsSettings", each wrapped via MaterialProperty.SubProperty; yields
    /// nothing when Material is null.
    /// </summary>
    public virtual IEnumerable<IProperty> AvailableProperties
    {
        get
        {

            if (Material != null)
            {
                foreach (IProperty property in Material.AvailableProperties)
                {
                    if (string.Equals(property.GetGroupText(), ResourceValue<string>.GetValue("ViewEvaluationPointsSettings")))
                        yield return MaterialProperty.SubProperty(property);
                }
            }
        }
    }
    #endregion
    protected Insolation(string name, EvaluatedPointValueMaterial material) : base(name, material)
    {
    }

    #region methods

    #region compute
    /// <summary>
    /// The argument must be an InsolationComputation: the as-cast gives null for any other type,
    /// and the next line dereferences it.
    /// </summary>
    public ComputationResult Compute(Computation computation)
    {
        var insolationComputation = computation as InsolationComputation;
        IEvaluatedPointsGroup group = insolationComputation!.EvaluatedPointsGroup;
        // Only enabled points are computed, and this array's order is the order of the intervals
        // and distances in the result.
        var points = group.EvaluatedPoints.Where(p => p.IsEnabled).ToArray();

        var area = group.Area();
        // Without an area the run reports failure and no point is computed.
        if (area == null)
        {
            return new ComputationResult(false);
        }

        if (group.Room() != null)
        {
            // Grid groups inside a room return success with no payload, so UpdateCompleted's tuple
            // pattern does not match and nothing is processed for them.
            if (group is GridNodeFactory)
                return new ComputationResult(true);
        }

        var wallGrid2 = group as GridNodeOnSurfaceFactory;
        BuildingDesign.Insolation.Helper.SetWallNormalToPoints(wallGrid2, points);


        GPSCoordinates gpsCoordinates = insolationComputation.GPSCoordinates;
        int day = insolationComputation.InsolationDate.Day;
        int month = insolationComputation.InsolationDate.Month;
        double angleToNorth = insolationComputation.AngleToNorth;
        double minimalSunHeightAngle = insolationComputation.MinimalSunHeightAngle;

        var timeInterval = insolationComputation.TimeInterval;

        // Receives one list per point, appended by ComputePoint in point order.
        List<List<double>>? distances = [];
        var insolationIntervals = new List<InsolationInterval>();
        // Both hierarchies are built once from the area and then shared by every point and every
        // parallel time sample.
        var occludingGeometriesBvh = GetOcclusionIntersectables(area);
        var openingGeometriesBvh = GetOpeningIntersectables(area);
        var timeValues = BuildingDesign.Insolation.Helper.ExtractTimeValues(timeInterval);

        // Progress is reported as i / points.Length before the current point is counted, so 4
        // points report 0, 0.25, 0.5 and 0.75, and never 1.0 from this loop.
        insolationComputation.State.StepsTotal = points.Length;

        double horizontalAngleLimit = 0;
        // The default of 0 turns off the horizontal-normal test in ComputePoint.
        if (group.DP.Contains(Helper.HorizontalAngleLimitProperty))
            horizontalAngleLimit = group.Value<double>(Helper.HorizontalAngleLimitProperty);

        for (int i = 0; i < points.Length; i++)
        {
            var pointInsolation = new InsolationInterval();
            ComputePoint(points[i], timeValues, gpsCoordinates, angleToNorth, horizontalAngleLimit, minimalSunHeightAngle, day, month, occludingGeometriesBvh, openingGeometriesBvh, distances, pointInsolation);
            insolationIntervals.Add(pointInsolation);

            insolationComputation.ReportProgress((double) i / points.Length, BuildingDesign.Insolation.Properties.Resources.Insolation);
        }
        
        // The tuple's exact type must match the pattern in UpdateCompleted, or the result is
        // ignored.
        return new ComputationResult(true, new Tuple<IEvaluatedPointsGroup, EvaluatedPoint[], InsolationInterval[], List<List<double>>>(group, points, [..insolationIntervals], distances ));
    }


    /// <summary>
    /// Gets the stored max value for group.
    /// </summary>
    /// <param name="group">Evaluated point group.</param>
    /// <returns>Value.</returns>
    public double GetMaxValue(IEvaluatedPointsGroup? group)
    {
        if (group!= null)
            return group.Value<double>(InsolationMaxProperty);
        return 0.0;
    }

    /// <summary>
    /// A null group gives 0.0, as in the max and min getters.
    /// </summary>
    public double GetMidValue(IEvaluatedPointsGroup? group)
    {
        if (group!= null)
            return group.Value<double>(InsolationMidProperty);
        return 0.0;
    }

    public double GetMinValue(IEvaluatedPointsGroup? group)
    {
        if (group!= null)
            return group.Value<double>(InsolationMinProperty);
        return 0.0;
    }

    /// <summary>
    /// The desired minimal value is 0 for every group.
    /// </summary>
    public double GetDesiredMinimalValue(IEvaluatedPointsGroup group)
    {
        return 0;
    }

    /// <summary>
    /// NaN means no surroundings target exists for this value.
    /// </summary>
    public double GetSurroundingsDesiredValue(IEvaluatedPointsGroup group)
    {
        return double.NaN;
    }
    
    /// <summary>
    /// The project settings are read once here, so later changes to them do not affect a
    /// computation that has already been created. Only the insolation computation is returned; the
    /// apartment group's Update result is not added to the array.
    /// </summary>
    public IComputation[] Update(IEvaluatedPointsGroup group, LightCalculator calculator)
    {
        Project.Project project = calculator.Project;

        var insolationComputation = new InsolationComputation(this, group,
            project.Value<DateTime>(BuildingDesign.Insolation.Helper.InsolationDateProperty),
            project.Value<GPSCoordinates>(BuildingDesign.Insolation.Helper.GPSCoordinatesProperty), 
            project.Value<double>(BuildingDesign.Insolation.Helper.AngleToNorthProperty),
            project.Value<double>(BuildingDesign.Insolation.Helper.MinimalSunHeightAngleProperty), 
            project.Value<IInterval<double>>(BuildingDesign.Insolation.Helper.TimeIntervalProperty));

        // Subscribed before the computation is returned, so the result reaches
        // ProcessComputationResult.
        insolationComputation.ComputationCompleted += UpdateCompleted;

        var area = group.Apartment();


        if (area is not null)
        {
            var insolationAreaGroup =
                area.Children.OfType<ApartmentInsolationGroup>().FirstOrDefault();
            // An ApartmentInsolationGroup is created only when the apartment has none, so repeated
            // updates reuse the first one found.
            if (insolationAreaGroup is null)
            {
                using (project.ActionStack.Suppress())
                {
                    insolationAreaGroup = ApartmentInsolationGroup.CreateInitialized(group.Layer);

                    area.Children.Add(insolationAreaGroup);
                }
            }
            // The apartment update is skipped when the group's observed value is not an
            // InsolationArea.
            var insolationArea = insolationAreaGroup.ObservedValue as InsolationArea;
            insolationArea?.Update(insolationAreaGroup, calculator);
        }

        var computations = new [] { insolationComputation };
        return computations;
    }

    /// <summary>
    /// The value counts as computed as soon as any enabled child holds Property, even if other
    /// children do not.
    /// </summary>
    public bool IsComputed(IEvaluatedPointsGroup group)
    {
        return group.Children.Any(ch => ch.IsEnabled && ch.DP.Contains(Property));
    }

    /// <summary>
    /// Defaults are written only when absent, so values already on the group survive. Room groups
    /// get MinimalRoomInsolation, all other groups get MinimalSurfaceInsolation, and the horizontal
    /// limit gets 0, which turns its test off.
    /// </summary>
    public void OnObservedValueChanged(IEvaluatedPointsGroup group)
    {
        double desiredInsolation;
        if (group is RoomInsolationGroup)
            desiredInsolation = BuildingDesign.Insolation.Helper.MinimalRoomInsolation;
        else
            desiredInsolation = BuildingDesign.Insolation.Helper.MinimalSurfaceInsolation;

        if (!group.DP.Contains(DesiredInsolationProperty))
            group.DP.SetValueFast(DesiredInsolationProperty, desiredInsolation);

        if (!group.DP.Contains(Helper.HorizontalAngleLimitProperty))
            group.DP.SetValueFast(Helper.HorizontalAngleLimitProperty, 0.0);
    }

    public override void Clear(IEvaluatedPointsGroup group, bool clearDesiredValue)
    {
        base.Clear(group, clearDesiredValue);
        // The horizontal angle limit is treated like a desired value, so it is cleared only when
        // desired values are cleared.
        if (clearDesiredValue)
            group.DP.ClearValueFast(Helper.HorizontalAngleLimitProperty);
    }

    /// <summary>
    /// Immutable snapshot of the inputs for one run, with RunFunction pointing at Compute. While
    /// that runs, a 100 ms timer republishes State.Progress so the UI sees the fraction set by
    /// ReportProgress.
    /// </summary>
    private class InsolationComputation : Computation, IComparable
    {
        private Insolation _insolation;
        /// <summary>
        /// A DispatcherTimer belongs to the dispatcher of the thread that creates it, so its ticks
        /// run on the thread that constructed this computation.
        /// </summary>
        private DispatcherTimer _progressTimer;

        public InsolationComputation(Insolation insolation, IEvaluatedPointsGroup group, DateTime insolationDate,
            GPSCoordinates gpsCoordinates, double angleToNorth, double minimalSunHeightAngle,
            IInterval<double> timeInterval) : base(AppInitialization<BuildingDesignInitialization>.Instance.BackgroundTaskScheduler, AppInitialization<BuildingDesignInitialization>.Instance.MainThreadTaskScheduler, null)
        {
            ValidationHelper.ValidateNonNullArgument(insolation, nameof(insolation));
            ValidationHelper.ValidateNonNullArgument(group, nameof(group));
            _insolation = insolation;
            this.EvaluatedPointsGroup = group;
            this.State.StateMessage = BuildingDesign.Insolation.Properties.Resources.Insolation;

            _progressTimer = new DispatcherTimer();
            _progressTimer.Tick += OnProgressTimerTick;
            _progressTimer.Interval = TimeSpan.FromMilliseconds(100);
            
            this.RunFunction = Compute;
            this.InsolationDate = insolationDate;
            this.GPSCoordinates = gpsCoordinates;
            this.AngleToNorth = angleToNorth;
            this.MinimalSunHeightAngle = minimalSunHeightAngle;
            this.TimeInterval = timeInterval;
        }

        public DateTime InsolationDate { get; }
        public GPSCoordinates GPSCoordinates { get; }
        public IEvaluatedPointsGroup EvaluatedPointsGroup { get; }
        public double AngleToNorth { get; }
        public double MinimalSunHeightAngle { get; }
        public IInterval<double> TimeInterval { get; }

        /// <summary>
        /// Orders this computation after any RadiosityComputation and as equal to everything else.
        /// </summary>
        public int CompareTo(object? obj)
        {
            if (obj is RadiosityComputation)
                return 1;
            return 0;
        }

        /// <summary>
        /// Stops the timer and detaches the handler so the timer no longer calls into this disposed
        /// computation.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            _progressTimer.Stop();
            _progressTimer.Tick -= OnProgressTimerTick;
        }

        private ComputationResult Compute(object? parameter)
        {
            // The timer runs only for the duration of the computation call.
            _progressTimer.Start();
            var result = _insolation.Compute(this);
            _progressTimer.Stop();

            return result;
        }

        private void OnProgressTimerTick(object? sender, EventArgs e)
        {
            ReportProgress(State.Progress, State.StateMessage);
        }
    }

    /// <summary>
    /// Fills one entry per time sample as (blocked, distance), where true means no direct sun at
    /// that time. The entries are then converted into the interval and into this point's list of
    /// distances.
    /// </summary>
    public static void ComputePoint(EvaluatedPoint point, double[] timeValues, GPSCoordinates gpsCoordinates, double angleToNorth, double horizontalAngleLimit, double minimalSunHeightAngle, int day,
        int month, BoundingVolumeHierarchy<IIntersectable<Vector3>> occludingGeometriesBVH, BoundingVolumeHierarchy<IIntersectable<Vector3>> openingGeometriesBVH, List<List<double>>? distances, InsolationInterval interval)
    {
        List<double> intervals = new List<double>();
        var normal = point.Value<Vector3>(BuildingDesign.Insolation.Helper.WallNormalProperty);
        // A normal with a squared length of at most 1e-9, such as a zero vector, counts as absent
        // and disables the facing test.
        var hasNormal = normal.NormSquared > 1e-9;
        var hasHorizontalNormal = false;
        // GetHorizontalNormal may change normal by ref; its return value decides whether the
        // horizontal angle test applies.
        if ((horizontalAngleLimit > 0)) 
            hasHorizontalNormal = BuildingDesign.Insolation.Helper.GetHorizontalNormal(ref normal);
        // The point position is the origin moved by the global transformation, and stays at zero
        // when there is no transformation.
        Vector3 pointPosition = Vector3.Zero;
        point.GlobalTransformation?.TransformPoint(ref pointPosition);

        (bool, double)[] results = new (bool, double)[timeValues.Length];
        // Each worker gets its own ComputationContext for the ray queries; the final per-thread
        // action does nothing.
        Parallel.For(0, timeValues.Length, LorsaRa.Lighting.Radiosity.Radiosity.CreateParallelOptions(), () => new ComputationContext(),
            (i, state, context) =>
            {
                // When no sun direction is returned, the sample counts as blocked with distance
                // -1.
                if (Helper.GetToSunDirection(gpsCoordinates, day, month, timeValues[i], angleToNorth, minimalSunHeightAngle,
                        out var toSunDirection))
                {
                    // Here true means the sample still needs a ray test. A sun behind the surface
                    // (dot product of 0 or less) sets it to false, and the sample is then recorded
                    // as blocked.
                    var isOccluded = true;
                    if (hasNormal && toSunDirection.DotProduct(normal) <= 0)
                        isOccluded = false;

                    // Drops the X2 component and renormalizes, then keeps the sample only if the
                    // angle to the horizontal normal is below π/2 minus the limit. For example, a
                    // limit of 0.2 rad keeps angles under about 1.371 rad.
                    if (isOccluded && hasHorizontalNormal)
                    {
                        var projectedToSunDir = toSunDirection;
                        projectedToSunDir.X2 = 0.0;
                        projectedToSunDir.Normalize();
                        isOccluded = LorsaRa.Math.LinearAlgebra.Helper.AngleNormalized(normal, projectedToSunDir) < Math.PI * 0.5 - horizontalAngleLimit;
                    }
                    
                    if (isOccluded)
                    {
                        // Starts at -1 and is overwritten by Intersects through the ref argument.
                        var distance = -1.0;
                        var intersect = InsolationBase.Intersects(pointPosition, toSunDirection, occludingGeometriesBVH,
                            openingGeometriesBVH, context, ref distance);
                        results[i] = (intersect, distance);
                    }
                    else
                    {
                        results[i] = (true, -1);
                    }
                }
                else
                {
                    results[i] = (true, -1.0);
                }

                return context;
            },
            _ => { });

        // The 60.0 is passed as given; this call converts the per-sample results into the interval
        // and the distance list.
        InsolationBase.GetIntersectionDistances(results, timeValues, interval, 60.0, intervals);

        // When distances is null, the per-point distances are discarded.
        distances?.Add(intervals);
    }
    #endregion
    #region result processing

    protected void UpdateCompleted(object sender, ComputationCompletedEventArgs eventArgs)
    {
        // Canceled runs and payload-less results, such as room grids, are skipped.
        if (eventArgs.Result is Tuple<IEvaluatedPointsGroup, EvaluatedPoint[], InsolationInterval[], List<List<double>>> tuple)
        {
            if (!eventArgs.Canceled && tuple != null)
            {
                this.ProcessComputationResult(tuple.Item1, tuple.Item2, tuple.Item3, tuple.Item4, DesiredInsolationProperty);
            }
        }
    }

    protected override void ProcessRoomInsolation(IEvaluatedPointsGroup group, EvaluatedPoint[] points,
        InsolationInterval[] values)
    {
        double area = 0.0;
        // area is the room's Area divided by 10.0, so an Area of 250 gives 25.0; it stays 0 when
        // the group has no Room.
        if (group.Room() is BuildingDesign.Room.Room r)
        {
            area = (double) r.Area / 10.0;
        }
        // Opening areas are read in point order so that each one lines up with its entry in
        // values.
        var openingAreas = points.Select(p => p.Value<double>(BuildingDesign.Insolation.Helper.OpeningAreaProperty)).ToArray();
        var intervals = InsolationBase.ComputeRoomInsolationInterval(values, openingAreas, area);
        group.DP.SetValueFast(InsolationProperty, intervals);
    }

    #endregion
    #endregion

    /// <summary>
    /// The explicit interface members forward to the inherited members of the same name.
    /// </summary>
    string IEvaluatedPointValue.Name => Name;
    DynamicProperty IEvaluatedPointValue.Property => Property;
    bool IEvaluatedPointValue.NeedsUpdate => NeedsUpdate;
    EvaluatedPointValueMaterial IEvaluatedPointValue.Material => Material;
    IValuesProvider IEvaluatedPointValue.ValuesProvider => ValuesProvider;
    IEnumerable<IProperty> IEvaluatedPointValue.ReportProperties => ReportProperties;
    double IEvaluatedPointValue.GetDesiredValue(IEvaluatedPointsGroup group)
    {
        return GetDesiredValue(group);
    }

    /// <summary>
    /// With CanFillProperties false, all state comes from CreateObject; a missing Name falls back
    /// to the localized Insolation resource.
    /// </summary>
    public class Activator : IObjectActivator
    {
        public bool CanFillProperties => false;

        public object CreateObject(IDeserializationData data)
        {
            return new Insolation(data.GetPropertyValue<string>("Name") ?? BuildingDesign.Insolation.Properties.Resources.Insolation, data.GetPropertyValue<EvaluatedPointValueMaterial>("Material"));
        }

        public void FillProperties(IDeserializationData data, object item)
        {
        }
    }

    void ISerializable.Serialize(ISerializationData data)
    {
        // Serialization is left entirely to the base class, which writes the name and material
        // that Activator reads back.
        base.Serialize(data);
    }
}
