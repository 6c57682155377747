/*
 * Drives interactive creation of box-shaped scene nodes, either from two opposite base corners
 * (TwoCornersMode) or from two base edges (TwoEdgesMode), each followed by a height step. The
 * state sequence comes from CreateStates. PointMoved and PointConfirmed store picked points in
 * _first, _second and _third, and keep _plane as the base plane. DoUpdatePositionAndSize turns
 * these points into a node transformation and the shared HalfSize, which derived classes apply
 * through SetSizeToNode. Editing a created node goes through eight manipulation nodes placed on
 * its bounding-box corners, and UpdateManipulatedNode maps a dragged node and its anchor back into
 * a new transformation and size.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.StateMachine;
using LorsaRa.Lighting.Materials;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.WorkingPlane;
using LorsaRa.Modelling.WorkingPlane.D3;
using BuildingDesign.Project;
using Plane = LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane;

namespace BuildingDesign.ModelFactories
{
	using Helper = LorsaRa.Modelling.Scene.Helper;

	public abstract class CuboidLikeNodeFactory : SceneNodeFactory<Vector3>
	{
		/// <summary>
		/// Picked points in coordinates relative to the created node: the first corner, the end of
		/// the first edge (or the opposite corner), and the end of the second edge in TwoEdgesMode.
		/// </summary>
		private Vector3 _first;
		private Vector3 _second;
		private Vector3 _third;
		/// <summary>
		/// Base plane that later points are projected onto; it is set from the cursor normal on the
		/// first click and may be re-guessed or recomputed while the mouse moves.
		/// </summary>
		private Plane _plane;

		public CuboidLikeNodeFactory()
		{
		}

		public override string Name => LorsaRa.Math.Properties.Resources.Cuboid;

		/// <summary>
		/// Lists the editor fields the user can type into for the current state: position at the
		/// start, then width and depth (TwoCorners) or width, then depth (TwoEdges), and height in
		/// the Height state.
		/// </summary>
		public override IEnumerable<IProperty> AvailableProperties
		{
			get
			{
				if (ActiveFactoryMode == FactoryMode.TwoCornersMode)
				{
					if (StateMachine.State == ObservableWithStateMachine<Vector3>.BeginState)
					{
						yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(EditorDataProperty, EditorData<Vector3>.PositionProperty);
					}
					else if (StateMachine.State == "SecondPoint") 
					{
						yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(EditorDataProperty, EditorData<Vector3>.WidthProperty);
						yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(EditorDataProperty, EditorData<Vector3>.DepthProperty);
						yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(EditorDataProperty, EditorData<Vector3>.PositionProperty);

					}
					else if (StateMachine.State == "Height")
					{
						yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(EditorDataProperty, EditorData<Vector3>.HeightProperty);
					}
				}
				else
				{
					if (StateMachine.State == ObservableWithStateMachine<Vector3>.BeginState)
					{
						yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(EditorDataProperty, EditorData<Vector3>.PositionProperty);
					}
					else if (StateMachine.State == "SecondPoint")
					{
						yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(EditorDataProperty, EditorData<Vector3>.WidthProperty);
						yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(EditorDataProperty, EditorData<Vector3>.PositionProperty);
					}
					else if ((StateMachine.State == "SecondPoint" || StateMachine.State == "ThirdPoint"))
					{
						yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(EditorDataProperty, EditorData<Vector3>.DepthProperty);
						yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(EditorDataProperty, EditorData<Vector3>.PositionProperty);
					}
					else if (StateMachine.State == "Height")
					{
						yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(EditorDataProperty, EditorData<Vector3>.HeightProperty);
					}

				}
			}
		}

		/// <summary>
		/// Recomputes the node after one manipulation node was dragged, using the anchor node
		/// paired with it as the fixed opposite point.
		/// </summary>
		protected override void UpdateManipulatedNode(SceneNodeData sceneNodeData, int changedNodeIndex)
		{
			var sceneNode = sceneNodeData.SceneNode;
			var manipulationNodes = sceneNodeData.ManipulationNodes;

			var anchorIndex = CuboidNodeFactory.GetAnchorNodeIndex(changedNodeIndex);

			var nodeLocalTransformation = sceneNode.InverseGlobalTransformation;

			var changedPosition = Vector3.Zero;
			var anchorPosition = Vector3.Zero;

			// Transforming the zero vector by each global transformation gives the world position
			// of that manipulation node.
			manipulationNodes[changedNodeIndex].GlobalTransformation.TransformPoint(ref changedPosition);
			manipulationNodes[anchorIndex].GlobalTransformation.TransformPoint(ref anchorPosition);

			// Maps both world positions into the node's local space and then through its own
			// Transformation, which puts them in the space the node's Transformation is expressed
			// in.
			if (nodeLocalTransformation != null)
			{
				nodeLocalTransformation.TransformPoint(ref changedPosition);
				nodeLocalTransformation.TransformPoint(ref anchorPosition);
				sceneNode.Transformation.TransformPoint(ref changedPosition);
				sceneNode.Transformation.TransformPoint(ref anchorPosition);
			}

			var newTransformation = CuboidNodeFactory.UpdatePositionAndSizeFromManipulationNodes(sceneNode.Transformation, out var newSize,
				changedPosition, anchorPosition);

			// A null result leaves the current transformation in place, but the size is still
			// applied.
			if (newTransformation != null)
			{
				sceneNode.Transform(newTransformation);
			}

			SetSizeToNode(sceneNode, newSize);
		}

		protected abstract bool CanCreateManipulationNodes(ISceneNode<Vector3> manipulatedNode);

		/// <summary>
		/// Derived classes apply the half extents to their own node type; X is half width, Y half
		/// height and Z half depth, as built in DoUpdatePositionAndSize.
		/// </summary>
		protected abstract void SetSizeToNode(ISceneNode<Vector3> sceneNode, Size3 halfSize);

		/// <summary>
		/// Shared half extents of the box under construction; MoveStateForwardAfterPointConfirmed
		/// reads them to decide whether the base is large enough.
		/// </summary>
		protected Size3 HalfSize { get; set; }

		/// <summary>
		/// Tracks the cursor between clicks. Each branch updates the point for the current state
		/// unless the user fixed the position in the editor.
		/// </summary>
		protected override void PointMoved()
		{
			if (ActiveFactoryMode == FactoryMode.TwoCornersMode)
			{
				if (StateMachine.State == ObservableWithStateMachine<Vector3>.BeginState)
				{
					if (!EditorData.IsPositionFixed)
					{
						var position = CursorPositionRelativeToCreatedNode();
						// Before the first click, all points sit at the cursor, so a later state
						// begins from a degenerate zero-size box.
						_first = _second = position;
						EditorData.SetPosition(position);
					}
				}
				else if (StateMachine.State == "SecondPoint")
				{
					if (!EditorData.IsPositionFixed)
					{
						// The plane may be re-guessed from the first point and the surface under
						// the cursor, and the second point is then projected onto it.
						Helper.TryGuessPlane(_first, CursorPositionRelativeToCreatedNode(), CursorNormalRelativeToCreatedNode(), ref _plane);
						_second = Helper.ProjectCursorPositionToPlane(this, _plane);
						UpdatePositionAndSize();
					}
				}
				else if (StateMachine.State == "Height")
				{
					UpdatePositionAndSize();
				}
			}
			else
			{
				if (StateMachine.State == ObservableWithStateMachine<Vector3>.BeginState)
				{
					if (!EditorData.IsPositionFixed)
					{
						var position = CursorPositionRelativeToCreatedNode();
						_first = _second = _third = position;
						EditorData.SetPosition(position);
					}
				}
				else if (StateMachine.State == "SecondPoint")
				{
					if (!EditorData.IsPositionFixed)
					{
						Helper.TryGuessPlane(_first, CursorPositionRelativeToCreatedNode(), CursorNormalRelativeToCreatedNode(), ref _plane);
						// In the SecondPoint state, _third follows _second, so the depth in
						// GetWidthAndDepth is 0 and is clamped to 0.001.
						_second = _third = Helper.ProjectCursorPositionToPlane(this, _plane);
						UpdatePositionAndSize();
					}
				}
				else if (StateMachine.State == "ThirdPoint")
				{
					// Recomputes the base plane from the two confirmed points and the cursor; a
					// NaN normal (for example collinear points) keeps the previous plane.
					var planeNormalFromPoints = Plane.NormalFromPoints(_first, _second, CursorPositionRelativeToCreatedNode());
					if (!planeNormalFromPoints.IsNaN())
					{
						var camera = Observable.CurrentRenderWindow.SceneViewer.Camera;
						// Flips the normal when it points along the camera look direction, so the
						// plane normal faces the viewer.
						if (((ProjectionCameraNode)camera).LookDirection.DotProduct(planeNormalFromPoints) > 0)
						{
							planeNormalFromPoints.Negate();
						}

						_plane.Normal = planeNormalFromPoints;
						_plane.D = Plane.DistanceFromOrigin(_first, planeNormalFromPoints);
					}
					if (!EditorData.IsPositionFixed)
					{
						_third = Helper.ProjectCursorPositionToPlane(this, _plane);
					}

					UpdatePositionAndSize();
				}
				else if (StateMachine.State == "Height")
				{
					UpdatePositionAndSize();
				}
			}
		}

		/// <summary>
		/// Stores the confirmed point for the current state before the state machine advances.
		/// </summary>
		protected override void PointConfirmed(Vector3 point)
		{
			base.PointConfirmed(point);

			if (StateMachine.State == ObservableWithStateMachine<Vector3>.BeginState)
			{
				_first = point;
				_second = _first;
				// The base plane passes through the first point with the normal of the surface
				// under the cursor, and the node is moved there.
				_plane = new Plane(_first, CursorNormalRelativeToCreatedNode());
				EditedNode.Transformation = MatrixD3.Translation(_first);
			}
			else if (StateMachine.State == "SecondPoint")
			{
				_second = _plane.ProjectPointOnPlane(point);
				UpdatePositionAndSize();
			}
			else if (StateMachine.State == "Height")
			{
				_first.X2 = (_second - point).Norm;
				UpdatePositionAndSize();
			}
		}

		/// <summary>
		/// Exactly one height-extrusion working plane exists, and only while in the Height state.
		/// It starts at _second in TwoCornersMode and at _third in TwoEdgesMode, and extends along
		/// the base-plane normal.
		/// </summary>
		protected override void OnStateChanged(string oldState, string newState)
		{
			if (oldState == "Height")
			{
				Helper.RemoveHeightExtrusionWorkingPlane(this);
			}
			if (newState == "Height" && newState == "Height")
			{
				var pointFrom = ActiveFactoryMode == FactoryMode.TwoCornersMode ? _second : _third;
				Helper.PrepareHeightExtrusionWorkingPlane(this, pointFrom, _plane.Normal);
			}
			base.OnStateChanged(oldState, newState);
		}

		/// <summary>
		/// Removes the height working plane when the factory detaches, so it does not outlive the
		/// factory.
		/// </summary>
		protected override void DoUnsubscribe(ISceneViewerHost<Vector3> observable)
		{
			Helper.RemoveHeightExtrusionWorkingPlane(this);
			base.DoUnsubscribe(observable);
		}

		protected override FactoryMode[] CreateFactoryModes()
		{
			return new[] { FactoryMode.TwoCornersMode, FactoryMode.TwoEdgesMode };
		}

		/// <summary>
		/// The array order is the click sequence: Begin, SecondPoint, Height, End for two corners,
		/// with ThirdPoint added before Height for two edges.
		/// </summary>
		protected override string[] CreateStates()
		{
			if (ActiveFactoryMode == FactoryMode.TwoCornersMode)
			{
				return new[] {
				ObservableWithStateMachine<Vector3>.BeginState,
				"SecondPoint",
				"Height",
				ObservableWithStateMachine<Vector3>.EndState
			};
			}
			else
			{
				return new[] {
				ObservableWithStateMachine<Vector3>.BeginState,
				"SecondPoint",
				"ThirdPoint",
				"Height",
				ObservableWithStateMachine<Vector3>.EndState
			};
			}
		}

		/// <summary>
		/// Returns the prompt for each state; any other state, such as the end state, gets null.
		/// </summary>
		protected override string GetMessage(string state)
		{
			if (state == ObservableWithStateMachine<Vector3>.BeginState)
			{
				return LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmFirstPoint;
			}
			if (state == "SecondPoint")
			{
				return LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmSecondPoint;
			}
			if (state == "ThirdPoint")
			{
				return LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmThirdPoint;
			}
			if (state == "Height")
			{
				return LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmHeight;
			}
			return null;
		}

		/// <summary>
		/// Stays in SecondPoint unless both half width and half depth exceed 1E-12. In TwoEdgesMode
		/// the clamped depth of 0.001 gives a half depth of 0.0005, so a nonzero width alone is
		/// enough.
		/// </summary>
		protected override bool MoveStateForwardAfterPointConfirmed()
		{
			if (StateMachine.State == "SecondPoint")
			{
				var size = HalfSize;
				return size.Width > 1E-12 && size.Depth > 1E-12;
			}
			return base.MoveStateForwardAfterPointConfirmed();
		}

		/// <summary>
		/// Rebuilds the box when the user types a dimension that is marked as fixed.
		/// </summary>
		protected override void OnEditorDataPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			base.OnEditorDataPropertyChanged(sender, e);
			var propertyName = e.SinglePropertyName();
			if (propertyName == "Width" && EditorData.IsWidthFixed
				|| propertyName == "Depth" && EditorData.IsDepthFixed
				|| propertyName == "Height" && EditorData.IsHeightFixed)
			{
				UpdatePositionAndSize();
			}
		}

		/// <summary>
		/// Derived classes can override this, but the size reaches the node only through the
		/// SetSizeToNode call here.
		/// </summary>
		protected virtual void UpdatePositionAndSize()
		{
			DoUpdatePositionAndSize();
			SetSizeToNode(EditedNode, HalfSize);
		}

		/// <summary>
		/// Adds four visible manipulation nodes followed by four hidden ones, eight in total.
		/// Nothing is added when the derived class refuses, and no geometry is returned.
		/// </summary>
		protected override void CreateManipulationNodes(ISceneNode<Vector3> manipulatedNode, List<ISceneNode<Vector3>> manipulationNodes, out IGeometry<Vector3> geometry)
		{
			geometry = null;
			if (!CanCreateManipulationNodes(manipulatedNode))
			{
				return;
			}

			for (var i = 0; i < 4; ++i)
			{
				manipulationNodes.Add(ManipulationNodeTemplate.CloneOrDefault());
			}
			for (var i = 0; i < 4; i++)
			{
				var edgeNode = ManipulationNodeTemplate.CloneOrDefault();
				edgeNode.IsVisible = false;
				manipulationNodes.Add(edgeNode);
			}
		}

		protected override void CreateManipulationNodes(ISceneNode<Vector3> manipulatedNode, List<ISceneNode<Vector3>> manipulationNodes, IGeometry<Vector3> geometry)
		{
		}

		/// <summary>
		/// Places the manipulation nodes on the corners of the node's bounding box and returns
		/// false when there is no bounding box.
		/// </summary>
		protected override bool UpdateManipulationNodes(ISceneNode<Vector3> manipulatedNode, IGeometry<Vector3> geometry, List<ISceneNode<Vector3>> manipulationNodes)
		{
			var boundingBox = LorsaRa.Modelling.Scene.Nodes.Helper.GetBoundingBox(manipulatedNode);
			if (boundingBox == null)
			{
				return false;
			}
			return LorsaRa.Modelling.Scene.Helper.UpdateManipulationNodes(manipulatedNode.GlobalTransformation, manipulationNodes, boundingBox.Corners);
		}

		/// <summary>
		/// Takes and removes the last material from the caller's list, so repeated calls use it
		/// from the end; an empty list yields a new general-object material.
		/// </summary>
		protected static IlluminationMaterial GetMaterial(IList<IlluminationMaterial> materials)
		{
			if (materials.Count == 0)
			{
				return Project.Helper.CreateGeneralObjectIlluminationMaterial();
			}
			var material = materials.Last();
			materials.RemoveAt(materials.Count - 1);
			return material;
		}

		/// <summary>
		/// Converts the stored points and editor values into the node transformation and HalfSize
		/// for the current state.
		/// </summary>
		private void DoUpdatePositionAndSize()
		{
			if (StateMachine.State == "Height")
			{
				double height = 0;
				if (EditorData.IsHeightFixed)
				{
					height = EditorData.Height;
				}
				else
				{
					// Without a fixed height, the height is the distance from the start of the
					// height-extrusion line working plane to the cursor; with a fixed height,
					// EditorData.Height is used as is.
					var start = ((LorsaRa.Modelling.WorkingPlane.D3.Line)((GeometryNode<IWorkingPlaneGeometry<Vector3>, Vector3>)Observable.WorkingPlane).Geometry).Start;
					var vector = CursorPositionRelativeToCreatedNode() - start;
					height = vector.Norm;
					EditorData.SetHeight(height);
				}
				// Only the Y half extent changes here; the base width and depth are kept.
				HalfSize = new Size3(HalfSize.Width, height / 2, HalfSize.Depth);
			}
			else if (StateMachine.State == "SecondPoint")
			{
				if (ActiveFactoryMode == FactoryMode.TwoCornersMode)
				{
					var transformation = Helper.CreateTransformationFromPlaneNormal(_plane.Normal);
					var widthAndDepth = Helper.GetSizeWidthDepth(EditorData, transformation, _first, _second, out var size, out var _);
					var firstVectorInLocal = transformation.Inverse.TransformPoint(_first);
					var secondVectorInLocal = transformation.Inverse.TransformPoint(_second);
					// When the second corner lies further along local X3 than the first, the frame
					// is turned 180 degrees about E2. The offset then takes the larger X1 and the
					// smaller X3, instead of the smaller X1 and the larger X3.
					if (secondVectorInLocal.X3 > firstVectorInLocal.X3)
					{
						transformation.Rotate(Vector3.E2, System.Math.PI);
						transformation.Offset = new Vector3(System.Math.Max(_first.X1, _second.X1), System.Math.Min(_first.X2, _second.X2), System.Math.Min(_first.X3, _second.X3));
					}
					else
					{
						transformation.Offset = new Vector3(System.Math.Min(_first.X1, _second.X1), System.Math.Min(_first.X2, _second.X2), System.Math.Max(_first.X3, _second.X3));
					}
					// A zero width and depth leaves the previous transformation and HalfSize on
					// the node, while the editor values below are still written.
					if (!widthAndDepth.IsZero)
					{
						EditedNode.Transformation = transformation;
						HalfSize = new Size3(widthAndDepth.X1 / 2, 0, widthAndDepth.X2 / 2);
					}

					if (!EditorData.IsWidthFixed)
					{
						EditorData.SetWidth(widthAndDepth.X1);
					}

					if (!EditorData.IsDepthFixed)
					{
						EditorData.SetDepth(widthAndDepth.X2);
					}
				}
				else
				{
					// In the SecondPoint state of TwoEdgesMode only the width is reported, because
					// depth is still the 0.001 placeholder.
					var widthAndDepth = GetWidthAndDepth(EditorData, _plane.Normal, _first, ref _second, ref _third, out var transformation);

					if (!widthAndDepth.IsZero)
					{
						EditedNode.Transformation = transformation;
						HalfSize = new Size3(widthAndDepth.X1 / 2, 0, widthAndDepth.X2 / 2);
					}

					if (!EditorData.IsWidthFixed)
					{
						EditorData.SetWidth(widthAndDepth.X1);
					}
				}
			}
			else if (StateMachine.State == "ThirdPoint")
			{
				var widthAndDepth = GetWidthAndDepth(EditorData, _plane.Normal, _first, ref _second, ref _third, out var transformation);

				HalfSize = new Size3(widthAndDepth.X1 / 2, 0, widthAndDepth.X2 / 2);
				EditedNode.Transformation = transformation;

				if (!EditorData.IsDepthFixed)
				{
					EditorData.SetDepth(widthAndDepth.X2);
				}
			}
		}

		/// <summary>
		/// Computes the base width and depth from three points and the placement of the box. When
		/// width or depth are fixed in the editor, it moves second and third to match them.
		/// </summary>
		public static Vector2 GetWidthAndDepth(EditorData<Vector3> editorData, Vector3 planeNormal, Vector3 first, ref Vector3 second, ref Vector3 third, out MatrixD3 resultTransformation)
		{
			// The local frame built from the plane normal is used to measure the width vector and
			// the depth vector.
			var transformation = Helper.CreateTransformationFromPlaneNormal(planeNormal);
			var inverseTransformation = transformation.Inverse;
			var firstPositionInLocal = inverseTransformation.TransformPoint(first);
			var secondPositionInLocal = inverseTransformation.TransformPoint(second);
			var thirdPositionInLocal = inverseTransformation.TransformPoint(third);

			var widthVector = secondPositionInLocal - firstPositionInLocal;
			var depthVector = thirdPositionInLocal - secondPositionInLocal;

			var firstSecond = second - first;
			// The depth direction lies in the base plane, perpendicular to the first edge.
			var secondThird = planeNormal.CrossProduct(firstSecond);

			var width = widthVector.Norm;
			var thirdClosest = LorsaRa.Math.LinearAlgebra.Geometry.Helper.LineClosestPoint(third, second, secondThird);
			// Depth is the distance from second to the point LineClosestPoint returns for third on
			// the line through second along secondThird.
			var depth = second.Distance(thirdClosest);


			// The zero test is taken before the clamp below, so it reflects the raw picked points.
			var isZero = width == 0 && depth == 0;

			if (depth < 1E-12)
			{
				depth = 0.001;
			}

			if (editorData.IsWidthFixed)
			{
				if (!isZero)
				{
					// For example, a measured width of 3 with a fixed width of 5 gives 5, and
					// second becomes first plus 5 along the unit first edge. A raw width of 0 with
					// a nonzero depth gives 0 here, because Sign(0) is 0.
					width = System.Math.Sign(width) * editorData.Width;
				}
				else
				{
					width = editorData.Width;
				}
				second = first + firstSecond.Normalized * width;
			}

			if (editorData.IsDepthFixed)
			{
				if (!isZero)
				{
					// After the clamp, depth is at least 0.001, so Sign is 1 and the fixed depth
					// is used directly.
					depth = System.Math.Sign(depth) * editorData.Depth;
				}
				else
				{
					depth = editorData.Depth;
				}

				third = second + secondThird.Normalized * depth;
			}

			var result = new Vector2(width, depth);

			var angle = 0.0;
			var isNegated = false;

			// The angle turns the frame so that local X follows the width edge. With width (1,0,0)
			// and depth (0,0,1), the cross product is (0,-1,0), so the angle becomes -π and the
			// box is anchored at second. With depth (0,0,-1), the cross product is (0,1,0) and
			// nothing changes.
			if (!widthVector.IsZero)
			{
				angle = LorsaRa.Math.LinearAlgebra.Helper.Angle(widthVector, Vector3.E1);
				if (!depthVector.IsZero)
				{
					var swCrossProduct = widthVector.CrossProduct(depthVector);
					if (swCrossProduct.X2 < 0.0)
					{
						angle -= System.Math.PI;
						isNegated = true;
					}
				}
				// A width edge pointing toward negative local E3 reverses the sign of the angle.
				if (widthVector.DotProduct(Vector3.E3) < 0.0)
				{
					angle *= -1.0;
				}
			}

			// The corner used as the box origin is first, or second when the frame was turned by
			// π; its local position is turned back with TransformVector.
			var widthTransformation = firstPositionInLocal;
			transformation.TransformVector(ref widthTransformation);

			if (isNegated)
			{
				widthTransformation = secondPositionInLocal;
				transformation.TransformVector(ref widthTransformation);
			}

			resultTransformation = transformation;
			// The rotation is about the frame's E2 axis by the negated angle, and then the frame
			// is translated to the chosen corner.
			resultTransformation.Rotate(transformation.TransformVector(Vector3.E2), -angle);
			resultTransformation.Translate(widthTransformation);

			return result;
		}
	}
}
