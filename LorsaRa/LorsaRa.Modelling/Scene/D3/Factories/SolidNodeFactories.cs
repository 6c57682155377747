using System.Collections.Generic;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using Plane = LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane;

namespace LorsaRa.Modelling.Scene.D3.Factories
{
	/// <summary>
	/// A factory of a solid standing on a rectangular base: the base is drawn on the surface under
	/// the first point (by two opposite corners or by two edges), then the height is taken along the
	/// normal. The node stands at the middle of the base with its X2 axis along the normal.
	/// </summary>
	public abstract class SolidNodeFactory<G> : GeometryNodeFactory<G>
		where G : class, IGeometry<Vector3>
	{
		protected const string SecondPointState = "SecondPoint";
		protected const string ThirdPointState = "ThirdPoint";
		protected const string HeightState = "Height";

		Vector3 _first;
		Vector3 _second;
		Vector3 _last;
		Vector3 _normal = Vector3.E2;
		Vector3 _u = Vector3.E1;
		double _width;
		double _depth;

		/// <summary>
		/// Sizes <paramref name="geometry"/> (standing on the X1, X3 plane about the origin).
		/// </summary>
		protected abstract void SetSize(G geometry, Size3 size);

		protected override FactoryMode[] CreateFactoryModes() => new[] { FactoryMode.TwoCornersMode, FactoryMode.TwoEdgesMode };

		protected override string[] CreateStates()
		{
			return ActiveFactoryMode == FactoryMode.TwoEdgesMode
				? new[] { BeginState, SecondPointState, ThirdPointState, HeightState, EndState }
				: new[] { BeginState, SecondPointState, HeightState, EndState };
		}

		protected override string GetMessage(string state)
		{
			return state == BeginState ? LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmFirstPoint
				: state == SecondPointState ? LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmSecondPoint
				: state == ThirdPointState ? LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmThirdPoint
				: state == HeightState ? LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmHeight
				: null;
		}

		protected override void PointMoved()
		{
			string state = StateMachine.State;
			if (state == BeginState)
			{
				if (!EditorData.IsPositionFixed)
				{
					EditorData.SetPosition(CursorPositionRelativeToCreatedNode());
				}
				EditedNode.Transformation = MatrixD3.Translation(EditorData.Position);
			}
			else if (state == HeightState)
			{
				Update(_last, (CursorPositionRelativeToCreatedNode() - _last).DotProduct(_normal));
			}
			else
			{
				if (!EditorData.IsPositionFixed)
				{
					EditorData.SetPosition(LorsaRa.Modelling.Scene.Helper.ProjectCursorPositionToPlane(this, new Plane(_first, _normal)));
				}
				Update(EditorData.Position, 0);
			}
		}

		protected override void PointConfirmed(Vector3 point)
		{
			base.PointConfirmed(point);
			string state = StateMachine.State;
			if (state == BeginState)
			{
				_first = point;
				_normal = FactoryHelper.PlaneNormal(this);
				FactoryHelper.PlaneAxes(_normal, out _u, out _);
				Update(point, 0);
			}
			else if (state == HeightState)
			{
				Update(_last, (point - _last).DotProduct(_normal));
			}
			else
			{
				Vector3 onPlane = new Plane(_first, _normal).ProjectPointOnPlane(point);
				if (state == SecondPointState)
				{
					_second = onPlane;
				}
				Update(onPlane, 0);
				_last = onPlane;
			}
		}

		protected override void OnStateChanged(string oldState, string newState)
		{
			if (oldState == HeightState)
			{
				this.RemoveHeightExtrusionWorkingPlane();
			}
			if (newState == HeightState)
			{
				this.PrepareHeightExtrusionWorkingPlane(_last, _normal);
			}
			base.OnStateChanged(oldState, newState);
		}

		protected override void DoUnsubscribe(ISceneViewerHost<Vector3> observable)
		{
			this.RemoveHeightExtrusionWorkingPlane();
			base.DoUnsubscribe(observable);
		}

		/// <summary>
		/// Shapes the node from the points taken so far, <paramref name="point"/> of the base and
		/// the height <paramref name="height"/> (below the base when negative).
		/// </summary>
		void Update(Vector3 point, double height)
		{
			string state = StateMachine.State;
			Vector3 u = _u;
			Vector3 v = u.CrossProduct(_normal);
			if (state == SecondPointState || state == ThirdPointState || state == BeginState)
			{
				if (ActiveFactoryMode == FactoryMode.TwoEdgesMode)
				{
					Vector3 edge = (state == ThirdPointState ? _second : point) - _first;
					if (!edge.IsZero)
					{
						_u = u = edge.Normalized;
						v = u.CrossProduct(_normal);
					}
					_width = FactoryHelper.Typed(edge.Norm, EditorData.IsWidthFixed, EditorData.Width);
					_depth = state == ThirdPointState ? FactoryHelper.Typed((point - _second).DotProduct(v), EditorData.IsDepthFixed, EditorData.Depth) : 0;
				}
				else
				{
					Vector3 diagonal = point - _first;
					_width = FactoryHelper.Typed(diagonal.DotProduct(u), EditorData.IsWidthFixed, EditorData.Width);
					_depth = FactoryHelper.Typed(diagonal.DotProduct(v), EditorData.IsDepthFixed, EditorData.Depth);
				}
				if (!EditorData.IsWidthFixed)
				{
					EditorData.SetWidth(System.Math.Abs(_width));
				}
				if (!EditorData.IsDepthFixed)
				{
					EditorData.SetDepth(System.Math.Abs(_depth));
				}
			}
			height = FactoryHelper.Typed(height, EditorData.IsHeightFixed, EditorData.Height);
			if (state == HeightState && !EditorData.IsHeightFixed)
			{
				EditorData.SetHeight(System.Math.Abs(height));
			}
			Vector3 origin = _first + u * (_width / 2) + v * (_depth / 2) + (height < 0 ? _normal * height : Vector3.Zero);
			SetSize(EditedGeometry, new Size3(System.Math.Abs(_width), System.Math.Abs(height), System.Math.Abs(_depth)));
			EditedNode.Transformation = FactoryHelper.Frame(u, _normal, v, origin);
		}
	}

