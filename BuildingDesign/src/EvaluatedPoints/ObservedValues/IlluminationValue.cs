/*
 * Computes illuminance statistics for a group of evaluated points by running a radiosity solution
 * over them, and leaves the evaluation geometry and the per-point action to subclasses.
 * CreateComputation clears earlier results and, when the radiosity is valid, creates a computation
 * whose completion is routed to UpdateCompleted. Compute converts each enabled point through
 * RadiosityEvaluationPoint, has the radiosity evaluate the points with ComputeAction, and returns
 * the group together with its points. On completion, ProcessComputationResult reads every point
 * through the getters given to the constructor, stores a per-point value on each node and writes
 * minimum, average, maximum, uniformity and maintenance factor onto the group. Static helpers copy
 * illumination or daylight results from illuminated geometry into arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Computations;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.CAD;
using BuildingDesign.Computations;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Report;
using BuildingDesign.Computations.Summary.Results;
using System.Windows.Media;
using SharpDX;
using SharpDX.Direct3D9;
using Color = SharpDX.Mathematics.Interop.RawColorBGRA;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF.PropertyDefinitions;
using Point3D = LorsaRa.Math.LinearAlgebra.Vector3;
using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;

namespace BuildingDesign.EvaluatedPoints.ObservedValues
{
	public abstract class IlluminationValue : EvaluatedPointValue, IReportValuesSource
	{
		public IlluminationValue(string id, Func<IEvaluationPoint, Vector3> getValue,
			Func<IEvaluationPoint, Vector3> getCleanValue)
			: base(id)
		{
			// getValue is required, while getCleanValue may be null; without it no maintenance
			// factor is computed, and the group's maintenance factor is cleared instead.
			ValidationHelper.ValidateNonNullArgument(getValue, "getValue");
			_getValue = getValue;
			_getCleanValue = getCleanValue;
		}

		public override double[] DefaultIsoValues { get { return _defaultIsoValues; } }

		protected abstract DynamicProperty MaintenanceFactorProperty { get; }
		protected abstract DynamicProperty UniformityProperty { get; }

		public override void Clear(IEvaluatedPointsGroup group, bool clearDesiredValue)
		{
			base.Clear(group, clearDesiredValue);

			// A subclass may return null for either slot, and then there is nothing to clear for
			// it.
			var p = MaintenanceFactorProperty;
			if (p != null)
			{
				group.ClearValue(p);
			}

			p = UniformityProperty;
			if (p != null)
			{
				group.ClearValue(p);
			}
		}

		protected abstract IEvaluationPoint RadiosityEvaluationPoint(EvaluatedPoint point, IEvaluatedPointsGroup group,
			Point3D radiosityOffset);


		protected abstract void ComputeAction(IEvaluationPoint point, Radiosity radiosity,
			Radiosity.IntersectionsContext context);


		public sealed override ComputationResult Compute(Computation computation)
		{
			var computationData = computation as EvaluatedPointsComputation;

			// An incompatible computation type still reports success, but with a null result, so
			// UpdateCompleted finds no tuple and the group keeps the values left by
			// CreateComputation's Clear.
			if (!IsCompatible(computationData.Radiosity.ComputationType))
			{
				return new ComputationResult(true, null);
			}

			computationData.State.StateMessage = EvaluatedPointsGroups.Helper.GetFormatedName(computationData.EvaluatedPointsGroup, null);

			var radiosity = computationData.Radiosity;
			var group = computationData.EvaluatedPointsGroup;

			List<IEvaluationPoint> points = new List<IEvaluationPoint>(group.Children.Count);
			// Disabled points are skipped, so they get no per-point value and do not count toward
			// the statistics.
			foreach (var evaluatedPoint in group.EvaluatedPoints)
			{
				if (!evaluatedPoint.IsEnabled)
				{
					continue;
				}

				var p = RadiosityEvaluationPoint(evaluatedPoint, group, radiosity.Offset);
				points.Add(p);
			}

			// Progress is counted in points, one step for each evaluation point handed to the
			// radiosity.
			computationData.State.StepsTotal = points.Count;
			// If ComputePoints returns false, the result is null, so no statistics are written.
			if (!radiosity.ComputePoints(points, computationData.State, ComputeAction))
			{
				return new ComputationResult(true, null);
			}

			return new ComputationResult(true, new Tuple<IEvaluatedPointsGroup, List<IEvaluationPoint>>(group, points));
		}

		public override IComputation CreateComputation(IEvaluatedPointsGroup group, Radiosity radiosity)
		{
			// Clears computed values but keeps desired targets before a new run; a missing or
			// invalid radiosity leaves the group cleared and returns null.
			Clear(group, false);
			if (radiosity == null || !radiosity.IsValid)
			{
				return null;
			}

			var comp = new EvaluatedPointsComputation(radiosity, this, group, 0);
			comp.ComputationCompleted += UpdateCompleted;
			return comp;
		}

		protected override void UpdateCompleted(object sender, ComputationCompletedEventArgs eventArgs)
		{
			var t = eventArgs.Result as Tuple<IEvaluatedPointsGroup, List<IEvaluationPoint>>;
			// Canceled runs, and results that are not the tuple built by Compute, skip processing,
			// but the base handler still runs.
			if (!eventArgs.Canceled && t != null)
			{
				ProcessComputationResult(t.Item1, t.Item2);
			}

			base.UpdateCompleted(sender, eventArgs);
		}

		/// <summary>
		/// The default uniformity is minimum over average, for example 200 / 400 = 0.5; the maximum
		/// is passed so that overrides can use it. Callers invoke this only when the average is
		/// positive.
		/// </summary>
		protected virtual double ComputeUniformity(double minValue, double medValue, double maxValue)
		{
			return minValue / medValue;
		}

		protected virtual void ProcessComputationResult(IEvaluatedPointsGroup group, List<IEvaluationPoint> points)
		{
			ProcessPointsResults(points, out var cleanIllumination, out var illumination, out var minValue,
				out var maxValue, out var medValue, out var pointCount);

			// With no points, nothing is written to the group, but NeedsUpdate is still reset
			// below.
			if (pointCount > 0)
			{
				SetMinValue(group, minValue);
				SetMidValue(group, medValue);
				SetMaxValue(group, maxValue);
				if (medValue > 0)
				{
					SetUniformity(group, ComputeUniformity(minValue, medValue, maxValue));
				}
				else
				{
					SetUniformity(group, 0);
				}

				if (_getCleanValue != null)
				{
					if (cleanIllumination > 0)
					{
						// Ratio of summed actual to summed clean illumination over all points, for
						// example 900 / 1000 = 0.9.
						SetMaintenanceFactor(group, illumination / cleanIllumination);
					}
					else
					{
						SetMaintenanceFactor(group, 0);
					}
				}
				else
				{
					group.DP.ClearValueFast(MaintenanceFactorProperty);
				}

				var dynamicProperties = group as DynamicProperties;
				// Writing values can change which properties the group exposes; listeners are
				// notified only when the count differs from PreClearAvailablePropertiesCount.
				if (dynamicProperties != null && PreClearAvailablePropertiesCount !=
				    group.AvailableProperties.Count())
				{
					dynamicProperties.NotifyAvailablePropertiesChanged();
				}
			}

			NeedsUpdate = false;
		}

		protected void ProcessPointsResults(List<IEvaluationPoint> points, out double cleanIllumination,
			out double illumination,
			out double minValue, out double maxValue, out double medValue, out int pointCount)
		{
			cleanIllumination = 0;
			illumination = 0;
			// Starting min at MaxValue and max at MinValue makes the first point set both.
			minValue = double.MaxValue;
			maxValue = double.MinValue;
			medValue = 0;
			pointCount = 0;

			foreach (var point in points)
			{
				var value = _getValue(point);
				var currentValue = value.SumComponent();
				if (_getCleanValue != null)
				{
					cleanIllumination += (_getCleanValue(point)).SumComponent();
				}

				illumination += currentValue;

				// A point's value is the mean of its three components: (300, 330, 270) sums to 900
				// and gives 300. The illumination totals keep full sums, which leaves their ratio
				// unchanged.
				var v = currentValue / 3;
				medValue += v;

				if (v > maxValue)
				{
					maxValue = v;
				}

				if (v < minValue)
				{
					minValue = v;
				}

				// Each node must implement IHaveDynamicProperties, because the cast below throws
				// otherwise; it receives the averaged value under Property.
				pointCount++;
				((IHaveDynamicProperties)point.Node).DP.SetValueFast(Property, v);
			}

			// With an empty list this divides 0 by 0 and gives NaN, and min and max keep their
			// start values, which is why ProcessComputationResult checks pointCount first.
			medValue /= pointCount;
		}


		protected void SetMaintenanceFactor(IEvaluatedPointsGroup group, double value)
		{
			group.DP.SetValueFast(MaintenanceFactorProperty, value);
		}

		protected void SetUniformity(IEvaluatedPointsGroup group, double value)
		{
			group.DP.SetValueFast(UniformityProperty, value);
		}


		protected abstract IList<PropertyValuePair> DoGetReportData(IEvaluatedPointsGroup evaluatedPointsGroup);


		/// <summary>
		/// The sequence 1, 2, 3, 5, 7.5 repeats per decade from 0.1 up to 100000.
		/// </summary>
		private static readonly double[] _defaultIsoValues = new[]
		{
			0.1, 0.2, 0.3, 0.5, 0.75, 1, 2, 3, 5, 7.5, 10, 20, 30, 50, 75, 100, 200, 300, 500, 750, 1000, 2000, 3000, 5000
			, 7500, 10000, 20000, 30000, 50000, 75000, 100000
		};


		private Func<IEvaluationPoint, Vector3> _getValue;
		private Func<IEvaluationPoint, Vector3> _getCleanValue;


		protected Func<IEvaluationPoint, Vector3> GetValue
		{
			get { return _getValue; }
		}

		protected Func<IEvaluationPoint, Vector3> GetCleanValue
		{
			get { return _getCleanValue; }
		}


		public IList<PropertyValuePair> GetReportData(object dataContainer)
		{
			// Any container other than an evaluated points group gets null.
			if (dataContainer is IEvaluatedPointsGroup group)
			{
				return DoGetReportData(group);
			}

			return null;
		}

		public static void GetValues(Radiosity radiosity, IlluminatedGeometry illuminatedGeometry, Vector3[] values, int offset)
		{
			// Picks the source by which arrays exist. Without clean direct illumination, only
			// daylight is used; with clean data but no daylight ratios, only illumination is used;
			// with both, the compound value at the radiosity's outer illuminance is used.
			if (illuminatedGeometry.CleanDirectIlluminationsX1 == null)
			{
				GetDaylight(radiosity, illuminatedGeometry, values, offset);
				return;
			}

			if (illuminatedGeometry.DirectDaylightRatiosX1 == null)
			{
				GetIllumination(illuminatedGeometry, values, offset);
				return;
			}

			var outerIlluminance = radiosity.OuterIlluminance;
			// Writes one entry per surface element starting at offset, so values needs room for
			// offset plus SurfaceElementPositionsX1.Length entries.
			for (int i = 0; i < illuminatedGeometry.SurfaceElementPositionsX1.Length; i++)
			{
				values[offset + i] = illuminatedGeometry.GetCompoundIllumination(i, outerIlluminance);
			}
		}

		public static Vector3 GetIllumination(IEvaluationPoint p)
		{
			return (Vector3)p.Illumination;
		}

		public static void GetIllumination(IlluminatedGeometry illuminatedGeometry, Vector3[] illumination, int offset)
		{
			// Without direct illumination, the array is left untouched.
			if (illuminatedGeometry.DirectIlluminationsX1 == null)
			{
				return;
			}

			for (int i = 0; i < illuminatedGeometry.SurfaceElementPositionsX1.Length; i++)
			{
				// Each channel is direct plus reflected illumination at the same element index,
				// converted to double.
				var illx = illuminatedGeometry.DirectIlluminationsX1[i] + illuminatedGeometry.ReflectedIlluminationsX1[i];
				var illy = illuminatedGeometry.DirectIlluminationsX2[i] + illuminatedGeometry.ReflectedIlluminationsX2[i];
				var illz = illuminatedGeometry.DirectIlluminationsX3[i] + illuminatedGeometry.ReflectedIlluminationsX3[i];
				illumination[offset + i] = new Vector3((double)illx, (double)illy, (double)illz);
			}
		}


		public static Vector3 GetCleanIllumination(IEvaluationPoint p)
		{

			return (Vector3)p.CleanIllumination;
		}

		public static Vector3 GetDaylightRatio(IEvaluationPoint p)
		{
			// Scaled by 100 to a percentage, so a ratio of 0.02 gives 2 in each component.
			return (Vector3)(p.DaylightRatio * 100f);
		}

		public static void GetDaylight(Radiosity radiosity, IlluminatedGeometry illuminatedGeometry, Vector3[] daylightRatios, int offset)
		{
			// Without daylight ratios, the array is left untouched.
			if (illuminatedGeometry.DirectDaylightRatiosX1 == null)
			{
				return;
			}

			var outerIlluminance = radiosity.OuterIlluminance;
			for (int i = 0; i < illuminatedGeometry.SurfaceElementPositionsX1.Length; i++)
			{
				daylightRatios[offset + i] = illuminatedGeometry.GetDaylight(i, outerIlluminance);
			}
		}
	}
}
