/*
 * Decides which evaluation point groups get a normal view. A node qualifies when it passes the
 * base check and is a group whose observed value has a material for which
 * Helper.ViewEvaluationPointNormal returns true. CreateView then passes the node, as an
 * IEvaluatedPointsGroup, together with this viewer and the scene viewer, to a new
 * EvaluationPointsGroupNormalView.
 */
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Views.D3D9;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using SharpDX.Direct3D9;
using SharpDX.Mathematics.Interop;
using System.Buffers;


namespace BuildingDesign.Viewers.D3D9;




public class EvaluationPointsGroupNormalViewer : SceneNodeViewer<Vector3>
{
    public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
    {
        if (!base.IsCompatible(sceneNode))
        {
            return false;
        }
        // Nodes that are not groups, or that lack an observed value or material, give null here
        // and are rejected.
        var sceneMaterial = (sceneNode as IEvaluatedPointsGroup)?.ObservedValue?.Material;
        if (sceneMaterial == null)
        {
            return false;
        }

        return Helper.ViewEvaluationPointNormal(sceneMaterial);
    }

    public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
    {
        // The cast gives null for nodes that are not groups; only IsCompatible keeps such nodes
        // from reaching this call.
        return new EvaluationPointsGroupNormalView(node as IEvaluatedPointsGroup, this, sceneViewer);
    }
}
