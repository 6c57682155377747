using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;

namespace LorsaRa.Modelling.Scene.D3
{
	/// <summary>
	/// Puts the cursor of the host into the scene: when the cursor moves on the viewport, the ray
	/// under it is hit against the nodes and the working plane, and the point found is moved to
	/// the nearest point of the enabled kinds (<see cref="EnabledSnapTypes"/>) within the snap
	/// distance. While the snapper is disabled the cursor is only hit, not snapped.
	/// </summary>
	public class Snapper : ObserverBase<Vector3>
	{
		readonly List<PointIntersection<Vector3>> _intersections = new List<PointIntersection<Vector3>>();
		SnapPointType _enabledSnapTypes = SnapPointType.All;
		bool _projectOnWorkingPlane;
		Vector2? _lastViewportPosition;

		public Snapper()
		{
			IsEnabled = true;
		}

		public override string Name => LorsaRa.Modelling.Properties.Resources.Snapper;

		public SnapperSettings<Vector3> Settings { get; } = new SnapperSettings<Vector3>();

		public SnapPointType EnabledSnapTypes
		{
			get => _enabledSnapTypes;
			set => SetValue(nameof(EnabledSnapTypes), value != _enabledSnapTypes, value, ref _enabledSnapTypes);
		}

		/// <summary>
		/// True to put the cursor onto the working plane even over a node (the point of the node
		/// dropped onto the plane).
		/// </summary>
		public bool ProjectOnWorkingPlane
		{
			get => _projectOnWorkingPlane;
			set => SetValue(nameof(ProjectOnWorkingPlane), value != _projectOnWorkingPlane, value, ref _projectOnWorkingPlane);
		}

		/// <summary>
		/// True to snap only to points not hidden behind nodes.
		/// </summary>
		public bool TestSnapPointVisibility { get; set; }

		/// <summary>
		/// The space the points typed in are given in (the room being edited); null for the root.
		/// </summary>
		public ITransformation<Vector3, double> LocalSpaceTransformation { get; set; }

		/// <summary>
		/// The point confirmed last, in the space of the root: the lines of the working plane
		/// through it are snapped to.
		/// </summary>
		public Vector3 MouseUpCursorPositionInWorld { get; set; } = Vector3.NaN;

		/// <summary>
		/// The farthest the cursor goes on the working plane from the origin of the plane.
		/// </summary>
		public double MaxCursorPositionInWorldDistance { get; set; } = double.PositiveInfinity;

		/// <summary>
		/// The farthest a point of a node may be from the working plane to be snapped to.
		/// </summary>
		public double MaxDistanceFromWorkingPlane { get; set; } = double.PositiveInfinity;

		/// <summary>
		/// Among nodes hit at the same depth, the one with the smallest index takes the cursor; null
		/// for the nearest.
		/// </summary>
		public Func<ISceneNode<Vector3>, int> SceneNodeIndexGetter { get; set; }

		/// <summary>
		/// The snapper follows the cursor also while it is disabled (it then only hits).
		/// </summary>
		protected override bool SubscribeOnEnabled => false;

		protected override void DoSubscribe(ISceneViewerHost<Vector3> observable)
		{
			observable.PropertyChanged += OnObservablePropertyChanged;
		}

		protected override void DoUnsubscribe(ISceneViewerHost<Vector3> observable)
		{
			observable.PropertyChanged -= OnObservablePropertyChanged;
		}

