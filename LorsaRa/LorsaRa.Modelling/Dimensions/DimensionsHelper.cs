using System.Collections.Generic;
using System.Linq;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Modelling.Dimensions
{
	/// <summary>
	/// Shows the dimensions of batches over the scene of a render window: each dimension is taken
	/// into the overlay and moved away from its points until it keeps off the dimensions shown
	/// before (and, if asked, off the nodes of the scene).
	/// </summary>
	public class DimensionsHelper
	{
		readonly RenderWindow<Vector3> _renderWindow;
		readonly List<ISceneNode<Vector2>> _deployed = new List<ISceneNode<Vector2>>();
		readonly List<PointIntersection<Vector3>> _intersections = new List<PointIntersection<Vector3>>();
		ISceneNode<Vector3>[] _sceneNodes = System.Array.Empty<ISceneNode<Vector3>>();

		public DimensionsHelper(RenderWindow<Vector3> renderWindow)
		{
			_renderWindow = renderWindow;
		}

		/// <summary>
		/// The render window whose overlay shows the dimensions.
		/// </summary>
		public RenderWindow<Vector3> RenderWindow => _renderWindow;

		public List<DimensionDataBatch<Vector3>> DimensionBatches { get; } = new List<DimensionDataBatch<Vector3>>();

		/// <summary>
		/// The nodes set by <see cref="SetSceneNodes"/>.
		/// </summary>
		public IReadOnlyList<ISceneNode<Vector3>> SceneNodes => _sceneNodes;

		/// <summary>
		/// The nodes (with their descendants) the dimensions keep off and may be hidden behind.
		/// </summary>
		public void SetSceneNodes(IEnumerable<ISceneNode<Vector3>> sceneNodes)
		{
			_sceneNodes = sceneNodes?.Where(n => n != null).ToArray() ?? System.Array.Empty<ISceneNode<Vector3>>();
		}

		/// <summary>
		/// Takes the dimensions out of the overlay and forgets the batches and the nodes.
		/// </summary>
		public void Clear()
		{
			RemoveDimensions();
			DimensionBatches.Clear();
			_sceneNodes = System.Array.Empty<ISceneNode<Vector3>>();
		}

		/// <summary>
		/// Takes the dimensions shown out of the overlay.
		/// </summary>
		public void RemoveDimensions()
		{
			foreach (var node in _deployed)
			{
				node.RemoveFromParent();
			}
			_deployed.Clear();
		}

		/// <summary>
		/// Shows the dimensions of the batches again, for the present view.
		/// </summary>
		public void DeployDimensions()
		{
			RemoveDimensions();
			var viewer = _renderWindow?.SceneViewer;
			var viewer2D = _renderWindow?.SceneViewer2D;
			if (viewer?.WorldToViewport == null || viewer2D?.ViewportToWorld == null || viewer2D.SceneManager == null)
			{
				return;
			}
			var geometryNodes = _sceneNodes.SelectMany(n => n.ThisAndAllChildren()).OfType<IGeometryNode<Vector3>>()
				.Where(n => n.IsEnabledInStructure && n.IsVisibleInStructure).Distinct().ToArray();
			var sceneBoxes = geometryNodes.Select(n => OverlayBox(n.GlobalBoundingBox)).Where(b => b != null).ToList();
			var placed = new List<OrientedBoundingBox<Vector2>>();
			foreach (var batch in DimensionBatches.Where(b => b != null))
			{
				foreach (var data in DimensionDataGroup<Vector3>.Flatten(batch.DimensionsData ?? System.Array.Empty<IDimensionData<Vector3>>()))
				{
					switch (data)
					{
						case IDimension2Data<Vector3> data2:
							foreach (var position in data2.Positions)
							{
								if (!batch.TestVisibility || (IsVisible(geometryNodes, position.PointA) && IsVisible(geometryNodes, position.PointB)))
								{
									Deploy2(batch, data, position, sceneBoxes, placed);
								}
							}
							break;
						case Dimension1Data<Vector3> data1:
							foreach (var position in data1.Positions)
							{
								if (!batch.TestVisibility || IsVisible(geometryNodes, position.Position))
								{
									Deploy1(batch, data, position, sceneBoxes, placed);
								}
							}
							break;
					}
				}
			}
			foreach (var node in _deployed)
			{
				viewer2D.SceneManager.Root.Children.Add(node);
			}
			if (_renderWindow.Host != null)
			{
				_renderWindow.Host.NeedsRedraw = true;
			}
		}

		#region Deployment

		void Deploy2(DimensionDataBatch<Vector3> batch, IDimensionData<Vector3> data, Dimension2Position<Vector3> position, List<OrientedBoundingBox<Vector2>> sceneBoxes, List<OrientedBoundingBox<Vector2>> placed)
		{
			Vector2 a = ToOverlay(position.PointA);
			Vector2 b = ToOverlay(position.PointB);
			if ((b - a).IsZero)
			{
				return;
			}
			var directions = position.OutgoingDirections.Select(d => ToOverlay(position.PointA + d) - a).Where(d => !d.IsZero).ToList();
			if (directions.Count == 0)
			{
				directions.Add((b - a).Perpendicular);
			}
			Dimension2 last = null;
			foreach (var direction in directions)
			{
				var dimension = batch.CreateDimension(data) as Dimension2;
				if (dimension == null)
				{
					return;
				}
				dimension.PointA = a;
				dimension.PointB = b;
				dimension.OutgoingDirection = direction;
				double start = batch.MinimalDistance;
				if (batch.ComputeInitialDimensionDistance)
				{
					start += Beyond(sceneBoxes, a, dimension.OutgoingDirection);
				}
				if (Place(batch, dimension, start, d => dimension.Distance = d, sceneBoxes, placed))
				{
					return;
				}
				last = dimension;
			}
			if (batch.AddDimensionIfMaxStepIsReached && last != null)
			{
				Add(last, placed);
			}
		}

		void Deploy1(DimensionDataBatch<Vector3> batch, IDimensionData<Vector3> data, Dimension1Position<Vector3> position, List<OrientedBoundingBox<Vector2>> sceneBoxes, List<OrientedBoundingBox<Vector2>> placed)
		{
			var dimension = batch.CreateDimension(data);
			if (dimension == null)
			{
				return;
			}
			Vector2 point = ToOverlay(position.Position);
			Vector2 direction = ToOverlay(position.Position + position.OutgoingDirection) - point;
			void Move(double distance)
			{
				switch (dimension)
				{
					case Dimension1WithoutLines label:
						label.Position = point;
						label.OutgoingDirection = direction;
						label.Distance = distance;
						break;
					case Dimension2 line:
						line.PointA = line.PointB = point;
						line.OutgoingDirection = direction;
						line.Distance = distance;
						break;
				}
			}
			double start = batch.MinimalDistance + (batch.ComputeInitialDimensionDistance && !direction.IsZero ? Beyond(sceneBoxes, point, direction.Normalized) : 0);
			if (!Place(batch, dimension, start, Move, sceneBoxes, placed) && batch.AddDimensionIfMaxStepIsReached)
			{
				Add(dimension, placed);
			}
		}

		/// <summary>
		/// Moves <paramref name="dimension"/> out step by step until it is free; adds it there and
		/// returns true, or false when no place was free.
		/// </summary>
		bool Place(DimensionDataBatch<Vector3> batch, Dimension dimension, double start, System.Action<double> move, List<OrientedBoundingBox<Vector2>> sceneBoxes, List<OrientedBoundingBox<Vector2>> placed)
		{
			int steps = System.Math.Max(1, batch.MaxSteps);
			for (int i = 0; i < steps; i++)
			{
				move(start + i * batch.Step);
				dimension.Update();
				var region = new CompoundBoundingRegion<Vector2>();
				dimension.FillBoundingRegion(region);
				bool free = (!batch.TestDimensionIntersections || !Overlaps(region, placed))
					&& (!batch.TestSceneIntersections || !Overlaps(region, sceneBoxes));
				if (free)
				{
					Add(dimension, placed, region);
					return true;
				}
			}
			return false;
		}

		void Add(Dimension dimension, List<OrientedBoundingBox<Vector2>> placed, CompoundBoundingRegion<Vector2> region = null)
		{
			if (region == null)
			{
				region = new CompoundBoundingRegion<Vector2>();
				dimension.FillBoundingRegion(region);
			}
			placed.AddRange(region.Children);
			_deployed.Add(dimension);
		}

		/// <summary>
		/// How far the boxes reach past <paramref name="point"/> along <paramref name="direction"/>.
		/// </summary>
		static double Beyond(List<OrientedBoundingBox<Vector2>> boxes, Vector2 point, Vector2 direction)
		{
			double beyond = 0;
			foreach (var box in boxes)
			{
				foreach (var corner in box.Corners)
				{
					beyond = System.Math.Max(beyond, (corner - point).DotProduct(direction));
				}
			}
			return beyond;
		}

		#endregion

		#region Geometry

		/// <summary>
		/// The point of the scene in the overlay.
		/// </summary>
		Vector2 ToOverlay(Vector3 point)
		{
			Vector3 viewport = _renderWindow.SceneViewer.WorldToViewport.TransformPoint(point);
			return _renderWindow.SceneViewer2D.ViewportToWorld.TransformPoint(viewport.X12);
		}

		OrientedBoundingBox<Vector2> OverlayBox(IBoundingBox<Vector3> box)
		{
			if (box == null)
			{
				return null;
			}
			var overlayBox = new BoundingBox<Vector2>();
			foreach (var corner in box.Corners)
			{
				overlayBox.Include(ToOverlay(corner));
			}
			return new OrientedBoundingBox<Vector2>(overlayBox, null);
		}

		/// <summary>
		/// False when a node of the scene is nearer the eye than <paramref name="point"/>.
		/// </summary>
		bool IsVisible(IGeometryNode<Vector3>[] nodes, Vector3 point)
		{
			Vector3 viewport = _renderWindow.SceneViewer.WorldToViewport.TransformPoint(point);
			LorsaRa.Modelling.Scene.Helper.RayFromViewportToWorld(_renderWindow.SceneViewer.ViewportToWorld, viewport.X12, out Vector3 eye, out Vector3 direction);
			double depth = (point - eye).DotProduct(direction);
			foreach (var node in nodes)
			{
				_intersections.Clear();
				node.Intersectable?.IntersectionPoints(_intersections, eye, direction, LineTypes.Ray);
				if (_intersections.Any(i => (i.Point - eye).DotProduct(direction) < depth - 1e-6))
				{
					return false;
				}
			}
			return true;
		}

		static bool Overlaps(CompoundBoundingRegion<Vector2> region, List<OrientedBoundingBox<Vector2>> boxes)
		{
			return region.Children.Any(a => boxes.Any(b => Overlaps(Outline(a), Outline(b))));
		}

		/// <summary>
		/// The corners of the box in order around it.
		/// </summary>
		static Vector2[] Outline(OrientedBoundingBox<Vector2> box)
		{
			var corners = box.Corners;
			return new[] { corners[0], corners[1], corners[3], corners[2] };
		}

		/// <summary>
		/// True when the convex outlines (corners in order) overlap: no edge of either separates
		/// them.
		/// </summary>
		static bool Overlaps(Vector2[] a, Vector2[] b)
		{
			return !Separates(a, a, b) && !Separates(b, a, b);
		}

		static bool Separates(Vector2[] edges, Vector2[] a, Vector2[] b)
		{
			for (int i = 0; i < edges.Length; i++)
			{
				Vector2 axis = (edges[(i + 1) % edges.Length] - edges[i]).Perpendicular;
				if (axis.IsZero)
				{
					continue;
				}
				double minA = a.Min(p => p.DotProduct(axis)), maxA = a.Max(p => p.DotProduct(axis));
				double minB = b.Min(p => p.DotProduct(axis)), maxB = b.Max(p => p.DotProduct(axis));
				if (maxA < minB || maxB < minA)
				{
					return true;
				}
			}
			return false;
		}

		#endregion
	}
}
