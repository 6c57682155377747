using System;
using System.Collections.Generic;
using System.Linq;

namespace LorsaRa.Math.LinearAlgebra.Geometry.D3
{
	/// <summary>
	/// Constrained Delaunay triangulation of (nearly) planar points. The points are projected to
	/// the coordinate plane most parallel to them, triangulated incrementally (Bowyer–Watson), and
	/// the edges of the boundary polygon and the <see cref="EdgeConstraints"/> are then forced into
	/// the triangulation by re-triangulating the triangles they cross. With a boundary only the
	/// triangles inside it are kept, else all triangles of the convex hull.
	/// </summary>
	public class DelaunayTriangulation
	{
		public List<Vector3> Points { get; } = new List<Vector3>();

		/// <summary>
		/// The indexes into <see cref="Points"/> of the boundary polygon, in order.
		/// </summary>
		public List<int> BoundaryIndexes { get; } = new List<int>();

		/// <summary>
		/// Edges (indexes into <see cref="Points"/>) that every result triangle respects.
		/// </summary>
		public HashSet<IndexLine> EdgeConstraints { get; } = new HashSet<IndexLine>();

		/// <summary>
		/// The distance below which a point counts as lying on a constraint edge, which then is
		/// split there.
		/// </summary>
		public double ConstraintIntersectionTolerance { get; set; } = 1e-9;

		public void Clear()
		{
			Points.Clear();
			BoundaryIndexes.Clear();
			EdgeConstraints.Clear();
		}

		#region Triangulation

		struct Tri
		{
			public int A, B, C;

			public Tri(int a, int b, int c)
			{
				A = a;
				B = b;
				C = c;
			}

			public bool Has(int v) => A == v || B == v || C == v;
		}

		List<Vector2> _p;
		List<Tri> _tris;
		int[] _alias;
		double _eps;

		/// <summary>
		/// Adds the triangles to <paramref name="triangles"/>. With <paramref name="orientation"/> 1
		/// they turn like the boundary polygon (or, without one, counterclockwise seen from the
		/// side the points face), with -1 the other way, with 0 counterclockwise seen from the
		/// positive side of the axis left out in the projection. <paramref name="indexOffset"/> is
		/// added to every index written.
		/// </summary>
		public void Triangulate(List<IndexTriangle> triangles, int orientation, int indexOffset = 0)
		{
			int n = Points.Count;
			if (n < 3)
			{
				return;
			}

			Vector3 normal = BoundaryIndexes.Count >= 3 ? Helper.NewellsNormal(BoundaryIndexes.Select(i => Points[i]).ToList()) : Vector3.NaN;
			if (normal.IsNaN() || normal.IsZero)
			{
				normal = Helper.PointsNormal(Points);
			}
			if (normal.IsNaN() || normal.IsZero)
			{
				return;
			}
			int axis = Helper.DominantAxis(normal);
			_p = new List<Vector2>(n + 3);
			foreach (Vector3 point in Points)
			{
				_p.Add(Helper.Project(point, axis));
			}

			Vector2 min = new Vector2(double.MaxValue, double.MaxValue);
			Vector2 max = new Vector2(double.MinValue, double.MinValue);
			foreach (Vector2 q in _p)
			{
				min = new Vector2(System.Math.Min(min.X1, q.X1), System.Math.Min(min.X2, q.X2));
				max = new Vector2(System.Math.Max(max.X1, q.X1), System.Math.Max(max.X2, q.X2));
			}
			double size = System.Math.Max(max.X1 - min.X1, max.X2 - min.X2);
			if (size <= 0)
			{
				return;
			}
			_eps = size * 1e-12;

			// The super triangle holds every point well inside.
			Vector2 mid = (min + max) / 2;
			_p.Add(mid + new Vector2(-20 * size, -20 * size));
			_p.Add(mid + new Vector2(20 * size, -20 * size));
			_p.Add(mid + new Vector2(0, 20 * size));
			_tris = new List<Tri> { new Tri(n, n + 1, n + 2) };

			_alias = new int[n];
			for (int i = 0; i < n; i++)
			{
				_alias[i] = Insert(i);
			}

			double constraintTolerance = System.Math.Max(ConstraintIntersectionTolerance, _eps);
			var constraints = new List<IndexLine>();
			for (int i = 0; i < BoundaryIndexes.Count; i++)
			{
				constraints.Add(new IndexLine(BoundaryIndexes[i], BoundaryIndexes[(i + 1) % BoundaryIndexes.Count]));
			}
			constraints.AddRange(EdgeConstraints);
			foreach (IndexLine c in constraints)
			{
				ForceEdge(_alias[c.Index1], _alias[c.Index2], constraintTolerance, 0);
			}

			List<Vector2> boundary = null;
			if (BoundaryIndexes.Count >= 3)
			{
				boundary = BoundaryIndexes.Select(i => _p[i]).ToList();
			}
			bool reverse = orientation != 0 && System.Math.Sign(normal[axis]) * orientation < 0;
			foreach (Tri t in _tris)
			{
				if (t.A >= n || t.B >= n || t.C >= n)
				{
					continue;
				}
				if (boundary != null && !Helper.PolygonContains(boundary, (_p[t.A] + _p[t.B] + _p[t.C]) / 3))
				{
					continue;
				}
				triangles.Add(reverse
					? new IndexTriangle(t.A + indexOffset, t.C + indexOffset, t.B + indexOffset)
					: new IndexTriangle(t.A + indexOffset, t.B + indexOffset, t.C + indexOffset));
			}
			_p = null;
			_tris = null;
			_alias = null;
		}

