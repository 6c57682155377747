/*
 * Single-precision three-component vector. Its in-place methods (Normalize, Plus, Product,
 * AddProduct) change the struct itself, while the operators and properties such as Normalized
 * return new values. Conversion to Vector3 is implicit and lossless and is declared on Vector3.
 * Conversion back is explicit and rounds each component to float. Angle goes through Vector3, so
 * it is computed and returned in double.
 */
using System;
using System.Globalization;

namespace LorsaRa.Math.LinearAlgebra
{
	/// <summary>
	/// A vector in three dimensions with single-precision components, for the radiosity's hot loops
	/// (positions, normals, and RGB triples of illuminance and reflectance).
	/// </summary>
	[Serializable]
	public struct Vector3F : IVector<Vector3F, float>
	{
		/// <summary>
		/// These are public mutable fields that the in-place methods write directly. Calling such a
		/// method on a copy, such as a property's return value or a readonly field, changes only
		/// that copy.
		/// </summary>
		public float X1;
		public float X2;
		public float X3;

		public static readonly Vector3F Zero = new Vector3F(0f, 0f, 0f);
		public static readonly Vector3F One = new Vector3F(1f, 1f, 1f);
		public static readonly Vector3F E1 = new Vector3F(1f, 0f, 0f);
		public static readonly Vector3F E2 = new Vector3F(0f, 1f, 0f);
		public static readonly Vector3F E3 = new Vector3F(0f, 0f, 1f);
		public static readonly Vector3F E2Negated = new Vector3F(0f, -1f, 0f);

		public Vector3F(float x1, float x2, float x3)
		{
			X1 = x1;
			X2 = x2;
			X3 = x3;
		}

		/// <summary>
		/// A vector with all three components equal to <paramref name="value"/>.
		/// </summary>
		public Vector3F(float value)
			: this(value, value, value)
		{
		}

		#region properties

		public float Norm
		{
			// The norm is computed in float, so the squares overflow to infinity once a component
			// passes about 1.8e19, the square root of float.MaxValue. Vector3's double norm still
			// gives a finite result there.
			get { return MathF.Sqrt(X1 * X1 + X2 * X2 + X3 * X3); }
		}

		public float NormSquared
		{
			get { return X1 * X1 + X2 * X2 + X3 * X3; }
		}

		public bool IsZero
		{
			get { return X1 == 0f && X2 == 0f && X3 == 0f; }
		}

		/// <summary>
		/// Normalizes a copy. A zero vector comes back unchanged rather than as NaN, because
		/// Normalize skips the division when the norm is zero.
		/// </summary>
		public Vector3F Normalized
		{
			get
			{
				var v = this;
				v.Normalize();
				return v;
			}
		}

		public Vector3F Negated
		{
			get { return new Vector3F(-X1, -X2, -X3); }
		}

		/// <summary>
		/// Unlike Vector3's indexer, this one is read-only. Any index other than 0, 1 or 2 throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public float this[int index]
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
		}

		/// <summary>
		/// Both vectors are widened to Vector3 through its implicit conversion and measured there
		/// in double. The result is in radians from 0 to π, and 0 when either vector is zero.
		/// </summary>
		public double Angle(Vector3F other)
		{
			return ((Vector3)this).Angle(other);
		}

		#endregion

		#region methods

		public float DotProduct(Vector3F other)
		{
			return X1 * other.X1 + X2 * other.X2 + X3 * other.X3;
		}

		/// <summary>
		/// Gives the same sum as the overload above, but the argument is passed by reference, so
		/// the 12-byte struct is not copied at the call.
		/// </summary>
		public float DotProduct(ref Vector3F other)
		{
			return X1 * other.X1 + X2 * other.X2 + X3 * other.X3;
		}

		/// <summary>
		/// Uses the same right-handed formula as Vector3: E1 x E2 gives (0,0,1).
		/// </summary>
		public Vector3F CrossProduct(Vector3F other)
		{
			return new Vector3F(
				X2 * other.X3 - X3 * other.X2,
				X3 * other.X1 - X1 * other.X3,
				X1 * other.X2 - X2 * other.X1);
		}

		public float Distance(Vector3F other)
		{
			return MathF.Sqrt(DistanceSquared(other));
		}

		public float DistanceSquared(Vector3F other)
		{
			float d1 = X1 - other.X1, d2 = X2 - other.X2, d3 = X3 - other.X3;
			return d1 * d1 + d2 * d2 + d3 * d3;
		}

		/// <summary>
		/// Sets all three components to <paramref name="value"/>.
		/// </summary>
		public void Set(float value)
		{
			X1 = value;
			X2 = value;
			X3 = value;
		}

