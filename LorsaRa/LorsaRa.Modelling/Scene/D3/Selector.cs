using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using D2 = LorsaRa.Math.LinearAlgebra.Geometry.D2;
using D3Geometry = LorsaRa.Math.LinearAlgebra.Geometry.D3;

namespace LorsaRa.Modelling.Scene
{
	/// <summary>
	/// A tool picking nodes of the scene with the cursor: the nodes under the cursor are
	/// highlighted, a click selects them.
	/// </summary>
	public abstract class Selector<V> : ObserverBase<V>
		where V : struct
	{
		/// <summary>
		/// The nodes that may be picked; null for all.
		/// </summary>
		public Predicate<ISceneNode<V>> SceneNodePredicate { get; set; }

		/// <summary>
		/// Among nodes hit at about the same depth (<see cref="MinDepthDifference"/>), the one with
		/// the smallest index is picked; null for the nearest.
		/// </summary>
		public Func<ISceneNode<V>, int> SceneNodeIndexGetter { get; set; }

		/// <summary>
		/// Hits nearer to each other in depth than this are taken as equally deep.
		/// </summary>
		public double MinDepthDifference { get; set; }

		/// <summary>
		/// The tolerance of the hit test of the ray under the cursor.
		/// </summary>
		public double HitTestTolerance { get; set; } = 1e-6;

		/// <summary>
		/// True to select the nodes inside a box dragged from empty space.
		/// </summary>
		public bool EnableBoxSelection { get; set; }
	}
}

namespace LorsaRa.Modelling.Scene.D3
{
	/// <summary>
	/// Picks the nodes of a 3D scene: the node under the cursor is put in the highlighted nodes of
	/// the scene manager; a click selects it (a click on empty space clears the selection). With
	/// <see cref="Selector{V}.EnableBoxSelection"/> a drag from empty space draws a box on the
	/// overlay and selects the nodes in it: dragged to the right the nodes wholly inside the box
	/// (drawn with the selected fill), dragged to the left the nodes the box touches (drawn with
	/// the active fill).
	/// </summary>
	public class Selector : Selector<Vector3>
	{
		/// <summary>
		/// How near (in pixels) the cursor must come to a point node (such as a handle) to pick it.
		/// </summary>
		const double PointPickDistance = 8.0;

		/// <summary>
		/// How far (in pixels) the cursor moves between press and release before it is a drag.
		/// </summary>
		const double ClickDistance = 3.0;

		readonly SurfaceMaterial<Vector2> _activeFill;
		readonly SurfaceMaterial<Vector2> _selectedFill;
		readonly List<PointIntersection<Vector3>> _intersections = new List<PointIntersection<Vector3>>();
		Vector2? _pressPosition;
		bool _pressOnNode;
		GeometryNode<D2.Polygon, Vector2> _boxNode;

		public Selector(SurfaceMaterial<Vector2> activeFill, SurfaceMaterial<Vector2> selectedFill)
		{
			_activeFill = activeFill;
			_selectedFill = selectedFill;
		}

		public override string Name => nameof(Selector);

		/// <summary>
		/// True to hit only the faces turned towards the cursor.
		/// </summary>
		public bool HitTestOnlyIncomingNormal { get; set; }

		protected override void DoSubscribe(ISceneViewerHost<Vector3> observable)
		{
			observable.PropertyChanged += OnObservablePropertyChanged;
			observable.SceneViewerMouseLeftButtonDown += OnObservableMouseLeftButtonDown;
			observable.SceneViewerMouseLeftButtonUp += OnObservableMouseLeftButtonUp;
		}

		protected override void DoUnsubscribe(ISceneViewerHost<Vector3> observable)
		{
			observable.PropertyChanged -= OnObservablePropertyChanged;
			observable.SceneViewerMouseLeftButtonDown -= OnObservableMouseLeftButtonDown;
			observable.SceneViewerMouseLeftButtonUp -= OnObservableMouseLeftButtonUp;
			_pressPosition = null;
			RemoveBox();
			observable.SceneManager?.HighlightedNodes.Clear();
		}

