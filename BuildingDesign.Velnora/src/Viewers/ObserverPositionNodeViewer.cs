/*
 * Pairs scene nodes with a CameraPositionNodeView: the scene viewer checks a node with
 * IsCompatible, and CreateView builds the view for nodes it accepts.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using BuildingDesign.Velnora.Views;

namespace BuildingDesign.Velnora.Viewers
{
    /// <summary>
    /// Shows the observer position only for groups whose observed value is road luminance.
    /// </summary>
    public class ObserverPositionNodeViewer : SceneNodeViewer<Vector3>
    {
        public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
        {
            return new CameraPositionNodeView(node, this, sceneViewer);
        }

        public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
        {
            // The base rules are checked first, so this viewer only narrows what the base class
            // accepts.
            if (!base.IsCompatible(sceneNode))
                return false;
            // A node that is not an evaluated-points group gives null here, which fails the type
            // test and is rejected.
            if ((sceneNode as IEvaluatedPointsGroup)?.ObservedValue is not RoadBrightness)
                return false;
            return true;
        }
    }
}
