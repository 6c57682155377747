using System;
using System.Collections.Generic;
using System.Globalization;
using LorsaRa.Math.GeometricAlgebra;

namespace LorsaRa.Math.LinearAlgebra
{
	/// <summary>
	/// A 4x4 matrix transforming three-dimensional points and vectors written as rows: a point p goes
	/// to (p, 1) * M, a vector v to (v, 0) * M. The rows R1, R2, R3 are the images of E1, E2, E3 and
	/// R4 holds the offset (M41, M42, M43). So <c>A * B</c> applies A first and then B, the same as
	/// <c>A.Append(B)</c>. Rotations by a positive angle turn counterclockwise when seen from the tip of
	/// the axis (right-handed).
	/// </summary>
	[Serializable]
	public struct MatrixD3 : ITransformation<Vector3, double>, IEquatable<MatrixD3>
	{
		public double M11, M12, M13, M14;
		public double M21, M22, M23, M24;
		public double M31, M32, M33, M34;
		public double M41, M42, M43, M44;

		public static readonly MatrixD3 Zero = new MatrixD3();

		public static readonly MatrixD3 Identity = new MatrixD3(
			1, 0, 0, 0,
			0, 1, 0, 0,
			0, 0, 1, 0,
			0, 0, 0, 1);

		/// <summary>
		/// Turns the X3 axis into X2 and X2 into -X3 (a quarter turn about E1 by -π/2): a point
		/// (x1, 0, x3) goes to (x1, x3, 0).
		/// </summary>
		public static readonly MatrixD3 XZToXY = Rotation(Vector3.E1, -System.Math.PI / 2.0);

		/// <summary>
		/// The inverse of <see cref="XZToXY"/>: a point (x1, x2, 0) goes to (x1, 0, x2).
		/// </summary>
		public static readonly MatrixD3 XYToXZ = Rotation(Vector3.E1, System.Math.PI / 2.0);

		/// <summary>
		/// The matrix from its elements given row by row.
		/// </summary>
		public MatrixD3(
			double m11, double m12, double m13, double m14,
			double m21, double m22, double m23, double m24,
			double m31, double m32, double m33, double m34,
			double m41, double m42, double m43, double m44)
		{
			M11 = m11; M12 = m12; M13 = m13; M14 = m14;
			M21 = m21; M22 = m22; M23 = m23; M24 = m24;
			M31 = m31; M32 = m32; M33 = m33; M34 = m34;
			M41 = m41; M42 = m42; M43 = m43; M44 = m44;
		}

		#region properties

		public Vector4 R1
		{
			get { return new Vector4(M11, M12, M13, M14); }
			set { M11 = value.X1; M12 = value.X2; M13 = value.X3; M14 = value.X4; }
		}

		public Vector4 R2
		{
			get { return new Vector4(M21, M22, M23, M24); }
			set { M21 = value.X1; M22 = value.X2; M23 = value.X3; M24 = value.X4; }
		}

		public Vector4 R3
		{
			get { return new Vector4(M31, M32, M33, M34); }
			set { M31 = value.X1; M32 = value.X2; M33 = value.X3; M34 = value.X4; }
		}

		public Vector4 R4
		{
			get { return new Vector4(M41, M42, M43, M44); }
			set { M41 = value.X1; M42 = value.X2; M43 = value.X3; M44 = value.X4; }
		}

		public Vector4 C1
		{
			get { return new Vector4(M11, M21, M31, M41); }
			set { M11 = value.X1; M21 = value.X2; M31 = value.X3; M41 = value.X4; }
		}

		public Vector4 C2
		{
			get { return new Vector4(M12, M22, M32, M42); }
			set { M12 = value.X1; M22 = value.X2; M32 = value.X3; M42 = value.X4; }
		}

		public Vector4 C3
		{
			get { return new Vector4(M13, M23, M33, M43); }
			set { M13 = value.X1; M23 = value.X2; M33 = value.X3; M43 = value.X4; }
		}

		public Vector4 C4
		{
			get { return new Vector4(M14, M24, M34, M44); }
			set { M14 = value.X1; M24 = value.X2; M34 = value.X3; M44 = value.X4; }
		}

