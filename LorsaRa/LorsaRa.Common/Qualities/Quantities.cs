/*
 * One shared context object per quantity; a Quality<T> converts only among qualities of the same
 * context and is keyed, compared and saved by that context's Id.
 */
using LorsaRa.Common.Collections;

namespace LorsaRa.Common.Qualities
{
	/// <summary>
	/// The quantities that qualities measure; the context of each <see cref="IQuality"/>.
	/// </summary>
	public static class Quantities
	{
		/// <summary>
		/// Each id is the field name through nameof, so renaming a field changes the id that
		/// Quality.Serialize writes and that its Activator looks up, and qualities saved earlier
		/// are no longer found.
		/// </summary>
		public static readonly MultiCultureContext<string> Length = Create(nameof(Length));
		public static readonly MultiCultureContext<string> Mass = Create(nameof(Mass));
		public static readonly MultiCultureContext<string> Time = Create(nameof(Time));
		public static readonly MultiCultureContext<string> ElectricCurrent = Create(nameof(ElectricCurrent));
		public static readonly MultiCultureContext<string> Temperature = Create(nameof(Temperature));
		public static readonly MultiCultureContext<string> PlaneAngle = Create(nameof(PlaneAngle));
		public static readonly MultiCultureContext<string> Area = Create(nameof(Area));
		public static readonly MultiCultureContext<string> Illuminance = Create(nameof(Illuminance));
		public static readonly MultiCultureContext<string> Luminance = Create(nameof(Luminance));
		public static readonly MultiCultureContext<string> LuminousFlux = Create(nameof(LuminousFlux));
		public static readonly MultiCultureContext<string> Power = Create(nameof(Power));
		public static readonly MultiCultureContext<string> Voltage = Create(nameof(Voltage));
		public static readonly MultiCultureContext<string> Frequency = Create(nameof(Frequency));
		public static readonly MultiCultureContext<string> Ratio = Create(nameof(Ratio));

		/// <summary>
		/// The display name is the id itself, wrapped in an InvariantValue.
		/// </summary>
		static MultiCultureContext<string> Create(string id) => new MultiCultureContext<string>(id, new InvariantValue<string>(id));
	}
}
