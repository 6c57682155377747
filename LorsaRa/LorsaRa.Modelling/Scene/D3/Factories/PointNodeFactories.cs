using System.Collections.Generic;
using System.Linq;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using Line = LorsaRa.Math.LinearAlgebra.Geometry.D3.Line;
using Point = LorsaRa.Math.LinearAlgebra.Geometry.D3.Point;

namespace LorsaRa.Modelling.Scene.D3.Factories
{
	/// <summary>
	/// Makes a point where the user clicks.
	/// </summary>
	public class PointNodeFactory : GeometryNodeFactory<Point>
	{
		public override string Name => LorsaRa.Modelling.Properties.Resources.Point;

		protected override Point CreateGeometry() => new Point(Vector3.Zero);

		protected override string[] CreateStates() => new[] { BeginState, EndState };

		protected override string GetMessage(string state) => state == BeginState ? LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmPoint : null;

		protected override void PointMoved()
		{
			if (!EditorData.IsPositionFixed)
			{
				EditorData.SetPosition(CursorPositionRelativeToCreatedNode());
			}
			EditedNode.Transformation = MatrixD3.Translation(EditorData.Position);
		}

		protected override void PointConfirmed(Vector3 point)
		{
			base.PointConfirmed(point);
			EditedNode.Transformation = MatrixD3.Translation(point);
		}
	}

	/// <summary>
	/// Makes a line segment from two clicked points; a typed distance sets its length.
	/// </summary>
	public class LineNodeFactory : GeometryNodeFactory<Line>
	{
		const string SecondPointState = "SecondPoint";

		public override string Name => LorsaRa.Modelling.Properties.Resources.Line;

		protected override Line CreateGeometry() => new Line(Vector3.Zero, Vector3.Zero);

		protected override string[] CreateStates() => new[] { BeginState, SecondPointState, EndState };

		protected override string GetMessage(string state)
		{
			return state == BeginState ? LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmFirstPoint
				: state == SecondPointState ? LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmSecondPoint
				: null;
		}

		protected override bool IsNodeValid(ISceneNode<Vector3> sceneNode)
		{
			return base.IsNodeValid(sceneNode) && ((IGeometryNode<Vector3>)sceneNode).Geometry is Line line && line.Length > 0;
		}

		protected override void PointMoved()
		{
			if (!EditorData.IsPositionFixed)
			{
				EditorData.SetPosition(CursorPositionRelativeToCreatedNode());
			}
			if (StateMachine.State == BeginState)
			{
				EditedNode.Transformation = MatrixD3.Translation(EditorData.Position);
			}
			else if (StateMachine.State == SecondPointState)
			{
				SetEnd(EditorData.Position);
			}
		}

		protected override void PointConfirmed(Vector3 point)
		{
			base.PointConfirmed(point);
			if (StateMachine.State == BeginState)
			{
				EditedNode.Transformation = MatrixD3.Translation(point);
			}
			else if (StateMachine.State == SecondPointState)
			{
				SetEnd(point);
			}
		}

		/// <summary>
		/// Ends the line at <paramref name="point"/> (in the space the node is placed in), or in
		/// its direction at the typed distance.
		/// </summary>
		void SetEnd(Vector3 point)
		{
			Vector3 end = EditedNode.InverseTransformation?.TransformPoint(point) ?? point;
			if (EditorData.IsDistanceFixed && !end.IsZero)
			{
				end = end.Normalized * EditorData.Distance;
			}
			else
			{
				EditorData.SetDistance(end.Norm);
			}
			EditedGeometry.End = end;
		}
	}

