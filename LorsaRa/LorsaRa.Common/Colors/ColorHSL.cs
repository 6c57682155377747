using System;

namespace LorsaRa.Common.Colors
{
	/// <summary>
	/// A colour given by hue (0 to 360 degrees), saturation and lightness (0 to 1), computed from
	/// the components of a <see cref="Colors.ColorScRGB"/>.
	/// </summary>
	public class ColorHSL
	{
		public ColorHSL(ColorScRGB color)
		{
			double r = color.R, g = color.G, b = color.B;
			double max = System.Math.Max(r, System.Math.Max(g, b));
			double min = System.Math.Min(r, System.Math.Min(g, b));
			double delta = max - min;

			L = (max + min) / 2;
			if (delta == 0)
			{
				H = 0;
				S = 0;
				return;
			}

			S = delta / (1 - System.Math.Abs(2 * L - 1));
			if (max == r)
			{
				H = 60 * (((g - b) / delta + 6) % 6);
			}
			else if (max == g)
			{
				H = 60 * ((b - r) / delta + 2);
			}
			else
			{
				H = 60 * ((r - g) / delta + 4);
			}
		}

		public double H { get; set; }

		public double S { get; set; }

		public double L { get; set; }

		/// <summary>
		/// The colour of these hue, saturation and lightness.
		/// </summary>
		public ColorScRGB ColorScRGB
		{
			get
			{
				double c = (1 - System.Math.Abs(2 * L - 1)) * S;
				double x = c * (1 - System.Math.Abs(H / 60 % 2 - 1));
				double m = L - c / 2;
				double r, g, b;
				switch ((int)(H / 60) % 6)
				{
					case 0: r = c; g = x; b = 0; break;
					case 1: r = x; g = c; b = 0; break;
					case 2: r = 0; g = c; b = x; break;
					case 3: r = 0; g = x; b = c; break;
					case 4: r = x; g = 0; b = c; break;
					default: r = c; g = 0; b = x; break;
				}
				return new ColorScRGB((float)(r + m), (float)(g + m), (float)(b + m));
			}
		}
	}
}
