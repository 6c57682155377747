using System;
using System.Collections.Generic;
using System.Linq;

namespace LorsaRa.Math.LinearAlgebra.Geometry.D3
{
	/// <summary>
	/// The three-dimensional geometry helpers: normals and areas of polygons, projections, boxes,
	/// cones, and the making of meshes.
	/// </summary>
	public static partial class Helper
	{
		#region Polygons

		/// <summary>
		/// The unit normal of the polygon by Newell's method (the sum of the cross products of the
		/// successive corners), which also works for concave and slightly non-planar polygons;
		/// counterclockwise corners seen from the tip of the normal. NaN for fewer than three
		/// corners or no area.
		/// </summary>
		public static Vector3 NewellsNormal(IEnumerable<Vector3> points)
		{
			Vector3 normal = NewellsVector(points);
			double norm = normal.Norm;
			return norm > 1e-300 ? normal / norm : Vector3.NaN;
		}

		/// <summary>
		/// The sum of Newell: a vector along the normal whose length is twice the area.
		/// </summary>
		static Vector3 NewellsVector(IEnumerable<Vector3> points)
		{
			var list = points as IList<Vector3> ?? points.ToList();
			int count = list.Count;
			if (count < 3)
			{
				return Vector3.Zero;
			}
			// The corners are taken relative to the first one, which keeps the sums accurate far
			// from the origin.
			Vector3 origin = list[0];
			double x = 0, y = 0, z = 0;
			for (int i = 0; i < count; i++)
			{
				Vector3 a = list[i] - origin;
				Vector3 b = list[(i + 1) % count] - origin;
				x += (a.X2 - b.X2) * (a.X3 + b.X3);
				y += (a.X3 - b.X3) * (a.X1 + b.X1);
				z += (a.X1 - b.X1) * (a.X2 + b.X2);
			}
			return new Vector3(x, y, z);
		}

		/// <summary>
		/// The area of the planar polygon with the unit normal <paramref name="normal"/>; negative
		/// when the corners turn clockwise about it.
		/// </summary>
		public static double PolygonArea(IList<Vector3> points, Vector3 normal)
		{
			if (points.Count < 3 || normal.IsNaN())
			{
				return 0;
			}
			return NewellsVector(points).DotProduct(normal) / 2.0;
		}

		/// <summary>
		/// The centroid of the area of the planar polygon (the average of the corners for a
		/// polygon without area).
		/// </summary>
		public static Vector3 PolygonCentroid(IList<Vector3> points)
		{
			Vector3 normal = NewellsNormal(points);
			if (normal.IsNaN())
			{
				return points.Count == 0 ? Vector3.NaN : LinearAlgebra.Helper.Average(points);
			}
			Vector3 origin = points[0];
			Vector3 sum = Vector3.Zero;
			double area = 0;
			for (int i = 1; i < points.Count - 1; i++)
			{
				Vector3 a = points[i] - origin;
				Vector3 b = points[i + 1] - origin;
				double triangle = a.CrossProduct(b).DotProduct(normal) / 2.0;
				sum += (a + b) / 3.0 * triangle;
				area += triangle;
			}
			return System.Math.Abs(area) < 1e-300 ? LinearAlgebra.Helper.Average(points) : origin + sum / area;
		}

