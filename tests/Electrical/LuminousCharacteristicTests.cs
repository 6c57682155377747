/*
 * Checks LuminousCharacteristic, a table of C-planes that each hold intensities by γ angle. It
 * covers linear interpolation between angles and planes, how each symmetry mirrors the stored
 * planes onto the full turn, flux integrated over γ zones of the sphere, the half-intensity angle,
 * storing a value in the nearest grid point's cell, and Optimize and MirrorC90 leaving the
 * evaluated distribution unchanged. Evaluate takes C first and then γ, both in radians, so Deg
 * converts the degrees used throughout.
 */
using System;
using LorsaRa.Common.Containments;
using LorsaRa.Products.Electrical;
using Xunit;
using static LorsaRa.Products.Electrical.LuminousCharacteristic;

namespace BuildingDesign.Tests.Electrical
{
	public class LuminousCharacteristicTests
	{
		const double Deg = System.Math.PI / 180;

		[Fact]
		public void InterpolatesBetweenAnglesAndPlanesAndAcrossTheHalfTurn()
		{
			// Four planes (-180°, -90°, 0°, 90°) of five angles (0°..180° by 45°) holding 0, 5, 10 ... 95.
			var characteristic = Create(4, 5, Symetries.Asymetry, 100);

			// Plane 0° holds 50, 55, 60, 65, 70 at γ 0°, 45°, 90°, 135°, 180°, so γ 90° reads the
			// stored 60.
			Assert.Equal(60, characteristic.Evaluate(0, 90 * Deg), 9);
			// Halfway between 60 at 90° and 65 at 135°.
			Assert.Equal(62.5, characteristic.Evaluate(0, 112.5 * Deg), 9);
			// Halfway between plane 0° (60) and plane 90° (85) at the same γ.
			Assert.Equal((60 + 85) / 2.0, characteristic.Evaluate(45 * Deg, 90 * Deg), 9);
			// Between the 90° plane and the -180° plane.
			Assert.Equal((85 + 10) / 2.0, characteristic.Evaluate(135 * Deg, 90 * Deg), 9);
			// -225° equals 135° modulo a full turn, so it falls between the same two planes.
			Assert.Equal((85 + 10) / 2.0, characteristic.Evaluate(-225 * Deg, 90 * Deg), 9);
		}

		[Theory]
		[InlineData(Symetries.Rotationally, new[] { 0.0, 17, 200, -90 })]
		[InlineData(Symetries.C0Symetry, new[] { 30.0, -30, 330 })]
		[InlineData(Symetries.C90Symetry, new[] { 30.0, 150, -210 })]
		[InlineData(Symetries.C0andC90Symetry, new[] { 30.0, 150, 210, -30 })]
		public void EvaluatesMirroredPlanesAlikeAndKeepsTheStoredValues(Symetries symetry, double[] mirroredC)
		{
			var characteristic = Create(3, 7, symetry, 100);

			// Every stored value must come back exactly at its own C and γ under every symmetry.
			foreach (var plane in characteristic.LuminousIntensities)
			{
				foreach (var item in plane.LuminousIntensities)
					Assert.Equal(item.Intensity, characteristic.Evaluate(plane.Angle, item.Angle), 9);
			}
			double value = characteristic.Evaluate(mirroredC[0] * Deg, 70 * Deg);
			// A positive value keeps the comparison below from passing on zeros alone.
			Assert.True(value > 0);
			// C0 symmetry mirrors about the 0°–180° plane (30° ~ -30° ~ 330°), C90 about 90°–270°
			// (30° ~ 150° ~ -210°), and both together give all four.
			foreach (var c in mirroredC)
				Assert.Equal(value, characteristic.Evaluate(c * Deg, 70 * Deg), 9);
		}

