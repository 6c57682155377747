// Stand-in for the Embree ray tracing kernel: a scene of triangle mesh instances that, once
// committed, answers nearest-hit and occlusion queries for single rays and packets of 4, 8 and 16.
// The committed triangles (placed by their instance transformations) go into one bounding volume
// hierarchy (binned surface area heuristic); rays meet the triangles by the Möller–Trumbore test,
// both faces counting. Queries only read the committed data, so threads may share a scene.
using System;
using System.Collections.Generic;

namespace Embree
{
	public class Scene : IDisposable
	{
		/// <summary>
		/// Packet rays given distances stop this far short of them, as the radiosity's single rays
		/// stop short of their target by its surface offset, so that the target does not block itself.
		/// </summary>
		public const float TargetOffset = 0.001f;

		private const int MaxLeafSize = 4;
		private const int MaxDepth = 56;
		private const int BinCount = 16;
		private const float BarycentricTolerance = 1e-6f;

		private readonly List<SceneNode> _nodes = new List<SceneNode>();
		private bool _committed;

		// Triangles in BVH order: first vertex, the two edges from it, instance and primitive id.
		private float[] _v0x, _v0y, _v0z, _e1x, _e1y, _e1z, _e2x, _e2y, _e2z;
		private uint[] _instIds, _primIds;

		// Flattened hierarchy: bounds, and either the first triangle and count of a leaf, or the
		// index of the left child (the right one follows it) with count 0.
		private float[] _bounds;
		private int[] _firstOrLeft;
		private int[] _counts;
		private int _nodeCount;

		/// <summary>The flags are hints that this kernel has no use for: it builds one kind of hierarchy and answers every packet width.</summary>
		public Scene(Device device, SceneFlags sceneFlags, TraversalFlags traversalFlags)
		{
		}

		/// <summary>Adds an instance and returns its id, the instID that hits on it report (0, 1, 2, ...).</summary>
		public uint Add(SceneNode node)
		{
			if (node == null)
				throw new ArgumentNullException(nameof(node));
			if (_committed)
				throw new InvalidOperationException("The scene is committed: no instance can be added to it.");
			_nodes.Add(node);
			return (uint)(_nodes.Count - 1);
		}

		/// <summary>Builds the hierarchy over every instance added. Queries need it first.</summary>
		public void Commit()
		{
			int count = 0;
			foreach (SceneNode node in _nodes)
				count += node.Geometry.Indices.Length / 3;

			var centroids = new float[count * 3];
			var boxes = new float[count * 6];
			var corners = new float[count * 9];
			var inst = new uint[count];
			var prim = new uint[count];
			int t = 0;
			for (int n = 0; n < _nodes.Count; n++)
			{
				TriangleMesh mesh = _nodes[n].Geometry;
				Matrix m = _nodes[n].Transformation;
				for (int i = 0; i < mesh.Indices.Length; i += 3, t++)
				{
					for (int k = 0; k < 3; k++)
					{
						int p = mesh.Indices[i + k] * 3;
						m.TransformPoint(mesh.Positions[p], mesh.Positions[p + 1], mesh.Positions[p + 2],
							out corners[t * 9 + k * 3], out corners[t * 9 + k * 3 + 1], out corners[t * 9 + k * 3 + 2]);
					}
					for (int a = 0; a < 3; a++)
					{
						float c0 = corners[t * 9 + a], c1 = corners[t * 9 + 3 + a], c2 = corners[t * 9 + 6 + a];
						boxes[t * 6 + a] = MathF.Min(c0, MathF.Min(c1, c2));
						boxes[t * 6 + 3 + a] = MathF.Max(c0, MathF.Max(c1, c2));
						centroids[t * 3 + a] = (c0 + c1 + c2) / 3;
					}
					inst[t] = (uint)n;
					prim[t] = (uint)(i / 3);
				}
			}

			var order = new int[count];
			for (int i = 0; i < count; i++)
				order[i] = i;

			int maxNodes = Math.Max(1, 2 * count);
			_bounds = new float[maxNodes * 6];
			_firstOrLeft = new int[maxNodes];
			_counts = new int[maxNodes];
			_nodeCount = 1;
			Build(0, 0, count, 0, order, boxes, centroids);

			_v0x = new float[count]; _v0y = new float[count]; _v0z = new float[count];
			_e1x = new float[count]; _e1y = new float[count]; _e1z = new float[count];
			_e2x = new float[count]; _e2y = new float[count]; _e2z = new float[count];
			_instIds = new uint[count];
			_primIds = new uint[count];
			for (int i = 0; i < count; i++)
			{
				int c = order[i] * 9;
				_v0x[i] = corners[c]; _v0y[i] = corners[c + 1]; _v0z[i] = corners[c + 2];
				_e1x[i] = corners[c + 3] - corners[c]; _e1y[i] = corners[c + 4] - corners[c + 1]; _e1z[i] = corners[c + 5] - corners[c + 2];
				_e2x[i] = corners[c + 6] - corners[c]; _e2y[i] = corners[c + 7] - corners[c + 1]; _e2z[i] = corners[c + 8] - corners[c + 2];
				_instIds[i] = inst[order[i]];
				_primIds[i] = prim[order[i]];
			}
			_committed = true;
		}

