using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Threading;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Computations;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;

using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;

namespace BuildingDesign.Computations
{
	/// <summary>
	/// One instance per pass of one scene node and one light calculation; Prepare queues passes 0,
	/// 1 and 2 together so that preparation, direct light and reflected light run as separate
	/// computations.
	/// </summary>
	[DebuggerDisplay("{ComputedNode.Name}: {Pass}")]
	public class RadiosityComputation:Computation
	{
		private IComputationMethod[] _computationMethods;
		private LightCalculator _calculator;
		private ISceneNode<Vector3> _computedNode;
		private Radiosity _radiosity;
		private int _pass;
		private DispatcherTimer _progressTimer;

		/// <summary>
		/// Creates parial radiosity computation instance.
		/// </summary>
		/// <param name="computedNode">Computed scene node.</param>
		/// <param name="radiosity">Radiosity computation processing.</param>
		/// <param name="pass">Pass in computation order.</param>
		/// <param name="calculator">Light calculator.</param>
		private RadiosityComputation(ISceneNode<Vector3> computedNode, Radiosity radiosity, int pass, LightCalculator calculator, IComputationMethod[] computationMethods):
			base(AppInitialization<BuildingDesignInitialization>.Instance.BackgroundTaskScheduler, AppInitialization<BuildingDesignInitialization>.Instance.MainThreadTaskScheduler, null)
		{
			ValidationHelper.ValidateNonNullArgument(computedNode, nameof(computedNode));
			ValidationHelper.ValidateNonNullArgument(radiosity, nameof(radiosity));
			ValidationHelper.ValidateNonNullArgument(calculator, nameof(calculator));
			// Only passes 0 to 2 exist; the switch below assigns a RunFunction for exactly these
			// values.
			ValidationHelper.ValidateArgument(pass, 0, ComparisonOperators.GreaterOrEqual, nameof(pass));
			ValidationHelper.ValidateArgument(pass, 3, ComparisonOperators.Less, nameof(pass));

			_computedNode = computedNode;
			_radiosity = radiosity;
			_pass = pass;
			_calculator = calculator;
			_computationMethods = computationMethods;

			// Show progress for long running computations.
			_progressTimer = new DispatcherTimer();
			_progressTimer.Tick += OnProgressTimerTick;
			_progressTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);

			switch(pass)
			{
				case 0:
					RunFunction = PrepareComputation;
					break;
				case 1:
					RunFunction = ComputePass1;
					break;
				case 2:
					RunFunction = ComputePass2;
					break;
			}
		}

		/// <summary>
		/// Radiosity computation processing.
		/// </summary>
		public Radiosity Radiosity
		{
			get
			{
				return _radiosity;
			}
		}

		/// <summary>
		/// Computed scene node.
		/// </summary>
		public ISceneNode<Vector3> ComputedNode
		{
			get
			{
				return _computedNode;
			}
		}

		/// <summary>
		/// Pass in computation order.
		/// </summary>
		public int Pass
		{
			get
			{
				return _pass;
			}
		}

		/// <summary>
		/// Drops references and detaches the tick handler so a stopped timer cannot call back into
		/// a disposed instance.
		/// </summary>
		public override void Dispose()
		{
			_radiosity = null;
			_computationMethods = null;
			_calculator = null;
			_computedNode = null;

			if(_progressTimer != null)
			{
				_progressTimer.Stop();
				_progressTimer.Tick -= OnProgressTimerTick;
				_progressTimer = null;
			}

			base.Dispose();
		}

