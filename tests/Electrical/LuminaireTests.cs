/*
 * Checks a luminaire built from lamp rows, one driver row and a rotationally symmetric light
 * distribution. It covers the totals and photometric values derived from them, an XML round trip
 * through Writer and Reader, how the lamp and driver columns edit their rows, and storing an
 * Eulumdat import in a compressed XML data source and reading it back. NewLamp and NewLuminaire
 * build a fresh fixture for each test, so setting Ratio or adding a lamp row in one test leaves
 * the others untouched. The XML tests register serializers on the writer side and activators on
 * the reader side through each one's initializer list or writer.
 */
using System;
using System.IO;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;
using LorsaRa.Products.Electrical;
using Xunit;
using static LorsaRa.Products.Electrical.LuminousCharacteristic;

namespace BuildingDesign.Tests.Electrical
{
	public class LuminaireTests
	{
		static Lamp NewLamp(string type, double flux, double inputPower)
		{
			// The 3000 passed here is the colour temperature that the round-trip test reads back
			// for each lamp.
			var lamp = new Lamp(null, new MultiCulture<string>(type), flux, 3000, 80);
			// Input power is not a constructor argument, so it is set through the property system;
			// GetLampInputPowerSum later reads it as 2 × 10 + 6 = 26 W.
			lamp.SetValueFast(LorsaRa.Products.Helper.InputPowerProperty, inputPower);
			return lamp;
		}

		/// <summary>
		/// A luminaire of 2 × 1000 lm, 10 W and 1 × 500 lm, 6 W lamps that sends 1000 lm/klm straight down:
		/// I0 from 0° to 30°, none below 30.5°, so that 2π I0 (1 - cos 30°) = 1000.
		/// </summary>
		static Luminaire NewLuminaire()
		{
			// Solves 2π I0 (1 - cos 30°) = 1000 for I0: 1000 / (2π · 0.13397) ≈ 1188 cd.
			double i0 = 1000 / (2 * System.Math.PI * (1 - System.Math.Cos(System.Math.PI / 6)));
			var characteristic = new LuminousCharacteristic(Symetries.Rotationally) { LuminousIntensities = new CPlanesList() };
			// C angle 0 first, then γ/intensity pairs in degrees: I0 at 0° and 30°, 0 at 30.5° and
			// 180°; under rotational symmetry this one plane stands for every C.
			characteristic.LuminousIntensities.Add(CPlane.CreateFromDegrees(0, 0, i0, 30, i0, 30.5, 0, 180, 0));
			// The driver row is built from 26, 2500 and 3000, which the round-trip test reads back
			// as power, flux and colour temperature.
			return new Luminaire(new MultiCulture<string>("Downlight"), new MultiCulture<string>("DL-1"))
			{
				Lamps = new NotifyChangeList<ItemQuantityWritable<Lamp, int>>(new[] { new ItemQuantityWritable<Lamp, int>(NewLamp("LED 1000", 1000, 10), 2), new ItemQuantityWritable<Lamp, int>(NewLamp("LED 500", 500, 6), 1) }, true),
				Driver = new NotifyChangeList<LuminaireDriverItem>(new[] { new LuminaireDriverItem(26, 2500, 3000) }, true),
				LuminousCharacteristic = characteristic,
			};
		}

		[Fact]
		public void GivesItsTotalsAndPhotometricValuesFromItsLampsAndCharacteristic()
		{
			var luminaire = NewLuminaire();

			// 2 × 1000 + 1 × 500 lm.
			Assert.Equal(2500, luminaire.TotalFlux);
			Assert.Equal(26, luminaire.GetLampInputPowerSum());
			// The 100 comes from the distribution's 1000 lm per klm of lamp flux, not from flux
			// over power, which would be 2500 / 26 ≈ 96.
			Assert.Equal(100, luminaire.ComputedEfficiency, 2);
			// All flux leaves within 30° of straight down, so each of the first four CIE code
			// entries is 100; rounding to six places absorbs the integration error.
			Assert.Equal(new[] { 100.0, 100, 100, 100 }, luminaire.CIECode.Take(4).Select(v => System.Math.Round(v, 6)));
			// The distribution passes all of the 2500 lm of lamp flux, as 1000 lm per klm.
			Assert.Equal(2500, luminaire.AbsoluteUsefulLuminousFlux, 0);
			Assert.Equal("G*6", luminaire.LuminousIntensityClass);
			// The indexer reads the derived text from the luminaire: a row of quantity 2 is
			// written "2 x " plus its type, and rows are joined with ", ".
			Assert.Equal("2 x LED 1000, LED 500", Luminaire.LampTypeProperty[luminaire]);

			// Ratio scales the efficiency: 100 × 0.5 = 50.
			luminaire.Ratio = 0.5;

			Assert.Equal(50, luminaire.ComputedEfficiency, 2);
		}

