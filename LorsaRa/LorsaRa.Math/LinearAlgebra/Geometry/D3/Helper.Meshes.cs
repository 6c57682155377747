using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;

namespace LorsaRa.Math.LinearAlgebra.Geometry.D3
{
	public static partial class Helper
	{
		#region Making meshes

		/// <summary>
		/// An empty polygon mesh with the surface channels of <paramref name="parameters"/>, with
		/// room for the given numbers of points and polygons.
		/// </summary>
		public static PolygonMesh CreatePolygonMesh(this ISurfaceMeshParameters<Vector3> parameters, int pointsCount = 0, int polygonsCount = 0)
		{
			var mesh = new PolygonMesh(new List<Vector3>(pointsCount), new List<IndexPolygon>(polygonsCount));
			mesh.EnsureChannels(parameters?.RequiredSurfaceChannels);
			return mesh;
		}

		/// <summary>
		/// A polygon mesh of the given points and polygons, with the surface channels of
		/// <paramref name="parameters"/>.
		/// </summary>
		public static PolygonMesh CreatePolygonMesh(this ISurfaceMeshParameters<Vector3> parameters, List<Vector3> points, List<IndexPolygon> polygons)
		{
			var mesh = new PolygonMesh(points, polygons);
			mesh.EnsureChannels(parameters?.RequiredSurfaceChannels);
			return mesh;
		}

		public static TriangleMesh CreateTriangleMesh(this ISurfaceMeshParameters<Vector3> parameters, int pointsCount = 0, int trianglesCount = 0)
		{
			var mesh = new TriangleMesh(new List<Vector3>(pointsCount), new List<IndexTriangle>(trianglesCount));
			mesh.EnsureChannels(parameters?.RequiredSurfaceChannels);
			return mesh;
		}

		public static PolylineMesh CreatePolylineMesh(ICurveMeshParameters<Vector3> parameters, int pointsCount = 0, int polylinesCount = 0)
		{
			var mesh = new PolylineMesh(new List<Vector3>(pointsCount), new List<IndexPolyline>(polylinesCount));
			mesh.EnsureChannels(parameters?.RequiredCurveChannels);
			return mesh;
		}

		/// <summary>
		/// The geometry meshed into polygons (its transformation applied).
		/// </summary>
		public static PolygonMesh ToPolygons(this IMeshable<ISurfaceMeshParameters<Vector3>, Vector3> geometry, ISurfaceMeshParameters<Vector3> parameters)
		{
			PolygonMesh mesh = CreatePolygonMesh(parameters);
			geometry.Mesh(mesh, parameters);
			return mesh;
		}

		/// <summary>
		/// The geometry meshed into triangles (its transformation applied).
		/// </summary>
		public static TriangleMesh ToTriangles(this IMeshable<ISurfaceMeshParameters<Vector3>, Vector3> geometry, ISurfaceMeshParameters<Vector3> parameters)
		{
			TriangleMesh mesh = CreateTriangleMesh(parameters);
			geometry.Mesh(mesh, parameters);
			return mesh;
		}

		/// <summary>
		/// The outline of the surface meshed into polylines.
		/// </summary>
		public static PolylineMesh ToPolylines(this IMeshable<ISurfaceMeshParameters<Vector3>, Vector3> geometry, ISurfaceMeshParameters<Vector3> parameters)
		{
			PolylineMesh mesh = CreatePolylineMesh(parameters);
			geometry.Mesh(mesh, parameters);
			return mesh;
		}

		/// <summary>
		/// The curve meshed into polylines.
		/// </summary>
		public static PolylineMesh ToPolylines(this IMeshable<ICurveMeshParameters<Vector3>, Vector3> geometry, ICurveMeshParameters<Vector3> parameters)
		{
			PolylineMesh mesh = CreatePolylineMesh(parameters);
			geometry.Mesh(mesh, parameters);
			return mesh;
		}

		/// <summary>
		/// True for a surface whose outline turns only one way: a convex polygon, a rectangle or
		/// an ellipse.
		/// </summary>
		public static bool IsConvex(this IGeometry<Vector3> surface)
		{
			switch (surface)
			{
				case Triangle _:
				case Rectangle _:
				case Ellipse _:
					return true;
				case Polygon polygon:
					return polygon.IsConvex;
				default:
					return false;
			}
		}

