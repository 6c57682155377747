using System;
using System.Globalization;

namespace LorsaRa.Common.Colors
{
	/// <summary>
	/// A colour of the linear scRGB space; the components are 0 to 1 within the sRGB gamut.
	/// </summary>
	public struct ColorScRGB : IColor, IEquatable<ColorScRGB>
	{
		public ColorScRGB(float r, float g, float b)
		{
			R = r;
			G = g;
			B = b;
		}

		public float R { get; }

		public float G { get; }

		public float B { get; }

		/// <summary>
		/// The colour in the sRGB space, opaque; components outside 0 to 1 are clipped.
		/// </summary>
		public ColorSRGB ColorSRGB => new ColorSRGB(ToGamma(R), ToGamma(G), ToGamma(B));

		public ColorScRGB ToScRGB() => this;

		static byte ToGamma(float component)
		{
			double c = System.Math.Clamp((double)component, 0.0, 1.0);
			c = c <= 0.0031308 ? c * 12.92 : 1.055 * System.Math.Pow(c, 1 / 2.4) - 0.055;
			return (byte)System.Math.Round(c * 255);
		}

		/// <summary>
		/// The colour with each component multiplied by <paramref name="factor"/>.
		/// </summary>
		public static ColorScRGB operator *(float factor, ColorScRGB color) => new ColorScRGB(factor * color.R, factor * color.G, factor * color.B);

		public bool Equals(ColorScRGB other) => R == other.R && G == other.G && B == other.B;

		public override bool Equals(object obj) => obj is ColorScRGB other && Equals(other);

		public override int GetHashCode() => HashCode.Combine(R, G, B);

		/// <summary>
		/// The colour as "sc#R,G,B".
		/// </summary>
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "sc#{0},{1},{2}", R, G, B);

		/// <summary>
		/// Reads a colour written as "sc#R,G,B".
		/// </summary>
		public static ColorScRGB Parse(string text)
		{
			ValidationHelper.ValidateNonNullArgument(text, nameof(text));
			string[] parts = text.Trim().Replace("sc#", string.Empty).Split(',');
			if (parts.Length != 3)
			{
				throw new FormatException($"'{text}' is not a colour written as sc#R,G,B.");
			}
			return new ColorScRGB(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture));
		}
	}
}
