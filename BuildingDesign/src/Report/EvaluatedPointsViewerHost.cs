/*
 * Hosts a report scene viewer that shows a single evaluated-points group. It hides every other
 * group and their points, and draws the curves of luminaires switched off in the group's
 * computation mode in light gray. It narrows the zoom to that group according to the item's
 * surface view mode. The visibility predicate and the material allocators read PointsGroup each
 * time they run, so assigning a new group later changes what they show without setting them up
 * again. Rendering needs both a scene and a group.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D2;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Views;
using BuildingDesign.Computations;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using BuildingDesign.Project.ViewMode;
using BuildingDesign.Report;
using BuildingDesign.Room;
using System;

namespace BuildingDesign.Report
{
    public class EvaluatedPointsViewerHost : ReportSceneViewerHostBase
    {
        private IEvaluatedPointsGroup _pointsGroup;

        public IEvaluatedPointsGroup PointsGroup
        {
            get { return _pointsGroup; }
            set { SetValue("PointsGroup", _pointsGroup != value, value, ref _pointsGroup, false); }
        }

        public override bool HasRenderingData
        {
            get
            {
                return !TypeHelper.IsNull(Scene) && !TypeHelper.IsNull(PointsGroup);
            }
        }

        protected override void DoAddRenderWindow(RenderWindow<Vector3> renderWindow)
        {
            #region Styling (materials)

            base.DoAddRenderWindow(renderWindow);
            if (renderWindow != null)
            {
                ReportViewMode reportViewMode = renderWindow.SceneViewer.SceneViewMode as ReportViewMode;
                // Both luminaire and luminescent geometry take their curve material from
                // CreateCurveMaterial, so a disabled luminaire's curves are grayed whichever of
                // the two semantics they carry.
                reportViewMode.CurveMaterialAllocators["LuminaireGeometry"] = CreateCurveMaterial;
                reportViewMode.CurveMaterialAllocators["LuminescentGeometry"] = CreateCurveMaterial;

                // Only the current group and points whose parent is that group pass; nodes with
                // any other semantic are always visible. With PointsGroup null, no
                // evaluated-points group node is shown.
                renderWindow.SceneViewer.VisibleNodePredicate = (ISceneNode<Vector3> sceneNode) =>
                    {
                        string semantic = BuildingDesign.Project.Helper.Semantic(sceneNode);

                        if(semantic == "EvaluatedPointsGroup")
                            return sceneNode == PointsGroup;
                        if(semantic == "EvaluatedPoint")
                            return sceneNode.Parent == PointsGroup;

                        return true;
                    };

                renderWindow.SceneViewer2D.Camera = new LorsaRa.Modelling.Scene.Nodes.D2.CameraNode(0.5);
            }

            #endregion
        }

        protected override void GetBoundingBoxToZoom(out IBoundingBox<Vector3> sceneBoundingBox, out IBoundingBox<Vector3> detailBoundingBox)
        {
            // Starts from the base boxes and only ever replaces the detail box, so DontView and
            // ViewAll leave the base result untouched.
            base.GetBoundingBoxToZoom(out sceneBoundingBox, out detailBoundingBox);

            if (Item == null)
                return;

            SurfaceNodeViewModes surfaceNodeViewMode = Item.Value<SurfaceNodeViewModes>(Helper.SurfaceNodeViewModeProperty);
            if (surfaceNodeViewMode == SurfaceNodeViewModes.DontView)
                return;

            bool shouldZoomToGroup = false;
            if (surfaceNodeViewMode == SurfaceNodeViewModes.ViewGroup)
            {
                shouldZoomToGroup = true;
            }
            else if (surfaceNodeViewMode == SurfaceNodeViewModes.Auto)
            {
                // In Auto mode, whether to zoom is decided from the grid and room; a group that
                // is not a grid passes null. ViewAll keeps the base boxes, showing the whole scene.
                shouldZoomToGroup = EvaluatedPointsGroupViewerContainer.ShouldZoomToGroup(PointsGroup as GridNodeOnSurfaceFactory, Scene as Room.Room);
            }
            if (shouldZoomToGroup)
            {
                // When zooming is requested but PointsGroup is null, the detail box ends up null.
                IBoundingBox<Vector3> boundingBox = PointsGroup?.GlobalBoundingBox;
                if (boundingBox != null && PointsGroup is GridNodeOnSurfaceFactory)
                {
                    GridNodeOnSurfaceFactory gridGenerator = PointsGroup as GridNodeOnSurfaceFactory;
                    boundingBox = boundingBox.CloneOrDefault();
                    // Grows by the larger padding so that both padded sides fit, e.g. LeftPadding
                    // 0.5 and FrontPadding 1.2 grow the box by 1.2.
                    double paddingGrow = Math.Max(gridGenerator.LeftPadding, gridGenerator.FrontPadding);
                    boundingBox.Grow(paddingGrow);
                }

                detailBoundingBox = boundingBox;
            }
        }

        /// <summary>
        /// Looks up the enclosing Luminaire node of the viewed curve and returns a light gray
        /// material only when that luminaire is disabled; otherwise it returns null.
        /// </summary>
        CurveMaterial<Vector3> CreateCurveMaterial(ISceneNodeView<Vector3> sceneNodeView, SurfaceMaterial<Vector3> surfaceMaterial)
        {
            ISceneNode<Vector3> luminaire = sceneNodeView.SceneNode.FindSemanticParent("Luminaire");

            if (IsLuminaireDisabledInCurrentComputationMode(luminaire))
            {
                return BuildingDesign.Project.Helper.CreateCurveMaterialFromApplicationSettings(
                    LorsaRa.Common.Colors.Colors.LightGray, 1, true, null, 0.5);
            }

            return null;
        }

        /// <summary>
        /// A value set on the luminaire itself takes precedence; only when it has none is the
        /// enclosing LuminaireGroup's value read. A value of 0 counts as disabled, e.g. a luminaire
        /// with no value of its own inside a group set to 0 is disabled.
        /// </summary>
        bool IsLuminaireDisabledInCurrentComputationMode(ISceneNode<Vector3> sceneNode)
        {
            if (PointsGroup == null || sceneNode == null)
                return false;

            Mode computationMode = BuildingDesign.Computations.Helper.ComputationMode(PointsGroup);
            if (computationMode.HasValue(sceneNode))
            {
                if (computationMode.GetValue(sceneNode, true) == 0)
                    return true;
            }
            else
            {
                ISceneNode<Vector3> luminaireGroup = sceneNode.FindSemanticParent("LuminaireGroup");
                if (computationMode.GetValue(luminaireGroup, true) == 0)
                    return true;
            }
            return false;
        }
    }
}
