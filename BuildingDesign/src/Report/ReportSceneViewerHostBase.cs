/*
 * Hosts a 3D scene viewer for report pages and draws a 2D dimension overlay on top of it.
 * UpdateOverlay does the work: it zooms the camera, collects dimension batches from the room or
 * area semantics stored on the Item, and deploys them into the 2D layer. When the inverse ratio is
 * undefined and there is no detail box, it zooms again so the overlay also fits, then redeploys.
 * Adding a render window or changing the scene re-applies the rendering offset, and padding
 * changes are pushed to the current viewer. Subclasses can pick the zoom boxes by overriding
 * GetBoundingBoxToZoom.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Dimensions;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Opening;
using BuildingDesign.Project;
using BuildingDesign.Room;
using System.Collections.Generic;
using System.Linq;

namespace BuildingDesign.Report
{
    public abstract class ReportSceneViewerHostBase : SceneViewerHost
    {
        public ReportSceneViewerHostBase()
            : base(new LorsaRa.Modelling.Scene.D3.SceneManager())
        {
        }

        /// <summary>
        /// Supplies the per-report values read in UpdateOverlay: the inverse ratio, the dimension
        /// semantics and the project used for name dimensions.
        /// </summary>
        private Item _item;
        public Item Item
        {
            get => _item;
            set => SetValue(nameof(Item), _item != value, value, ref _item, true);
        }

        /// <summary>
        /// This default reaches the viewer only through DoOnPropertyChanged, that is, when
        /// SceneViewerPadding is assigned a different value.
        /// </summary>
        private Vector3 _sceneViewerPadding = new(0.15, 0.1, 0.1);

        public virtual bool HasRenderingData => !TypeHelper.IsNull(Scene);

        public Vector3 SceneViewerPadding
        {
            get => _sceneViewerPadding;
            set => SetValue(nameof(SceneViewerPadding), _sceneViewerPadding != value, value, ref _sceneViewerPadding, false);
        }

        /// <summary>
        /// Returns null when there is no render window or no 3D scene box. Otherwise it returns a
        /// 3D box that also covers the 2D overlay.
        /// </summary>
        public virtual IBoundingBox<Vector3> SceneBoundingBoxIncluding2D
        {
            get
            {
                RenderWindow<Vector3> renderWindow = CurrentRenderWindow;
                if (renderWindow is null)
                    return null;

                IBoundingBox<Vector3> boundingBox = renderWindow.SceneViewer.SceneBoundingBox;
                if (boundingBox is null)
                    return null;

                // The viewer's box is cloned first, because Include2DSceneBoundingBox enlarges the
                // box it is given in place.
                boundingBox = LorsaRa.Common.Helper.CloneOrDefault(boundingBox, (IBoundingBox<Vector3>)null);
                Include2DSceneBoundingBox(renderWindow, boundingBox);
                return boundingBox;
            }
        }
        /// <summary>
        /// Maps the 2D overlay's bounds into viewport space and grows them by 5% of their half size
        /// on each side. For example, a half size of (100, 50) grows by (5, 2.5). It then projects
        /// the four corners into world space at viewport depth 0.001 and enlarges boundingBox to
        /// contain them. It returns without change when the 2D scene has no bounds.
        /// </summary>
        public static void Include2DSceneBoundingBox(RenderWindow<Vector3> renderWindow, IBoundingBox<Vector3> boundingBox)
        {
            ValidationHelper.ValidateNonNullArgument(renderWindow, nameof(renderWindow));
            ValidationHelper.ValidateNonNullArgument(boundingBox, nameof(boundingBox));

            IBoundingBox<Vector2> localBoundingBox = renderWindow.SceneViewer2D.SceneBoundingBox;
            if (localBoundingBox is null)
                return;

            localBoundingBox = LorsaRa.Math.LinearAlgebra.Geometry.Helper.TransformClone(localBoundingBox, renderWindow.SceneViewer2D.WorldToViewport);
            localBoundingBox.Grow(localBoundingBox.HalfSize * 0.05);

            ITransformation<Vector3, double> viewportToWorldTransformation = renderWindow.SceneViewer.ViewportToWorld;
            // A 2D box has four corners, which matches the size of this array.
            Vector3[] points = new Vector3[4];
            for (int i = 0; i < localBoundingBox.Corners.Length; i++)
                points[i] = viewportToWorldTransformation.TransformPoint(new Vector3(localBoundingBox.Corners[i], 0.001));

            BoundingBox bbox = BoundingBox.FromPoints(points);
            boundingBox.Include(bbox);
        }

        /// <summary>
        /// Does nothing until the host is ready, the camera exists and an Item is set.
        /// </summary>
        public void UpdateOverlay()
        {
            RenderWindow<Vector3> renderWindow = CurrentRenderWindow;
            if (renderWindow is not null && renderWindow.Host.IsReady && renderWindow.SceneViewer.Camera is not null)
            {
                Item item = Item;
                if (item is not null)
                    UpdateOverlay(renderWindow, Scene, item);
            }
        }

        public sealed override RenderWindow<Vector3> CreateRenderWindow() =>
            RenderWindowFactory<Vector3>.Instance.CreateRenderWindow(this, "Report");

        protected override void DoAddRenderWindow(RenderWindow<Vector3> renderWindow)
        {
            base.DoAddRenderWindow(renderWindow);

            // The offset uses the current window's viewer, so it is applied once the base has
            // registered the new window.
            BuildingDesign.Helper.EnsureRenderingOffset(Scene, CurrentRenderWindow?.SceneViewer);
        }

        protected override void OnRenderWindowHostPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnRenderWindowHostPropertyChanged(sender, e);
            // The zoom depends on the host's aspect ratio, so a resize needs a rebuild. Becoming
            // ready also needs one, because earlier calls returned early while the host was not
            // ready.
            if (e.PropertyName == "Size" || e.PropertyName == "IsReady")
                UpdateOverlay();
        }

        /// <summary>
        /// Report viewers show no cursor in the 2D layer.
        /// </summary>
        protected override ISceneNode<Vector2> CreateDefaultCursorNode() => null;

        protected override void DoRemoveRenderWindow(RenderWindow<Vector3> renderWindow)
        {
            // The visibility filter and the 3D view mode are released while the window is still
            // attached; only then does the base remove it.
            renderWindow.SceneViewer.VisibleNodePredicate = null;

            ((renderWindow.SceneViewer.SceneViewMode) as Project.ViewMode.ViewMode3D).Dispose();

            base.DoRemoveRenderWindow(renderWindow);
        }

        protected virtual void UpdateOverlay(RenderWindow<Vector3> currentRenderWindow, ISceneNode<Vector3> scene, Item sceneData)
        {
            if (TypeHelper.IsNull(currentRenderWindow) || TypeHelper.IsNull(scene))
                return;

            Size2 size = currentRenderWindow.Host.Size;
            if (!size.HasArea)
                return;

            // A NaN inverse ratio counts as undefined. Only in that case do the extra Expand zoom
            // and the final 2D-inclusive zoom run.
            bool inverseRatioUndefined = double.IsNaN(sceneData.Value(Helper.InverseRatioProperty));
            IList<string> roomSemantics = null;
            IList<string> nameSemantics = null;
            // When the scene is neither a room nor an area, both semantic lists stay null. Then
            // only position dimensions are gathered and name dimensions are skipped.
            if (Project.Helper.IsRoom(scene))
            {
                roomSemantics = sceneData.Value(Helper.RoomDimensionSemanticsProperty);
                nameSemantics = sceneData.Value(Helper.RoomNameDimensionSemanticsProperty);
            }
            else if (Project.Helper.IsArea(scene))
            {
                roomSemantics = sceneData.Value(Helper.AreaDimensionSemanticsProperty);
                nameSemantics = sceneData.Value(Helper.AreaNameDimensionSemanticsProperty);
            }

            // For example, an 800×400 host gives a ratio of 2, which every Zoom call below uses.
            double ratio = size.Width / size.Height;

            //Clear old cursor
            currentRenderWindow.SceneViewer2D.SceneManager.Scene.Children.Clear();

            // With an undefined inverse ratio the camera first expands to the detail box, or to
            // the scene box if there is none. It then fits the scene box, so the last fit always
            // targets boundingBoxWin.
            IBoundingBox<Vector3> boundingBoxWin, boundingBoxAux;
            GetBoundingBoxToZoom(out boundingBoxWin, out boundingBoxAux);

            if (inverseRatioUndefined)
                currentRenderWindow.SceneViewer.Zoom(boundingBoxAux ?? boundingBoxWin, SizeModes3D.Expand, ratio);

            currentRenderWindow.SceneViewer.Zoom(boundingBoxWin, SizeModes3D.Fit, ratio);

            // The view matrix is read after zooming, so position dimensions are oriented for the
            // final camera.
            MatrixD3 cameraView = currentRenderWindow.SceneViewer.Camera.View.ToMatrixD3();
            List<DimensionDataBatch<Vector3>> dimensionBatches = new();
            GetDimensionsData(scene, dimensionBatches, cameraView, roomSemantics, currentRenderWindow.SceneViewer.VisibleNodePredicate);
            GetNameDimensionsData(sceneData.Project, scene, dimensionBatches, nameSemantics);
            // The 2D layer was already cleared, so returning here leaves the overlay empty.
            if (dimensionBatches.Count == 0)
                return;

            DimensionsHelper dimensionsHelper = new(currentRenderWindow);
            dimensionsHelper.DimensionBatches.Add(dimensionBatches);
            List<ISceneNode<Vector3>> sceneNodes = new();
            List<IGeometryNode> openingNodes = new();
            // Dimensions are placed against the host's Scene together with every enabled opening
            // geometry node.
            sceneNodes.Add(Scene);
            Opening.Helper.FindEnabledOpeningGeometryNodes(Scene, openingNodes);
            sceneNodes.AddRange(openingNodes);
            dimensionsHelper.SetSceneNodes(sceneNodes);
            dimensionsHelper.DeployDimensions();

            //Zoom with 2D scene, only if no AUX
            if (boundingBoxAux is null && inverseRatioUndefined)
            {
                // The 2D layer now holds the deployed dimensions, so this box covers them as well.
                // After the FitSmallest zoom they are deployed again to match the new camera.
                if (SceneBoundingBoxIncluding2D is LorsaRa.Math.LinearAlgebra.Geometry.D3.BoundingBox bbox)
                {
                    currentRenderWindow.SceneViewer.Zoom(bbox, SizeModes3D.FitSmallest, ratio);
                    dimensionsHelper.DeployDimensions();
                }
            }
        }

        /// <summary>
        /// By default the zoom box is the viewer's 3D scene box, with no detail box. An override
        /// can return a detail box, which turns off the final 2D-inclusive zoom.
        /// </summary>
        protected virtual void GetBoundingBoxToZoom(out IBoundingBox<Vector3> sceneBoundingBox, out IBoundingBox<Vector3> detailBoundingBox)
        {
            sceneBoundingBox = CurrentRenderWindow?.SceneViewer.SceneBoundingBox;
            detailBoundingBox = null;
        }

        protected override void DoOnSceneChanged(ISceneNode<Vector3> oldNode, ISceneNode<Vector3> newNode)
        {
            base.DoOnSceneChanged(oldNode, newNode);

            BuildingDesign.Helper.EnsureRenderingOffset(Scene, CurrentRenderWindow?.SceneViewer);
        }

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            // With no current window the new padding is stored but not applied here.
            if (propertyName == nameof(SceneViewerPadding))
            {
                RenderWindow<Vector3> renderWindow = CurrentRenderWindow;
                if (renderWindow is not null)
                    renderWindow.SceneViewer.Padding = SceneViewerPadding;
            }
        }

        /// <summary>
        /// Produces up to two batches: measured dimensions for building geometry and walls, and
        /// position dimensions. For "BuildingGeometry" on an area, it uses the visible, enabled
        /// geometry children plus the area's surfaces. For "Wall", it takes floor geometry from
        /// every Building → Level → Room path of an area, or from the room itself.
        /// </summary>
        private static void GetDimensionsData(ISceneNode<Vector3> scene, List<DimensionDataBatch<Vector3>> dimensionBatches, MatrixD3 cameraView, IList<string> dimensionSemantics, System.Predicate<ISceneNode<Vector3>> nodePredicate)
        {
            if (TypeHelper.IsNull(scene))
                return;

            //Dimensions
            List<IDimensionData<Vector3>> dimensionData = new();
            // Stays false unless "Wall" is requested. When it is, the value stays true only while
            // every floor geometry visited is convex, and it is also true if no floor is found.
            bool isOrthogonalBuilding = false;
            if (dimensionSemantics is not null)
            {
                if (dimensionSemantics.Contains("BuildingGeometry") && Project.Helper.IsArea(scene))
                {
                    IEnumerable<ISceneNode<Vector3>> semanticChildren = Project.Helper.FindSemanticChildren(scene, "BuildingGeometry", false).Where(r => r.IsVisibleInStructure && r.IsEnabledInStructure);
                    foreach (IGeometryNode<Vector3> node in semanticChildren.OfType<IGeometryNode<Vector3>>())
                        Helper.GetDimensionsData(node, node.Parent, dimensionData, true);

                    GetDimensionsDataFromArea(scene, dimensionData);
                }

                if (dimensionSemantics.Contains("Wall"))
                {
                    if (Project.Helper.IsArea(scene))
                    {
                        IEnumerable<Room.Room> rooms = Project.Helper.FindDirectSemanticChildren(scene, "Building")
                                                                     .SelectMany(b => Project.Helper.FindDirectSemanticChildren(b, "Level"))
                                                                     .SelectMany(f => Project.Helper.FindDirectSemanticChildren(f, "Room"))
                                                                     .OfType<Room.Room>();

                        isOrthogonalBuilding = true;
                        foreach (Room.Room room in rooms.Where(r => r.IsVisible && r.IsEnabledInStructure))
                            foreach (IGeometryNode<Vector3> node in Project.Helper.FindSemanticPath(room, "Floor", false).OfType<IGeometryNode<Vector3>>())
                            {
                                isOrthogonalBuilding &= node.Geometry.IsConvex();
                                Helper.GetDimensionsData(node, room, dimensionData, true);
                            }

                        GetDimensionsDataFromArea(scene, dimensionData);
                    }
                    else if (Project.Helper.IsRoom(scene))
                    {
                        isOrthogonalBuilding = true;
                        foreach (IGeometryNode<Vector3> node in Project.Helper.FindSemanticPath(scene, "Floor", false).OfType<IGeometryNode<Vector3>>())
                        {
                            isOrthogonalBuilding &= node.Geometry.IsConvex();
                            Helper.GetDimensionsData(node, scene, dimensionData, true);
                        }
                    }
                }
            }

            if (dimensionData.Count > 0)
                dimensionBatches.Add(Helper.CreateDimensionBatch(dimensionData.ToArray(), isOrthogonalBuilding, DimensionEnd.DistanceDependent));

            //Position dimensions
            dimensionData = new List<IDimensionData<Vector3>>();
            // Position dimensions are gathered even when dimensionSemantics is null, filtered by
            // the viewer's visibility predicate.
            Helper.AddPositionDimensions1(scene, scene, dimensionSemantics, scene.GlobalTransformation, cameraView, dimensionData, nodePredicate);
            if (dimensionData.Count > 0)
                dimensionBatches.Add(Helper.CreatePositionsDimensionBatch(dimensionData.ToArray()));
        }

        /// <summary>
        /// For each semantic, the set is refilled with the matching path nodes, and hidden or
        /// disabled nodes are skipped. Everything found goes into one batch built in the
        /// position-dimension format.
        /// </summary>
        private static void GetNameDimensionsData(Project.Project project, ISceneNode<Vector3> scene, List<DimensionDataBatch<Vector3>> dimensionBatches, IList<string> dimensionSemantics)
        {
            if (TypeHelper.IsNull(scene) || dimensionSemantics.IsNullOrEmpty())
                return;

            //Name dimensions
            HashSet<ISceneNode<Vector3>> paths = new();
            List<IDimensionData<Vector3>> dimensionData = new();
            foreach (string semantic in dimensionSemantics)
            {
                paths.Clear();
                Project.Helper.FindSemanticPath(scene, semantic, paths, false);
                foreach (ISceneNode<Vector3> child in paths)
                {
                    if (!child.IsEnabledInStructure || !child.IsVisibleInStructure())
                        continue;

                    Helper.GetNameDimensionsData(project, child, dimensionData);
                }
            }

            if (dimensionData.Count > 0)
                dimensionBatches.Add(Helper.CreatePositionsDimensionBatch(dimensionData.ToArray()));
        }

        /// <summary>
        /// Adds dimensions for each of the area's surface nodes, measured relative to the area.
        /// </summary>
        private static void GetDimensionsDataFromArea(ISceneNode<Vector3> area, List<IDimensionData<Vector3>> dimensionData)
        {
            foreach (IGeometryNode<Vector3> node in Project.Helper.AreaSurfaces(area))
            {
                Helper.GetDimensionsData(node, area, dimensionData, true);
            }
        }
    }
}