		/// <summary>A lamp row whose lamp is not chosen yet adds no flux, as it adds no power.</summary>
		[Fact]
		public void ALampRowWithoutALampAddsNoFlux()
		{
			var luminaire = NewLuminaire();
			luminaire.Lamps.Add(new ItemQuantityWritable<Lamp, int>(null, 1));

			// Both sums stay at the fixture's 2500 lm and 26 W after the empty row is added.
			Assert.Equal(2500, luminaire.TotalFlux);
			Assert.Equal(26, luminaire.GetLampInputPowerSum());
		}

		[Fact]
		public void KeepsItsLampsDriversAndCharacteristicThroughTheXmlSerialization()
		{
			var luminaire = NewLuminaire();
			// Ratio and Image get values here so that the round trip has both to carry.
			luminaire.Ratio = 0.8;
			luminaire.Image = new Uri("file:///images/downlight.png");

			var writer = new Writer();
			writer.Initializators.Add(w =>
			{
				LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(w);
				LorsaRa.Common.Helper.AddXMLSerializators(w);
				LorsaRa.Products.Electrical.Helper.AddXMLSerializators(w);
			});
			var reader = new Reader();
			reader.Initializators.Add(r =>
			{
				// The reader needs activators from more groups than the writer has serializers
				// for: the data and products helpers as well as the common and electrical ones.
				LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(r.Version, r.Activators, r.XmlParsers);
				LorsaRa.Common.Helper.AddXMLActivators(r.Version, r.Activators, r.XmlParsers);
				LorsaRa.Data.Helper.AddXMLActivators(r.Version, r.Activators, r.XmlParsers);
				LorsaRa.Products.Helper.AddXMLActivators(r.Version, r.Activators, r.XmlParsers);
				LorsaRa.Products.Electrical.Helper.AddXMLActivators(r.Version, r.Activators, r.XmlParsers);
			});
			using var stream = new MemoryStream();
			writer.Write(luminaire, stream);
			// The write leaves the stream at its end, so it is rewound before reading.
			stream.Position = 0;
			reader.Read(stream);
			var read = Assert.IsType<Luminaire>(reader.Deserialize());

			// Any element that failed to read would show up here; the value checks below could not
			// reveal it on their own.
			Assert.Empty(reader.Exceptions);
			Assert.Equal("DL-1", read.Type.CurrentOrDefault());
			Assert.Equal(0.8, read.Ratio);
			Assert.Equal(luminaire.Image, read.Image);
			Assert.Equal(new[] { 2, 1 }, read.Lamps.Select(l => l.Quantity));
			Assert.Equal(new[] { 1000.0, 500 }, read.Lamps.Select(l => l.Item.LuminousFlux));
			Assert.Equal(new[] { 3000.0, 3000 }, read.Lamps.Select(l => l.Item.ColorTemperature));
			// Lamp flux and colour temperature are checked above; 26 W shows that the lamps' input
			// power property survived the round trip as well.
			Assert.Equal(26, read.GetLampInputPowerSum());
			var driver = Assert.Single(read.Driver);
			// The driver's name is composed from its three values in the form "26W, 2500lm,
			// 3000K".
			Assert.Equal((26.0, 2500.0, 3000.0, "26W, 2500lm, 3000K"), (driver.Power, driver.LuminousFlux, driver.ColorTemperature, driver.Name));
			Assert.Equal(Symetries.Rotationally, read.LuminousCharacteristic.Symetry);
			Assert.True(LuminousCharacteristic.AreEqual(luminaire.LuminousCharacteristic, read.LuminousCharacteristic));
		}

		[Fact]
		public void TheLampColumnSetsTheLampOfAWritableQuantityAndOnlyShowsThatOfAPlainOne()
		{
			// The same property object is used on the writable row and on the plain quantity.
			var item = ItemQuantity<Lamp, int>.ItemProperty;
			var lamp = NewLamp("LED 1000", 1000, 10);
			var row = new ItemQuantityWritable<Lamp, int>(null, 1);
			var plain = new ItemQuantity<Lamp, int>(lamp, 1);

			Assert.False(item.IsReadOnly(row));
			item[row] = lamp;

			Assert.Same(lamp, row.Item);
			// On a plain ItemQuantity the column is read-only, yet it still reads the lamp.
			Assert.True(item.IsReadOnly(plain));
			Assert.Same(lamp, item[plain]);
		}

