/*
 * Tests unit conversion between qualities. The tests cover scaling within one quantity, passing
 * the value through when a quality is null, refusal across quantities, prefixed units, lookup of
 * the display quality and formatting of shortcuts.
 */
using System;
using Helper = LorsaRa.Common.Qualities.Helper;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.Qualities.SI;
using Xunit;

namespace BuildingDesign.Tests.Common
{
	public class QualityTests
	{
		[Fact]
		public void ConvertsBetweenUnitsOfOneQuantity()
		{
			// Worked values: 1.5 m gives 1500 mm, 180 degrees gives π radians and 7200 s gives 2
			// h, each compared to 9 decimal places.
			Assert.Equal(1500.0, Helper.Convert(1.5, Base.Meter, Units.MilliMeter), 9);
			Assert.Equal(System.Math.PI, Helper.Convert(180.0, Units.ArcDegree, Derived.Radian), 9);
			Assert.Equal(2.0, Helper.Convert(7200.0, Base.Second, Units.Hour), 9);
		}

		[Fact]
		public void KeepsTheValueWithoutBothQualities()
		{
			// With a null target, 3.0 comes back unchanged.
			Assert.Equal(3.0, Helper.Convert<double>(3.0, Base.Meter, null));
		}

		[Fact]
		public void RefusesToConvertBetweenQuantities()
		{
			Assert.Throws<ArgumentException>(() => Helper.Convert(1.0, Base.Meter, Base.Second));
		}

		[Fact]
		public void PrefixedUnitsConvertAndAreFoundByName()
		{
			// Multiply returns the base unit followed by one unit per prefix, so index 1 is the
			// unit with shortcut "kg".
			var qualities = Helper.Multiply(Base.Gram, new[] { Prefixes.Kilo });

			Assert.Equal(new[] { "g", "kg" }, Array.ConvertAll(qualities, q => q.Shortcut));
			Assert.Equal(2.0, Helper.Convert(2.0, qualities[1], Base.Kilogram), 9);
			// Finding "kg" by the mass quantity's id gives the registered Base.Kilogram itself.
			Assert.Same(Base.Kilogram, Quality<double>.Find(Quantities.Mass.Id, "kg"));
			Assert.Equal(0.25, Helper.Convert(250.0, Helper.Multiply(Base.Meter, Prefixes.Milli), Base.Meter), 9);
		}

		[Fact]
		public void DisplayQualityFallsBackToTheQuantityThenToTheStoredQuality()
		{
			var metadata = new LorsaRa.Common.MetadataCollection();
			LorsaRa.Common.Metadata.Quality[metadata] = Base.Meter;
			try
			{
				// ContextToDisplayQuality is a shared static map, so the entry added here is
				// removed in finally.
				Helper.ContextToDisplayQuality[Quantities.Length] = Units.MilliMeter;
				LorsaRa.Common.Helper.GetQualityAndDisplayQuality(metadata, null, null, out IQuality quality, out IQuality display);
				Assert.Same(Base.Meter, quality);
				Assert.Same(Units.MilliMeter, display);

				// A display quality set in the metadata then takes precedence over the entry for
				// the quantity.
				LorsaRa.Common.Metadata.DisplayQuality[metadata] = Base.Meter;
				LorsaRa.Common.Helper.GetQualityAndDisplayQuality(metadata, null, null, out quality, out display);
				Assert.Same(Base.Meter, display);
			}
			finally
			{
				Helper.ContextToDisplayQuality.Remove(Quantities.Length);
			}
		}

		[Fact]
		public void ShortcutShowsPowersRaised()
		{
			Assert.Equal("cd/m²", Derived.CandelaPerSquareMeter.Shortcut.FormatQualityShortcut());
		}
	}
}
