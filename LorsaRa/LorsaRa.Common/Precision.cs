using System.Numerics;

namespace LorsaRa.Common
{
	/// <summary>
	/// Small values given as a part of a whole, in the number type asked for.
	/// </summary>
	public static class Precision
	{
		/// <summary>
		/// <paramref name="parts"/> of <paramref name="whole"/> (100 of 1000000: 0.0001) as <typeparamref name="T"/>.
		/// </summary>
		public static T Get<T>(int parts, int whole) where T : INumber<T>
		{
			return T.CreateChecked(parts) / T.CreateChecked(whole);
		}
	}
}
