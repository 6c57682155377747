using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;

namespace LorsaRa.Math.Geometry
{
	/// <summary>
	/// Simplifies a triangle mesh by collapsing edges (Garland and Heckbert): each point keeps the
	/// quadric of the planes of its triangles, and the edges whose collapse moves the surface
	/// least go first. Edges on the border of the mesh are collapsed only along the border, and no
	/// collapse turns a triangle over.
	/// </summary>
	public class QuadricMeshSimplification
	{
		struct Quadric
		{
			public double A, B, C, D, E, F, G, H, I, J;

			public static Quadric FromPlane(Vector3 n, double d)
			{
				return new Quadric { A = n.X1 * n.X1, B = n.X1 * n.X2, C = n.X1 * n.X3, D = n.X1 * d, E = n.X2 * n.X2, F = n.X2 * n.X3, G = n.X2 * d, H = n.X3 * n.X3, I = n.X3 * d, J = d * d };
			}

			public static Quadric operator +(Quadric a, Quadric b)
			{
				return new Quadric { A = a.A + b.A, B = a.B + b.B, C = a.C + b.C, D = a.D + b.D, E = a.E + b.E, F = a.F + b.F, G = a.G + b.G, H = a.H + b.H, I = a.I + b.I, J = a.J + b.J };
			}

			public double Error(Vector3 p)
			{
				double x = p.X1, y = p.X2, z = p.X3;
				return A * x * x + 2 * B * x * y + 2 * C * x * z + 2 * D * x + E * y * y + 2 * F * y * z + 2 * G * y + H * z * z + 2 * I * z + J;
			}
		}

		sealed class Vertex
		{
			public Vector3 Position;
			public Quadric Q;
			public bool Border;
			public List<int> Triangles = new List<int>();
		}

		sealed class Tri
		{
			public int[] V = new int[3];
			public double[] Error = new double[4];
			public bool Deleted;
			public bool Dirty;
			public Vector3 Normal;
		}

		readonly List<Vertex> _vertices;
		readonly List<Tri> _triangles;

		public QuadricMeshSimplification(IList<Vector3> points, IList<IndexTriangle> triangles)
		{
			_vertices = points.Select(p => new Vertex { Position = p }).ToList();
			_triangles = triangles.Select(t => new Tri { V = new[] { t.Index1, t.Index2, t.Index3 } }).ToList();
		}

		/// <summary>
		/// Collapses edges until at most <paramref name="targetCount"/> triangles are left (or no
		/// edge can go); a higher <paramref name="aggressiveness"/> lets the allowed error grow
		/// faster between the passes.
		/// </summary>
		public void SimplifyMesh(int targetCount, double aggressiveness = 7)
		{
			int deleted = 0;
			int start = _triangles.Count;
			Initialize();
			for (int iteration = 0; iteration < 100 && start - deleted > targetCount; iteration++)
			{
				if (iteration % 5 == 0 && iteration > 0)
				{
					Compact();
				}
				foreach (Tri t in _triangles)
				{
					t.Dirty = false;
				}
				double threshold = 1e-9 * System.Math.Pow(iteration + 3, aggressiveness);
				for (int ti = 0; ti < _triangles.Count && start - deleted > targetCount; ti++)
				{
					Tri t = _triangles[ti];
					if (t.Deleted || t.Dirty || t.Error[3] > threshold)
					{
						continue;
					}
					for (int j = 0; j < 3; j++)
					{
						if (t.Error[j] >= threshold)
						{
							continue;
						}
						int i0 = t.V[j], i1 = t.V[(j + 1) % 3];
						Vertex v0 = _vertices[i0], v1 = _vertices[i1];
						if (v0.Border != v1.Border)
						{
							continue;
						}
						EdgeError(i0, i1, out Vector3 p);
						if (Flips(i0, i1, p) || Flips(i1, i0, p))
						{
							continue;
						}
						v0.Position = p;
						v0.Q = v0.Q + v1.Q;
						deleted += Collapse(i0, i1);
						break;
					}
				}
			}
			Compact();
		}

		/// <summary>
		/// The simplified mesh (only the points still used).
		/// </summary>
		public TriangleMesh GetTriangleMesh()
		{
			var map = new Dictionary<int, int>();
			var points = new List<Vector3>();
			var triangles = new List<IndexTriangle>();
			foreach (Tri t in _triangles.Where(t => !t.Deleted))
			{
				var indexes = new int[3];
				for (int k = 0; k < 3; k++)
				{
					if (!map.TryGetValue(t.V[k], out int index))
					{
						map[t.V[k]] = index = points.Count;
						points.Add(_vertices[t.V[k]].Position);
					}
					indexes[k] = index;
				}
				triangles.Add(new IndexTriangle(indexes[0], indexes[1], indexes[2]));
			}
			return new TriangleMesh(points, triangles);
		}

		void Initialize()
		{
			foreach (Tri t in _triangles)
			{
				Vector3 p0 = _vertices[t.V[0]].Position;
				Vector3 n = (_vertices[t.V[1]].Position - p0).CrossProduct(_vertices[t.V[2]].Position - p0);
				t.Normal = n.IsZero ? Vector3.Zero : n.Normalized;
				Quadric q = Quadric.FromPlane(t.Normal, -t.Normal.DotProduct(p0));
				foreach (int v in t.V)
				{
					_vertices[v].Q = _vertices[v].Q + q;
				}
			}
			// An edge used by one triangle only is on the border.
			var edges = new Dictionary<(int, int), int>();
			foreach (Tri t in _triangles)
			{
				for (int k = 0; k < 3; k++)
				{
					int a = t.V[k], b = t.V[(k + 1) % 3];
					var key = (System.Math.Min(a, b), System.Math.Max(a, b));
					edges[key] = edges.TryGetValue(key, out int c) ? c + 1 : 1;
				}
			}
			foreach (var edge in edges.Where(e => e.Value == 1))
			{
				_vertices[edge.Key.Item1].Border = true;
				_vertices[edge.Key.Item2].Border = true;
			}
			RebuildReferences();
			foreach (Tri t in _triangles)
			{
				UpdateErrors(t);
			}
		}

