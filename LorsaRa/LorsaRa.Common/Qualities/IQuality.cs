using LorsaRa.Common.Collections;

namespace LorsaRa.Common.Qualities
{
	/// <summary>
	/// A unit of measure of a quantity, such as the meter of the length. The quantity is the
	/// <see cref="Context"/>; values convert only between qualities of one context.
	/// </summary>
	public interface IQuality
	{
		/// <summary>
		/// The quantity measured, such as <see cref="Quantities.Length"/>.
		/// </summary>
		MultiCultureContext<string> Context { get; }

		/// <summary>
		/// The symbol of the unit, such as "m" or "cd/m2".
		/// </summary>
		string Shortcut { get; }
	}

	/// <summary>
	/// A unit of measure whose values are of type T.
	/// </summary>
	public interface IQuality<T> : IQuality
	{
		/// <summary>
		/// The value given in this unit, expressed in the coherent SI unit of the quantity.
		/// </summary>
		T ToCoherent(T value);

		/// <summary>
		/// The value given in the coherent SI unit of the quantity, expressed in this unit.
		/// </summary>
		T FromCoherent(T value);
	}
}
