/*
 * Static routines for three-dimensional meshes: adding faces together with their point and polygon
 * normals, checking and ear-clip triangulating planar faces, computing, negating and transforming
 * normals, merging nearby points, joining coplanar neighbours, and splitting a polygon along cuts.
 * The point normal channel and the polygon normal channel are found by name, and when a mesh lacks
 * one, the code skips it. Many routines end with UpdatePolygonNormals, so the polygon normal
 * channel follows the current corners. Routines that change the topology then call
 * InvalidateCachedValues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;

namespace LorsaRa.Math.LinearAlgebra.Geometry.D3
{
	/// <summary>
	/// The algorithms of the three-dimensional meshes.
	/// </summary>
	internal static class MeshHelper
	{
		/// <summary>
		/// These names are looked up through PointsChannel and ChildrenChannel, whose results are
		/// null-checked before use.
		/// </summary>
		static readonly string NormalsName = CommonChannelsD3.Normal.Name;
		static readonly string PolygonNormalsName = CommonChannelsD3.PolygonNormal.Name;

		#region Faces

		/// <summary>
		/// Adds the face: its points with their channel values, and the polygon (or, without
		/// <paramref name="addPolygon"/>, the triangles of a triangle mesh).
		/// </summary>
		public static void AddFace<G, I>(Mesh<G, I, Vector3> mesh, IList<Vector3> points, IList<Vector3> normals, IList<Vector2> textureCoordinates, ChannelSetDeclaration<Vector3> channels, Action<IndexPolygon> addPolygon)
			where I : IIndexes
		{
			// A face needs at least three points; for fewer, nothing is added, not even the
			// channels.
			if (points.Count < 3)
			{
				return;
			}
			// The channels are declared and synced before the normal list is fetched, so the list
			// written below is the mesh's current one.
			mesh.EnsureChannels(channels);
			mesh.SyncChannels();
			// The face's Newell normal is the fallback for points without a given normal and the
			// value given to every polygon added here.
			Vector3 faceNormal = Helper.NewellsNormal(points);
			List<Vector3> normalData = mesh.PointsChannel<Vector3>(NormalsName)?.Data;
			var indexes = new int[points.Count];
			for (int k = 0; k < points.Count; k++)
			{
				indexes[k] = mesh.AddPoint(points[k]);
				if (normalData != null)
				{
					// Given normals pair with points by position; with 2 normals for 4 points,
					// points 2 and 3 get the face normal.
					normalData[indexes[k]] = normals != null && k < normals.Count ? normals[k] : faceNormal;
				}
			}
			// The child count before adding marks where the new polygon or triangles start; the
			// loop below sets the polygon normal of each of them.
			int firstChild = mesh.ChildrenCount;
			if (addPolygon != null)
			{
				addPolygon(new IndexPolygon(indexes));
			}
			else
			{
				((TriangleMesh)(object)mesh).AddTriangles(indexes, faceNormal);
			}
			List<Vector3> polygonNormals = mesh.ChildrenChannel<Vector3>(PolygonNormalsName)?.Data;
			if (polygonNormals != null)
			{
				for (int c = firstChild; c < mesh.ChildrenCount && c < polygonNormals.Count; c++)
				{
					polygonNormals[c] = faceNormal;
				}
			}
		}

		/// <summary>
		/// True when the part has three distinct points and an area above the tolerance.
		/// </summary>
		public static bool IsValidFace(IList<Vector3> points, IIndexes part, double areaTolerance)
		{
			// Duplicate indexes count once in the set but stay in the corners, so [4,4,7,9] has
			// three distinct points and its area is taken with the repeat.
			var corners = new List<Vector3>(part.Count);
			var distinct = new HashSet<int>();
			for (int k = 0; k < part.Count; k++)
			{
				distinct.Add(part[k]);
				corners.Add(points[part[k]]);
			}
			if (distinct.Count < 3)
			{
				return false;
			}
			// A NaN normal (coincident or collinear corners) also rejects the face; the area is
			// compared as an absolute value, so orientation does not matter.
			Vector3 normal = Helper.NewellsNormal(corners);
			return !normal.IsNaN() && System.Math.Abs(Helper.PolygonArea(corners, normal)) > areaTolerance;
		}

		/// <summary>
		/// The triangles of the planar polygon <paramref name="indexes"/> by ear clipping in the
		/// projection to the coordinate plane most parallel to it; they turn like the polygon.
		/// </summary>
		public static List<IndexTriangle> TriangulateFace(IList<Vector3> points, IList<int> indexes, Vector3 normal)
		{
			var result = new List<IndexTriangle>();
			int count = indexes.Count;
			if (count < 3 || normal.IsNaN())
			{
				return result;
			}
			// The projection drops the normal's largest component; sign flips the 2D cross product
			// so that corners turning with the polygon test positive whichever way the normal
			// points along that axis.
			int axis = Helper.DominantAxis(normal);
			double sign = normal[axis] >= 0 ? 1 : -1;
			// remaining holds positions into indexes, not point indexes; the triangles map back
			// through indexes.
			var remaining = Enumerable.Range(0, count).ToList();
			Vector2 P(int i) => Helper.Project(points[indexes[i]], axis);
			double Cross(int a, int b, int c) => sign * (P(b) - P(a)).CrossProduct(P(c) - P(a));
			// The guard caps the passes at count squared; each pass either clips one ear or
			// returns.
			int guard = 0;
			while (remaining.Count > 3 && guard++ < count * count)
			{
				bool clipped = false;
				for (int k = 0; k < remaining.Count; k++)
				{
					int a = remaining[(k + remaining.Count - 1) % remaining.Count];
					int b = remaining[k];
					int c = remaining[(k + 1) % remaining.Count];
					// A reflex or collinear corner (cross product not positive) cannot be an ear.
					if (Cross(a, b, c) <= 0)
					{
						continue;
					}
					bool ear = true;
					foreach (int o in remaining)
					{
						if (o == a || o == b || o == c)
						{
							continue;
						}
						// Any other remaining corner inside or on an edge of triangle abc (all
						// three cross products not negative) blocks the ear.
						if (Cross(a, b, o) >= 0 && Cross(b, c, o) >= 0 && Cross(c, a, o) >= 0)
						{
							ear = false;
							break;
						}
					}
					if (!ear)
					{
						continue;
					}
					result.Add(new IndexTriangle(indexes[a], indexes[b], indexes[c]));
					// Only b is removed; a and c become neighbours, and the scan restarts from the
					// first position.
					remaining.RemoveAt(k);
					clipped = true;
					break;
				}
				if (!clipped)
				{
					// No ear (a degenerate polygon): the rest is fanned.
					for (int k = 1; k < remaining.Count - 1; k++)
					{
						result.Add(new IndexTriangle(indexes[remaining[0]], indexes[remaining[k]], indexes[remaining[k + 1]]));
					}
					return result;
				}
			}
			// The last three positions make the final triangle; a quad gives one clipped ear and
			// then this one.
			if (remaining.Count == 3)
			{
				result.Add(new IndexTriangle(indexes[remaining[0]], indexes[remaining[1]], indexes[remaining[2]]));
			}
			return result;
		}

		#endregion

		#region Normals

		/// <summary>
		/// The normal channel of the points from the polygon normals, averaged at shared points.
		/// </summary>
		public static void ComputeNormals<G, I>(Mesh<G, I, Vector3> mesh)
			where I : IIndexes
		{
			// The channel is ensured here, so the normal data below is used without a null check.
			mesh.EnsureChannels(new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Normal));
			mesh.SyncChannels();
			List<Vector3> normals = mesh.PointsChannel<Vector3>(NormalsName).Data;
			// Each valid polygon adds its normal to the sum of every corner; a point repeated in
			// one polygon gets it once per occurrence.
			var sums = new Vector3[mesh.Points.Count];
			var corners = new List<Vector3>();
			foreach (I part in mesh.ChildrenIndexes)
			{
				corners.Clear();
				for (int k = 0; k < part.Count; k++)
				{
					corners.Add(mesh.Points[part[k]]);
				}
				Vector3 normal = Helper.NewellsNormal(corners);
				if (normal.IsNaN())
				{
					continue;
				}
				for (int k = 0; k < part.Count; k++)
				{
					sums[part[k]] += normal;
				}
			}
			for (int i = 0; i < sums.Length && i < normals.Count; i++)
			{
				// Points used by no valid polygon keep a zero sum and get a NaN normal.
				normals[i] = sums[i].IsZero ? Vector3.NaN : sums[i].Normalized;
			}
			UpdatePolygonNormals(mesh);
		}

		public static void UpdatePolygonNormals<G, I>(Mesh<G, I, Vector3> mesh)
			where I : IIndexes
		{
			// Each entry is recomputed from the current corners rather than adjusted, so it
			// follows moved points and reversed corner orders; the loop stops at the shorter of
			// children and channel.
			List<Vector3> polygonNormals = mesh.ChildrenChannel<Vector3>(PolygonNormalsName)?.Data;
			if (polygonNormals == null)
			{
				return;
			}
			var corners = new List<Vector3>();
			for (int c = 0; c < mesh.ChildrenCount && c < polygonNormals.Count; c++)
			{
				corners.Clear();
				I part = mesh.ChildrenIndexes[c];
				for (int k = 0; k < part.Count; k++)
				{
					corners.Add(mesh.Points[part[k]]);
				}
				polygonNormals[c] = Helper.NewellsNormal(corners);
			}
		}

		public static void NegateNormals<G, I>(Mesh<G, I, Vector3> mesh, int firstPoint, int endPoint)
			where I : IIndexes
		{
			List<Vector3> normals = mesh.PointsChannel<Vector3>(NormalsName)?.Data;
			if (normals != null)
			{
				// Normals are negated for the range from firstPoint up to, but not including,
				// endPoint, cut off at the channel length.
				for (int i = firstPoint; i < endPoint && i < normals.Count; i++)
				{
					normals[i] = normals[i].Negated;
				}
			}
			UpdatePolygonNormals(mesh);
		}

		public static void OnChildrenImported<G, I>(Mesh<G, I, Vector3> mesh, int firstPoint, bool flipped)
			where I : IIndexes
		{
			// For flipped imports, the normals of the points from firstPoint onward are negated;
			// either branch refreshes the polygon normals.
			if (flipped)
			{
				NegateNormals(mesh, firstPoint, mesh.Points.Count);
			}
			else
			{
				UpdatePolygonNormals(mesh);
			}
		}

		public static void TransformNormals<G, I>(Mesh<G, I, Vector3> mesh, ITransformation<Vector3, double> transformation)
			where I : IIndexes
		{
			foreach (List<Vector3> normals in new[] { mesh.PointsChannel<Vector3>(NormalsName)?.Data, mesh.ChildrenChannel<Vector3>(PolygonNormalsName)?.Data })
			{
				if (normals == null)
				{
					continue;
				}
				for (int i = 0; i < normals.Count; i++)
				{
					// Normals are mapped as vectors and then renormalized; a zero result is kept
					// as zero instead of being normalized.
					Vector3 n = transformation.TransformVector(normals[i]);
					normals[i] = n.IsZero ? n : n.Normalized;
				}
			}
		}

		#endregion

		#region Optimization

		/// <summary>
		/// Merges points closer than the distance tolerance whose first polygons have normals
		/// within the angle tolerance.
		/// </summary>
		public static void MergeOrientedPoints(PolygonMesh mesh, Tolerances tolerances)
		{
			IList<Vector3> points = mesh.Points;
			// Each point takes the normal of the first polygon, in child order, that uses it;
			// unused points stay NaN and merge by distance alone.
			var normals = new Vector3[points.Count];
			for (int i = 0; i < normals.Length; i++)
			{
				normals[i] = Vector3.NaN;
			}
			var corners = new List<Vector3>();
			foreach (IndexPolygon polygon in mesh.ChildrenIndexes)
			{
				corners.Clear();
				polygon.GetValues(points, corners);
				Vector3 normal = Helper.NewellsNormal(corners);
				foreach (int index in polygon.Data)
				{
					if (normals[index].IsNaN())
					{
						normals[index] = normal;
					}
				}
			}
			int[] map = mesh.MergeMap(tolerances.DistanceTolerance);
			// Points merged by distance alone are split again where the orientations differ.
			for (int i = 0; i < map.Length; i++)
			{
				int j = map[i];
				// map[i] is the point that i merges into; if both normals exist and differ by more
				// than the angle tolerance (say 90° against 10°), i keeps its own index.
				if (j != i && !normals[i].IsNaN() && !normals[j].IsNaN() && normals[i].Angle(normals[j]) > tolerances.AngleTolerance)
				{
					map[i] = i;
				}
			}
			for (int c = 0; c < mesh.ChildrenCount; c++)
			{
				var indexes = new List<int>();
				foreach (int index in mesh.ChildrenIndexes[c].Data)
				{
					int mapped = map[index];
					// Consecutive corners that now map to one point collapse, e.g. [3,5,5,8]
					// becomes [3,5,8].
					if (indexes.Count == 0 || indexes[indexes.Count - 1] != mapped)
					{
						indexes.Add(mapped);
					}
				}
				// A last corner equal to the first closes the loop twice, e.g. [3,5,3] becomes
				// [3,5].
				if (indexes.Count > 1 && indexes[0] == indexes[indexes.Count - 1])
				{
					indexes.RemoveAt(indexes.Count - 1);
				}
				mesh.ReplaceChild(c, indexes);
			}
			mesh.RemoveUnusedPoints();
			mesh.InvalidateCachedValues();
		}

		/// <summary>
		/// Joins pairs of neighbouring polygons of one plane while the joined polygon is convex
		/// and not larger than <paramref name="maxArea"/>.
		/// </summary>
		public static void ConnectElements(PolygonMesh mesh, Tolerances tolerances, double maxArea)
		{
			// At most 16 rounds; a round records the owner of each directed edge, and a later
			// polygon with the reverse edge is a neighbour with matching orientation.
			bool joined = true;
			int rounds = 0;
			while (joined && rounds++ < 16)
			{
				joined = false;
				var owner = new Dictionary<IndexLine, int>();
				var removed = new HashSet<int>();
				var corners = new List<Vector3>();
				for (int p = 0; p < mesh.ChildrenCount; p++)
				{
					if (removed.Contains(p))
					{
						continue;
					}
					IndexPolygon polygon = mesh.ChildrenIndexes[p];
					bool done = false;
					foreach (IndexLine edge in IndexLine.Segments(polygon.Data, true))
					{
						// done lets a polygon join at most once per round, after which its
						// remaining edges are not registered.
						if (!done && owner.TryGetValue(edge.Reversed, out int other) && !removed.Contains(other) && other != p)
						{
							// The two polygons are joined only when RestorePolygon gives exactly
							// one outline.
							var union = Geometry.Helper.RestorePolygon(new[] { mesh.ChildrenIndexes[other], polygon }).ToList();
							if (union.Count == 1)
							{
								corners.Clear();
								union[0].GetValues(mesh.Points, corners);
								Vector3 n1 = Face(mesh, other);
								Vector3 n2 = Face(mesh, p);
								Vector3 n = Helper.NewellsNormal(corners);
								// All three normals must be valid, the two faces within the angle
								// tolerance, the union convex and its area at most maxArea.
								if (!n.IsNaN() && !n1.IsNaN() && !n2.IsNaN() && n1.Angle(n2) <= tolerances.AngleTolerance && Helper.IsPolygonConvex(corners) && System.Math.Abs(Helper.PolygonArea(corners, n)) <= maxArea)
								{
									mesh.ReplaceChild(other, union[0].Data);
									removed.Add(p);
									joined = true;
									done = true;
								}
							}
						}
						if (!done)
						{
							owner[edge] = p;
						}
					}
				}
				// Children are removed only after the scan, so the indexes p and other stay valid
				// during it.
				if (removed.Count > 0)
				{
					mesh.KeepChildren(c => !removed.Contains(c));
				}
			}
			// Joining leaves corners along former shared edges; these collinear corners are
			// removed before the normals are refreshed.
			PolygonMesh.RemoveColinearEdges(mesh.Points, mesh.ChildrenIndexes, true);
			UpdatePolygonNormals(mesh);
			mesh.InvalidateCachedValues();
		}

		static Vector3 Face(PolygonMesh mesh, int index)
		{
			return Helper.NewellsNormal(mesh.ChildrenIndexes[index].GetValues(mesh.Points).ToList());
		}

		#endregion

		#region Splitting

		/// <summary>
		/// Splits the polygon along the cuts (see <see cref="PolygonMesh.SplitPolygon"/>); true when
		/// it was divided.
		/// </summary>
		public static bool SplitPolygon(PolygonMesh mesh, MeshIntersectionContext<Vector3> context, int index, IList<PointTuple<Vector3>> cuts, bool removeSplitPolygon, bool keepOnlyCutPieces, double tolerance)
		{
			IndexPolygon polygon = mesh.ChildrenIndexes[index];
			List<int> original = polygon.Data.ToList();
			var corners = original.Select(i => mesh.Points[i]).ToList();
			Vector3 normal = Helper.NewellsNormal(corners);
			// A degenerate polygon or no cuts returns false with the mesh unchanged.
			if (normal.IsNaN() || cuts.Count == 0)
			{
				return false;
			}
			// The context's triangle list and triangulation are reused, so the list is cleared
			// first.
			context.Triangles.Clear();
			DelaunayTriangulation triangulation = context.Triangulation;
			triangulation.ConstraintIntersectionTolerance = tolerance;
			// A null result means the triangulation failed; false is returned before the mesh is
			// touched.
			List<IndexTriangle> triangles = Geometry.Helper.Triangulate(triangulation, context.Triangles, corners, cuts);
			if (triangles == null)
			{
				return false;
			}

			// The regions: triangles joined across edges that are neither on the outline nor cut.
			var constraints = new HashSet<IndexLine>(triangulation.EdgeConstraints.SelectMany(e => new[] { e, e.Reversed }));
			// The constraints are stored in both directions, so the test holds for either
			// triangle's view of an edge.
			for (int i = 0; i < triangulation.BoundaryIndexes.Count; i++)
			{
				var e = new IndexLine(triangulation.BoundaryIndexes[i], triangulation.BoundaryIndexes[(i + 1) % triangulation.BoundaryIndexes.Count]);
				constraints.Add(e);
				constraints.Add(e.Reversed);
			}
			// The cut constraints may have been split at points lying on them.
			var split = new List<PointTuple<Vector3>>(cuts);
			// region[t] is -1 until the flood fill reaches triangle t.
			var region = new int[triangles.Count];
			for (int i = 0; i < region.Length; i++)
			{
				region[i] = -1;
			}
			var byEdge = new Dictionary<IndexLine, int>();
			// byEdge maps each directed triangle edge to its triangle; the neighbour across e is
			// found through e.Reversed.
			for (int t = 0; t < triangles.Count; t++)
			{
				foreach (IndexLine e in IndexLine.Segments(triangles[t].ToArray(), true))
				{
					byEdge[e] = t;
				}
			}
			bool IsCut(IndexLine e)
			{
				if (constraints.Contains(e))
				{
					return true;
				}
				Vector3 a = triangulation.Points[e.Index1];
				Vector3 b = triangulation.Points[e.Index2];
				Vector3 m = (a + b) / 2;
				// An edge also counts as cut when its ends and midpoint all lie within the
				// tolerance of one cut.
				return split.Any(c => Line.SegmentDistance(c.Point1, c.Point2, m) <= tolerance && Line.SegmentDistance(c.Point1, c.Point2, a) <= tolerance && Line.SegmentDistance(c.Point1, c.Point2, b) <= tolerance);
			}
			// Each unreached triangle starts a new region that spreads across edges not cut; one
			// region means the cuts divided nothing.
			int regions = 0;
			for (int t = 0; t < triangles.Count; t++)
			{
				if (region[t] >= 0)
				{
					continue;
				}
				var stack = new Stack<int>();
				stack.Push(t);
				region[t] = regions;
				while (stack.Count > 0)
				{
					int current = stack.Pop();
					foreach (IndexLine e in IndexLine.Segments(triangles[current].ToArray(), true))
					{
						if (IsCut(e) || !byEdge.TryGetValue(e.Reversed, out int neighbour) || region[neighbour] >= 0)
						{
							continue;
						}
						region[neighbour] = regions;
						stack.Push(neighbour);
					}
				}
				regions++;
			}
			// With keepOnlyCutPieces a single region returns false unchanged; otherwise the
			// polygon is re-added as one piece.
			if (regions < 2 && keepOnlyCutPieces)
			{
				return false;
			}

			// The points of the triangulation in the mesh: the corners keep their points.
			var map = new int[triangulation.Points.Count];
			for (int i = 0; i < map.Length; i++)
			{
				// Triangulation points matching a corner within the tolerance reuse its mesh
				// point; the others stay -1 and are added only when a piece uses them.
				int corner = corners.FindIndex(c => c.VectorEqual(triangulation.Points[i], tolerance));
				map[i] = corner >= 0 ? original[corner] : -1;
			}
			for (int r = 0; r < regions; r++)
			{
				var regionTriangles = triangles.Where((_, t) => region[t] == r).ToList();
				foreach (IndexPolygon piece in Geometry.Helper.RestorePolygon(regionTriangles))
				{
					var indexes = new List<int>(piece.Count);
					foreach (int i in piece.Data)
					{
						if (map[i] < 0)
						{
							map[i] = mesh.AddPoint(triangulation.Points[i]);
						}
						indexes.Add(map[i]);
					}
					var pieceCorners = indexes.Select(i => mesh.Points[i]).ToList();
					// A piece whose normal opposes the original's is reversed, so all pieces turn
					// like the polygon.
					if (Helper.NewellsNormal(pieceCorners).DotProduct(normal) < 0)
					{
						indexes.Reverse();
					}
					mesh.AddChild(new IndexPolygon(indexes));
				}
			}
			if (removeSplitPolygon)
			{
				// The pieces are appended before this removal, so index still names the original
				// polygon.
				mesh.ChildrenIndexes.RemoveAt(index);
			}
			UpdatePolygonNormals(mesh);
			mesh.InvalidateCachedValues();
			return true;
		}

		#endregion
	}
}