		[Fact]
		public void FluxIsTheIntegralOverTheSphere()
		{
			// C0 symmetry, planes 0°, 90°, 180° of 100, 200, 100 cd from 0° to 60°, none below 60.5°:
			// 2 · ∫∫ I sin γ dγ dC = 2 · (π/4 · 100 + π/2 · 200 + π/4 · 100) · (1 - cos 60°) = 150π.
			var characteristic = new LuminousCharacteristic(Symetries.C0Symetry) { LuminousIntensities = new CPlanesList() };
			foreach (var (c, intensity) in new[] { (0.0, 100.0), (90.0, 200.0), (180.0, 100.0) })
				characteristic.LuminousIntensities.Add(CPlane.CreateFromDegrees(c, 0, intensity, 60, intensity, 60.5, 0, 180, 0));

			// GetFlux returns one flux per γ interval, followed by the total: three values for two
			// intervals.
			var flux = characteristic.GetFlux(new[] { new DoubleInterval(0, true, System.Math.PI / 2, true), new DoubleInterval(System.Math.PI / 2, true, System.Math.PI, true) });

			Assert.Equal(150 * System.Math.PI, flux[2], 2);
			// All light lies within 60° of downward, so the lower hemisphere's flux equals the
			// total.
			Assert.Equal(150 * System.Math.PI, flux[0], 2);
			Assert.Equal(0, flux[1], 9);
		}

		[Fact]
		public void HalfLuminosityAngleIsWhereTheIntensityFallsToHalfItsMaximum()
		{
			var characteristic = new LuminousCharacteristic(Symetries.Rotationally) { LuminousIntensities = new CPlanesList() };
			characteristic.LuminousIntensities.Add(CPlane.CreateFromDegrees(0, 0, 100, 90, 0, 180, 0));

			// Intensity falls linearly from 100 at 0° to 0 at 90°, so it reaches 50 at 45°.
			Assert.Equal(45 * Deg, characteristic.GetHalfLuminosityAngle(), 6);
		}

		[Fact]
		public void FilledValueIsStoredAsIntensityOfTheNearestPointsCell()
		{
			var characteristic = Create(4, 5, Symetries.Asymetry, 0);

			// The nearest grid point to C 0.1 rad, γ 46° is plane 0° at γ 45°.
			characteristic.AddValue(0.1, 46 * Deg, 10);

			// The cell of 0°/45°: 45° of γ about 67.5°, a quarter turn of C.
			double cell = System.Math.PI / 4 * System.Math.PI / 2 * System.Math.Sin(67.5 * Deg);
			// 10 / (0.785 · 1.571 · 0.924) ≈ 8.77.
			Assert.Equal(10 / cell, characteristic.Evaluate(0, 45 * Deg), 9);
			// The neighbouring point at γ 90° stays 0: the value does not spread.
			Assert.Equal(0, characteristic.Evaluate(0, 90 * Deg), 9);
		}

		[Fact]
		public void OptimizingAndMirroringKeepTheDistribution()
		{
			var characteristic = new LuminousCharacteristic(Symetries.Asymetry) { LuminousIntensities = new CPlanesList() };
			characteristic.LuminousIntensities.Add(CPlane.CreateFromDegrees(-90, 0, 50, 90, 0, 180, 0));
			characteristic.LuminousIntensities.Add(CPlane.CreateFromDegrees(30, 0, 100, 10, 100, 20, 100, 30, 50, 40, 0, 50, 0, 60, 0));
			double[] gamas = { 5, 15, 25, 35, 45 };
			// Sampling between the stored angles shows whether dropping points changes the
			// interpolated values.
			var before = Array.ConvertAll(gamas, g => characteristic.Evaluate(30 * Deg, g * Deg));

			characteristic.Optimize();
			var mirrored = characteristic.MirrorC90();

			// Optimize drops 10°, which lies on the line of 100s between 0° and 20°, and 50° and
			// 60°, which repeat the 0 at 40°.
			Assert.Equal(new[] { 0.0, 20, 30, 40 }, Array.ConvertAll(characteristic.GetPlane(30 * Deg).LuminousIntensities, i => System.Math.Round(i.Angle / Deg, 9)));
			for (int i = 0; i < gamas.Length; i++)
			{
				Assert.Equal(before[i], characteristic.Evaluate(30 * Deg, gamas[i] * Deg), 9);
				Assert.Equal(before[i], mirrored.Evaluate(150 * Deg, gamas[i] * Deg), 9);
			}
			// The -90° plane is its own mirror image across 90° (270° ≡ -90°), so it keeps 50 at γ
			// 0.
			Assert.Equal(50, mirrored.Evaluate(-90 * Deg, 0), 9);
		}
	}
}
