using System;
using System.Globalization;
using LorsaRa.Math.LinearAlgebra;

namespace LorsaRa.Math.GeometricAlgebra
{
	/// <summary>
	/// A rotation in three dimensions as a unit quaternion X i + Y j + Z k + W. A positive angle turns
	/// counterclockwise when seen from the tip of the axis, as <see cref="MatrixD3.Rotation(Vector3, double)"/>.
	/// </summary>
	[Serializable]
	public struct Quaternion : IEquatable<Quaternion>
	{
		public double X;
		public double Y;
		public double Z;
		public double W;

		public Quaternion(double x, double y, double z, double w)
		{
			X = x;
			Y = y;
			Z = z;
			W = w;
		}

		/// <summary>
		/// The rotation about <paramref name="axis"/> by <paramref name="angle"/> radians.
		/// </summary>
		public Quaternion(Vector3 axis, double angle)
		{
			var k = axis.Normalized;
			double s = System.Math.Sin(angle / 2.0);
			X = k.X1 * s;
			Y = k.X2 * s;
			Z = k.X3 * s;
			W = System.Math.Cos(angle / 2.0);
		}

		/// <summary>
		/// The rotation about E1 by <paramref name="angleX1"/>, then about E3 by <paramref name="angleX3"/>,
		/// then about E2 by <paramref name="angleX2"/>; <see cref="ToEulerAngels"/> gives the angles back.
		/// </summary>
		public static Quaternion FromEulers(double angleX1, double angleX3, double angleX2)
		{
			return new Quaternion(Vector3.E2, angleX2) * new Quaternion(Vector3.E3, angleX3) * new Quaternion(Vector3.E1, angleX1);
		}

		/// <summary>
		/// The angles of <see cref="FromEulers"/>, in the same order: about E1 (-π to π), about E3
		/// (-π/2 to π/2) and about E2 (-π to π).
		/// </summary>
		public void ToEulerAngels(out double angleX1, out double angleX3, out double angleX2)
		{
			// R = Ry(angleX2) Rz(angleX3) Rx(angleX1) acting on column vectors.
			double r11, r12, r13, r21, r22, r23, r31, r32, r33;
			GetRotationMatrix(out r11, out r12, out r13, out r21, out r22, out r23, out r31, out r32, out r33);
			angleX3 = System.Math.Asin(System.Math.Clamp(r21, -1.0, 1.0));
			if (System.Math.Abs(r21) < 1.0 - 1e-12)
			{
				angleX1 = System.Math.Atan2(-r23, r22);
				angleX2 = System.Math.Atan2(-r31, r11);
			}
			else
			{
				angleX1 = 0.0;
				angleX2 = System.Math.Atan2(r13, r33);
			}
		}

		/// <summary>
		/// The rotation whose matrix (in the row form of <see cref="MatrixD3"/>) has the rows
		/// <paramref name="r1"/>, <paramref name="r2"/>, <paramref name="r3"/>.
		/// </summary>
		internal static Quaternion FromRotationRows(Vector3 r1, Vector3 r2, Vector3 r3)
		{
			// The column form R has the rows as its columns.
			double m00 = r1.X1, m01 = r2.X1, m02 = r3.X1;
			double m10 = r1.X2, m11 = r2.X2, m12 = r3.X2;
			double m20 = r1.X3, m21 = r2.X3, m22 = r3.X3;
			double trace = m00 + m11 + m22;
			Quaternion q;
			if (trace > 0.0)
			{
				double s = System.Math.Sqrt(trace + 1.0) * 2.0;
				q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25 * s);
			}
			else if (m00 > m11 && m00 > m22)
			{
				double s = System.Math.Sqrt(1.0 + m00 - m11 - m22) * 2.0;
				q = new Quaternion(0.25 * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
			}
			else if (m11 > m22)
			{
				double s = System.Math.Sqrt(1.0 + m11 - m00 - m22) * 2.0;
				q = new Quaternion((m01 + m10) / s, 0.25 * s, (m12 + m21) / s, (m02 - m20) / s);
			}
			else
			{
				double s = System.Math.Sqrt(1.0 + m22 - m00 - m11) * 2.0;
				q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25 * s, (m10 - m01) / s);
			}
			return q;
		}

		private void GetRotationMatrix(out double r11, out double r12, out double r13, out double r21, out double r22, out double r23, out double r31, out double r32, out double r33)
		{
			var m = MatrixD3.Rotation(this);
			// The column form is the transpose of the row form.
			r11 = m.M11; r12 = m.M21; r13 = m.M31;
			r21 = m.M12; r22 = m.M22; r23 = m.M32;
			r31 = m.M13; r32 = m.M23; r33 = m.M33;
		}

		public bool Equals(Quaternion other)
		{
			return X == other.X && Y == other.Y && Z == other.Z && W == other.W;
		}

		public override bool Equals(object obj)
		{
			return obj is Quaternion q && Equals(q);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(X, Y, Z, W);
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", X, Y, Z, W);
		}

		/// <summary>
		/// The rotation that applies <paramref name="b"/> first and then <paramref name="a"/>.
		/// </summary>
		public static Quaternion operator *(Quaternion a, Quaternion b)
		{
			return new Quaternion(
				a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
				a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
				a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
				a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
		}

		/// <summary>
		/// The vector <paramref name="v"/> rotated by <paramref name="q"/>.
		/// </summary>
		public static Vector3 operator *(Quaternion q, Vector3 v)
		{
			return MatrixD3.Rotation(q).TransformVector(v);
		}
	}
}
