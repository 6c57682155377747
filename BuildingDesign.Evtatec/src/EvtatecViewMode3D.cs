using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using BuildingDesign.Evtatec.Viewers;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using BuildingDesign.Project.ViewMode;
using BuildingDesign.Viewers.D3D9;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using LorsaRa.Products.Electrical;
using SharpDX;
using SharpDX.Direct3D9;
using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;
using BuildingDesign.Evtatec.Properties;
using LorsaRa.UI;
using LorsaRa.Modelling;
using BuildingDesign.Evtatec.Viewers.D3D9;

namespace BuildingDesign.Evtatec
{    /// <summary>
    /// A static class for Evtatec view mode 3D related stuffs.
    /// </summary>
    public static class EvtatecViewMode3D
    {

        private static EvaluationPointsGroupGeometryViewer _evaluatedPointViewer;             // the only shared evaluation point viewer.
        private static DynamicProperty _easatNodeViewerProperty;                              // the viewer for easat nodes.
        private static EasatNameViewer _easatNameViewer;                                      // easat name viewer
        private static SharpDX.Mathematics.Interop.RawViewport _tmpViewPort;

        static EvtatecViewMode3D()
        {
            // Each view mode stores its own EasatNodeViewer in this property. InitWithNewValue
            // gives a cloned view mode a new value instead of sharing the viewer, and the viewer
            // is not serialized.
            _easatNodeViewerProperty = DynamicProperty.Register<EasatNodeViewer>("EasatNodeViewer", null, true, null, true);
            _easatNodeViewerProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.InitWithNewValue;
            _easatNodeViewerProperty.SerializeValue = false;
        }


        /// <summary>
        /// Adds Evtatec related view mode items to the specified <paramref name="additionalViewModeItems"/> and <paramref name="hiddenViewModeItems"/>.
        /// </summary>
        /// <param name="additionalViewModeItems">The additional view mode items which are displayed in view mode combo box.</param>
        /// <param name="hiddenViewModeItems">The hidden view mode items which are displayed as a toggle item.</param>
        public static void AddViewModeItems(INotifyChangeList<ViewModeItem<Vector3>> additionalViewModeItems, INotifyChangeList<ViewModeItem<Vector3>> hiddenViewModeItems)
        {
            // additional view modes
            if (additionalViewModeItems != null)
            {
                // Ids are checked so that repeated calls do not add the same item twice.
                if (!additionalViewModeItems.Any(i => i.Id == "ProtectedSpace"))
                {
                    additionalViewModeItems.Add(new ViewModeItem<Vector3>("ProtectedSpace", Properties.Resources.DisplayProtectedSpace, AddViewProtectedSpace));
                }
            }

            // hidden view modes
            if (hiddenViewModeItems != null)
            {
                if (!hiddenViewModeItems.Any(i => i.Id == "EvtatecPointViewer"))
                {
                    // Hidden items are toggles with an empty display text; the delegate is applied
                    // to the view mode when the toggle is used.
                    hiddenViewModeItems.Add(new ViewModeItem<Vector3>("EvtatecPointViewer", true, string.Empty, SetPointViewer));
                }
                if (!hiddenViewModeItems.Any(i => i.Id == "EasatNameViewer"))
                {
                    hiddenViewModeItems.Add(new ViewModeItem<Vector3>("EasatNameViewer", true, string.Empty, SetEasatNameViewer));
                }
            }

        }

        /// <summary>
        /// Sets the evtatec evaluation point viewer using the specified view mode.
        /// </summary>
        /// <param name="viewMode">The view mode to set up.</param>
        public static void SetPointViewer(ViewMode3D viewMode)
        {
            // The standard evaluation point viewer is taken out before the Evtatec one is added, so
            // the two do not both draw the points.
            viewMode.GeometryViewersBuffer.Remove((IGeometryViewer<Vector3>)viewMode.EvaluationPointGroupGeometryViewer);
            // A single viewer instance is created lazily and shared by every view mode that
            // enables this toggle.
            if (_evaluatedPointViewer == null)
            {
                _evaluatedPointViewer = new EvaluationPointsGroupGeometryViewer(LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.GetShaderPath(@"D3D9\PointSprite"), 201, CreateDefaultPointMaterial());
            }
            viewMode.GeometryViewersBuffer.Add(_evaluatedPointViewer);
            // The standard value viewers are disabled by making them never suitable rather than
            // removing them from the buffer.
            foreach (EvaluationPointsGroupValuesViewer val in viewMode.EvaluationPointsGroupValuesViewers)
            {
                val.IsSuitable = (view => false);
            }
            viewMode.EvaluationPointsGroupValuesViewersForSelectedNodes.IsSuitable = (view => false);
            // The default IncreaseRenderingOffset handler is removed so only the Evtatec offset
            // applies. Removing before adding keeps one subscription even when this runs
            // repeatedly on the same view mode.
            viewMode.PointSpriteViewer.Rendering -= viewMode.IncreaseRenderingOffset;
            viewMode.PointSpriteViewer.Rendering -= OnPointSpriteBrushViewerRendering;
            viewMode.PointSpriteViewer.Rendering += OnPointSpriteBrushViewerRendering;
            viewMode.TextSpriteViewer.Rendering -= viewMode.IncreaseRenderingOffset;
            viewMode.TextSpriteViewer.Rendering -= OnTextSpriteBrushViewerRendering;
            viewMode.TextSpriteViewer.Rendering += OnTextSpriteBrushViewerRendering;
        }


