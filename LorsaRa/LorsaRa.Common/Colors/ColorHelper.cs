namespace LorsaRa.Common.Colors
{
	public static class ColorHelper
	{
		/// <summary>
		/// The colour <paramref name="color"/> in the scRGB space; black for null.
		/// </summary>
		public static ColorScRGB ToScRGB(IColor color) => color?.ToScRGB() ?? default;

		/// <summary>
		/// Splits <paramref name="color"/> into its opacity (0 to 1) and its scRGB colour.
		/// </summary>
		public static void ToAScRGB(IColor color, out double alpha, out ColorScRGB scRGB)
		{
			switch (color)
			{
				case AColor aColor:
					ToAScRGB(aColor.Color, out double innerAlpha, out scRGB);
					alpha = aColor.Alpha * innerAlpha;
					break;
				case ColorSRGB sRGB:
					alpha = sRGB.A / 255.0;
					scRGB = sRGB.ToScRGB();
					break;
				default:
					alpha = 1;
					scRGB = ToScRGB(color);
					break;
			}
		}
	}
}