		double Orient(int a, int b, int c)
		{
			return (_p[b] - _p[a]).CrossProduct(_p[c] - _p[a]);
		}

		/// <summary>
		/// True when <paramref name="d"/> lies inside the circumcircle of the counterclockwise
		/// triangle a, b, c.
		/// </summary>
		bool InCircle(int a, int b, int c, int d)
		{
			Vector2 pa = _p[a] - _p[d];
			Vector2 pb = _p[b] - _p[d];
			Vector2 pc = _p[c] - _p[d];
			double det = (pa.X1 * pa.X1 + pa.X2 * pa.X2) * (pb.X1 * pc.X2 - pc.X1 * pb.X2)
				- (pb.X1 * pb.X1 + pb.X2 * pb.X2) * (pa.X1 * pc.X2 - pc.X1 * pa.X2)
				+ (pc.X1 * pc.X1 + pc.X2 * pc.X2) * (pa.X1 * pb.X2 - pb.X1 * pa.X2);
			return det > 0;
		}

		/// <summary>
		/// Inserts point i; returns the index it is known under (an earlier point at the same
		/// place).
		/// </summary>
		int Insert(int i)
		{
			for (int j = 0; j < i; j++)
			{
				if (_alias[j] == j && _p[j].DistanceSquared(_p[i]) <= _eps * _eps)
				{
					return j;
				}
			}
			var bad = new List<int>();
			for (int k = 0; k < _tris.Count; k++)
			{
				Tri t = _tris[k];
				if (InCircle(t.A, t.B, t.C, i))
				{
					bad.Add(k);
				}
			}
			if (bad.Count == 0)
			{
				// A point on an edge of a triangle: the triangles of that edge are re-made.
				for (int k = 0; k < _tris.Count; k++)
				{
					Tri t = _tris[k];
					if (Orient(t.A, t.B, i) >= -_eps * _eps && Orient(t.B, t.C, i) >= -_eps * _eps && Orient(t.C, t.A, i) >= -_eps * _eps)
					{
						bad.Add(k);
					}
				}
			}
			var edges = new Dictionary<IndexLine, int>();
			foreach (int k in bad)
			{
				Tri t = _tris[k];
				foreach (IndexLine e in new[] { new IndexLine(t.A, t.B), new IndexLine(t.B, t.C), new IndexLine(t.C, t.A) })
				{
					if (edges.ContainsKey(e.Reversed))
					{
						edges.Remove(e.Reversed);
					}
					else
					{
						edges[e] = 0;
					}
				}
			}
			for (int k = bad.Count - 1; k >= 0; k--)
			{
				_tris.RemoveAt(bad[k]);
			}
			foreach (IndexLine e in edges.Keys)
			{
				if (System.Math.Abs(Orient(e.Index1, e.Index2, i)) > _eps * _eps)
				{
					_tris.Add(Orient(e.Index1, e.Index2, i) > 0 ? new Tri(e.Index1, e.Index2, i) : new Tri(e.Index2, e.Index1, i));
				}
			}
			return i;
		}

