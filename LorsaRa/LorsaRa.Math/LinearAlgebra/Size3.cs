/*
 * Holds a three-dimensional size as three independent doubles, with exact component-wise equality,
 * a hash matching it, invariant-culture text and uniform scaling; no member checks signs, so
 * negative components pass through unchanged.
 */
using System;
using System.Globalization;

namespace LorsaRa.Math.LinearAlgebra
{
	/// <summary>
	/// A width (along X1), a height (X2) and a depth (X3), or their halves.
	/// </summary>
	[Serializable]
	public struct Size3 : IEquatable<Size3>
	{
		public static readonly Size3 Zero = new Size3(0.0, 0.0, 0.0);

		public Size3(double width, double height, double depth)
		{
			Width = width;
			Height = height;
			Depth = depth;
		}

		/// <summary>
		/// A cube's size.
		/// </summary>
		public Size3(double size)
			: this(size, size, size)
		{
		}

		public double Width { get; set; }

		public double Height { get; set; }

		public double Depth { get; set; }

		public bool Equals(Size3 other)
		{
			// Compares exactly, with no tolerance, so 1.0 and 1.0000001 count as different.
			return Width == other.Width && Height == other.Height && Depth == other.Depth;
		}

		public override bool Equals(object obj)
		{
			return obj is Size3 s && Equals(s);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(Width, Height, Depth);
		}

		public override string ToString()
		{
			// The invariant culture keeps the decimal point fixed, so a size of 1.5, 2, 3 reads
			// "1.5 x 2 x 3" in any locale.
			return string.Format(CultureInfo.InvariantCulture, "{0} x {1} x {2}", Width, Height, Depth);
		}

		public static Size3 operator *(Size3 a, double factor)
		{
			return new Size3(a.Width * factor, a.Height * factor, a.Depth * factor);
		}

		public static Size3 operator /(Size3 a, double divisor)
		{
			// Division follows double rules, so (1, 0, -1) / 0 gives (∞, NaN, -∞) rather than an
			// exception.
			return new Size3(a.Width / divisor, a.Height / divisor, a.Depth / divisor);
		}
	}
}