		private void Build(int node, int first, int count, int depth, int[] order, float[] boxes, float[] centroids)
		{
			// Bounds of the triangles and of their centroids.
			float[] b = _bounds;
			int o = node * 6;
			b[o] = b[o + 1] = b[o + 2] = float.PositiveInfinity;
			b[o + 3] = b[o + 4] = b[o + 5] = float.NegativeInfinity;
			float cMinX = float.PositiveInfinity, cMinY = float.PositiveInfinity, cMinZ = float.PositiveInfinity;
			float cMaxX = float.NegativeInfinity, cMaxY = float.NegativeInfinity, cMaxZ = float.NegativeInfinity;
			for (int i = first; i < first + count; i++)
			{
				int t = order[i];
				for (int a = 0; a < 3; a++)
				{
					b[o + a] = MathF.Min(b[o + a], boxes[t * 6 + a]);
					b[o + 3 + a] = MathF.Max(b[o + 3 + a], boxes[t * 6 + 3 + a]);
				}
				cMinX = MathF.Min(cMinX, centroids[t * 3]); cMaxX = MathF.Max(cMaxX, centroids[t * 3]);
				cMinY = MathF.Min(cMinY, centroids[t * 3 + 1]); cMaxY = MathF.Max(cMaxY, centroids[t * 3 + 1]);
				cMinZ = MathF.Min(cMinZ, centroids[t * 3 + 2]); cMaxZ = MathF.Max(cMaxZ, centroids[t * 3 + 2]);
			}

			if (count <= MaxLeafSize || depth >= MaxDepth)
			{
				MakeLeaf(node, first, count);
				return;
			}

			// The longest axis of the centroids is split where the binned surface area heuristic is least.
			float ex = cMaxX - cMinX, ey = cMaxY - cMinY, ez = cMaxZ - cMinZ;
			int axis = ex >= ey && ex >= ez ? 0 : (ey >= ez ? 1 : 2);
			float cMin = axis == 0 ? cMinX : (axis == 1 ? cMinY : cMinZ);
			float extent = axis == 0 ? ex : (axis == 1 ? ey : ez);
			if (extent <= 0)
			{
				MakeLeaf(node, first, count);
				return;
			}

			var binCounts = new int[BinCount];
			var binBoxes = new float[BinCount * 6];
			for (int i = 0; i < BinCount; i++)
				ResetBox(binBoxes, i);
			float scale = BinCount / extent;
			for (int i = first; i < first + count; i++)
			{
				int t = order[i];
				int bin = Math.Min(BinCount - 1, (int)((centroids[t * 3 + axis] - cMin) * scale));
				binCounts[bin]++;
				GrowBox(binBoxes, bin, boxes, t);
			}

			// Costs of splitting after each bin: area × count on each side.
			var leftCosts = new float[BinCount];
			var box = new float[6];
			ResetBox(box, 0);
			int leftCount = 0;
			for (int i = 0; i < BinCount - 1; i++)
			{
				leftCount += binCounts[i];
				MergeBox(box, binBoxes, i);
				leftCosts[i] = leftCount == 0 ? 0 : Area(box) * leftCount;
			}
			ResetBox(box, 0);
			int rightCount = 0;
			float bestCost = float.PositiveInfinity;
			int bestSplit = -1;
			for (int i = BinCount - 1; i > 0; i--)
			{
				rightCount += binCounts[i];
				MergeBox(box, binBoxes, i);
				float cost = leftCosts[i - 1] + (rightCount == 0 ? 0 : Area(box) * rightCount);
				if (rightCount > 0 && rightCount < count && cost < bestCost)
				{
					bestCost = cost;
					bestSplit = i;
				}
			}

			int mid;
			if (bestSplit < 0)
			{
				mid = first + count / 2;
			}
			else
			{
				// Partition: the bins below bestSplit go left.
				int i = first, j = first + count - 1;
				while (i <= j)
				{
					int t = order[i];
					int bin = Math.Min(BinCount - 1, (int)((centroids[t * 3 + axis] - cMin) * scale));
					if (bin < bestSplit)
					{
						i++;
					}
					else
					{
						order[i] = order[j];
						order[j] = t;
						j--;
					}
				}
				mid = i;
				if (mid == first || mid == first + count)
					mid = first + count / 2;
			}

			int left = _nodeCount;
			_nodeCount += 2;
			_firstOrLeft[node] = left;
			_counts[node] = 0;
			Build(left, first, mid - first, depth + 1, order, boxes, centroids);
			Build(left + 1, mid, first + count - mid, depth + 1, order, boxes, centroids);
		}

