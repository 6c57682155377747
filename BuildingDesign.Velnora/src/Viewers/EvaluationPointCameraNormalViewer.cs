/*
 * Decides which evaluated-point groups get a camera-normal view. A node qualifies only as an
 * IEvaluatedPointsGroup whose observed value has a material for which
 * Helper.ViewEvaluationPointCameraNormal returns true.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Velnora.Views.D3D9;

namespace BuildingDesign.Velnora.Viewers
{
    public class EvaluationPointCameraNormalViewer : GeometryNodeViewer<Vector3>
    {
        public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
        {
            if (!base.IsCompatible(sceneNode))
                return false;
            IEvaluatedPointsGroup group = sceneNode as IEvaluatedPointsGroup;
            if ((group as IEvaluatedPointsGroup)?.ObservedValue?.Material is not { } material)
                return false;
            return Helper.ViewEvaluationPointCameraNormal(material);
        }

        public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
        {
            // The cast uses as, so a node that is not an IEvaluatedPointsGroup reaches the view as
            // null; IsCompatible accepts only such groups.
            return new EvaluationPointCameraNormalView(node as IEvaluatedPointsGroup, this, sceneViewer);
        }
    }
}