		/// <summary>
		/// Prepares new light calculation for <paramref name="scene"/>.
		/// </summary>
		/// <param name="scene">Scene to compute.</param>
		/// <param name="calculator">Light calculator.</param>
		/// <param name="sort">If <c>true</c> then sort computations according computations order properties of observed values.</param>
		/// <param name="offset">Offset vector.</param>
		/// <param name="usedMethodIds">Actually used computation method identifiers.</param>
		public static void Prepare(ISceneNode<Vector3> scene, LightCalculator calculator, bool sort, bool checkObsoleteResults, Vector3 offset, string[] usedMethodIds = null)
		{
			ValidationHelper.ValidateNonNullArgument(scene, nameof(scene));
			ValidationHelper.ValidateNonNullArgument(calculator, nameof(calculator));

			// Computation is always attached to the enclosing room, or failing that the area, so
			// all requests within one room share one set of computations.
			ISceneNode<Vector3> node = scene.Room();
			if(node == null)
				node = scene.Area();

			if(node != null)
				scene = node;

			// A node that already has queued computations is not prepared twice.
			if(calculator.ContainsComputationForNode(scene))
				return;

			// Filter computation methods to those which mostly probably will compute light.
			IComputationMethod[] computationMethods = calculator.ComputationMethods.Where(m => m.CanCompute(scene)).ToArray();
			if(!usedMethodIds.IsNullOrEmpty())
				computationMethods = computationMethods.Where(m => usedMethodIds.Contains(m.Id)).ToArray();

			if(computationMethods.Length == 0)
				return;

			// Light calculations are only created when some method has prepare steps; otherwise a
			// mode still gets marked changed but no passes are queued.
			bool useModes = computationMethods.Any(m => !m.PrepareSteps.IsNullOrEmpty());

			// Prepare for modes computations.
			NotifyChangeListWithCurrent<Mode> modes = Helper.ComputationModes(calculator.ProjectViewModel.Model);
			if(modes != null)
			{
				List<Radiosity> radiosities = new List<Radiosity>();
				for(int k = 0; k < modes.Count; k++)
				{
					Mode mode = modes[k];

					// Do we need to prepare light computation for this mode?
					bool usable = Helper.HasValidLightCalculation(scene, mode, checkObsoleteResults);
					// An existing calculation is reused only when it is valid for the mode and
					// every selected method accepts it.
					if(usable)
					{
						Radiosity radiosity = Helper.LightCalculation(scene, mode);
						usable = computationMethods.All(m => m.IsRadiosityUsable(radiosity));
					}

					if(!usable)
					{
						// Inform light scene listener that some nodes was changed.
						calculator.ProjectViewModel.LightSceneListener.RegisterNodeChanges(scene, false);

						// Create new light calculation for <c>mode</c>.
						Radiosity newRadiosity = null;
						if(useModes)
						{
							// New radiosity.
							newRadiosity = new Radiosity(!scene.IsRoom(), mode, offset);

							// Set new light calculation as <c>mode</c> payload.
							Helper.SetLightCalculationFast(scene, mode, newRadiosity);
						}

						// Clear is obsolete flag as new light calculation was created and it isn't obsolete.
						scene.DP.ClearValue(Helper.ComputationIsObsoleteProperty);

						// These properties are used for sure and must be already registered.
						// Test it on active application only!!!
						ValidationHelper.ValidateNonNullArgument(LorsaRa.Lighting.Scene.Nodes.Helper.IlluminatedMeshProperty.ForContext(mode.Id), "IlluminatedMeshProperty");
						// Both lookups must resolve for the mode before passes are queued,
						// otherwise validation throws here rather than later in a pass.
						ValidationHelper.ValidateNonNullArgument(LightComputationMethod.OpeningOuterMeshPartProperty.ForContext(mode.Id), "IlluminatedMeshProperty2");

						// A null is added when useModes is false, so the synchronous prepare steps
						// below may receive a null radiosity.
						radiosities.Add(newRadiosity);

						if(newRadiosity != null)
						{
							// Added in pass order 0, 1, 2; pass 1 and 2 read data that pass 0
							// prepares.
							calculator.AddComputation(new RadiosityComputation(scene, newRadiosity, 0, calculator, computationMethods));
							calculator.AddComputation(new RadiosityComputation(scene, newRadiosity, 1, calculator, computationMethods));
							calculator.AddComputation(new RadiosityComputation(scene, newRadiosity, 2, calculator, computationMethods));
						}
					}
				}

				// Prepare synchronous steps also for all new created computations.
				foreach(Radiosity newRadiosity in radiosities)
				{
					foreach(ComputationStep step in GetPrepareSteps(computationMethods, scene, false))
						step.Action(scene, newRadiosity, calculator);
				}
			}

			List<IEvaluatedPointsGroup> groups = Helper.GetEnabledEvaluatedPointsGroups(scene).ToList();
			// Groups whose observed value no selected method computes are left untouched; groups
			// without an observed value are kept.
			groups.Remove(g => g.ObservedValue != null && !computationMethods.Any(m=> m.ComputedObservedValues.Contains(g.ObservedValue.Id)));
			// Clearing and regenerating happen for all groups before any asynchronous update is
			// queued, so updates see the regenerated points.
			foreach(IEvaluatedPointsGroup g in groups)
			{
				// Force values recomputation.
				g.ObservedValue?.Clear(g, false);

				// Synchronously regenerate points.
				if(g is IAutomaticalyUpdatedGroup)
					(g as IAutomaticalyUpdatedGroup).Regenerate();
			}

			// Prepare all updates for asynchronous observed values (at least all updates which reading data from scene only).
			foreach(IEvaluatedPointsGroup g in groups)
			{
				IEvaluatedPointValueAsync pointValue = g.ObservedValue as IEvaluatedPointValueAsync;

				// Only if is not already prepared!
				if(!TypeHelper.IsNull(pointValue) && !calculator.ContainsComputationForEvaluatedPointsGroup(g, Helper.ComputationMode(g)))
				{
					IComputation[] updatingComputations = pointValue.Update(g, calculator);
					if(updatingComputations != null)
					{
						foreach(IComputation c in updatingComputations)
							calculator.AddComputation(c);
					}
				}
			}

			// Sorting afterwards lets the computations added above be ordered by the observed
			// values' order properties.
			if(sort)
				calculator.SortComputations();
		}