		/// <summary>
		/// The driver editor's columns are copies of the driver's properties whose read only
		/// metadata is lifted: they write the driver, while the driver's own properties stay read only.
		/// </summary>
		[Fact]
		public void ADriverColumnWhoseReadOnlyIsLiftedWritesTheDriver()
		{
			var driver = new LuminaireDriverItem();
			var power = LuminaireDriverItem.PowerProperty.CloneWithForcedMetadata();
			// Removing the key from the clone must leave the original property's metadata
			// read-only, as the final assertion checks.
			power.Metadata.RemoveItemsForKey(Metadata.IsReadOnly.Key);

			power[driver] = 35.0;

			Assert.Equal(35.0, driver.Power);
			Assert.True(Metadata.IsReadOnly[LuminaireDriverItem.PowerProperty.Metadata]);
		}

		/// <summary>
		/// The catalogue's import: the luminaire of an Eulumdat file (1500 lm, turned in the C-planes,
		/// 300 cd/klm falling to none at 90°) is stored in the user database, a new file in a new folder,
		/// and read back from it.
		/// </summary>
		[Fact]
		public void TheLuminaireOfAnEulumdatFileIsStoredInANewDatabaseAndReadBack()
		{
			// A unique temporary folder, which the finally block deletes recursively whether or
			// not the test passes.
			var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			var ldt = Path.Combine(folder, "dl2.ldt");
			// Nineteen γ angles from 0° to 180° in steps of 10°.
			var gammas = Enumerable.Range(0, 19).Select(i => i * 10);
			Directory.CreateDirectory(folder);
			// After the fixed fields come ten values of 0.5, one C angle of 0, the 19 γ angles and
			// then their intensities: 300 cos γ below 90° (300 at 0°, about 150 at 60°) and 0 from
			// 90° on; InvariantCulture keeps the decimal point independent of the machine's
			// culture.
			File.WriteAllLines(ldt, new[] { "Maker", "1", "1", "1", "0", "19", "10", "Report", "Downlight", "DL-2", "dl2.ldt", "2024", "200", "200", "50", "150", "150", "0", "0", "0", "0", "100", "80", "1", "0", "1", "1", "LED", "1500", "3000", "80", "15" }
				.Concat(Enumerable.Repeat("0.5", 10)).Append("0").Concat(gammas.Select(g => g.ToString())).Concat(gammas.Select(g => g < 90 ? (300 * System.Math.Cos(g * System.Math.PI / 180)).ToString(System.Globalization.CultureInfo.InvariantCulture) : "0")));
			// The subfolders for the database do not exist yet; they are created just before the
			// first source opens the file.
			var database = Path.Combine(folder, "Data", "9999", "Luminaires.db");
			try
			{
				var luminaire = LorsaRa.Products.Electrical.Helper.ImportFromEulumdatFile(new Uri(ldt));
				Directory.CreateDirectory(Path.GetDirectoryName(database));
				using (var source = new LorsaRa.Data.CompressedXmlDataSource(LorsaRa.Data.XMLDataSourceBase.WriteFormat.Compressed, database))
				{
					LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(source.Writer);
					LorsaRa.Common.Helper.AddXMLSerializators(source.Writer);
					LorsaRa.Products.Electrical.Helper.AddXMLSerializators(source.Writer);
					// A clone is stored so that the imported luminaire stays available to compare
					// with what is read back; the cast is needed because Clone's result is not
					// typed as Luminaire.
					source.Store((Luminaire)luminaire.Clone());
				}
				// The writing source is disposed before this one opens the same file, so storing
				// and querying go through separate instances.
				using (var source = new LorsaRa.Data.CompressedXmlDataSource(LorsaRa.Data.XMLDataSourceBase.WriteFormat.Compressed, database))
				{
					source.Reader.Initializators.Add(r =>
					{
						LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(r.Version, r.Activators, r.XmlParsers);
						LorsaRa.Common.Helper.AddXMLActivators(r.Version, r.Activators, r.XmlParsers);
						LorsaRa.Data.Helper.AddXMLActivators(r.Version, r.Activators, r.XmlParsers);
						LorsaRa.Products.Helper.AddXMLActivators(r.Version, r.Activators, r.XmlParsers);
						LorsaRa.Products.Electrical.Helper.AddXMLActivators(r.Version, r.Activators, r.XmlParsers);
					});
					var read = Assert.Single(source.Query<Luminaire>());

					Assert.Equal(("Downlight", "DL-2"), (read.Name.CurrentOrDefault(), read.Type.CurrentOrDefault()));
					Assert.Equal(1500, read.TotalFlux);
					Assert.Equal(Symetries.Rotationally, read.LuminousCharacteristic.Symetry);
					Assert.True(LuminousCharacteristic.AreEqual(luminaire.LuminousCharacteristic, read.LuminousCharacteristic));
					// Plane 0 at γ 0 gives 300 cos 0 = 300.
					Assert.Equal(300, read.LuminousCharacteristic.LuminousIntensities[0].Evaluate(0), 6);
				}
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}
	}
}
