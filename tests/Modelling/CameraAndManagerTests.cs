/*
 * Tests three things: camera zooming to a box, the view matrix built from look and up directions,
 * and the scene manager's bounding volume hierarchy. The zoom facts check each box corner in view
 * space against the field of view or viewport. The hierarchy fact queries a box around the origin,
 * changes a node's transformation, and queries again to show the hierarchy follows the scene.
 */
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using Xunit;
using SceneManager = LorsaRa.Modelling.Scene.D3.SceneManager;

namespace BuildingDesign.Tests.Modelling
{
	public class CameraAndManagerTests
	{
		[Fact]
		public void ZoomedCamerasShowTheWholeBox()
		{
			var box = new BoundingBox(new Vector3(10, 0, 0), new Vector3(1, 2, 1));
			var perspective = new PerspectiveCameraNode(Vector3.Zero, Vector3.E3Negated, Vector3.E2, 45, 0.125, 1000);
			perspective.Zoom(box, Vector3.Zero, SizeModes3D.Fit, 2.0);

			// Fitting moves the camera but keeps its look direction.
			Assert.True(perspective.LookDirection.VectorEqual(Vector3.E3Negated, 1e-9));
			// These checks treat 45 as the vertical field of view, so the half-angle is PI/8 and
			// tan ≈ 0.414. The aspect ratio of 2 doubles the horizontal limit.
			double tan = System.Math.Tan(System.Math.PI / 8);
			var view = perspective.View.ToMatrixD3();
			foreach (var corner in box.Corners)
			{
				var p = view.TransformPoint(corner);
				// In view space the camera looks down -X3, so every visible corner must have
				// negative X3.
				Assert.True(p.X3 < 0);
				Assert.True(System.Math.Abs(p.X2) <= -p.X3 * tan + 1e-9);
				Assert.True(System.Math.Abs(p.X1) <= -p.X3 * tan * 2.0 + 1e-9);
			}

			var orthographic = new OrthographicCameraNode(Vector3.Zero, Vector3.E2Negated, Vector3.E3Negated, 0.5, 0.125, 1000);
			orthographic.Zoom(box, Vector3.Zero, SizeModes3D.Fit, 1.0);
			var size = orthographic.GetViewportSize(1.0);
			Assert.True(size.Width >= 2.0 && size.Height >= 2.0);
			// Looking down -Y, the camera must have moved up along X2 past 1 to see the box.
			Assert.True(orthographic.Position.X2 > 1.0);
		}

		[Fact]
		public void ViewMatrixTakesTheLookDirectionToTheDepthOfTheView()
		{
			// A view from above: looking down -Y with -Z up.
			var view = ProjectionCameraNode.CreateViewMatrix(Vector3.E2Negated, Vector3.E3Negated);
			// The look direction -Y becomes the view depth -Z, the up vector -Z becomes +Y, and X
			// is unchanged.
			Assert.True(view.TransformVector(Vector3.E2Negated).VectorEqual(Vector3.E3Negated, 1e-12));
			Assert.True(view.TransformVector(Vector3.E3Negated).VectorEqual(Vector3.E2, 1e-12));
			Assert.True(view.TransformVector(Vector3.E1).VectorEqual(Vector3.E1, 1e-12));
		}

		[Fact]
		public void HierarchyFindsTheNodesOfARegionAndFollowsTheScene()
		{
			var material = new TextMaterial<Vector3>("Arial", 1.0, renderCallback: new ContentBox<Vector3>(new Size2(1, 1), RelativePositions.Center, Alignment.Center, Alignment.Center));
			var near = new TextNode("near", material);
			var far = new TextNode("far", material) { Transformation = MatrixD3.Translation(100, 0, 0) };
			var manager = new SceneManager { Scene = new GroupNode(new ISceneNode<Vector3>[] { near, far }) };

			var found = new List<ISceneNode<Vector3>>();
			// Only the node at the origin meets the query box; the other node sits 100 units away
			// along X1.
			manager.BoundingVolumeHierarchy.AddIntersectables(found, new BoundingBox(Vector3.Zero, new Vector3(2, 2, 2)), 1e-6);
			Assert.Equal(new ISceneNode<Vector3>[] { near }, found);

			// Clearing the transformation puts the far node back at the origin, and the next query
			// must find both nodes without any explicit rebuild.
			far.Transformation = null;
			found.Clear();
			manager.BoundingVolumeHierarchy.AddIntersectables(found, new BoundingBox(Vector3.Zero, new Vector3(2, 2, 2)), 1e-6);
			Assert.Equal(2, found.Count);
		}
	}
}