		void OnObservablePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName != nameof(ISceneViewerHost<Vector3>.CursorPositionOnViewportWithoutSnap))
			{
				return;
			}
			Vector2 position = Observable.CursorPositionOnViewportWithoutSnap;
			if (_pressPosition.HasValue && EnableBoxSelection && !_pressOnNode && (_boxNode != null || IsDrag(position)))
			{
				UpdateBox(_pressPosition.Value, position);
				return;
			}
			var highlighted = Observable.SceneManager.HighlightedNodes;
			ISceneNode<Vector3> node = Pick(position);
			if (node == null)
			{
				if (highlighted.Count > 0)
				{
					highlighted.Clear();
				}
			}
			else if (highlighted.Count != 1 || !ReferenceEquals(highlighted[0], node))
			{
				highlighted.SetFrom(new[] { node });
			}
		}

		void OnObservableMouseLeftButtonDown(object sender, EventArgs e)
		{
			Vector2 position = Observable.CursorPositionOnViewportWithoutSnap;
			_pressPosition = position;
			// A box is started only from empty space: a press on a node selects it or drags it.
			_pressOnNode = Pick(position) != null;
		}

		void OnObservableMouseLeftButtonUp(object sender, EventArgs e)
		{
			if (!_pressPosition.HasValue)
			{
				return;
			}
			Vector2 start = _pressPosition.Value;
			Vector2 end = Observable.CursorPositionOnViewportWithoutSnap;
			_pressPosition = null;
			var selected = Observable.SceneManager.SelectedNodes;
			if (_boxNode != null)
			{
				RemoveBox();
				selected.SetFrom(NodesInBox(start, end));
			}
			else if (!IsDrag(end, start))
			{
				ISceneNode<Vector3> node = Pick(end);
				if (node == null)
				{
					selected.Clear();
				}
				else
				{
					selected.SetFrom(new[] { node });
				}
			}
		}

		bool IsDrag(Vector2 position) => _pressPosition.HasValue && IsDrag(position, _pressPosition.Value);

		static bool IsDrag(Vector2 position, Vector2 pressPosition) => (position - pressPosition).Norm > ClickDistance;

		bool CanPick(ISceneNode<Vector3> node)
		{
			return node.IsEnabledInStructure && node.IsVisibleInStructure && node is not WorkingPlane<Vector3>
				&& !node.WithParents().Any(LorsaRa.Modelling.Scene.Factories.SceneNodeFactory<Vector3>.IsBeingModelled)
				&& (SceneNodePredicate == null || SceneNodePredicate(node));
		}

		/// <summary>
		/// The node under <paramref name="viewportPosition"/>: a point node (a handle) within the
		/// pick distance first, else the nearest node hit by the ray (of those about as near, the
		/// one of the smallest index); null for none.
		/// </summary>
		ISceneNode<Vector3> Pick(Vector2 viewportPosition)
		{
			var viewer = Observable?.CurrentRenderWindow?.SceneViewer;
			var sceneManager = Observable?.SceneManager;
			if (viewer?.ViewportToWorld == null || viewer.WorldToViewport == null || sceneManager?.Root == null)
			{
				return null;
			}
			LorsaRa.Modelling.Scene.Helper.RayFromViewportToWorld(viewer.ViewportToWorld, viewportPosition, out Vector3 start, out Vector3 direction);

			ISceneNode<Vector3> best = null;
			double bestDepth = double.MaxValue;
			int bestIndex = int.MaxValue;
			double bestPointDistance = PointPickDistance;
			ISceneNode<Vector3> bestPoint = null;
			foreach (var node in sceneManager.Root.AllChildren().OfType<IGeometryNode<Vector3>>())
			{
				if (!CanPick(node))
				{
					continue;
				}
				if (node.Geometry is D3Geometry.Point point)
				{
					Vector3 position = node.GlobalTransformation?.TransformPoint(point.Position) ?? point.Position;
					double distance = (viewer.WorldToViewport.TransformPoint(position).X12 - viewportPosition).Norm;
					if (distance <= bestPointDistance)
					{
						bestPointDistance = distance;
						bestPoint = node;
					}
					continue;
				}
				var intersectable = node.Intersectable;
				if (intersectable == null)
				{
					continue;
				}
				_intersections.Clear();
				intersectable.IntersectionPoints(_intersections, start, direction, LineTypes.Ray, HitTestTolerance);
				int index = SceneNodeIndexGetter?.Invoke(node) ?? 0;
				foreach (var intersection in _intersections)
				{
					if (HitTestOnlyIncomingNormal && !intersection.Normal.IsNaN() && intersection.Normal.DotProduct(direction) > 0)
					{
						continue;
					}
					double depth = (intersection.Point - start).DotProduct(direction);
					bool sameDepth = System.Math.Abs(depth - bestDepth) <= MinDepthDifference;
					if (sameDepth ? index < bestIndex : depth < bestDepth)
					{
						bestDepth = depth;
						bestIndex = index;
						best = node;
					}
				}
			}
			return bestPoint ?? best;
		}

		/// <summary>
		/// The nodes of the box from <paramref name="start"/> to <paramref name="end"/> (viewport
		/// positions): wholly inside it when dragged to the right, touching it when dragged to the
		/// left.
		/// </summary>
		ISceneNode<Vector3>[] NodesInBox(Vector2 start, Vector2 end)
		{
			var viewer = Observable?.CurrentRenderWindow?.SceneViewer;
			var sceneManager = Observable?.SceneManager;
			if (viewer?.WorldToViewport == null || sceneManager?.Root == null)
			{
				return Array.Empty<ISceneNode<Vector3>>();
			}
			bool window = end.X1 >= start.X1;
			double minX = System.Math.Min(start.X1, end.X1), maxX = System.Math.Max(start.X1, end.X1);
			double minY = System.Math.Min(start.X2, end.X2), maxY = System.Math.Max(start.X2, end.X2);
			var result = new List<ISceneNode<Vector3>>();
			foreach (var node in sceneManager.Root.AllChildren().OfType<IGeometryNode<Vector3>>())
			{
				var box = node.GlobalBoundingBox;
				if (!CanPick(node) || node.IsFactoryManipulationNode() || box == null || box.IsEmpty)
				{
					continue;
				}
				double nodeMinX = double.MaxValue, nodeMinY = double.MaxValue, nodeMaxX = double.MinValue, nodeMaxY = double.MinValue;
				foreach (var corner in box.Corners)
				{
					Vector2 p = viewer.WorldToViewport.TransformPoint(corner).X12;
					nodeMinX = System.Math.Min(nodeMinX, p.X1);
					nodeMinY = System.Math.Min(nodeMinY, p.X2);
					nodeMaxX = System.Math.Max(nodeMaxX, p.X1);
					nodeMaxY = System.Math.Max(nodeMaxY, p.X2);
				}
				bool inside = window
					? nodeMinX >= minX && nodeMaxX <= maxX && nodeMinY >= minY && nodeMaxY <= maxY
					: nodeMaxX >= minX && nodeMinX <= maxX && nodeMaxY >= minY && nodeMinY <= maxY;
				if (inside)
				{
					result.Add(node);
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// Draws the box from <paramref name="start"/> to <paramref name="end"/> (viewport positions)
		/// on the overlay of the current render window.
		/// </summary>
		void UpdateBox(Vector2 start, Vector2 end)
		{
			var overlay = Observable?.CurrentRenderWindow?.SceneViewer2D;
			if (overlay?.ViewportToWorld == null || overlay.SceneManager?.Root == null)
			{
				return;
			}
			var toOverlay = overlay.ViewportToWorld;
			var corners = new[]
			{
				toOverlay.TransformPoint(start),
				toOverlay.TransformPoint(new Vector2(end.X1, start.X2)),
				toOverlay.TransformPoint(end),
				toOverlay.TransformPoint(new Vector2(start.X1, end.X2)),
			};
			var material = end.X1 >= start.X1 ? _selectedFill : _activeFill;
			if (_boxNode == null)
			{
				_boxNode = new GeometryNode<D2.Polygon, Vector2>(new D2.Polygon(corners), material);
				overlay.SceneManager.Root.Children.Add(_boxNode);
			}
			else
			{
				_boxNode.Geometry = new D2.Polygon(corners);
				_boxNode.Material = material;
			}
			Observable.SceneManager.HighlightedNodes.SetFrom(NodesInBox(start, end));
		}

		void RemoveBox()
		{
			if (_boxNode == null)
			{
				return;
			}
			_boxNode.Parent?.Children.Remove(_boxNode);
			_boxNode = null;
		}
	}
}