		/// <summary>
		/// The translation: where the origin goes.
		/// </summary>
		public Vector3 Offset
		{
			get { return new Vector3(M41, M42, M43); }
			set { M41 = value.X1; M42 = value.X2; M43 = value.X3; }
		}

		public bool IsIdentity
		{
			get { return Equals(Identity); }
		}

		public bool IsNaN
		{
			get
			{
				return double.IsNaN(M11) || double.IsNaN(M12) || double.IsNaN(M13) || double.IsNaN(M14)
					|| double.IsNaN(M21) || double.IsNaN(M22) || double.IsNaN(M23) || double.IsNaN(M24)
					|| double.IsNaN(M31) || double.IsNaN(M32) || double.IsNaN(M33) || double.IsNaN(M34)
					|| double.IsNaN(M41) || double.IsNaN(M42) || double.IsNaN(M43) || double.IsNaN(M44);
			}
		}

		public double Determinant
		{
			get
			{
				double s0 = M11 * M22 - M21 * M12, s1 = M11 * M23 - M21 * M13, s2 = M11 * M24 - M21 * M14;
				double s3 = M12 * M23 - M22 * M13, s4 = M12 * M24 - M22 * M14, s5 = M13 * M24 - M23 * M14;
				double c5 = M33 * M44 - M43 * M34, c4 = M32 * M44 - M42 * M34, c3 = M32 * M43 - M42 * M33;
				double c2 = M31 * M44 - M41 * M34, c1 = M31 * M43 - M41 * M33, c0 = M31 * M42 - M41 * M32;
				return s0 * c5 - s1 * c4 + s2 * c3 + s3 * c2 - s4 * c1 + s5 * c0;
			}
		}

		/// <summary>
		/// The inverse matrix; a singular matrix gives a matrix of NaN.
		/// </summary>
		public MatrixD3 Inverse
		{
			get
			{
				double s0 = M11 * M22 - M21 * M12, s1 = M11 * M23 - M21 * M13, s2 = M11 * M24 - M21 * M14;
				double s3 = M12 * M23 - M22 * M13, s4 = M12 * M24 - M22 * M14, s5 = M13 * M24 - M23 * M14;
				double c5 = M33 * M44 - M43 * M34, c4 = M32 * M44 - M42 * M34, c3 = M32 * M43 - M42 * M33;
				double c2 = M31 * M44 - M41 * M34, c1 = M31 * M43 - M41 * M33, c0 = M31 * M42 - M41 * M32;
				double det = s0 * c5 - s1 * c4 + s2 * c3 + s3 * c2 - s4 * c1 + s5 * c0;
				double d = det == 0.0 ? double.NaN : 1.0 / det;
				return new MatrixD3(
					(M22 * c5 - M23 * c4 + M24 * c3) * d,
					(-M12 * c5 + M13 * c4 - M14 * c3) * d,
					(M42 * s5 - M43 * s4 + M44 * s3) * d,
					(-M32 * s5 + M33 * s4 - M34 * s3) * d,
					(-M21 * c5 + M23 * c2 - M24 * c1) * d,
					(M11 * c5 - M13 * c2 + M14 * c1) * d,
					(-M41 * s5 + M43 * s2 - M44 * s1) * d,
					(M31 * s5 - M33 * s2 + M34 * s1) * d,
					(M21 * c4 - M22 * c2 + M24 * c0) * d,
					(-M11 * c4 + M12 * c2 - M14 * c0) * d,
					(M41 * s4 - M42 * s2 + M44 * s0) * d,
					(-M31 * s4 + M32 * s2 - M34 * s0) * d,
					(-M21 * c3 + M22 * c1 - M23 * c0) * d,
					(M11 * c3 - M12 * c1 + M13 * c0) * d,
					(-M41 * s3 + M42 * s1 - M43 * s0) * d,
					(M31 * s3 - M32 * s1 + M33 * s0) * d);
			}
		}

		public object Clone()
		{
			return this;
		}

		public void Invert()
		{
			this = Inverse;
		}

		ITransformation<Vector3, double> ITransformation<Vector3, double>.Inverse
		{
			get { return Inverse; }
		}

		#endregion