		//---------------------------------------------------------------------

		// Runs first pass of radiosity.
		private ComputationResult ComputePass1(object argument)
		{
			_progressTimer.Start();

			int geometriesCount = Radiosity.IlluminatedGeometries.Count;
			// One progress step per illuminated geometry, doubled when both artificial light and
			// daylight run, e.g. 40 geometries give 80 steps.
			State.StepsTotal = geometriesCount;

			// Clear structure cache.
			if(Radiosity.Iterations > 0)
				Radiosity.InitCache();

			// Multiply steps counter when artificial light and daylight is computed.
			if(Radiosity.ComputeArtificial && Radiosity.ComputeDaylight)
				State.StepsTotal = State.StepsTotal * 2;

			// Compute artificial direct illumination
			if(Radiosity.ComputeArtificial)
			{
				State.StateMessage = LorsaRa.Lighting.Properties.Resources.RadiosityDirectIllumination;
				bool completed = Radiosity.ComputeDirectIllumination(Radiosity.IlluminatedGeometries, State);
				if(!completed)
				{
					_progressTimer.Stop();
					return new ComputationResult(false, State.Exception);
				}
			}

			// Compute daylight direct illumination
			if(Radiosity.ComputeDaylight)
			{
				State.StateMessage = LorsaRa.Lighting.Properties.Resources.RadiosityDirectIllumination;
				bool completed = Radiosity.ComputeDirectDaylight(Radiosity.IlluminatedGeometries, State);
				if(!completed)
				{
					_progressTimer.Stop();
					return new ComputationResult(false, State.Exception);
				}
			}

			_progressTimer.Stop();

			// Result carries the node and its calculation so handlers know which light calculation
			// finished.
			return new ComputationResult(true, new Tuple<ISceneNode<Vector3>, Radiosity>(_computedNode, Radiosity));
		}

		//------------------------------------------------------------------------------