	/// <summary>
	/// Makes a cuboid.
	/// </summary>
	public class CuboidNodeFactory : SolidNodeFactory<Cuboid>
	{
		public override string Name => LorsaRa.Math.Properties.Resources.Cuboid;

		protected override Cuboid CreateGeometry() => new Cuboid(Size3.Zero) { OriginLocation = OriginLocation3D.Bottom };

		protected override void SetSize(Cuboid geometry, Size3 size) => geometry.Size = size;

		protected override bool IsNodeValid(ISceneNode<Vector3> sceneNode)
		{
			return base.IsNodeValid(sceneNode) && ((Cuboid)((IGeometryNode<Vector3>)sceneNode).Geometry).IsValidSolid;
		}

		/// <summary>
		/// The handles stand on the corners of the box of the cuboid, in the order of
		/// <see cref="IBoundingBox{V}.Corners"/>.
		/// </summary>
		protected override IList<Vector3> ManipulationPoints(Cuboid geometry)
		{
			var box = geometry.BoundingBox;
			return box == null ? System.Array.Empty<Vector3>() : box.Corners;
		}

		public override ITransformation<Vector3, double> UpdateManipulatedNodeGeometry(ITransformation<Vector3, double> inverseGlobalTransformation,
			ITransformation<Vector3, double> transformation, Cuboid geometry, List<ISceneNode<Vector3>> manipulationNodes, int changedNodeIndex, IMaterial<Vector3> material)
		{
			Vector3 changed = Vector3.Zero;
			Vector3 anchor = Vector3.Zero;
			manipulationNodes[changedNodeIndex].GlobalTransformation?.TransformPoint(ref changed);
			manipulationNodes[GetAnchorNodeIndex(changedNodeIndex)].GlobalTransformation?.TransformPoint(ref anchor);
			inverseGlobalTransformation?.TransformPoint(ref changed);
			inverseGlobalTransformation?.TransformPoint(ref anchor);
			Vector3 min = changed;
			Vector3 max = changed;
			Vector3.Min(ref min, anchor);
			Vector3.Max(ref max, anchor);
			geometry.Size = new Size3(max.X1 - min.X1, max.X2 - min.X2, max.X3 - min.X3);
			// The node stands at the middle of the bottom face of the new box.
			var bottomMiddle = new Vector3((min.X1 + max.X1) / 2, min.X2, (min.X3 + max.X3) / 2);
			return MatrixD3.Translation(bottomMiddle).Append(transformation ?? MatrixD3.Identity);
		}

