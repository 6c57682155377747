/*
 * Drives interactive creation and editing of a HeightMap through a string-keyed state machine. A
 * start point fixes the node's translation, then boundary points are confirmed one by one, then
 * optional inner points, and finally a height is dragged or typed. In the Points and InnerPoints
 * states the last list entry is a rubber-band copy: PointMoved drags it, PointConfirmed pins it,
 * and the mouse-up or Enter handler appends the next copy, while confirming the same spot twice
 * sets _moveStateForward. Manipulation nodes list boundary points first and inner points after,
 * all raised by the height, and the add-point states append single points to an existing node.
 */
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Properties;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Properties;
using Math = System.Math;

namespace BuildingDesign
{
    public class HeightMapNodeFactory : GeometryNodeFactory<HeightMap>
    {
        /// <summary>
        /// Besides naming a state, AddInnerPointState is the parameter value that AddPoint checks
        /// to choose inner-point insertion.
        /// </summary>
        public const string InnerPointsState = "InnerPoints";
        public const string AddInnerPointState = "AddInnerPoint";

        public HeightMapNodeFactory()
        {
        }

        /// <summary>
        /// Set by PointConfirmed when a confirmed point repeats the previous one, read by
        /// MoveStateForwardAfterPointConfirmed, and cleared on every state change, so it advances
        /// at most one step.
        /// </summary>
        private bool _moveStateForward;

        public override string Name => Properties.Resources.UnevenlyExtrudedGeometry;

        /// <summary>
        /// Only the editor fields the current state uses are yielded. The start and add-point
        /// states get position, point entry gets distance and position, and Height gets height.
        /// </summary>
        public override IEnumerable<IProperty> AvailableProperties
        {
            get
            {
                if (StateMachine.State == BeginState)
                {
                    yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(EditorDataProperty, EditorData<Vector3>.PositionProperty);
                }
                else if (StateMachine.State == "Points" || StateMachine.State == InnerPointsState)
                {
                    yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(EditorDataProperty, EditorData<Vector3>.DistanceProperty);
                    yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(EditorDataProperty, EditorData<Vector3>.PositionProperty);
                }
                else if (StateMachine.State == "Height")
                {
                    yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(EditorDataProperty, EditorData<Vector3>.HeightProperty);
                }
                else if (StateMachine.State == "AddPoint" || StateMachine.State == AddInnerPointState)
                {
                    yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(EditorDataProperty, EditorData<Vector3>.PositionProperty);
                }
            }
        }

        public override string Id => "HeightMap";

        /// <summary>
        /// Writes a dragged handle back into the geometry. The handle's origin goes to world space,
        /// then into the edited node's local space, then down by Height, because
        /// UpdateManipulationNodes raised every handle by that amount. With Height 2, a handle at
        /// local (1, 2, 3) stores (1, 0, 3).
        /// </summary>
        public override ITransformation<Vector3, double> UpdateManipulatedNodeGeometry(
            ITransformation<Vector3, double> inverseGlobalTransformation,
            ITransformation<Vector3, double> transformation, HeightMap geometry,
            List<ISceneNode<Vector3>> manipulationNodes, int changedNodeIndex, IMaterial<Vector3> material)
        {
            Vector3 point = Vector3.Zero;
            manipulationNodes[changedNodeIndex].GlobalTransformation?.TransformPoint(ref point);

            if (inverseGlobalTransformation != null)
            {
                inverseGlobalTransformation.TransformPoint(ref point);
            }

            MatrixD3.Translation(0, -geometry.Height, 0).TransformPoint(ref point);

            // Handle order matches UpdateManipulationNodes, boundary points first. With 4 boundary
            // points, handle index 5 maps to InnerPoints[1].
            if (changedNodeIndex < geometry.BoundaryPoints.Count)
            {
                geometry.BoundaryPoints[changedNodeIndex] = point;
            }
            else
            {
                geometry.InnerPoints[changedNodeIndex - geometry.BoundaryPoints.Count] = point;
            }

            return null;
        }

        /// <summary>
        /// After the base Enter handling, if the factory is still in Points or InnerPoints, the
        /// last point is duplicated as the next rubber-band point. Coming from BeginState adds
        /// nothing, because PointConfirmed already seeded two points there.
        /// </summary>
        public override void OnEnter()
        {
            string oldState = StateMachine.State;
            base.OnEnter();
            if (oldState != BeginState)
            {
                if (IsEnabled)
                {
                    if (StateMachine.State == "Points")
                    {
                        EditedGeometry.BoundaryPoints.Add(EditedGeometry.BoundaryPoints.Last());
                    }
                    else if (StateMachine.State == InnerPointsState)
                    {
                        EditedGeometry.InnerPoints.Add(EditedGeometry.InnerPoints.Last());
                    }
                }
            }
        }

