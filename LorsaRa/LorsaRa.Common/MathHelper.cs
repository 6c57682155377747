namespace LorsaRa.Common
{
	/// <summary>
	/// Constants of angles, in radians.
	/// </summary>
	public static class MathHelper
	{
		public const double PI = System.Math.PI;
		public const double PIBy2 = System.Math.PI / 2.0;
		public const double PIHalf = System.Math.PI / 2.0;
		public const double PiOver2 = System.Math.PI / 2.0;
	}
}