		/// <summary>
		/// The rectangle facing <paramref name="normal"/> whose corners are the points of the
		/// polygon (corners on a straight edge left out), each within <paramref name="tolerance"/>;
		/// null when the polygon is not such a rectangle.
		/// </summary>
		public static Rectangle PolygonPointsToRectangle(IList<Vector3> points, Vector3 normal, GeometryWithBorderModes mode = GeometryWithBorderModes.Solid, double tolerance = 1e-6)
		{
			if (points == null || normal.IsNaN() || normal.IsZero)
			{
				return null;
			}
			List<Vector3> corners = RemoveColinearPoints(points, true, tolerance);
			if (corners.Count != 4)
			{
				return null;
			}
			normal = normal.Normalized;
			Vector3 p0 = corners[0];
			Vector3 e0 = corners[1] - p0;
			double width = e0.Norm;
			if (width <= tolerance)
			{
				return null;
			}
			Vector3 u = e0 / width;
			Vector3 v = normal.CrossProduct(u);
			double height = (corners[3] - p0).DotProduct(v);
			Vector3 side = v * height;
			Vector3[] expected = { p0, p0 + e0, p0 + e0 + side, p0 + side };
			for (int i = 0; i < 4; i++)
			{
				if (corners[i].Distance(expected[i]) > tolerance)
				{
					return null;
				}
			}
			Vector3 center = p0 + e0 / 2 + side / 2;
			return new Rectangle(new Size2(width, System.Math.Abs(height)), OriginLocation.Center, mode)
			{
				Transformation = new MatrixD3(u.X1, u.X2, u.X3, 0, v.X1, v.X2, v.X3, 0, normal.X1, normal.X2, normal.X3, 0, center.X1, center.X2, center.X3, 1),
			};
		}

		/// <summary>
		/// The normal channel of the points of <paramref name="mesh"/> from its polygons.
		/// </summary>
		public static void ComputeNormals(PolygonMesh mesh)
		{
			mesh.ComputeNormals();
		}

		/// <summary>
		/// Adds the planar polygon to the mesh; when <paramref name="maxPartSize"/> is finite and
		/// the polygon larger, it is cut by a grid of that step in its plane into parts.
		/// </summary>
		public static void MeshPlanarPolygon(IList<Vector3> points, Vector3 normal, IList<Vector3> pointNormals, IMesh<Vector3> mesh, double maxPartSize, ChannelSetDeclaration<Vector3> channels)
		{
			if (points.Count < 3 || normal.IsNaN())
			{
				return;
			}
			if (double.IsInfinity(maxPartSize) || maxPartSize <= 0)
			{
				mesh.AddSurfacePart(points, pointNormals, null, channels);
				return;
			}
			// The frame of the plane: u along the longest edge, v = normal × u.
			Vector3 u = Vector3.Zero;
			for (int i = 0; i < points.Count; i++)
			{
				Vector3 e = points[(i + 1) % points.Count] - points[i];
				if (e.NormSquared > u.NormSquared)
				{
					u = e;
				}
			}
			u.Normalize();
			Vector3 v = normal.CrossProduct(u);
			Vector3 origin = points[0];
			var plane = points.Select(p => new Vector2((p - origin).DotProduct(u), (p - origin).DotProduct(v))).ToList();
			double minU = plane.Min(p => p.X1), maxU = plane.Max(p => p.X1);
			double minV = plane.Min(p => p.X2), maxV = plane.Max(p => p.X2);
			int nu = System.Math.Max(1, (int)System.Math.Ceiling((maxU - minU) / maxPartSize - 1e-9));
			int nv = System.Math.Max(1, (int)System.Math.Ceiling((maxV - minV) / maxPartSize - 1e-9));
			if (nu == 1 && nv == 1)
			{
				mesh.AddSurfacePart(points, pointNormals, null, channels);
				return;
			}
			double du = (maxU - minU) / nu, dv = (maxV - minV) / nv;
			var part = new List<Vector3>();
			var normals = new List<Vector3>();
			for (int i = 0; i < nu; i++)
			{
				for (int j = 0; j < nv; j++)
				{
					List<Vector2> cell = ClipToBox(plane, minU + i * du, minU + (i + 1) * du, minV + j * dv, minV + (j + 1) * dv);
					if (cell.Count < 3)
					{
						continue;
					}
					part.Clear();
					normals.Clear();
					foreach (Vector2 q in cell)
					{
						part.Add(origin + u * q.X1 + v * q.X2);
						normals.Add(normal);
					}
					if (System.Math.Abs(PolygonArea(part, normal)) > 1e-12)
					{
						mesh.AddSurfacePart(part, pointNormals == null ? null : normals, null, channels);
					}
				}
			}
		}

