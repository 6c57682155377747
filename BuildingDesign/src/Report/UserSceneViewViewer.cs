using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Contexts;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using BuildingDesign.Project.ViewMode;
using static BuildingDesign.UserSceneView;


namespace BuildingDesign.Report {
    /// <summary>
    /// Report viewer that renders a scene through a saved user scene view and, when that view asks
    /// for it, a false-colour legend.
    /// </summary>
    public class UserSceneViewViewer : ReportSceneViewerHostBase {
        #region Properties
        private UserSceneView _userSceneView;
        /// <summary>
        /// The scene view description to apply.
        /// </summary>
        public UserSceneView UserSceneView {
            get { return _userSceneView; }
            // Setters raise a change notification only when the reference actually changes.
            set { SetValue(MemberName(), _userSceneView != value, value, ref _userSceneView); }
        }


        /// <summary>
        /// Indicates wether the viewer's <see cref="IReportViewer.Data"/> contains valid model data.
        /// </summary>
        public override bool HasRenderingData {
            // Rendering needs both a scene and a scene view; either one missing means nothing to
            // render.
            get { return !TypeHelper.IsNull(Scene) && !TypeHelper.IsNull(UserSceneView); }
        }

        private FalseColorsLegend _falseColorsLegend;
        /// <summary>
        /// The legend for displaying false colors imformation.
        /// </summary>
        public FalseColorsLegend FalseColorsLegend
        {
            get { return _falseColorsLegend; }
            set { SetValue(MemberName(), _falseColorsLegend != value, value, ref _falseColorsLegend); }
        }

        /// <summary>
        /// Null when no legend is active, so bindings can hide the legend on null.
        /// </summary>
        private string _falseColorsQualityShortcut;
        /// <summary>
        /// The shortcut of the legend's quality, can be used to hide the legend if false colors are not active.
        /// </summary>
        public string FalseColorsQualityShortcut
        {
            get { return _falseColorsQualityShortcut; }
            set { SetValue(MemberName(), _falseColorsQualityShortcut != value, value, ref _falseColorsQualityShortcut); }
        }
        #endregion
        #region Methods
        /// Adds the rednering window to the viewer.
        protected override void DoAddRenderWindow(RenderWindow<Vector3> renderWindow) {
            base.DoAddRenderWindow(renderWindow);
            // The base adds the render window first so its scene viewer and view mode exist before
            // the legend reads them.
            var viewMode = renderWindow.SceneViewer.SceneViewMode as ViewMode3D;
            if (UserSceneView.FalseColorLegend != FalseColorLegendType.None) {
                FalseColorsLegend = new FalseColorsLegend();
                // The second argument selects the area legend; any other non-None type uses the
                // other legend mode.
                FalseColorsLegend.SetModel(viewMode, UserSceneView.FalseColorLegend == FalseColorLegendType.Area);
                FalseColorsQualityShortcut = FalseColorsLegend.GetFalseColorsLegendQuality(viewMode);
            } else {
                // Both legend and shortcut are reset so a previous legend does not linger when the
                // view has none.
                FalseColorsLegend = null;
                FalseColorsQualityShortcut = null;
            }
        }
        #endregion

    }
}
