/*
 * Models a luminaire's light distribution as a sorted list of C-planes. Each plane holds
 * gamma-angle and intensity samples, and the class answers intensity, flux and
 * half-intensity-angle queries from them. A query direction is normalized first, then folded by
 * GetSymetricC into the C range that the symmetry mode keeps. GetPlanes then picks the two
 * bracketing planes, and GetGamaValues picks the gamma pair inside each. Evaluate interpolates
 * linearly in gamma and then in C, and the same Evaluate scales unit directions when the object is
 * meshed as a parametric surface. Factory methods build regular grids, while the Optimize,
 * Sanitize and RemoveInvalid methods edit the plane list in place, so many members need
 * LuminousIntensities set and non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Containments;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math;
using LorsaRa.Math.Functions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;

namespace LorsaRa.Products.Electrical
{
	/// <summary>
	/// Evaluate(double[]) implements IFunction2 with parameters (C, gamma) in radians, and
	/// serialization stores only the plane list and the symmetry mode.
	/// </summary>
	public class LuminousCharacteristic : IFunction2<double, double>, ISerializable, IParametricSurface<Vector3>
	{
		/// <summary>
		/// Sets the shared intervals used by the surface interface and registers the two property
		/// descriptors; only SymetryProperty gets the technical group metadata.
		/// </summary>
		static LuminousCharacteristic()
		{
			// U spans a full C revolution and V spans gamma from 0 to π, with both ends of each
			// interval passed with the flag true.
			_uInterval = new DoubleInterval(0, true, 2 * System.Math.PI, true);
			_vInterval = new DoubleInterval(0, true, System.Math.PI, true);
			_interval = new Interval<int>(2);

			IProperty property;
			var group = new ResourceValue<string>("Group_Technical");
			property = SymetryProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LuminousCharacteristic>(nameof(Symetry), true, false, new ResourceValue<string>("LuminaireSymetry"));
			((IMetadataKey<string, object>)Metadata.Group).SetValue(property.Metadata, group);
			LuminousIntensitiesProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LuminousCharacteristic>(nameof(LuminousIntensities), false, false, new ResourceValue<string>(nameof(LuminousIntensities)));
		}

		/// <summary>
		/// -1 marks the value as not yet computed. The getter stores the maximum, which is at least
		/// 0, on the first read that finds planes.
		/// </summary>
		private double _maxLuminousity = -1;

		public LuminousCharacteristic(Symetries symetry)
		{
			this._symetry = symetry;
		}

		public Symetries Symetry
		{
			get { return this._symetry; }
		}

		public CPlanesList LuminousIntensities
		{
			get { return this._luminousIntensities; }
			set { this._luminousIntensities = value; }
		}

		/// <summary>
		/// Returns the largest Intensity of any sample in any plane and keeps it in _maxLuminousity
		/// afterwards. With no planes it returns 0 and caches nothing, and negative intensities
		/// never raise the result above the starting 0.
		/// </summary>
		public double MaxLuminousity
		{
			get
			{
				if (_maxLuminousity < 0)
				{
					if (LuminousIntensities == null)
						return 0;
					double luminousity = 0;
					for (int i = 0; i < LuminousIntensities.Count; i++)
					{
						foreach (CPlane cPlane in LuminousIntensities)
						{
							for (int j = 0; j < cPlane.LuminousIntensities.Length; j++)
							{
								double val = cPlane.LuminousIntensities[j].Intensity;
								if (val > luminousity)
									luminousity = val;
							}
						}
					}
					_maxLuminousity = luminousity;
				}
				return _maxLuminousity;
			}
		}

		/// <summary>
		/// Builds a grid of nPlane C-planes with nGama samples each, whose intensities ramp in
		/// equal steps from 0 (or down from maxIntensity) and keep ramping across planes instead of
		/// restarting. Example: nPlane 2, nGama 3, maxIntensity 6 and Asymetry give step 1, planes
		/// at -π and 0, gammas 0, π/2, π and intensities 0,1,2 then 3,4,5.
		/// </summary>
		public static LuminousCharacteristic Create(int nPlane, int nGama, Symetries symetry, double maxIntensity, bool descendingValues = false)
		{
			LuminousCharacteristic result = new LuminousCharacteristic(symetry) { LuminousIntensities = new CPlanesList() };

			// step1 is taken before Rotationally forces nPlane to 1. So nPlane 4, nGama 5 and max
			// 20 give step 1 and a single plane ramping 0..4.
			var step1 = maxIntensity / (nPlane * nGama);

			if (symetry == Symetries.Rotationally)
				nPlane = 1;

			double fromAngle, toAngle;
			switch (symetry)
			{
				case Symetries.C0Symetry: // from 0 to +180
					fromAngle = 0;
					toAngle = System.Math.PI;
					break;
				case Symetries.C90Symetry: // from -90 to 90
					fromAngle = -System.Math.PI / 2;
					toAngle = System.Math.PI / 2;
					break;
				case Symetries.C0andC90Symetry: // from 0 to 90
					fromAngle = 0;
					toAngle = System.Math.PI / 2;
					break;
				case Symetries.Rotationally: // from 0 to 0
					fromAngle = 0;
					toAngle = 0;
					break;
				default: // from -180 to 180
					fromAngle = -System.Math.PI;
					toAngle = System.Math.PI;
					break;
			}

			// Asymetry divides the circle by nPlane because -π and π are the same plane, so the
			// last plane stops one step short of π. The symmetric modes divide by nPlane - 1 so
			// planes sit on both range ends. For Rotationally this is 0/0, but the value is never
			// read.
			double cPlanesStep;
			if (symetry == Symetries.Asymetry)
				cPlanesStep = (toAngle - fromAngle) / nPlane;
			else
				cPlanesStep = (toAngle - fromAngle) / (nPlane - 1);
			// Gamma covers 0..π inclusive with nGama samples.
			double gamaStep = System.Math.PI / (nGama - 1);
			double c1 = fromAngle;
			// step2 is the running intensity, and it is not reset between planes.
			double step2 = 0;
			if (descendingValues)
				step2 = maxIntensity;

			List<CPlane.Item> gama = new List<CPlane.Item>();
			for (int i = 0; i < nPlane; i++)
			{
				double gama2 = 0;

				gama.Clear();
				for (int j = 0; j < nGama; j++)
				{
					gama.Add(new CPlane.Item(gama2, step2));
					if (descendingValues)
						step2 = step2 - step1;
					else
						step2 = step2 + step1;
					// The last gamma is set to exactly π rather than accumulated, so rounding
					// cannot leave it short. With nGama 3 the gammas are 0, π/2, π.
					if (j < nGama - 2)
						gama2 = gama2 + gamaStep;
					else
						gama2 = System.Math.PI;
				}
				result.LuminousIntensities.Add(new CPlane(c1, gama.ToArray()));
				// Symmetric modes put the final plane exactly on toAngle, a value assigned while
				// the second-to-last plane is added. C0Symetry with nPlane 3 gives planes 0, π/2,
				// π, while Asymetry keeps stepping.
				if (i < nPlane - 2 || symetry == Symetries.Asymetry)
				{
					c1 = c1 + cPlanesStep;
					// Snaps accumulated rounding to an exact 0 at the C0 plane, as when -π + π/2 +
					// π/2 lands a hair off zero.
					if (DoubleHelper.Equal(c1, 0))
						c1 = 0;
				}
				else
					c1 = toAngle;
			}

			return result;
		}

		/// <summary>
		/// Uses the same C and gamma grid as Create, but each sample takes a fixed intensity by
		/// band: defaultIntensity below 70°, then intensity70, intensity80, intensity90 and
		/// intensity95 from each limit on. Unlike Create, C angles are not snapped to 0.
		/// </summary>
		public static LuminousCharacteristic Create_70_80_90_95(int nPlane, int nGama, Symetries symetry, double defaultIntensity, double intensity70, double intensity80, double intensity90, double intensity95)
		{
			LuminousCharacteristic result = new LuminousCharacteristic(symetry) { LuminousIntensities = new CPlanesList() };

			if (symetry == Symetries.Rotationally)
				nPlane = 1;

			double fromAngle, toAngle;
			switch (symetry)
			{
				case Symetries.C0Symetry: // from 0 to +180
					fromAngle = 0;
					toAngle = System.Math.PI;
					break;
				case Symetries.C90Symetry: // from -90 to 90
					fromAngle = -System.Math.PI / 2;
					toAngle = System.Math.PI / 2;
					break;
				case Symetries.C0andC90Symetry: // from 0 to 90
					fromAngle = 0;
					toAngle = System.Math.PI / 2;
					break;
				case Symetries.Rotationally: // from 0 to 0
					fromAngle = 0;
					toAngle = 0;
					break;
				default: // from -180 to 180
					fromAngle = -System.Math.PI;
					toAngle = System.Math.PI;
					break;
			}

			double cPlanesStep;
			if (symetry == Symetries.Asymetry)
				cPlanesStep = (toAngle - fromAngle) / nPlane;
			else
				cPlanesStep = (toAngle - fromAngle) / (nPlane - 1);
			double gamaStep = System.Math.PI / (nGama - 1);
			double c1 = fromAngle;
			var ang70 = AngleHelper.DegreeToRadian(70);
			var ang80 = AngleHelper.DegreeToRadian(80);
			var ang90 = AngleHelper.DegreeToRadian(90);
			var ang95 = AngleHelper.DegreeToRadian(95);
			// A gamma within 1e-6 rad below a band limit counts as reaching it, so grid points
			// meant to sit on 70°, 80°, 90° or 95° still take that band. With nGama 37 (5° steps),
			// 70° gets intensity70 and 85° gets intensity80.
			const double delta = 0.000001;

			List<CPlane.Item> gama = new List<CPlane.Item>();
			for (int i = 0; i < nPlane; i++)
			{
				double gama2 = 0;

				gama.Clear();
				for (int j = 0; j < nGama; j++)
				{
					if (gama2 + delta >= ang95)
					{
						gama.Add(new CPlane.Item(gama2, intensity95));
					}
					else if (gama2 + delta >= ang90)
					{
						gama.Add(new CPlane.Item(gama2, intensity90));
					}
					else if (gama2 + delta >= ang80)
					{
						gama.Add(new CPlane.Item(gama2, intensity80));
					}
					else if (gama2 + delta >= ang70)
					{
						gama.Add(new CPlane.Item(gama2, intensity70));
					}
					else
						gama.Add(new CPlane.Item(gama2, defaultIntensity));

					if (j < nGama - 2)
						gama2 = gama2 + gamaStep;
					else
						gama2 = System.Math.PI;
				}
				result.LuminousIntensities.Add(new CPlane(c1, gama.ToArray()));
				if (i < nPlane - 2 || symetry == Symetries.Asymetry)
				{
					c1 = c1 + cPlanesStep;
				}
				else
					c1 = toAngle;
			}

			return result;
		}

		/// <summary>
		/// Zeroes every intensity but keeps the gamma angles. It writes into the existing arrays,
		/// so planes sharing an array, as MirrorC90 results do, change too.
		/// </summary>
		public void Clear()
		{
			foreach (CPlane item in LuminousIntensities)
			{
				for (int j = 0; j < item.LuminousIntensities.Length; j++)
					item.LuminousIntensities[j] = new CPlane.Item(item.LuminousIntensities[j].Angle, 0);
			}
		}

		/// <summary>
		/// These names match those read back by Activator.CreateObject.
		/// </summary>
		public void Serialize(ISerializationData data)
		{
			data.AddReferenceType<CPlanesList>(this._luminousIntensities, "LuminousIntensities");
			data.AddValueType<Symetries>(this._symetry, "Symetry");
		}

		/// <summary>
		/// Matches the stored angle within 1e-6 rad and returns null when no plane matches. c is
		/// neither normalized nor folded.
		/// </summary>
		public CPlane GetPlane(double c)
		{
			return LuminousIntensities.FirstOrDefault(kvp => System.Math.Abs(kvp.Angle - c) < 0.000001);
		}

		/// <summary>
		/// Finds the largest gamma over all planes where intensity falls from above half of
		/// MaxLuminousity to at or below it. Each plane is sampled every 1°, and the crossing is
		/// placed by linear interpolation between the two samples. The result is in radians, and 0
		/// when there is no crossing or no positive maximum.
		/// </summary>
		public double GetHalfLuminosityAngle()
		{
			double result = 0;
			if (MaxLuminousity <= 0)
				return 0;
			double halfLuminosity = MaxLuminousity * 0.5;

			for (int i = 0; i < LuminousIntensities.Count; i++)
			{
				double cAngle = GetCAngleForFluxComputation(i);
				CPlane cPlane = LuminousIntensities[i];
				var luminousIntensities = cPlane.LuminousIntensities;
				if (luminousIntensities.Length >= 2)
				{
					double delta = System.Math.PI / 180;
					var intervalMinimum = luminousIntensities[0].Angle;
					intervalMinimum = intervalMinimum.FloorToMultiple(delta, 12);
					var intervalMaximum = luminousIntensities[luminousIntensities.Length - 1].Angle;
					intervalMaximum = intervalMaximum.CeilingToMultiple(delta);
					double intervalValue = intervalMinimum;
					// Despite the name, this holds the previous sample's value. Starting at 0
					// means the first sample can never register a crossing.
					double nextLuminosity = 0;

					while (intervalValue < intervalMaximum)
					{
						double luminosity = cPlane.Evaluate(intervalValue);
						// Example: half 50, with 60 at 30° and 40 at 31°, gives 31° -
						// 1°·(50-40)/(60-40) = 30.5°. The intervalValue > result test compares the
						// sample angle, not the interpolated one.
						if ((luminosity <= halfLuminosity) && (nextLuminosity > halfLuminosity) && (intervalValue > result))
							result = intervalValue - delta * (halfLuminosity - luminosity) / (nextLuminosity - luminosity);
						intervalValue += delta;
						nextLuminosity = luminosity;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Integrates intensity over solid angle in 1° gamma strips taken at their midpoints, each
		/// weighted by sin(gamma) times the plane's C width times 1°. Element i sums the strips
		/// touching gamaIntervals[i], and the extra last element sums every strip. The totals are
		/// then scaled to the full sphere by symmetry.
		/// </summary>
		public double[] GetFlux(DoubleInterval[] gamaIntervals)
		{
			double[] result = new double[gamaIntervals.Length + 1];
			for (var ir = 0; ir < LuminousIntensities.Count; ir++)
			{
				// This is the C wedge width the plane stands for.
				var cInterval = this.GetCAngleForFluxComputation(ir);
				CPlane cAngle = this.LuminousIntensities[ir];
				var luminousIntensities = cAngle.LuminousIntensities;
				if (luminousIntensities.Length >= 2)
				{
					var delta = System.Math.PI / 180;
					var gama1 = luminousIntensities[0].Angle.FloorToMultiple(delta, 12);
					var gama2 = luminousIntensities[luminousIntensities.Length - 1].Angle.CeilingToMultiple(delta);
					// Midpoint rule: the first strip is centred half a degree above the floored
					// start.
					var gamaA = gama1 + (delta / 2);
					while (gamaA < gama2)
					{
						var vSurfStep = System.Math.Sin(gamaA) * cInterval * delta;
						var result1 = vSurfStep * cAngle.Evaluate(gamaA);
						var gamaMin = gamaA - delta;
						var gamaMax = gamaA + delta;
						// A strip counts toward an interval when either point one full step from
						// its centre lies inside it, so it may count toward several neighbouring
						// intervals. All three branches add the same amount.
						for (int i = 0; i < gamaIntervals.Length; i++)
						{
							var interval = gamaIntervals[i];
							var containsGamaMin = interval.Contains(gamaMin);
							var containsGamaMax = interval.Contains(gamaMax);
							if ((containsGamaMin == true) && (containsGamaMax == true))
							{
								result[i] += result1;
								continue;
							}
							if (containsGamaMin == true)
							{
								result[i] += vSurfStep * cAngle.Evaluate(gamaA);
								continue;
							}
							if (containsGamaMax == true)
							{
								result[i] += vSurfStep * cAngle.Evaluate(gamaA);
								continue;
							}
						}
						// The last slot accumulates every strip regardless of the intervals.
						result[gamaIntervals.Length] += result1;
						gamaA = gamaA + delta;
					}
				}
			}
			// Only half of the C range is represented for C0 or C90 symmetry and for the single
			// rotational plane (whose wedge is π), and a quarter for C0andC90. So results are
			// doubled or quadrupled, and Asymetry is left as is.
			switch (this.Symetry)
			{
				case Symetries.Rotationally:
				case Symetries.C0Symetry:
				case Symetries.C90Symetry:
					for (var ir1 = 0; ir1 < result.Length; ir1++)
						result[ir1] *= 2;
					break;
				case Symetries.C0andC90Symetry:
					for (var ir2 = 0; ir2 < result.Length; ir2++)
						result[ir2] *= 4;
					break;
			}
			return result;
		}

		/// <summary>
		/// Deposits value into the one grid sample nearest (C, gamma): the closer bracketing plane,
		/// then the closer gamma sample. It adds value divided by that cell's solid angle, so value
		/// acts as flux and the stored number as intensity. Nothing changes when gamma lies outside
		/// the chosen plane's range, and failures are rethrown with the inputs.
		/// </summary>
		public void AddValue(double coriginal, double gama, double value)
		{
			try
			{
				double csym = GetSymetricC(AngleHelper.Normalize(coriginal), Symetry);
				GetPlanes(csym, gama, out var planeIndex1, out var planeIndex2, out var gamaIndex1, out var gamaIndex2, out var gamaIndex21, out var gamaIndex22);
				var cPlane1 = this.LuminousIntensities[planeIndex1];

				CPlane cPlane2;
				if (planeIndex1 == planeIndex2)
					cPlane2 = cPlane1;
				else
				{
					cPlane2 = this.LuminousIntensities[planeIndex2];
					double angle1 = cPlane1.Angle;
					double angle2 = cPlane2.Angle;
					// For a pair of planes that wraps across ±π, the pair is unfolded onto the
					// side where csym lies, so that the distance comparison stays continuous.
					if (angle1 > angle2)
					{
						if (csym <= angle2)
							angle1 -= 2 * System.Math.PI;
						else
							angle2 += 2 * System.Math.PI;
					}
					// Ties keep the first plane. When the second plane is closer, its gamma
					// indices replace the first plane's.
					if ((csym - angle1) > (angle2 - csym))
					{
						cPlane1 = cPlane2;
						gamaIndex1 = gamaIndex21;
						gamaIndex2 = gamaIndex22;
					}
				}

				if ((gamaIndex1 >= 0) && (gamaIndex2 >= 0))
				{
					var gamaItem1 = cPlane1.LuminousIntensities[gamaIndex1];
					var gamaItem2 = cPlane1.LuminousIntensities[gamaIndex2];
					var delta = gamaItem2.Angle - gamaItem1.Angle;
					if (delta <= 0)
						throw new System.Exception();
					// The C width is 2π over the plane count whatever the symmetry. Example: 36
					// planes and gammas 10° and 20° give a cell of about 0.0079, so value 1 adds
					// about 127.
					var cStep = 2 * System.Math.PI / this._luminousIntensities.Count;
					var cInterval = delta * cStep * System.Math.Sin(gamaItem1.Angle + delta / 2);
					value /= cInterval;
					// Ties go to the upper sample.
					if ((gama - gamaItem1.Angle) < (gamaItem2.Angle - gama))
						cPlane1.LuminousIntensities[gamaIndex1] = new CPlane.Item(gamaItem1.Angle, gamaItem1.Intensity + value);
					else
						cPlane1.LuminousIntensities[gamaIndex2] = new CPlane.Item(gamaItem2.Angle, gamaItem2.Intensity + value);
				}
			}
			catch (Exception exp)
			{
				throw new InvalidOperationException(string.Format("Exception occured during luminous characteristic addition.\ncoriginalValue: {0}\ngama: {1}", coriginal, gama), exp);
			}
		}

		/// <summary>
		/// Interpolates linearly in gamma within each of the two bracketing planes, then linearly
		/// in C between them. A plane whose gamma range misses gamma contributes 0, as does an
		/// empty characteristic, and failures are rethrown with the inputs.
		/// </summary>
		public double Evaluate(double coriginal, double gama)
		{
			try
			{
				if ((this.LuminousIntensities == null) || (this.LuminousIntensities.Count == 0))
					return 0;

				// GetSymetricC folds only angles above its thresholds and leaves negative ones
				// untouched, so C is normalized first.
				double csym = GetSymetricC(AngleHelper.Normalize(coriginal), Symetry);
				GetPlanes(csym, gama, out var planeIndex1, out var planeIndex2, out int gamaIndex1, out int gamaIndex2, out int gamaIndex21, out int gamaIndex22);
				var cPlane1 = this.LuminousIntensities[planeIndex1];
				var cPlane2 = this.LuminousIntensities[planeIndex2];

				double value1 = 0;
				if ((gamaIndex1 >= 0) && (gamaIndex2 >= 0))
				{
					var gamaItem1 = cPlane1.LuminousIntensities[gamaIndex1];
					var gamaItem2 = cPlane1.LuminousIntensities[gamaIndex2];
					value1 = Interpolate(gama, ref gamaItem1, ref gamaItem2);
				}

				// A single plane was chosen (rotational mode, or C clamped to an end plane of a
				// symmetric range), so there is nothing to interpolate in C.
				if (planeIndex1 == planeIndex2)
					return value1;

				double value2 = 0;
				if ((gamaIndex21 >= 0) && (gamaIndex22 >= 0))
				{
					var gamaItem21 = cPlane2.LuminousIntensities[gamaIndex21];
					var gamaItem22 = cPlane2.LuminousIntensities[gamaIndex22];
					value2 = Interpolate(gama, ref gamaItem21, ref gamaItem22);
				}

				double a1 = cPlane1.Angle;
				double a2 = cPlane2.Angle;

				if (a1 > a2)
				{
					if (csym <= a2)
						a1 -= 2 * System.Math.PI;
					else
						a2 += 2 * System.Math.PI;
				}
				// Example: planes at 0 and π/2 giving 100 and 200 at csym π/4 return 150. For the
				// Asymetry wrap pair 3π/4 and -3π/4 with csym π, a2 becomes 5π/4 and the result is
				// the midpoint.
				return value1 + (csym - a1) * (value2 - value1) / (a2 - a1);
			}
			catch (Exception exp)
			{
				throw new InvalidOperationException(string.Format("Exception occured during luminous characteristic evaluation.\ncoriginalValue: {0}\ngama: {1}", coriginal, gama), exp);
			}
		}

		/// <summary>
		/// Compacts each plane with CPlane.Optimize, then drops one of any two neighbouring planes
		/// whose angles and samples agree within 1e-6. Walking from the end keeps RemoveAt from
		/// shifting planes not yet visited.
		/// </summary>
		public void Optimize()
		{
			foreach (CPlane cPlane in LuminousIntensities)
			{
				cPlane.Optimize();
			}
			for (int i = LuminousIntensities.Count - 1; i >= 1; i--)
			{
				CPlane cPlane1 = LuminousIntensities[i];
				CPlane cPlane2 = LuminousIntensities[i - 1];
				if (DoubleHelper.Equal(cPlane1.Angle, cPlane2.Angle, 1e-06))
				{
					if (cPlane1.LuminousIntensities.AreEqual(cPlane2.LuminousIntensities, (a, b) => DoubleHelper.Equal(a.Angle, b.Angle, 1e-06) && DoubleHelper.Equal(a.Intensity, b.Intensity, 1e-06), true))
					{
						// At -π, -π/2, 0, π/2 or π the earlier plane of the pair is removed;
						// elsewhere the later one is.
						if ((DoubleHelper.Equal(cPlane1.Angle, -System.Math.PI)) || (DoubleHelper.Equal(cPlane1.Angle, -System.Math.PI / 2)) || (DoubleHelper.Equal(cPlane1.Angle, 0))
							|| (DoubleHelper.Equal(cPlane1.Angle, System.Math.PI / 2)) || (DoubleHelper.Equal(cPlane1.Angle, System.Math.PI)))
							LuminousIntensities.RemoveAt(i - 1);
						else
							LuminousIntensities.RemoveAt(i);
					}
				}
			}
		}

		/// <summary>
		/// Extends planes that end early with non-zero intensity. A plane whose first sample lies
		/// above the first value of GetGamaAngles gets that intensity copied there, and likewise at
		/// the last value. Every plane is rebuilt from its samples sorted by gamma, even when
		/// nothing is added.
		/// </summary>
		public void SanitizeInvalidGamaRanges()
		{
			if (LuminousIntensities.IsNullOrEmpty())
				return;

			var gamas = this.GetGamaAngles();
			if (gamas.IsNullOrEmpty())
				return;

			var gamaMinimum = gamas.First();
			var gamaMaximum = gamas.Last();
			for (int cPlaneIndex = 0; cPlaneIndex < this.LuminousIntensities.Count; cPlaneIndex++)
			{
				CPlane cPlane = this.LuminousIntensities[cPlaneIndex];
				if (cPlane.LuminousIntensities.Length == 0)
					continue;

				List<CPlane.Item> gamas1 = cPlane.LuminousIntensities.OrderBy(gamaItem => gamaItem.Angle).ToList();

				// The end checks read the plane's stored order, not the sorted copy.
				CPlane.Item intensity = cPlane.LuminousIntensities.First();
				if (intensity.Angle > gamaMinimum && intensity.Intensity > 0)
					gamas1.Insert(0, new CPlane.Item(gamaMinimum, intensity.Intensity));

				intensity = cPlane.LuminousIntensities.Last();
				if (intensity.Angle < gamaMaximum && intensity.Intensity > 0)
					gamas1.Add(new CPlane.Item(gamaMaximum, intensity.Intensity));

				this.LuminousIntensities[cPlaneIndex] = new CPlane(cPlane.Angle, gamas1.ToArray());
			}
		}

		/// <summary>
		/// Deletes planes outside the kept range: [0, π] for C0Symetry, [-π/2, π/2] for C90Symetry
		/// and [0, π/2] for C0andC90Symetry. Asymetry and Rotationally keep all planes, and removal
		/// runs from the end so indices stay valid.
		/// </summary>
		public void RemoveInvalidCPlanes()
		{
			Symetries symetry = Symetry;
			switch (symetry)
			{
				case Symetries.Asymetry:
					break;
				case Symetries.C0Symetry:
					for (int i = LuminousIntensities.Count - 1; i >= 0; i--)
					{
						if (LuminousIntensities[i].Angle < 0 || LuminousIntensities[i].Angle > System.Math.PI)
							LuminousIntensities.RemoveAt(i);
					}
					break;
				case Symetries.C90Symetry:
					for (int i = LuminousIntensities.Count - 1; i >= 0; i--)
					{
						if (LuminousIntensities[i].Angle < -System.Math.PI / 2 || LuminousIntensities[i].Angle > System.Math.PI / 2)
							LuminousIntensities.RemoveAt(i);
					}
					break;
				case Symetries.C0andC90Symetry:
					for (int i = LuminousIntensities.Count - 1; i >= 0; i--)
					{
						if (LuminousIntensities[i].Angle < 0 || LuminousIntensities[i].Angle > System.Math.PI / 2)
							LuminousIntensities.RemoveAt(i);
					}
					break;
				case Symetries.Rotationally:
					break;
			}
		}

		/// <summary>
		/// Returns false if any plane's gammas fail to increase strictly, or if a plane starts or
		/// ends at a gamma other than the overall first or last value with non-zero intensity
		/// there. An empty characteristic counts as valid, and the end comparisons are exact.
		/// </summary>
		public bool AreGamaValuesValid()
		{
			if (LuminousIntensities.IsNullOrEmpty())
				return true;

			var gamas = this.GetGamaAngles();
			if (gamas.IsNullOrEmpty())
				return true;

			var gamaMinimum = gamas.First();
			var gamaMaximum = gamas.Last();
			foreach (CPlane cPlane in this.LuminousIntensities)
			{
				if (cPlane.LuminousIntensities.Length == 0)
					continue;

				for (var cPlaneIndex = 0; cPlaneIndex < cPlane.LuminousIntensities.Length - 1; cPlaneIndex++)
				{
					if (cPlane.LuminousIntensities[cPlaneIndex].Angle >= cPlane.LuminousIntensities[cPlaneIndex + 1].Angle)
						return false;
				}

				var intensity = cPlane.LuminousIntensities.First();
				if (intensity.Angle != gamaMinimum && intensity.Intensity > 0)
					return false;

				intensity = cPlane.LuminousIntensities.Last();
				if (intensity.Angle != gamaMaximum && intensity.Intensity > 0)
					return false;

			}
			return true;
		}

		/// <summary>
		/// Compares symmetry, plane count and then each plane pair in order, with angles and every
		/// sample within 1e-9. Neither argument nor its plane list may be null.
		/// </summary>
		public static bool AreEqual(LuminousCharacteristic first, LuminousCharacteristic second)
		{
			if (first.Symetry != second.Symetry)
				return false;
			if (first.LuminousIntensities.Count != second.LuminousIntensities.Count)
				return false;
			int count = 0;
			foreach (CPlane cPlane0 in first.LuminousIntensities)
			{
				CPlane cPlane1 = second.LuminousIntensities[count++];
				if (!DoubleHelper.Equal(cPlane0.Angle, cPlane1.Angle, 1e-09))
					return false;
				if (!Equals(cPlane0.LuminousIntensities, cPlane1.LuminousIntensities))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Mirrors a C angle onto the mode's stored range. Examples: C0Symetry 3π/2 → π/2;
		/// C90Symetry 2π/3 → π/3 and 5.5 → about -0.78; C0andC90Symetry 2π/3 → π/3 and 4 → about
		/// 0.86; Asymetry 3π/2 → -π/2; Rotationally always 0.
		/// </summary>
		public static double GetSymetricC(double c, Symetries symetry)
		{
			double c1 = c;
			switch (symetry)
			{
				case Symetries.Rotationally:
					c1 = 0;
					break;
				case Symetries.C0Symetry:
					if (c > System.Math.PI)
						c1 = 2 * System.Math.PI - c;
					break;
				case Symetries.C90Symetry:
					if (c > System.Math.PI / 2 && c <= 4.71238898038469)
						c1 = System.Math.PI - c;
					else if (c > 4.71238898038469)
						c1 = c - 2 * System.Math.PI;
					break;
				case Symetries.C0andC90Symetry:
					if (c > 4.71238898038469)
						c1 = 2 * System.Math.PI - c;
					else if (c > System.Math.PI)
						c1 = c - System.Math.PI;
					else if (c > System.Math.PI / 2)
						c1 = System.Math.PI - c;
					break;
				case Symetries.Asymetry:
				default:
					if (c > System.Math.PI)
						c1 = c - 2 * System.Math.PI;
					break;
			}
			return c1;
		}

		/// <summary>
		/// For Asymetry and C0Symetry, reflects each plane across the C90–C270 axis (C → π − C kept
		/// within [-π, π]), for example 0 → -π, π/4 → 3π/4 and -π → 0. Other modes copy planes at
		/// their angles. Sample arrays are shared with this instance, and the copy has no planes
		/// when this one has none.
		/// </summary>
		public LuminousCharacteristic MirrorC90()
		{
			var result = new LuminousCharacteristic(Symetry);
			if (LuminousIntensities == null)
				return result;

			result.LuminousIntensities = new CPlanesList(LuminousIntensities.Count);
			if ((Symetry == Symetries.Asymetry) || (Symetry == Symetries.C0Symetry))
			{
				for (int i = 0; i < LuminousIntensities.Count; i++)
				{
					var cPlane = LuminousIntensities[i];
					double angle = cPlane.Angle;
					if (cPlane.Angle <= -System.Math.PI / 2)
						angle = -System.Math.PI / 2 + Distance(angle, -System.Math.PI / 2);
					else if (angle <= 0)
						angle = -System.Math.PI / 2 - Distance(angle, -System.Math.PI / 2);
					else if (angle <= System.Math.PI / 2)
						angle = System.Math.PI / 2 + Distance(angle, System.Math.PI / 2);
					else
						angle = System.Math.PI / 2 - Distance(angle, System.Math.PI / 2);

					result.LuminousIntensities.Add(new CPlane(angle, cPlane.LuminousIntensities));
				}
			}
			else
			{
				for (int i = 0; i < LuminousIntensities.Count; i++)
				{
					var cPlane = LuminousIntensities[i];
					result.LuminousIntensities.Add(new CPlane(cPlane.Angle, cPlane.LuminousIntensities));
				}
			}
			return result;
		}

		#region IParametricSurface Members

		IInterval<double> IParametricSurface<Vector3>.UInterval
		{
			get { return _uInterval; }
		}

		IInterval<double> IParametricSurface<Vector3>.VInterval
		{
			get { return _vInterval; }
		}

		bool IParametricSurface<Vector3>.UClosed
		{
			get { return true; }
		}

		bool IParametricSurface<Vector3>.VBeginGrouped
		{
			get { return true; }
		}

		bool IParametricSurface<Vector3>.VEndGrouped
		{
			get { return true; }
		}

		public IInterval<int> ValidParameterCount
		{
			get { return _interval; }
		}

		/// <summary>
		/// Yields Interval&lt;double&gt;.Full for each of the two parameters, unlike the bounded
		/// UInterval and VInterval.
		/// </summary>
		public IEnumerable<IContainment<double>> Domain
		{
			get
			{
				yield return Interval<double>.Full;
				yield return Interval<double>.Full;
			}
		}

		/// <summary>
		/// Gives the number of steps across 2π at the given step, never below MinMeshStep. Step 0.1
		/// gives ceil(62.83) = 63.
		/// </summary>
		int IParametricSurface<Vector3>.UCount(double step, bool forceSplit)
		{
			var result = Convert.ToInt32(System.Math.Ceiling((2 * System.Math.PI) / step));
			if (result < MeshParameters<Vector2>.MinMeshStep)
				result = MeshParameters<Vector2>.MinMeshStep;
			return result;
		}

		/// <summary>
		/// Uses 2π too, not VInterval's π span, so V gets as many steps as U.
		/// </summary>
		int IParametricSurface<Vector3>.VCount(double step, bool forceSplit)
		{
			var result = Convert.ToInt32(System.Math.Ceiling((2 * System.Math.PI) / step));
			if (result < MeshParameters<Vector2>.MinMeshStep)
				result = MeshParameters<Vector2>.MinMeshStep;
			return result;
		}

		/// <summary>
		/// Turns each (C, gamma) into a unit direction, with gamma 0 along -y and C 0 toward +z,
		/// and scales it by Evaluate so the mesh radius equals the intensity. sinC is derived from
		/// cosC with a flag set while C is below π.
		/// </summary>
		void IParametricSurface<Vector3>.Positions(bool transform, Vector2[] uvs, IList<Vector3> positions)
		{
			foreach (var paramPair in uvs)
			{
				double cosC = System.Math.Cos(paramPair.X1);
				double cosG = System.Math.Cos(paramPair.X2);
				double sinC = AngleHelper.SinFromCos(cosC, paramPair.X1 < System.Math.PI);
				double sinG = AngleHelper.SinFromCos(cosG);
				double z = 1 * (cosC * sinG);
				double x = 1 * (sinC * sinG);
				double y = -1 * cosG;
				positions.Add(Evaluate(paramPair.X1, paramPair.X2) * new Vector3(x, y, z));
			}
		}

		/// <summary>
		/// Normals are the unscaled unit directions, independent of intensity.
		/// </summary>
		void IParametricSurface<Vector3>.Normals(bool transform, Vector2[] uvs, IList<Vector3> normals)
		{
			foreach (var paramPair in uvs)
			{
				double cosC = System.Math.Cos(paramPair.X1);
				double cosG = System.Math.Cos(paramPair.X2);
				double sinC = AngleHelper.SinFromCos(cosC, paramPair.X1 < System.Math.PI);
				double sinG = AngleHelper.SinFromCos(cosG);
				double z = cosC * sinG;
				double x = sinC * sinG;
				double y = -1 * cosG;
				normals.Add(new Vector3(x, y, z));
			}
		}

		/// <summary>
		/// C and gamma are divided by their ranges to land in 0..1.
		/// </summary>
		void IParametricSurface<Vector3>.TextureCoordinates(Vector2[] uvs, IList<Vector2> textureCoordinates)
		{
			foreach (var paramPair in uvs)
			{
				textureCoordinates.Add(new Vector2(paramPair.X1 / (2 * System.Math.PI), paramPair.X2 / System.Math.PI));
			}
		}

		#endregion

		/// <summary>
		/// parameters[0] is C and parameters[1] is gamma.
		/// </summary>
		public double Evaluate(double[] parameters)
		{
			return this.Evaluate(parameters[0], parameters[1]);
		}

		/// <summary>
		/// Rotational mode uses plane 0 only. Below the first or above the last plane, Asymetry
		/// pairs last with first to wrap across ±π, while symmetric modes clamp to the end plane.
		/// Otherwise a start index from C's share of the span is corrected by halving the remaining
		/// range. Example: 19 planes 0°..180° and C 45° start at index 4, bracketing 40°–50°.
		/// </summary>
		private void GetPlanes(double csym, double gama, out int planeIndex1, out int planeIndex2, out int gamaIndex1, out int gamaIndex2, out int gamaIndex21, out int gamaIndex22)
		{
			CPlane cPlane1, cPlane2;
			double c1 = 0;
			double c2 = 0;

			if (this.Symetry == Symetries.Rotationally)
			{
				planeIndex1 = planeIndex2 = 0;
				cPlane1 = cPlane2 = LuminousIntensities[planeIndex1];
			}
			else
			{
				planeIndex1 = 0;
				planeIndex2 = this._luminousIntensities.Count - 1;

				double c11 = LuminousIntensities[planeIndex1].Angle;
				double c21 = LuminousIntensities[planeIndex2].Angle;

				if (csym < c11)
				{
					if (Symetry == Symetries.Asymetry)
					{
						int exchange = planeIndex2;
						planeIndex2 = planeIndex1;
						planeIndex1 = exchange;
						cPlane1 = LuminousIntensities[planeIndex1];
						cPlane2 = LuminousIntensities[planeIndex2];
					}
					else
					{
						planeIndex2 = planeIndex1;
						cPlane1 = cPlane2 = LuminousIntensities[planeIndex1];
					}
				}
				else if (csym > c21)
				{
					if (Symetry == Symetries.Asymetry)
					{
						int exchange = planeIndex2;
						planeIndex2 = planeIndex1;
						planeIndex1 = exchange;
						cPlane1 = LuminousIntensities[planeIndex1];
						cPlane2 = LuminousIntensities[planeIndex2];
					}
					else
					{
						planeIndex1 = planeIndex2;
						cPlane1 = cPlane2 = LuminousIntensities[planeIndex2];
					}
				}
				else
				{
					int index = (int)(((csym - c11) / (c21 - c11)) * planeIndex2);
					if (index == planeIndex2)
						index = index - 1;
					// planeIndex1 and planeIndex2 act as search bounds here and are overwritten
					// with the bracket afterwards.
					while (true)
					{
						cPlane1 = LuminousIntensities[index];
						cPlane2 = LuminousIntensities[index + 1];
						c1 = cPlane1.Angle;
						c2 = cPlane2.Angle;
						if (c1 > c2)
						{
							if (csym <= c2)
								c1 -= 2 * System.Math.PI;
							else
								c2 += 2 * System.Math.PI;
						}
						if (csym < c1)
						{
							planeIndex2 = index - 1;
							index = planeIndex1 + (planeIndex2 - planeIndex1) / 2;
							continue;
						}
						if (csym > c2)
						{
							planeIndex1 = index + 1;
							index = planeIndex1 + (planeIndex2 - planeIndex1) / 2;
							continue;
						}
						break;
					}
					planeIndex1 = index;
					planeIndex2 = index + 1;
				}
			}
			GetGamaValues(cPlane1, gama, out gamaIndex1, out gamaIndex2);
			if (Symetry == Symetries.Rotationally)
			{
				gamaIndex21 = -1;
				gamaIndex22 = -1;
			}
			else
				GetGamaValues(cPlane2, gama, out gamaIndex21, out gamaIndex22);
		}

		/// <summary>
		/// Returns half the distance between a plane's neighbours, i.e. the C width it represents.
		/// At the ends, symmetric modes use a range boundary (0, -π/2, π/2 or π) as the missing
		/// neighbour, Asymetry wraps to the other end with the added 2π, and a single rotational
		/// plane gets π. Example: C0Symetry planes 0, π/2, π have widths π/4, π/2, π/4.
		/// </summary>
		private double GetCAngleForFluxComputation(int cPlaneIndex)

		{
			double cangle1, cangle2;
			int index = cPlaneIndex - 1;
			if (index < 0)
			{
				if (this.Symetry == Symetries.Asymetry)
					cangle1 = this.LuminousIntensities[this.LuminousIntensities.Count - 1].Angle;
				else if (this.Symetry == Symetries.C90Symetry)
					cangle1 = -System.Math.PI / 2;
				else if ((this.Symetry == Symetries.C0Symetry) || (this.Symetry == Symetries.C0andC90Symetry))
					cangle1 = 0;
				else
					cangle1 = this.LuminousIntensities[0].Angle;
			}
			else if (index == 0)
			{
				if (this.Symetry == Symetries.C90Symetry)
					cangle1 = -System.Math.PI / 2;
				else if ((this.Symetry == Symetries.C0Symetry) || (this.Symetry == Symetries.C0andC90Symetry))
					cangle1 = 0;
				else
					cangle1 = this.LuminousIntensities[index].Angle;
			}
			else
				cangle1 = this.LuminousIntensities[index].Angle;

			index = cPlaneIndex + 1;
			if (index > (this._luminousIntensities.Count - 1))
			{
				if (this.Symetry == Symetries.Asymetry)
					cangle2 = this.LuminousIntensities[0].Angle;
				else if ((this.Symetry == Symetries.C90Symetry) || (this.Symetry == Symetries.C0andC90Symetry))
					cangle2 = System.Math.PI / 2;
				else if (this.Symetry == Symetries.C0Symetry)
					cangle2 = System.Math.PI;
				else
					cangle2 = this.LuminousIntensities[this.LuminousIntensities.Count - 1].Angle;
			}
			else if (index == (this.LuminousIntensities.Count - 1))
			{
				if ((this.Symetry == Symetries.C90Symetry) || (this.Symetry == Symetries.C0andC90Symetry))
					cangle2 = System.Math.PI / 2;
				else if (this.Symetry == Symetries.C0Symetry)
					cangle2 = System.Math.PI;
				else
					cangle2 = this.LuminousIntensities[index].Angle;
			}
			else
				cangle2 = this.LuminousIntensities[index].Angle;

			if (cangle1 >= cangle2)
				cangle2 += 2 * System.Math.PI;
			return (cangle2 - cangle1) / 2.0;
		}

		/// <summary>
		/// Finds the adjacent sample pair bracketing gamma, or -1 for both when the plane is empty
		/// or gamma lies outside its first and last angles. A one-sample plane yields 0 and 0,
		/// which Interpolate turns into that sample's intensity. A gamma equal to a sample angle
		/// may end in either neighbouring pair, and both give the same value.
		/// </summary>
		private static void GetGamaValues(CPlane cPlane, double gama, out int gamaIndex1, out int gamaIndex2)
		{
			if (cPlane.LuminousIntensities.Length == 0)
				gamaIndex1 = gamaIndex2 = -1;

			else
			{
				gamaIndex1 = 0;
				gamaIndex2 = cPlane.LuminousIntensities.Length - 1;
				double gama1 = cPlane.LuminousIntensities[gamaIndex1].Angle;
				double gama2 = cPlane.LuminousIntensities[gamaIndex2].Angle;
				int index = -1;
				if ((gama >= gama1) && (gama <= gama2))
				{
					if (cPlane.LuminousIntensities.Length > 1)
					{
						double deltagama = (gama2 - gama1) * gamaIndex2;
						if (deltagama != 0)
						{
							index = (int)((gama - gama1) / deltagama);
							if (index == gamaIndex2)
								index -= 1;
						}
						else
							index = 0;

						while (true)
						{
							var gamaItem1 = cPlane.LuminousIntensities[index];
							var gamaItem2 = cPlane.LuminousIntensities[index + 1];
							if (gama < gamaItem1.Angle)
							{
								gamaIndex2 = index - 1;
								index = gamaIndex1 + (gamaIndex2 - gamaIndex1) / 2;
							}
							else if (gama > gamaItem2.Angle)
							{
								gamaIndex1 = index + 1;
								index = gamaIndex1 + (gamaIndex2 - gamaIndex1) / 2;
							}
							else
								break;
						}
						gamaIndex1 = index;
						gamaIndex2 = index + 1;
					}
				}
				else
				{
					gamaIndex1 = -1;
					gamaIndex2 = -1;
				}
			}
		}

		/// <summary>
		/// Compares the items element by element in order, with 1e-9 tolerance on angle and
		/// intensity.
		/// </summary>
		private static bool Equals(IList<CPlane.Item> intensitiesA, IList<CPlane.Item> intensitiesB)
		{
			if (intensitiesA.Count != intensitiesB.Count)
				return false;

			int j = 0;
			foreach (CPlane.Item item in intensitiesA)
			{
				CPlane.Item item2 = intensitiesB[j++];
				if ((!DoubleHelper.Equal(item.Angle, item2.Angle, 1e-09)) || (!DoubleHelper.Equal(item.Intensity, item2.Intensity, 1e-09)))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Interpolates linearly between two samples, so (10°, 100) and (20°, 200) give 150 at 15°.
		/// A zero or negative gamma gap returns item1's intensity.
		/// </summary>
		private static double Interpolate(double gama, ref CPlane.Item item1, ref CPlane.Item item2)
		{
			double l = item2.Angle - item1.Angle;
			if (l > 0)
				return item1.Intensity + (gama - item1.Angle) * (item2.Intensity - item1.Intensity) / l;
			return item1.Intensity;
		}

		/// <summary>
		/// Returns the absolute difference of the two angles.
		/// </summary>
		private static double Distance(double a, double b)
		{
			if (a > b)
				return a - b;
			return b - a;
		}

		/// <summary>
		/// Sets which part of the C circle is stored: Asymetry keeps -π..π, Rotationally one plane,
		/// C0Symetry 0..π, C90Symetry -π/2..π/2 and C0andC90Symetry 0..π/2.
		/// </summary>
		public enum Symetries
		{
			Asymetry,
			Rotationally,
			C0Symetry,
			C90Symetry,
			C0andC90Symetry
		}
		/// <summary>
		/// Rebuilds from the "Symetry" and "LuminousIntensities" entries that Serialize writes,
		/// setting the field directly. FillProperties is not supported.
		/// </summary>
		public class Activator : IObjectActivator
		{
			#region IObjectActivator Members

			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				return new LuminousCharacteristic((Symetries)data.GetPropertyValue(nameof(Symetry)))
				{
					_luminousIntensities = (CPlanesList)data.GetPropertyValue(nameof(LuminousIntensities))
				};
			}

			public void FillProperties(IDeserializationData data, object item)
			{
				throw new NotSupportedException();
			}

			#endregion
		}

		/// <summary>
		/// A plane of constant C holding its angle and gamma/intensity samples, which the lookups
		/// expect in ascending gamma order.
		/// </summary>
		[System.Diagnostics.DebuggerDisplay("{Angle}")]
		public class CPlane : ISerializable
		{
			/// <summary>
			/// Stores the given array itself, so anyone holding it sees later edits.
			/// </summary>
			public CPlane(double angle, CPlane.Item[] intensities)
			{
				Angle = angle;
				LuminousIntensities = intensities;
			}

			public CPlane(double angle)
			{
				Angle = angle;
				LuminousIntensities = new CPlane.Item[0];
			}

			/// <summary>
			/// Brings the angle into [-π, π]. Values beyond ±2π are first reduced by the remainder,
			/// then one turn is added or removed: 3π/2 → -π/2, 5π → π, -7π/4 → π/4, while ±π stay
			/// as they are.
			/// </summary>
			public double Angle
			{
				get => _angle;
				private set
				{
					if (value > 2 * System.Math.PI || value < -2 * System.Math.PI)
						value %= 2 * System.Math.PI;
					if (value > System.Math.PI)
						value -= 2 * System.Math.PI;
					else if (value < -System.Math.PI)
						value += 2 * System.Math.PI;
					_angle = value;
				}
			}

			/// <summary>
			/// Samples are replaced in place through the array, and only Optimize reassigns the
			/// property.
			/// </summary>
			public Item[] LuminousIntensities { get; private set; }

			public void Serialize(ISerializationData data)
			{
				data.AddArray(this.LuminousIntensities, "LuminousIntensities");
				data.AddValueType(this.Angle, "Angle");
			}

			/// <summary>
			/// Interpolates linearly in gamma within this plane, returning 0 outside the sample
			/// range or when the plane is empty.
			/// </summary>
			public double Evaluate(double angle)
			{
				int gamaIndex1, gamaIndex2;
				GetGamaValues(this, angle, out gamaIndex1, out gamaIndex2);
				if ((gamaIndex1 >= 0) && (gamaIndex2 >= 0))
				{
					var gamaItem1 = this.LuminousIntensities[gamaIndex1];
					var gamaItem2 = this.LuminousIntensities[gamaIndex2];
					return LuminousCharacteristic.Interpolate(angle, ref gamaItem1, ref gamaItem2);
				}
				return 0;
			}

			/// <summary>
			/// Orders planes by angle, which is the order CPlanesList keeps.
			/// </summary>
			public static readonly IComparer<CPlane> Comparer = new AngleComparer();

			#region Inner Types

			/// <summary>
			/// values are alternating gamma and intensity pairs in radians, so Create(0, 0, 100,
			/// π/2, 50) gives two samples. An odd count throws IndexOutOfRangeException.
			/// </summary>
			public static CPlane Create(double c, params double[] values)
			{
				CPlane.Item[] items = new CPlane.Item[values.Length / 2];
				for (int i = 0; i < values.Length; i += 2)
				{
					items[i / 2] = new CPlane.Item(values[i], values[i + 1]);
				}
				return new CPlane(c, items);
			}
			/// <summary>
			/// Uses the same pairing, but C and each gamma are in degrees and intensities are taken
			/// as given.
			/// </summary>
			public static CPlane CreateFromDegrees(double c, params double[] values)
			{
				CPlane.Item[] items = new CPlane.Item[values.Length / 2];
				for (int i = 0; i < values.Length; i += 2)
				{
					items[i / 2] = new CPlane.Item(values[i].DegreeToRadian(), values[i + 1]);
				}
				return new CPlane(c.DegreeToRadian(), items);
			}
			/// <summary>
			/// The sample is immutable, so changing one means storing a new Item in the array.
			/// </summary>
			[System.Diagnostics.DebuggerDisplay("{Angle} : {Intensity}")]
			public struct Item
			{
				private double _angle;
				private double _intensity;

				public Item(double angle, double intensity)
				{
					_angle = angle;
					_intensity = intensity;
				}

				public double Angle { get { return _angle; } }
				public double Intensity { get { return _intensity; } }
			}
			private class AngleComparer : IComparer<CPlane>
			{
				public int Compare(CPlane x, CPlane y)
				{
					return x.Angle.CompareTo(y.Angle);
				}
			}
			double _angle;


			/// <summary>
			/// Sets the first sample whose gamma equals gamaAngle within DoubleHelper.Equal's
			/// default tolerance. It returns false and changes nothing when no sample matches.
			/// </summary>
			public bool ReplaceValue(double gamaAngle, double intensity)
			{
				for (int index = 0; index < this.LuminousIntensities.Length; index++)
				{
					ref Item intensityItem = ref this.LuminousIntensities[index];
					if (DoubleHelper.Equal(intensityItem.Angle, gamaAngle))
					{
						this.LuminousIntensities[index] = new Item(intensityItem.Angle, intensity);
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// Trims zero runs at either end to one zero and removes the middle of any three equal
			/// intensities, rechecking the same position after each removal. Evaluation is
			/// unchanged, since trimmed zeros lie where 0 is returned anyway and removed points sit
			/// on flat segments. Example: 0,0,5,5,5,2,0,0 becomes 0,5,5,2,0.
			/// </summary>
			public void Optimize()
			{
				List<CPlane.Item> luminousIntensities = this.LuminousIntensities.ToList();
				while (luminousIntensities.Count > 1)
				{
					var intensityMax = luminousIntensities[luminousIntensities.Count - 1].Intensity;
					var intensityMaxPrevious = luminousIntensities[luminousIntensities.Count - 2].Intensity;
					if (DoubleHelper.Equal(intensityMax, 0) && DoubleHelper.Equal(intensityMaxPrevious, 0))
						luminousIntensities.RemoveAt(luminousIntensities.Count - 1);
					else
						break;
				}
				while (luminousIntensities.Count > 1)
				{
					var intensityMin = luminousIntensities[0].Intensity;
					var intensityMinPrevious = luminousIntensities[1].Intensity;
					if (DoubleHelper.Equal(intensityMin, 0) && DoubleHelper.Equal(intensityMinPrevious, 0))
						luminousIntensities.RemoveAt(0);
					else
						break;
				}
				for (var index = 0; index < luminousIntensities.Count - 2; index++)
				{
					var index1 = index;
					var index2 = index + 1;
					var index3 = index + 2;
					var intensity1 = luminousIntensities[index1].Intensity;
					var intensity2 = luminousIntensities[index2].Intensity;
					var intensity3 = luminousIntensities[index3].Intensity;
					if (DoubleHelper.Equal(intensity1, intensity2) && DoubleHelper.Equal(intensity1, intensity3))
					{
						luminousIntensities.RemoveAt(index2);
						index--;
					}
				}
				this.LuminousIntensities = luminousIntensities.ToArray();
			}
			#endregion

			/// <summary>
			/// Accepts the samples either as an array or as a List, and a missing Angle defaults to
			/// 0.
			/// </summary>
			public class Activator : IObjectActivator
			{
				#region IObjectActivator Members

				public bool CanFillProperties => false;

				public object CreateObject(IDeserializationData data)
				{
					var items = data.GetPropertyValue("LuminousIntensities");
					if (items is CPlane.Item[] itemsArray)
						return new CPlane(data.GetPropertyValue("Angle", 0.0), itemsArray);
					return new CPlane(data.GetPropertyValue("Angle", 0.0), (items as List<CPlane.Item>).ToArray());
				}

				public void FillProperties(IDeserializationData data, object item)
				{
					throw new NotSupportedException();
				}

				#endregion
			}
		}

		/// <summary>
		/// Keeps the planes ordered by CPlane.Comparer, i.e. by angle, which the bracketing search
		/// in GetPlanes relies on.
		/// </summary>
		public class CPlanesList : AlwaysSortedList<CPlane>, ISerializable
		{
			#region Construction & Destruction
			public CPlanesList() : base(CPlane.Comparer, false)
			{
			}
			public CPlanesList(int capacity) : base(CPlane.Comparer, capacity, false)
			{
			}
			private CPlanesList(List<CPlane> data) : base(data, CPlane.Comparer, false)
			{
			}
			#endregion

			public void Serialize(ISerializationData data)
			{
				// Written under "Items", which the nested Activator reads back as a List<CPlane>.
				data.AddArray(this.Items, "Items", false, SerializationType.HonorInterface);
			}

			/// <summary>
			/// Hides the base class's Activator, and its FillProperties does nothing.
			/// </summary>
			public new class Activator : IObjectActivator
			{
				public object CreateObject(IDeserializationData data)
				{
					return new CPlanesList((List<CPlane>)data.GetPropertyValue("Items"));
				}

				public void FillProperties(IDeserializationData data, object item)
				{
				}

				public bool CanFillProperties
				{
					get
					{
						return false;
					}
				}
			}
		}

		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly IProperty SymetryProperty;
		public static readonly IProperty LuminousIntensitiesProperty;

		private CPlanesList _luminousIntensities;
		private Symetries _symetry;
		private static IInterval<double> _uInterval;
		private static IInterval<double> _vInterval;
		/// <summary>
		/// Returned as ValidParameterCount; Evaluate(double[]) reads two parameters.
		/// </summary>
		private static Interval<int> _interval;
	}
}
