/*
 * Checks geometry helpers on polygons and solids: Newell normal, signed area, convexity and
 * centroid of a planar outline; Delaunay triangulation constrained by a cut; ray, line and segment
 * hits on a transformed triangle, a cuboid and a bounding box; a bounding volume hierarchy queried
 * along a ray and by a box; and meshing a polygon into a surface mesh with position and normal
 * channels. Most tests share LShape, and its area of 12 is the quantity that normal, triangulation
 * and meshing each have to reproduce.
 */
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using Xunit;
using D3Helper = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper;
using GeometryHelper = LorsaRa.Math.LinearAlgebra.Geometry.Helper;

namespace BuildingDesign.Tests.Math
{
	public class GeometryTests
	{
		// An L-shaped floor outline in the X1-X3 plane, counterclockwise seen from above (+X2),
		// with an area of 4 * 4 - 2 * 2 = 12.
		static readonly Vector3[] LShape =
		{
			new Vector3(0, 0, 0), new Vector3(2, 0, 0), new Vector3(2, 0, -2),
			new Vector3(4, 0, -2), new Vector3(4, 0, -4), new Vector3(0, 0, -4),
		};

		[Fact]
		public void PolygonNormalAreaAndCentroidFollowTheWinding()
		{
			// Counterclockwise seen from +X2, so the normal points along +E2.
			Vector3 normal = D3Helper.NewellsNormal(LShape);
			Assert.True(normal.VectorEqual(Vector3.E2, 1e-12));
			Assert.Equal(12, D3Helper.PolygonArea(LShape, normal), 9);
			// Reversing the winding while keeping the same normal flips the sign of the area.
			Assert.Equal(-12, D3Helper.PolygonArea(LShape.Reverse().ToList(), normal), 9);
			// The corner at (2, 0, -2) is reflex.
			Assert.False(D3Helper.IsPolygonConvex(LShape));

			// The centroid of the L (two rectangles 4x2 and 2x2) is not the average of its corners.
			Vector3 centroid = D3Helper.PolygonCentroid(LShape);
			// The 4x2 part (area 8, centre (2, -3)) and the 2x2 part (area 4, centre (1, -1)) give
			// ((16 + 4) / 12, (-24 - 4) / 12) = (5/3, -7/3).
			Assert.True(centroid.VectorEqual(new Vector3(5.0 / 3, 0, -7.0 / 3), 1e-9), centroid.ToString());

			var polygon = new Polygon(LShape);
			// The plane satisfies n · p + D = 0, so D = -n · centroid for any point on it.
			Assert.Equal(-polygon.PlaneNormal.DotProduct(centroid), polygon.PlaneD, 9);
			polygon.Flip();
			Assert.True(polygon.PlaneNormal.VectorEqual(Vector3.E2Negated, 1e-12));
			// Collinear points span no plane, and the normal comes back as NaN.
			Assert.True(D3Helper.NewellsNormal(new[] { Vector3.Zero, Vector3.E1, Vector3.E1 * 2 }).IsNaN());
		}

		[Fact]
		public void ConstrainedTriangulationCoversTheOutlineAndKeepsTheCuts()
		{
			// The cut runs across the L from the inner corner to the opposite outer edge.
			var cut = new PointTuple<Vector3>(new Vector3(2, 0, -2), new Vector3(2, 0, -4));
			var triangulation = new DelaunayTriangulation();
			// The cut's endpoints are outline vertices, and the cut must survive as an edge of the
			// triangulation.
			List<IndexTriangle> triangles = GeometryHelper.Triangulate(triangulation, null, LShape, new[] { cut });

			double area = 0;
			foreach (IndexTriangle t in triangles)
			{
				List<Vector3> points = t.GetValues(triangulation.Points).ToList();
				double a = D3Helper.PolygonArea(points, Vector3.E2);
				// A positive area against +E2 means the triangle has the outline's
				// counterclockwise winding.
				Assert.True(a > 0, "every triangle turns like the outline");
				area += a;
			}
			// The triangles must cover the L with no gaps or overlaps, so their areas sum to 12.
			Assert.Equal(12, area, 9);

			// Some triangle must have both cut endpoints as vertices, meaning the cut is one of
			// its edges.
			int i1 = triangulation.Points.IndexOf(cut.Point1), i2 = triangulation.Points.IndexOf(cut.Point2);
			Assert.Contains(triangles, t => t.ToArray().Contains(i1) && t.ToArray().Contains(i2));
			// No triangle crosses the cut: all lie on one side of the line X1 = 2.
			Assert.All(triangles, t => Assert.True(t.GetValues(triangulation.Points).All(p => p.X1 <= 2 + 1e-12) || t.GetValues(triangulation.Points).All(p => p.X1 >= 2 - 1e-12)));

			// Joining the triangles again gives back the outline.
			IndexPolygon restored = triangles.RestorePolygon().Single();
			// The restored outline has the original area and winding.
			Assert.Equal(12, D3Helper.PolygonArea(restored.GetValues(triangulation.Points).ToList(), Vector3.E2), 9);
		}

		[Fact]
		public void RayMeetsTrianglesInsideTheirEdgesAndOnlyForwards()
		{
			var mesh = new TriangleMesh(new List<Vector3> { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) }, new List<IndexTriangle> { new IndexTriangle(0, 1, 2) });
			// The triangle in the X1-X2 plane is moved to X3 = 5.
			IIntersectable<Vector3> triangle = mesh.CreateIntersectable(MatrixD3.Translation(0, 0, 5));
			var hits = new List<PointIntersection<Vector3>>();

