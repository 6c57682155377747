using System;
using System.Collections.Generic;
using System.Linq;

namespace LorsaRa.Math.LinearAlgebra.Geometry.D3
{
	/// <summary>
	/// Planar polygons prepared for line queries: each with its plane and its outline projected
	/// to the coordinate plane most parallel to it, found through a bounding volume hierarchy.
	/// As a solid (a closed mesh) a point is inside when a ray from it crosses the polygons an odd
	/// number of times.
	/// </summary>
	public class PolygonsIntersectable : IIntersectable<Vector3>
	{
		sealed class Part
		{
			public Vector3[] Points;
			public Vector2[] Projected;
			public Vector3 Normal;
			public double D;
			public int Axis;
		}

		readonly List<Part> _parts = new List<Part>();
		readonly BoundingVolumeHierarchy<Part, Vector3> _bvh;
		readonly bool _solid;

		/// <summary>
		/// The polygons given by their corners, transformed by <paramref name="transformation"/>
		/// (when not null); degenerate polygons are left out.
		/// </summary>
		public PolygonsIntersectable(IEnumerable<IList<Vector3>> polygons, ITransformation<Vector3, double> transformation, bool solid)
		{
			_solid = solid;
			var boxes = new List<PointTuple<Vector3>>();
			foreach (IList<Vector3> polygon in polygons)
			{
				Vector3[] points = polygon.ToArray();
				transformation?.TransformPoints(points);
				Vector3 normal = Helper.NewellsNormal(points);
				if (normal.IsNaN())
				{
					continue;
				}
				int axis = Helper.DominantAxis(normal);
				var part = new Part
				{
					Points = points,
					Projected = points.Select(p => Helper.Project(p, axis)).ToArray(),
					Normal = normal,
					D = -normal.DotProduct(LinearAlgebra.Helper.Average(points)),
					Axis = axis,
				};
				var min = new Vector3(double.MaxValue);
				var max = new Vector3(double.MinValue);
				Helper.Grow(points, ref min, ref max, null);
				_parts.Add(part);
				boxes.Add(new PointTuple<Vector3>(min, max));
			}
			_bvh = new BoundingVolumeHierarchy<Part, Vector3>(_parts, boxes);
		}

		public bool IsSolid => _solid;

		List<Part> Candidates(Vector3 lineStart, Vector3 lineDirection, LineTypes lineType, double tolerance)
		{
			var result = new List<Part>();
			_bvh.AddIntersectables(result, ref lineStart, ref lineDirection, lineType, tolerance);
			return result;
		}

		/// <summary>
		/// True when <paramref name="point"/> (in the plane of the part within the tolerance) lies
		/// inside the outline or closer to it than <paramref name="tolerance"/>.
		/// </summary>
		static bool InPart(Part part, Vector3 point, double tolerance)
		{
			Vector2 p = Helper.Project(point, part.Axis);
			if (Helper.PolygonContains(part.Projected, p))
			{
				return true;
			}
			// The projection shrinks distances by the normal component along the axis.
			double scale = System.Math.Abs(part.Normal[part.Axis]);
			return Helper.PolygonEdgeDistance(part.Projected, p) <= tolerance * scale;
		}

		public void IntersectionPoints(List<PointIntersection<Vector3>> buffer, Vector3 lineStart, Vector3 lineDirection, LineTypes lineType = LineTypes.Ray, double tolerance = 1e-6)
		{
			double length = lineDirection.Norm;
			if (length == 0)
			{
				return;
			}
			foreach (Part part in Candidates(lineStart, lineDirection, lineType, tolerance))
			{
				double denominator = part.Normal.DotProduct(lineDirection);
				if (System.Math.Abs(denominator) < 1e-12 * length)
				{
					continue;
				}
				double t = -(part.Normal.DotProduct(lineStart) + part.D) / denominator;
				if (!Geometry.Helper.IsOnLine(lineType, t, tolerance / length))
				{
					continue;
				}
				Vector3 point = lineStart + lineDirection * t;
				if (InPart(part, point, tolerance))
				{
					buffer.Add(new PointIntersection<Vector3>(point, part.Normal));
				}
			}
		}

		public bool Intersects(Vector3 lineStart, Vector3 lineDirection, LineTypes lineType = LineTypes.Ray, double tolerance = 1e-6)
		{
			var buffer = new List<PointIntersection<Vector3>>();
			IntersectionPoints(buffer, lineStart, lineDirection, lineType, tolerance);
			return buffer.Count > 0;
		}

		public bool Intersects(Vector3 point, double tolerance = 1e-6)
		{
			return _solid ? SolidContains(point, tolerance) : SurfaceContains(point, tolerance);
		}

