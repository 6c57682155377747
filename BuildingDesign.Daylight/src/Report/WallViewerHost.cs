/*
 * Builds the report view of a wall. UpdateOverlay clears the 2D overlay, zooms the 3D viewer to
 * the scene and lays dimension lines over the wall and its openings. GetDimensionsData gathers two
 * dimension batches by walking the wall's direct "Opening" children through the two
 * GetOpeningsDimensionsData overloads. A DimensionsHelper then places those batches. In landscape
 * layout the viewer is zoomed a second time and the dimensions are placed again, and the viewer
 * padding read before placement is assigned back at the end.
 */
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Modelling.Dimensions;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using BuildingDesign.Project;
using BuildingDesign.Report;

namespace BuildingDesign.Daylight.Report
{
	public class WallViewerHost : ReportSceneViewerHostBase
	{
		protected override void UpdateOverlay(RenderWindow<Vector3> currentRenderWindow, ISceneNode<Vector3> sceneNode, Item item)
		{
            if (currentRenderWindow == null || sceneNode is not IGeometryNode<Vector3> wallNode)  return;

            var availableSize = currentRenderWindow.Host.Size;
            if (!availableSize.HasArea) return;

            // A NaN inverse ratio means landscape, which fits the scene by width; any other value
            // fits it by height.
            var isLandscapeOrientation = double.IsNaN(item.Value<double>(BuildingDesign.Report.Helper.InverseRatioProperty));
            currentRenderWindow.SceneViewer2D.SceneManager.Scene.Children.Clear();

            // For example, an 800 by 400 host gives a ratio of 2.0, which both zoom calls receive.
            var aspectRatio = availableSize.Width / availableSize.Height;

            if (isLandscapeOrientation)
            {
                currentRenderWindow.SceneViewer.Zoom(currentRenderWindow.SceneViewer.SceneBoundingBox, SizeModes3D.Width, aspectRatio);
            }
            else
            {
                currentRenderWindow.SceneViewer.Zoom(currentRenderWindow.SceneViewer.SceneBoundingBox, SizeModes3D.Height, aspectRatio);
            }

            var dimensionsData = GetDimensionsData(item.Project, wallNode);
            // If there is no dimension data, the overlay stays cleared after the zoom and nothing
            // more is drawn.
            if (dimensionsData.IsNullOrEmpty()) return;

            var dimensionsHelper = new DimensionsHelper(currentRenderWindow);
            dimensionsHelper.DimensionBatches.Add(dimensionsData);
            dimensionsHelper.SetSceneNodes(wallNode.AllChildren().Where(n => n.Semantic() == "Opening"));
            var sceneViewer = currentRenderWindow.SceneViewer;
            // Padding is read before the dimensions are placed and assigned back at the end, so
            // whatever value placement leaves on the viewer is replaced.
            var padding = sceneViewer.Padding;
            dimensionsHelper.DeployDimensions();

            // Landscape only: the viewer is zoomed again to the box that also covers the 2D
            // content, and the dimensions are placed again at that zoom.
            if (isLandscapeOrientation &&
                SceneBoundingBoxIncluding2D is BoundingBox boundingBox)
            {
                
                currentRenderWindow.SceneViewer.Zoom(boundingBox, SizeModes3D.Width, aspectRatio);
                dimensionsHelper.DeployDimensions();
            }
            sceneViewer.Padding = padding;
        }

        /// <summary>
        /// The first batch holds opening geometry dimensions. The second holds opening name
        /// dimensions followed by the wall's own dimensions against its parent, with the end set to
        /// Start. The helper's lists are passed in swapped order to match its parameters.
        /// </summary>
        private static IList<DimensionDataBatch<Vector3>> GetDimensionsData(Project.Project project, IGeometryNode<Vector3> wallNode)
        {
            var dimensionsDataBatches = new List<DimensionDataBatch<Vector3>>();
            var dimensionDataList1 = new List<IDimensionData<Vector3>>();
            var dimensionDataList2 = new List<IDimensionData<Vector3>>();
            GetOpeningsDimensionsData(project, wallNode, dimensionDataList2, dimensionDataList1);
            dimensionsDataBatches.Add(BuildingDesign.Report.Helper.CreateDimension1Batch(dimensionDataList2.ToArray()));

            BuildingDesign.Report.Helper.GetDimensionsData(wallNode, wallNode.Parent, dimensionDataList1, true);
            dimensionsDataBatches.Add(BuildingDesign.Report.Helper.CreateDimensionBatch(dimensionDataList1.ToArray(), true, DimensionEnd.Start));
            return dimensionsDataBatches;
        }

        /// <summary>
        /// Disabled or hidden openings are skipped. A geometry opening adds both geometry and name
        /// dimensions. For any other opening, only its first geometry "Opening" child one level
        /// down is measured, and it adds no name dimension.
        /// </summary>
        private static void GetOpeningsDimensionsData(Project.Project project, IGeometryNode<Vector3> wall, List<IDimensionData<Vector3>> dimensionData1, List<IDimensionData<Vector3>> dimensionData2)
        {
            foreach (var child in Project.Helper.FindDirectSemanticChildren(wall, "Opening"))
            {
                if (!child.IsEnabledInStructure || !child.IsVisibleInStructure()) continue;

                if (child is IGeometryNode<Vector3>)
                {
                    GetOpeningsDimensionsData(child as IGeometryNode<Vector3>, dimensionData2);
                    BuildingDesign.Report.Helper.GetNameDimensionsData(project, child, dimensionData1);
                }
                else
                {
                    var geometryNode = Project.Helper.FindDirectSemanticChildren(child, "Opening")
                        .OfType<IGeometryNode<Vector3>>().FirstOrDefault();
                    if (geometryNode != null)
                        GetOpeningsDimensionsData(geometryNode, dimensionData2);
                }
            }
        }

        private static void GetOpeningsDimensionsData(IGeometryNode<Vector3> geometryNode, List<IDimensionData<Vector3>> dimensionData2)
        {
            // Only extruded geometry whose bottom has border corners adds dimensions; any other
            // geometry adds nothing.
            if (geometryNode.Geometry is not ExtrudedGeometryVector extrudedGeometryVector) return;
            if (extrudedGeometryVector.Bottom is not IGeometryWithBorderCorners<Vector3>) return;
            BuildingDesign.Report.Helper.GetDimensionsData(geometryNode, geometryNode.Parent, dimensionData2, true);
        }
	}
}
