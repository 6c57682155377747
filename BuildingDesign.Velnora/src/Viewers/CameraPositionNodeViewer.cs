/*
 * Creates a CameraPositionNodeView for every scene node that is an IEvaluatedPointsGroup. The
 * CameraPositionGeometryViewer matches exactly these views when it draws the camera point.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Scene.D3.Viewers;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.Velnora.Views;
using SharpDX.Direct3D9;
using BuildingDesign.EvaluatedPointsGroups;

namespace BuildingDesign.Velnora.Viewers
{
    public class CameraPositionNodeViewer : SceneNodeViewer<Vector3>
    {
        public CameraPositionNodeViewer()
                    : base()
        {
        }

        public override bool IsCompatible(ISceneNode<Vector3> node)
        {
            var iGroup = node as IEvaluatedPointsGroup;
            // Only the node's type is tested, so every evaluated points group gets a view,
            // whatever its observed value is.
            if (iGroup != null)
                return true;
            return false;
        }

        protected override ISceneNodeView<Vector3> DoCreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
        {
            return new CameraPositionNodeView(node, this, sceneViewer);
        }
    }
}
