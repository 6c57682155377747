/*
 * Registers the luminaire dynamic properties this assembly adds (luminous sizes, lower flow ratio,
 * lamp texts, file luminaire type) and gives typed accessors for them, then reads and writes
 * luminaire photometry as EULUMDAT and IES text. Import walks the text by line position or by
 * token and builds a Luminaire whose LuminousCharacteristic holds C-planes of (gamma, intensity)
 * items, with angles in radians. Export reverses this, using GetCPlanes, GetGamaAngles and
 * GetCAngles to build the angle grids, and the symmetry type to choose which planes are written.
 * DoubleTryParseEx is the number parser shared by both formats. The XML methods register
 * activators, parsers and writers for these types, and a few factory methods build rotationally
 * symmetric characteristics.
 */
#nullable disable
namespace LorsaRa.Products.Electrical
{
	#region Using directives

	using LorsaRa.Common;
	using LorsaRa.Common.Collections;
	using LorsaRa.Common.Colors;
	using LorsaRa.Common.IO;
	using LorsaRa.Common.Qualities;
	using SI = LorsaRa.Common.Qualities.SI;
	using LorsaRa.Common.XML;
	using LorsaRa.Data;
	using LorsaRa.Math;
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Text;
	using XMLHelper = LorsaRa.Common.XML.Helper;

	#endregion

	#region Class Helper

	/// <summary>
	/// Helper for electrical product model.
	/// </summary>
	public static class Helper
	{
		#region Static fields

		/// <summary>
		/// Luminous sizes in metres; the EULUMDAT code converts them to and from millimetres. Each
		/// field is assigned once, in InitProperties.
		/// </summary>
		public static DynamicProperty LuminousDepthProperty;
		public static DynamicProperty LuminousWidthProperty;
		public static DynamicProperty LuminousHeightProperty;
		public static DynamicProperty LuminousHeightC90Property;
		public static DynamicProperty LuminousHeightC180Property;
		public static DynamicProperty LuminousHeightC270Property;
		public static DynamicProperty LDTLTypeProperty;
		public static DynamicProperty LuminaireLowerSpaceFlowRatioProperty;
		public static DynamicProperty LuminaireLampsProperty;
		public static DynamicProperty LuminaireLampsCountProperty;

		/// <summary>
		/// Guards InitProperties: true until its first run completes, then false so that later
		/// calls return at once.
		/// </summary>
		static bool _initProperties = true;

		#endregion

		#region Constructors

		static Helper()
		{
			// use this variable to controll InitProperties call
			_initProperties = true;

			// Registration runs inside the static constructor, so the fields are set before any
			// member of this class is used; a later public call to InitProperties finds the guard
			// cleared and does nothing.
			InitProperties();

			// add obsolete properties
			DynamicProperties.ObsoleteProperties.Add("LuminaireCPlaneStep");
			// Adds the two names to the shared ObsoleteProperties collection; no property is
			// registered for them here.
			DynamicProperties.ObsoleteProperties.Add("LuminaireGamaPlaneStep");
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Initialize properties.
		/// </summary>
		public static void InitProperties()
		{
			// needs to be done because of static constructors
			if (!_initProperties)
				return;

			// Reused for each registration, so the metadata lines after each Register call address
			// the property just created.
			DynamicProperty prop;

			// One resource value per group, shared by every property placed in that group.
			ResourceValue<string> groupTechnical = new ResourceValue<string>("Group_Technical");
			ResourceValue<string> groupDimensions = new ResourceValue<string>("Group_Dimensions");

			// LuminousDepthProperty
			LuminousDepthProperty = prop = DynamicProperty.Register(
				"LuminousDepth",
				0.0,
				true,
				DynamicProperty.CoerceWriteValidate(0.0, ComparisonOperators.Ge),
				true);

			// Registered just above with default 0 and a validator comparing against 0 with Ge,
			// like the other sizes. The depth is displayed under the LuminousLength resource name.
			Metadata.Name.SetValue(prop.Metadata, new ResourceValue<string>("LuminousLength"), null, null);
			((IMetadataKey<string, object>)Metadata.Group).SetValue(prop.Metadata, groupDimensions, null, null);
			Metadata.Quality[prop.Metadata] = SI.Base.Meter;
			Metadata.IsReadOnly[prop.Metadata] = true;
			Metadata.IsReadOnlyValueAccess[prop.Metadata] = true;

			// LuminousWidthProperty
			LuminousWidthProperty = prop = DynamicProperty.Register(
				"LuminousWidth",
				0.0,
				true,
				DynamicProperty.CoerceWriteValidate(0.0, ComparisonOperators.Ge),
				true);

			Metadata.Name.SetValue(prop.Metadata, new ResourceValue<string>("LuminousWidth"), null, null);
			((IMetadataKey<string, object>)Metadata.Group).SetValue(prop.Metadata, groupDimensions, null, null);
			Metadata.Quality[prop.Metadata] = SI.Base.Meter;
			Metadata.IsReadOnly[prop.Metadata] = true;
			Metadata.IsReadOnlyValueAccess[prop.Metadata] = true;

			// LuminousHeightProperty
			LuminousHeightProperty = prop = DynamicProperty.Register(
				"LuminousHeight",
				0.0,
				true,
				DynamicProperty.CoerceWriteValidate(0.0, ComparisonOperators.Ge),
				true);

			Metadata.Name.SetValue(prop.Metadata, new ResourceValue<string>("LuminousHeight"), null, null);
			((IMetadataKey<string, object>)Metadata.Group).SetValue(prop.Metadata, groupDimensions, null, null);
			Metadata.Quality[prop.Metadata] = SI.Base.Meter;
			Metadata.IsReadOnly[prop.Metadata] = true;
			Metadata.IsReadOnlyValueAccess[prop.Metadata] = true;

			// LuminousHeightC90Property
			LuminousHeightC90Property = prop = DynamicProperty.Register(
				"LuminousHeightC90",
				0.0,
				true,
				DynamicProperty.CoerceWriteValidate(0.0, ComparisonOperators.Ge),
				true);

			Metadata.Name.SetValue(prop.Metadata, new ResourceValue<string>("LuminousHeightC90"), null, null);
			((IMetadataKey<string, object>)Metadata.Group).SetValue(prop.Metadata, groupDimensions, null, null);
			Metadata.Quality[prop.Metadata] = SI.Base.Meter;
			Metadata.IsReadOnly[prop.Metadata] = true;
			Metadata.IsReadOnlyValueAccess[prop.Metadata] = true;

			// LuminousHeightC180Property
			LuminousHeightC180Property = prop = DynamicProperty.Register(
				"LuminousHeightC180",
				0.0,
				true,
				DynamicProperty.CoerceWriteValidate(0.0, ComparisonOperators.Ge),
				true);

			Metadata.Name.SetValue(prop.Metadata, new ResourceValue<string>("LuminousHeightC180"), null, null);
			((IMetadataKey<string, object>)Metadata.Group).SetValue(prop.Metadata, groupDimensions, null, null);
			Metadata.Quality[prop.Metadata] = SI.Base.Meter;
			Metadata.IsReadOnly[prop.Metadata] = true;
			Metadata.IsReadOnlyValueAccess[prop.Metadata] = true;

			// LuminousHeightC270Property
			LuminousHeightC270Property = prop = DynamicProperty.Register(
				"LuminousHeightC270",
				0.0,
				true,
				DynamicProperty.CoerceWriteValidate(0.0, ComparisonOperators.Ge),
				true);

			Metadata.Name.SetValue(prop.Metadata, new ResourceValue<string>("LuminousHeightC270"), null, null);
			((IMetadataKey<string, object>)Metadata.Group).SetValue(prop.Metadata, groupDimensions, null, null);
			Metadata.Quality[prop.Metadata] = SI.Base.Meter;
			Metadata.IsReadOnly[prop.Metadata] = true;
			Metadata.IsReadOnlyValueAccess[prop.Metadata] = true;

			// LuminaireLowerSpaceFlowRatioProperty
			LuminaireLowerSpaceFlowRatioProperty = prop = DynamicProperty.Register(
				"LuminaireLowerSpaceFlowRatio",
				0.0,
				true,
				DynamicProperty.CoerceWriteValidate(0.0, ComparisonOperators.Ge),
				true);

			// A plain ratio: unlike the sizes, no quality is set, and it goes in the technical
			// group.
			Metadata.Name.SetValue(prop.Metadata, new ResourceValue<string>("LuminaireLowerSpaceFlowRatio"), null, null);
			((IMetadataKey<string, object>)Metadata.Group).SetValue(prop.Metadata, groupTechnical, null, null);
			Metadata.IsReadOnly[prop.Metadata] = true;
			Metadata.IsReadOnlyValueAccess[prop.Metadata] = true;

			// LuminaireLampsProperty
			LuminaireLampsProperty = prop = DynamicProperty.Register<string>(
				"LuminaireLamps",
				null,
				true,
				null,
				true);

			Metadata.Name.SetValue(prop.Metadata, new ResourceValue<string>("LuminaireLamps"), null, null);
			// Disabled, with no group; the count property below gets no display name at all.
			Metadata.IsEnabled[prop.Metadata] = false;

			// LuminaireLampsCountProperty
			LuminaireLampsCountProperty = prop = DynamicProperty.Register<string>(
				"LuminaireLampsCount",
				null,
				true,
				null,
				true);

			Metadata.IsEnabled[prop.Metadata] = false;

			// LDTLTypeProperty
			LDTLTypeProperty = DynamicProperty.Register(
				"LDTLTypeProperty",
				LDTLuminaireType.LinearLuminaire,
				true,
				null,
				true);

			// The property is registered under the name LDTLTypeProperty; only its display name is
			// LDTLType.
			Metadata.Name[LDTLTypeProperty.Metadata] = "LDTLType";

			// Cleared last, so the guard opens only after every field above has been assigned.
			_initProperties = false;
		}

		#region HasReturnSpring property methods

		public static bool HasReturnSpring(this DynamicProperties product)
		{
			// Reads the actuator specification's static field; touching it runs that class's
			// static constructor, so the property is registered before it is used.
			return product.Value<bool>(Components.Actuator.Specification.HasReturnSpringProperty);
		}
		public static void SetHasReturnSpring(this DynamicProperties product, bool hasReturnSpring)
		{
			product.SetValue(Components.Actuator.Specification.HasReturnSpringProperty, hasReturnSpring);
		}

		#endregion

		#region LuminousWidthProperty property methods

		/// <summary>
		/// Writes through the indexer, so the value passes the validator registered against 0 with
		/// Ge.
		/// </summary>
		public static void SetLuminousWidth(this DynamicProperties item, Double width)
		{
			item[LuminousWidthProperty] = width;
		}
		public static Double LuminousWidth(this DynamicProperties item)
		{
			return item.Value<double>(LuminousWidthProperty);
		}


		#endregion

		#region LuminousHeightProperty property methods

		public static void SetLuminousHeight(this DynamicProperties item, Double height)
		{
			item[LuminousHeightProperty] = height;
		}
		public static Double LuminousHeight(this DynamicProperties item)
		{
			return item.Value<double>(LuminousHeightProperty);
		}

		#endregion

		#region LuminousDepthProperty property methods

		public static void SetLuminousDepth(this DynamicProperties item, Double depth)
		{
			item[LuminousDepthProperty] = depth;
		}
		public static Double LuminousDepth(this DynamicProperties item)
		{
			return item.Value<double>(LuminousDepthProperty);
		}

		#endregion

		#region LuminaireLampsCount property methods

		/// <summary>
		/// The lamp count is stored as text, with a null default, rather than as a number.
		/// </summary>
		public static string LuminaireLampsCount(this Luminaire luminaire)
		{
			return luminaire.Value<string>(LuminaireLampsCountProperty);
		}
		public static void SetLuminaireLampsCount(this Luminaire luminaire, string count)
		{
			luminaire.SetValue(LuminaireLampsCountProperty, count);
		}

		#endregion

		/// <summary>
		/// Tries three passes that get looser each time and returns as soon as a culture parses, so
		/// the order of formatProviders decides ambiguous text. The first pass takes the whole text
		/// with the listed styles, which exclude thousands separators. With invariant then Czech,
		/// "1.5" parses under invariant, while "1,5" fails there and parses as 1.5 under Czech. If
		/// every pass fails, value is 0 and the result is false.
		/// </summary>
		public static Boolean DoubleTryParseEx(string text, CultureInfo[] formatProviders, out double value)
		{
			foreach (CultureInfo formatProvider in formatProviders)
			{
				if (Double.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowParentheses | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent | NumberStyles.AllowCurrencySymbol, formatProvider, out value))
					return true;
			}

			// The second pass collapses a doubled point, so "12..5" becomes "12.5". A null text
			// gets through the first loop unparsed and throws here on Replace.
			text = text.Replace("..", ".");
			text = text.Trim();

			foreach (CultureInfo formatProvider in formatProviders)
			{
				if (Double.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowParentheses | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent | NumberStyles.AllowCurrencySymbol, formatProvider, out value))
					return true;
			}

