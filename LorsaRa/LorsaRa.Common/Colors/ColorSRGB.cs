using System;
using System.Globalization;

namespace LorsaRa.Common.Colors
{
	/// <summary>
	/// A colour of the sRGB space with 8 bits a component and opacity (alpha).
	/// </summary>
	public struct ColorSRGB : IColor, IEquatable<ColorSRGB>
	{
		public ColorSRGB(byte r, byte g, byte b, byte a = 255)
		{
			R = r;
			G = g;
			B = b;
			A = a;
		}

		public byte R { get; }

		public byte G { get; }

		public byte B { get; }

		public byte A { get; }

		public ColorScRGB ToScRGB() => new ColorScRGB(ToLinear(R), ToLinear(G), ToLinear(B));

		/// <summary>
		/// The linear value of a gamma encoded sRGB component.
		/// </summary>
		internal static float ToLinear(byte component)
		{
			double c = component / 255.0;
			return (float)(c <= 0.04045 ? c / 12.92 : System.Math.Pow((c + 0.055) / 1.055, 2.4));
		}

		public bool Equals(ColorSRGB other) => R == other.R && G == other.G && B == other.B && A == other.A;

		public override bool Equals(object obj) => obj is ColorSRGB other && Equals(other);

		public override int GetHashCode() => (A << 24) | (R << 16) | (G << 8) | B;

		/// <summary>
		/// The colour as #AARRGGBB.
		/// </summary>
		public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";

		/// <summary>
		/// Reads a colour written as #AARRGGBB or #RRGGBB.
		/// </summary>
		public static ColorSRGB Parse(string text)
		{
			ValidationHelper.ValidateNonNullArgument(text, nameof(text));
			string hex = text.Trim().TrimStart('#');
			if (hex.Length != 6 && hex.Length != 8)
			{
				throw new FormatException($"'{text}' is not a colour written as #AARRGGBB or #RRGGBB.");
			}
			uint value = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			byte a = hex.Length == 8 ? (byte)(value >> 24) : (byte)255;
			return new ColorSRGB((byte)(value >> 16), (byte)(value >> 8), (byte)value, a);
		}
	}
}
