using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.StateMachine;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;

namespace BuildingDesign
{
    /// <summary>
    /// Defines the logic for changing origin for the axis line by mouse.
    /// </summary>
    public class OriginSelector : ObservableWithStateMachine<Vector3>
    {
        /// <summary>
        /// Defines the model view of the project.
        /// </summary>
        private ProjectViewModel _projectViewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="OriginSelector"/> class.
        /// </summary>
        /// <param name="projectViewModel">Defines the model view of the project.</param>
        public OriginSelector(ProjectViewModel projectViewModel)
            : base(false, true)
        {
            ValidationHelper.ValidateNonNullArgument(projectViewModel, nameof(projectViewModel));

            _projectViewModel = projectViewModel;
        }

        /// <summary>
        /// Gets the name of the <see cref="IHaveDynamicProperties"/> item.
        /// </summary>
        /// <value>Defines the name of the instance.</value>
        public override string Name
        {
            get
            {
                return BuildingDesign.Properties.Resources.SelectOrigin;
            }
        }

        /// <summary>
        /// Gets the AvailableProperties for the observer.
        /// </summary>
        /// <value>Defines the available properties for the observer.</value>
        public override System.Collections.Generic.IEnumerable<IProperty> AvailableProperties
        {
            get
            {
                // The position sub-property is offered only while the origin is still being
                // picked; once the state machine leaves BeginState nothing is editable.
                if (StateMachine.State == BeginState)
                {
                    yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(EditorDataProperty, EditorData<Vector3>.PositionProperty);
                }
            } // AvailableProperties
        } // AvailableProperties

        /// <summary>
        /// Gets the points defined by the scene node.
        /// </summary>
        /// <param name="sceneNode">Defines the scene node that defines a planar geometry.</param>
        /// <returns>Returns the points defined by the geometry.</returns>
        public static INotifyChangedList<Vector3> GetPoints(ISceneNode<Vector3> sceneNode)
        {
            // Only rooms are handled; any other node, including null, yields null, which makes
            // PointConfirmed do nothing.
            if (sceneNode is Room.Room)
            {
                // The cast to ExtrudedGeometry is direct, so a room whose geometry is not extruded
                // throws here; only a non-polygon base gives null.
                return (((sceneNode as Room.Room).Geometry as LorsaRa.Math.LinearAlgebra.Geometry.D3.ExtrudedGeometry).Base as LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon)?.Points;
            } // if
            return null;
        } // GetPoints

        /// <summary>
        /// Sets the points defined by the scene node.
        /// </summary>
        /// <param name="sceneNode">Defines the scene node that defines a planar geometry.</param>
        /// <param name="points">The points to set.</param>
        public static void SetPoints(ISceneNode<Vector3> sceneNode, INotifyChangedList<Vector3> points)
        {
            // Must match GetPoints: a node for which GetPoints returned null is never passed here
            // by PointConfirmed.
            if (sceneNode is Room.Room)
            {
                (((sceneNode as Room.Room).Geometry as LorsaRa.Math.LinearAlgebra.Geometry.D3.ExtrudedGeometry).Base
                    as LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon).Points = points;
            } // if
        } // SetPoints

        /// <summary>
        /// Creates the states for the StateMachine.
        /// </summary>
        /// <returns>Returns a list of the states.</returns>
        protected override System.String[] CreateStates()
        {
            // Two states only: one confirmed point ends the interaction.
            return new System.String[] { BeginState, EndState };
        } // CreateStates

        /// <summary>
        /// Gets a message for the specified state.
        /// </summary>
        /// <param name="state">Defines the state the informaion is about.</param>
        /// <returns>Returns a message for the specified state.</returns>
        protected override string GetMessage(string state)
        {
            return LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmFirstPoint;
        } // GetMessage

        /// <summary>
        /// Executed when the point is moved.
        /// </summary>
        protected override void PointMoved()
        {
            if (StateMachine.State == BeginState)
            {
                // Keeps the editor position following the cursor so the property panel shows the
                // candidate origin before it is confirmed.
                EditorData.SetPosition(Observable.CursorPositionInWorld);
            } // if
        } // PointMoved

        /// <summary>
        /// Executed when a point is confirmed
        /// </summary>
        /// <param name="point">Defines the point that has been confirmed.</param>
        protected override void PointConfirmed(Vector3 point)
        {
            base.PointConfirmed(point);

            // Origin and point changes share one transaction so a single undo restores both the
            // transformation and the outline.
            using (_projectViewModel.Model.ActionStack.BeginTransaction(Name))
            {
                // Only the first selected node is moved; further selected nodes are left
                // unchanged.
                ISceneNode<Vector3> sceneNode = Observable.SceneManager.SelectedNodes.FirstOrDefault();
                INotifyChangedList<Vector3> points = GetPoints(sceneNode);
                if (points != null)
                {
                    // Points are copied into an array because SetOrigin shifts them in place
                    // before a fresh list is assigned back.
                    Vector3[] arrayPoints = points.ToArray();
                    SetOrigin(sceneNode, arrayPoints, point);
                    SetPoints(sceneNode, new NotifyChangeList<Vector3>(arrayPoints, false));
                    // The axis display reads the node transformation, so it is refreshed only
                    // after both the origin and the points have been written.
                    _projectViewModel.PlaceAxisNode(null, null);
                } // if
            } // using
        } // PointConfirmed

        /// <summary>
        /// Sets a new origin for the scene node.
        /// </summary>
        /// <param name="sceneNode">Defines the scene node.</param>
        /// <param name="points">Defines the points that defines the geometry.</param>
        /// <param name="origin">Defines the new origin.</param>
        private static void SetOrigin(ISceneNode<Vector3> sceneNode, Vector3[] points, Vector3 origin)
        {
            // The clicked point is in world space; mapping it through the inverse parent transform
            // expresses it in the same space as the node offset.
            MatrixD3 transform = sceneNode.Parent.GlobalTransformation.ToMatrixD3();
            transform = transform.Inverse;
            transform.TransformPoint(ref origin);
            MatrixD3 nodeTransformation = sceneNode.Transformation.ToMatrixD3();
            // Negated offset from old to new origin; for example an old offset of (0,0,0) and a
            // new origin of (2,1,0) gives (-2,-1,0).
            Vector3 differenceOrigin = origin - nodeTransformation.Offset;
            differenceOrigin.Negate();
            // The shift is turned into node-local axes so that a rotated or scaled node moves its
            // points by the matching local amount.
            transform = nodeTransformation.Inverse;
            transform.TransformVector(ref differenceOrigin);
            transform = MatrixD3.Translation(differenceOrigin);
            // Moving the points opposite to the origin shift keeps the outline at the same world
            // position once the offset changes.
            transform.TransformPoints(points);
            // Only the offset is replaced; the rotation and scale of the node remain as they were.
            nodeTransformation.Offset = origin;
            sceneNode.Transformation = nodeTransformation;
        } // SetOrigin
    } // OriginSelector
} // BuildingDesign