			// The last pass tries each space-separated token with NumberStyles.Any and returns the
			// first that parses. "230 V" gives 230. Any allows thousands separators, so "1,000 lm"
			// gives 1000 under the invariant culture.
			string[] parts = text.Split(' ');
			foreach (string t in parts)
			{
				foreach (CultureInfo formatProvider in formatProviders)
				{
					if (Double.TryParse(t, NumberStyles.Any, formatProvider, out value))
						return true;
				}
			}

			value = 0;
			return false;
		}


		#region Eulumdat file methods

		/// <summary>
		/// Returns the even C-plane spacing in degrees, rounded to 0.1, or 0 when the spacing
		/// varies; rotational symmetry gives 360. Differences are taken between neighbouring planes
		/// in list order, and negative ones are skipped. Example: planes at 0, 15 and 30 degrees
		/// give 15; 0, 15 and 45 give 0, because the second step of 30 differs from the first step
		/// of 15. With fewer than two planes the result stays 0.
		/// </summary>
		public static double LuminousCharacteristicCStep(this LuminousCharacteristic characteristic)
		{
			if (characteristic.Symetry == LuminousCharacteristic.Symetries.Rotationally)
				return 360.0;

			double actStep = 0;

			for (int i = 0; i < characteristic.LuminousIntensities.Count - 1; i++)
			{
				double newStep = Math.Round(
					AngleHelper.RadianToDegree(
						characteristic.LuminousIntensities[i + 1].Angle - characteristic.LuminousIntensities[i].Angle), 1);

				if (newStep < 0)
					continue;

				if (actStep == newStep)
					continue;


				if (actStep != 0.0)
					return 0.0;

				actStep = newStep;
			}

			return actStep;
		}

		/// <summary>
		/// The same check for the gamma angles of one plane, but in radians with
		/// DoubleHelper.Equal's tolerance instead of rounding, converted to degrees only at the
		/// end. Zero and negative differences are skipped. Items at 0, 5 and 10 degrees give 5; 0,
		/// 5 and 15 give 0.
		/// </summary>
		public static double LuminousCharacteristicGamaStep(this LuminousCharacteristic.CPlane plane)
		{
			ValidationHelper.ValidateNonNullArgument(plane, "plane");

			double actDelta = 0;

			for (int i = 0; i < plane.LuminousIntensities.Length - 1; ++i)
			{
				double delta = plane.LuminousIntensities[i + 1].Angle - plane.LuminousIntensities[i].Angle;

				if (delta <= 0)
					continue;

				if (actDelta > 0)
				{
					if (!DoubleHelper.Equal(actDelta, delta))
						return 0;
				}
				else
					actDelta = delta;
			}

			return AngleHelper.RadianToDegree(actDelta);
		}