		/// <summary>
		/// The handle that stays while the handle <paramref name="changedNodeIndex"/> of the
		/// corners of a box is moved: the opposite corner.
		/// </summary>
		public static int GetAnchorNodeIndex(int changedNodeIndex)
		{
			return 7 - (changedNodeIndex & 7);
		}

		/// <summary>
		/// The translation (in the space of the parent) and the half size of a box from
		/// <paramref name="anchorPosition"/> to <paramref name="changedPosition"/> (both in the space
		/// of the parent) in the axes of <paramref name="transformation"/>, for a node standing at the
		/// corner of the smallest X1 and X2 and the largest X3 of its box; null when the node stays.
		/// </summary>
		public static ITransformation<Vector3, double> UpdatePositionAndSizeFromManipulationNodes(ITransformation<Vector3, double> transformation, out Size3 newSize, Vector3 changedPosition, Vector3 anchorPosition)
		{
			var inverse = transformation?.Inverse;
			Vector3 a = inverse?.TransformPoint(anchorPosition) ?? anchorPosition;
			Vector3 c = inverse?.TransformPoint(changedPosition) ?? changedPosition;
			Vector3 min = a;
			Vector3 max = a;
			Vector3.Min(ref min, c);
			Vector3.Max(ref max, c);
			newSize = new Size3((max.X1 - min.X1) / 2, (max.X2 - min.X2) / 2, (max.X3 - min.X3) / 2);
			var origin = new Vector3(min.X1, min.X2, max.X3);
			if (origin.IsZero)
			{
				return null;
			}
			Vector3 shift = transformation?.TransformVector(origin) ?? origin;
			return MatrixD3.Translation(shift);
		}
	}

	/// <summary>
	/// Makes a cylinder in the box of the base and the height.
	/// </summary>
	public class CylinderNodeFactory : SolidNodeFactory<Cylinder>
	{
		public override string Name => LorsaRa.Math.Properties.Resources.Cylinder;

		protected override Cylinder CreateGeometry() => new Cylinder(Size2.Zero, 0, false);

		protected override void SetSize(Cylinder geometry, Size3 size)
		{
			geometry.HalfBaseSize = new Size2(size.Width / 2, size.Depth / 2);
			geometry.Height = size.Height;
		}

		protected override bool IsNodeValid(ISceneNode<Vector3> sceneNode)
		{
			return base.IsNodeValid(sceneNode) && ((Cylinder)((IGeometryNode<Vector3>)sceneNode).Geometry).IsValidSolid;
		}
	}

	/// <summary>
	/// Makes an ellipsoid in the box of the base and the height.
	/// </summary>
	public class EllipsoidNodeFactory : SolidNodeFactory<Ellipsoid>
	{
		public override string Name => LorsaRa.Math.Properties.Resources.Ellipsoid;

		protected override Ellipsoid CreateGeometry() => new Ellipsoid(Size3.Zero);

		protected override void SetSize(Ellipsoid geometry, Size3 size)
		{
			geometry.Size = size;
			// The ellipsoid is made about its middle: it is lifted onto the base.
			geometry.Transformation = MatrixD3.Translation(0, size.Height / 2, 0);
		}

		protected override bool IsNodeValid(ISceneNode<Vector3> sceneNode)
		{
			return base.IsNodeValid(sceneNode) && ((Ellipsoid)((IGeometryNode<Vector3>)sceneNode).Geometry).IsValidSolid;
		}
	}

	/// <summary>
	/// Makes a polygon (the points clicked one after the other, the last one clicked again)
	/// extruded along its normal by the height taken last.
	/// </summary>
	public class ExtrudedGeometryVectorNodeFactory : GeometryNodeFactory<ExtrudedGeometryVector>
	{
		const string PointsState = "Points";
		const string HeightState = "Height";

		bool _finish;
		Vector3 _heightNormal;
		bool _reversed;

		public override string Id => "Prism";

		public override string Name => LorsaRa.Math.Properties.Resources.ExtrudedGeometry;

		Polygon Base => (Polygon)EditedGeometry.Base;

		protected override ExtrudedGeometryVector CreateGeometry() => new ExtrudedGeometryVector(new Polygon(), 0);