		void OnObservablePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(ISceneViewerHost<Vector3>.CursorPositionOnViewportWithoutSnap))
			{
				Update(((ISceneViewerHost<Vector3>)sender).CursorPositionOnViewportWithoutSnap, false);
			}
		}

		/// <summary>
		/// Puts the cursor again where it was last put, after the scene or the settings changed.
		/// </summary>
		public void UpdateFromOldCursorPosition()
		{
			if (_lastViewportPosition.HasValue)
			{
				Update(_lastViewportPosition.Value, true);
			}
		}

		/// <summary>
		/// Puts the cursor of the host at the point of the scene under
		/// <paramref name="viewportPosition"/>; with <paramref name="force"/> also when the
		/// viewport position did not change.
		/// </summary>
		public void Update(Vector2 viewportPosition, bool force)
		{
			if (!force && _lastViewportPosition == viewportPosition)
			{
				return;
			}
			_lastViewportPosition = viewportPosition;
			var host = Observable;
			var viewer = host?.CurrentRenderWindow?.SceneViewer;
			if (viewer?.ViewportToWorld == null)
			{
				return;
			}
			LorsaRa.Modelling.Scene.Helper.RayFromViewportToWorld(viewer.ViewportToWorld, viewportPosition, out Vector3 start, out Vector3 direction);

			Vector3 position = Vector3.NaN;
			Vector3 normal = Vector3.NaN;
			if (Settings.HitTestSceneNodes)
			{
				HitTest(host.SceneManager, start, direction, out position, out normal);
			}
			var workingPlane = host.WorkingPlane;
			bool onWorkingPlane = false;
			if (workingPlane?.Geometry != null)
			{
				if (!position.IsNaN() && _projectOnWorkingPlane)
				{
					position = DoProjectOnWorkingPlane(workingPlane, position);
					normal = workingPlane.GlobalNormal;
					onWorkingPlane = true;
				}
				else if (position.IsNaN() && workingPlane.Intersection(start, direction, false, out Vector3 onPlane)
					&& PlaneOrigin(workingPlane).Distance(onPlane) <= MaxCursorPositionInWorldDistance)
				{
					position = onPlane;
					normal = workingPlane.GlobalNormal;
					onWorkingPlane = true;
				}
			}
			if (position.IsNaN())
			{
				return;
			}
			if (IsEnabled && _enabledSnapTypes != SnapPointType.None)
			{
				position = Snap(host, viewer, viewportPosition, start, position, onWorkingPlane);
			}
			host.CursorNormalInWorld = normal;
			host.CursorPositionInWorld = position;
		}

		/// <summary>
		/// <paramref name="point"/> dropped onto <paramref name="workingPlane"/> along its normal
		/// (in the space of the root).
		/// </summary>
		public static Vector3 DoProjectOnWorkingPlane(WorkingPlane<Vector3> workingPlane, Vector3 point)
		{
			if (workingPlane?.Geometry == null)
			{
				return point;
			}
			return workingPlane.Intersection(point, workingPlane.GlobalNormal, false, out Vector3 projected) ? projected : point;
		}

		static Vector3 PlaneOrigin(WorkingPlane<Vector3> workingPlane)
		{
			Vector3 origin = Vector3.Zero;
			workingPlane.GlobalTransformation?.TransformPoint(ref origin);
			return origin;
		}

		#region Hit test

		bool CanHit(ISceneNode<Vector3> node)
		{
			return node.IsEnabledInStructure && node.IsVisibleInStructure && !Settings.IgnoredNodes.Contains(node)
				&& !node.IsFactoryManipulationNode() && node is not WorkingPlane<Vector3>
				&& !node.WithParents().Any(LorsaRa.Modelling.Scene.Factories.SceneNodeFactory<Vector3>.IsBeingModelled)
				&& (Settings.HitTestPredicate == null || Settings.HitTestPredicate(node));
		}

		/// <summary>
		/// The nearest point of the nodes hit by the ray and the normal of the surface there.
		/// </summary>
		void HitTest(ISceneManager<Vector3> sceneManager, Vector3 start, Vector3 direction, out Vector3 position, out Vector3 normal)
		{
			position = Vector3.NaN;
			normal = Vector3.NaN;
			double bestDepth = double.MaxValue;
			int bestIndex = int.MaxValue;
			foreach (var node in sceneManager.Root.AllChildren().OfType<IGeometryNode<Vector3>>())
			{
				if (!CanHit(node))
				{
					continue;
				}
				var intersectable = node.Intersectable;
				if (intersectable == null)
				{
					continue;
				}
				_intersections.Clear();
				intersectable.IntersectionPoints(_intersections, start, direction, LineTypes.Ray);
				int index = SceneNodeIndexGetter?.Invoke(node) ?? 0;
				foreach (var intersection in _intersections)
				{
					double depth = (intersection.Point - start).DotProduct(direction);
					// Hits at about the same depth go to the node of the smallest index.
					bool sameDepth = System.Math.Abs(depth - bestDepth) <= 1e-3;
					if (sameDepth ? index < bestIndex : depth < bestDepth)
					{
						bestDepth = depth;
						bestIndex = index;
						position = intersection.Point;
						normal = intersection.Normal;
					}
				}
			}
		}

		/// <summary>
		/// False when a node hides <paramref name="point"/> from <paramref name="eye"/>.
		/// </summary>
		bool IsVisible(ISceneManager<Vector3> sceneManager, Vector3 eye, Vector3 point)
		{
			Vector3 direction = point - eye;
			double distance = direction.Norm;
			if (distance == 0)
			{
				return true;
			}
			direction /= distance;
			HitTest(sceneManager, eye, direction, out Vector3 hit, out _);
			return hit.IsNaN() || (hit - eye).Norm >= distance - 1e-6;
		}

		#endregion

		#region Snapping

		/// <summary>
		/// The snap point nearest to the cursor: a handle, else a corner, else a point of an edge of
		/// the nodes, within the snap distance; on the working plane else a line through the point
		/// confirmed last, else a snap point of the plane.
		/// </summary>
		Vector3 Snap(ISceneViewerHost<Vector3> host, ISceneViewer<Vector3> viewer, Vector2 viewportPosition, Vector3 eye, Vector3 position, bool onWorkingPlane)
		{
			var worldToViewport = viewer.WorldToViewport;
			var sceneManager = host.SceneManager;
			var workingPlane = host.WorkingPlane;
			double snapDistance = Settings.SnapDistance;
			double ScreenDistance(Vector3 point) => worldToViewport == null ? double.MaxValue : (worldToViewport.TransformPoint(point).X12 - viewportPosition).Norm;
			bool Fits(Vector3 point)
			{
				if (!double.IsPositiveInfinity(MaxDistanceFromWorkingPlane) && workingPlane?.Geometry != null
					&& DoProjectOnWorkingPlane(workingPlane, point).Distance(point) > MaxDistanceFromWorkingPlane)
				{
					return false;
				}
				return !TestSnapPointVisibility || IsVisible(sceneManager, eye, point);
			}

			Vector3 best = Vector3.NaN;
			double bestDistance = snapDistance;
			void Consider(Vector3 point)
			{
				double distance = ScreenDistance(point);
				if (distance <= bestDistance && Fits(point))
				{
					bestDistance = distance;
					best = point;
				}
			}

			if ((_enabledSnapTypes & SnapPointType.Data) != 0)
			{
				foreach (var handle in sceneManager.Root.Children.Where(n => n.IsFactoryManipulationNode() && !Settings.IgnoredNodes.Contains(n)))
				{
					Vector3 point = Vector3.Zero;
					handle.GlobalTransformation?.TransformPoint(ref point);
					Consider(point);
				}
				if (!best.IsNaN())
				{
					return best;
				}
			}

			if (Settings.SnapToSceneNodes && (_enabledSnapTypes & (SnapPointType.Vertex | SnapPointType.Edge)) != 0)
			{
				var snapData = new SnapData<Vector3>();
				var edges = new List<PointTuple<Vector3>>();
				foreach (var node in sceneManager.Root.AllChildren().OfType<IGeometryNode<Vector3>>())
				{
					if (!CanHit(node) || node.Geometry == null || !IsNear(node, worldToViewport, viewportPosition, snapDistance))
					{
						continue;
					}
					snapData.Clear();
					node.Geometry.AddSnapData(snapData);
					var transformation = node.GlobalTransformation;
					if ((_enabledSnapTypes & SnapPointType.Vertex) != 0)
					{
						foreach (var corner in snapData.Corners)
						{
							Consider(transformation?.TransformPoint(corner) ?? corner);
						}
					}
					foreach (var edge in snapData.Edges)
					{
						edges.Add(new PointTuple<Vector3>(transformation?.TransformPoint(edge.Point1) ?? edge.Point1, transformation?.TransformPoint(edge.Point2) ?? edge.Point2));
					}
				}
				if (!best.IsNaN())
				{
					return best;
				}
				if ((_enabledSnapTypes & SnapPointType.Edge) != 0)
				{
					Vector3 rayDirection = (position - eye).Normalized;
					foreach (var edge in edges)
					{
						Consider(SegmentPointNearestToRay(edge.Point1, edge.Point2, eye, rayDirection));
					}
					if (!best.IsNaN())
					{
						return best;
					}
				}
			}

			if (onWorkingPlane && Settings.SnapToWorkingPlane)
			{
				if ((_enabledSnapTypes & SnapPointType.LineOnWorkingPlane) != 0 && !MouseUpCursorPositionInWorld.IsNaN())
				{
					Vector3 last = DoProjectOnWorkingPlane(workingPlane, MouseUpCursorPositionInWorld);
					Vector3 normal = workingPlane.GlobalNormal.Normalized;
					LorsaRa.Modelling.WorkingPlane.D3.Plane.Axes(normal, out Vector3 u, out Vector3 v);
					Vector3 offset = position - last;
					Consider(last + u * offset.DotProduct(u));
					Consider(last + v * offset.DotProduct(v));
					if (!best.IsNaN())
					{
						return best;
					}
				}
				if ((_enabledSnapTypes & SnapPointType.Point) != 0 && workingPlane.Intersection(position, workingPlane.GlobalNormal, true, out Vector3 snapped))
				{
					return snapped;
				}
			}
			return position;
		}

		/// <summary>
		/// True when the box of <paramref name="node"/> seen on the viewport comes within
		/// <paramref name="distance"/> of the cursor.
		/// </summary>
		static bool IsNear(IGeometryNode<Vector3> node, ITransformation<Vector3, double> worldToViewport, Vector2 viewportPosition, double distance)
		{
			var box = node.GlobalBoundingBox;
			if (box == null || worldToViewport == null)
			{
				return box != null;
			}
			double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
			foreach (var corner in box.Corners)
			{
				Vector2 p = worldToViewport.TransformPoint(corner).X12;
				minX = System.Math.Min(minX, p.X1);
				minY = System.Math.Min(minY, p.X2);
				maxX = System.Math.Max(maxX, p.X1);
				maxY = System.Math.Max(maxY, p.X2);
			}
			return viewportPosition.X1 >= minX - distance && viewportPosition.X1 <= maxX + distance
				&& viewportPosition.X2 >= minY - distance && viewportPosition.X2 <= maxY + distance;
		}

		/// <summary>
		/// The point of the segment from <paramref name="a"/> to <paramref name="b"/> nearest to the
		/// ray.
		/// </summary>
		static Vector3 SegmentPointNearestToRay(Vector3 a, Vector3 b, Vector3 rayStart, Vector3 rayDirection)
		{
			Vector3 segment = b - a;
			double length = segment.Norm;
			if (length == 0)
			{
				return a;
			}
			Vector3 d = segment / length;
			Vector3 w = a - rayStart;
			double dr = d.DotProduct(rayDirection);
			double denominator = 1 - dr * dr;
			double t = System.Math.Abs(denominator) < 1e-12 ? 0 : (dr * rayDirection.DotProduct(w) - d.DotProduct(w)) / denominator;
			return a + d * System.Math.Clamp(t, 0, length);
		}

		#endregion
	}
}
