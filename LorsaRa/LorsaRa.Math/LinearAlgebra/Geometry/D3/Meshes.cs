using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;

namespace LorsaRa.Math.LinearAlgebra.Geometry.D3
{
	/// <summary>
	/// A mesh of planar polygons.
	/// </summary>
	public class PolygonMesh : Mesh<Polygon, IndexPolygon, Vector3>, IPolygonMesh<Vector3>, ISurface<Vector3>, ISolid, IArea
	{
		BoundingVolumeHierarchy<int, Vector3> _bvh;

		public PolygonMesh()
			: this(new List<Vector3>(), new List<IndexPolygon>())
		{
		}

		public PolygonMesh(IList<Vector3> points, IList<IndexPolygon> polygons)
			: base(points, polygons)
		{
		}

		public override string Name => nameof(PolygonMesh);

		public bool IsValidSurface => ChildrenCount > 0;

		public bool IsValidSolid => ChildrenCount > 3 && IsClosedSurface();

		/// <summary>
		/// The sum of the areas of the polygons.
		/// </summary>
		public double Area
		{
			get
			{
				double area = 0;
				var points = new List<Vector3>();
				foreach (IndexPolygon polygon in ChildrenIndexes)
				{
					points.Clear();
					polygon.GetValues(Points, points);
					area += System.Math.Abs(Helper.PolygonArea(points, Helper.NewellsNormal(points)));
				}
				return area;
			}
		}

		/// <summary>
		/// A hierarchy over the polygons (its items are the polygon indexes), made when first asked.
		/// </summary>
		public BoundingVolumeHierarchy<int, Vector3> BVH => _bvh ??= Geometry.Helper.CreateBVH(Points, ChildrenIndexes, node => node.DataCount > BoundingVolumeHierarchy<int, Vector3>.DefaultLeafSize);

		public override void InvalidateCachedValues()
		{
			base.InvalidateCachedValues();
			_bvh = null;
		}

		protected internal override IndexPolygon CreateChild(IList<int> indexes) => new IndexPolygon(indexes);

		public override Polygon CreateGeometry(int index)
		{
			var points = new List<Vector3>();
			ChildrenIndexes[index].GetValues(Points, points);
			Transformation?.TransformPoints(points);
			return new Polygon(points);
		}

		/// <summary>
		/// Adds the polygon of the points at <paramref name="indexes"/>.
		/// </summary>
		public void Add(params int[] indexes)
		{
			AddChild(new IndexPolygon(indexes));
			InvalidateCachedValues();
		}

		public override void AddSurfacePart(IList<Vector3> points, IList<Vector3> normals, IList<Vector2> textureCoordinates, ChannelSetDeclaration<Vector3> channels)
		{
			MeshHelper.AddFace(this, points, normals, textureCoordinates, channels, AddChild);
			InvalidateCachedValues();
		}

		public override void AddCurvePart(IList<Vector3> points, bool closed, ChannelSetDeclaration<Vector3> channels)
		{
		}

		protected override bool IsValidPart(IndexPolygon part, Tolerances tolerances)
		{
			return MeshHelper.IsValidFace(Points, part, tolerances.AreaTolerance);
		}

		/// <summary>
		/// Removes the polygons with fewer than three distinct points or an area not above
		/// <paramref name="areaTolerance"/>.
		/// </summary>
		public void RemoveInvalidParts(double areaTolerance = 1e-12)
		{
			KeepChildren(c => MeshHelper.IsValidFace(Points, ChildrenIndexes[c], areaTolerance));
			InvalidateCachedValues();
		}

		public void EnsurePointsAreNotSharedAcrossPolygons() => EnsurePointsAreNotShared();

		/// <summary>
		/// Sets the normal channel of the points (made when missing) from the normals of the
		/// polygons: a point shared by several polygons gets the average.
		/// </summary>
		public void ComputeNormals() => MeshHelper.ComputeNormals(this);

