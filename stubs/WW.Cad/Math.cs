// Stand-in for the WW.Math part of the WW CAD library: the points, vectors and 4 × 4
// transformations that the DXF entities and their callers use.
using System;

namespace WW.Math
{
	public struct Point2D
	{
		public double X;
		public double Y;

		public Point2D(double x, double y)
		{
			X = x;
			Y = y;
		}

		public override string ToString()
		{
			return FormattableString.Invariant($"({X}, {Y})");
		}
	}

	public struct Point3D
	{
		public double X;
		public double Y;
		public double Z;

		public Point3D(double x, double y, double z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public static Point3D operator +(Point3D p, Vector3D v)
		{
			return new Point3D(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
		}

		public static Vector3D operator -(Point3D a, Point3D b)
		{
			return new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		}

		public override string ToString()
		{
			return FormattableString.Invariant($"({X}, {Y}, {Z})");
		}
	}

	public struct Vector3D
	{
		public double X;
		public double Y;
		public double Z;

		public Vector3D(double x, double y, double z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public double GetLength()
		{
			return System.Math.Sqrt(X * X + Y * Y + Z * Z);
		}

		public override string ToString()
		{
			return FormattableString.Invariant($"({X}, {Y}, {Z})");
		}
	}

	/// <summary>A 4 × 4 matrix acting on column vectors: the translation is the last column.</summary>
	public struct Matrix4D
	{
		public double M00, M01, M02, M03;
		public double M10, M11, M12, M13;
		public double M20, M21, M22, M23;
		public double M30, M31, M32, M33;

		public static Matrix4D Identity
		{
			get { return new Matrix4D { M00 = 1, M11 = 1, M22 = 1, M33 = 1 }; }
		}

		public Vector3D GetTranslation()
		{
			return new Vector3D(M03, M13, M23);
		}

		public Point3D Transform(Point3D p)
		{
			double w = M30 * p.X + M31 * p.Y + M32 * p.Z + M33;
			return new Point3D(
				(M00 * p.X + M01 * p.Y + M02 * p.Z + M03) / w,
				(M10 * p.X + M11 * p.Y + M12 * p.Z + M13) / w,
				(M20 * p.X + M21 * p.Y + M22 * p.Z + M23) / w);
		}

		/// <summary>A direction: the translation does not act on it.</summary>
		public Vector3D Transform(Vector3D v)
		{
			return new Vector3D(
				M00 * v.X + M01 * v.Y + M02 * v.Z,
				M10 * v.X + M11 * v.Y + M12 * v.Z,
				M20 * v.X + M21 * v.Y + M22 * v.Z);
		}

		public static Matrix4D operator *(Matrix4D a, Matrix4D b)
		{
			double[] x = a.ToArray(), y = b.ToArray(), r = new double[16];
			for (int i = 0; i < 4; i++)
				for (int j = 0; j < 4; j++)
					r[i * 4 + j] = x[i * 4] * y[j] + x[i * 4 + 1] * y[4 + j] + x[i * 4 + 2] * y[8 + j] + x[i * 4 + 3] * y[12 + j];
			return new Matrix4D
			{
				M00 = r[0], M01 = r[1], M02 = r[2], M03 = r[3],
				M10 = r[4], M11 = r[5], M12 = r[6], M13 = r[7],
				M20 = r[8], M21 = r[9], M22 = r[10], M23 = r[11],
				M30 = r[12], M31 = r[13], M32 = r[14], M33 = r[15],
			};
		}

		private double[] ToArray()
		{
			return new[] { M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33 };
		}
	}

	/// <summary>A transformation of points and directions by a <see cref="Matrix4D"/>.</summary>
	public class Transformation4D
	{
		public Transformation4D(Matrix4D matrix)
		{
			Matrix = matrix;
		}

		public Matrix4D Matrix { get; private set; }

		public static Transformation4D Translation(Vector3D offset)
		{
			Matrix4D m = Matrix4D.Identity;
			m.M03 = offset.X;
			m.M13 = offset.Y;
			m.M23 = offset.Z;
			return new Transformation4D(m);
		}

		public static Transformation4D Scaling(Vector3D factors)
		{
			Matrix4D m = Matrix4D.Identity;
			m.M00 = factors.X;
			m.M11 = factors.Y;
			m.M22 = factors.Z;
			return new Transformation4D(m);
		}

		/// <summary>A turn by angle (radians) about the Z axis.</summary>
		public static Transformation4D RotateZ(double angle)
		{
			Matrix4D m = Matrix4D.Identity;
			m.M00 = System.Math.Cos(angle);
			m.M01 = -System.Math.Sin(angle);
			m.M10 = System.Math.Sin(angle);
			m.M11 = System.Math.Cos(angle);
			return new Transformation4D(m);
		}

		/// <summary>The transformation that applies b first and then a.</summary>
		public static Transformation4D operator *(Transformation4D a, Transformation4D b)
		{
			return new Transformation4D(a.Matrix * b.Matrix);
		}

		public Point3D Transform(Point3D p)
		{
			return Matrix.Transform(p);
		}

		public Vector3D Transform(Vector3D v)
		{
			return Matrix.Transform(v);
		}
	}
}
