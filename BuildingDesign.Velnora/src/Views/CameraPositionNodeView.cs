/*
 * Gives camera-position nodes the base scene node view unchanged; the constructor only forwards
 * the node, its viewer and the scene viewer.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;

namespace BuildingDesign.Velnora.Views
{
    public class CameraPositionNodeView : SceneNodeViewBase<Vector3>
    {
        public CameraPositionNodeView(
            ISceneNode<Vector3> sceneNode,
            ISceneNodeViewer<Vector3> sceneNodeViewer,
            ISceneViewer<Vector3> sceneViewer)
            : base(sceneNode, sceneNodeViewer, sceneViewer)
        {
        }
    }
}