		/// <summary>
		/// Turns every polygon the other way.
		/// </summary>
		public void Flip()
		{
			for (int c = 0; c < ChildrenCount; c++)
			{
				ReplaceChild(c, Indexes(ChildrenIndexes[c]).Reverse().ToArray());
			}
			MeshHelper.NegateNormals(this, 0, Points.Count);
			InvalidateCachedValues();
			OnMeshChanged();
		}

		protected override void OnChildrenImported(int firstPoint, bool flipped)
		{
			MeshHelper.OnChildrenImported(this, firstPoint, flipped);
		}

		protected override void TransformChannels(ITransformation<Vector3, double> transformation)
		{
			MeshHelper.TransformNormals(this, transformation);
		}

		public void Mesh(IMesh<Vector3> mesh, ISurfaceMeshParameters<Vector3> parameters)
		{
			for (int c = 0; c < ChildrenCount; c++)
			{
				CreateGeometry(c).Mesh(mesh, parameters);
			}
		}

		public override IIntersectable<Vector3> CreateIntersectable(ITransformation<Vector3, double> transformation = null)
		{
			return new PolygonsIntersectable(ChildrenIndexes.Select(p => (IList<Vector3>)p.GetValues(Points).ToArray()), Total(transformation), true);
		}

		/// <summary>
		/// True when every edge is used by two polygons in opposite directions (points at the
		/// same place counting as one).
		/// </summary>
		bool IsClosedSurface()
		{
			int[] same = MergeMap(1e-9);
			var edges = new Dictionary<IndexLine, int>();
			foreach (IndexPolygon polygon in ChildrenIndexes)
			{
				foreach (IndexLine edge in IndexLine.Segments(polygon.Data.Select(i => same[i]).ToList(), true))
				{
					if (edges.TryGetValue(edge.Reversed, out int count) && count > 0)
					{
						edges[edge.Reversed] = count - 1;
					}
					else
					{
						edges[edge] = edges.TryGetValue(edge, out int own) ? own + 1 : 1;
					}
				}
			}
			return edges.Count > 0 && edges.Values.All(v => v == 0);
		}

		/// <summary>
		/// Merges the points closer than the distance tolerance whose polygons turn the same way
		/// (normals closer than the angle tolerance); points of differently turned faces stay apart.
		/// </summary>
		public void RemoveDuplicitPointsWithTheSameOrientation(Tolerances tolerances)
		{
			MeshHelper.MergeOrientedPoints(this, tolerances);
		}

		/// <summary>
		/// Joins neighbouring polygons of one plane while the joined polygon stays convex and its
		/// area does not exceed <paramref name="maxArea"/>.
		/// </summary>
		public void ConnectElements(Tolerances tolerances, double maxArea)
		{
			MeshHelper.ConnectElements(this, tolerances, maxArea);
		}

		/// <summary>
		/// Removes from the polygons the corners lying on the line of their neighbours.
		/// </summary>
		public void RemoveColinearEdges()
		{
			RemoveColinearEdges(Points, ChildrenIndexes, true);
			InvalidateCachedValues();
		}

		/// <summary>
		/// Removes from the polygons the corners lying on the line of their neighbours; with
		/// <paramref name="onlyUnshared"/> only corners no other polygon uses.
		/// </summary>
		public static void RemoveColinearEdges(IList<Vector3> points, IList<IndexPolygon> polygons, bool onlyUnshared)
		{
			var uses = new Dictionary<int, int>();
			foreach (IndexPolygon polygon in polygons)
			{
				foreach (int index in polygon.Data.Distinct())
				{
					uses[index] = uses.TryGetValue(index, out int count) ? count + 1 : 1;
				}
			}
			foreach (IndexPolygon polygon in polygons)
			{
				List<int> data = polygon.Data;
				bool removed = true;
				while (removed && data.Count > 3)
				{
					removed = false;
					for (int i = 0; i < data.Count && data.Count > 3; i++)
					{
						Vector3 a = points[data[(i + data.Count - 1) % data.Count]];
						Vector3 b = points[data[i]];
						Vector3 c = points[data[(i + 1) % data.Count]];
						if (onlyUnshared && uses[data[i]] > 1)
						{
							continue;
						}
						if (Line.SegmentDistance(a, c, b) <= 1e-9 * (1 + a.Distance(c)))
						{
							data.RemoveAt(i);
							removed = true;
							i--;
						}
					}
				}
			}
		}