		#region factories

		public static MatrixD3 Translation(Vector3 offset)
		{
			var m = Identity;
			m.Offset = offset;
			return m;
		}

		public static MatrixD3 Translation(double x1, double x2, double x3)
		{
			return Translation(new Vector3(x1, x2, x3));
		}

		public static MatrixD3 Scaling(double scale)
		{
			return Scaling(new Vector3(scale));
		}

		public static MatrixD3 Scaling(Vector3 scale)
		{
			var m = Identity;
			m.M11 = scale.X1;
			m.M22 = scale.X2;
			m.M33 = scale.X3;
			return m;
		}

		/// <summary>
		/// The rotation about <paramref name="axis"/> through the origin by <paramref name="angle"/>
		/// radians, counterclockwise when seen from the tip of the axis.
		/// </summary>
		public static MatrixD3 Rotation(Vector3 axis, double angle)
		{
			var k = axis.Normalized;
			double c = System.Math.Cos(angle), s = System.Math.Sin(angle), t = 1.0 - c;
			return new MatrixD3(
				t * k.X1 * k.X1 + c, t * k.X1 * k.X2 + s * k.X3, t * k.X1 * k.X3 - s * k.X2, 0,
				t * k.X1 * k.X2 - s * k.X3, t * k.X2 * k.X2 + c, t * k.X2 * k.X3 + s * k.X1, 0,
				t * k.X1 * k.X3 + s * k.X2, t * k.X2 * k.X3 - s * k.X1, t * k.X3 * k.X3 + c, 0,
				0, 0, 0, 1);
		}

		/// <summary>
		/// The rotation about the axis through <paramref name="center"/> in the direction
		/// <paramref name="axis"/> by <paramref name="angle"/> radians.
		/// </summary>
		public static MatrixD3 Rotation(Vector3 axis, double angle, Vector3 center)
		{
			return Translation(-center) * Rotation(axis, angle) * Translation(center);
		}

		/// <summary>
		/// The shortest rotation about <paramref name="center"/> that turns the direction
		/// <paramref name="from"/> into the direction <paramref name="to"/>.
		/// </summary>
		public static MatrixD3 Rotation(Vector3 from, Vector3 to, Vector3 center)
		{
			Vector3 axis = from.CrossProduct(to);
			double angle = from.Angle(to);
			if (axis.NormSquared <= 1e-20 * from.NormSquared * to.NormSquared)
			{
				if (from.DotProduct(to) >= 0.0)
				{
					return Identity;
				}
				axis = from.Perpendicular;
				angle = System.Math.PI;
			}
			return Rotation(axis, angle, center);
		}

		/// <summary>
		/// The rotation that turns E2 into <paramref name="direction"/>.
		/// </summary>
		public static MatrixD3 RotationFromE2(Vector3 direction)
		{
			return Rotation(Vector3.E2, direction, Vector3.Zero);
		}

		/// <summary>
		/// The rotation that turns E3 into <paramref name="direction"/>.
		/// </summary>
		public static MatrixD3 RotationFromE3(Vector3 direction)
		{
			return Rotation(Vector3.E3, direction, Vector3.Zero);
		}

		public static MatrixD3 Rotation(Quaternion rotation)
		{
			double x = rotation.X, y = rotation.Y, z = rotation.Z, w = rotation.W;
			double n = x * x + y * y + z * z + w * w;
			double s = n == 0.0 ? 0.0 : 2.0 / n;
			double xx = x * x * s, yy = y * y * s, zz = z * z * s;
			double xy = x * y * s, xz = x * z * s, yz = y * z * s;
			double wx = w * x * s, wy = w * y * s, wz = w * z * s;
			return new MatrixD3(
				1.0 - yy - zz, xy + wz, xz - wy, 0,
				xy - wz, 1.0 - xx - zz, yz + wx, 0,
				xz + wy, yz - wx, 1.0 - xx - yy, 0,
				0, 0, 0, 1);
		}

		#endregion

		#region composition

		/// <summary>
		/// Makes this matrix apply <paramref name="matrix"/> after itself; returns the result.
		/// </summary>
		public MatrixD3 Append(MatrixD3 matrix)
		{
			this = this * matrix;
			return this;
		}