		/// <summary>
		/// Builds the EULUMDAT text line by line in the order ImportFromEulumdat reads it: a
		/// twelve-line header, sizes and ratios, lamp sets, ten placeholder lines, the C and gamma
		/// angle lists, then intensities. Numbers use the invariant culture. The culture only picks
		/// which text of the multi-culture name, type and lamp names is written, and defaults to
		/// the current culture. A null luminaire, an empty lamp list or a missing characteristic
		/// throws before anything is written.
		/// </summary>
		public static string CreateEulumdat(
			Luminaire luminaire, string fileName, CultureInfo culture = null)
		{
			if (culture == null)
				culture = CultureInfo.CurrentCulture;

			ValidationHelper.ValidateNonNullArgument(luminaire, "luminaire");
			ValidationHelper.ValidateNonNullOrEmptyArgument(luminaire.Lamps, "luminaire.Lamps");

			// Sizes are held in metres and written in millimetres, so 0.6 becomes 600.
			const double mToMm = 1000.0;

			CultureInfo invariant = CultureInfo.InvariantCulture;
			StringBuilder builder = new StringBuilder();

			LuminousCharacteristic characteristic = luminaire.LuminousCharacteristic;

			if (characteristic == null)
				throw new Exception("Null luminaire characteristic.");

			// The step is measured on the stored planes, while nc counts the planes after
			// GetCPlanes has unfolded the symmetry, so for symmetric types nc can exceed the
			// stored plane count.
			double cStep = LuminousCharacteristicCStep(luminaire.LuminousCharacteristic);
			List<Double> cPlanes = GetCPlanes(luminaire.LuminousCharacteristic);
			int nc = cPlanes.Count;

			// The gamma angles of all planes, sorted; ng is their count, and every written plane
			// is evaluated at each of them.
			AlwaysSortedList<double> gamaAngles = GetGamaAngles(characteristic);
			int ng = gamaAngles.Count;

			// KM, CO, NW, CW 
			Company producer = luminaire.Producer as Company;
			// Falls back to a fixed producer text when the producer is not a Company or has no
			// name.
			string producerName = LorsaRa.Common.Collections.Helper.CurrentOrDefault<String>(producer?.Name);
			if (String.IsNullOrEmpty(producerName))
				producerName = "BuildingDesign - Velnora";
			builder.AppendLine(producerName);
			// The file luminaire type is written as its numeric byte value; the import reads it
			// back with Enum.TryParse, which accepts numbers.
			builder.AppendLine(((byte)luminaire.Value<LDTLuminaireType>(LDTLTypeProperty)).ToString());
			builder.AppendLine(((int)characteristic.Symetry).ToString(invariant));

			builder.AppendLine(nc.ToString(invariant));
			builder.AppendLine(cStep.ToString("F2", invariant));
			builder.AppendLine(ng.ToString(invariant));
			// The gamma step is measured on the first stored plane only; with no planes it stays
			// 0.
			double gamaStep = 0;
			if (luminaire.LuminousCharacteristic.LuminousIntensities.Count>0)
					gamaStep = LuminousCharacteristicGamaStep(luminaire.LuminousCharacteristic.LuminousIntensities[0]);
			builder.AppendLine(gamaStep.ToString("F2", invariant));
			// Empty line in the slot that the import reads and discards before the name.
			builder.AppendLine();

			if (luminaire.Name.IsNullOrEmpty())
				builder.AppendLine();
			else
				builder.AppendLine(luminaire.Name[culture, luminaire.Name.Current]);

			if (luminaire.Type.IsNullOrEmpty())
				builder.AppendLine();
			else
				builder.AppendLine(luminaire.Type[culture, luminaire.Type.Current]);

			// The file name and the date line fill the two header slots that the import skips.
			builder.AppendLine(fileName);
			builder.AppendLine(DateTime.Today.ToShortDateString() + " / BuildingDesign - Velnora");

			// LME Length/Diameter 
			builder.AppendLine((luminaire.Width() * mToMm).ToString(invariant));

			// LMA Width
			builder.AppendLine((luminaire.Depth() * mToMm).ToString(invariant));

			// LMH Height
			builder.AppendLine((luminaire.Height() * mToMm).ToString(invariant));

			// ANG
			builder.AppendLine((luminaire.LuminousWidth() * mToMm).ToString(invariant));

			// ANR 
			builder.AppendLine((luminaire.LuminousDepth() * mToMm).ToString(invariant));

			// Luminous Height C00-180
			builder.AppendLine((luminaire.Value<double>(LuminousHeightProperty) * mToMm).ToString(invariant));

			// Luminous Height C90-270
			builder.AppendLine((luminaire.Value<double>(LuminousHeightC90Property) * mToMm).ToString(invariant));

			// Luminous Height C180 
			builder.AppendLine((luminaire.Value<double>(LuminousHeightC180Property) * mToMm).ToString(invariant));

			// Luminous Height C270
			builder.AppendLine((luminaire.Value<double>(LuminousHeightC270Property) * mToMm).ToString(invariant));

			// DF
			builder.AppendLine(Math.Round(luminaire.CIECode[3], 1).ToString(invariant));

			// LORL
			double lorl = luminaire.Efficiency();
			// A stored efficiency of 0 or less is replaced by the computed one, and the result is
			// rounded to 0.1.
			if (lorl <= 0)
				lorl = luminaire.ComputedEfficiency;

			builder.AppendLine(Math.Round(lorl, 1).ToString(invariant));

			// CR
			builder.AppendLine(luminaire.Ratio.ToString(invariant));
			// W
			builder.AppendLine("0.0");

			// 5. Data part
			if ((!luminaire.Driver.IsNullOrEmpty()) && luminaire.Lamps.Count == 1)
			{
				// With drivers and exactly one lamp set, the lamp is written as the first set, and
				// each driver that differs from it in power, flux or colour temperature is written
				// as one more set. NLT counts the same way: with three drivers of which one
				// matches the lamp, NLT is 3 (lamp plus two); with none matching, it is 4.
				ItemQuantityWritable<Lamp, int> lamp = luminaire.Lamps.First();

				// NLT
				if (luminaire.Driver.Any(d => d.Power == lamp.Item.InputPower() &&
											d.LuminousFlux == lamp.Item.LuminousFlux &&
											 d.ColorTemperature == lamp.Item.ColorTemperature))
					builder.AppendLine(luminaire.Driver.Count.ToString(invariant));
				else
					builder.AppendLine((luminaire.Driver.Count + 1).ToString(invariant));
			}
			else
				builder.AppendLine(luminaire.Lamps.Count.ToString(invariant));

			// For every light source
			foreach (ItemQuantityWritable<Lamp, int> lampaut in luminaire.Lamps)
			{
				// Null lamp entries are skipped without writing a set. Flux and power are written
				// per set, multiplied by the quantity: two lamps of 1300 lm give 2600, which the
				// import divides back by 2.
				Lamp lamp = lampaut.Item;
				if (lamp == null)
					continue;

				// NLMP
				builder.AppendLine(lampaut.Quantity.ToString(invariant));

				// The lamp's type is preferred over its name; when both are empty, an empty line
				// still fills the slot so the line count holds.
				if (!lamp.Type.IsNullOrEmpty())
					builder.AppendLine(lamp.Type[culture, lamp.Type.Current]);
				else if (!lamp.Name.IsNullOrEmpty())
					builder.AppendLine(lamp.Name[culture, lamp.Name.Current]);
				else
					builder.AppendLine();

				// HSOLMP - 11
				builder.AppendLine((lamp.LuminousFlux * lampaut.Quantity).ToString(invariant));

				// TLMP - 12
				builder.AppendLine(lamp.ColorTemperature.ToString(invariant));

				// RALMP - 13
				builder.AppendLine(lamp.ColorRenderingIndex.ToString(invariant));

				// WLMP - 14
				builder.AppendLine((lamp.InputPower() * lampaut.Quantity).ToString(invariant));
			}

			// Writes the extra sets counted in NLT. Drivers equal to the lamp in power, flux and
			// colour temperature are skipped, since the lamp's own set covers them. The rest reuse
			// the lamp's quantity and colour rendering index, with the driver's own flux, colour
			// temperature and power.
			if ((!luminaire.Driver.IsNullOrEmpty()) && luminaire.Lamps.Count == 1)
			{
				ItemQuantityWritable<Lamp, int> lamp = luminaire.Lamps.First();

				foreach (LuminaireDriverItem d in luminaire.Driver)
				{
					if (d.Power == lamp.Item.InputPower() &&
						d.LuminousFlux == lamp.Item.LuminousFlux &&
						d.ColorTemperature == lamp.Item.ColorTemperature)
						continue;

					// For every light source
					// NLMP
					builder.AppendLine(lamp.Quantity.ToString(invariant));

					// The driver name is written when it is not null; otherwise an empty line
					// holds the slot.
					if (!d.Name.IsNull())
						builder.AppendLine(d.Name);
					else
						builder.AppendLine();

					// HSOLMP - 11
					builder.AppendLine((d.LuminousFlux * lamp.Quantity).ToString(invariant));
					// TLMP -	12
					builder.AppendLine(d.ColorTemperature.ToString(invariant));
					// RALMP - 13
					builder.AppendLine(lamp.Item.ColorRenderingIndex.ToString(invariant));
					// WLMP - 14
					builder.AppendLine((d.Power * lamp.Quantity).ToString(invariant));
				}
			}

			// D08-DO5 - 15-24
			for (int i = 1; i <= 10; i++)
				builder.AppendLine("0.0");

			// Angles are stored in radians and written in degrees with up to four decimals. The C
			// list is the unfolded set from GetCPlanes, so its length matches the nc written in
			// the header.
			foreach (Double cPlane in cPlanes)
				builder.AppendLine(AngleHelper.RadianToDegree(cPlane).ToString("0.####", invariant));

			foreach (double gama in gamaAngles)
				builder.AppendLine(AngleHelper.RadianToDegree(gama).ToString("0.####", invariant));

			// Asymmetric data is not folded: every stored plane, ordered by its normalized angle,
			// is evaluated at each gamma angle, and the text is returned here.
			if (characteristic.Symetry == LuminousCharacteristic.Symetries.Asymetry)
			{
				foreach (var cPlane in characteristic.LuminousIntensities.OrderBy(x => AngleHelper.Normalize(x.Angle)))
				{
					foreach (Double gama in gamaAngles)
					{
						double value = characteristic.Evaluate(cPlane.Angle, gama);
						builder.AppendLine(value.ToString("0.####", invariant));
					}
				}
				return builder.ToString();
			}

			// For symmetric types only the planes in the symmetry's independent range are written,
			// which the import locates by its start index and count. C0 keeps 0 to 180 degrees,
			// C90 drops the open range from 90 to 270, and C0andC90 keeps 0 to 90; rotational
			// symmetry removes nothing.
			LuminousCharacteristic.Symetries symetry = luminaire.LuminousCharacteristic.Symetry;
			switch (symetry)
			{
				case LuminousCharacteristic.Symetries.C0Symetry:
					cPlanes.Remove(angle => angle > Math.PI);
					break;

				case LuminousCharacteristic.Symetries.C90Symetry:
					cPlanes.Remove(angle => angle > Math.PI / 2 && angle < 3 * Math.PI / 2);
					break;

				case LuminousCharacteristic.Symetries.C0andC90Symetry:
					cPlanes.Remove(angle => angle > Math.PI / 2);
					break;
			}

			// Angles above 180 degrees are moved into the negative range, so sorting puts the C90
			// half in file order: 270 and 345 become -90 and -15 and sort ahead of 0 to 90.
			for (int i = 0; i < cPlanes.Count; i++)
			{
				double angle = cPlanes[i];
				if (angle > Math.PI)
					cPlanes[i] = -Math.PI + (angle - Math.PI);
			}

			cPlanes.Sort();

			foreach (Double cPlane in cPlanes)
			{
				foreach (Double gama in gamaAngles)
				{
					// Values come from Evaluate at each C and gamma angle, not from the stored
					// items, so planes produced only by unfolding still get intensities.
					double value = characteristic.Evaluate(cPlane, gama);
					builder.AppendLine(value.ToString("0.####", invariant));
				}
			}

			return builder.ToString();
		}

		/// <summary>
		/// Collects the gamma angle of every item of every plane into one sorted list. The comparer
		/// treats angles within DoubleHelper.Equal's tolerance as equal instead of ordering them by
		/// tiny differences.
		/// </summary>
		public static AlwaysSortedList<Double> GetGamaAngles(this LuminousCharacteristic luminousCharacteristic)
		{
			ValidationHelper.ValidateNonNullArgument(luminousCharacteristic, "luminousCharacteristic");

			AlwaysSortedList<Double> result = new AlwaysSortedList<Double>(
				ComparisonHelper.ToComparer<Double>(
					(a, b) => DoubleHelper.Equal(a, b) ? 0 : a.CompareTo(b)), false);

			foreach (LuminousCharacteristic.CPlane cPlane in luminousCharacteristic.LuminousIntensities)
			{
				foreach (LuminousCharacteristic.CPlane.Item item in cPlane.LuminousIntensities)
					result.Add(item.Angle);
			}

			return result;
		}

		/// <summary>
		/// Uses the same comparer for the C-plane angles themselves; this one is not an extension
		/// method, and CreateIES calls it.
		/// </summary>
		public static AlwaysSortedList<Double> GetCAngles(LuminousCharacteristic luminousCharacteristic)
		{
			ValidationHelper.ValidateNonNullArgument(luminousCharacteristic, "luminousCharacteristic");

			AlwaysSortedList<Double> result = new AlwaysSortedList<Double>(
				ComparisonHelper.ToComparer<Double>(
					(a, b) => DoubleHelper.Equal(a, b) ? 0 : a.CompareTo(b)), false);

			foreach (var cPlane in luminousCharacteristic.LuminousIntensities)
				result.Add(cPlane.Angle);

			return result;
		}

		public static void ExportToEulumdatFile(this Luminaire luminaire, string filePath,
			Encoding encoding = null, CultureInfo culture = null)
		{
			// Encoding.Default is used when none is given, as in the other file methods.
			if (encoding == null)
				encoding = Encoding.Default;

			// Only the base name, without folder or extension, goes into the header.
			string fileName = Path.GetFileNameWithoutExtension(filePath);
			string eulumdat = CreateEulumdat(luminaire, fileName, culture);

			// Writes the whole text at once, replacing any existing file.
			File.WriteAllText(filePath, eulumdat, encoding);
		}

