/*
 * Holds fixed refractive indices for common media, relative to vacuum at exactly 1.
 */
namespace LorsaRa.Lighting.Materials
{
	public static class RefractiveIndexes
	{
		public const double Vacuum = 1;
		/// <summary>
		/// Glass sits at the midpoint of GlassMin and GlassMax.
		/// </summary>
		public const double Glass = 1.7; //1.5 - 1.9
		public const double GlassMin = 1.5;
		public const double GlassMax = 1.9;
		public const double Diamond = 2.42;
		public const double Water = 1.33;
		public const double Ice = 1.31;
		public const double Air = 1.00026;
	}
}
