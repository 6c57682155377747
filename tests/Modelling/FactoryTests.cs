using System;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common.Events;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;
using LorsaRa.Modelling.Scene.Viewers;
using Xunit;
using NodesHelper = LorsaRa.Modelling.Scene.Nodes.Helper;
using WorkingPlaneNode = LorsaRa.Modelling.Scene.Nodes.D3.WorkingPlane;

namespace BuildingDesign.Tests.Modelling
{
	public class FactoryTests
	{
		/// <summary>
		/// A view from above: the viewport (u, v) is the point (u, y, v) of the space, the depth runs
		/// from y = 10 down to y = -10.
		/// </summary>
		sealed class TopViewer : ISceneViewer<Vector3>
		{
			/// <summary>
			/// Read row by row, a viewport point (u, v, w) maps to (u, 10 − 20w, v), so depth 0
			/// lies at y = 10 and depth 1 at y = −10.
			/// </summary>
			static readonly MatrixD3 ToWorld = new MatrixD3(1, 0, 0, 0, 0, 0, 1, 0, 0, -20, 0, 0, 0, 10, 0, 1);

			/// <summary>
			/// Only the two viewport transforms carry the view; the other members return null or
			/// zero, or do nothing.
			/// </summary>
			public ISceneManager<Vector3> SceneManager => null;

			public ICameraNode<Vector3> Camera { get; set; }

			public ITransformation<Vector3, double> View => null;

			public ITransformation<Vector3, double> WorldToViewport => ToWorld.Inverse;

			public ITransformation<Vector3, double> ViewportToWorld => ToWorld;

			/// <summary>
			/// The empty accessors drop every handler, so this viewer never notifies anyone.
			/// </summary>
			public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

			public ISceneViewMode<Vector3> SceneViewMode => null;

			public IRenderWindowHost RenderWindowHost { get; set; }

			public Vector3 Padding { get; set; }

			public LorsaRa.Math.LinearAlgebra.Geometry.IBoundingBox<Vector3> SceneBoundingBox => null;

			public Predicate<ISceneNode<Vector3>> VisibleNodePredicate { get; set; }

			public Vector3 RenderingOffset => Vector3.Zero;

			public void SetRenderingOffset(Vector3 offset) { }

			public void Zoom(LorsaRa.Math.LinearAlgebra.Geometry.IBoundingBox<Vector3> boundingBox, LorsaRa.Common.SizeModes3D mode, double aspectRatio) { }

			public void EnqueViewUpdate(ISceneNode<Vector3> node) { }

			public void EnqueViewUpdate(LorsaRa.Modelling.Scene.Views.ISceneNodeView<Vector3> view) { }

			public void EnqueViewRecreation(ISceneNode<Vector3> node) { }

			public void ForceCompleteViewRecreation() { }

			public void ForceRedraw() { }
		}

		/// <summary>
		/// The host a viewer would be: the cursor is moved and clicked by the test.
		/// </summary>
		sealed class Host : NotifyPropertyChangeSimple, ISceneViewerHost<Vector3>
		{
			Vector3 _cursor;
			Vector2 _viewportCursor;

			public ISceneManager<Vector3> SceneManager { get; } = new LorsaRa.Modelling.Scene.D3.SceneManager();

			/// <summary>
			/// The render window wraps the TopViewer, so rays from the cursor use its
			/// ViewportToWorld.
			/// </summary>
			public RenderWindow<Vector3> CurrentRenderWindow { get; } = new RenderWindow<Vector3>(null, new TopViewer(), null);

			public RenderWindow<Vector3>[] RenderWindows => new[] { CurrentRenderWindow };

			public Vector3 CursorPositionInWorld
			{
				get => _cursor;
				// The value is set through SetValue so subscribers are told of the change; the
				// snapper relies on this to rewrite the world position.
				set => SetValue(nameof(CursorPositionInWorld), true, value, ref _cursor);
			}

			public Vector3 CursorNormalInWorld { get; set; } = Vector3.E2;

			public Vector2 CursorPositionOnViewportWithoutSnap
			{
				get => _viewportCursor;
				set => SetValue(nameof(CursorPositionOnViewportWithoutSnap), true, value, ref _viewportCursor);
			}