		private void MakeLeaf(int node, int first, int count)
		{
			_firstOrLeft[node] = first;
			// A leaf of no triangle (an empty scene) gets an empty box, so no ray enters it.
			_counts[node] = count == 0 ? -1 : count;
		}

		private static void ResetBox(float[] box, int index)
		{
			for (int a = 0; a < 3; a++)
			{
				box[index * 6 + a] = float.PositiveInfinity;
				box[index * 6 + 3 + a] = float.NegativeInfinity;
			}
		}

		private static void GrowBox(float[] box, int index, float[] boxes, int t)
		{
			for (int a = 0; a < 3; a++)
			{
				box[index * 6 + a] = MathF.Min(box[index * 6 + a], boxes[t * 6 + a]);
				box[index * 6 + 3 + a] = MathF.Max(box[index * 6 + 3 + a], boxes[t * 6 + 3 + a]);
			}
		}

		private static void MergeBox(float[] box, float[] boxes, int index)
		{
			GrowBox(box, 0, boxes, index);
		}

		private static float Area(float[] box)
		{
			float x = box[3] - box[0], y = box[4] - box[1], z = box[5] - box[2];
			if (x < 0 || y < 0 || z < 0)
				return 0;
			return x * y + y * z + z * x;
		}

		#region Queries

		/// <summary>The nearest hit along the ray with a distance strictly between near and far.</summary>
		public Hit Intersects(Ray ray, float near, float far)
		{
			Trace(ray.Origin, ray.Direction, near, far, false, out Hit hit);
			return hit;
		}

		/// <summary>Whether anything lies along the ray strictly between near and far.</summary>
		public bool Occludes(Ray ray, float near, float far)
		{
			return Trace(ray.Origin, ray.Direction, near, far, true, out _);
		}

		public void Intersects4(Vector origin, float[] directionsX, float[] directionsY, float[] directionsZ, float[] tnear, float[] distances, int index, bool[] activity, uint[] instIds, float[] tfar)
		{
			IntersectsPacket(4, origin, directionsX, directionsY, directionsZ, tnear, distances, index, activity, instIds, tfar);
		}

		public void Intersects8(Vector origin, float[] directionsX, float[] directionsY, float[] directionsZ, float[] tnear, float[] distances, int index, bool[] activity, uint[] instIds, float[] tfar)
		{
			IntersectsPacket(8, origin, directionsX, directionsY, directionsZ, tnear, distances, index, activity, instIds, tfar);
		}

		public void Intersects16(Vector origin, float[] directionsX, float[] directionsY, float[] directionsZ, float[] tnear, float[] distances, int index, bool[] activity, uint[] instIds, float[] tfar)
		{
			IntersectsPacket(16, origin, directionsX, directionsY, directionsZ, tnear, distances, index, activity, instIds, tfar);
		}

