/*
 * Opaque sRGB colours kept under fixed names, so code can use them without writing their
 * components; each is built with the constructor's default alpha of 255.
 */
namespace LorsaRa.Common.Colors
{
	/// <summary>
	/// Named colours.
	/// </summary>
	public static class Colors
	{
		public static readonly ColorSRGB Black = new ColorSRGB(0, 0, 0);
		public static readonly ColorSRGB White = new ColorSRGB(255, 255, 255);
		/// <summary>
		/// The 128 is gamma encoded: ToScRGB turns it into a linear value of about 0.216, not 0.5.
		/// </summary>
		public static readonly ColorSRGB Gray = new ColorSRGB(128, 128, 128);
		public static readonly ColorSRGB LightGray = new ColorSRGB(211, 211, 211);
		public static readonly ColorSRGB DarkGray = new ColorSRGB(169, 169, 169);
		public static readonly ColorSRGB Red = new ColorSRGB(255, 0, 0);
		public static readonly ColorSRGB Green = new ColorSRGB(0, 128, 0);
		public static readonly ColorSRGB Blue = new ColorSRGB(0, 0, 255);
		public static readonly ColorSRGB MediumBlue = new ColorSRGB(0, 0, 205);
		public static readonly ColorSRGB Yellow = new ColorSRGB(255, 255, 0);
		public static readonly ColorSRGB LightYellow = new ColorSRGB(255, 255, 224);
	}
}