		public static Luminaire ImportFromEulumdatFile(Uri ldtFile, Encoding encoding = null, bool lampsAsDriver = false)
		{
			if (encoding == null)
				encoding = Encoding.Default;

			// The Uri is opened through GetWebStream, and the full text is read before parsing
			// starts.
			using (Stream stream = ldtFile.GetWebStream(FileAccess.Read))
			{
				using (StreamReader reader = new StreamReader(stream, encoding))
					return ImportFromEulumdat(reader.ReadToEnd(), lampsAsDriver);
			}
		}

		#endregion
		/// <summary>
		/// Reads the text strictly by line position, matching CreateEulumdat's layout. Integers
		/// (symmetry, lamp set count, lamps per set) go through int.Parse and throw on bad text.
		/// Most real values go through DoubleTryParseEx and are just not stored when they fail,
		/// while the plane counts and angle lists throw. Sizes are converted from millimetres to
		/// metres.
		/// </summary>
		public static Luminaire ImportFromEulumdat(string eulumdat, bool lampsAsDriver = false)
		{
			int i;
			double d;
			MultiCulture<String> memo = null;
			MultiCulture<String> description = null;
			// Invariant comes first, so "0.5" parses with a point; Czech comes second and catches
			// decimal commas such as "0,5".
			CultureInfo[] formatProviders = new CultureInfo[] { CultureInfo.InvariantCulture, CultureInfo.GetCultureInfo("cs") };

			using StringReader reader = new StringReader(eulumdat);

			// 1. KM
			String line = reader.ReadLine();
			// The first line becomes the memo only when it is not empty.
			if (!String.IsNullOrEmpty(line))
				memo = new MultiCulture<string>(line);

			// 2. CO
			string ityp = reader.ReadLine();

			// 3. Type of lumimnare
			LuminousCharacteristic.Symetries type = (LuminousCharacteristic.Symetries)int.Parse(line = reader.ReadLine());

			// 4.Nc
			int nc = 0;
			// Counts are parsed as reals and truncated, so "24.0" gives 24. A count that cannot be
			// parsed throws, since every later read depends on it.
			if (DoubleTryParseEx(line = reader.ReadLine(), formatProviders, out d))
				nc = (int)d;
			else
				throw new Exception("Bad Nc LDT data");

			// 5. Dc
			Double dc;
			DoubleTryParseEx(line = reader.ReadLine(), formatProviders, out dc);

			// 6. Ng
			int ng = 0;
			if (DoubleTryParseEx(line = reader.ReadLine(), formatProviders, out d))
				ng = (int)d;
			else
				throw new Exception("Bad Ng LDT data");

			// 7. Dg
			Double dg;
			DoubleTryParseEx(line = reader.ReadLine(), formatProviders, out dg);

			// 8. NW
			line = reader.ReadLine();
			// The line read just before is discarded, and the next two give the name and the
			// description; export writes an empty line, the name and the type in these slots.
			MultiCulture<String> name = new MultiCulture<String>(line = reader.ReadLine());

			// 9. NA
			description = new MultiCulture<String>(line = reader.ReadLine());

			// 10. Date
			line = reader.ReadLine();

			// 11. KF
			line = reader.ReadLine();

			Luminaire luminaire = new Luminaire(name, description);

			if (memo != null)
				luminaire.SetValueFast(LorsaRa.Products.Helper.MemoProperty, memo);

			// 5., 17. Data part
			// Type
			LDTLuminaireType ldtType;
			// The type line is matched as an enum name or number; text matching neither leaves the
			// property at its default.
			if (Enum.TryParse(ityp, out ldtType))
				luminaire.SetValueFast(LDTLTypeProperty, ldtType);		
			
			// LMT - Length / Diameter in mm
			if (DoubleTryParseEx(line = reader.ReadLine(), formatProviders, out d))
				luminaire.SetValueFast(LorsaRa.Products.Helper.WidthProperty, d / 1000);

			// LMB - Width - mm
			if (DoubleTryParseEx(line = reader.ReadLine(), formatProviders, out d))
				luminaire.SetValueFast(LorsaRa.Products.Helper.DepthProperty, d / 1000);

			// LMH - Height - mm
			if (DoubleTryParseEx(line = reader.ReadLine(), formatProviders, out d))
				luminaire.SetValueFast(LorsaRa.Products.Helper.HeightProperty, d / 1000);
			
			// ANG
			if (DoubleTryParseEx(line = reader.ReadLine(), formatProviders, out d))
				luminaire.SetValueFast(LuminousWidthProperty, d / 1000);

			// ANR
			if (DoubleTryParseEx(line = reader.ReadLine(), formatProviders, out d))
				luminaire.SetValueFast(LuminousDepthProperty, d / 1000);

			// AH30
			if (DoubleTryParseEx(line = reader.ReadLine(), formatProviders, out d))
				luminaire.SetValueFast(LuminousHeightProperty, d / 1000);

			// Keeps the C0 height as reference; if its parse failed, d is 0 here. The next three
			// heights are stored only when nonzero and different from it, so 20, 20, 30, 20 stores
			// only C180, as 0.03.
			double zero = d;

			// AH90 AH180
			if (DoubleTryParseEx(line = reader.ReadLine(), formatProviders, out d))
				if (d != zero && d != 0)
					luminaire.SetValueFast(LuminousHeightC90Property, d / 1000);

			if (DoubleTryParseEx(line = reader.ReadLine(), formatProviders, out d))
				if (d != zero && d != 0)
					luminaire.SetValueFast(LuminousHeightC180Property, d / 1000);

			// AH270
			if (DoubleTryParseEx(line = reader.ReadLine(), formatProviders, out d))
				if (d != zero && d != 0)
					luminaire.SetValueFast(LuminousHeightC270Property, d / 1000);

			// DF
			if (DoubleTryParseEx(line = reader.ReadLine(), formatProviders, out d))
				luminaire.SetValueFast(LuminaireLowerSpaceFlowRatioProperty, d);

			// LORL
			if (DoubleTryParseEx(line = reader.ReadLine(), formatProviders, out d))
				luminaire.SetValueFast(LorsaRa.Products.Helper.EfficiencyProperty, d);

			// CR
			if (DoubleTryParseEx(line = reader.ReadLine(), formatProviders, out d))
				luminaire.Ratio = d;

			// WWxx+1
			line = reader.ReadLine();

			// Number of lamp sets; int.Parse throws on text that is not an integer.
			int lampSetCount = int.Parse(line = reader.ReadLine());

			var lamps = new List<ItemQuantityWritable<Lamp, int>>();
			List<LuminaireDriverItem> driver = null;

			// Sources
			for (int lampIndex = 0; lampIndex <= lampSetCount - 1; ++lampIndex)
			{
				// A negative count is used by its magnitude and 0 is read as 1, so the per-lamp
				// divisions below never divide by zero.
				int numberOfLampsInSource = int.Parse(line = reader.ReadLine());
				if (numberOfLampsInSource < 0)
					numberOfLampsInSource = Math.Abs(numberOfLampsInSource);
				else if (numberOfLampsInSource == 0)
					numberOfLampsInSource = 1;

				string lampName = reader.ReadLine();

				// HSOLMP
				double luminousFlux = 0;
				// Per-set flux becomes per-lamp flux: 2600 lm for 2 lamps stores 1300.
				if (DoubleTryParseEx(line = reader.ReadLine(), formatProviders, out d))
					luminousFlux = d / numberOfLampsInSource;

				// TLMP
				int colorTemperature = 0;
				// A K or colour-group tag is stripped before parsing: "4000K" gives 4000, while
				// "WW" alone leaves an empty string and 0. Int32.TryParse here uses the current
				// culture.
				if (Int32.TryParse(line = reader.ReadLine().Replace("K", "").Replace("NW", "").Replace("CW", "").Replace("WW", ""), out i))
					colorTemperature = i;

				// RALMP
				int colorRenderingIndex = 0;
				// Parsed as an integer, so "80.0" fails and leaves 0.
				if (Int32.TryParse(line = reader.ReadLine(), out i))
					colorRenderingIndex = i;

				Lamp lamp = new Lamp(null, new MultiCulture<String>(lampName), luminousFlux, colorTemperature, colorRenderingIndex);

				// WLMP
				if (DoubleTryParseEx(line = reader.ReadLine(), formatProviders, out d))
					lamp.SetValueFast(LorsaRa.Products.Helper.InputPowerProperty, d / numberOfLampsInSource);

				// The first set is kept as the luminaire's lamp. With lampsAsDriver and more than
				// one set, it also starts the driver list, so every set, the first included,
				// becomes a driver entry; with one set the list stays null. Driver power uses d,
				// which is 0 after a failed WLMP parse.
				if (lampIndex == 0)
				{
					lamps.Add(new ItemQuantityWritable<Lamp, int>(lamp, numberOfLampsInSource));

					if (lampsAsDriver && lampSetCount > 1)
					{
						driver = new List<LuminaireDriverItem>();
						driver.Add(new LuminaireDriverItem(d / numberOfLampsInSource, luminousFlux, colorTemperature, lampName));
					}
				}
				else
				{
					// Each further set becomes a driver entry; the list exists here, because this
					// branch runs only when lampSetCount is above 1.
					if (lampsAsDriver)
						driver.Add(new LuminaireDriverItem(d / numberOfLampsInSource, luminousFlux, colorTemperature, lampName));
					else
						lamps.Add(new ItemQuantityWritable<Lamp, int>(lamp, numberOfLampsInSource));
				}
			}

			// The lamp list holds every set read, or only the first when lampsAsDriver is set.
			luminaire.Lamps = new NotifyChangeList<ItemQuantityWritable<Lamp, int>>(lamps, true);

			if (!driver.IsNull())
			{
				// Drivers are ordered by ascending power before they are stored.
				driver.Sort((i1, i2) => i1.Power < i2.Power ? -1 : 1);
				luminaire.Driver = new NotifyChangeList<LuminaireDriverItem>(driver, true);
			}

			// Dxx
			for (i = 1; i <= 10; ++i)
				line = reader.ReadLine();

			//
			// total 17 for cPlanes
			//

			List<Double> cPlanes = new List<Double>();
			// The ten D lines were skipped above; next come nc C angles and then ng gamma angles,
			// one per line in degrees, stored in radians. Any angle that cannot be parsed throws
			// with the offending line.
			for (i = 1; i <= nc; i++)
			{
				line = reader.ReadLine();
				if (DoubleTryParseEx(line, formatProviders, out d))
					cPlanes.Add(AngleHelper.DegreeToRadian(d));
				else
					throw new Exception("LDT file wrong CPlane data: " + line);
			}

			//
			// total 18 for gama planes
			//

			List<Double> gamaPlanes = new List<Double>();
			for (i = 1; i <= ng; ++i)
			{
				line = reader.ReadLine();
				if (DoubleTryParseEx(line, formatProviders, out d))
					gamaPlanes.Add(AngleHelper.DegreeToRadian(d));
				else
					throw new Exception("LDT file wrong GamaPlane data: " + line);
			}

			// compute start indexes
			int cPlaneStartIndex = 1;
			// Selects which C-planes the intensity block holds, as a 1-based start and an
			// exclusive end index into cPlanes; for C90 the end can pass cPlanes.Count, so reading
			// wraps past 360 degrees.
			int cPlanesCount = nc;

			switch (type)
			{
				case LuminousCharacteristic.Symetries.Asymetry:
					cPlaneStartIndex = 1;
					cPlanesCount = nc;
					break;
				case LuminousCharacteristic.Symetries.Rotationally:
					cPlaneStartIndex = 1;
					cPlanesCount = 1;
					break;
				case LuminousCharacteristic.Symetries.C0Symetry:
					cPlaneStartIndex = 1;
					// C0 reads from 0 up to and including 180 degrees: on a 15-degree grid
					// GetAngleIndex returns 13, so planes 0 to 12 are read.
					cPlanesCount = GetAngleIndex(cPlanes, AngleHelper.Pi);
					break;
				case LuminousCharacteristic.Symetries.C90Symetry:
					// C90 starts at the first angle of 270 degrees or more and runs past the end
					// of the list up to 90. With 24 planes at 15 degrees, 270 is index 18, so the
					// start is 19. 90 is index 6, so GetAngleIndex gives 7 and the end is 31. The
					// loop reads indices 18 to 30, and 24 to 30 map back to 0 to 6: 13 planes from
					// 270 through 0 to 90.
					cPlaneStartIndex = cPlanes.IndexOf(angle => angle >= 3 * Math.PI / 2, true) + 1;
					cPlanesCount = GetAngleIndex(cPlanes, AngleHelper.PiHalf);
					cPlanesCount += cPlanes.Count;
					break;
				case LuminousCharacteristic.Symetries.C0andC90Symetry:
					cPlaneStartIndex = 1;
					// C0andC90 reads from 0 up to and including 90 degrees.
					cPlanesCount = GetAngleIndex(cPlanes, AngleHelper.PiHalf);
					break;
			}

			//
			// total Nc * Ng for luminous intensities
			//

			List<List<Double>> luminousIntensities =
				new List<List<Double>>(cPlanesCount - (cPlaneStartIndex - 1));
			// The last good value pads up to two empty or missing lines. The count runs over the
			// whole block, not per plane, and a third such line throws.
			Double lastLuminousIntensity = 0;
			int errorCount = 0;

			for (int cPlaneIndex = cPlaneStartIndex - 1; cPlaneIndex < cPlanesCount; cPlaneIndex++)
			{
				List<Double> planes = new List<Double>(ng);
				for (int gamaPlaneIndex = 0; gamaPlaneIndex <= ng - 1; ++gamaPlaneIndex)
				{
					line = reader.ReadLine();
					if (String.IsNullOrEmpty(line))
					{
						if (++errorCount <= 2)
							planes.Add(lastLuminousIntensity);
						else
						{
							throw new Exception("LDT file wrong Luminousities data: end of file");
						}
					}
					else if (DoubleTryParseEx(line, formatProviders, out d))
					{
						planes.Add(d);
						lastLuminousIntensity = d;
					}
					else
					{
						throw new Exception("LDT file wrong Luminousities data: " + line);
					}
				}
				luminousIntensities.Add(planes);
			}

			LuminousCharacteristic characteristic = new LuminousCharacteristic(type);
			// Capacity equals the number of planes read: end minus start plus one.
			characteristic.LuminousIntensities = new LuminousCharacteristic.CPlanesList(cPlanesCount - cPlaneStartIndex + 1);

			int cPlaneIndex2 = 0;
			List<LuminousCharacteristic.CPlane.Item> items =
				new List<LuminousCharacteristic.CPlane.Item>(gamaPlanes.Count);
			for (int cPlaneIndex = cPlaneStartIndex - 1; cPlaneIndex < cPlanesCount; cPlaneIndex++)
			{
				// Indices past the list wrap back by nc; only the C90 range produces them.
				double cAngle = 0;
				if (cPlaneIndex >= cPlanes.Count)
					cAngle = cPlanes[cPlaneIndex - nc];
				else
					cAngle = cPlanes[cPlaneIndex];

				// The item list is reused for each plane; ToArray below copies it, so clearing it
				// leaves planes already added untouched.
				items.Clear();

				for (int gammaAngleIndex = 0; gammaAngleIndex < gamaPlanes.Count; ++gammaAngleIndex)
				{
					Double gammaAngle = gamaPlanes[gammaAngleIndex];
					// cPlaneIndex2 counts the read planes from 0, in the order luminousIntensities
					// was filled.
					items.Add(new LuminousCharacteristic.CPlane.Item(gammaAngle,
						luminousIntensities[cPlaneIndex2][gammaAngleIndex]));
				}

				characteristic.LuminousIntensities.Add(new LuminousCharacteristic.CPlane(
					cAngle,
					items.ToArray()));

				++cPlaneIndex2;
			}

			luminaire.LuminousCharacteristic = characteristic;

			return luminaire;
		}

