using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;

namespace LorsaRa.Math.LinearAlgebra
{
	/// <summary>
	/// A vector (or point) in three dimensions. The model's axes: X1 east, X2 up, X3 south.
	/// </summary>
	[Serializable]
	public struct Vector3 : IVector<Vector3, double>
	{
		public double X1;
		public double X2;
		public double X3;

		public static readonly Vector3 Zero = new Vector3(0.0, 0.0, 0.0);
		public static readonly Vector3 One = new Vector3(1.0, 1.0, 1.0);
		public static readonly Vector3 E1 = new Vector3(1.0, 0.0, 0.0);
		public static readonly Vector3 E2 = new Vector3(0.0, 1.0, 0.0);
		public static readonly Vector3 E3 = new Vector3(0.0, 0.0, 1.0);
		public static readonly Vector3 E1Negated = new Vector3(-1.0, 0.0, 0.0);
		public static readonly Vector3 E2Negated = new Vector3(0.0, -1.0, 0.0);
		public static readonly Vector3 E3Negated = new Vector3(0.0, 0.0, -1.0);
		public static readonly Vector3 NaN = new Vector3(double.NaN, double.NaN, double.NaN);

		public Vector3(double x1, double x2, double x3)
		{
			X1 = x1;
			X2 = x2;
			X3 = x3;
		}

		/// <summary>
		/// A vector with all three components equal to <paramref name="value"/>.
		/// </summary>
		public Vector3(double value)
			: this(value, value, value)
		{
		}

		public Vector3(Vector2 x12, double x3)
			: this(x12.X1, x12.X2, x3)
		{
		}

		#region properties

		public Vector2 X12
		{
			get { return new Vector2(X1, X2); }
		}

		public double Norm
		{
			get { return System.Math.Sqrt(X1 * X1 + X2 * X2 + X3 * X3); }
		}

		public double NormSquared
		{
			get { return X1 * X1 + X2 * X2 + X3 * X3; }
		}

		public bool IsZero
		{
			get { return X1 == 0.0 && X2 == 0.0 && X3 == 0.0; }
		}

		/// <summary>
		/// The vector of unit length in the same direction; the zero vector stays zero.
		/// </summary>
		public Vector3 Normalized
		{
			get
			{
				var v = this;
				v.Normalize();
				return v;
			}
		}

		public Vector3 Negated
		{
			get { return new Vector3(-X1, -X2, -X3); }
		}

		/// <summary>
		/// A unit vector perpendicular to this one.
		/// </summary>
		public Vector3 Perpendicular
		{
			get
			{
				// Cross with the axis least aligned with the vector, so the result never degenerates.
				double a1 = System.Math.Abs(X1), a2 = System.Math.Abs(X2), a3 = System.Math.Abs(X3);
				Vector3 axis = a1 <= a2 && a1 <= a3 ? E1 : (a2 <= a3 ? E2 : E3);
				return CrossProduct(axis).Normalized;
			}
		}

		public double MaxComponent
		{
			get { return System.Math.Max(X1, System.Math.Max(X2, X3)); }
		}

		public double AbsMaxComponent
		{
			get { return System.Math.Max(System.Math.Abs(X1), System.Math.Max(System.Math.Abs(X2), System.Math.Abs(X3))); }
		}

		/// <summary>
		/// The index of the component with the least absolute value that is not zero; -1 for the
		/// zero vector.
		/// </summary>
		public int AbsMinNonZeroComponentIndex
		{
			get
			{
				int index = -1;
				double min = double.MaxValue;
				for (int i = 0; i < 3; i++)
				{
					double a = System.Math.Abs(this[i]);
					if (a != 0.0 && a < min)
					{
						min = a;
						index = i;
					}
				}
				return index;
			}
		}