		void RebuildReferences()
		{
			foreach (Vertex v in _vertices)
			{
				v.Triangles.Clear();
			}
			for (int ti = 0; ti < _triangles.Count; ti++)
			{
				if (!_triangles[ti].Deleted)
				{
					foreach (int v in _triangles[ti].V)
					{
						_vertices[v].Triangles.Add(ti);
					}
				}
			}
		}

		void UpdateErrors(Tri t)
		{
			for (int k = 0; k < 3; k++)
			{
				t.Error[k] = EdgeError(t.V[k], t.V[(k + 1) % 3], out _);
			}
			t.Error[3] = System.Math.Min(t.Error[0], System.Math.Min(t.Error[1], t.Error[2]));
		}

		/// <summary>
		/// The error of collapsing the edge and the point it collapses to: the point of least
		/// quadric error when the quadric is regular, else the best of the ends and the middle.
		/// </summary>
		double EdgeError(int i0, int i1, out Vector3 point)
		{
			Quadric q = _vertices[i0].Q + _vertices[i1].Q;
			bool border = _vertices[i0].Border && _vertices[i1].Border;
			double det = q.A * (q.E * q.H - q.F * q.F) - q.B * (q.B * q.H - q.F * q.C) + q.C * (q.B * q.F - q.E * q.C);
			if (!border && System.Math.Abs(det) > 1e-12)
			{
				// Solves the 3x3 system of the gradient of the quadric by Cramer's rule.
				double x = -(q.D * (q.E * q.H - q.F * q.F) - q.B * (q.G * q.H - q.F * q.I) + q.C * (q.G * q.F - q.E * q.I)) / det;
				double y = -(q.A * (q.G * q.H - q.I * q.F) - q.D * (q.B * q.H - q.F * q.C) + q.C * (q.B * q.I - q.G * q.C)) / det;
				double z = -(q.A * (q.E * q.I - q.F * q.G) - q.B * (q.B * q.I - q.G * q.C) + q.D * (q.B * q.F - q.E * q.C)) / det;
				point = new Vector3(x, y, z);
				return q.Error(point);
			}
			Vector3 a = _vertices[i0].Position, b = _vertices[i1].Position, m = (a + b) / 2;
			double ea = q.Error(a), eb = q.Error(b), em = q.Error(m);
			double best = System.Math.Min(ea, System.Math.Min(eb, em));
			point = best == ea ? a : best == eb ? b : m;
			return best;
		}

		/// <summary>
		/// True when moving the point <paramref name="i0"/> to <paramref name="p"/> would turn over
		/// or squeeze one of its triangles that does not hold <paramref name="i1"/>.
		/// </summary>
		bool Flips(int i0, int i1, Vector3 p)
		{
			foreach (int ti in _vertices[i0].Triangles)
			{
				Tri t = _triangles[ti];
				if (t.Deleted || t.V.Contains(i1))
				{
					continue;
				}
				int s = Array.IndexOf(t.V, i0);
				Vector3 a = _vertices[t.V[(s + 1) % 3]].Position - p;
				Vector3 b = _vertices[t.V[(s + 2) % 3]].Position - p;
				if (a.IsZero || b.IsZero)
				{
					return true;
				}
				a.Normalize();
				b.Normalize();
				if (System.Math.Abs(a.DotProduct(b)) > 0.999)
				{
					return true;
				}
				Vector3 n = a.CrossProduct(b);
				if (n.IsZero || n.Normalized.DotProduct(t.Normal) < 0.2)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Moves the triangles of <paramref name="i1"/> to <paramref name="i0"/>; the triangles of
		/// the edge are deleted. Returns their number.
		/// </summary>
		int Collapse(int i0, int i1)
		{
			int deleted = 0;
			foreach (int ti in _vertices[i1].Triangles.ToList())
			{
				Tri t = _triangles[ti];
				if (t.Deleted)
				{
					continue;
				}
				if (t.V.Contains(i0))
				{
					t.Deleted = true;
					deleted++;
					continue;
				}
				t.V[Array.IndexOf(t.V, i1)] = i0;
				t.Dirty = true;
				_vertices[i0].Triangles.Add(ti);
			}
			foreach (int ti in _vertices[i0].Triangles)
			{
				Tri t = _triangles[ti];
				if (t.Deleted)
				{
					continue;
				}
				Vector3 p0 = _vertices[t.V[0]].Position;
				Vector3 n = (_vertices[t.V[1]].Position - p0).CrossProduct(_vertices[t.V[2]].Position - p0);
				t.Normal = n.IsZero ? t.Normal : n.Normalized;
				t.Dirty = true;
				UpdateErrors(t);
			}
			_vertices[i1].Triangles.Clear();
			return deleted;
		}

		void Compact()
		{
			_triangles.RemoveAll(t => t.Deleted);
			RebuildReferences();
		}
	}
}
