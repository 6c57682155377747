using System;
using System.Windows;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;

namespace BuildingDesign.Report
{
    /// <summary>
    /// Represents a render window container displaying a scene node with a user scene view description.
    /// </summary>
    public class UserSceneViewRenderWindowContainer : SingleRenderWindowContainer3D
    {


        #region Construction
        /// <summary>
        /// The string names the viewer configuration passed to the base container.
        /// </summary>
        public UserSceneViewRenderWindowContainer() : base("ReportUserSceneViewViewer") {
        }
        #endregion

        #region Functionality

        /// Gets called after connecting the container to the report view.
        public override void  OnPageConnected() {
            // The scene viewer host is only created when the data context carries a scene node and
            // a user scene view as a tuple; otherwise the base connects with whatever host it
            // already has.
            var dataContext = DataContext as UserSceneViewItem;
            if (dataContext != null) {
                var data = dataContext.Data as Tuple<ISceneNode<Vector3>, UserSceneView>;
                if (data != null) {
                    SceneViewerHost = new UserSceneViewViewer() {Scene = data.Item1, UserSceneView = data.Item2};
                }
            }
            base.OnPageConnected();
        }

        #endregion

    }
}