		public double this[int index]
		{
			get
			{
				switch (index)
				{
					case 0: return X1;
					case 1: return X2;
					case 2: return X3;
					default: throw new ArgumentOutOfRangeException(nameof(index));
				}
			}
			set
			{
				switch (index)
				{
					case 0: X1 = value; break;
					case 1: X2 = value; break;
					case 2: X3 = value; break;
					default: throw new ArgumentOutOfRangeException(nameof(index));
				}
			}
		}

		#endregion

		#region methods

		public double DotProduct(Vector3 other)
		{
			return X1 * other.X1 + X2 * other.X2 + X3 * other.X3;
		}

		/// <summary>
		/// The right-handed cross product: E1 x E2 = E3.
		/// </summary>
		public Vector3 CrossProduct(Vector3 other)
		{
			return new Vector3(
				X2 * other.X3 - X3 * other.X2,
				X3 * other.X1 - X1 * other.X3,
				X1 * other.X2 - X2 * other.X1);
		}

		public double Distance(Vector3 other)
		{
			return System.Math.Sqrt(DistanceSquared(other));
		}

		public double DistanceSquared(Vector3 other)
		{
			double d1 = X1 - other.X1, d2 = X2 - other.X2, d3 = X3 - other.X3;
			return d1 * d1 + d2 * d2 + d3 * d3;
		}

		/// <summary>
		/// The angle to <paramref name="other"/> in radians, 0 to π.
		/// </summary>
		public double Angle(Vector3 other)
		{
			double n = System.Math.Sqrt(NormSquared * other.NormSquared);
			if (n == 0.0)
			{
				return 0.0;
			}
			return AngleFromCosine(DotProduct(other) / n);
		}

		/// <summary>
		/// The angle to <paramref name="other"/> in radians, both vectors being of unit length.
		/// </summary>
		public double AngleNormalized(Vector3 other)
		{
			return AngleFromCosine(DotProduct(other));
		}

		internal static double AngleFromCosine(double cosine)
		{
			return System.Math.Acos(System.Math.Clamp(cosine, -1.0, 1.0));
		}

		public void Normalize()
		{
			double norm = Norm;
			if (norm != 0.0)
			{
				X1 /= norm;
				X2 /= norm;
				X3 /= norm;
			}
		}

		public void Negate()
		{
			X1 = -X1;
			X2 = -X2;
			X3 = -X3;
		}

		public void Plus(Vector3 other)
		{
			X1 += other.X1;
			X2 += other.X2;
			X3 += other.X3;
		}

		public void Product(double factor)
		{
			X1 *= factor;
			X2 *= factor;
			X3 *= factor;
		}

		/// <summary>
		/// Sets each component of <paramref name="target"/> to the smaller of it and the one of <paramref name="other"/>.
		/// </summary>
		public static void Min(ref Vector3 target, Vector3 other)
		{
			target = new Vector3(System.Math.Min(target.X1, other.X1), System.Math.Min(target.X2, other.X2), System.Math.Min(target.X3, other.X3));
		}

		/// <summary>
		/// Sets each component of <paramref name="target"/> to the larger of it and the one of <paramref name="other"/>.
		/// </summary>
		public static void Max(ref Vector3 target, Vector3 other)
		{
			target = new Vector3(System.Math.Max(target.X1, other.X1), System.Math.Max(target.X2, other.X2), System.Math.Max(target.X3, other.X3));
		}

		/// <summary>
		/// Multiplies each component by the one of <paramref name="factors"/>.
		/// </summary>
		public void Product(Vector3 factors)
		{
			X1 *= factors.X1;
			X2 *= factors.X2;
			X3 *= factors.X3;
		}

		/// <summary>
		/// Replaces each component by its absolute value.
		/// </summary>
		public void Abs()
		{
			X1 = System.Math.Abs(X1);
			X2 = System.Math.Abs(X2);
			X3 = System.Math.Abs(X3);
		}

		public void DivideBy(double divisor)
		{
			X1 /= divisor;
			X2 /= divisor;
			X3 /= divisor;
		}

		public double SumComponent()
		{
			return X1 + X2 + X3;
		}

