/*
 * Shows a scene node only while it is selected: IsEnabled adds IsSelected to the base condition,
 * and each selection change queues a view update so the scene viewer applies the new enabled
 * state.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;

namespace BuildingDesign.Velnora.Views
{
    public class BindingGroupCenterNodeView : SceneNodeViewBase<Vector3>
    {
        public override bool IsEnabled => base.IsEnabled && IsSelected;

        public BindingGroupCenterNodeView(
            ISceneNode<Vector3> sceneNode,
            ISceneNodeViewer<Vector3> sceneNodeViewer,
            ISceneViewer<Vector3> sceneViewer)
            : base(sceneNode, sceneNodeViewer, sceneViewer)
        {
        }

        protected override void OnIsSelectedChanged()
        {
            base.OnIsSelectedChanged();
            SceneViewer.EnqueViewUpdate(this);
        }
    }
}
