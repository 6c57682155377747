/*
 * Transforms plane points and vectors with a 3x3 matrix acting on row vectors. The factories build
 * translations and rotations, and the product composes them so that the left operand applies
 * first. The interface's Append and Prepend turn the other transformation into a MatrixD2 through
 * Helper.ToMatrixD2 and then multiply. Points use the third row as an offset and are divided by
 * the homogeneous w; vectors ignore both. Equality compares elements within a tolerance, and exact
 * equality is the zero-tolerance case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LorsaRa.Math.LinearAlgebra
{
	/// <summary>
	/// A 3x3 matrix transforming two-dimensional points and vectors written as rows, the plane
	/// counterpart of <see cref="MatrixD3"/>: a point p goes to (p, 1) * M, the rows R1, R2 are the
	/// images of E1, E2 and the third row holds the offset. <c>A * B</c> applies A first.
	/// </summary>
	[Serializable]
	public struct MatrixD2 : ITransformation<Vector2, double>, IEquatable<MatrixD2>
	{
		/// <summary>
		/// The third column is the homogeneous column; Identity, Translation and Rotation all set
		/// it to 0, 0, 1.
		/// </summary>
		public double M11, M12, M13;
		public double M21, M22, M23;
		public double M31, M32, M33;

		public static readonly MatrixD2 Identity = new MatrixD2(1, 0, 0, 0, 1, 0, 0, 0, 1);

		/// <summary>
		/// The matrix from its elements given row by row.
		/// </summary>
		public MatrixD2(double m11, double m12, double m13, double m21, double m22, double m23, double m31, double m32, double m33)
		{
			M11 = m11; M12 = m12; M13 = m13;
			M21 = m21; M22 = m22; M23 = m23;
			M31 = m31; M32 = m32; M33 = m33;
		}

		public Vector2 Offset
		{
			get { return new Vector2(M31, M32); }
			set { M31 = value.X1; M32 = value.X2; }
		}

		public bool IsIdentity
		{
			// Exact comparison, so rounding counts: Rotation(2π) has M12 = sin(2π), about
			// -2.4e-16, and is not the identity.
			get { return Equals(Identity); }
		}

		public bool IsNaN
		{
			get
			{
				return double.IsNaN(M11) || double.IsNaN(M12) || double.IsNaN(M13)
					|| double.IsNaN(M21) || double.IsNaN(M22) || double.IsNaN(M23)
					|| double.IsNaN(M31) || double.IsNaN(M32) || double.IsNaN(M33);
			}
		}

		public double Determinant
		{
			// Cofactor expansion along the first row; for Rotation(a) it gives c·c + s·s = 1.
			get { return M11 * (M22 * M33 - M23 * M32) - M12 * (M21 * M33 - M23 * M31) + M13 * (M21 * M32 - M22 * M31); }
		}

		public MatrixD2 Inverse
		{
			get
			{
				double det = Determinant;
				// A zero determinant makes the factor NaN, so every element of the result is NaN
				// and IsNaN reports it. Otherwise this is the adjugate divided by det, for example
				// Translation(3, 4) gives M31 = -3 and M32 = -4.
				double d = det == 0.0 ? double.NaN : 1.0 / det;
				return new MatrixD2(
					(M22 * M33 - M23 * M32) * d, (M13 * M32 - M12 * M33) * d, (M12 * M23 - M13 * M22) * d,
					(M23 * M31 - M21 * M33) * d, (M11 * M33 - M13 * M31) * d, (M13 * M21 - M11 * M23) * d,
					(M21 * M32 - M22 * M31) * d, (M12 * M31 - M11 * M32) * d, (M11 * M22 - M12 * M21) * d);
			}
		}

		ITransformation<Vector2, double> ITransformation<Vector2, double>.Inverse
		{
			get { return Inverse; }
		}

		public object Clone()
		{
			// The struct is boxed into a separate copy, so changes to the clone do not reach this
			// value.
			return this;
		}

		public static MatrixD2 Translation(double x1, double x2)
		{
			return new MatrixD2(1, 0, 0, 0, 1, 0, x1, x2, 1);
		}

		/// <summary>
		/// The rotation about the origin by <paramref name="angle"/> radians, counterclockwise.
		/// </summary>
		public static MatrixD2 Rotation(double angle)
		{
			double c = System.Math.Cos(angle), s = System.Math.Sin(angle);
			// Row one is the image of E1, (c, s), so for an angle of π/2, E1 goes to E2.
			return new MatrixD2(c, s, 0, -s, c, 0, 0, 0, 1);
		}

		/// <summary>
		/// Moves the result of this matrix by <paramref name="offset"/>.
		/// </summary>
		public void Translate(Vector2 offset)
		{
			// Only the offset changes and the linear part stays as it is. When M33 is 1, this
			// equals appending Translation(offset).
			M31 += offset.X1;
			M32 += offset.X2;
		}

		ITransformation<Vector2, double> ITransformation<Vector2, double>.Append(ITransformation<Vector2, double> transformation)
		{
			return this * Helper.ToMatrixD2(transformation);
		}

		ITransformation<Vector2, double> ITransformation<Vector2, double>.Prepend(ITransformation<Vector2, double> transformation)
		{
			return Helper.ToMatrixD2(transformation) * this;
		}

		public Vector2 TransformPoint(Vector2 point)
		{
			double x = point.X1 * M11 + point.X2 * M21 + M31;
			double y = point.X1 * M12 + point.X2 * M22 + M32;
			double w = point.X1 * M13 + point.X2 * M23 + M33;
			// When w is 1 the division is skipped. When w is 0 the undivided x and y are returned
			// instead of dividing by zero. With w = 2, (4, 6) becomes (2, 3).
			return w == 1.0 || w == 0.0 ? new Vector2(x, y) : new Vector2(x / w, y / w);
		}

		public void TransformPoint(ref Vector2 point)
		{
			point = TransformPoint(point);
		}

		public Vector2 TransformVector(Vector2 vector)
		{
			// The offset row and the third column are left out, so Translation(3, 4) leaves (1, 0)
			// unchanged.
			return new Vector2(vector.X1 * M11 + vector.X2 * M21, vector.X1 * M12 + vector.X2 * M22);
		}

		public void TransformVector(ref Vector2 vector)
		{
			vector = TransformVector(vector);
		}

		public void TransformLine(ref Vector2 position, ref Vector2 direction)
		{
			position = TransformPoint(position);
			direction = TransformVector(direction);
		}

		public void TransformPoints(IList<Vector2> points)
		{
			for (int i = 0; i < points.Count; i++)
			{
				// Each item is written back in place, so the list must allow setting its items.
				points[i] = TransformPoint(points[i]);
			}
		}

		/// <summary>
		/// True when no element differs from the other's by more than <paramref name="tolerance"/>.
		/// </summary>
		public bool Equals(MatrixD2 other, double tolerance)
		{
			// Any NaN element makes a comparison false, so a matrix holding NaN is never equal to
			// any matrix, not even itself.
			return System.Math.Abs(M11 - other.M11) <= tolerance && System.Math.Abs(M12 - other.M12) <= tolerance && System.Math.Abs(M13 - other.M13) <= tolerance
				&& System.Math.Abs(M21 - other.M21) <= tolerance && System.Math.Abs(M22 - other.M22) <= tolerance && System.Math.Abs(M23 - other.M23) <= tolerance
				&& System.Math.Abs(M31 - other.M31) <= tolerance && System.Math.Abs(M32 - other.M32) <= tolerance && System.Math.Abs(M33 - other.M33) <= tolerance;
		}

		public bool Equals(MatrixD2 other)
		{
			return Equals(other, 0.0);
		}

		public override bool Equals(object obj)
		{
			return obj is MatrixD2 m && Equals(m);
		}

		public override int GetHashCode()
		{
			// HashCode is seeded per process, so these values must not be stored or compared
			// across runs.
			var hash = new HashCode();
			hash.Add(M11); hash.Add(M12); hash.Add(M13);
			hash.Add(M21); hash.Add(M22); hash.Add(M23);
			hash.Add(M31); hash.Add(M32); hash.Add(M33);
			return hash.ToHashCode();
		}

		public override string ToString()
		{
			// The invariant culture keeps '.' as the decimal point; Identity prints as "1 0 0; 0 1
			// 0; 0 0 1".
			return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}; {3} {4} {5}; {6} {7} {8}", M11, M12, M13, M21, M22, M23, M31, M32, M33);
		}

		/// <summary>
		/// The product: <paramref name="a"/> applies first, then <paramref name="b"/>.
		/// </summary>
		public static MatrixD2 operator *(MatrixD2 a, MatrixD2 b)
		{
			// Row-vector products associate as p·(A·B) = (p·A)·B. So Translation(1, 0) *
			// Rotation(π/2) sends the origin first to (1, 0) and then to (0, 1).
			return new MatrixD2(
				a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31, a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32, a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33,
				a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31, a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32, a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33,
				a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31, a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32, a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33);
		}
	}
}
