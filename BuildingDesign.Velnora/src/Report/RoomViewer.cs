/*
 * Lays out a printable room report view: a 3D viewer looking straight up at the room from below,
 * with a 2D overlay carrying dimension lines for the room's floor outline. OnPageConnected sets up
 * both view modes and then adds the render window. CreateRenderWindow builds the viewers and
 * subscribes to the host's Size changes. Each size change reaches DoReceiveWeakEvent, which calls
 * UpdateOverlay. That method zooms to the scene, deploys the dimensions from GetDimensionsData,
 * and then zooms and deploys again so that the dimension overlay itself fits in the picture.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Documents;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Dimensions;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D2;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.Sharpdx.Scene;
using LorsaRa.Modelling.Sharpdx.Scene.D3.Viewers;
using LorsaRa.Modelling.Sharpdx.Views;
using LorsaRa.Modelling.WPF.Scene;
using LorsaRa.UI.WPF.Reports;
using BuildingDesign.Project;
using BuildingDesign.Project.ViewMode;

namespace BuildingDesign.Velnora.Report
{
    public class RoomViewer : DefaultSceneViewer, IReportControl
    {
        public RoomViewer()
            : base(true)
        {
        }

        /// <summary>
        /// Returns null when there is no render window or no 3D scene box. Otherwise the 2D
        /// overlay's extents are carried into 3D world space and merged in.
        /// </summary>
        public IBoundingBox<Vector3> SceneBoundingBoxIncluding2D
        {
            get
            {
                RenderWindow<Vector3> current = CurrentRenderWindow;
                if (current == null)
                {
                    return null;
                }

                IBoundingBox<Vector3> result = current.SceneViewer.SceneBoundingBox;
                if (result == null)
                {
                    return null;
                }

                // The box returned by CloneOrDefault, not the viewer's own SceneBoundingBox
                // reference, is the one that Include widens below.
                result =
                    LorsaRa.Common.Helper.CloneOrDefault<IBoundingBox<Vector3>>(result, null);

                IBoundingBox<Vector2> sceneBoundingBox2D = current.SceneViewer2D.SceneBoundingBox;
                if (sceneBoundingBox2D != null)
                {
                    // The 2D box goes world to viewport here, then each corner is lifted to z =
                    // 0.001 and mapped viewport to world by the 3D viewer. Both boxes then share
                    // one space before Include.
                    sceneBoundingBox2D = LorsaRa.Math.LinearAlgebra.Geometry.Helper.TransformClone(sceneBoundingBox2D, current.SceneViewer2D.WorldToViewport);

                    var geometry =
                        current.SceneViewer.ViewportToWorld;
                    BoundingBox bb =
                        BoundingBox.FromPoints(
                            sceneBoundingBox2D.Corners.Select(p => geometry.TransformPoint(new Vector3(p, 0.001))));
                    result.Include(bb);
                }
                return result;
            }
        }

        /// <summary>
        /// Returns false, and changes nothing, when there is no render window or the host has no
        /// area. Otherwise it returns true, even when there is no room to dimension.
        /// </summary>
        public bool UpdateOverlay()
        {
            RenderWindow<Vector3> renderWindow = CurrentRenderWindow;
            if (renderWindow == null)
            {
                return false;
            }
            var clientSize = renderWindow.Host.Size;
            if (!renderWindow.Host.Size.HasArea)
            {
                return false;
            }

            // Clears the 2D overlay before each rebuild, so that resizing does not stack copies of
            // the dimensions.
            renderWindow.SceneViewer2D.SceneManager.Scene.Children.Clear();

            // A host of 800 × 600, for example, gives 1.333, which both zoom calls use.
            double aspectRatio = clientSize.Width / clientSize.Height;

            renderWindow.SceneViewer.Zoom(renderWindow.SceneViewer.SceneBoundingBox, SizeModes3D.Zoom0,
                                          aspectRatio);

            DimensionDataBatch<Vector3> dimensionsData = GetDimensionsData();
            if (dimensionsData != null)
            {
                var dh = new DimensionsHelper(renderWindow);
                dh.DimensionBatches.Add(dimensionsData);
                var sceneViewer = renderWindow.SceneViewer;
                // The 3D viewer's padding is captured before deploying and zooming, and restored
                // afterwards, so each call starts from the same padding.
                Vector3 saveSceneVieverPadding = sceneViewer.Padding;
                dh.DeployDimensions();
                // The second pass runs only if the combined box is a BoundingBox. The dimensions
                // are first laid out for a zoom that ignores them. The view is then rezoomed to
                // the scene plus the overlay, enlarged by 5% (a size of 10 becomes 10.5). The
                // overlay is cleared and rebuilt for the new zoom.
                var sbb = SceneBoundingBoxIncluding2D as BoundingBox;
                if (sbb != null)
                {
                    sbb.Size *= 1.05;
                    renderWindow.SceneViewer.Zoom(sbb,
                        SizeModes3D.Zoom0,
                        aspectRatio);
                    renderWindow.SceneViewer2D.SceneManager.Scene.Children.Clear();
                    dh.DeployDimensions();
                }

                sceneViewer.Padding = saveSceneVieverPadding;
            }

            return true;
        }

        public void OnPageConnected()
        {
            // Walls are split off from everything else. The simple wire and simple stroke viewers
            // keep their own suitability test, AND-ed with "not a Wall". The full wire and stroke
            // viewers are made suitable only for nodes whose semantic is "Wall".
            var viewModeItems = new NotifyChangeList<ViewModeItem<Vector3>>();

            ViewMode3D.AddDefaultViewModeItems(viewModeItems);

            var myViewMode = new ViewMode(viewModeItems);
            myViewMode.SetViewGeometry();

            myViewMode.Disable("ViewFilledGeometry");
            myViewMode.Disable("ViewEvaluationPoints");

                myViewMode.SimpleWireGeometryViewer.IsSuitable =
                    myViewMode.SimpleWireGeometryViewer.IsSuitable.AppendAnd(
                        view => BuildingDesign.Project.Helper.Semantic(view.SceneNode) != "Wall"
                    );

            myViewMode.WireGeometryViewer.IsSuitable = view => BuildingDesign.Project.Helper.Semantic(view.SceneNode) == "Wall";

            myViewMode.ColorSimpleStrokeBrushViewer.IsSuitable =
                myViewMode.ColorSimpleStrokeBrushViewer.IsSuitable.AppendAnd(
                    view => BuildingDesign.Project.Helper.Semantic(view.SceneNodeView.SceneNode) != "Wall"
                );

                myViewMode.ColorStrokeBrushViewer.IsSuitable =
                    view => BuildingDesign.Project.Helper.Semantic(view.SceneNodeView.SceneNode) == "Wall";

            // Both view modes are assigned before AddRenderWindow, because CreateRenderWindow
            // hands SceneViewMode and SceneViewMode2D to the new viewers.
            SceneViewMode = myViewMode;

            SceneViewMode2D = (ISceneViewMode<Vector2>)LorsaRa.Common.Helper.CloneOrDefault<SceneViewMode<Vector2>>(BuildingDesign.Project.Helper.DefaultSceneViewMode2D, null);

            AddRenderWindow();
        }

        public void OnPageDisconnected()
        {
            Dispose();
        }

        public void OnFlowDocumentReady()
        {
        }

        #region WeakEventListener<EventArgs>

        /// <summary>
        /// When the base class does not take the event and it comes from the current host, the
        /// overlay is rebuilt. That is the Size change subscribed in CreateRenderWindow. The method
        /// returns true in every case.
        /// </summary>
        protected override bool DoReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            if (!(base.DoReceiveWeakEvent(managerType, sender, e)))
            {
                RenderWindow<Vector3> current = CurrentRenderWindow;
                if ((current != null) && (sender == current.Host))
                {
                    UpdateOverlay();
                }
            }
            return true;
        }

        #endregion

        protected override RenderWindow<Vector3> CreateRenderWindow()
        {

            var sceneViewerHost = new SharpDXControl
                                      {
                                          BackgroundColor = LorsaRa.Common.Colors.Colors.White,
                                          DPI = 150d
                                      };

            var sceneViewer = new SceneViewer(SceneViewMode);
            var sceneViewer2D = new LorsaRa.Modelling.Sharpdx.Scene.D2.Viewers.SceneViewer(SceneViewMode2D);

            // The orthographic camera is set to the Bottom view, so the room is seen from below
            // with a padding of 0.1 on each axis.
            sceneViewer.Padding = new Vector3(0.1, 0.1, 0.1);
            sceneViewer.Camera = new OrthographicCameraNode(
                new Vector3(0, 0, 0),
                new Vector3(0, -1, 0),
                new Vector3(0, 0, -1), 0.5, 0.125, 1000);

            sceneViewer2D.Camera = new CameraNode(0.5);

            sceneViewer.Camera.SetCameraView(CameraView.Bottom);

            var renderWindow = new RenderWindow<Vector3>(sceneViewerHost,
                                                sceneViewer,
                                                sceneViewer2D);

            // Registers this viewer for the host's Size property. Resizes then arrive through
            // DoReceiveWeakEvent.
            PropertyChangedEventManager.AddListener(sceneViewerHost, this, "Size");

            return renderWindow;
        }

        /// <summary>
        /// Takes the first scene node tagged "Room" or "Area". It yields data only if that node is
        /// a Room whose first floor geometry has a border. In any other case it returns null.
        /// </summary>
        protected DimensionDataBatch<Vector3> GetDimensionsData()
        {
            ISceneNode<Vector3> node = Scene.FindSemanticChildren(new[] { "Room", "Area" }).FirstOrDefault();

            var room = node as BuildingDesign.Room.Room;
            if (room != null)
            {
                IGeometryNode<Vector3> roomBase = BuildingDesign.Helper.GetFirstFloorNode(room);

                if (roomBase.Geometry is IGeometryWithBorder<ICurve<Vector3>, Vector3>)
                {
                    var dimensionsDataBatch = DimensionDataBatch<Vector3>.CreateDimension2Batch();
                    dimensionsDataBatch.TextMaterial = BuildingDesign.Project.Helper.DimensionTextMaterial;
                    dimensionsDataBatch.Material = BuildingDesign.Project.Helper.DimensionsMaterial;
                    dimensionsDataBatch.TestVisibility = false;
                    dimensionsDataBatch.DimensionEnd = DimensionEnd.ArrowAndArrow;

                    var rayonDimensionsData = new List<IDimensionData<Vector3>>();

                    // The floor plane's normal is kept for two uses: turning a replacement
                    // rectangle into that plane, and pointing each dimension outward within it.
                    Vector3 rayonPlaneNormal = ((IPlanarGeometry)roomBase.Geometry).Plane.Normal;
                    ICurve<Vector3>[] curves =
                        ((IGeometryWithBorder<ICurve<Vector3>, Vector3>)roomBase.Geometry).Border.ToArray();

                    // bentuk rayon tidak bagus, ganti dengan oriented box
                    if (curves.Length > 10)
                    {
                        // The rectangle uses the box's X1 and X3 extents, is centred, moved to the
                        // box position, and then rotated from its own plane normal onto the floor
                        // normal. Its border replaces the curves.
                        var bb = ((IHaveBoundingRegion<Vector3>)roomBase.Geometry).BoundingBox;
                        if (bb != null)
                        {
                            var rayon =
                                new Rectangle(new Size2(bb.HalfSize.X1 * 2,
                                                        bb.HalfSize.X3 * 2),
                                              OriginLocation.Center);
                            rayon.Transform(MatrixD3.Translation(bb.Position));

                            rayon.Transform(MatrixD3.Rotation(rayon.Plane.Normal, rayonPlaneNormal, bb.Position));
                            curves = ((IGeometryWithBorder<ICurve<Vector3>, Vector3>)rayon).Border.ToArray();
                        }
                    }

                    if (curves != null)
                    {
                        foreach (ICurve<Vector3> curve in curves)
                        {
                            // Only straight lines get dimensions. Other curve kinds are skipped
                            // without comment.
                            if (curve is ILine<Vector3>)
                            {
                                var line = curve as ILine<Vector3>;

                                Vector3 vertex1 = line.Start;
                                // The end point is Start + Direction, so Direction is taken as the
                                // full segment vector, not a unit vector.
                                Vector3 vertex2 = (line.Start + line.Direction);

                                // Converts to millimetres and truncates toward zero. For example,
                                // 2.3456 becomes "2345 mm".
                                Func<double, string> getLabelFunc = v =>
                                    ((int)(v * 1000)).ToString() + " mm";

                                Vector3 lineDirection = line.Direction;
                                // The cross product with the plane normal lies in the floor plane
                                // and is perpendicular to the line. It gives the side on which the
                                // dimension is offset.
                                Vector3 normal =
                                    lineDirection.CrossProduct(rayonPlaneNormal);
                                IDimension2Data<Vector3>[] dimensions = LorsaRa.Modelling.Dimensions.Helper.LineDimensionsData(vertex1,
                                    vertex2,
                                    getLabelFunc, normal.Normalized, room);

                                foreach (IDimension2Data<Vector3> dimension in dimensions)
                                {

                                    // The dimensions are built in the node's local coordinates.
                                    // When the room has a global transformation, each one is moved
                                    // into world space.
                                    if (node.GlobalTransformation != null)
                                    {
                                        dimension.Transform(node.GlobalTransformation);
                                    }

                                    rayonDimensionsData.Add(dimension);
                                }
                            }
                        }
                    }

                    dimensionsDataBatch.DimensionsData = rayonDimensionsData.ToArray();
                    return dimensionsDataBatch;
                }
            }
            return null;
        }

        /// <summary>
        /// After the base update succeeds, the stroke half-width is fixed at 1.25. When the base
        /// update fails, it returns false and leaves the effect untouched.
        /// </summary>
        public class ColorStrokeViewer : global::LorsaRa.Modelling.Sharpdx.Scene.D3.Viewers.ColorStrokeViewer
        {
            public override bool Update(IGeometryView<Vector3> view, IMaterial<Vector3> material,
                Effect<Vector3> brushView)
            {
                if (base.Update(view, material, brushView))
                {
                    ((ColorStrokeEffect<Vector3>)brushView).StrokeHalfWidth = 1.25f;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Overrides the factory so that the 3D view mode uses the nested ColorStrokeViewer with
        /// its fixed stroke width.
        /// </summary>
        public class ViewMode : ViewMode3D
        {
            public ViewMode(NotifyChangeList<ViewModeItem<Vector3>> viewModeItems)
                : base(viewModeItems)
            {
            }

            protected override global::LorsaRa.Modelling.Sharpdx.Scene.D3.Viewers.ColorStrokeViewer CreateColorStrokeViewer()
            {
                return new ColorStrokeViewer();
            }
        }

        /// <summary>
        /// Supplies null in place of a 2D cursor node for this viewer.
        /// </summary>
        protected override ISceneNode<Vector2> CreateDefaultCursorNode()
        {
            return null;
        }
    }
}
