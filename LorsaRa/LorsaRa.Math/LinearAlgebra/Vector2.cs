using System;
using System.Globalization;

namespace LorsaRa.Math.LinearAlgebra
{
	/// <summary>
	/// A vector (or point) in two dimensions.
	/// </summary>
	[Serializable]
	public struct Vector2 : IVector<Vector2, double>
	{
		public double X1;
		public double X2;

		public static readonly Vector2 Zero = new Vector2(0.0, 0.0);
		public static readonly Vector2 MaxValue = new Vector2(double.MaxValue, double.MaxValue);
		public static readonly Vector2 E1 = new Vector2(1.0, 0.0);
		public static readonly Vector2 E2 = new Vector2(0.0, 1.0);

		public Vector2(double x1, double x2)
		{
			X1 = x1;
			X2 = x2;
		}

		#region properties

		public double Norm
		{
			get { return System.Math.Sqrt(X1 * X1 + X2 * X2); }
		}

		public double NormSquared
		{
			get { return X1 * X1 + X2 * X2; }
		}

		public bool IsZero
		{
			get { return X1 == 0.0 && X2 == 0.0; }
		}

		public Vector2 Normalized
		{
			get
			{
				var v = this;
				v.Normalize();
				return v;
			}
		}

		public Vector2 Negated
		{
			get { return new Vector2(-X1, -X2); }
		}

		/// <summary>
		/// The vector turned a quarter turn counterclockwise: (x1, x2) gives (-x2, x1).
		/// </summary>
		public Vector2 Perpendicular
		{
			get { return new Vector2(-X2, X1); }
		}

		#endregion

		#region methods

		public double DotProduct(Vector2 other)
		{
			return X1 * other.X1 + X2 * other.X2;
		}

		/// <summary>
		/// The third component of the cross product of the two vectors extended by a zero X3.
		/// </summary>
		public double CrossProduct(Vector2 other)
		{
			return X1 * other.X2 - X2 * other.X1;
		}

		public double Distance(Vector2 other)
		{
			return System.Math.Sqrt(DistanceSquared(other));
		}

		public double DistanceSquared(Vector2 other)
		{
			double d1 = X1 - other.X1, d2 = X2 - other.X2;
			return d1 * d1 + d2 * d2;
		}

		/// <summary>
		/// The angle to <paramref name="other"/> in radians, 0 to π.
		/// </summary>
		public double Angle(Vector2 other)
		{
			double n = System.Math.Sqrt(NormSquared * other.NormSquared);
			return n == 0.0 ? 0.0 : Vector3.AngleFromCosine(DotProduct(other) / n);
		}

		public void Normalize()
		{
			double norm = Norm;
			if (norm != 0.0)
			{
				X1 /= norm;
				X2 /= norm;
			}
		}

		public void Negate()
		{
			X1 = -X1;
			X2 = -X2;
		}

		/// <summary>
		/// Replaces both components by their absolute values.
		/// </summary>
		public void Abs()
		{
			X1 = System.Math.Abs(X1);
			X2 = System.Math.Abs(X2);
		}

		public bool IsNaN()
		{
			return double.IsNaN(X1) || double.IsNaN(X2);
		}

		public bool VectorEqual(Vector2 other, double tolerance = Helper.DefaultTolerance)
		{
			return System.Math.Abs(X1 - other.X1) <= tolerance && System.Math.Abs(X2 - other.X2) <= tolerance;
		}

		/// <summary>
		/// Writes X1, X2 and a zero X3 as 32-bit floats into <paramref name="buffer"/> from the byte
		/// <paramref name="offset"/>.
		/// </summary>
		public void GetBytesAsFloatsWithZeroX3(byte[] buffer, int offset)
		{
			new Vector3(X1, X2, 0.0).GetBytesAsFloats(buffer, offset);
		}

		public bool Equals(Vector2 other)
		{
			return X1 == other.X1 && X2 == other.X2;
		}

		public override bool Equals(object obj)
		{
			return obj is Vector2 v && Equals(v);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(X1, X2);
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0} {1}", X1, X2);
		}

		#endregion

		#region operators

		public static Vector2 operator +(Vector2 a, Vector2 b)
		{
			return new Vector2(a.X1 + b.X1, a.X2 + b.X2);
		}

		public static Vector2 operator -(Vector2 a, Vector2 b)
		{
			return new Vector2(a.X1 - b.X1, a.X2 - b.X2);
		}

		public static Vector2 operator -(Vector2 a)
		{
			return new Vector2(-a.X1, -a.X2);
		}

		public static Vector2 operator *(Vector2 a, double f)
		{
			return new Vector2(a.X1 * f, a.X2 * f);
		}

		public static Vector2 operator *(double f, Vector2 a)
		{
			return new Vector2(a.X1 * f, a.X2 * f);
		}

		public static Vector2 operator /(Vector2 a, double f)
		{
			return new Vector2(a.X1 / f, a.X2 / f);
		}

		public static bool operator ==(Vector2 a, Vector2 b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(Vector2 a, Vector2 b)
		{
			return !a.Equals(b);
		}

		#endregion
	}
}