			/// <summary>
			/// The plane's snap step of 0.5 gives the grid that the cursor falls back to when no
			/// corner is near.
			/// </summary>
			public WorkingPlane<Vector3> WorkingPlane { get; set; } = new WorkingPlaneNode(new LorsaRa.Modelling.WorkingPlane.D3.Plane { SnapPointsStep = 0.5 });

			public event EventHandler SceneViewerMouseLeftButtonDown;

			public event EventHandler SceneViewerMouseLeftButtonUp;

			public event EventHandler<ValueEventArgs<RenderWindow<Vector3>>> RenderWindowAdded { add { } remove { } }

			public event EventHandler<ValueEventArgs<RenderWindow<Vector3>>> RenderWindowRemoved { add { } remove { } }

			public void RayFromCursorToWorld(out Vector3 start, out Vector3 direction)
			{
				// With TopViewer, the ray starts above the scene and runs down along -Y through
				// the viewport point.
				LorsaRa.Modelling.Scene.Helper.RayFromViewportToWorld(CurrentRenderWindow.SceneViewer.ViewportToWorld, _viewportCursor, out start, out direction);
			}

			/// <summary>
			/// Moves the cursor (without a snapper) to the point (x, 0, z) and clicks there.
			/// </summary>
			public void Click(double x, double z)
			{
				// The viewport cursor is set first and the world position after it, so anything a
				// subscriber wrote into CursorPositionInWorld is overwritten by (x, 0, z) before
				// the button events fire.
				CursorPositionOnViewportWithoutSnap = new Vector2(x, z);
				CursorPositionInWorld = new Vector3(x, 0, z);
				SceneViewerMouseLeftButtonDown?.Invoke(this, EventArgs.Empty);
				SceneViewerMouseLeftButtonUp?.Invoke(this, EventArgs.Empty);
			}
		}

		static void AssertNear(Vector3 expected, Vector3 actual)
		{
			Assert.True(expected.VectorEqual(actual, 1e-9), $"{expected} expected, {actual} found");
		}

		[Fact]
		public void GridLaysCopiesByCountsAndStepsAndKeepsWhatWasSetOnThem()
		{
			// Copies are ordered row by row with width running fastest. Index 2 is column 2 at 2·2
			// = 4 along E1, and index 4 is row 1, column 1 at (2, 0, -1.5).
			var grid = new GridNodeFactory(Vector3.E1, Vector3.E3Negated) { WidthCount = 3, DepthCount = 2, WidthStep = 2, DepthStep = 1.5 };
			grid.Template = new Point(Vector3.Zero).Node3D();

			var places = grid.Children.Select(c => c.Transformation.TransformPoint(Vector3.Zero)).ToArray();
			Assert.Equal(6, places.Length);
			AssertNear(new Vector3(4, 0, 0), places[2]);
			AssertNear(new Vector3(2, 0, -1.5), places[4]);
			Assert.All(grid.Children, c => Assert.True(c.IsGenerated()));

			// A copy switched off stays off at its place when the layout changes.
			grid.Children[4].IsEnabled = false;
			// Column 1 moves to 1·3 = 3, while the switched-off copy keeps IsEnabled false.
			grid.WidthStep = 3;
			Assert.False(grid.Children[4].IsEnabled);
			AssertNear(new Vector3(3, 0, -1.5), grid.Children[4].Transformation.TransformPoint(Vector3.Zero));

			// The copies turn about their own origins.
			grid.ItemRotation = MatrixD3.Rotation(Vector3.E2, System.Math.PI / 2);
			AssertNear(new Vector3(3, 0, -1.5), grid.Children[4].Transformation.TransformPoint(Vector3.Zero));
			// The quarter turn about E2 takes the copy's E1 to (0,0,-1) while its origin stays at
			// (3,0,-1.5).
			AssertNear(new Vector3(0, 0, -1), grid.Children[4].Transformation.TransformVector(Vector3.E1));

			var rows = grid.ToRows();
			Assert.Equal(2, rows.Length);
			Assert.Equal(3, rows[1].Children.Count);
			// Each row takes over the depth offset of its copies, so row 1 sits 1.5 along -E3.
			AssertNear(new Vector3(0, 0, -1.5), rows[1].Transformation.TransformPoint(Vector3.Zero));
		}