        /// <summary>
        /// Sets the display of easat names in easat viewer using the specified view mode.
        /// </summary>
        /// <param name="viewMode">The view mode to set up.</param>
        public static void SetEasatNameViewer(ViewMode3D viewMode)
        {
            if (_easatNameViewer == null)
            {
                _easatNameViewer = new EasatNameViewer();
            }
            // The shared name viewer and the older text node viewer with its sprite renderer are
            // swapped in for the mesh text viewers and the evaluation point name viewer, so names
            // are drawn through the sprite path that gets the text depth offset.
            viewMode.SceneNodeViewersBuffer.Add(_easatNameViewer);
            viewMode.SceneNodeViewersBuffer.Add(viewMode.TextNodeViewerOld);
            viewMode.GeometryViewersBuffer.Add(viewMode.TextSpriteViewer);
            viewMode.SceneNodeViewersBuffer.Remove(viewMode.TextMeshNodeViewer);
            viewMode.SceneNodeViewersBuffer.Remove(viewMode.TextMeshNodeViewerForSelectedNodes);
            viewMode.SceneNodeViewersBuffer.Remove(viewMode.EvaluationPointsGroupNamesViewer);
        }

        /// <summary>
        /// Sets up the specified view mode for evtatec.
        /// </summary>
        /// <param name="viewMode">The view mode to set up.</param>
        public static void SetupViewMode(ViewMode3D viewMode)
        {
            // Same unsubscribe-then-subscribe pattern as in SetPointViewer, so calling both on one
            // view mode still leaves each handler attached once.
            viewMode.PointSpriteViewer.Rendering -= viewMode.IncreaseRenderingOffset;
            viewMode.PointSpriteViewer.Rendering -= OnPointSpriteBrushViewerRendering;
            viewMode.PointSpriteViewer.Rendering += OnPointSpriteBrushViewerRendering;
            viewMode.TextSpriteViewer.Rendering -= viewMode.IncreaseRenderingOffset;
            viewMode.TextSpriteViewer.Rendering -= OnTextSpriteBrushViewerRendering;
            viewMode.TextSpriteViewer.Rendering += OnTextSpriteBrushViewerRendering;
        }

        /// <summary>
        /// Shows the easat protected spaces.
        /// </summary>
        /// <param name="mode">The view mode.</param>
        public static void AddViewProtectedSpace(ViewMode3D mode)
        {
            EasatNodeViewer easatNode = mode.GetEasatNodeViewer();

            mode.SceneNodeViewersBuffer.Add(easatNode);
        }

        /// <summary>
        /// Gets the easat node viewer of the specified view mode.
        /// </summary>
        /// <param name="viewMode">The view mode to process.</param>
        /// <returns>The easat node viewer.</returns>
        private static EasatNodeViewer GetEasatNodeViewer(this ViewMode3D viewMode)
        {
            // The viewer is created on first use and cached on the view mode, so adding the
            // protected-space mode again reuses the same instance.
            EasatNodeViewer viewer = viewMode.DP[_easatNodeViewerProperty] as EasatNodeViewer;
            if (viewer == null)
            {
                viewer = new EasatNodeViewer();
                viewMode.DP.SetValueFast(_easatNodeViewerProperty, viewer);
            }
            return viewer;
        }

        /// <summary>
        /// Creates the default point material.
        /// </summary>
        /// <returns>A new point material.</returns>
        private static PointMaterial<Vector3> CreateDefaultPointMaterial()
        {
            // The point size is read from application settings each time a material is created.
            // Since the material is built only when the shared viewer is first created, later
            // changes to the setting do not reach that viewer.
            return new PointMaterial<Vector3>(ApplicationSettings.Instance.GetValue<double>(Helper.EvtatecPointSizeProperty), 1, new ColorBrush(LorsaRa.Common.Colors.Colors.Green));
        }

        /// <summary>
        /// Called when [point sprite brush viewer rendering].
        /// </summary>
        /// <param name="effect">The effect.</param>
        /// <param name="sceneViewer">The scene viewer.</param>
        /// <param name="setData">if set to <c>true</c> [set data].</param>
        private static void OnPointSpriteBrushViewerRendering(Effect effect, SceneViewer<Vector3> sceneViewer, bool setData)
        {
            // Runs before each point-sprite render and sets a temporary viewport through the
            // shared _tmpViewPort; the offset argument (100 of 1000000) keeps points drawn
            // slightly ahead of model surfaces at the same depth.
            ViewMode3D.SetTmpViewport((sceneViewer.RenderWindowHost as SharpDXControl).Device, setData, Precision.Get<float>(100, 1000000), ref _tmpViewPort);
        }
        /// <summary>
        /// Called when [text sprite brush viewer rendering].
        /// </summary>
        /// <param name="effect">The effect.</param>
        /// <param name="sceneViewer">The scene viewer.</param>
        /// <param name="setData">if set to <c>true</c> [set data].</param>
        private static void OnTextSpriteBrushViewerRendering(Effect effect, SceneViewer<Vector3> sceneViewer, bool setData)
        {
            // Same as the point handler but with a larger offset (200 of 1000000), so labels are
            // placed ahead of the points they annotate.
            ViewMode3D.SetTmpViewport((sceneViewer.RenderWindowHost as SharpDXControl).Device, setData, Precision.Get<float>(200, 1000000), ref _tmpViewPort);
        }


    }

}
