using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using Plane = LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane;

namespace LorsaRa.Modelling.Scene.D3.Factories
{
	/// <summary>
	/// A factory of a flat shape (a rectangle, an ellipse) drawn on the surface under the first
	/// point: by two opposite corners, by two edges, or (a circle) by its center and a point of
	/// its border. The node is placed at the middle of the shape with its X3 axis along the normal.
	/// </summary>
	public abstract class FlatShapeNodeFactory<G> : GeometryNodeFactory<G>
		where G : FlatShape<Vector3>
	{
		protected const string SecondPointState = "SecondPoint";
		protected const string ThirdPointState = "ThirdPoint";

		/// <summary>
		/// The center and a point of the border of a circle.
		/// </summary>
		protected static readonly FactoryMode CenterAndCornerMode = new FactoryMode("CircleCenterAndCorner", LorsaRa.Modelling.Properties.Resources.FactoryMode_CenterAndCorner);

		Vector3 _first;
		Vector3 _second;
		Vector3 _normal = Vector3.E2;
		Vector3 _u = Vector3.E1;

		protected override string[] CreateStates()
		{
			return ActiveFactoryMode == FactoryMode.TwoEdgesMode
				? new[] { BeginState, SecondPointState, ThirdPointState, EndState }
				: new[] { BeginState, SecondPointState, EndState };
		}

		protected override string GetMessage(string state)
		{
			return state == BeginState ? LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmFirstPoint
				: state == SecondPointState ? LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmSecondPoint
				: state == ThirdPointState ? LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmThirdPoint
				: null;
		}

		protected override bool IsNodeValid(ISceneNode<Vector3> sceneNode)
		{
			return base.IsNodeValid(sceneNode) && ((G)((IGeometryNode<Vector3>)sceneNode).Geometry).HasArea;
		}

		protected override void PointMoved()
		{
			if (StateMachine.State == BeginState)
			{
				if (!EditorData.IsPositionFixed)
				{
					EditorData.SetPosition(CursorPositionRelativeToCreatedNode());
				}
				EditedNode.Transformation = MatrixD3.Translation(EditorData.Position);
				return;
			}
			if (!EditorData.IsPositionFixed)
			{
				EditorData.SetPosition(LorsaRa.Modelling.Scene.Helper.ProjectCursorPositionToPlane(this, new Plane(_first, _normal)));
			}
			Update(EditorData.Position);
		}

		protected override void PointConfirmed(Vector3 point)
		{
			base.PointConfirmed(point);
			if (StateMachine.State == BeginState)
			{
				_first = point;
				_normal = FactoryHelper.PlaneNormal(this);
				FactoryHelper.PlaneAxes(_normal, out _u, out _);
				EditedGeometry.Size = Size2.Zero;
				EditedNode.Transformation = FactoryHelper.Frame(_u, _normal.CrossProduct(_u), _normal, point);
				return;
			}
			Vector3 onPlane = new Plane(_first, _normal).ProjectPointOnPlane(point);
			if (StateMachine.State == SecondPointState)
			{
				_second = onPlane;
			}
			Update(onPlane);
		}

		/// <summary>
		/// Shapes the node from the points taken so far and <paramref name="point"/>.
		/// </summary>
		void Update(Vector3 point)
		{
			Vector3 u = _u;
			Vector3 origin;
			double width;
			double height;
			if (ActiveFactoryMode == CenterAndCornerMode)
			{
				double radius = FactoryHelper.Typed((point - _first).Norm, EditorData.IsRadiusFixed, EditorData.Radius);
				EditorData.SetRadius(radius);
				width = height = 2 * radius;
				origin = _first;
			}
			else if (ActiveFactoryMode == FactoryMode.TwoEdgesMode)
			{
				Vector3 edge = (StateMachine.State == SecondPointState ? point : _second) - _first;
				if (!edge.IsZero)
				{
					u = edge.Normalized;
				}
				width = FactoryHelper.Typed(edge.Norm, EditorData.IsWidthFixed, EditorData.Width);
				height = StateMachine.State == ThirdPointState
					? FactoryHelper.Typed((point - _second).DotProduct(_normal.CrossProduct(u)), EditorData.IsDepthFixed, EditorData.Depth)
					: 0;
				origin = _first + u * (width / 2) + _normal.CrossProduct(u) * (height / 2);
			}
			else
			{
				Vector3 v0 = _normal.CrossProduct(u);
				Vector3 diagonal = point - _first;
				width = FactoryHelper.Typed(diagonal.DotProduct(u), EditorData.IsWidthFixed, EditorData.Width);
				height = FactoryHelper.Typed(diagonal.DotProduct(v0), EditorData.IsDepthFixed, EditorData.Depth);
				origin = _first + u * (width / 2) + v0 * (height / 2);
			}
			if (!EditorData.IsWidthFixed)
			{
				EditorData.SetWidth(System.Math.Abs(width));
			}
			if (!EditorData.IsDepthFixed)
			{
				EditorData.SetDepth(System.Math.Abs(height));
			}
			EditedGeometry.Size = new Size2(System.Math.Abs(width), System.Math.Abs(height));
			EditedNode.Transformation = FactoryHelper.Frame(u, _normal.CrossProduct(u), _normal, origin);
		}
	}

	/// <summary>
	/// Makes a rectangle by two opposite corners or by two edges.
	/// </summary>
	public class RectangleNodeFactory : FlatShapeNodeFactory<Rectangle>
	{
		public override string Name => LorsaRa.Modelling.Properties.Resources.Rectangle;

		protected override Rectangle CreateGeometry() => new Rectangle(Size2.Zero);

		protected override FactoryMode[] CreateFactoryModes() => new[] { FactoryMode.TwoCornersMode, FactoryMode.TwoEdgesMode };
	}

	/// <summary>
	/// Makes an ellipse in the rectangle of two opposite corners, or a circle by its center and a
	/// point of its border.
	/// </summary>
	public class EllipseNodeFactory : FlatShapeNodeFactory<Ellipse>
	{
		public override string Name => LorsaRa.Modelling.Properties.Resources.Ellipse;

		protected override Ellipse CreateGeometry() => new Ellipse(Size2.Zero);

		protected override FactoryMode[] CreateFactoryModes() => new[] { FactoryMode.TwoCornersMode, CenterAndCornerMode };
	}
}
