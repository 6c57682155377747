/*
 * Four-component double vector with a small set of operations: norm, dot product, angle,
 * subtraction, and exact or tolerance-based comparison. Angle reuses Vector3's clamped arc cosine,
 * and X123 drops the fourth component to give back a Vector3.
 */
using System;
using System.Globalization;

namespace LorsaRa.Math.LinearAlgebra
{
	/// <summary>
	/// A vector in four dimensions: a row or a column of a <see cref="MatrixD3"/>, or a point in
	/// homogeneous coordinates.
	/// </summary>
	[Serializable]
	public struct Vector4 : IVector<Vector4, double>
	{
		public double X1;
		public double X2;
		public double X3;
		public double X4;

		public Vector4(double x1, double x2, double x3, double x4)
		{
			X1 = x1;
			X2 = x2;
			X3 = x3;
			X4 = x4;
		}

		/// <summary>
		/// x4 defaults to 0.0, which in homogeneous coordinates makes the vector a direction. Pass
		/// 1.0 for a point.
		/// </summary>
		public Vector4(Vector3 x123, double x4 = 0.0)
			: this(x123.X1, x123.X2, x123.X3, x4)
		{
		}

		public Vector3 X123
		{
			get { return new Vector3(X1, X2, X3); }
		}

		public double Norm
		{
			get { return System.Math.Sqrt(X1 * X1 + X2 * X2 + X3 * X3 + X4 * X4); }
		}

		public bool IsZero
		{
			get { return X1 == 0.0 && X2 == 0.0 && X3 == 0.0 && X4 == 0.0; }
		}

		/// <summary>
		/// The vector of unit length in the same direction; the zero vector stays zero.
		/// </summary>
		public Vector4 Normalized
		{
			get
			{
				double norm = Norm;
				// Returns a new vector divided by the norm, so (0,3,0,4) with norm 5 gives
				// (0,0.6,0,0.8). A zero norm returns the vector unchanged.
				return norm == 0.0 ? this : new Vector4(X1 / norm, X2 / norm, X3 / norm, X4 / norm);
			}
		}

		public double DotProduct(Vector4 other)
		{
			return X1 * other.X1 + X2 * other.X2 + X3 * other.X3 + X4 * other.X4;
		}

		public double Angle(Vector4 other)
		{
			// Multiplies the two norms, whereas Vector3.Angle takes the root of the product of the
			// squares. A zero product means one vector is zero, and the angle is then reported as
			// 0.
			double n = Norm * other.Norm;
			return n == 0.0 ? 0.0 : Vector3.AngleFromCosine(DotProduct(other) / n);
		}

		public static Vector4 operator -(Vector4 a, Vector4 b)
		{
			return new Vector4(a.X1 - b.X1, a.X2 - b.X2, a.X3 - b.X3, a.X4 - b.X4);
		}

		public bool IsNaN()
		{
			return double.IsNaN(X1) || double.IsNaN(X2) || double.IsNaN(X3) || double.IsNaN(X4);
		}

		public bool VectorEqual(Vector4 other, double tolerance = Helper.DefaultTolerance)
		{
			// Each of the four components must lie within the tolerance on its own. This is not a
			// test on the Euclidean distance.
			return System.Math.Abs(X1 - other.X1) <= tolerance && System.Math.Abs(X2 - other.X2) <= tolerance
				&& System.Math.Abs(X3 - other.X3) <= tolerance && System.Math.Abs(X4 - other.X4) <= tolerance;
		}

		public bool Equals(Vector4 other)
		{
			return X1 == other.X1 && X2 == other.X2 && X3 == other.X3 && X4 == other.X4;
		}

		public override bool Equals(object obj)
		{
			return obj is Vector4 v && Equals(v);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(X1, X2, X3, X4);
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", X1, X2, X3, X4);
		}
	}
}
