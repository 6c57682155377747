/*
 * Wraps each evaluated points group node in an EvaluationPointNormalView. This viewer accepts the
 * same node type as CameraPositionNodeViewer, so a single group can be shown by both viewers.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using BuildingDesign.CAD;
using LorsaRa.Math.LinearAlgebra.Geometry;
using BuildingDesign.Velnora.EvaluatedPoints;
using BuildingDesign.Velnora.Views;
using BuildingDesign.EvaluatedPointsGroups;

namespace BuildingDesign.Velnora.Viewers
{
    public class EvaluationPointNormalViewer : GeometryNodeViewer<IGeometry<Vector3>, Vector3>
    {

        public override bool IsCompatible(ISceneNode<Vector3> node)
        {
            var iGroup = node as BuildingDesign.EvaluatedPointsGroups.IEvaluatedPointsGroup;
            if (iGroup == null)
                return false;
            return true;
        }

        protected override ISceneNodeView<Vector3> DoCreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
        {
            // IsCompatible has already checked this cast, so the view receives the group itself
            // rather than a null.
            var iGroup = node as BuildingDesign.EvaluatedPointsGroups.IEvaluatedPointsGroup;
            return new EvaluationPointNormalView(iGroup, this, sceneViewer);
        }
    }
}