        /// <summary>
        /// In Points or InnerPoints this drops the last entry. If two or fewer entries existed, the
        /// list is cleared and the base class steps back a state. Example: boundary [a, b, c]
        /// becomes [a, b], and b then follows the cursor through PointMoved, while [a, b] is
        /// cleared. Other states besides Height do nothing.
        /// </summary>
        public override void OnBack()
        {
            if (StateMachine.State == "Height")
            {
                base.OnBack();
            }
            else if (StateMachine.State == "Points")
            {
                int oldCount = EditedGeometry.BoundaryPoints.Count;
                if (oldCount > 0)
                {
                    EditedGeometry.BoundaryPoints.RemoveAt(EditedGeometry.BoundaryPoints.Count - 1);
                }

                if (oldCount <= 2)
                {
                    EditedGeometry.BoundaryPoints.Clear();
                    base.OnBack();
                }
            }
            else if (StateMachine.State == InnerPointsState)
            {
                int oldCount = EditedGeometry.InnerPoints.Count;
                if (oldCount > 0)
                {
                    EditedGeometry.InnerPoints.RemoveAt(EditedGeometry.InnerPoints.Count - 1);
                }

                if (oldCount <= 2)
                {
                    EditedGeometry.InnerPoints.Clear();
                    base.OnBack();
                }
            }
        }

        /// <summary>
        /// One template clone is made per boundary and inner point, and no handles are made without
        /// a template.
        /// </summary>
        protected override void CreateManipulationNodes(ITransformation<Vector3, double> globalTransformation,
            HeightMap geometry, List<ISceneNode<Vector3>> manipulationNodes)
        {
            if (ManipulationNodeTemplate == null) return;
            int count = geometry.BoundaryPoints.Count + geometry.InnerPoints.Count;
            for (int i = 0; i < count; i++)
            {
                manipulationNodes.Add(ManipulationNodeTemplate.CloneOrDefault());
            }
        }


        protected override string[] CreateStates()
        {
            return new[]
            {
                BeginState,
                "Points",
                InnerPointsState,
                "Height",
                EndState
            };
        }


        protected override HeightMap CreateGeometry()
        {
            return new HeightMap();
        }

        /// <summary>
        /// On each cursor move, only the item still open in the current state is updated: the start
        /// position, the last list point or the height. A position fixed in the editor stops the
        /// cursor from moving it.
        /// </summary>
        protected override void PointMoved()
        {
            if (StateMachine.State == BeginState)
            {
                if (!EditorData.IsPositionFixed)
                {
                    Vector3 position = CursorPositionRelativeToCreatedNode();
                    EditorData.SetPosition(position);
                }
            }
            else if (StateMachine.State == "Points")
            {
                // An empty list has no rubber-band entry to overwrite, so the state is pushed back
                // instead of indexing Count - 1.
                if (EditedGeometry.BoundaryPoints.Count == 0)
                {
                    StateMachine.MoveStateBackward();
                    return;
                }

                if (!EditorData.IsPositionFixed)
                {
                    Vector3 position = CursorPositionInEditedNodeSpace();
                    EditedGeometry.BoundaryPoints[EditedGeometry.BoundaryPoints.Count - 1] = position;
                    EditorData.SetPosition(position);
                }
            }
            else if (StateMachine.State == InnerPointsState)
            {
                if (EditedGeometry.InnerPoints.Count == 0)
                {
                    StateMachine.MoveStateBackward();
                    return;
                }

                if (!EditorData.IsPositionFixed)
                {
                    Vector3 position = CursorPositionInEditedNodeSpace();
                    EditedGeometry.InnerPoints[EditedGeometry.InnerPoints.Count - 1] = position;
                    EditorData.SetPosition(position);
                }
            }
            else if (StateMachine.State == "Height")
            {
                UpdateHeight();
            }
            else if (StateMachine.State == "AddPoint")
            {
                // Boundary insertion hands the helper the whole boundary list and a true flag,
                // while the inner-point branch below passes only the cursor position.
                Vector3 position = CursorPositionRelativeToCreatedNode();
                if (!EditorData.IsPositionFixed)
                {
                    EditorData.SetPosition(position);
                }

                SetupNewPointManipulationNode(EditedGeometry.BoundaryPoints, true);
            }
            else if (StateMachine.State == AddInnerPointState)
            {
                Vector3 position = CursorPositionRelativeToCreatedNode();
                if (!EditorData.IsPositionFixed)
                {
                    EditorData.SetPosition(position);
                }

                SetupNewPointManipulationNode(position);
            }
        }

