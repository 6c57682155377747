using System;
using System.Collections.Generic;
using System.Linq;

namespace LorsaRa.Math.LinearAlgebra
{
	/// <summary>
	/// Operations on vectors, point lists and transformations.
	/// </summary>
	public static class Helper
	{
		/// <summary>
		/// The component tolerance of <see cref="Vector3.VectorEqual"/> when none is given.
		/// </summary>
		public const double DefaultTolerance = 1e-6;

		/// <summary>
		/// The ratio of a circle's circumference to its diameter, for the angles of the files that
		/// import this class.
		/// </summary>
		public const double PI = System.Math.PI;

		#region vectors

		public static bool VectorEqual<V>(this V a, V b, double tolerance)
			where V : struct, IVector<V, double>
		{
			return a.VectorEqual(b, tolerance);
		}

		/// <summary>
		/// The angle between the two vectors in radians, 0 to π.
		/// </summary>
		public static double Angle<V>(V a, V b)
			where V : struct, IVector<V, double>
		{
			return a.Angle(b);
		}

		/// <summary>
		/// The angle between two vectors of unit length in radians, 0 to π.
		/// </summary>
		public static double AngleNormalized(Vector3 a, Vector3 b)
		{
			return a.AngleNormalized(b);
		}

		public static float AngleNormalized(Vector3F a, Vector3F b)
		{
			return MathF.Acos(System.Math.Clamp(a.DotProduct(b), -1f, 1f));
		}

		public static Vector3 Average(this IEnumerable<Vector3> points)
		{
			var sum = Vector3.Zero;
			int count = 0;
			foreach (var p in points)
			{
				sum.Plus(p);
				count++;
			}
			return count == 0 ? Vector3.NaN : sum / count;
		}

		public static Vector2 Average(this IEnumerable<Vector2> points)
		{
			var sum = Vector2.Zero;
			int count = 0;
			foreach (var p in points)
			{
				sum += p;
				count++;
			}
			return count == 0 ? new Vector2(double.NaN, double.NaN) : sum / count;
		}

		/// <summary>
		/// The centroid of the points.
		/// </summary>
		public static Vector3 GeometricCenter(this IEnumerable<Vector3> points)
		{
			return Average(points);
		}

		/// <summary>
		/// The smallest and the largest coordinates of the points, each taken on its own.
		/// </summary>
		public static void MinMaxCoordinates(this IEnumerable<Vector3> points, out Vector3 min, out Vector3 max)
		{
			min = new Vector3(double.MaxValue);
			max = new Vector3(double.MinValue);
			foreach (var p in points)
			{
				min = new Vector3(System.Math.Min(min.X1, p.X1), System.Math.Min(min.X2, p.X2), System.Math.Min(min.X3, p.X3));
				max = new Vector3(System.Math.Max(max.X1, p.X1), System.Math.Max(max.X2, p.X2), System.Math.Max(max.X3, p.X3));
			}
		}

		public static void MinMaxCoordinates(this IEnumerable<Vector2> points, out Vector2 min, out Vector2 max)
		{
			min = new Vector2(double.MaxValue, double.MaxValue);
			max = new Vector2(double.MinValue, double.MinValue);
			foreach (var p in points)
			{
				min = new Vector2(System.Math.Min(min.X1, p.X1), System.Math.Min(min.X2, p.X2));
				max = new Vector2(System.Math.Max(max.X1, p.X1), System.Math.Max(max.X2, p.X2));
			}
		}

		/// <summary>
		/// The index of the point nearest to <paramref name="point"/>; -1 for no points.
		/// </summary>
		public static int IndexOfClosest(IList<Vector3> points, Vector3 point)
		{
			int index = -1;
			double best = double.MaxValue;
			for (int i = 0; i < points.Count; i++)
			{
				double d = points[i].DistanceSquared(point);
				if (d < best)
				{
					best = d;
					index = i;
				}
			}
			return index;
		}

		/// <summary>
		/// The point nearest to <paramref name="point"/>.
		/// </summary>
		public static Vector3 ClosestTo(this IList<Vector3> points, Vector3 point)
		{
			return points[IndexOfClosest(points, point)];
		}

