/*
 * Defines the SI prefixes and the SI units used for conversion. Prefixes are contexts carrying a
 * multiplier and a symbol. Base and Derived create Quality<double> objects through Helper.Linear,
 * and each new quality registers itself under its context id and shortcut, so Quality<double>.Find
 * can return these same objects for values read back.
 */
using LorsaRa.Common.Collections;

namespace LorsaRa.Common.Qualities.SI
{
	/// <summary>
	/// The SI prefixes that multiply a unit.
	/// </summary>
	public static class Prefixes
	{
		/// <summary>
		/// Value is the factor the prefix multiplies by: 1e3 for kilo, 1e-3 for milli.
		/// </summary>
		public static readonly MultiCultureValueContext<double> Kilo = new MultiCultureValueContext<double>(nameof(Kilo), new InvariantValue<string>("kilo"), 1e3, "k");
		/// <summary>
		/// The symbol "m" is the same as the meter's, but a prefix is not a Quality, so it never
		/// enters the known-quality keys.
		/// </summary>
		public static readonly MultiCultureValueContext<double> Milli = new MultiCultureValueContext<double>(nameof(Milli), new InvariantValue<string>("milli"), 1e-3, "m");
		public static readonly MultiCultureValueContext<double> Micro = new MultiCultureValueContext<double>(nameof(Micro), new InvariantValue<string>("micro"), 1e-6, "µ");
	}

	/// <summary>
	/// The SI base units (and the gram, the kilogram without its prefix).
	/// </summary>
	public static class Base
	{
		public static readonly Quality<double> Meter = Helper.Linear(Quantities.Length, "m", 1);
		public static readonly Quality<double> Second = Helper.Linear(Quantities.Time, "s", 1);
		public static readonly Quality<double> Kilogram = Helper.Linear(Quantities.Mass, "kg", 1);
		/// <summary>
		/// The gram shares the Mass context with the kilogram, so the two convert into each other;
		/// its key "Mass|g" stays apart from "Mass|kg", and 1e-3 is its size in kilograms.
		/// </summary>
		public static readonly Quality<double> Gram = Helper.Linear(Quantities.Mass, "g", 1e-3);
		public static readonly Quality<double> Ampere = Helper.Linear(Quantities.ElectricCurrent, "A", 1);
		public static readonly Quality<double> Kelvin = Helper.Linear(Quantities.Temperature, "K", 1);
	}

	/// <summary>
	/// The SI derived units.
	/// </summary>
	public static class Derived
	{
		public static readonly Quality<double> Radian = Helper.Linear(Quantities.PlaneAngle, "rad", 1);
		public static readonly Quality<double> SquareMeter = Helper.Linear(Quantities.Area, "m2", 1);
		public static readonly Quality<double> Lux = Helper.Linear(Quantities.Illuminance, "lx", 1);
		public static readonly Quality<double> CandelaPerSquareMeter = Helper.Linear(Quantities.Luminance, "cd/m2", 1);
		public static readonly Quality<double> Lumen = Helper.Linear(Quantities.LuminousFlux, "lm", 1);
		public static readonly Quality<double> Watt = Helper.Linear(Quantities.Power, "W", 1);
		public static readonly Quality<double> Volt = Helper.Linear(Quantities.Voltage, "V", 1);
		public static readonly Quality<double> Hertz = Helper.Linear(Quantities.Frequency, "Hz", 1);

		/// <summary>
		/// A ratio given in percent.
		/// </summary>
		public static readonly Quality<double> Effectivity = Helper.Linear(Quantities.Ratio, "%", 1);
	}
}
