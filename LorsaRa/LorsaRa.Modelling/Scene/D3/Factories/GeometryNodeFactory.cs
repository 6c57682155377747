using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Modelling.Scene.D3.Factories
{
	/// <summary>
	/// A factory of nodes of the space showing a geometry of type <typeparamref name="G"/>. It
	/// edits the geometries of that type through one handle on each of their points.
	/// </summary>
	public abstract class GeometryNodeFactory<G> : SceneNodeFactory<Vector3>, IGeometryNodeFactory<Vector3>
		where G : class, IGeometry<Vector3>
	{
		ISceneNode<Vector3> _newPointNode;
		int _newPointIndex;

		public Func<IMaterial<Vector3>> CreateMaterial { get; set; }

		/// <summary>
		/// The geometry of the edited node.
		/// </summary>
		protected G EditedGeometry => (EditedNode as IGeometryNode<Vector3>)?.Geometry as G;

		/// <summary>
		/// The handle of the point being added.
		/// </summary>
		protected ISceneNode<Vector3> NewPointNode => _newPointNode;

		protected abstract G CreateGeometry();

		public override ISceneNode<Vector3> CreateObject()
		{
			return new Nodes.D3.GeometryNode<G>(CreateGeometry(), CreateMaterial?.Invoke());
		}

		protected override bool IsNodeValid(ISceneNode<Vector3> sceneNode)
		{
			return base.IsNodeValid(sceneNode) && (sceneNode as IGeometryNode<Vector3>)?.Geometry is G;
		}

		#region Manipulation nodes

		/// <summary>
		/// The points of <paramref name="geometry"/> that get handles, in its own space.
		/// </summary>
		protected virtual IList<Vector3> ManipulationPoints(G geometry)
		{
			switch (geometry)
			{
				case PolylineBase<Vector3> polyline:
					return polyline.Points.ToList();
				case LorsaRa.Math.LinearAlgebra.Geometry.D3.Line line:
					return new[] { line.Start, line.End };
				case IGeometryWithBorderCorners<Vector3> corners:
					return corners.BorderCorners;
				default:
					var box = geometry.BoundingBox;
					return box == null ? Array.Empty<Vector3>() : box.Corners;
			}
		}

		protected override void CreateManipulationNodes(ISceneNode<Vector3> manipulatedNode, List<ISceneNode<Vector3>> manipulationNodes, IGeometry<Vector3> geometry)
		{
			if (geometry is G typedGeometry)
			{
				CreateManipulationNodes(manipulatedNode.GlobalTransformation, typedGeometry, manipulationNodes);
			}
		}

		protected virtual void CreateManipulationNodes(ITransformation<Vector3, double> globalTransformation, G geometry, List<ISceneNode<Vector3>> manipulationNodes)
		{
			if (ManipulationNodeTemplate == null)
			{
				return;
			}
			int count = ManipulationPoints(geometry).Count;
			for (int i = 0; i < count; i++)
			{
				manipulationNodes.Add(ManipulationNodeTemplate.CloneOrDefault());
			}
		}

		protected override bool UpdateManipulationNodes(ISceneNode<Vector3> manipulatedNode, IGeometry<Vector3> geometry, List<ISceneNode<Vector3>> manipulationNodes)
		{
			return geometry is G typedGeometry && UpdateManipulationNodes(manipulatedNode.GlobalTransformation, typedGeometry, manipulationNodes);
		}

		protected virtual bool UpdateManipulationNodes(ITransformation<Vector3, double> globalTransformation, G geometry, List<ISceneNode<Vector3>> manipulationNodes)
		{
			return LorsaRa.Modelling.Scene.Helper.UpdateManipulationNodes(globalTransformation, manipulationNodes, ManipulationPoints(geometry));
		}

		protected override void UpdateManipulatedNode(SceneNodeData sceneNodeData, int changedNodeIndex)
		{
			if (sceneNodeData.Geometry is not G geometry)
			{
				return;
			}
			var node = sceneNodeData.SceneNode;
			var transformation = UpdateManipulatedNodeGeometry(node.InverseGlobalTransformation, node.Transformation, geometry,
				sceneNodeData.ManipulationNodes, changedNodeIndex, (node as IGeometryNode<Vector3>)?.Material);
			if (transformation != null)
			{
				node.Transformation = transformation;
			}
		}

		/// <summary>
		/// Moves the point of <paramref name="geometry"/> whose handle
		/// <paramref name="changedNodeIndex"/> moved; returns the new transformation of the node,
		/// or null to keep it.
		/// </summary>
		public virtual ITransformation<Vector3, double> UpdateManipulatedNodeGeometry(ITransformation<Vector3, double> inverseGlobalTransformation,
			ITransformation<Vector3, double> transformation, G geometry, List<ISceneNode<Vector3>> manipulationNodes, int changedNodeIndex, IMaterial<Vector3> material)
		{
			Vector3 point = Vector3.Zero;
			manipulationNodes[changedNodeIndex].GlobalTransformation?.TransformPoint(ref point);
			inverseGlobalTransformation?.TransformPoint(ref point);
			switch (geometry)
			{
				case PolylineBase<Vector3> polyline:
					polyline.Points[changedNodeIndex] = point;
					break;
				case LorsaRa.Math.LinearAlgebra.Geometry.D3.Line line:
					if (changedNodeIndex == 0)
					{
						line.Start = point;
					}
					else
					{
						line.End = point;
					}
					break;
				case FlatShape<Vector3> shape:
					ResizeFlatShape(shape, manipulationNodes.Count, changedNodeIndex, point);
					break;
			}
			return null;
		}

		/// <summary>
		/// Makes the shape span from the corner opposite the moved one to <paramref name="point"/>
		/// (in the space of the node), in the plane of the shape.
		/// </summary>
		static void ResizeFlatShape(FlatShape<Vector3> shape, int cornerCount, int changedIndex, Vector3 point)
		{
			var corners = shape.TransformedCorners;
			if (corners.Length != cornerCount || corners.Length < 4)
			{
				return;
			}
			Vector3 anchor = corners[(changedIndex + corners.Length / 2) % corners.Length];
			var toShape = shape.Transformation?.Inverse;
			Vector3 a = toShape == null ? anchor : toShape.TransformPoint(anchor);
			Vector3 b = toShape == null ? point : toShape.TransformPoint(point);
			Vector3 middle = (a + b) / 2;
			var size = new Size2(System.Math.Abs(b.X1 - a.X1), System.Math.Abs(b.X2 - a.X2));
			shape.Size = size;
			Vector3 shift = middle - shape.NonTransformMiddle;
			shape.Transform(toShape == null ? MatrixD3.Translation(shift) : MatrixD3.Translation(shape.Transformation.TransformVector(shift)));
		}

		#endregion

		#region Adding points

		/// <summary>
		/// Puts the handle of the new point on the edge of <paramref name="points"/> (in the space
		/// of the edited node) nearest to the cursor.
		/// </summary>
		protected void SetupNewPointManipulationNode(IList<Vector3> points, bool closed)
		{
			if (points.Count < 2)
			{
				return;
			}
			Vector3 cursor = CursorPositionInEditedNodeSpace();
			double bestDistance = double.MaxValue;
			Vector3 best = points[0];
			int count = closed ? points.Count : points.Count - 1;
			for (int i = 0; i < count; i++)
			{
				Vector3 a = points[i];
				Vector3 b = points[(i + 1) % points.Count];
				Vector3 closest = SegmentClosestPoint(cursor, a, b);
				double distance = closest.DistanceSquared(cursor);
				if (distance < bestDistance)
				{
					bestDistance = distance;
					best = closest;
					_newPointIndex = i + 1;
				}
			}
			EditedNode?.GlobalTransformation?.TransformPoint(ref best);
			PlaceNewPointNode(best);
		}

		static Vector3 SegmentClosestPoint(Vector3 point, Vector3 a, Vector3 b)
		{
			Vector3 direction = b - a;
			double lengthSquared = direction.NormSquared;
			if (lengthSquared == 0)
			{
				return a;
			}
			double t = System.Math.Clamp((point - a).DotProduct(direction) / lengthSquared, 0, 1);
			return a + direction * t;
		}

		/// <summary>
		/// Puts the handle of the new point at <paramref name="position"/> (in the space the edited
		/// node is placed in).
		/// </summary>
		protected void SetupNewPointManipulationNode(Vector3 position)
		{
			EditedNode?.Parent?.GlobalTransformation?.TransformPoint(ref position);
			PlaceNewPointNode(position);
		}

		void PlaceNewPointNode(Vector3 position)
		{
			if (_newPointNode == null)
			{
				_newPointNode = (EdgeMidPointTemplate ?? ManipulationNodeTemplate).CloneOrDefault();
				if (_newPointNode == null)
				{
					return;
				}
				Observable?.SceneManager.Root.Children.Add(_newPointNode);
			}
			_newPointNode.Transformation = MatrixD3.Translation(position);
		}

		/// <summary>
		/// Inserts the point of the new handle into <paramref name="points"/> (in the space of the
		/// edited node) where <see cref="SetupNewPointManipulationNode(IList{Vector3}, bool)"/>
		/// found its edge, and ends the editing of the node.
		/// </summary>
		protected void AddNewPointToList(IList<Vector3> points)
		{
			if (_newPointNode != null)
			{
				Vector3 point = Vector3.Zero;
				_newPointNode.GlobalTransformation?.TransformPoint(ref point);
				EditedNode?.InverseGlobalTransformation?.TransformPoint(ref point);
				points.Insert(System.Math.Min(_newPointIndex, points.Count), point);
			}
			RemoveNewPointNode();
			EditedNode = null;
			RemoveAllManipulationNodes();
		}

		protected void RemoveNewPointNode()
		{
			_newPointNode?.RemoveFromParent();
			_newPointNode = null;
		}

		protected override void Cancel()
		{
			RemoveNewPointNode();
			base.Cancel();
		}

		#endregion
	}
}