        protected override void PointConfirmed(Vector3 point)
        {
            base.PointConfirmed(point);
            if (StateMachine.State == BeginState)
            {
                // The node is translated to the clicked point, so later points are stored relative
                // to it. The boundary list is seeded with two zero points: the fixed first corner
                // and the rubber-band copy.
                EditedGeometry.BoundaryPoints.Clear();
                EditedGeometry.InnerPoints.Clear();
                EditedNode.Transformation = MatrixD3.Translation(point);
                EditedGeometry.BoundaryPoints.Add(Vector3.Zero);
                EditedGeometry.BoundaryPoints.Add(Vector3.Zero);
            }
            else if (StateMachine.State == "Points")
            {
                // The click is compared with the second-to-last point, which was confirmed before.
                // A different point pins the rubber band there, while a repeat ends boundary
                // entry. Example: [p, q, cursor] confirmed at r gives [p, q, r], and the mouse-up
                // handler then appends another r.
                if (EditedGeometry.BoundaryPoints.Count == 0)
                {
                    StateMachine.MoveStateBackward();
                }
                else if (EditedGeometry.BoundaryPoints[EditedGeometry.BoundaryPoints.Count - 2] != point)
                {
                    EditedGeometry.BoundaryPoints[EditedGeometry.BoundaryPoints.Count - 1] = point;
                    EditorData.Reset();
                }
                else
                {
                    _moveStateForward = true;
                }
            }
            else if (StateMachine.State == InnerPointsState)
            {
                if (EditedGeometry.InnerPoints.Count == 0)
                {
                    StateMachine.MoveStateBackward();
                }
                else if (EditedGeometry.InnerPoints[EditedGeometry.InnerPoints.Count - 2] != point)
                {
                    EditedGeometry.InnerPoints[EditedGeometry.InnerPoints.Count - 1] = point;
                    EditorData.Reset();
                }
                else
                {
                    _moveStateForward = true;
                }
            }
            else if (StateMachine.State == "Height")
            {
                UpdateHeight();
            }
            else if (StateMachine.State == "AddPoint")
            {
                AddNewPointToList(EditedGeometry.BoundaryPoints);
            }
            else if (StateMachine.State == AddInnerPointState)
            {
                AddNewInnerPointToList(EditedGeometry.InnerPoints);
            }
        }


        /// <summary>
        /// The point lists are adjusted before the base class handles the transition.
        /// </summary>
        protected override void OnStateChanged(string oldState, string newState)
        {
            _moveStateForward = false;

            if (oldState == "Height")
            {
                this.RemoveHeightExtrusionWorkingPlane();

                // Stepping back from Height to inner points drops the height. It also restores the
                // rubber-band inner point that was removed on entering Height.
                if (newState == InnerPointsState)
                {
                    EditedGeometry.Height = 0;
                    if (EditedGeometry.InnerPoints.Count > 0)
                    {
                        EditedGeometry.InnerPoints.Add(EditedGeometry.InnerPoints.Last());
                    }
                }
            }

            // Entering Points with no boundary points skips straight to the next state.
            if (newState == "Points")
            {
                if (EditedGeometry.BoundaryPoints.Count == 0)
                {
                    StateMachine.MoveStateForward();
                }
            }
            else if (newState == InnerPointsState && oldState != "Height")
            {
                // On entry from Points, the trailing rubber-band boundary point is dropped and the
                // cursor position becomes the first inner point. The mouse-up or Enter handler
                // then adds its copy, giving a pair.
                if (EditedGeometry.BoundaryPoints.Count > 0)
                {
                    EditedGeometry.BoundaryPoints.RemoveAt(EditedGeometry.BoundaryPoints.Count - 1);
                }

                EditedGeometry.InnerPoints.Add(CursorPositionInEditedNodeSpace());
            }
            else if (newState == "Height")
            {
                // Up to two trailing inner points are removed, the rubber-band copy among them. If
                // only the pair added on entering InnerPoints remains, the inner list ends up
                // empty.
                for (int i = 0; i < 2; i++)
                {
                    if (EditedGeometry.InnerPoints.Count > 0)
                    {
                        EditedGeometry.InnerPoints.RemoveAt(EditedGeometry.InnerPoints.Count - 1);
                    }
                }

                // The extrusion origin is the last remaining inner point, or the last boundary
                // point if there is none.
                if (EditedGeometry.InnerPoints.Count > 0)
                {
                    _nonTransformedExtrusionOrigin = _extrusionOrigin = EditedGeometry.InnerPoints.Last();
                }
                else
                {
                    _nonTransformedExtrusionOrigin = _extrusionOrigin = EditedGeometry.BoundaryPoints.Last();
                }

                // The E2 direction goes through the same node transformation as the origin, so
                // both reach the working plane in one space.
                Vector3 direction = Vector3.E2;
                EditedNode.Transformation?.TransformLine(ref _extrusionOrigin, ref direction);
                this.PrepareHeightExtrusionWorkingPlane(_extrusionOrigin, direction);
            }

            base.OnStateChanged(oldState, newState);
        }

