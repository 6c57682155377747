/*
 * Gives luminaire nodes a plain SceneNodeViewBase view; a node is accepted only if it passes the
 * base check and Project.Helper.Semantic returns exactly the string "Luminaire", compared
 * case-sensitively.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;

namespace BuildingDesign.Velnora.Viewers
{
    public class LuminaireNodeViewer : SceneNodeViewer<Vector3>
    {
        public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
        {
            return new SceneNodeViewBase<Vector3>(node, this, sceneViewer);
        }

        public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
        {
            if (!base.IsCompatible(sceneNode))
                return false;
            // Only nodes with correct semantic
            return Project.Helper.Semantic(sceneNode) == "Luminaire";
        }
    }
}
