namespace LorsaRa.Common
{
	public static partial class Helper
	{
		/// <summary>
		/// The greatest multiple of <paramref name="multiple"/> not above <paramref name="value"/>. The quotient
		/// is first rounded to <paramref name="digits"/> decimals, so that a value a rounding error below a
		/// multiple gives that multiple.
		/// </summary>
		public static double FloorToMultiple(this double value, double multiple, int digits = 15)
		{
			return System.Math.Floor(System.Math.Round(value / multiple, digits)) * multiple;
		}

		/// <summary>
		/// The least multiple of <paramref name="multiple"/> not below <paramref name="value"/>, the quotient
		/// rounded as in <see cref="FloorToMultiple"/>.
		/// </summary>
		public static double CeilingToMultiple(this double value, double multiple, int digits = 15)
		{
			return System.Math.Ceiling(System.Math.Round(value / multiple, digits)) * multiple;
		}
	}
}