		/// <summary>
		/// True when no corner of the polygon turns against its normal (collinear corners are
		/// allowed).
		/// </summary>
		public static bool IsPolygonConvex(this IList<Vector3> points)
		{
			Vector3 normal = NewellsNormal(points);
			if (normal.IsNaN())
			{
				return false;
			}
			int count = points.Count;
			double scale = 0;
			for (int i = 0; i < count; i++)
			{
				scale = System.Math.Max(scale, points[i].DistanceSquared(points[(i + 1) % count]));
			}
			for (int i = 0; i < count; i++)
			{
				Vector3 a = points[(i + count - 1) % count];
				Vector3 b = points[i];
				Vector3 c = points[(i + 1) % count];
				if ((b - a).CrossProduct(c - b).DotProduct(normal) < -1e-12 * scale)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// A unit normal of the plane the points lie in, from the three points spanning the largest
		/// triangle found; NaN when they are collinear.
		/// </summary>
		public static Vector3 PointsNormal(IList<Vector3> points)
		{
			if (points.Count < 3)
			{
				return Vector3.NaN;
			}
			Vector3 a = points[0];
			Vector3 b = a;
			foreach (Vector3 p in points)
			{
				if (p.DistanceSquared(a) > b.DistanceSquared(a))
				{
					b = p;
				}
			}
			Vector3 best = Vector3.Zero;
			foreach (Vector3 p in points)
			{
				Vector3 n = (b - a).CrossProduct(p - a);
				if (n.NormSquared > best.NormSquared)
				{
					best = n;
				}
			}
			return best.IsZero ? Vector3.NaN : best.Normalized;
		}

		/// <summary>
		/// The axis (0, 1, 2) along which <paramref name="normal"/> has its largest component: the
		/// one left out when the plane is projected to a coordinate plane.
		/// </summary>
		public static int DominantAxis(Vector3 normal)
		{
			double x = System.Math.Abs(normal.X1), y = System.Math.Abs(normal.X2), z = System.Math.Abs(normal.X3);
			return x >= y && x >= z ? 0 : y >= z ? 1 : 2;
		}

		/// <summary>
		/// The point projected to the coordinate plane without <paramref name="axis"/>, the other
		/// two taken cyclically, so that counterclockwise in the projection is counterclockwise
		/// about the positive axis.
		/// </summary>
		public static Vector2 Project(Vector3 point, int axis)
		{
			switch (axis)
			{
				case 0: return new Vector2(point.X2, point.X3);
				case 1: return new Vector2(point.X3, point.X1);
				default: return new Vector2(point.X1, point.X2);
			}
		}

		/// <summary>
		/// True when <paramref name="point"/> lies inside the polygon (even-odd rule).
		/// </summary>
		public static bool PolygonContains(IList<Vector2> polygon, Vector2 point)
		{
			bool inside = false;
			int count = polygon.Count;
			for (int i = 0, j = count - 1; i < count; j = i++)
			{
				Vector2 a = polygon[i];
				Vector2 b = polygon[j];
				if ((a.X2 > point.X2) != (b.X2 > point.X2) && point.X1 < (b.X1 - a.X1) * (point.X2 - a.X2) / (b.X2 - a.X2) + a.X1)
				{
					inside = !inside;
				}
			}
			return inside;
		}

		/// <summary>
		/// The distance of <paramref name="point"/> from the outline of the polygon.
		/// </summary>
		public static double PolygonEdgeDistance(IList<Vector2> polygon, Vector2 point)
		{
			double best = double.MaxValue;
			for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
			{
				Vector2 a = polygon[j];
				Vector2 ab = polygon[i] - a;
				double t = ab.NormSquared == 0 ? 0 : System.Math.Clamp((point - a).DotProduct(ab) / ab.NormSquared, 0, 1);
				best = System.Math.Min(best, (a + ab * t).Distance(point));
			}
			return best;
		}

		#endregion

		#region Boxes and cones

		/// <summary>
		/// Grows the box by <paramref name="point"/>; a box of NaN corners is empty and becomes the point.
		/// </summary>
		public static void Grow(Vector3 point, ref Vector3 minCorner, ref Vector3 maxCorner)
		{
			if (minCorner.IsNaN() || maxCorner.IsNaN())
			{
				minCorner = point;
				maxCorner = point;
				return;
			}
			if (point.X1 < minCorner.X1) minCorner.X1 = point.X1;
			if (point.X2 < minCorner.X2) minCorner.X2 = point.X2;
			if (point.X3 < minCorner.X3) minCorner.X3 = point.X3;
			if (point.X1 > maxCorner.X1) maxCorner.X1 = point.X1;
			if (point.X2 > maxCorner.X2) maxCorner.X2 = point.X2;
			if (point.X3 > maxCorner.X3) maxCorner.X3 = point.X3;
		}

		/// <summary>
		/// Grows the box by the points of <paramref name="intersections"/>.
		/// </summary>
		public static void Grow(IEnumerable<PointIntersection<Vector3>> intersections, ref Vector3 minCorner, ref Vector3 maxCorner)
		{
			foreach (PointIntersection<Vector3> intersection in intersections)
			{
				Grow(intersection.Point, ref minCorner, ref maxCorner);
			}
		}

		/// <summary>
		/// Grows the box by the points, each transformed by <paramref name="transformation"/>
		/// (when not null).
		/// </summary>
		public static void Grow(IEnumerable<Vector3> points, ref Vector3 minCorner, ref Vector3 maxCorner, ITransformation<Vector3, double> transformation)
		{
			foreach (Vector3 point in points)
			{
				Grow(transformation == null ? point : transformation.TransformPoint(point), ref minCorner, ref maxCorner);
			}
		}

		/// <summary>
		/// Grows the box by the corners of <paramref name="box"/>, transformed.
		/// </summary>
		public static void Grow(IBoundingBox<Vector3> box, ref Vector3 minCorner, ref Vector3 maxCorner, ITransformation<Vector3, double> transformation)
		{
			if (box != null && !box.IsEmpty)
			{
				Grow(box.Corners, ref minCorner, ref maxCorner, transformation);
			}
		}

		/// <summary>
		/// False when the box (middle and half size) lies wholly outside the cone from
		/// <paramref name="apex"/> about the unit <paramref name="axis"/> whose half angle α is
		/// given as <c>tan²α + 1</c>. The box is taken as its bounding sphere, so the test may
		/// report boxes close outside the cone.
		/// </summary>
		public static bool AABBConeIntersectWithSquaredAngle(Vector3 center, Vector3 halfSize, Vector3 apex, Vector3 axis, double tanAngleSqPlusOne)
		{
			double radius = halfSize.Norm;
			Vector3 d = center - apex;
			if (d.NormSquared <= radius * radius)
			{
				return true;
			}
			double cosSq = 1.0 / tanAngleSqPlusOne;
			double sin = System.Math.Sqrt(System.Math.Max(0.0, 1.0 - cosSq));
			if (sin < 1e-12)
			{
				return false;
			}
			// The cone is moved back along its axis so that it holds every sphere of the radius
			// touching the original cone.
			Vector3 e = d + axis * (radius / sin);
			double along = e.DotProduct(axis);
			return along > 0 && along * along >= e.NormSquared * cosSq;
		}

		#endregion
	}
}