		/// <summary>
		/// Returns an exclusive end index for angles up to requestedAngle: the index of the first
		/// angle at or above it, plus one when that angle equals it. With 0, 15, 30 and so on, a
		/// request for 90 degrees matches index 6 and returns 7. The equality test is exact, with
		/// no tolerance.
		/// </summary>
		static private int GetAngleIndex(List<Double> horAngles, Double requestedAngle)
		{
			int index = horAngles.IndexOf(angle => angle >= requestedAngle, true);
			if (horAngles[index] == requestedAngle)
				return index + 1;

			return index;
		}

		/// <summary>
		/// Unfolds the stored planes of a symmetric characteristic into the full set of C angles
		/// for the EULUMDAT header, normalized and sorted; each stored angle is added itself as
		/// well. For a stored 30 degrees, C0 adds the normalized -30, C90 adds the normalized 150,
		/// and C0andC90 adds -30, 150 and 210. Under C0andC90, 0 adds 180 and 90 adds 270. C0
		/// mirrors only planes strictly between 0 and 180, and C90 mirrors every plane except those
		/// at 90 and -90.
		/// </summary>
		private static System.Collections.Generic.List<Double> GetCPlanes(LuminousCharacteristic characteristic)
		{
			List<Double> cPlanes = new List<Double>();
			foreach (LuminousCharacteristic.CPlane cPlane in characteristic.LuminousIntensities)
			{
				Double cAngle = cPlane.Angle;

				if (characteristic.Symetry == LuminousCharacteristic.Symetries.C0Symetry &&
					cAngle < AngleHelper.Pi && cAngle != 0)
				{
					cPlanes.Add(AngleHelper.Normalize(-cAngle));
				}
				else if (characteristic.Symetry == LuminousCharacteristic.Symetries.C90Symetry &&
					AngleHelper.Normalize(cAngle) != AngleHelper.PiHalf && cAngle != -AngleHelper.PiHalf)
				{
					cPlanes.Add(AngleHelper.Normalize(AngleHelper.Pi - cAngle));
				}
				else if (characteristic.Symetry == LuminousCharacteristic.Symetries.C0andC90Symetry)
				{
					if (cAngle == 0)
						cPlanes.Add(AngleHelper.Normalize(AngleHelper.Pi));
					else if (cAngle == AngleHelper.PiHalf)
						cPlanes.Add(AngleHelper.Normalize(3 * AngleHelper.PiHalf));
					else
					{
						cPlanes.Add(AngleHelper.Normalize(-cAngle));
						cPlanes.Add(AngleHelper.Normalize(AngleHelper.Pi - cAngle));
						cPlanes.Add(AngleHelper.Normalize(cAngle + AngleHelper.Pi));
					}
				}

				cPlanes.Add(AngleHelper.Normalize(cAngle));
			}

			cPlanes.Sort();

			return cPlanes;
		}

		#region IES file methods

		/// <summary>
		/// Reads the Uri's local path directly, unlike the EULUMDAT import, which opens a stream.
		/// </summary>
		public static Luminaire ImportFromIESFile(Uri iesFile, Encoding encoding = null)
		{
			if (encoding == null)
				encoding = Encoding.Default;

			return ImportFromIES(File.ReadAllText(iesFile.LocalPath, encoding));
		}