		public MatrixD3 Append(ITransformation<Vector3, double> transformation)
		{
			return Append(Helper.ToMatrixD3(transformation));
		}

		/// <summary>
		/// Makes this matrix apply <paramref name="matrix"/> before itself; returns the result.
		/// </summary>
		public MatrixD3 Prepend(MatrixD3 matrix)
		{
			this = matrix * this;
			return this;
		}

		public MatrixD3 Prepend(ITransformation<Vector3, double> transformation)
		{
			return Prepend(Helper.ToMatrixD3(transformation));
		}

		ITransformation<Vector3, double> ITransformation<Vector3, double>.Append(ITransformation<Vector3, double> transformation)
		{
			return this * Helper.ToMatrixD3(transformation);
		}

		ITransformation<Vector3, double> ITransformation<Vector3, double>.Prepend(ITransformation<Vector3, double> transformation)
		{
			return Helper.ToMatrixD3(transformation) * this;
		}

		/// <summary>
		/// Moves the result of this matrix by <paramref name="offset"/>.
		/// </summary>
		public void Translate(Vector3 offset)
		{
			M41 += offset.X1;
			M42 += offset.X2;
			M43 += offset.X3;
		}

		/// <summary>
		/// Moves the points by <paramref name="offset"/> before this matrix applies.
		/// </summary>
		public void TranslatePrepend(Vector3 offset)
		{
			Prepend(Translation(offset));
		}

		/// <summary>
		/// Rotates the result of this matrix about <paramref name="axis"/> through the origin.
		/// </summary>
		public void Rotate(Vector3 axis, double angle)
		{
			Append(Rotation(axis, angle));
		}

		public void Rotate(Quaternion rotation)
		{
			Append(Rotation(rotation));
		}

		/// <summary>
		/// Splits an affine matrix into scale, then rotation, then offset.
		/// </summary>
		public void Decompose(out Quaternion rotation, out Vector3 scale, out Vector3 offset)
		{
			offset = Offset;
			Vector3 r1 = R1.X123, r2 = R2.X123, r3 = R3.X123;
			scale = new Vector3(r1.Norm, r2.Norm, r3.Norm);
			if (r1.CrossProduct(r2).DotProduct(r3) < 0.0)
			{
				scale.X1 = -scale.X1;
			}
			rotation = Quaternion.FromRotationRows(
				scale.X1 == 0.0 ? Vector3.E1 : r1 / scale.X1,
				scale.X2 == 0.0 ? Vector3.E2 : r2 / scale.X2,
				scale.X3 == 0.0 ? Vector3.E3 : r3 / scale.X3);
		}

		#endregion

		#region transforming

		public Vector3 TransformPoint(Vector3 point)
		{
			double x = point.X1 * M11 + point.X2 * M21 + point.X3 * M31 + M41;
			double y = point.X1 * M12 + point.X2 * M22 + point.X3 * M32 + M42;
			double z = point.X1 * M13 + point.X2 * M23 + point.X3 * M33 + M43;
			double w = point.X1 * M14 + point.X2 * M24 + point.X3 * M34 + M44;
			return w == 1.0 || w == 0.0 ? new Vector3(x, y, z) : new Vector3(x / w, y / w, z / w);
		}

		public void TransformPoint(ref Vector3 point)
		{
			point = TransformPoint(point);
		}

		public Vector3 TransformVector(Vector3 vector)
		{
			return new Vector3(
				vector.X1 * M11 + vector.X2 * M21 + vector.X3 * M31,
				vector.X1 * M12 + vector.X2 * M22 + vector.X3 * M32,
				vector.X1 * M13 + vector.X2 * M23 + vector.X3 * M33);
		}

		public void TransformVector(ref Vector3 vector)
		{
			vector = TransformVector(vector);
		}

		public void TransformLine(ref Vector3 position, ref Vector3 direction)
		{
			position = TransformPoint(position);
			direction = TransformVector(direction);
		}

		public void TransformPoints(IList<Vector3> points)
		{
			for (int i = 0; i < points.Count; i++)
			{
				points[i] = TransformPoint(points[i]);
			}
		}

