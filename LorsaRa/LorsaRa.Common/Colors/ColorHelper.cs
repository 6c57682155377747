namespace LorsaRa.Common.Colors
{
	public static class ColorHelper
	{
		/// <summary>
		/// The colour <paramref name="color"/> in the scRGB space; black for null.
		/// </summary>
		public static ColorScRGB ToScRGB(IColor color) => color?.ToScRGB() ?? default;

		/// <summary>
		/// Black on a light colour, white on a dark one, by the relative luminance of <paramref name="color"/>.
		/// </summary>
		public static ColorScRGB GetContrastColor(ColorScRGB color)
		{
			double luminance = 0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B;
			return luminance > 0.5 ? new ColorScRGB(0, 0, 0) : new ColorScRGB(1, 1, 1);
		}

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