		// Runs second pass of radiosity.
		private ComputationResult ComputePass2(object argument)
		{
			_progressTimer.Start();

			int geometriesCount = Radiosity.IlluminatedGeometries.Count;
			State.StepsTotal = geometriesCount;

			// Multiply steps counter when artificial light and daylight is computed.
			if(Radiosity.ComputeArtificial && Radiosity.ComputeDaylight)
				State.StepsTotal = State.StepsTotal * 2;

			// Multiply steps according count of bounces
			State.StepsTotal = State.StepsTotal * Convert.ToInt32(Radiosity.Iterations);

			// Interior daylight needs one extra pass that carries daylight in through openings
			// before the bounces start.
			if(Radiosity.ComputeDaylight && !Radiosity.IsExterior)
			{
				// One pass more is needed for transmitted daylight through windows.
				State.StepsTotal = State.StepsTotal + geometriesCount;

				// First compute indirect daylight from outside.
				State.StateMessage = LorsaRa.Lighting.Properties.Resources.RadiosityReflectedIllumination;
				bool completed = Radiosity.ComputeTransmitDaylight(Radiosity.IlluminatedGeometries, State);
				if(!completed)
				{
					_progressTimer.Stop();
					return new ComputationResult(false, State.Exception);
				}
			}

			for(uint i = 0;i < Radiosity.Iterations;i++)
			{
				// Compute artificial indirect illumination
				if(Radiosity.ComputeArtificial)
				{
					State.StateMessage = LorsaRa.Lighting.Properties.Resources.RadiosityReflectedIllumination;
					bool completed = Radiosity.ComputeReflectedIllumination(Radiosity.IlluminatedGeometries, State);
					if(!completed)
					{
						// The cache is cleared on failure as well as on success so a cancelled
						// pass does not hold it.
						Radiosity.ClearCache();
						_progressTimer.Stop();
						return new ComputationResult(false, State.Exception);
					}
				}

				// Compute daylight indirect illumination
				if(Radiosity.ComputeDaylight)
				{
					State.StateMessage = LorsaRa.Lighting.Properties.Resources.RadiosityReflectedIllumination;
					bool completed = Radiosity.ComputeReflectedDaylight(Radiosity.IlluminatedGeometries, State);
					if(!completed)
					{
						Radiosity.ClearCache();
						_progressTimer.Stop();
						return new ComputationResult(false, State.Exception);
					}
				}
			}

			// Clear structure cache.
			Radiosity.ClearCache();

			_progressTimer.Stop();

			return new ComputationResult(true, new Tuple<ISceneNode<Vector3>, Radiosity>(_computedNode, Radiosity));
		}

		//---------------------------------------------------------------------

		// Prepare radiosity computation.
		private ComputationResult PrepareComputation(object argument)
		{
			_progressTimer.Start();

			State.StateMessage = Properties.Resources.Preparation;

			// Only asynchronous steps run here; synchronous ones were already run by Prepare.
			IList<ComputationStep> steps = GetPrepareSteps(_computationMethods, _computedNode, true);;

			// Nothing to prepare counts as success so the following passes still run.
			if(steps.Count == 0)
			{
				_progressTimer.Stop();
				return new ComputationResult(true, null);
			}

			State.StepsTotal = steps.Count;

			foreach(ComputationStep step in steps)
			{
				step.Action(_computedNode, _radiosity, _calculator);
				State.IncrementProgress();

				// Cancellation is checked after each step, so a started step always completes.
				if(CancelationPending)
				{
					_progressTimer.Stop();
					return new ComputationResult(false, null);
				}
			}

			_progressTimer.Stop();
			return new ComputationResult(true, null);
		}

		//---------------------------------------------------------------------

		// Called when timer tick.
		private void OnProgressTimerTick(object sender, EventArgs e)
		{
			// Test cancellation!
			if(CancelationPending)
				State.Cancel();

			// Change the computation state message but hold 100% progress.
			if(State.Progress < 99)
				ReportProgress(State.Progress, State.StateMessage);
		}

		//---------------------------------------------------------------------

		private static IList<ComputationStep> GetPrepareSteps(IComputationMethod[] computationMethods, ISceneNode<Vector3> computedNode, bool async)
		{
			// Collect unique all steps on all computation methods.
			var steps = new List<ComputationStep>();

			// Steps shared by several methods run once; the first occurrence by Id wins.
			foreach(var method in computationMethods)
			{
				foreach(ComputationStep step in method.PrepareSteps)
				{
					if(step.Async == async && !steps.Any(s => s.Id == step.Id))
						steps.Add(step);
				}
			}

			// Sort steps according the sort order.
			steps.Sort((x, y) => x.SortOrder.CompareTo(y.SortOrder));

			return steps;
		}
	}
}