		/// <summary>
		/// Parses IES text in two phases. Bracketed keyword lines fill the producer, name, catalog
		/// and lamp texts, and every other line not starting with IESNA or TILT is split into
		/// tokens. The tokens are then consumed in a fixed order through wordIndex: lamp data,
		/// counts, units and sizes, power, the two angle lists, then intensities. Running out of
		/// tokens throws from the list indexer, and unsupported photometry or unit types throw
		/// NotSupportedException. Input with no lines returns null.
		/// </summary>
		public static Luminaire ImportFromIES(string iesContent)
		{
			CultureInfo[] formatProviders = new CultureInfo[] { CultureInfo.InvariantCulture, CultureInfo.GetCultureInfo("cs") };

			List<String> lines = new List<String>(25);
			using (StringReader reader = new StringReader(iesContent))
			{
				while (true)
				{
					string line = reader.ReadLine();
					if (line == null)
						break;
					lines.Add(line);
				}
			}

			List<String> content = lines;

			if (LorsaRa.Common.Collections.Helper.IsNullOrEmpty(content))
				return null;

		#region Variables

			Company company = null;
			MultiCulture<String> name = null;
			MultiCulture<String> catalog = null;
			MultiCulture<String> lampName = null;
			MultiCulture<String> lampCatalog = null;

			Double ratio = 1.0;
			List<Double> cPlanes = new List<Double>();
			List<Double> gamaPlanes = new List<Double>();
			List<List<Double>> luminousIntensities = new List<List<Double>>();

			int photometryType = 0;
			bool hasElectronicBallast = false;
			double a = 0;
			double b = 0;

		#endregion

			List<String> words = new List<String>();
			foreach (string line in content)
			{
				if (!String.IsNullOrEmpty(line) &&
					!line.StartsWith("IESNA") &&
					!line.StartsWith("TILT"))
				{
					if (line.StartsWith("["))
					{
						// A line with no closing bracket, or with it right at the start, is
						// skipped.
						int firstStopIndex = line.IndexOf("]");
						if (firstStopIndex < 1)
							continue;

						string datatype = line.Substring(1, firstStopIndex - 1);
						firstStopIndex += 1;

						string data = line.Substring(firstStopIndex, line.Length - firstStopIndex).Trim();

						// Unknown keywords, TEST and OTHER are dropped; a repeated keyword keeps
						// its last value.
						switch (datatype)
						{
							case "TEST":
								continue;
							case "MANUFAC":
								company = new Company();
								company.Name = new MultiCulture<string>(data);
								break;
							case "LUMCAT":
								catalog = new MultiCulture<String>(data);
								break;
							case "LUMINAIRE":
								name = new MultiCulture<String>(data);
								break;
							case "LAMPCAT":
								lampCatalog = new MultiCulture<String>(data);
								break;
							case "LAMP":
								lampName = new MultiCulture<String>(data);
								break;
							case "OTHER":
								continue;
						}
						continue;
					}

					// Only spaces separate tokens; the empty strings left by repeated spaces are
					// dropped.
					string[] data2 = line.Split(' ');
					for (int i = 0; i < data2.Length; ++i)
					{
						if (data2[i].Length > 0)
							words.Add(data2[i]);
					}
				}
			}

			double nc = 0;
			double tiltAngle = 0;

			int wordIndex = 0;
			// Number of lamps; 0 is read as 1, so the divisions by it later stay finite.
			int numberOfLampsInSource = int.Parse(words[wordIndex++]);
			if (numberOfLampsInSource == 0)
				numberOfLampsInSource = 1;
			double numberOfLampsInSource2 = numberOfLampsInSource;

			Double luminousFlux;
			// Lumens per lamp. -1 is replaced by 1000 and marks the luminaire for the efficiency
			// correction at the end. From here on, nc holds this flux.
			if (DoubleTryParseEx(words[wordIndex++], formatProviders, out luminousFlux))
			{
				if (luminousFlux == -1)
				{
					luminousFlux = 1000;
					hasElectronicBallast = true;
				}

				nc = luminousFlux;
			}

			// The multiplier becomes the luminaire ratio; the 1.0 set earlier is overwritten even
			// on failure, which leaves 0.
			DoubleTryParseEx(words[wordIndex++], formatProviders, out ratio);

			// The vertical count comes first in the file and the horizontal count second; the
			// vertical angles go into the list named cPlanes and the horizontal ones into
			// gamaPlanes.
			int nGamaAngles = int.Parse(words[wordIndex++]);
			int nCAngles = int.Parse(words[wordIndex++]);

			photometryType = int.Parse(words[wordIndex++]);
			if (photometryType != 1 && photometryType != 2)
				throw new NotSupportedException(String.Format("Not supported photometry type: {0}.", photometryType));

			// Unit type 1 converts feet to metres by 0.3048, and 2 keeps metres; any other value
			// throws.
			int unitType = int.Parse(words[wordIndex++]);
			double unitsConvertor = 1;

			switch (unitType)
			{
				case 1:
					unitsConvertor = 0.3048;
					break;

				case 2:
					unitsConvertor = 1.0;
					break;

				default:
					throw new NotSupportedException(String.Format("Unknown units type: {0}.", unitType));
			}

			Double width;

			bool tiltContinuousDataExists = false;
			// A width below -0.001 is taken as a negative diameter: the following length token is
			// skipped, the diameter made positive becomes the depth b, and the width a stays 0.
			// Otherwise width and length fill a and b.
			if (DoubleTryParseEx(words[wordIndex++], formatProviders, out width))
			{
				if (width < -0.001)
					tiltContinuousDataExists = true;
				else
					a = width * unitsConvertor;
			}

			if (tiltContinuousDataExists)
			{
				wordIndex++;
				b = width * unitsConvertor * -1;
			}
			else if (DoubleTryParseEx(words[wordIndex++], formatProviders, out width))
				b = width * unitsConvertor;

			Double height;
			// The height is kept in tiltAngle, which is used only as the luminaire height below.
			if (DoubleTryParseEx(words[wordIndex++], formatProviders, out height))
				tiltAngle = height * unitsConvertor;

			// Two tokens are passed over, unused, before the input power.
			wordIndex++;
			wordIndex++;

			Double inputPower;
			DoubleTryParseEx(words[wordIndex++], formatProviders, out inputPower);

			for (int i = 0; i < nGamaAngles; i++)
			{
				if (DoubleTryParseEx(words[wordIndex++], formatProviders, out width))
					cPlanes.Add(AngleHelper.DegreeToRadian(width));
				else
					throw new Exception("IES file wrong GamaPlane data: " + words[wordIndex - 1]);
			}

			// Smallest gap between consecutive vertical angles, used as the gamma step when type 2
			// data is resampled. With 0, 5, 10 and 20 degrees the step is 5; with a single angle
			// it stays 0.
			double step = 0;
			if (cPlanes.Count > 1)
			{
				step = Math.Abs(cPlanes[1] - cPlanes[0]);
				for (int i = 0; i <= cPlanes.Count - 2; ++i)
					if (Math.Abs(cPlanes[i + 1] - cPlanes[i]) < step)
						step = Math.Abs(cPlanes[i + 1] - cPlanes[i]);
			}

			for (int i = 0; i < nCAngles; i++)
			{
				if (DoubleTryParseEx(words[wordIndex++], formatProviders, out height))
					gamaPlanes.Add(AngleHelper.DegreeToRadian(height));
				else
					throw new Exception("IES file contains wrong CPlane data: " + words[wordIndex - 1]);
			}

			// The same for the horizontal angles; the result becomes the C step.
			double step2 = 0;
			if (gamaPlanes.Count > 1)
			{
				step2 = Math.Abs(gamaPlanes[1] - gamaPlanes[0]);
				for (int i = 0; i <= gamaPlanes.Count - 2; ++i)
					if (Math.Abs(gamaPlanes[i + 1] - gamaPlanes[i]) < step2)
						step2 = Math.Abs(gamaPlanes[i + 1] - gamaPlanes[i]);
			}

			for (int i = 0; i < nCAngles; i++)
			{
				List<Double> actPlane = new List<Double>(nGamaAngles);
				for (int step3 = 0; step3 < nGamaAngles; step3++)
				{
					if (DoubleTryParseEx(words[wordIndex++], formatProviders, out height))
					{
						// Scales the candela values to per 1000 lm of the total flux of all lamps:
						// with 1000 lm per lamp and 2 lamps the factor is 0.5, so 500 becomes 250.
						// Negative values are clamped to 0.
						height *= 1000.0 / nc / numberOfLampsInSource2;
						if (height < 0)
							height = 0;
						actPlane.Add(height);
					}
					else
					{
						throw new Exception("IES file contains wrong Luminousities data: " + words[wordIndex - 1]);
					}
				}
				luminousIntensities.Add(actPlane);
			}

			LuminousCharacteristic.CPlanesList intensities = new LuminousCharacteristic.CPlanesList();

			// Type 2 data is resampled onto a C-gamma grid, with C running from 0 to 2 pi by the
			// horizontal step and gamma from 0 to pi by the vertical step. Each grid direction is
			// converted to the file's B-beta angles and interpolated from the values read.
			if (photometryType == 2)
			{
				List<LuminousCharacteristic.CPlane.Item> items =
					new List<LuminousCharacteristic.CPlane.Item>();
				double currentC = 0;


				while (currentC <= 2*Math.PI)
				{
					items.Clear();
					double currentGama = 0;
					while (currentGama <= Math.PI)
					{
						double Beta;
						double B;
						// The out parameters are declared in (B, beta) order, so local Beta
						// receives B and local B receives beta. GetBBetaValue takes (b, beta) in
						// the same crossed order, so B is searched among the horizontal angles and
						// beta among the vertical ones.
						GetBBetaFromCGama(currentC, currentGama, out Beta, out B);

						double luminousIntensity = GetBBetaValue(gamaPlanes, cPlanes, luminousIntensities, Beta, B);

					
						items.Add(new LuminousCharacteristic.CPlane.Item(currentGama, luminousIntensity));
						currentGama = currentGama + Math.Abs(step);
					}
					intensities.Add(new LuminousCharacteristic.CPlane(currentC, items.ToArray()));
					currentC = currentC + Math.Abs(step2);
				}
			}
			else
			{ 
				List<LuminousCharacteristic.CPlane.Item> items =
				new List<LuminousCharacteristic.CPlane.Item>();

				// Type 1 data is taken as it stands: each horizontal angle becomes a C-plane with
				// one item per vertical angle, filled from the row read for that horizontal angle.
				for (int cp = 0; cp < gamaPlanes.Count; ++cp)
				{
					items.Clear();

					for (int gama = 0; gama < cPlanes.Count; ++gama)
					{
						items.Add(new LuminousCharacteristic.CPlane.Item(
							cPlanes[gama], luminousIntensities[cp][gama]));
					}

					intensities.Add(new LuminousCharacteristic.CPlane(
						gamaPlanes[cp], items.ToArray()));
				}
			}

			// Symmetry is inferred from the angle layout: type 2 data is C90 when the first
			// horizontal angle is 0, and asymmetric otherwise.
			LuminousCharacteristic.Symetries symetry = LuminousCharacteristic.Symetries.Asymetry;
			if (photometryType == 2)
			{
				if (gamaPlanes.Count > 0 && gamaPlanes[0] == 0)
					symetry = LuminousCharacteristic.Symetries.C90Symetry;
			}
			else
			{
				// For type 1, a single plane is rotational. A span of 90 degrees from first to
				// last plane (within 0.01 rad) is C0andC90. A span of 180 is C90 when the first
				// plane is at -90 and C0 otherwise. Any other span, such as 0 to 360, stays
				// asymmetric.
				if (intensities.Count>0)
				{
					if (intensities.Count == 1)
						symetry = LuminousCharacteristic.Symetries.Rotationally;
					else
					{
						double angleDelta = Math.Abs(intensities[0].Angle - intensities[intensities.Count - 1].Angle);
						const double delta = 1e-2;
						if (DoubleHelper.Equal(angleDelta, AngleHelper.PiHalf, delta))
							symetry = LuminousCharacteristic.Symetries.C0andC90Symetry;
						else if (DoubleHelper.Equal(angleDelta, AngleHelper.Pi, delta))
						{
							if (DoubleHelper.Equal(intensities[0].Angle, -AngleHelper.PiHalf, delta))
								symetry = LuminousCharacteristic.Symetries.C90Symetry;
							else
								symetry = LuminousCharacteristic.Symetries.C0Symetry;
						}
					}
				}
			}

			LuminousCharacteristic.CPlanesList characteristic = intensities;

			LuminousCharacteristic luminousCharacteristic = new LuminousCharacteristic(symetry);
			luminousCharacteristic.LuminousIntensities = characteristic;

			// The catalog text goes into the constructor's second argument, the slot the EULUMDAT
			// import fills with its description.
			Luminaire luminaire = new Luminaire(name, catalog);
			luminaire.LuminousCharacteristic = luminousCharacteristic;

			// Runs after the characteristic is set. With an efficiency of 80, a flux of 1000
			// becomes 800 and a ratio of 1 becomes 1.25.
			if (hasElectronicBallast)
			{
				double computedEfficiency = luminaire.ComputedEfficiency;
				if (computedEfficiency > 0)
				{
					nc *= computedEfficiency * 0.01;
					ratio *= 100.0 / computedEfficiency;
				}
			}

			luminaire.Ratio = ratio;
			
			// producer :
			if (company != null)
				luminaire.SetValueFast(LorsaRa.Products.Helper.ProducerProperty, company);

			// length :
			if (a > 0)
				luminaire.SetValueFast(LorsaRa.Products.Helper.WidthProperty, a);

			// height :
			if (tiltAngle > 0)
				luminaire.SetValueFast(LorsaRa.Products.Helper.HeightProperty, tiltAngle);

			// depth :
			if (b > 0)
				luminaire.SetValueFast(LorsaRa.Products.Helper.DepthProperty, b);

			// lamp :
			var lamp = new Lamp(
				lampName,
				lampCatalog,
				nc, 0, 0);

			// Power is stored only when positive; colour temperature and rendering index stay 0.
			if (inputPower > 0)
				lamp.SetValueFast(LorsaRa.Products.Helper.InputPowerProperty, inputPower);

			// A single lamp entry, with the file's lamp count as its quantity.
			luminaire.Lamps = new NotifyChangeList<ItemQuantityWritable<Lamp, int>>(
				new ItemQuantityWritable<Lamp, int>(lamp, numberOfLampsInSource),
				new ItemQuantityWritable<Lamp, int>[0]);

			return luminaire;
		}