		public void Occludes4(Vector origin, float[] directionsX, float[] directionsY, float[] directionsZ, float tnear, float[] distances, int index, bool[] activity)
		{
			OccludesPacket(4, origin, directionsX, directionsY, directionsZ, tnear, distances, index, activity);
		}

		public void Occludes8(Vector origin, float[] directionsX, float[] directionsY, float[] directionsZ, float tnear, float[] distances, int index, bool[] activity)
		{
			OccludesPacket(8, origin, directionsX, directionsY, directionsZ, tnear, distances, index, activity);
		}

		public void Occludes16(Vector origin, float[] directionsX, float[] directionsY, float[] directionsZ, float tnear, float[] distances, int index, bool[] activity)
		{
			OccludesPacket(16, origin, directionsX, directionsY, directionsZ, tnear, distances, index, activity);
		}

		/// <summary>
		/// Lane n is the ray from origin along direction index + n, from tnear[n] to its distance (less
		/// <see cref="TargetOffset"/>; no end when distances is null). For each active lane, instIds[n]
		/// gets the instance hit nearest (uint.MaxValue on a miss) and tfar[n] its distance (the far end
		/// on a miss). Inactive lanes are left as they are.
		/// </summary>
		private void IntersectsPacket(int width, Vector origin, float[] dx, float[] dy, float[] dz, float[] tnear, float[] distances, int index, bool[] activity, uint[] instIds, float[] tfar)
		{
			for (int n = 0; n < width; n++)
			{
				if (!activity[n])
					continue;
				int i = index + n;
				float far = distances == null ? float.PositiveInfinity : distances[i] - TargetOffset;
				Trace(origin, new Vector(dx[i], dy[i], dz[i]), tnear[n], far, false, out Hit hit);
				instIds[n] = hit.instID;
				tfar[n] = hit.tfar;
			}
		}

		/// <summary>
		/// Lane n is the ray from origin along direction index + n, from tnear to its distance less
		/// tnear (no end when distances is null). Active lanes stay active only where occluded.
		/// </summary>
		private void OccludesPacket(int width, Vector origin, float[] dx, float[] dy, float[] dz, float tnear, float[] distances, int index, bool[] activity)
		{
			for (int n = 0; n < width; n++)
			{
				if (!activity[n])
					continue;
				int i = index + n;
				float far = distances == null ? float.PositiveInfinity : distances[i] - tnear;
				activity[n] = Trace(origin, new Vector(dx[i], dy[i], dz[i]), tnear, far, true, out _);
			}
		}

		private bool Trace(Vector origin, Vector direction, float near, float far, bool anyHit, out Hit hit)
		{
			if (!_committed)
				throw new InvalidOperationException("The scene must be committed before rays are traced.");

			hit = new Hit { tfar = far, geomID = uint.MaxValue, primID = uint.MaxValue, instID = uint.MaxValue };
			if (!(near < far))
				return false;

			float ox = origin.X, oy = origin.Y, oz = origin.Z;
			float rdx = direction.X, rdy = direction.Y, rdz = direction.Z;
			float ix = 1 / NonZero(rdx), iy = 1 / NonZero(rdy), iz = 1 / NonZero(rdz);
			float best = far;
			int bestTriangle = -1;

			// Nodes wait on the stack with the distance at which the ray enters them; the nearer child
			// is taken first, and a node entered beyond the nearest hit so far is passed over.
			Span<int> stack = stackalloc int[MaxDepth + 8];
			Span<float> entries = stackalloc float[MaxDepth + 8];
			int top = 0;
			float rootEntry = EntryDistance(0, ox, oy, oz, ix, iy, iz, near, best);
			if (!float.IsNaN(rootEntry))
			{
				stack[top] = 0;
				entries[top++] = rootEntry;
			}
			while (top > 0)
			{
				top--;
				int node = stack[top];
				if (entries[top] > best)
					continue;

				int count = _counts[node];
				if (count == 0)
				{
					int left = _firstOrLeft[node];
					float leftEntry = EntryDistance(left, ox, oy, oz, ix, iy, iz, near, best);
					float rightEntry = EntryDistance(left + 1, ox, oy, oz, ix, iy, iz, near, best);
					if (float.IsNaN(leftEntry))
					{
						Push(stack, entries, ref top, left + 1, rightEntry);
					}
					else if (float.IsNaN(rightEntry))
					{
						Push(stack, entries, ref top, left, leftEntry);
					}
					else if (leftEntry <= rightEntry)
					{
						Push(stack, entries, ref top, left + 1, rightEntry);
						Push(stack, entries, ref top, left, leftEntry);
					}
					else
					{
						Push(stack, entries, ref top, left, leftEntry);
						Push(stack, entries, ref top, left + 1, rightEntry);
					}
					continue;
				}

				int first = _firstOrLeft[node];
				for (int t = first; t < first + count; t++)
				{
					float d = IntersectTriangle(t, ox, oy, oz, rdx, rdy, rdz);
					if (d > near && d < best)
					{
						best = d;
						bestTriangle = t;
						if (anyHit)
							break;
					}
				}
				if (anyHit && bestTriangle >= 0)
					break;
			}

			if (bestTriangle < 0)
				return false;

			hit.tfar = best;
			hit.geomID = 0;
			hit.primID = _primIds[bestTriangle];
			hit.instID = _instIds[bestTriangle];
			return true;
		}