		/// <summary>
		/// The polygon clipped to the box (Sutherland–Hodgman).
		/// </summary>
		static List<Vector2> ClipToBox(List<Vector2> polygon, double minX, double maxX, double minY, double maxY)
		{
			List<Vector2> result = polygon;
			result = Clip(result, p => p.X1 - minX, (a, b) => a + (b - a) * ((minX - a.X1) / (b.X1 - a.X1)));
			result = Clip(result, p => maxX - p.X1, (a, b) => a + (b - a) * ((maxX - a.X1) / (b.X1 - a.X1)));
			result = Clip(result, p => p.X2 - minY, (a, b) => a + (b - a) * ((minY - a.X2) / (b.X2 - a.X2)));
			result = Clip(result, p => maxY - p.X2, (a, b) => a + (b - a) * ((maxY - a.X2) / (b.X2 - a.X2)));
			return result;
		}

		static List<Vector2> Clip(List<Vector2> polygon, Func<Vector2, double> inside, Func<Vector2, Vector2, Vector2> crossing)
		{
			var result = new List<Vector2>(polygon.Count + 4);
			for (int i = 0; i < polygon.Count; i++)
			{
				Vector2 a = polygon[i];
				Vector2 b = polygon[(i + 1) % polygon.Count];
				bool ia = inside(a) >= 0;
				bool ib = inside(b) >= 0;
				if (ia)
				{
					result.Add(a);
				}
				if (ia != ib)
				{
					result.Add(crossing(a, b));
				}
			}
			return result;
		}