		#endregion

		#region equality and operators

		/// <summary>
		/// True when no element differs from the other's by more than <paramref name="tolerance"/>.
		/// </summary>
		public bool Equals(MatrixD3 other, double tolerance)
		{
			return System.Math.Abs(M11 - other.M11) <= tolerance && System.Math.Abs(M12 - other.M12) <= tolerance && System.Math.Abs(M13 - other.M13) <= tolerance && System.Math.Abs(M14 - other.M14) <= tolerance
				&& System.Math.Abs(M21 - other.M21) <= tolerance && System.Math.Abs(M22 - other.M22) <= tolerance && System.Math.Abs(M23 - other.M23) <= tolerance && System.Math.Abs(M24 - other.M24) <= tolerance
				&& System.Math.Abs(M31 - other.M31) <= tolerance && System.Math.Abs(M32 - other.M32) <= tolerance && System.Math.Abs(M33 - other.M33) <= tolerance && System.Math.Abs(M34 - other.M34) <= tolerance
				&& System.Math.Abs(M41 - other.M41) <= tolerance && System.Math.Abs(M42 - other.M42) <= tolerance && System.Math.Abs(M43 - other.M43) <= tolerance && System.Math.Abs(M44 - other.M44) <= tolerance;
		}

		public bool Equals(MatrixD3 other)
		{
			return M11 == other.M11 && M12 == other.M12 && M13 == other.M13 && M14 == other.M14
				&& M21 == other.M21 && M22 == other.M22 && M23 == other.M23 && M24 == other.M24
				&& M31 == other.M31 && M32 == other.M32 && M33 == other.M33 && M34 == other.M34
				&& M41 == other.M41 && M42 == other.M42 && M43 == other.M43 && M44 == other.M44;
		}

		public override bool Equals(object obj)
		{
			return obj is MatrixD3 m && Equals(m);
		}

		public override int GetHashCode()
		{
			var hash = new HashCode();
			hash.Add(M11); hash.Add(M12); hash.Add(M13); hash.Add(M14);
			hash.Add(M21); hash.Add(M22); hash.Add(M23); hash.Add(M24);
			hash.Add(M31); hash.Add(M32); hash.Add(M33); hash.Add(M34);
			hash.Add(M41); hash.Add(M42); hash.Add(M43); hash.Add(M44);
			return hash.ToHashCode();
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0}; {1}; {2}; {3}", R1, R2, R3, R4);
		}

		/// <summary>
		/// The product: <paramref name="a"/> applies first, then <paramref name="b"/>.
		/// </summary>
		public static MatrixD3 operator *(MatrixD3 a, MatrixD3 b)
		{
			return new MatrixD3(
				a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31 + a.M14 * b.M41,
				a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32 + a.M14 * b.M42,
				a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33 + a.M14 * b.M43,
				a.M11 * b.M14 + a.M12 * b.M24 + a.M13 * b.M34 + a.M14 * b.M44,
				a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31 + a.M24 * b.M41,
				a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32 + a.M24 * b.M42,
				a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33 + a.M24 * b.M43,
				a.M21 * b.M14 + a.M22 * b.M24 + a.M23 * b.M34 + a.M24 * b.M44,
				a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31 + a.M34 * b.M41,
				a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32 + a.M34 * b.M42,
				a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33 + a.M34 * b.M43,
				a.M31 * b.M14 + a.M32 * b.M24 + a.M33 * b.M34 + a.M34 * b.M44,
				a.M41 * b.M11 + a.M42 * b.M21 + a.M43 * b.M31 + a.M44 * b.M41,
				a.M41 * b.M12 + a.M42 * b.M22 + a.M43 * b.M32 + a.M44 * b.M42,
				a.M41 * b.M13 + a.M42 * b.M23 + a.M43 * b.M33 + a.M44 * b.M43,
				a.M41 * b.M14 + a.M42 * b.M24 + a.M43 * b.M34 + a.M44 * b.M44);
		}

		public static bool operator ==(MatrixD3 a, MatrixD3 b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(MatrixD3 a, MatrixD3 b)
		{
			return !a.Equals(b);
		}

		#endregion
	}
}