		/// <summary>
		/// Writes IES text in the token order ImportFromIES consumes: keyword lines, TILT=NONE,
		/// lamp and count values, photometry and unit types, sizes, ballast flag and power,
		/// vertical then horizontal angles, then intensities per horizontal angle. Only the first
		/// lamp set is used. Numbers use the given culture (the current one when null), so a
		/// culture with decimal commas writes commas, which the import's Czech fallback reads.
		/// </summary>
		public static String CreateIES(Luminaire luminaire,
			String fileName, CultureInfo culture = null)
		{
			StringBuilder builder = new StringBuilder();

			var producer = luminaire.Producer as Company;

			builder.AppendLine("IESNA");

			if (!producer.IsNull())
			{
				string name = LorsaRa.Common.Collections.Helper.CurrentOrDefault<String>(producer.Name);
				if (!String.IsNullOrEmpty(name))
					builder.AppendLine("[MANUFAC] " + name);
			}

			string type = LorsaRa.Common.Collections.Helper.CurrentOrDefault<String>(luminaire.Type);
			if (!String.IsNullOrEmpty(type))
				builder.AppendLine("[LUMCAT] " + type);

			string lumName = LorsaRa.Common.Collections.Helper.CurrentOrDefault<String>(luminaire.Name);
			if (!String.IsNullOrEmpty(lumName))
				builder.AppendLine("[LUMINAIRE] " + lumName);

			// Lamps[0] is read without a check, so at least one lamp set must exist.
			var lampSource = luminaire.Lamps[0];
			var lamp = lampSource.Item;

			string lampTypek = LorsaRa.Common.Collections.Helper.CurrentOrDefault<String>(lamp.Type);
			if (!String.IsNullOrEmpty(lampTypek))
				builder.AppendLine("[LAMPCAT] " + lampTypek);

			string lampName = LorsaRa.Common.Collections.Helper.CurrentOrDefault<String>(lamp.Name);
			if (!String.IsNullOrEmpty(lampName))
				builder.AppendLine("[LAMP] " + lampName);

			builder.AppendLine("TILT=NONE");

			builder.Append(lampSource.Quantity);
			builder.Append(" ");
			builder.Append(lamp.LuminousFlux.ToString(culture));
			builder.Append(" ");
			builder.Append(luminaire.Ratio.ToString(culture));
			builder.Append(" ");

			AlwaysSortedList<Double> gamaAngles = Helper.GetGamaAngles(luminaire.LuminousCharacteristic);
			AlwaysSortedList<Double> cAngles = Helper.GetCAngles(luminaire.LuminousCharacteristic);

			// Adds the boundary planes for each symmetric type so the written range is closed at
			// both ends: C90 gets -90 and 90, C0 gets 0 and 180, and C0andC90 gets 0 and 90.
			// Angles already present compare equal under the list's comparer.
			if (luminaire.LuminousCharacteristic.Symetry == LuminousCharacteristic.Symetries.C90Symetry)
			{
				cAngles.Add(-AngleHelper.PiHalf);
				cAngles.Add(AngleHelper.PiHalf);
			}
			else if (luminaire.LuminousCharacteristic.Symetry == LuminousCharacteristic.Symetries.C0Symetry)
			{
				cAngles.Add(0.0);
				cAngles.Add(AngleHelper.Pi);
			}
			else if (luminaire.LuminousCharacteristic.Symetry == LuminousCharacteristic.Symetries.C0andC90Symetry)
			{
				cAngles.Add(0.0);
				cAngles.Add(AngleHelper.PiHalf);
			}

			// The vertical count ZW is written before the horizontal count NWNW, the order in
			// which the import reads them.
			int NWNW = cAngles.Count;
			int ZW = gamaAngles.Count;
			builder.Append(ZW);
			builder.Append(" ");
			builder.Append(NWNW);
			builder.Append(" ");

			// Photometry type 1 and unit type 2, so the import applies no unit scaling.
			builder.Append("1 ");
			builder.Append("2 ");

			builder.Append(luminaire.Width().ToString(culture) + " ");
			builder.Append(luminaire.Depth().ToString(culture) + " ");
			builder.AppendLine(luminaire.Height().ToString(culture) + " ");

			// The ballast flag, a 0 and the power follow; the import skips the first two of these
			// tokens and reads the power.
			builder.Append(luminaire.HasElectronicBallast ? "1 " : "0 ");

			builder.Append("0 ");
			builder.AppendLine(lamp.InputPower().ToString(culture) + " ");

			foreach (Double gama in gamaAngles)
				builder.Append(AngleHelper.RadianToDegree(gama).ToString("0.####", culture) + " ");

			builder.AppendLine();

			foreach (Double cAngle in cAngles)
				builder.Append(AngleHelper.RadianToDegree(cAngle).ToString("0.####", culture) + " ");

			builder.AppendLine();

			foreach (double cAngle in cAngles)
			{
				foreach (Double gama in gamaAngles)
				{
					double value = luminaire.LuminousCharacteristic.Evaluate(cAngle, gama);

					// Reverses the import's scaling: dividing by 1000 / flux / quantity multiplies
					// by the total flux over 1000, so 250 with 1000 lm and 2 lamps gives 500.
					value = value / (1000.0 / lamp.LuminousFlux / lampSource.Quantity);
					builder.Append(value.ToString("0.####", culture) + " ");
				}
			}

			return builder.ToString();
		}

		public static void ExportToIESFile(this Luminaire luminaire, string filePath,
			Encoding encoding = null, CultureInfo culture = null)
		{
			if (encoding == null)
				encoding = Encoding.Default;

			string fileName = Path.GetFileNameWithoutExtension(filePath);
			string ies = CreateIES(luminaire, fileName, culture);

			File.WriteAllText(filePath, ies, encoding);
		}

		/// <summary>
		/// Bilinear interpolation on the IES grid. It finds the first horizontal interval
		/// containing b (in either order of its ends), then the first vertical interval containing
		/// beta. It interpolates along beta in both rows, then along b. Both inputs are first
		/// rounded to 8 decimals, so values from trigonometry that fall a hair past a grid end
		/// still match. Outside the grid the result is 0. Example: horizontal 0 and 10, vertical 0
		/// and 10, rows [100, 200] and [300, 400], b = beta = 5 gives 150 and 350, then 250.
		/// </summary>
		static Double GetBBetaValue(
			List<double> horAngles,
			List<double> vertAngles,
			List<List<double>> luminousities,
			double b, double beta)
		{
			b = Math.Round(b, 8);
			beta = Math.Round(beta, 8);

			int i = 0;
			for (; i <= horAngles.Count - 2; ++i)
			{
				if (((b >= horAngles[i] && b <= horAngles[i + 1]) ||
					 (b <= horAngles[i] && b >= horAngles[i + 1])))
				{
					int j = 0;
					for (; j <= vertAngles.Count - 2; ++j)
					{
						if (((beta >= vertAngles[j] && beta <= vertAngles[j + 1]) ||
							 (beta <= vertAngles[j] && beta >= vertAngles[j + 1])))
						{
							double luminosity1 = luminousities[i][j] +
										 (((beta - vertAngles[j]) / (vertAngles[j + 1] - vertAngles[j])) *
										 (luminousities[i][j + 1] - luminousities[i][j]));

							double luminosity2 = luminousities[i + 1][j] +
										 (((beta - vertAngles[j]) / (vertAngles[j + 1] - vertAngles[j])) *
										 (luminousities[i + 1][j + 1] - luminousities[i + 1][j]));

							return luminosity1 + ((b - horAngles[i]) / (horAngles[i + 1] - horAngles[i])) * (luminosity2 - luminosity1);
						}
					}
				}
			}
			return 0;
		}

