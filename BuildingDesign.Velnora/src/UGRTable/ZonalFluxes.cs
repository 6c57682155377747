/*
 * Builds 18 zonal fluxes in 10-degree gamma zones from a luminous characteristic, with indices 0–8
 * below 90° and 9–17 from 90° up. The constructor runs the sampling once. It derives the totals
 * and Rlo, Fs, Rdlo and Rulo, then scales the zones by Fs. ZonalFlux then sums whole zones over a
 * gamma range given in degrees.
 */
using LorsaRa.Common;
using LorsaRa.Math;
using LorsaRa.Products.Electrical;
using System;

namespace BuildingDesign.Velnora.UGRTable;

public class ZonalFluxes
{
	public double[] Fluxes { get; private set; }
	public double Fs { get; private set; }
	public double Rdlo { get; private set; }
	public double Rlo { get; private set; }
	public double Rulo { get; private set; }
	public double TotalFlux { get; private set; }
	public double UpTo90DegFlux { get; private set; }

	public ZonalFluxes(LuminousCharacteristic luminaireData, double luminaireRatio)
	{
		ValidationHelper.ValidateNonNullArgument(luminaireData, nameof(luminaireData));
		Init(luminaireData, luminaireRatio);
	}

	public double ZonalFlux(int fromGamma, int toGamma)
	{
		ValidateZonalFluxRange(fromGamma, toGamma);

		// An upper limit on a zone boundary would fall into the next zone, so it is moved back one
		// degree. For example, (0,90) becomes (0,89), giving indexes 0–8, and (90,180) becomes
		// (90,179), giving indexes 9–17.
		if (toGamma % 10 == 0 && toGamma > fromGamma)
			toGamma--;

		(int fromIndex, int toIndex) = ToIndexes(fromGamma, toGamma);

		// Ranges past 179° are clipped to the last zone.
		if (toIndex >= Fluxes.Length)
			toIndex = Fluxes.Length - 1;

		// A start beyond the zones returns 0. For example, (190,200) gives from index 19. A start
		// of exactly 180 gets through this check, but the loop below then runs zero times and also
		// yields 0.
		if (fromIndex > Fluxes?.Length)
			return 0;

		if (toIndex == fromIndex)
			return Fluxes[toIndex];

		double zonalFLux = 0;
		for (int i = fromIndex; i <= toIndex; i++)
			zonalFLux += Fluxes[i];

		return zonalFLux;
	}

	private double CalculateFlux(double cMin,
								 double cMax,
								 double cStep,
								 double gammaMin,
								 double gammaMax,
								 double gammaStep,
								 LuminousCharacteristic luminousCharacteristic,
								 double luminaireRatio,
								 double[] uncorrectedZonalFluxes,
								 int indexOffset = 0)
	{
		double totalFlux = 0;
		int index = indexOffset;
		for (double gamma = gammaMin; gamma < gammaMax; gamma += gammaStep)
		{
			int counter = 0;
			double sum = 0;
			// C runs from 15° to 345° in 15° steps, giving 23 planes; C=0 is not sampled. Each
			// gamma sample sits at a zone centre (5°, 15° and so on).
			for (double c = cMin; c < cMax; c += cStep)
			{
				sum += Helper.GetLuminousIntensity(luminousCharacteristic, c, gamma, luminaireRatio);
				counter++;
			}

			double average = Math.Round(sum / counter, 2);
			// The average intensity is scaled by 1.0952·sin(gamma). The intermediate results are
			// rounded to 2 or 3 decimals at each step.
			double deltaOmegaGamma = Math.Round(1.0952 * Math.Sin(gamma), 3);
			double zonalFlux = Math.Round(average * deltaOmegaGamma, 2);
			uncorrectedZonalFluxes[index] = zonalFlux;
			totalFlux += zonalFlux;
			index++;
		}

		return totalFlux;
	}

	private void GetFluxes(LuminousCharacteristic luminousCharacteristic,
						   double luminaireRatio,
						   out double upTo90DegFlux,
						   out double totalFlux,
						   out double[] uncorrectedZonalFluxes)
	{
		double cMin = AngleHelper.DegreeToRadian(15);
		double cMax = AngleHelper.DegreeToRadian(355);
		double cStep = AngleHelper.DegreeToRadian(15);

		double gammaMin = AngleHelper.DegreeToRadian(5);
		double gammaMax = AngleHelper.DegreeToRadian(90);
		double gammaStep = AngleHelper.DegreeToRadian(10);

		// Each of the two passes writes 9 zones. The first pass covers gamma 5°–85° at indices
		// 0–8, and the second covers 95°–175° starting at offset 9.
		uncorrectedZonalFluxes = new double[18];

		upTo90DegFlux = CalculateFlux(cMin, cMax, cStep, gammaMin, gammaMax, gammaStep, luminousCharacteristic, luminaireRatio, uncorrectedZonalFluxes, 0);

		gammaMin = AngleHelper.DegreeToRadian(95);
		gammaMax = AngleHelper.DegreeToRadian(180);

		totalFlux = upTo90DegFlux + CalculateFlux(cMin, cMax, cStep, gammaMin, gammaMax, gammaStep, luminousCharacteristic, luminaireRatio, uncorrectedZonalFluxes, 9);
	}

	private void Init(LuminousCharacteristic luminousCharacteristic, double luminaireRatio)
	{
		GetFluxes(luminousCharacteristic, luminaireRatio,
				  out double upTo90DegFlux,
				  out double totalFlux,
				  out double[] uncorrectedZonalFluxes);

		UpTo90DegFlux = upTo90DegFlux;
		TotalFlux = totalFlux;
		// Fs rescales the total to Rlo·1000. For example, a total of 1234.5 gives Rlo 1.23 and Fs
		// round(1230/1234.5, 3) = 0.996. A total of 0 makes Fs NaN, and because NaN is not 1,
		// every zone becomes NaN.
		Rlo = Math.Round(totalFlux / 1000, 2);
		Fs = Math.Round(Rlo * 1000 / totalFlux, 3);
		Rdlo = Math.Round(upTo90DegFlux * Fs / 1000, 2);
		Rulo = Rlo - Rdlo;
		// An Fs of exactly 1 leaves the zones as sampled.
		if (Fs != 1)
		{
			for (int i = 0; i < uncorrectedZonalFluxes.Length; i++)
			{
				uncorrectedZonalFluxes[i] *= Fs;
			}
		}
		Fluxes = uncorrectedZonalFluxes;
	}

	private (int fromIndex, int toIndex) ToIndexes(int fromGamma, int toGamma) => (fromGamma / 10, toGamma / 10);

	private void ValidateZonalFluxRange(int fromGamma, int toGamma)
	{
		// Both limits must be non-negative and in order. Equal limits are allowed; for example,
		// (0,0) returns only the first zone.
		if (fromGamma < 0 || toGamma < 0)
			throw new InvalidOperationException("limit range can be defined only by positive or zero values.");

		if (fromGamma > toGamma)
			throw new InvalidOperationException("Limit range upper value must be greater or equal to lower value.");
	}
}
