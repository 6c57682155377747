/*
 * Report control that renders a 3D view of one grid evaluation-point group in its room. When the
 * report page connects, it builds a view mode from the current project's 3D view items with only
 * wire geometry and evaluation points enabled, sets a 2D view mode and adds a render window. The
 * first BeforeRendering event of that window's host then places an orthographic camera and zooms.
 * The scene viewer hides every evaluation-point group except PointsGroup, and disconnecting the
 * page disposes the viewer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.DesignCenter;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.Sharpdx.Scene.D3.Viewers;
using LorsaRa.Modelling.WPF.Scene;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.Reports;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.Project;
using BuildingDesign.Project.ViewMode;
using Microsoft.Win32;
using BuildingDesign.EvaluatedPointsGroups;

namespace BuildingDesign.Velnora.Report
{
    public class EvaluatedPointsViewer : DefaultSceneViewer, IReportControl
    {
        /// <summary>
        /// Read by the visibility predicate and by the camera setup; the camera is placed only on
        /// the first render and is skipped if this is null at that moment.
        /// </summary>
        public static readonly DependencyProperty PointsGroupProperty = DependencyProperty.Register(
           "PointsGroup", typeof(GridEvaluatedPointsGroupInRoom), typeof(EvaluatedPointsViewer));

        /// <summary>
        /// When false, the camera frames the group's usable rectangle if it has one; when true, it
        /// fits the whole scene bounding box.
        /// </summary>
        public static readonly DependencyProperty ZoomToRoomProperty = DependencyProperty.Register(
          "ZoomToRoom", typeof(bool), typeof(EvaluatedPointsViewer));

        public EvaluatedPointsViewer()
            : base(true)
        {

        }
        public GridEvaluatedPointsGroupInRoom PointsGroup
        {
            get { return (GridEvaluatedPointsGroupInRoom)GetValue(PointsGroupProperty); }
            set { SetValue(PointsGroupProperty, value); }
        }

        public bool ZoomToRoom
        {
            get { return (bool)GetValue(ZoomToRoomProperty); }
            set { SetValue(ZoomToRoomProperty, value); }
        }




        public void OnPageConnected()
        {

            // Expects a current project editor whose project is a Project.Project.
            var project = BuildingDesignInitialization.Instance.Page.ProjectsEditor.GetCurrentProjectEditor().Project as Project.Project;
            var viewMode3D = project.ViewMode3D();
            var items = LorsaRa.Common.Helper.CloneOrDefault(viewMode3D.ViewModeItems, null);
            var viewMode = new ViewMode3D(items);
            viewMode.SetEnabledItems(new[] { "ViewWireGeometry", "ViewEvaluationPoints" });
            this.SceneViewMode = viewMode;
            this.SceneViewMode2D = LorsaRa.Common.Helper.CloneOrDefault(Project.Helper.DefaultSceneViewMode2D, null);

            // The render window has to exist before subscribing, because the handler is attached
            // to its host control.
            AddRenderWindow();


            (CurrentRenderWindow.Host as SharpDXControl).BeforeRendering += OnBeforeRenderign;
        }


        public void OnPageDisconnected()
        {
            this.Dispose();
        }

        public void OnFlowDocumentReady()
        {

        }

        protected override RenderWindow<Vector3> CreateRenderWindow()
        {
            // The host renders on a white background at 150 DPI for report output.
            var host = new SharpDXControl()
            {
                BackgroundColor = LorsaRa.Common.Colors.Colors.White,
                DPI = 150d,
            };

            var viewer3D = new SceneViewer(SceneViewMode);
            var viewer2D = new LorsaRa.Modelling.Sharpdx.Scene.D2.Viewers.SceneViewer(SceneViewMode2D);

            // Hides nodes whose semantic is EvaluatedPointsGroup unless it is the bound
            // PointsGroup; this filter lets every other node through.
            viewer3D.VisibleNodePredicate = (n) =>
                (Project.Helper.Semantic(n) != "EvaluatedPointsGroup" || n == PointsGroup);

            viewer3D.Padding = new Vector3(0.1, 0.1, 0.1);
            viewer2D.Camera = new LorsaRa.Modelling.Scene.Nodes.D2.CameraNode(0.5);
            return new RenderWindow<Vector3>(
                host,
                 viewer3D, viewer2D);
        }
        /// <summary>
        /// No cursor node is shown in this view.
        /// </summary>
        protected override ISceneNode<Vector2> CreateDefaultCursorNode()
        {
            return null;
        }

        /// <summary>
        /// Unsubscribes itself first, so the camera and zoom are set only on the first render.
        /// </summary>
        void OnBeforeRenderign(object sender, EventArgs e)
        {
            var host = sender as SharpDXControl;
            host.BeforeRendering -= OnBeforeRenderign;
            var window = CurrentRenderWindow;
            var viewer = window.SceneViewer;
            var bb = viewer.SceneBoundingBox;
            // Nothing is set when the scene has no bounding box or no group is bound.
            if (bb != null && PointsGroup != null)
            {
                // Camera position, direction and up are defined in the group's local frame and
                // mapped into world coordinates when the group has a global transformation.
                var localCameraPosition = Vector3.E2;
                var localCameraDirection = Vector3.E2.Negated;
                var localCameraUp = Vector3.E3.Negated;
                if (PointsGroup.GlobalTransformation != null)
                {
                    PointsGroup.GlobalTransformation.TransformPoint(ref localCameraPosition);
                    PointsGroup.GlobalTransformation.TransformVector(ref localCameraDirection);
                    PointsGroup.GlobalTransformation.TransformVector(ref localCameraUp);
                }

                if (!ZoomToRoom)
                {
                    // Treats the group as a GridNodeOnSurfaceFactory; a NaN rectangle falls
                    // through to the whole-scene zoom below.
                    var rectangle = (PointsGroup as GridNodeOnSurfaceFactory).UsableRectangle;
                    if (!rectangle.IsNaN)
                    {
                        // A centered rectangle of the usable size is turned from the XY plane into
                        // XZ and then into world space, giving the area to frame.
                        var surface = new Rectangle(
                                           rectangle.Width,
                                           rectangle.Height,
                                           OriginLocation.Center);
                        surface.Transform(MatrixD3.XYToXZ);
                        if (PointsGroup.GlobalTransformation != null)
                        {
                            surface.Transform(PointsGroup.GlobalTransformation);
                        }
                        viewer.Camera = new OrthographicCameraNode(
                            localCameraPosition,
                                        localCameraDirection,
                                        localCameraUp,
                                        0.5,
                                        0.5 / 4,
                                        1000);
                        // Two zooms run in order on the same camera: first to the surface box with
                        // SizeModes3D.D1, then to the scene box with SizeModes3D.Height.
                        viewer.Zoom(surface.BoundingBox, SizeModes3D.D1, window.Host.AspectRatio);

                        viewer.Zoom(bb, SizeModes3D.Height, window.Host.AspectRatio);
                        return;
                    }
                }

                viewer.Camera = new OrthographicCameraNode(
                            localCameraPosition,
                            localCameraDirection,
                            localCameraUp,
                            0.5,
                            0.5 / 4,
                            1000);
                // Used when ZoomToRoom is true or the rectangle is NaN: the same camera, fitted to
                // the whole scene box.
                viewer.Zoom(bb, SizeModes3D.All, window.Host.AspectRatio);

            }
        }
    }

}
