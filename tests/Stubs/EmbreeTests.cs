/*
 * Checks the ray queries of an Embree scene: nearest hit with its instance id and distance,
 * occlusion up to a distance, the 4- and 8-lane packet forms, and a scene of 900 instances. Square
 * gives a flat two-triangle mesh, and TwoFloors puts two such squares at heights 5 and 10 over the
 * origin. Each scene is committed before it is queried.
 */
using Embree;
using Xunit;

namespace BuildingDesign.Tests.Stubs
{
	public class EmbreeTests
	{
		/// <summary>A square of two triangles, size × size from (x, y) at height z, facing up.</summary>
		static TriangleMesh Square(Device device, float x, float y, float z, float size)
		{
			// The vertex list holds x, y, z per corner, counter-clockwise seen from above; the two
			// triangles share the diagonal from corner 0 to corner 2.
			return new TriangleMesh(device, new[] { 0, 1, 2, 0, 2, 3 },
				new[] { x, y, z, x + size, y, z, x + size, y + size, z, x, y + size, z });
		}

		static Scene TwoFloors(Device device)
		{
			var scene = new Scene(device, SceneFlags.Robust, TraversalFlags.Packet1 | TraversalFlags.Packet4);
			// Add returns instance ids in the order of adding, starting at 0; both squares span
			// (-1,-1) to (1,1).
			Assert.Equal(0u, scene.Add(new SceneNode(device, SceneFlags.Robust, TraversalFlags.Packet1, Square(device, -1, -1, 5, 2), Matrix.Identity)));
			Assert.Equal(1u, scene.Add(new SceneNode(device, SceneFlags.Robust, TraversalFlags.Packet1, Square(device, -1, -1, 10, 2), Matrix.Identity)));
			scene.Commit();
			return scene;
		}

		[Fact]
		public void SingleRayFindsNearestHitAndOcclusion()
		{
			using var device = new Device(false);
			using Scene scene = TwoFloors(device);
			var up = new Ray(new Vector(0.2f, 0.3f, 0), new Vector(0, 0, 1));

			// The ray starts at z=0 and goes straight up, so the lower floor at z=5 is hit at
			// distance 5.
			Hit hit = scene.Intersects(up, 0.001f, float.PositiveInfinity);
			Assert.Equal(0u, hit.instID);
			Assert.Equal(5, hit.tfar, 4);
			// From past the first floor the second one is the nearest.
			Assert.Equal(1u, scene.Intersects(up, 5.001f, float.PositiveInfinity).instID);
			Hit miss = scene.Intersects(new Ray(new Vector(3, 0, 0), new Vector(0, 0, 1)), 0.001f, 100);
			// A miss reports uint.MaxValue as id and leaves tfar at the given far limit.
			Assert.Equal((uint.MaxValue, 100f), (miss.instID, miss.tfar));

			// Occlusion only looks up to the given distance: 6 passes the floor at 5, while 4.9
			// stops short.
			Assert.True(scene.Occludes(up, 0.001f, 6));
			Assert.False(scene.Occludes(up, 0.001f, 4.9f));
			Assert.False(scene.Occludes(new Ray(new Vector(0, 0, 0), new Vector(0, 0, -1)), 0.001f, float.PositiveInfinity));
		}

		/// <summary>Packet lanes take their directions from index on; inactive lanes are left alone.</summary>
		[Fact]
		public void PacketsAnswerEachLane()
		{
			using var device = new Device(false);
			using Scene scene = TwoFloors(device);
			var origin = new Vector(0, 0, 0);
			// Direction and distance arrays are read from index 1, so lane k uses dx[k+1] and
			// distances[k+1], and the leading 9s are never used. tnear is read from index 0.
			float[] dx = { 9, 0, 0.1f, 5, 0 }, dy = { 9, 0, 0, 0, 0 }, dz = { 9, 1, 1, 1, -1 };
			float[] distances = { 9, 20, 7, 20, 20 };
			float[] tnear = { 6, 0.001f, 0.001f, 0.001f };
			var activity = new[] { true, true, false, true };
			var ids = new uint[] { 7, 7, 7, 7 };
			var tfar = new float[4];

			scene.Intersects4(origin, dx, dy, dz, tnear, distances, 1, activity, ids, tfar);

			// Lane 0 goes up from tnear 6, past the floor at 5, and meets the one at 10. Lane 1,
			// direction (0.1,0,1) with distance 7, meets the floor at 5 at x=0.5. Lane 2 is
			// inactive, so its id stays 7. Lane 3 points down and misses, and its tfar is the
			// distance 20 less Scene.TargetOffset.
			Assert.Equal(1u, ids[0]);
			Assert.Equal(10, tfar[0], 4);
			Assert.Equal(0u, ids[1]);
			Assert.Equal(7u, ids[2]);
			Assert.Equal(uint.MaxValue, ids[3]);
			Assert.Equal(20 - Scene.TargetOffset, tfar[3], 4);

			var lanes = new[] { true, true, true, true, false, false, false, false };
			// lanes is both input and output. Lanes 0 and 1 reach a floor within their distances
			// and become true. Lane 2 (direction (5,0,1) leaves the squares sideways) and lane 3
			// (pointing down) become false, and inactive lanes 4 to 7 stay false.
			scene.Occludes8(origin, dx, dy, dz, 0.001f, distances, 1, lanes);
			Assert.Equal(new[] { true, true, false, false, false, false, false, false }, lanes);
		}

		/// <summary>Rays up through a field of 900 squares at different heights each meet their own square.</summary>
		[Fact]
		public void HierarchyFindsEveryTriangle()
		{
			using var device = new Device(false);
			var scene = new Scene(device, SceneFlags.Robust, TraversalFlags.Packet1);
			for (int i = 0; i < 30; i++)
				for (int j = 0; j < 30; j++)
					scene.Add(new SceneNode(device, SceneFlags.Robust, TraversalFlags.Packet1, Square(device, i, j, 1 + (i * 7 + j * 3) % 11, 1), Matrix.Identity));
			scene.Commit();

			for (int i = 0; i < 30; i++)
				for (int j = 0; j < 30; j++)
				{
					// Each ray rises vertically inside its own unit cell, away from edges shared
					// with neighbours, so only that cell's square can be hit.
					Hit hit = scene.Intersects(new Ray(new Vector(i + 0.3f, j + 0.6f, 0), new Vector(0, 0, 1)), 0.001f, float.PositiveInfinity);
					Assert.Equal((uint)(i * 30 + j), hit.instID);
					Assert.Equal(1 + (i * 7 + j * 3) % 11, hit.tfar, 4);
				}
		}
	}
}