		private static float NonZero(float value)
		{
			if (value >= 0 && value < 1e-30f)
				return 1e-30f;
			if (value < 0 && value > -1e-30f)
				return -1e-30f;
			return value;
		}

		private static void Push(Span<int> stack, Span<float> entries, ref int top, int node, float entry)
		{
			if (float.IsNaN(entry))
				return;
			stack[top] = node;
			entries[top++] = entry;
		}

		/// <summary>Where the ray enters the box of the node within near to far, or NaN when it misses it.</summary>
		private float EntryDistance(int node, float ox, float oy, float oz, float ix, float iy, float iz, float near, float far)
		{
			if (_counts[node] < 0)
				return float.NaN;
			int o = node * 6;
			float t1 = (_bounds[o] - ox) * ix, t2 = (_bounds[o + 3] - ox) * ix;
			float tmin = MathF.Min(t1, t2), tmax = MathF.Max(t1, t2);
			t1 = (_bounds[o + 1] - oy) * iy; t2 = (_bounds[o + 4] - oy) * iy;
			tmin = MathF.Max(tmin, MathF.Min(t1, t2)); tmax = MathF.Min(tmax, MathF.Max(t1, t2));
			t1 = (_bounds[o + 2] - oz) * iz; t2 = (_bounds[o + 5] - oz) * iz;
			tmin = MathF.Max(tmin, MathF.Min(t1, t2)); tmax = MathF.Min(tmax, MathF.Max(t1, t2));
			// A little slack, so that flat boxes (a planar mesh) are not missed by rounding.
			float slack = 1e-5f * (MathF.Abs(tmax) + 1);
			if (tmax + slack >= tmin && tmax + slack >= near && tmin - slack <= far)
				return tmin - slack;
			return float.NaN;
		}

		/// <summary>The distance to triangle t along the ray, or NaN when the ray misses it.</summary>
		private float IntersectTriangle(int t, float ox, float oy, float oz, float dx, float dy, float dz)
		{
			float e1x = _e1x[t], e1y = _e1y[t], e1z = _e1z[t];
			float e2x = _e2x[t], e2y = _e2y[t], e2z = _e2z[t];
			float px = dy * e2z - dz * e2y, py = dz * e2x - dx * e2z, pz = dx * e2y - dy * e2x;
			float det = e1x * px + e1y * py + e1z * pz;
			if (det == 0 || float.IsNaN(det))
				return float.NaN;
			float inv = 1 / det;
			float tx = ox - _v0x[t], ty = oy - _v0y[t], tz = oz - _v0z[t];
			float u = (tx * px + ty * py + tz * pz) * inv;
			if (u < -BarycentricTolerance || u > 1 + BarycentricTolerance)
				return float.NaN;
			float qx = ty * e1z - tz * e1y, qy = tz * e1x - tx * e1z, qz = tx * e1y - ty * e1x;
			float v = (dx * qx + dy * qy + dz * qz) * inv;
			if (v < -BarycentricTolerance || u + v > 1 + BarycentricTolerance)
				return float.NaN;
			return (e2x * qx + e2y * qy + e2z * qz) * inv;
		}

		#endregion

		public void Dispose()
		{
			_nodes.Clear();
			_committed = false;
			_bounds = null;
		}
	}
}