		/// <summary>
		/// True when one of the points equals <paramref name="point"/> within <paramref name="tolerance"/>.
		/// </summary>
		public static bool Contains(this IEnumerable<Vector3> points, Vector3 point, double tolerance)
		{
			foreach (var p in points)
			{
				if (p.VectorEqual(point, tolerance))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The index of the point equal to <paramref name="point"/> within <paramref name="tolerance"/>;
		/// when there is none, the point is added and its new index returned.
		/// </summary>
		public static int AddNotContainedAndFindIndex(this IList<Vector3> points, Vector3 point, double tolerance)
		{
			for (int i = 0; i < points.Count; i++)
			{
				if (points[i].VectorEqual(point, tolerance))
				{
					return i;
				}
			}
			points.Add(point);
			return points.Count - 1;
		}

		/// <summary>
		/// True when both lists have the same length and their points are equal one by one.
		/// </summary>
		public static bool ListEquals(IList<Vector3> a, IList<Vector3> b, double tolerance)
		{
			if (a == null || b == null)
			{
				return a == b;
			}
			if (a.Count != b.Count)
			{
				return false;
			}
			for (int i = 0; i < a.Count; i++)
			{
				if (!a[i].VectorEqual(b[i], tolerance))
				{
					return false;
				}
			}
			return true;
		}

		#endregion

		#region transformations

		/// <summary>
		/// <paramref name="transformation"/> followed by <paramref name="other"/>, where a null one is
		/// left out (both null give null).
		/// </summary>
		public static ITransformation<V, double> AppendIfNotNull<V>(this ITransformation<V, double> transformation, ITransformation<V, double> other)
		{
			if (transformation == null)
			{
				return other;
			}
			return other == null ? transformation : transformation.Append(other);
		}

		/// <summary>
		/// Transforms <paramref name="count"/> points of the list from <paramref name="start"/> in place.
		/// </summary>
		public static void TransformPoints(IList<Vector3> points, ITransformation<Vector3, double> transformation, int start, int count)
		{
			var m = ToMatrixD3(transformation);
			for (int i = start; i < start + count; i++)
			{
				points[i] = m.TransformPoint(points[i]);
			}
		}

		/// <summary>
		/// The matrix of the transformation; null gives the identity.
		/// </summary>
		public static MatrixD3 ToMatrixD3(this ITransformation<Vector3, double> transformation)
		{
			switch (transformation)
			{
				case null:
					return MatrixD3.Identity;
				case MatrixD3 m:
					return m;
				case TransformationD3 t:
					return t.Matrix;
				default:
					var origin = transformation.TransformPoint(Vector3.Zero);
					return new MatrixD3
					{
						R1 = new Vector4(transformation.TransformVector(Vector3.E1), 0.0),
						R2 = new Vector4(transformation.TransformVector(Vector3.E2), 0.0),
						R3 = new Vector4(transformation.TransformVector(Vector3.E3), 0.0),
						R4 = new Vector4(origin, 1.0)
					};
			}
		}

		/// <summary>
		/// The matrix of the plane transformation; null gives the identity.
		/// </summary>
		public static MatrixD2 ToMatrixD2(this ITransformation<Vector2, double> transformation)
		{
			switch (transformation)
			{
				case null:
					return MatrixD2.Identity;
				case MatrixD2 m:
					return m;
				default:
					var origin = transformation.TransformPoint(Vector2.Zero);
					var e1 = transformation.TransformVector(Vector2.E1);
					var e2 = transformation.TransformVector(Vector2.E2);
					return new MatrixD2(e1.X1, e1.X2, 0.0, e2.X1, e2.X2, 0.0, origin.X1, origin.X2, 1.0);
			}
		}

		/// <summary>
		/// The offset of the transformation, component by component.
		/// </summary>
		public static (double, double, double) Offsets(this ITransformation<Vector3, double> transformation)
		{
			var offset = ToMatrixD3(transformation).Offset;
			return (offset.X1, offset.X2, offset.X3);
		}

		/// <summary>
		/// The rotation angles of the transformation (radians), AngleX1, AngleX2 and AngleX3 of
		/// <see cref="ToTransformationD3"/>.
		/// </summary>
		public static (double, double, double) Rotations(this ITransformation<Vector3, double> transformation)
		{
			var parts = ToTransformationD3(transformation);
			return (parts.AngleX1, parts.AngleX2, parts.AngleX3);
		}

		/// <summary>
		/// Splits the transformation into scale, rotation angles and offset; null gives the identity.
		/// </summary>
		public static TransformationD3 ToTransformationD3(this ITransformation<Vector3, double> transformation)
		{
			if (transformation is TransformationD3 t)
			{
				return t;
			}
			ToMatrixD3(transformation).Decompose(out var rotation, out var scale, out var offset);
			rotation.ToEulerAngels(out double angleX1, out double angleX3, out double angleX2);
			return new TransformationD3(offset, angleX1, angleX2, angleX3, scale);
		}

		#endregion
	}
}