		/// <summary>
		/// Divides in place by the float norm, so (3,0,4) becomes (0.6,0,0.8). A zero vector is
		/// left as it is.
		/// </summary>
		public void Normalize()
		{
			float norm = Norm;
			if (norm != 0f)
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

		public void Plus(Vector3F other)
		{
			X1 += other.X1;
			X2 += other.X2;
			X3 += other.X3;
		}

		public void Product(float factor)
		{
			X1 *= factor;
			X2 *= factor;
			X3 *= factor;
		}

		/// <summary>
		/// Adds the component-wise product of <paramref name="a"/> and <paramref name="b"/> to <paramref name="target"/>.
		/// </summary>
		public static void AddProduct(ref Vector3F target, Vector3F a, Vector3F b)
		{
			// This is a component-wise multiply-accumulate. With target (1,1,1), a (2,3,4) and b
			// (0.5,0.5,0.5), the target becomes (2,2.5,3).
			target.X1 += a.X1 * b.X1;
			target.X2 += a.X2 * b.X2;
			target.X3 += a.X3 * b.X3;
		}

		/// <summary>
		/// Adds the component-wise product of <paramref name="a"/> and <paramref name="b"/>, times
		/// <paramref name="factor"/>, to <paramref name="target"/>.
		/// </summary>
		public static void AddProduct(ref Vector3F target, Vector3F a, Vector3F b, float factor)
		{
			// Same as above, with each product scaled. With factor 2, the example above gives
			// (3,4,5). The products are taken left to right in float.
			target.X1 += a.X1 * b.X1 * factor;
			target.X2 += a.X2 * b.X2 * factor;
			target.X3 += a.X3 * b.X3 * factor;
		}

		/// <summary>
		/// Adds <paramref name="a"/> times <paramref name="factor"/> to <paramref name="target"/>.
		/// </summary>
		public static void AddProduct(ref Vector3F target, Vector3F a, float factor)
		{
			target.X1 += a.X1 * factor;
			target.X2 += a.X2 * factor;
			target.X3 += a.X3 * factor;
		}

		/// <summary>
		/// Adds <paramref name="value"/> to each component.
		/// </summary>
		public void Plus(float value)
		{
			X1 += value;
			X2 += value;
			X3 += value;
		}

		/// <summary>
		/// Multiplies each component by the one of <paramref name="factors"/>.
		/// </summary>
		public void Product(Vector3F factors)
		{
			X1 *= factors.X1;
			X2 *= factors.X2;
			X3 *= factors.X3;
		}

		public void DivideBy(float divisor)
		{
			// There is no zero check. A divisor of 0 gives infinities, or NaN for zero components,
			// by IEEE float rules.
			X1 /= divisor;
			X2 /= divisor;
			X3 /= divisor;
		}

		public bool IsNaN()
		{
			return float.IsNaN(X1) || float.IsNaN(X2) || float.IsNaN(X3);
		}

		public bool VectorEqual(Vector3F other, double tolerance = Helper.DefaultTolerance)
		{
			// The differences are taken in float and only then compared with the double tolerance,
			// so the test inherits the float rounding of the components.
			return System.Math.Abs(X1 - other.X1) <= tolerance && System.Math.Abs(X2 - other.X2) <= tolerance && System.Math.Abs(X3 - other.X3) <= tolerance;
		}

		public bool Equals(Vector3F other)
		{
			// The comparison is exact. A vector holding NaN is unequal even to itself, and 0f
			// equals -0f.
			return X1 == other.X1 && X2 == other.X2 && X3 == other.X3;
		}

		public override bool Equals(object obj)
		{
			return obj is Vector3F v && Equals(v);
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

		public static Vector3F operator +(Vector3F a, Vector3F b)
		{
			return new Vector3F(a.X1 + b.X1, a.X2 + b.X2, a.X3 + b.X3);
		}

		public static Vector3F operator -(Vector3F a, Vector3F b)
		{
			return new Vector3F(a.X1 - b.X1, a.X2 - b.X2, a.X3 - b.X3);
		}

		public static Vector3F operator -(Vector3F a)
		{
			return new Vector3F(-a.X1, -a.X2, -a.X3);
		}

		public static Vector3F operator *(Vector3F a, float f)
		{
			return new Vector3F(a.X1 * f, a.X2 * f, a.X3 * f);
		}

		public static Vector3F operator *(float f, Vector3F a)
		{
			return new Vector3F(a.X1 * f, a.X2 * f, a.X3 * f);
		}

		public static Vector3F operator /(Vector3F a, float f)
		{
			return new Vector3F(a.X1 / f, a.X2 / f, a.X3 / f);
		}

		public static bool operator ==(Vector3F a, Vector3F b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(Vector3F a, Vector3F b)
		{
			return !a.Equals(b);
		}

		public static explicit operator Vector3F(Vector3 v)
		{
			// Each double is rounded to the nearest float, and values beyond the float range
			// become infinity.
			return new Vector3F((float)v.X1, (float)v.X2, (float)v.X3);
		}

		#endregion
	}
}