		[Fact]
		public void FactoriesAreKeyedByTheNamesOfTheirShortcuts()
		{
			var factories = new LorsaRa.Modelling.Scene.Factories.SceneNodeFactory<Vector3>[] { new CuboidNodeFactory(), new ExtrudedGeometryVectorNodeFactory(), new EllipsoidNodeFactory(), new CylinderNodeFactory(), new TextNodeFactory() };

			// Each Id is the shortcut name rather than the class name, which is why the
			// extruded-geometry factory is keyed "Prism".
			Assert.Equal(new[] { "Cuboid", "Prism", "Ellipsoid", "Cylinder", "Text" }, factories.Select(f => f.Id));
		}

		sealed class DeployedGrid : GridNodeFactory
		{
			public DeployedGrid()
				: base(Vector3.E1, Vector3.E3Negated)
			{
			}

			/// <summary>
			/// This wrapper exposes the protected DoDeploy to the test.
			/// </summary>
			public void Deploy(int count, Size2 surface, Size2 item, bool fit) => DoDeploy(count, surface, item, fit);
		}

		[Fact]
		public void DeploySpreadsCopiesOverTheSurfaceInItsProportion()
		{
			var grid = new DeployedGrid();
			// Twelve items on 8 by 6 with no item size give 4 by 3 in the surface's 4:3
			// proportion, with steps 8/4 = 2 and 6/3 = 2.
			grid.Deploy(12, new Size2(8, 6), Size2.Zero, false);
			Assert.Equal((4, 3), (grid.WidthCount, grid.DepthCount));
			Assert.Equal((2.0, 2.0), (grid.WidthStep, grid.DepthStep));

			// Items too wide for the row leave fewer columns and more rows.
			grid.Deploy(5, new Size2(8, 2), new Size2(3, 1), true);
			Assert.Equal((2, 3), (grid.WidthCount, grid.DepthCount));
		}

		[Fact]
		public void RectangleIsMadeFromTwoOppositeCorners()
		{
			var host = new Host();
			var factory = new RectangleNodeFactory();
			int finished = 0;
			factory.ModellingFinished += (s, e) => finished++;
			factory.Subscribe(host);
			factory.IsEnabled = true;
			// The values offered for typing in follow the state, so their editor is told of each step.
			int availablePropertiesChanged = 0;
			factory.PropertyChanged += (s, e) => availablePropertiesChanged += e.PropertyName == nameof(factory.AvailableProperties) ? 1 : 0;

			host.Click(1, 1);
			// Only the first click is counted here, so exactly one notification must have come
			// from it.
			Assert.Equal(1, availablePropertiesChanged);
			host.Click(4, 3);

			Assert.Equal(1, finished);
			// After the second corner the factory reports ModellingFinished once and turns itself
			// off.
			Assert.False(factory.IsEnabled);
			var node = (IGeometryNode<Vector3>)factory.EditedNode;
			Assert.Contains(node, host.SceneManager.Root.Children);
			var rectangle = (Rectangle)node.Geometry;
			// The corners (1, 1) and (4, 3) give 4 − 1 = 3 by 3 − 1 = 2.
			Assert.Equal(new Size2(3, 2), rectangle.Size);
			// The rectangle's corners are in its node's frame; mapped to world space they must
			// match the four expected corners in any order.
			var corners = rectangle.TransformedCorners.Select(c => node.GlobalTransformation.TransformPoint(c)).ToArray();
			foreach (var expected in new[] { new Vector3(1, 0, 1), new Vector3(4, 0, 1), new Vector3(4, 0, 3), new Vector3(1, 0, 3) })
			{
				Assert.Contains(corners, c => c.VectorEqual(expected, 1e-9));
			}
		}