		/// <summary>
		/// Joins two polygons sharing an edge (in opposite directions) and lying in one plane into
		/// one; true when a pair was joined.
		/// </summary>
		public static bool RemoveUnnecessaryEdges(IList<IndexPolygon> polygons)
		{
			var owner = new Dictionary<IndexLine, int>();
			for (int p = 0; p < polygons.Count; p++)
			{
				foreach (IndexLine edge in IndexLine.Segments(polygons[p].Data, true))
				{
					if (owner.TryGetValue(edge.Reversed, out int other) && other != p)
					{
						var joined = Geometry.Helper.RestorePolygon(new[] { polygons[other], polygons[p] }).ToList();
						if (joined.Count == 1)
						{
							polygons[other] = joined[0];
							polygons.RemoveAt(p);
							return true;
						}
					}
					owner[edge] = p;
				}
			}
			return false;
		}

		/// <summary>
		/// The segments where the polygons meet the plane <c>normal · p + d = 0</c>.
		/// </summary>
		public PlaneIntersection Intersection(Vector3 normal, double d, double tolerance)
		{
			var result = new PlaneIntersection();
			var points = new List<Vector3>();
			foreach (IndexPolygon polygon in ChildrenIndexes)
			{
				points.Clear();
				polygon.GetValues(Points, points);
				Transformation?.TransformPoints(points);
				var crossings = new List<Vector3>();
				for (int i = 0; i < points.Count; i++)
				{
					Vector3 a = points[i];
					Vector3 b = points[(i + 1) % points.Count];
					double da = normal.DotProduct(a) + d;
					double db = normal.DotProduct(b) + d;
					if (System.Math.Abs(da) <= tolerance)
					{
						crossings.Add(a);
					}
					else if ((da < -tolerance && db > tolerance) || (da > tolerance && db < -tolerance))
					{
						crossings.Add(a + (b - a) * (da / (da - db)));
					}
				}
				for (int i = 1; i < crossings.Count; i += 2)
				{
					if (crossings[i - 1].Distance(crossings[i]) > tolerance)
					{
						result.Segments.Add(new PointTuple<Vector3>(crossings[i - 1], crossings[i]));
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Splits both meshes where their polygons meet (each polygon cut along the lines where
		/// the polygons of the other mesh cross it).
		/// </summary>
		public void IntersectPolygonPolygon(PolygonMesh mesh, double tolerance)
		{
			Helper.IntersectPolygonPolygon(this, mesh, tolerance, true);
		}

		/// <summary>
		/// Splits the polygon <paramref name="index"/> along the <paramref name="segmentCuts"/>:
		/// the pieces are added at the end (corners of the polygon keep their points and channel
		/// values, new points get default values) and, with <paramref name="removeSplitPolygon"/>,
		/// the polygon is removed. With <paramref name="keepOnlyCutPieces"/> a polygon the cuts do
		/// not divide is left as it is.
		/// </summary>
		public void SplitPolygon(MeshIntersectionContext<Vector3> context, int index, IList<PointTuple<Vector3>> segmentCuts, bool removeSplitPolygon, bool keepOnlyCutPieces, double tolerance)
		{
			MeshHelper.SplitPolygon(this, context, index, segmentCuts, removeSplitPolygon, keepOnlyCutPieces, tolerance);
		}

		public class Activator : MeshActivator
		{
			public override object CreateObject(IDeserializationData data) => new PolygonMesh();
		}
	}

	/// <summary>
	/// A mesh of triangles.
	/// </summary>
	public class TriangleMesh : Mesh<Triangle, IndexTriangle, Vector3>, ISurface<Vector3>
	{
		public TriangleMesh()
			: this(new List<Vector3>(), new List<IndexTriangle>())
		{
		}

		public TriangleMesh(IList<Vector3> points, IList<IndexTriangle> triangles)
			: base(points, triangles)
		{
		}

		public override string Name => nameof(TriangleMesh);

		public bool IsValidSurface => ChildrenCount > 0;

		protected internal override IndexTriangle CreateChild(IList<int> indexes) => new IndexTriangle(indexes[0], indexes[1], indexes[2]);

		public override Triangle CreateGeometry(int index)
		{
			IndexTriangle t = ChildrenIndexes[index];
			var triangle = new Triangle(Points[t.Index1], Points[t.Index2], Points[t.Index3]);
			if (Transformation != null)
			{
				triangle.Transform(Transformation);
			}
			return triangle;
		}

		public override void AddSurfacePart(IList<Vector3> points, IList<Vector3> normals, IList<Vector2> textureCoordinates, ChannelSetDeclaration<Vector3> channels)
		{
			MeshHelper.AddFace(this, points, normals, textureCoordinates, channels, null);
			InvalidateCachedValues();
		}

		internal void AddTriangles(IList<int> indexes, Vector3 normal)
		{
			foreach (IndexTriangle t in MeshHelper.TriangulateFace(Points, indexes, normal))
			{
				AddChild(t);
			}
		}

		public override void AddCurvePart(IList<Vector3> points, bool closed, ChannelSetDeclaration<Vector3> channels)
		{
		}

		protected override bool IsValidPart(IndexTriangle part, Tolerances tolerances)
		{
			return part.Index1 != part.Index2 && part.Index2 != part.Index3 && part.Index3 != part.Index1 && MeshHelper.IsValidFace(Points, part, tolerances.AreaTolerance);
		}

		public void EnsurePointsAreNotSharedAcrossTriangles() => EnsurePointsAreNotShared();

		protected override void OnChildrenImported(int firstPoint, bool flipped)
		{
			MeshHelper.OnChildrenImported(this, firstPoint, flipped);
		}

		protected override void TransformChannels(ITransformation<Vector3, double> transformation)
		{
			MeshHelper.TransformNormals(this, transformation);
		}

		public void Flip()
		{
			for (int c = 0; c < ChildrenCount; c++)
			{
				IndexTriangle t = ChildrenIndexes[c];
				ReplaceChild(c, new[] { t.Index1, t.Index3, t.Index2 });
			}
			MeshHelper.NegateNormals(this, 0, Points.Count);
			InvalidateCachedValues();
			OnMeshChanged();
		}

		public void Mesh(IMesh<Vector3> mesh, ISurfaceMeshParameters<Vector3> parameters)
		{
			for (int c = 0; c < ChildrenCount; c++)
			{
				CreateGeometry(c).Mesh(mesh, parameters);
			}
		}

		public override IIntersectable<Vector3> CreateIntersectable(ITransformation<Vector3, double> transformation = null)
		{
			return CreateIntersectable(this, transformation, null, false, false);
		}

		/// <summary>
		/// The intersectable of the triangles of <paramref name="mesh"/> (of those at
		/// <paramref name="triangleIndexes"/> when given), transformed; with
		/// <paramref name="solid"/> it answers <c>SolidContains</c> by counting crossings, with
		/// <paramref name="flipped"/> the normals of the hits point the other way.
		/// </summary>
		public static IIntersectable<Vector3> CreateIntersectable(TriangleMesh mesh, ITransformation<Vector3, double> transformation, IList<int> triangleIndexes, bool flipped, bool solid)
		{
			IEnumerable<IndexTriangle> triangles = triangleIndexes == null ? mesh.ChildrenIndexes : triangleIndexes.Select(i => mesh.ChildrenIndexes[i]);
			return new PolygonsIntersectable(triangles.Select(t => (IList<Vector3>)(flipped ? new[] { mesh.Points[t.Index1], mesh.Points[t.Index3], mesh.Points[t.Index2] } : new[] { mesh.Points[t.Index1], mesh.Points[t.Index2], mesh.Points[t.Index3] })), mesh.Total(transformation), solid);
		}

		public class Activator : MeshActivator
		{
			public override object CreateObject(IDeserializationData data) => new TriangleMesh();
		}
	}

	/// <summary>
	/// A mesh of polylines (closed ones end with their first point).
	/// </summary>
	public class PolylineMesh : Mesh<Polyline, IndexPolyline, Vector3>, ICurve<Vector3>
	{
		public PolylineMesh()
			: this(new List<Vector3>(), new List<IndexPolyline>())
		{
		}

		public PolylineMesh(IList<Vector3> points, IList<IndexPolyline> polylines)
			: base(points, polylines)
		{
		}

		/// <summary>
		/// The polylines of plane points, laid in the plane z = 0 (as the nodes of the plane show them).
		/// </summary>
		public PolylineMesh(IList<Vector2> points, IList<IndexPolyline> polylines)
			: this(points.Select(p => new Vector3(p, 0)).ToList(), polylines)
		{
		}

		public override string Name => nameof(PolylineMesh);

		protected internal override IndexPolyline CreateChild(IList<int> indexes) => new IndexPolyline(indexes);

		protected override bool IsClosed(IndexPolyline part) => false;

		public override Polyline CreateGeometry(int index)
		{
			var points = new List<Vector3>();
			ChildrenIndexes[index].GetValues(Points, points);
			Transformation?.TransformPoints(points);
			return new Polyline(points);
		}

		/// <summary>
		/// Adds the polyline of the points at <paramref name="indexes"/> (with
		/// <paramref name="closed"/> back to the first).
		/// </summary>
		public void Add(bool closed, params int[] indexes)
		{
			AddChild(new IndexPolyline(closed && indexes.Length > 0 ? indexes.Concat(new[] { indexes[0] }) : indexes));
			InvalidateCachedValues();
		}

		public override void AddSurfacePart(IList<Vector3> points, IList<Vector3> normals, IList<Vector2> textureCoordinates, ChannelSetDeclaration<Vector3> channels)
		{
			AddCurvePart(points, true, channels);
		}

		public override void AddCurvePart(IList<Vector3> points, bool closed, ChannelSetDeclaration<Vector3> channels)
		{
			EnsureChannels(channels);
			var indexes = new List<int>(points.Count + 1);
			foreach (Vector3 point in points)
			{
				indexes.Add(AddPoint(point));
			}
			if (closed && indexes.Count > 2)
			{
				indexes.Add(indexes[0]);
			}
			AddChild(new IndexPolyline(indexes));
			InvalidateCachedValues();
		}

		protected override bool IsValidPart(IndexPolyline part, Tolerances tolerances)
		{
			return part.Data.Distinct().Count() > 1;
		}

		public void Mesh(IMesh<Vector3> mesh, ICurveMeshParameters<Vector3> parameters)
		{
			for (int c = 0; c < ChildrenCount; c++)
			{
				CreateGeometry(c).Mesh(mesh, parameters);
			}
		}

		public override IIntersectable<Vector3> CreateIntersectable(ITransformation<Vector3, double> transformation = null)
		{
			ITransformation<Vector3, double> total = Total(transformation);
			return new CompoundIntersectable(ChildrenIndexes.Select(p =>
			{
				Vector3[] points = p.GetValues(Points).ToArray();
				total?.TransformPoints(points);
				return (IIntersectable<Vector3>)new Polyline.PolylineIntersectable(points, false);
			}));
		}

		public class Activator : MeshActivator
		{
			public override object CreateObject(IDeserializationData data) => new PolylineMesh();
		}
	}

	/// <summary>
	/// The buffers of the splitting of polygons: the triangulation and the lists it uses.
	/// </summary>
	public class MeshIntersectionContext<V>
	{
		public MeshIntersectionContext(DelaunayTriangulation triangulation)
		{
			Triangulation = triangulation ?? new DelaunayTriangulation();
		}

		public DelaunayTriangulation Triangulation { get; }

		public List<IndexTriangle> Triangles { get; } = new List<IndexTriangle>();

		public List<V> Points { get; } = new List<V>();

		public List<PointTuple<Vector3>> Cuts { get; } = new List<PointTuple<Vector3>>();

		public void Clear()
		{
			Triangulation.Clear();
			Triangles.Clear();
			Points.Clear();
			Cuts.Clear();
		}
	}
}