			// A ray from X3 = 0 upwards meets it at X3 = 5.
			triangle.IntersectionPoints(hits, new Vector3(0.25, 0.25, 0), Vector3.E3, LineTypes.Ray);
			Assert.Single(hits);
			Assert.True(hits[0].Point.VectorEqual(new Vector3(0.25, 0.25, 5), 1e-12));
			// The corners (0,0), (1,0), (0,1) turn counterclockwise about +X3, which gives the
			// normal +E3.
			Assert.True(hits[0].Normal.VectorEqual(Vector3.E3, 1e-12));

			// From X3 = 10 the plane lies behind the ray, but an infinite line still crosses it.
			Assert.False(triangle.Intersects(new Vector3(0.25, 0.25, 10), Vector3.E3, LineTypes.Ray));
			Assert.True(triangle.Intersects(new Vector3(0.25, 0.25, 10), Vector3.E3, LineTypes.Line));
			// Beyond the hypotenuse, and a segment that stops short of the plane.
			Assert.False(triangle.Intersects(new Vector3(0.6, 0.6, 0), Vector3.E3, LineTypes.Ray));
			// The direction's length sets the segment's end: it reaches X3 = 4, short of the plane
			// at 5.
			Assert.False(triangle.Intersects(new Vector3(0.25, 0.25, 0), Vector3.E3 * 4, LineTypes.Segment));
		}

		[Fact]
		public void SolidContainsCountsCrossingsAndBoxSlabTest()
		{
			// The test points treat the 2 × 2 × 2 cuboid as spanning -1 to 1 on each axis: 1.5
			// lies outside and X1 = 1 lies on a face.
			IIntersectable<Vector3> cuboid = new Cuboid(2, 2, 2).CreateIntersectable();
			Assert.True(cuboid.SolidContains(new Vector3(0.5, -0.5, 0.9), 1e-9));
			Assert.False(cuboid.SolidContains(new Vector3(1.5, 0, 0), 1e-9));
			Assert.True(cuboid.SurfaceContains(new Vector3(1, 0.3, 0.3), 1e-9));

			var box = new BoundingBox(Vector3.Zero, Vector3.One);
			Assert.True(box.Intersects(new Vector3(-5, 0.5, 0.5), Vector3.E1, LineTypes.Ray));
			Assert.False(box.Intersects(new Vector3(-5, 0.5, 0.5), Vector3.E1Negated, LineTypes.Ray));
			// A unit segment from -5 ends at -4, before the box begins at 0.
			Assert.False(box.Intersects(new Vector3(-5, 0.5, 0.5), Vector3.E1, LineTypes.Segment));
			// X2 = 1.5 lies outside the box's 0 to 1 range, so even the infinite line misses.
			Assert.False(box.Intersects(new Vector3(-5, 1.5, 0.5), Vector3.E1, LineTypes.Line));
		}

		[Fact]
		public void HierarchyFindsTheItemsAlongALineAndNearABox()
		{
			// A row of unit boxes along X1 and one above them.
			var items = Enumerable.Range(0, 20).ToList();
			// Box i spans X1 from i to i + 1; box 19 is lifted to X2 from 5 to 6.
			var boxes = items.Select(i => new PointTuple<Vector3>(new Vector3(i, i == 19 ? 5 : 0, 0), new Vector3(i + 1, i == 19 ? 6 : 1, 1))).ToList();
			var bvh = new BoundingVolumeHierarchy<int>(items, boxes);

			var found = new List<int>();
			var start = new Vector3(-1, 0.5, 0.5);
			var direction = Vector3.E1;
			// The ray at X2 = 0.5 passes through boxes 0 to 18 and misses the lifted one; the
			// result is sorted because the hierarchy's order is not part of the check.
			bvh.AddIntersectables(found, ref start, ref direction, LineTypes.Ray, 1e-9);
			Assert.Equal(Enumerable.Range(0, 19), found.OrderBy(i => i));

			found.Clear();
			var min = new Vector3(3.2, 0.2, 0.2);
			var max = new Vector3(3.8, 0.8, 0.8);
			// The query box lies strictly inside box 3, clear of its neighbours' faces at X1 = 3
			// and 4, so with zero tolerance only 3 is found.
			bvh.AddIntersectables(found, ref min, ref max, 0.0);
			Assert.Equal(new[] { 3 }, found);
		}

		[Fact]
		public void SplitSurfaceMeshKeepsTheAreaAndChannels()
		{
			// Curves and surfaces are meshed uniformly with step 1, and the surface mesh carries
			// both positions and normals.
			var parameters = new SurfaceMeshParameters<Vector3>(new UniformParametricCurveMesher(1), new UniformParametricSurfaceMesher(1, true),
				new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position), new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position, CommonChannelsD3.Normal));
			PolygonMesh mesh = new Polygon(LShape).ToPolygons(parameters);

			Assert.Equal(12, mesh.Area, 9);
			// An area of 12 split with step 1 gives at least 12 polygons.
			Assert.True(mesh.ChildrenCount >= 12);
			// A flat outline facing +E2 gives that normal at every mesh point.
			Assert.All(mesh.PointsChannelData<Vector3>(CommonChannelsD3.Normal.Name), n => Assert.True(n.VectorEqual(Vector3.E2, 1e-12)));
		}
	}
}
