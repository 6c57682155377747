namespace LorsaRa.Math
{
	/// <summary>
	/// Angle units and the normalization of angles (radians).
	/// </summary>
	public static class AngleHelper
	{
		public const double Pi = System.Math.PI;
		public const double PI = System.Math.PI;
		public const double PiHalf = System.Math.PI / 2.0;
		public const double PIHalf = System.Math.PI / 2.0;

		public static double DegreeToRadian(this double degrees)
		{
			return degrees * Constants.DegToRad;
		}

		public static double RadianToDegree(this double radians)
		{
			return radians * Constants.RadToDeg;
		}

		/// <summary>
		/// The same angle in [0, 2π).
		/// </summary>
		public static double Normalize(this double angle)
		{
			double result = angle % (2.0 * System.Math.PI);
			if (result < 0.0)
			{
				result += 2.0 * System.Math.PI;
			}
			return result >= 2.0 * System.Math.PI ? 0.0 : result;
		}

		/// <summary>
		/// The same angle in (-π, π].
		/// </summary>
		public static double NormalizeToPi(this double angle)
		{
			double result = Normalize(angle);
			return result > System.Math.PI ? result - 2.0 * System.Math.PI : result;
		}

		/// <summary>
		/// The sine of an angle given by its cosine: positive for an angle from 0 to π, else negative.
		/// </summary>
		public static double SinFromCos(double cos, bool positive = true)
		{
			double sin = System.Math.Sqrt(System.Math.Max(0.0, 1.0 - cos * cos));
			return positive ? sin : -sin;
		}
	}
}
