namespace LorsaRa.Math
{
	public static class Constants
	{
		public const double PiHalf = System.Math.PI / 2.0;
		public const double DegToRad = System.Math.PI / 180.0;
		public const double RadToDeg = 180.0 / System.Math.PI;

		/// <summary>
		/// Metres per unit of length in the metric system.
		/// </summary>
		public const double MetricSystemFactor = 1.0;
	}
}