        /// <summary>
        /// Converts a C-gamma direction to B-beta angles. The direction lies sin(gamma) off the
        /// axis, with y = r sin C and x = r cos C; beta is asin(y), and B is asin(x / cos beta), or
        /// 0 where cos beta falls below 1e-5. Since asin covers only -90 to 90, a gamma past 90 is
        /// folded: B becomes 180 - B for C below 180 and its negative otherwise. A B above 180 is
        /// then reduced by 360. C 0 with gamma 30 gives beta 0 and B 30; C 0 with gamma 120 gives
        /// 60, folded to 120.
        /// </summary>
        public static void GetBBetaFromCGama(double C, double gama, out Double B, out Double beta)
        {
            Double r = Math.Sin(gama);
            Double y = r * Math.Sin(C);
            Double x = r * Math.Cos(C);

            beta = Math.Asin(y);

            Double cosbeta = Math.Cos(beta);
            if (Math.Abs(cosbeta) < 1e-5)
            {
                B = 0;
            }
            else
            {
                B = Math.Asin(x / cosbeta);
            }


            if (gama > AngleHelper.PiHalf)
            {
                if (C < AngleHelper.Pi)
                {
                    B = AngleHelper.Pi - B;
                }
                else
                {
                    B = -(AngleHelper.Pi - B);
                }
            }

            if (B > AngleHelper.Pi)
            {
                B = B - 2 * AngleHelper.Pi;
            }
        }


        #region XML methods

        /// <summary>
        /// Registers how XML reading builds this assembly's types, keyed by Type.ToString(). Files
        /// of version below 32 also get an activator under a ResourceValue type name in this
        /// assembly's namespace.
        /// </summary>
        public static void AddXMLActivators(Int32 version,
			IDictionary<String, IObjectActivator> activators, IDictionary<String, IXmlParser> parsers)
		{
			if (version < 32)
				activators["LorsaRa.Products.Electrical.ResourceValue`1[System.String]"] = new ResourceValue<String>.Activator();

			XMLHelper.AddEnumParser<Components.Actuator.Specification.ControlMode>(parsers);

			activators[typeof(Luminaire).ToString()] = new Luminaire.Activator();
			activators[typeof(Lamp).ToString()] = new Lamp.Activator();
			activators[typeof(LuminousCharacteristic).ToString()] = new LuminousCharacteristic.Activator();
			activators[typeof(LuminousCharacteristic.CPlane).ToString()] = new LuminousCharacteristic.CPlane.Activator();
			activators[typeof(LuminousCharacteristic.CPlanesList).ToString()] = new LuminousCharacteristic.CPlanesList.Activator();
			activators[typeof(LuminaireDriverItem).ToString()] = new LuminaireDriverItem.Activator();
			XMLHelper.AddNotifyChangeListActivator<LuminaireDriverItem>(activators);
			XMLHelper.AddDictionaryActivator<Lamp, int>(activators);
			XMLHelper.AddEnumParser<LuminousCharacteristic.Symetries>(parsers);

			XMLHelper.AddListActivator<LuminousCharacteristic.CPlane>(activators);
			// Lists and arrays of CPlane.Item are read as binary blocks of 16 bytes per item: the
			// angle double at the offset and the intensity double 8 bytes after it, the layout
			// AddXMLSerializators writes.
			XMLHelper.AddBinaryListActivator<LuminousCharacteristic.CPlane.Item>(activators, (buffer, index) =>
					new LuminousCharacteristic.CPlane.Item(BitConverter.ToDouble(buffer, index), BitConverter.ToDouble(buffer, index + 8)), 16);
			XMLHelper.AddBinaryArrayActivator<LuminousCharacteristic.CPlane.Item>(activators, (buffer, index) =>
					new LuminousCharacteristic.CPlane.Item(BitConverter.ToDouble(buffer, index), BitConverter.ToDouble(buffer, index + 8)), 16);

			XMLHelper.AddNotifyChangeListActivator<ItemQuantityWritable<Lamp, int>>(activators);
			activators[typeof(ItemQuantityWritable<Lamp, int>).ToString()] = new ItemQuantityWritable<Lamp, int>.Activator();
			// Items written as elements are parsed from their Angle and Intensity attributes using
			// the reader's culture.
			parsers[typeof(LuminousCharacteristic.CPlane.Item).ToString()] = new DelegateXmlParser((r, xmlReader) =>
			{
				Double angle = XMLHelper.ParseDouble(xmlReader.GetAttribute("Angle"), r.Culture);
				Double intensity = XMLHelper.ParseDouble(xmlReader.GetAttribute("Intensity"), r.Culture);
				return new LuminousCharacteristic.CPlane.Item(angle, intensity);
			});

			XMLHelper.AddEnumParser<LDTLuminaireType>(parsers);
		}

		/// <summary>
		/// The writing counterpart of AddXMLActivators; its binary item layout and enum text forms
		/// must match the activators and parsers registered there.
		/// </summary>
		public static void AddXMLSerializators(IWriter writer)
		{
			// The same 16-byte layout: angle at the offset, intensity at the offset plus 8.
			XMLHelper.AddBinaryArraySerializator<LuminousCharacteristic.CPlane.Item>(writer, (item, buffer, offset) =>
			{
				FastBitConverter.GetBytes(item.Angle, buffer, offset);
				FastBitConverter.GetBytes(item.Intensity, buffer, offset + 8);
			}, 16);
			XMLHelper.AddKeyValuePairSerializator<Double, LuminousCharacteristic.CPlane>(writer);
			// ControlMode is written as its ToString text, the form read by the enum parser
			// registered on the reading side.
			writer.XmlWriters[typeof(Components.Actuator.Specification.ControlMode)] = XMLHelper.ToStringWriter;
			XMLHelper.AddEnumXmlWriter<LuminousCharacteristic.Symetries>(writer);

			XMLHelper.AddEnumXmlWriter<LDTLuminaireType>(writer);
		}

		#endregion

		/// <summary>
		/// Lambert distribution: intensity falls off with cos(gamma) from the given maximum.
		/// </summary>
		public static LuminousCharacteristic CreateSymetryLambertCharacteristic(
			Double maxLuminous = 318.5)
		{
			return CreateSymetryCosCharacteristic(maxLuminous, 1.0);
		}

		public static LuminousCharacteristic CreateSymetryDoubleCosCharacteristic(
			Double maxLuminous = 476.8)
		{
			return CreateSymetryCosCharacteristic(maxLuminous, 2.0);
		}

		/// <summary>
		/// Builds one plane at C = 0 for a rotational characteristic, sampling gamma in 5-degree
		/// steps while it stays below pi/2, with intensity maxLuminous * cos(gamma)^pow. At 60
		/// degrees a power of 1 gives half the maximum, and a power of 2 gives a quarter.
		/// </summary>
		public static LuminousCharacteristic CreateSymetryCosCharacteristic(
			Double maxLuminous, Double pow)
		{
			LuminousCharacteristic result = new LuminousCharacteristic(
				LuminousCharacteristic.Symetries.Rotationally);

			result.LuminousIntensities = new LuminousCharacteristic.CPlanesList();


			Double step = AngleHelper.DegreeToRadian(5.0);
			Double angle = 0;

			List<LuminousCharacteristic.CPlane.Item> items =
				new List<LuminousCharacteristic.CPlane.Item>();

			while (angle < (Math.PI / 2.0))
			{
				Double intensity = maxLuminous * Math.Pow(Math.Cos(angle), pow);
				items.Add(new LuminousCharacteristic.CPlane.Item(angle, intensity));
				angle += step;
			}

			result.LuminousIntensities.Add(new LuminousCharacteristic.CPlane(
				0.0, items.ToArray()));

			return result;
		}

		/// <summary>
		/// Fixed rotational profile of six points from 0 to 100 degrees, scaled by maxLuminous: it
		/// peaks at 1.2 times the maximum at 60 degrees and drops to 0.1 times at 100.
		/// </summary>
		public static LuminousCharacteristic CreateSymetrySpecialCharacteristic(
			double maxLuminous)
		{
			LuminousCharacteristic result = new LuminousCharacteristic(
				LuminousCharacteristic.Symetries.Rotationally);

			result.LuminousIntensities = new LuminousCharacteristic.CPlanesList();

			List<LuminousCharacteristic.CPlane.Item> items =
				new List<LuminousCharacteristic.CPlane.Item>();

			items.Add(new LuminousCharacteristic.CPlane.Item(0.0, maxLuminous));
			items.Add(new LuminousCharacteristic.CPlane.Item(AngleHelper.DegreeToRadian(30.0), maxLuminous * 1.1));
			items.Add(new LuminousCharacteristic.CPlane.Item(AngleHelper.DegreeToRadian(60.0), maxLuminous * 1.2));
			items.Add(new LuminousCharacteristic.CPlane.Item(AngleHelper.DegreeToRadian(80.0), maxLuminous * 0.8));
			items.Add(new LuminousCharacteristic.CPlane.Item(AngleHelper.DegreeToRadian(90.0), maxLuminous * 0.6));
			items.Add(new LuminousCharacteristic.CPlane.Item(AngleHelper.DegreeToRadian(100.0), maxLuminous * 0.1));

			result.LuminousIntensities.Add(new LuminousCharacteristic.CPlane(0, items.ToArray()));

			return result;
		}
        #endregion

		#endregion
	}

	#endregion

}