		protected override string[] CreateStates() => new[] { BeginState, PointsState, HeightState, EndState };

		protected override string GetMessage(string state)
		{
			return state == BeginState ? LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmFirstPoint
				: state == PointsState ? LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmPoint
				: state == HeightState ? LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmHeight
				: null;
		}

		protected override bool IsNodeValid(ISceneNode<Vector3> sceneNode)
		{
			return base.IsNodeValid(sceneNode) && ((ExtrudedGeometryVector)((IGeometryNode<Vector3>)sceneNode).Geometry).IsValidSolid;
		}

		protected override bool MoveStateForwardAfterPointConfirmed() => StateMachine.State != PointsState || _finish;

		protected override void PointMoved()
		{
			string state = StateMachine.State;
			if (state == HeightState)
			{
				SetHeight(CursorPositionRelativeToCreatedNode());
				return;
			}
			if (!EditorData.IsPositionFixed)
			{
				EditorData.SetPosition(CursorPositionRelativeToCreatedNode());
			}
			if (state == BeginState)
			{
				EditedNode.Transformation = MatrixD3.Translation(EditorData.Position);
			}
			else if (state == PointsState && Base.Points.Count > 0)
			{
				Base.Points[Base.Points.Count - 1] = Local(EditorData.Position);
			}
		}

		protected override void PointConfirmed(Vector3 point)
		{
			base.PointConfirmed(point);
			_finish = false;
			var points = Base.Points;
			string state = StateMachine.State;
			if (state == BeginState)
			{
				EditedNode.Transformation = MatrixD3.Translation(point);
				points.Clear();
				points.Add(Vector3.Zero);
				points.Add(Vector3.Zero);
			}
			else if (state == PointsState)
			{
				Vector3 local = Local(point);
				if (points.Count > 1 && local.VectorEqual(points[points.Count - 2], 1e-9))
				{
					_finish = true;
					return;
				}
				points[points.Count - 1] = local;
				points.Add(local);
			}
			else if (state == HeightState)
			{
				SetHeight(point);
			}
		}

		protected override void OnStateChanged(string oldState, string newState)
		{
			var points = Base.Points;
			if (oldState == PointsState && points.Count > 1)
			{
				// The point following the cursor is dropped.
				points.RemoveAt(points.Count - 1);
			}
			if (oldState == HeightState)
			{
				this.RemoveHeightExtrusionWorkingPlane();
			}
			if (newState == HeightState && points.Count > 0 && !Base.PlaneNormal.IsNaN())
			{
				_heightNormal = Base.PlaneNormal;
				_reversed = false;
				Vector3 from = EditedNode.Transformation?.TransformPoint(points[points.Count - 1]) ?? points[points.Count - 1];
				Vector3 normal = EditedNode.Transformation?.TransformVector(Base.PlaneNormal) ?? Base.PlaneNormal;
				this.PrepareHeightExtrusionWorkingPlane(from, normal);
			}
			_finish = false;
			base.OnStateChanged(oldState, newState);
		}

		protected override void DoUnsubscribe(ISceneViewerHost<Vector3> observable)
		{
			this.RemoveHeightExtrusionWorkingPlane();
			base.DoUnsubscribe(observable);
		}

		Vector3 Local(Vector3 point) => EditedNode.InverseTransformation?.TransformPoint(point) ?? point;

		/// <summary>
		/// Extrudes the base to <paramref name="point"/> (in the space the node is placed in); a point
		/// behind the base turns the base over.
		/// </summary>
		void SetHeight(Vector3 point)
		{
			var points = Base.Points;
			if (points.Count == 0 || _heightNormal.IsNaN() || _heightNormal.IsZero)
			{
				return;
			}
			// The height is measured along the normal the base had when the height was started.
			double height = (Local(point) - points[0]).DotProduct(_heightNormal);
			height = FactoryHelper.Typed(height, EditorData.IsHeightFixed, EditorData.Height);
			if ((height < 0) != _reversed)
			{
				var reversed = new List<Vector3>(points);
				reversed.Reverse();
				points.Clear();
				foreach (var p in reversed)
				{
					points.Add(p);
				}
				_reversed = height < 0;
			}
			height = System.Math.Abs(height);
			EditedGeometry.Height = height;
			if (!EditorData.IsHeightFixed)
			{
				EditorData.SetHeight(height);
			}
		}
	}
}