        /// <summary>
        /// The height working plane is removed on unsubscribing as well as on leaving Height.
        /// </summary>
        protected override void DoUnsubscribe(ISceneViewerHost<Vector3> observable)
        {
            this.RemoveHeightExtrusionWorkingPlane();
            base.DoUnsubscribe(observable);
        }

        protected override FactoryMode[] CreateFactoryModes()
        {
            return
            [
                new FactoryMode("HeightMap", Name)
            ];
        }

        protected override string GetMessage(string state)
        {
            if (state == BeginState)
            {
                return LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmFirstPoint;
            }

            if (state == "Points")
            {
                return Properties.Resources.ConfirmNextBoundaryPoint;
            }

            if (state == InnerPointsState)
            {
                return Properties.Resources.ConfirmNextInnerPoint;
            }

            if (state == "Height")
            {
                return LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmHeight;
            }

            return null;
        }


        /// <summary>
        /// Begin, Height and the add-point states advance after every confirmation. Points and
        /// InnerPoints advance only once a repeated point has set _moveStateForward.
        /// </summary>
        protected override bool MoveStateForwardAfterPointConfirmed()
        {
            return _moveStateForward || (StateMachine.State != "Points" && StateMachine.State != InnerPointsState);
        }


        /// <summary>
        /// The handle is mapped to a local point the same way as in UpdateManipulatedNodeGeometry.
        /// The first point that VectorEqual matches is deleted, searching boundary points from the
        /// end and then inner points. A coinciding boundary point wins, and with no match the
        /// result is false.
        /// </summary>
        protected override bool
            RemovePoint(SceneNodeData nodeData, ISceneNode<Vector3> manipulationNode)
        {
            Vector3 bottomPoint = Vector3.Zero;
            manipulationNode.GlobalTransformation?.TransformPoint(ref bottomPoint);

            HeightMap geometry = nodeData.Geometry as HeightMap;
            nodeData.SceneNode.InverseGlobalTransformation?.TransformPoint(ref bottomPoint);
            MatrixD3.Translation(0, -geometry.Height, 0).TransformPoint(ref bottomPoint);
            for (int i = geometry.BoundaryPoints.Count - 1; i >= 0; i--)
            {
                if (geometry.BoundaryPoints[i].VectorEqual(bottomPoint))
                {
                    geometry.BoundaryPoints.RemoveAt(i);
                    return true;
                }
            }

            for (int i = geometry.InnerPoints.Count - 1; i >= 0; i--)
            {
                if (geometry.InnerPoints[i].VectorEqual(bottomPoint))
                {
                    geometry.InnerPoints.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An existing node becomes EditedNode and switches to insertion mode. The string
        /// AddInnerPointState selects inner points, and any other parameter, null included, selects
        /// boundary points.
        /// </summary>
        protected override bool AddPoint(SceneNodeData nodeData,
            ISceneNode<Vector3> manipulationNode, object parameter)
        {
            EditedNode = nodeData.SceneNode;
            if (parameter is string && (string)parameter == AddInnerPointState)
            {
                this.SetStateMachineToAddPoint(AddInnerPointState);
            }
            else
            {
                this.SetStateMachineToAddPoint("AddPoint");
            }

            IsEnabled = true;

            return true;
        }

        /// <summary>
        /// At least three boundary points are required, on top of the base checks.
        /// </summary>
        protected override bool IsNodeValid(ISceneNode<Vector3> sceneNode)
        {
            if (!base.IsNodeValid(sceneNode))
                return false;
            return EditedGeometry.BoundaryPoints.Count > 2;
        }


        /// <summary>
        /// The appended translation raises every handle by Height. UpdateManipulatedNodeGeometry,
        /// RemovePoint and AddNewInnerPointToList subtract that same offset.
        /// </summary>
        protected override bool UpdateManipulationNodes(ITransformation<Vector3, double> globalTransformation,
            HeightMap geometry, List<ISceneNode<Vector3>> manipulationNodes)
        {
            List<Vector3> points = new List<Vector3>();
            points.AddRange(geometry.BoundaryPoints);
            points.AddRange(geometry.InnerPoints);
            globalTransformation = globalTransformation.AppendIfNotNull(MatrixD3.Translation(0, geometry.Height, 0));
            return LorsaRa.Modelling.Scene.Helper.UpdateManipulationNodes(globalTransformation, manipulationNodes, points);
        }

        /// <summary>
        /// This is the mouse-up counterpart of OnEnter. If a confirmation leaves the factory in
        /// Points or InnerPoints, the last point is duplicated as the next rubber-band point, and
        /// empty lists are left alone.
        /// </summary>
        protected override void OnSceneEditorLeftMouseUp()
        {
            string oldState = StateMachine.State;
            base.OnSceneEditorLeftMouseUp();
            if (oldState != BeginState)
            {
                if (IsEnabled)
                {
                    if (StateMachine.State == "Points")
                    {
                        if (EditedGeometry.BoundaryPoints.Count > 0)
                        {
                            EditedGeometry.BoundaryPoints.Add(EditedGeometry.BoundaryPoints.Last());
                        }
                    }
                    else if (StateMachine.State == InnerPointsState)
                    {
                        if (EditedGeometry.InnerPoints.Count > 0)
                        {
                            EditedGeometry.InnerPoints.Add(EditedGeometry.InnerPoints.Last() );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cancelling during point insertion keeps the existing node, and any other state removes
        /// the node being built.
        /// </summary>
        protected override bool RemoveEditedNodeOnCancel()
        {
            return StateMachine.State != "AddPoint" && StateMachine.State != AddInnerPointState;
        }

        /// <summary>
        /// A typed height is made non-negative and written back to the editor. Otherwise the height
        /// is the full distance from the cursor to the local extrusion origin, not only its
        /// vertical part: origin (0, 0, 0) and cursor (3, 4, 0) give 5. A zero offset or an
        /// unchanged value writes nothing.
        /// </summary>
        private void UpdateHeight()
        {
            double height;
            if (EditorData.IsHeightFixed)
            {
                height = EditorData.Height;
                height = Math.Abs(height);
                EditedGeometry.Height = height;
                EditorData.SetHeight(height);
            }
            else
            {
                Vector3 direction = CursorPositionInEditedNodeSpace() - _nonTransformedExtrusionOrigin;
                if (!direction.IsZero)
                {
                    double newHeight = direction.Norm;
                    if (newHeight != EditedGeometry.Height)
                    {
                        EditedGeometry.Height = newHeight;
                        EditorData.SetHeight(newHeight);
                    }
                }
            }

        }

        /// <summary>
        /// Both are set on entering Height. The first stays in local space for UpdateHeight, and
        /// the second is transformed by the node for the working plane.
        /// </summary>
        private Vector3 _nonTransformedExtrusionOrigin;
        private Vector3 _extrusionOrigin;

        /// <summary>
        /// The preview node's origin is moved to the edited node's local space and lowered by
        /// Height, then appended. Insertion mode ends by dropping the preview node, EditedNode and
        /// all handles.
        /// </summary>
        private void AddNewInnerPointToList(IList<Vector3> points)
        {
            Vector3 point = Vector3.Zero;
            NewPointNode?.GlobalTransformation?.TransformPoint(ref point);
            EditedNode.InverseGlobalTransformation?.TransformPoint(ref point);
            point -= new Vector3(0, EditedGeometry.Height, 0);
            points.Add(point);
            RemoveNewPointNode();
            EditedNode = null;
            RemoveAllManipulationNodes();
        }
    }
}