		public bool IsNaN()
		{
			return double.IsNaN(X1) || double.IsNaN(X2) || double.IsNaN(X3);
		}

		/// <summary>
		/// True when exactly one component is not zero: the vector lies along one of the axes.
		/// </summary>
		public bool IsAxisAligned()
		{
			int nonZero = (X1 != 0.0 ? 1 : 0) + (X2 != 0.0 ? 1 : 0) + (X3 != 0.0 ? 1 : 0);
			return nonZero == 1;
		}

		public bool VectorEqual(Vector3 other, double tolerance = Helper.DefaultTolerance)
		{
			return System.Math.Abs(X1 - other.X1) <= tolerance && System.Math.Abs(X2 - other.X2) <= tolerance && System.Math.Abs(X3 - other.X3) <= tolerance;
		}

		/// <summary>
		/// Writes the three components as 32-bit floats into <paramref name="buffer"/> from the byte
		/// <paramref name="offset"/>.
		/// </summary>
		public void GetBytesAsFloats(byte[] buffer, int offset)
		{
			BitConverter.TryWriteBytes(new Span<byte>(buffer, offset, sizeof(float)), (float)X1);
			BitConverter.TryWriteBytes(new Span<byte>(buffer, offset + sizeof(float), sizeof(float)), (float)X2);
			BitConverter.TryWriteBytes(new Span<byte>(buffer, offset + 2 * sizeof(float), sizeof(float)), (float)X3);
		}

		/// <summary>
		/// Writes the three components as 64-bit floats, little endian, into <paramref name="buffer"/>
		/// from the byte <paramref name="offset"/> (24 bytes).
		/// </summary>
		public void GetBytes(byte[] buffer, int offset)
		{
			BinaryPrimitives.WriteDoubleLittleEndian(buffer.AsSpan(offset), X1);
			BinaryPrimitives.WriteDoubleLittleEndian(buffer.AsSpan(offset + 8), X2);
			BinaryPrimitives.WriteDoubleLittleEndian(buffer.AsSpan(offset + 16), X3);
		}

		/// <summary>
		/// Appends the 24 bytes of <see cref="GetBytes"/> to <paramref name="bytes"/>.
		/// </summary>
		public void AddBytes(List<byte> bytes)
		{
			var buffer = new byte[24];
			GetBytes(buffer, 0);
			bytes.AddRange(buffer);
		}

		public bool Equals(Vector3 other)
		{
			return X1 == other.X1 && X2 == other.X2 && X3 == other.X3;
		}

		public override bool Equals(object obj)
		{
			return obj is Vector3 v && Equals(v);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(X1, X2, X3);
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", X1, X2, X3);
		}

		#endregion

		#region operators

		public static Vector3 operator +(Vector3 a, Vector3 b)
		{
			return new Vector3(a.X1 + b.X1, a.X2 + b.X2, a.X3 + b.X3);
		}

		public static Vector3 operator -(Vector3 a, Vector3 b)
		{
			return new Vector3(a.X1 - b.X1, a.X2 - b.X2, a.X3 - b.X3);
		}

		public static Vector3 operator -(Vector3 a)
		{
			return new Vector3(-a.X1, -a.X2, -a.X3);
		}

		public static Vector3 operator *(Vector3 a, double f)
		{
			return new Vector3(a.X1 * f, a.X2 * f, a.X3 * f);
		}

		public static Vector3 operator *(double f, Vector3 a)
		{
			return new Vector3(a.X1 * f, a.X2 * f, a.X3 * f);
		}

		public static Vector3 operator /(Vector3 a, double f)
		{
			return new Vector3(a.X1 / f, a.X2 / f, a.X3 / f);
		}

		public static bool operator ==(Vector3 a, Vector3 b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(Vector3 a, Vector3 b)
		{
			return !a.Equals(b);
		}

		public static implicit operator Vector3(Vector3F v)
		{
			return new Vector3(v.X1, v.X2, v.X3);
		}

		#endregion
	}
}
