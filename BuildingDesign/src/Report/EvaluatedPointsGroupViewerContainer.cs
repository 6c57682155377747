/*
 * Hosts the report's 3D view of a single evaluated points group inside its room scene.
 * CreateSceneViewer hands the group and the item to a dedicated viewer host. GetViewTransformation
 * builds the camera from axes taken in the group's own frame. GetContentNode chooses whether the
 * view frames the whole scene or just the group, and uses ShouldZoomToGroup when the mode is Auto.
 */
using System.Windows;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using BuildingDesign.Room;
using LorsaRa.UI.WPF.PropertyDefinitions;
using LorsaRa.Common.Collections;

namespace BuildingDesign.Report
{
    public class EvaluatedPointsGroupViewerContainer : RoomViewerContainer
    {
        /// <summary>
        /// Registered without metadata, so PointsGroup stays null until it is set or bound.
        /// </summary>
        public static readonly DependencyProperty PointsGroupProperty =
            DependencyProperty.Register("PointsGroup", typeof(IEvaluatedPointsGroup), typeof(EvaluatedPointsGroupViewerContainer));

        public IEvaluatedPointsGroup PointsGroup
        {
            get { return (IEvaluatedPointsGroup)GetValue(PointsGroupProperty); }
            set { SetValue(PointsGroupProperty, value); }
        }

        /// <summary>
        /// Returns true with no room and false when the group has no area geometry. Otherwise it
        /// zooms only when the room is more than 35 times larger than the group's surface: a room
        /// of 70 over a surface of 1.5 gives 46.7, so zoom; 40 over 2 gives 20, so the whole room
        /// is shown.
        /// </summary>
        public static bool ShouldZoomToGroup(GridNodeOnSurfaceFactory group, Room.Room room)
        {
            if (room == null)
            {
                return true;
            }

            // Estimated to classify rooms as 'big' or 'small'
            IArea table = group?.SurfaceNode?.Geometry as IArea;
            if (table == null)
            {
                return false;
            }
            double ratio = room.Area / table.Area;
            return ratio > 35;
        }

        /// <summary>
        /// The viewer host receives the Item and PointsGroup current at creation, and DXF nodes are
        /// attached to it before it is returned.
        /// </summary>
        protected override SceneViewerHost<Vector3> CreateSceneViewer()
        {
            EvaluatedPointsViewerHost sceneViewer = new EvaluatedPointsViewerHost()
            {
                Item = Item,
                PointsGroup = PointsGroup
            };
            AddDxfNodesToRoot(sceneViewer);
            return sceneViewer;
        }

        /// <summary>
        /// Both camera axes start as negated basis vectors in the group's frame. They are carried
        /// into the room's frame when the group sits under a semantic "Room" node, or into global
        /// coordinates otherwise; a missing transformation leaves them unchanged.
        /// </summary>
        protected override ITransformation<Vector3, double> GetViewTransformation(ISceneNode<Vector3> scene)
        {
            // Assumption: we are looking along global z-axis
            Vector3 eye3Global = Vector3.E2Negated;
            Vector3 eye1Global = Vector3.E3Negated;

            // Bring from local to global coordinates. If group is a room, then nothe that the local "z" is the global "y".
            ISceneNode<Vector3> roomNode = BuildingDesign.Project.Helper.FindSemanticParent(PointsGroup, "Room");
            ITransformation<Vector3, double> local2GlobalTransform;
            if (roomNode != null)
            {
                local2GlobalTransform = LorsaRa.Modelling.Scene.Nodes.Helper.Transformation(PointsGroup, roomNode);
                if(local2GlobalTransform != null)
                {
                    local2GlobalTransform.TransformVector(ref eye3Global);
                    local2GlobalTransform.TransformVector(ref eye1Global);
                }
            }
            else
            {
                local2GlobalTransform = PointsGroup.GlobalTransformation;
                if (local2GlobalTransform != null)
                {
                    local2GlobalTransform.TransformVector(ref eye3Global);
                    local2GlobalTransform.TransformVector(ref eye1Global);
                }
            }
            
            return (ITransformation<Vector3, double>)ProjectionCameraNode.CreateViewMatrix(eye3Global, eye1Global);
        }

        protected override ISceneNode<Vector3> GetContentNode()
        {
            if (Item == null)
            {
                return Scene;
            }

            switch (Item.Value<SurfaceNodeViewModes>(Helper.SurfaceNodeViewModeProperty))
            {
                case SurfaceNodeViewModes.ViewAll:
                    return Scene;
                case SurfaceNodeViewModes.ViewGroup:
                    return PointsGroup;
                case SurfaceNodeViewModes.Auto:
                    // A scene that is not a Room passes null as the room, and ShouldZoomToGroup
                    // treats that as a reason to frame the group.
                    if (ShouldZoomToGroup(PointsGroup as GridNodeOnSurfaceFactory, Scene as Room.Room))
                    {
                        return PointsGroup;
                    }
                    return Scene;
                default:
                    return Scene;
            }
        }
    }
}
