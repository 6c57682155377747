using System;
using System.Globalization;

namespace LorsaRa.Math.LinearAlgebra
{
	/// <summary>
	/// A width and a height (or their halves, as the geometry's half sizes).
	/// </summary>
	[Serializable]
	public struct Size2 : IEquatable<Size2>
	{
		public static readonly Size2 Zero = new Size2(0.0, 0.0);
		public static readonly Size2 NaN = new Size2(double.NaN, double.NaN);

		public Size2(double width, double height)
		{
			Width = width;
			Height = height;
		}

		/// <summary>
		/// A square size.
		/// </summary>
		public Size2(double size)
			: this(size, size)
		{
		}

		/// <summary>
		/// The size with the components of <paramref name="size"/> as width and height.
		/// </summary>
		public Size2(Vector2 size)
			: this(size.X1, size.X2)
		{
		}

		public double Width { get; set; }

		public double Height { get; set; }

		public bool IsNaN
		{
			get { return double.IsNaN(Width) || double.IsNaN(Height); }
		}

		/// <summary>
		/// True when both width and height are greater than zero.
		/// </summary>
		public bool HasArea
		{
			get { return Width > 0.0 && Height > 0.0; }
		}

		public bool Equals(Size2 other)
		{
			return Width == other.Width && Height == other.Height;
		}

		public override bool Equals(object obj)
		{
			return obj is Size2 s && Equals(s);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(Width, Height);
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0} x {1}", Width, Height);
		}

		public static Size2 operator *(Size2 a, double factor)
		{
			return new Size2(a.Width * factor, a.Height * factor);
		}

		public static explicit operator Vector2(Size2 size)
		{
			return new Vector2(size.Width, size.Height);
		}

		public static Size2 operator /(Size2 a, double divisor)
		{
			return new Size2(a.Width / divisor, a.Height / divisor);
		}

		public static bool operator ==(Size2 a, Size2 b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(Size2 a, Size2 b)
		{
			return !a.Equals(b);
		}
	}
}