		public bool CurveContains(Vector3 point, double tolerance)
		{
			foreach (Part part in _parts)
			{
				for (int i = 0; i < part.Points.Length; i++)
				{
					if (Line.SegmentDistance(part.Points[i], part.Points[(i + 1) % part.Points.Length], point) <= tolerance)
					{
						return true;
					}
				}
			}
			return false;
		}

		public bool SurfaceContains(Vector3 point, double tolerance)
		{
			var box = new Vector3(tolerance);
			Vector3 min = point - box;
			Vector3 max = point + box;
			var candidates = new List<Part>();
			_bvh.AddIntersectables(candidates, ref min, ref max, 0.0);
			foreach (Part part in candidates)
			{
				if (System.Math.Abs(part.Normal.DotProduct(point) + part.D) <= tolerance && InPart(part, point, tolerance))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// True on the surface or inside: a ray from the point crosses the polygons an odd number of
		/// times (crossings closer than the tolerance counted once). A few skew directions are
		/// tried until one meets no edge.
		/// </summary>
		public bool SolidContains(Vector3 point, double tolerance)
		{
			if (SurfaceContains(point, tolerance))
			{
				return true;
			}
			if (!_solid)
			{
				return false;
			}
			Vector3[] directions =
			{
				new Vector3(0.5773, 0.5774, 0.5775),
				new Vector3(-0.4123, 0.8165, 0.4037),
				new Vector3(0.2673, -0.5345, 0.8018),
			};
			int inside = 0;
			foreach (Vector3 direction in directions)
			{
				var hits = new List<PointIntersection<Vector3>>();
				IntersectionPoints(hits, point, direction, LineTypes.Ray, tolerance);
				var distances = hits.Select(h => (h.Point - point).DotProduct(direction)).OrderBy(d => d).ToList();
				int count = 0;
				double last = double.NegativeInfinity;
				foreach (double d in distances)
				{
					if (d - last > tolerance)
					{
						count++;
						last = d;
					}
				}
				if (count % 2 == 1)
				{
					inside++;
				}
			}
			return inside >= 2;
		}
	}

	/// <summary>
	/// A single point.
	/// </summary>
	public class PointIntersectable : IIntersectable<Vector3>
	{
		readonly Vector3 _point;

		public PointIntersectable(Vector3 point)
		{
			_point = point;
		}

		public void IntersectionPoints(List<PointIntersection<Vector3>> buffer, Vector3 lineStart, Vector3 lineDirection, LineTypes lineType = LineTypes.Ray, double tolerance = 1e-6)
		{
			if (Line.Contains(lineStart, lineDirection, lineType, _point, tolerance))
			{
				buffer.Add(new PointIntersection<Vector3>(_point, Vector3.NaN));
			}
		}

		public bool Intersects(Vector3 lineStart, Vector3 lineDirection, LineTypes lineType = LineTypes.Ray, double tolerance = 1e-6)
		{
			return Line.Contains(lineStart, lineDirection, lineType, _point, tolerance);
		}

		public bool Intersects(Vector3 point, double tolerance = 1e-6) => point.Distance(_point) <= tolerance;

		public bool CurveContains(Vector3 point, double tolerance) => Intersects(point, tolerance);

		public bool SurfaceContains(Vector3 point, double tolerance) => false;

		public bool SolidContains(Vector3 point, double tolerance) => false;
	}

	/// <summary>
	/// Several intersectables as one.
	/// </summary>
	public class CompoundIntersectable : IIntersectable<Vector3>
	{
		readonly IIntersectable<Vector3>[] _items;

		public CompoundIntersectable(IEnumerable<IIntersectable<Vector3>> items)
		{
			_items = items.Where(i => i != null).ToArray();
		}

		public void IntersectionPoints(List<PointIntersection<Vector3>> buffer, Vector3 lineStart, Vector3 lineDirection, LineTypes lineType = LineTypes.Ray, double tolerance = 1e-6)
		{
			foreach (IIntersectable<Vector3> item in _items)
			{
				item.IntersectionPoints(buffer, lineStart, lineDirection, lineType, tolerance);
			}
		}

		public bool Intersects(Vector3 lineStart, Vector3 lineDirection, LineTypes lineType = LineTypes.Ray, double tolerance = 1e-6)
		{
			return _items.Any(i => i.Intersects(lineStart, lineDirection, lineType, tolerance));
		}

		public bool Intersects(Vector3 point, double tolerance = 1e-6) => _items.Any(i => i.Intersects(point, tolerance));

		public bool CurveContains(Vector3 point, double tolerance) => _items.Any(i => i.CurveContains(point, tolerance));

		public bool SurfaceContains(Vector3 point, double tolerance) => _items.Any(i => i.SurfaceContains(point, tolerance));

		public bool SolidContains(Vector3 point, double tolerance) => _items.Any(i => i.SolidContains(point, tolerance));
	}
}