		/// <summary>
		/// The points without the corners lying on the line of their neighbours (within
		/// <paramref name="tolerance"/>) and without repeated successive points.
		/// </summary>
		public static List<Vector3> RemoveColinearPoints(IList<Vector3> points, bool closed, double tolerance)
		{
			var result = new List<Vector3>();
			foreach (Vector3 p in points)
			{
				if (result.Count == 0 || result[result.Count - 1].Distance(p) > tolerance)
				{
					result.Add(p);
				}
			}
			if (closed && result.Count > 1 && result[0].Distance(result[result.Count - 1]) <= tolerance)
			{
				result.RemoveAt(result.Count - 1);
			}
			bool removed = true;
			while (removed && result.Count > (closed ? 3 : 2))
			{
				removed = false;
				int first = closed ? 0 : 1;
				int last = closed ? result.Count : result.Count - 1;
				for (int i = first; i < last; i++)
				{
					Vector3 a = result[(i + result.Count - 1) % result.Count];
					Vector3 c = result[(i + 1) % result.Count];
					if (Line.SegmentDistance(a, c, result[i]) <= tolerance)
					{
						result.RemoveAt(i);
						removed = true;
						break;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// A tube along E3 from 0 to <paramref name="height"/>: an elliptic shell with the outer
		/// half axes r1 at the bottom and r2 at the top, the wall thicknesses t1 and t2, and the
		/// rings closing the ends; <paramref name="segments"/> around.
		/// </summary>
		public static PolygonMesh CreateTubeMesh(double r1x, double r1y, double r2x, double r2y, double t1, double t2, double height, int segments)
		{
			segments = System.Math.Max(3, segments);
			var mesh = new PolygonMesh();
			Vector3 Ring(double rx, double ry, double z, int i)
			{
				double a = 2 * System.Math.PI * i / segments;
				return new Vector3(rx * System.Math.Cos(a), ry * System.Math.Sin(a), z);
			}
			for (int i = 0; i < segments; i++)
			{
				int j = i + 1;
				Vector3 ob0 = Ring(r1x, r1y, 0, i), ob1 = Ring(r1x, r1y, 0, j);
				Vector3 ot0 = Ring(r2x, r2y, height, i), ot1 = Ring(r2x, r2y, height, j);
				Vector3 ib0 = Ring(r1x - t1, r1y - t1, 0, i), ib1 = Ring(r1x - t1, r1y - t1, 0, j);
				Vector3 it0 = Ring(r2x - t2, r2y - t2, height, i), it1 = Ring(r2x - t2, r2y - t2, height, j);
				mesh.AddSurfacePart(new[] { ob0, ob1, ot1, ot0 }, null, null, null);
				mesh.AddSurfacePart(new[] { ib1, ib0, it0, it1 }, null, null, null);
				mesh.AddSurfacePart(new[] { ob1, ob0, ib0, ib1 }, null, null, null);
				mesh.AddSurfacePart(new[] { ot0, ot1, it1, it0 }, null, null, null);
			}
			mesh.RemoveInvalidParts();
			return mesh;
		}

		#endregion

		#region Isolines

		/// <summary>
		/// Adds the segments where the values (one for each point of the triangle mesh, linear in
		/// each triangle) equal <paramref name="value"/>.
		/// </summary>
		public static void GenerateIsoLine(TriangleMesh mesh, IList<double> values, double value, List<PointTuple<Vector3>> isolines)
		{
			foreach (IndexTriangle t in mesh.ChildrenIndexes)
			{
				var crossings = new List<Vector3>(3);
				int[] corners = { t.Index1, t.Index2, t.Index3 };
				for (int k = 0; k < 3; k++)
				{
					int a = corners[k];
					int b = corners[(k + 1) % 3];
					double va = values[a] - value;
					double vb = values[b] - value;
					// An edge is crossed where the sign changes; a corner exactly at the value
					// counts for the edge starting there.
					if ((va < 0 && vb >= 0) || (va >= 0 && vb < 0))
					{
						crossings.Add(mesh.Points[a] + (mesh.Points[b] - mesh.Points[a]) * (va / (va - vb)));
					}
				}
				if (crossings.Count == 2 && crossings[0].Distance(crossings[1]) > 1e-12)
				{
					isolines.Add(new PointTuple<Vector3>(crossings[0], crossings[1]));
				}
			}
		}

		/// <summary>
		/// Adds to <paramref name="polylineMesh"/> the isolines of the point channel
		/// <paramref name="channelName"/> of the triangle mesh, one polyline per chain of segments,
		/// with the value of each in the part channel "IsoValues".
		/// </summary>
		public static void FromDoubleChannelIsolines(PolylineMesh polylineMesh, TriangleMesh mesh, ICurveMeshParameters<Vector3> parameters, string channelName, IEnumerable<double> isoValues)
		{
			IList<double> values = mesh.PointsChannelData<double>(channelName);
			if (values == null)
			{
				return;
			}
			polylineMesh.EnsureChannels(new ChannelSetDeclaration<Vector3>(CommonChannelsD3.IsoValues));
			List<double> isoChannel = polylineMesh.ChildrenChannel<double>(CommonChannelsD3.IsoValues.Name).Data;
			var segments = new List<PointTuple<Vector3>>();
			foreach (double value in isoValues)
			{
				segments.Clear();
				GenerateIsoLine(mesh, values, value, segments);
				foreach (List<Vector3> chain in Chain(segments, 1e-9))
				{
					polylineMesh.AddCurvePart(chain, false, parameters?.RequiredCurveChannels);
					isoChannel[isoChannel.Count - 1] = value;
				}
			}
		}

		/// <summary>
		/// The segments joined end to end into polylines.
		/// </summary>
		static IEnumerable<List<Vector3>> Chain(List<PointTuple<Vector3>> segments, double tolerance)
		{
			var left = new LinkedList<PointTuple<Vector3>>(segments);
			while (left.Count > 0)
			{
				PointTuple<Vector3> first = left.First.Value;
				left.RemoveFirst();
				var chain = new LinkedList<Vector3>(new[] { first.Point1, first.Point2 });
				bool grown = true;
				while (grown)
				{
					grown = false;
					for (LinkedListNode<PointTuple<Vector3>> node = left.First; node != null; node = node.Next)
					{
						PointTuple<Vector3> s = node.Value;
						if (s.Point1.VectorEqual(chain.Last.Value, tolerance)) chain.AddLast(s.Point2);
						else if (s.Point2.VectorEqual(chain.Last.Value, tolerance)) chain.AddLast(s.Point1);
						else if (s.Point2.VectorEqual(chain.First.Value, tolerance)) chain.AddFirst(s.Point1);
						else if (s.Point1.VectorEqual(chain.First.Value, tolerance)) chain.AddFirst(s.Point2);
						else continue;
						left.Remove(node);
						grown = true;
						break;
					}
				}
				yield return chain.ToList();
			}
		}

		#endregion

		#region Splitting meshes

		/// <summary>
		/// Cuts the polygons of <paramref name="first"/> along the lines where the polygons of
		/// <paramref name="second"/> cross them (with <paramref name="includeCoplanar"/> also along
		/// the outlines of polygons lying in the same plane); with <paramref name="splitSecond"/>
		/// the second is cut by the first too. <paramref name="firstPolygons"/> limits the polygons
		/// of the first that are cut (all when null). True when the meshes meet.
		/// </summary>
		public static bool IntersectPolygonPolygon(PolygonMesh first, PolygonMesh second, double tolerance, bool splitSecond = false, IList<int> firstPolygons = null, bool includeCoplanar = false)
		{
			first.ApplyTransformation(false);
			second.ApplyTransformation(false);
			bool met = Split(first, second, tolerance, firstPolygons, includeCoplanar);
			if (splitSecond)
			{
				met |= Split(second, first, tolerance, null, includeCoplanar);
			}
			return met;
		}

		static bool Split(PolygonMesh mesh, PolygonMesh by, double tolerance, IList<int> polygons, bool includeCoplanar)
		{
			var comparer = new VectorEqualityComparer<Vector3>(tolerance);
			var intersections = new List<PointIntersection<Vector3>>();
			var cutIntersections = new List<Vector3>();
			var context = new MeshIntersectionContext<Vector3>(new DelaunayTriangulation());
			var byPolygons = new List<int>();
			var cutsOf = new Dictionary<int, List<PointTuple<Vector3>>>();
			bool met = false;
			IEnumerable<int> indexes = polygons ?? Enumerable.Range(0, mesh.ChildrenCount);
			foreach (int i in indexes.ToList())
			{
				var points = mesh.ChildrenIndexes[i].GetValues(mesh.Points).ToList();
				Vector3 normal = NewellsNormal(points);
				if (normal.IsNaN())
				{
					continue;
				}
				var min = new Vector3(double.MaxValue);
				var max = new Vector3(double.MinValue);
				Grow(points, ref min, ref max, null);
				byPolygons.Clear();
				by.BVH.AddIntersectables(byPolygons, ref min, ref max, tolerance);
				IIntersectable<Vector3> own = Polygon.CreatePolygonIntersectable(points);
				PointTuple<Vector3>[] ownSegments = PolylineBase<Vector3>.CreateTupleSegments(points.ToArray(), true).ToArray();
				var cuts = new List<PointTuple<Vector3>>();
				foreach (int j in byPolygons)
				{
					var other = by.ChildrenIndexes[j].GetValues(by.Points).ToList();
					Vector3 otherNormal = NewellsNormal(other);
					if (otherNormal.IsNaN())
					{
						continue;
					}
					PointTuple<Vector3>[] otherSegments = PolylineBase<Vector3>.CreateTupleSegments(other.ToArray(), true).ToArray();
					IIntersectable<Vector3> otherIntersectable = Polygon.CreatePolygonIntersectable(other);
					if (normal.CrossProduct(otherNormal).Norm < 1e-9)
					{
						if (!includeCoplanar || Plane.PointDistance(normal, Plane.DistanceFromOrigin(points[0], normal), other[0]) > tolerance)
						{
							continue;
						}
						// The outline of the other polygon where it lies in this one.
						int before = cuts.Count;
						var outline = Polygon.CreatePolylineIntersectable(points);
						foreach (PointTuple<Vector3> segment in otherSegments)
						{
							Polygon.SegmentIntersectionCuts(segment.Point1, segment.Point2, own, outline, intersections, tolerance, cuts);
						}
						met |= cuts.Count > before;
						continue;
					}
					int count = cuts.Count;
					Polygon.IntersectionCuts(own, otherIntersectable, ownSegments, otherSegments, normal, otherNormal, tolerance, false, comparer, intersections, cutIntersections, cuts);
					met |= cuts.Count > count;
				}
				if (cuts.Count > 0)
				{
					cutsOf[i] = cuts;
				}
			}
			// The polygons are cut from the last so that the indexes still to cut stay valid.
			foreach (int i in cutsOf.Keys.OrderByDescending(k => k))
			{
				context.Clear();
				MeshHelper.SplitPolygon(mesh, context, i, cutsOf[i], true, true, tolerance);
			}
			return met;
		}

		#endregion
	}
}
