/*
 * Shows the center of binding luminaire groups: a node that passes the base compatibility check
 * and is a BindingLuminaireGroup gets a BindingGroupCenterNodeView, which is enabled only while
 * selected.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using BuildingDesign.Velnora.LuminaireGroups;
using BuildingDesign.Velnora.Views;

namespace BuildingDesign.Velnora.Viewers
{
    public class BindingGroupCenterNodeViewer : SceneNodeViewer<Vector3>
    {
        public BindingGroupCenterNodeViewer() : base()
        {
        }

        public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
        {
            return new BindingGroupCenterNodeView(node, this, sceneViewer);
        }

        public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
        {
            // The base check runs first, so a binding group rejected by the base viewer still gets
            // no view.
            if (!base.IsCompatible(sceneNode))
                return false;
            if (sceneNode is BindingLuminaireGroup)
                return true;
            return false;
        }
    }
}
