using System;
using System.Collections.Generic;

namespace LorsaRa.Math.LinearAlgebra.Geometry.D3
{
	/// <summary>
	/// A bounding volume hierarchy in three dimensions.
	/// </summary>
	public class BoundingVolumeHierarchy<T> : BoundingVolumeHierarchy<T, Vector3>
	{
		public BoundingVolumeHierarchy(IList<T> items, IList<PointTuple<Vector3>> boxes)
			: base(items, boxes)
		{
		}

		/// <summary>
		/// Adds the items whose boxes are not wholly outside <paramref name="frustum"/>.
		/// </summary>
		public void AddIntersectables(List<T> result, Frustum frustum, double tolerance)
		{
			if (frustum == null)
			{
				return;
			}
			AddIntersectables(result, (min, max) => frustum.Contains(min, max, tolerance));
		}
	}

	/// <summary>
	/// A convex region bounded by planes, such as the pyramid from a point through a polygon. Each
	/// plane keeps the points p with <c>Normal · p + D &gt;= 0</c>.
	/// </summary>
	public class Frustum
	{
		readonly List<Vector3> _normals = new List<Vector3>();
		readonly List<double> _ds = new List<double>();

		public int PlaneCount => _normals.Count;

		public void Clear()
		{
			_normals.Clear();
			_ds.Clear();
		}

		/// <summary>
		/// Adds a bounding plane; the points p with <c>normal · p + d &gt;= 0</c> are inside.
		/// </summary>
		public void AddPlane(Vector3 normal, double d)
		{
			_normals.Add(normal);
			_ds.Add(d);
		}

		/// <summary>
		/// False when the box from <paramref name="minCorner"/> to <paramref name="maxCorner"/> lies
		/// wholly outside one of the planes by more than <paramref name="testEpsilon"/>; boxes near a
		/// corner of the region may still be reported inside.
		/// </summary>
		public bool Contains(Vector3 minCorner, Vector3 maxCorner, double testEpsilon)
		{
			for (int i = 0; i < _normals.Count; i++)
			{
				Vector3 n = _normals[i];
				// The corner of the box farthest along the plane normal.
				var p = new Vector3(n.X1 >= 0 ? maxCorner.X1 : minCorner.X1, n.X2 >= 0 ? maxCorner.X2 : minCorner.X2, n.X3 >= 0 ? maxCorner.X3 : minCorner.X3);
				if (n.DotProduct(p) + _ds[i] < -testEpsilon)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// True when <paramref name="point"/> lies inside every plane (within the tolerance).
		/// </summary>
		public bool Contains(Vector3 point, double testEpsilon)
		{
			for (int i = 0; i < _normals.Count; i++)
			{
				if (_normals[i].DotProduct(point) + _ds[i] < -testEpsilon)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Makes <paramref name="frustum"/> (created when null) the region seen from
		/// <paramref name="apex"/> through the convex polygon <paramref name="corners"/>: one plane
		/// through the apex and each edge, and the plane of the polygon, keeping the far side. The
		/// frustum becomes null when the apex lies in the plane of the polygon or the polygon has
		/// fewer than three corners.
		/// </summary>
		public static void SetupFrustum(ref Frustum frustum, Vector3 apex, IList<Vector3> corners)
		{
			if (corners == null || corners.Count < 3)
			{
				frustum = null;
				return;
			}
			Vector3 normal = Helper.NewellsNormal(corners);
			Vector3 center = LinearAlgebra.Helper.Average(corners);
			double apexSide = normal.DotProduct(apex - center);
			if (normal.IsNaN() || System.Math.Abs(apexSide) < 1e-12)
			{
				frustum = null;
				return;
			}
			frustum ??= new Frustum();
			frustum.Clear();

			// The plane of the polygon faces away from the apex.
			Vector3 far = apexSide > 0 ? normal.Negated : normal;
			frustum.AddPlane(far, -far.DotProduct(center));
			for (int i = 0; i < corners.Count; i++)
			{
				Vector3 a = corners[i];
				Vector3 b = corners[(i + 1) % corners.Count];
				Vector3 n = (a - apex).CrossProduct(b - apex);
				if (n.IsZero)
				{
					continue;
				}
				n.Normalize();
				if (n.DotProduct(center - apex) < 0)
				{
					n.Negate();
				}
				frustum.AddPlane(n, -n.DotProduct(apex));
			}
		}
	}
}