	/// <summary>
	/// A factory of a geometry given by points clicked one after the other: clicking the last
	/// point again (or finishing) ends it. The node is placed at the first point.
	/// </summary>
	public abstract class PointsNodeFactory<G> : GeometryNodeFactory<G>
		where G : PolylineBase<Vector3>
	{
		protected const string PointsState = "Points";

		bool _finish;

		/// <summary>
		/// The fewest points the geometry needs.
		/// </summary>
		protected abstract int MinimalPointsCount { get; }

		/// <summary>
		/// The number of points that ends the modelling by itself; 0 for none.
		/// </summary>
		protected virtual int MaximalPointsCount => 0;

		protected override string[] CreateStates() => new[] { BeginState, PointsState, EndState };

		protected override string GetMessage(string state)
		{
			return state == BeginState ? LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmFirstPoint
				: state == PointsState ? LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmPoint
				: null;
		}

		protected override bool IsNodeValid(ISceneNode<Vector3> sceneNode)
		{
			return base.IsNodeValid(sceneNode) && ((IGeometryNode<Vector3>)sceneNode).Geometry is G geometry && geometry.Points.Count >= MinimalPointsCount;
		}

		protected override bool MoveStateForwardAfterPointConfirmed()
		{
			return StateMachine.State != PointsState || _finish;
		}

		protected override void PointMoved()
		{
			if (!EditorData.IsPositionFixed)
			{
				EditorData.SetPosition(CursorPositionRelativeToCreatedNode());
			}
			var points = EditedGeometry.Points;
			if (StateMachine.State == BeginState)
			{
				EditedNode.Transformation = MatrixD3.Translation(EditorData.Position);
			}
			else if (StateMachine.State == PointsState && points.Count > 1)
			{
				points[points.Count - 1] = LocalPoint(EditorData.Position, points[points.Count - 2]);
			}
		}

		protected override void PointConfirmed(Vector3 point)
		{
			base.PointConfirmed(point);
			_finish = false;
			var points = EditedGeometry.Points;
			if (StateMachine.State == BeginState)
			{
				// The node stands at the first point; the second point follows the cursor.
				EditedNode.Transformation = MatrixD3.Translation(point);
				points.Clear();
				points.Add(Vector3.Zero);
				points.Add(Vector3.Zero);
			}
			else if (StateMachine.State == PointsState)
			{
				Vector3 local = LocalPoint(point, points[points.Count - 2]);
				if (local.VectorEqual(points[points.Count - 2], 1e-9))
				{
					// The last point clicked again ends the modelling.
					_finish = true;
					return;
				}
				points[points.Count - 1] = local;
				if (MaximalPointsCount > 0 && points.Count >= MaximalPointsCount)
				{
					_finish = true;
					return;
				}
				points.Add(local);
				EditorData.Reset();
			}
		}

		protected override void OnStateChanged(string oldState, string newState)
		{
			base.OnStateChanged(oldState, newState);
			var points = EditedGeometry?.Points;
			if (newState == EndState && oldState == PointsState && points != null && points.Count > 1 && !_finish)
			{
				// Finished by the command: the point following the cursor is dropped.
				points.RemoveAt(points.Count - 1);
			}
			else if (newState == EndState && _finish && points != null && points.Count > MinimalPointsCount - 1 && points.Count > 1
				&& points[points.Count - 1].VectorEqual(points[points.Count - 2], 1e-9))
			{
				points.RemoveAt(points.Count - 1);
			}
			_finish = false;
		}

		/// <summary>
		/// <paramref name="point"/> (in the space the node is placed in) in the space of the node,
		/// at the typed distance from <paramref name="previous"/> when one is typed.
		/// </summary>
		Vector3 LocalPoint(Vector3 point, Vector3 previous)
		{
			Vector3 local = EditedNode.InverseTransformation?.TransformPoint(point) ?? point;
			Vector3 direction = local - previous;
			if (EditorData.IsDistanceFixed && !direction.IsZero)
			{
				return previous + direction.Normalized * EditorData.Distance;
			}
			EditorData.SetDistance(direction.Norm);
			return local;
		}

		protected override bool RemovePoint(SceneNodeData nodeData, ISceneNode<Vector3> manipulationNode)
		{
			int index = nodeData.ManipulationNodes.IndexOf(manipulationNode);
			if (nodeData.Geometry is not G geometry || index < 0 || index >= geometry.Points.Count || geometry.Points.Count <= MinimalPointsCount)
			{
				return false;
			}
			geometry.Points.RemoveAt(index);
			return true;
		}
	}

	/// <summary>
	/// Makes a polygon from clicked points; it may take more points later.
	/// </summary>
	public class PolygonNodeFactory : PointsNodeFactory<Polygon>
	{
		const string AddPointState = "AddPoint";

		public override string Name => LorsaRa.Modelling.Properties.Resources.Polygon;

		protected override int MinimalPointsCount => 3;

		protected override Polygon CreateGeometry() => new Polygon();

		protected override bool IsNodeValid(ISceneNode<Vector3> sceneNode)
		{
			return base.IsNodeValid(sceneNode) && ((Polygon)((IGeometryNode<Vector3>)sceneNode).Geometry).IsValidSurface;
		}

		protected override bool AddPoint(SceneNodeData nodeData, ISceneNode<Vector3> manipulationNode, object parameter)
		{
			if (nodeData.Geometry is not Polygon)
			{
				return false;
			}
			EditedNode = nodeData.SceneNode;
			this.SetStateMachineToAddPoint(AddPointState);
			IsEnabled = true;
			return true;
		}

		protected override void PointMoved()
		{
			if (StateMachine.State == AddPointState)
			{
				SetupNewPointManipulationNode(EditedGeometry.Points, true);
				return;
			}
			base.PointMoved();
		}

		protected override void PointConfirmed(Vector3 point)
		{
			if (StateMachine.State == AddPointState)
			{
				EditorData.Confirm(point);
				AddNewPointToList(EditedGeometry.Points);
				return;
			}
			base.PointConfirmed(point);
		}
	}

	/// <summary>
	/// Makes a triangle from three clicked points.
	/// </summary>
	public class TriangleNodeFactory : PointsNodeFactory<Triangle>
	{
		public override string Name => LorsaRa.Modelling.Properties.Resources.Triangle;

		protected override int MinimalPointsCount => 3;

		protected override int MaximalPointsCount => 3;

		protected override Triangle CreateGeometry() => new Triangle(Vector3.Zero, Vector3.Zero, Vector3.Zero);

		protected override bool IsNodeValid(ISceneNode<Vector3> sceneNode)
		{
			return base.IsNodeValid(sceneNode) && ((Triangle)((IGeometryNode<Vector3>)sceneNode).Geometry).IsValidSurface;
		}

		protected override bool RemovePoint(SceneNodeData nodeData, ISceneNode<Vector3> manipulationNode) => false;
	}
}

namespace LorsaRa.Modelling.Geometry.Factories
{
	/// <summary>
	/// Makes a polyline from clicked points.
	/// </summary>
	public class PolylineNodeFactory : LorsaRa.Modelling.Scene.D3.Factories.PointsNodeFactory<Polyline>
	{
		public override string Name => LorsaRa.Modelling.Properties.Resources.Polyline;

		protected override int MinimalPointsCount => 2;

		protected override Polyline CreateGeometry() => new Polyline();
	}
}