		[Fact]
		public void PolygonEndsWhenTheLastPointIsClickedAgainAndACancelTakesItOut()
		{
			var host = new Host();
			var factory = new PolygonNodeFactory();
			factory.Subscribe(host);
			factory.IsEnabled = true;

			host.Click(1, 1);
			host.Click(3, 1);
			host.Click(3, 3);
			Assert.True(factory.IsEnabled);
			// Clicking the last point again ends the polygon without adding it, so it keeps three
			// points.
			host.Click(3, 3);

			Assert.False(factory.IsEnabled);
			var node = (IGeometryNode<Vector3>)factory.EditedNode;
			var points = ((Polygon)node.Geometry).Points.Select(p => node.GlobalTransformation.TransformPoint(p)).ToArray();
			Assert.Equal(3, points.Length);
			AssertNear(new Vector3(3, 0, 3), points[2]);

			// A polygon cancelled after one point is taken out of the scene.
			factory.IsEnabled = true;
			// Enabling the factory again starts a new edited node, separate from the finished
			// polygon.
			var cancelled = factory.EditedNode;
			host.Click(5, 5);
			factory.OnCancel();
			Assert.DoesNotContain(cancelled, host.SceneManager.Root.Children);
			Assert.Contains(node, host.SceneManager.Root.Children);
		}

		[Fact]
		public void CursorSnapsToACornerNearItElseToTheWorkingPlaneGrid()
		{
			var host = new Host();
			var polygon = new Polygon(new[] { new Vector3(1, 0, 1), new Vector3(3, 0, 1), new Vector3(3, 0, 2), new Vector3(1, 0, 2) });
			host.SceneManager.Root.Children.Add(polygon.Node3D());
			var snapper = new Snapper();
			// The cursor (2.95, 1.93) is about sqrt(0.05² + 0.07²) ≈ 0.086 from the corner (3, 2),
			// which is inside 0.2.
			snapper.Settings.SnapDistance = 0.2;
			snapper.Subscribe(host);

			host.CursorPositionOnViewportWithoutSnap = new Vector2(2.95, 1.93);
			AssertNear(new Vector3(3, 0, 2), host.CursorPositionInWorld);

			host.CursorPositionOnViewportWithoutSnap = new Vector2(5.1, 5.2);
			// Far from every corner, (5.1, 5.2) rounds to the 0.5 grid at (5, 5).
			AssertNear(new Vector3(5, 0, 5), host.CursorPositionInWorld);

			// Without the corners the cursor stays on the polygon where the ray hits it.
			snapper.EnabledSnapTypes = SnapPointType.Point;
			host.CursorPositionOnViewportWithoutSnap = new Vector2(2.95, 1.93);
			AssertNear(new Vector3(2.95, 0, 1.93), host.CursorPositionInWorld);
		}

		[Fact]
		public void SelectorPicksTheNearestNodeUnderTheCursorAndSelectsItOnAClick()
		{
			var host = new Host();
			var lower = new Polygon(new[] { new Vector3(1, 0, 1), new Vector3(3, 0, 1), new Vector3(3, 0, 2), new Vector3(1, 0, 2) }).Node3D();
			var upper = new Polygon(new[] { new Vector3(2, 1, 1), new Vector3(4, 1, 1), new Vector3(4, 1, 2), new Vector3(2, 1, 2) }).Node3D();
			host.SceneManager.Root.Children.Add(lower);
			host.SceneManager.Root.Children.Add(upper);
			var selector = new Selector(null, null) { IsEnabled = true };
			selector.Subscribe(host);

			// Seen from above, the upper polygon hides the lower one where they overlap.
			host.CursorPositionOnViewportWithoutSnap = new Vector2(2.5, 1.5);
			// Moving the cursor alone highlights the node; the upper polygon at y = 1 is nearer to
			// a viewer looking down from y = 10.
			Assert.Same(upper, Assert.Single(host.SceneManager.HighlightedNodes));
			host.Click(2.5, 1.5);
			Assert.Same(upper, Assert.Single(host.SceneManager.SelectedNodes));

			// Nodes the predicate refuses are looked through.
			selector.SceneNodePredicate = n => n != upper;
			host.Click(2.5, 1.5);
			Assert.Same(lower, Assert.Single(host.SceneManager.SelectedNodes));

			// A click on empty space clears the selection.
			host.Click(6, 6);
			Assert.Empty(host.SceneManager.SelectedNodes);
			Assert.Empty(host.SceneManager.HighlightedNodes);
		}
	}
}
