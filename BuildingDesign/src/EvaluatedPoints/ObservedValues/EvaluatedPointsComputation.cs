using LorsaRa.Common.Computations;
using LorsaRa.Common;
using LorsaRa.Lighting.Radiosity;
using System;
using System.Windows.Threading;
using BuildingDesign.EvaluatedPointsGroups;

namespace BuildingDesign.EvaluatedPoints.ObservedValues
{
    /// <summary>
    /// Evaluated points computation.
    /// </summary>
    public class EvaluatedPointsComputation: Computation
    {
        /// <summary>
        /// Radiosity instance.
        /// </summary>
        private Radiosity _radiosity;
        /// <summary>
        /// Observed value.
        /// </summary>
        private IEvaluatedPointValueAsync? _evaluatedPointValue;
        /// <summary>
        /// Evaluated point group.
        /// </summary>
        private IEvaluatedPointsGroup? _evaluatedPointsGroup;
        /// <summary>
        /// Timer used for progress reporting.
        /// </summary>
        private DispatcherTimer? _progressTimer;
        /// <summary>
        /// Computation sort order.
        /// </summary>
        private int _sortIndex = 0;
        /// <summary>
        /// Initializes new instance of the <see cref="EvaluatedPointsComputation"/> class.
        /// </summary>
        /// <param name="radiosity">Radiosity object.</param>
        /// <param name="evaluatedPointValue">Observed value.</param>
        /// <param name="group">Evaluated point group.</param>
        /// <param name="sortIndex">Computation sort order.</param>
        public EvaluatedPointsComputation(Radiosity radiosity, IEvaluatedPointValueAsync evaluatedPointValue, IEvaluatedPointsGroup group, int sortIndex = 0) :
            base(AppInitialization<BuildingDesignInitialization>.Instance.BackgroundTaskScheduler, AppInitialization<BuildingDesignInitialization>.Instance.MainThreadTaskScheduler)
        {
            // All three dependencies are required; null fails at construction instead of inside
            // the background run.
            ValidationHelper.ValidateNonNullArgument(radiosity, nameof(radiosity));
            ValidationHelper.ValidateNonNullArgument(evaluatedPointValue, nameof(evaluatedPointValue));
            ValidationHelper.ValidateNonNullArgument(group, nameof(group));
            _radiosity = radiosity;
            _evaluatedPointValue = evaluatedPointValue;
            _evaluatedPointsGroup = group;
            _sortIndex = sortIndex;
            // The timer belongs to the constructing thread's dispatcher, so the object should be
            // created on the UI thread for ticks to reach the UI.
            _progressTimer = new DispatcherTimer();
            _progressTimer.Tick += OnProgressTimerTick;
            // Progress is reported about ten times a second, no matter how often the computation
            // updates State.
            _progressTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);

            // The base computation runs Compute on the background scheduler given to the base
            // constructor.
            RunFunction = Compute;
        }
        /// <summary>
        /// Gets radiosity.
        /// </summary>
        public Radiosity Radiosity => _radiosity;
        /// <summary>
        /// Associated evaluated points group
        /// </summary>
        public IEvaluatedPointsGroup? EvaluatedPointsGroup => _evaluatedPointsGroup;
        /// <summary>
        /// Gets sort index.
        /// </summary>
        public int SortIndex => _sortIndex;
        /// <inheritdoc/>
        public override void Dispose()
        {
            // The timer is stopped and unhooked so a pending tick cannot report progress after
            // disposal; fields are cleared afterwards, and Compute must not run after Dispose.
            base.Dispose();
            if (_progressTimer != null)
            {
                _progressTimer.Stop();
                _progressTimer.Tick -= OnProgressTimerTick;
                _progressTimer = null;
            }
            _radiosity = null;
            _evaluatedPointsGroup = null;
            _evaluatedPointValue = null;
        }
        /// <summary>
        /// Computes the observed value.
        /// </summary>
        private ComputationResult Compute(object parameter)
        {
            // Per-thread radiosity data is set up on the worker thread before the value is
            // computed.
            _radiosity.InitThreadData();
            _progressTimer.Start();
            // The computation is passed as the progress sink; the timer polls State instead of
            // being pushed updates.
            var result = _evaluatedPointValue.Compute(this);
            // If Compute throws, this line is skipped and the timer keeps ticking until Dispose
            // stops it.
            _progressTimer.Stop();
            return result;
        }
        /// <summary>
        /// Reports computation progress.
        /// </summary>
        private void OnProgressTimerTick(object? sender, EventArgs e)
        {
            ReportProgress(State.Progress, State.StateMessage);
        }
    }
}