		bool HasEdge(int a, int b)
		{
			foreach (Tri t in _tris)
			{
				if (t.Has(a) && t.Has(b))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Makes a-b an edge of the triangulation: a point lying on the segment splits it, the
		/// triangles it crosses are removed and the two sides re-triangulated.
		/// </summary>
		void ForceEdge(int a, int b, double tolerance, int depth)
		{
			if (a == b || depth > 64 || HasEdge(a, b))
			{
				return;
			}
			Vector2 pa = _p[a];
			Vector2 pb = _p[b];
			Vector2 ab = pb - pa;
			double length = ab.Norm;
			int n = _alias.Length;
			for (int v = 0; v < n; v++)
			{
				if (v == a || v == b || _alias[v] != v)
				{
					continue;
				}
				double t = (_p[v] - pa).DotProduct(ab) / (length * length);
				if (t > 0 && t < 1 && System.Math.Abs(ab.CrossProduct(_p[v] - pa)) / length <= tolerance)
				{
					ForceEdge(a, v, tolerance, depth + 1);
					ForceEdge(v, b, tolerance, depth + 1);
					return;
				}
			}

			var crossed = new List<int>();
			for (int k = 0; k < _tris.Count; k++)
			{
				Tri t = _tris[k];
				if (CrossesSegment(t.A, t.B, a, b) || CrossesSegment(t.B, t.C, a, b) || CrossesSegment(t.C, t.A, a, b))
				{
					crossed.Add(k);
				}
			}
			if (crossed.Count == 0)
			{
				return;
			}

			// The outline of the crossed triangles, split by a-b into the chain left of it and the
			// chain right of it.
			var next = new Dictionary<int, int>();
			var edges = new HashSet<IndexLine>();
			foreach (int k in crossed)
			{
				Tri t = _tris[k];
				edges.Add(new IndexLine(t.A, t.B));
				edges.Add(new IndexLine(t.B, t.C));
				edges.Add(new IndexLine(t.C, t.A));
			}
			foreach (IndexLine e in edges)
			{
				if (!edges.Contains(e.Reversed))
				{
					next[e.Index1] = e.Index2;
				}
			}
			if (!next.ContainsKey(a) || !next.ContainsKey(b))
			{
				return;
			}
			var right = new List<int>();
			for (int v = next[a]; v != b; v = next[v])
			{
				if (right.Count > next.Count || !next.ContainsKey(v))
				{
					return;
				}
				right.Add(v);
			}
			var left = new List<int>();
			for (int v = next[b]; v != a; v = next[v])
			{
				if (left.Count > next.Count || !next.ContainsKey(v))
				{
					return;
				}
				left.Add(v);
			}
			for (int k = crossed.Count - 1; k >= 0; k--)
			{
				_tris.RemoveAt(crossed[k]);
			}
			// The outline runs counterclockwise: from a to b the right-hand chain, from b back to
			// a the left-hand one.
			FillPseudoPolygon(a, b, right);
			FillPseudoPolygon(b, a, left);
		}

		bool CrossesSegment(int p, int q, int a, int b)
		{
			if (p == a || p == b || q == a || q == b)
			{
				return false;
			}
			double o1 = Orient(a, b, p);
			double o2 = Orient(a, b, q);
			double o3 = Orient(p, q, a);
			double o4 = Orient(p, q, b);
			return ((o1 > 0 && o2 < 0) || (o1 < 0 && o2 > 0)) && ((o3 > 0 && o4 < 0) || (o3 < 0 && o4 > 0));
		}

		/// <summary>
		/// Triangulates the polygon a, chain..., b (counterclockwise) with a-b as one edge, each
		/// triangle on a-b taking the chain point that leaves no other in its circumcircle.
		/// </summary>
		void FillPseudoPolygon(int a, int b, List<int> chain)
		{
			if (chain.Count == 0)
			{
				return;
			}
			int ci = 0;
			for (int i = 1; i < chain.Count; i++)
			{
				if (Orient(b, a, chain[ci]) > 0 ? InCircle(b, a, chain[ci], chain[i]) : InCircle(a, b, chain[ci], chain[i]))
				{
					ci = i;
				}
			}
			int c = chain[ci];
			FillPseudoPolygon(a, c, chain.GetRange(0, ci));
			FillPseudoPolygon(c, b, chain.GetRange(ci + 1, chain.Count - ci - 1));
			_tris.Add(Orient(a, b, c) > 0 ? new Tri(a, b, c) : new Tri(b, a, c));
		}

		#endregion
	}
}
