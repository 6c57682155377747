/*
 * For each enabled point of an illumination-camera group, draws a small ellipse and a short line,
 * both oriented by the direction from the point to the camera position. All shapes go into one
 * polyline mesh drawn with a curve material. The geometry is built lazily in DoUpdateViews. It is
 * discarded when the observed value, its camera-normal flag, the camera position or the children
 * change, and a view update is then queued so that it gets rebuilt.
 */
using System.ComponentModel;
using LorsaRa.Common;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using Ellipse = LorsaRa.Math.LinearAlgebra.Geometry.D3.Ellipse;

namespace BuildingDesign.Velnora.Views.D3D9
{
    public class EvaluationPointCameraNormalView : GeometryNodeView<Vector3>
    {
        public EvaluationPointCameraNormalView(
            IEvaluatedPointsGroup group,
            ISceneNodeViewer<Vector3> viewer,
            ISceneViewer<Vector3> sceneViewer)
        : base(group, null, Project.Helper.CreateCurveMaterial(), viewer, sceneViewer)
        {
        }

        protected override void DoUpdateViews()
        {
            // Null means never built or invalidated; it stays null when CreateGeometry returns
            // null, so every later update tries again.
            if (Geometry == null)
                Geometry = CreateGeometry();
            base.DoUpdateViews();
        }

        protected override bool DoOnSceneNodePropertyChanged(object sender, PropertyChangedEventArgs e, string singlePropertyName)
        {
            if (base.DoOnSceneNodePropertyChanged(sender, e, singlePropertyName))
                return true;
            // Each branch drops the geometry and queues an update; InvalidateGeometry itself only
            // forces a redraw, so this queueing is what triggers the rebuild.
            if (singlePropertyName == nameof(IEvaluatedPointsGroup.ObservedValue))
            {
                this.InvalidateGeometry();
                SceneViewer.EnqueViewUpdate(this);
                return true;
            }
            // Nested path for the material's camera-normal flag, the same flag the viewer's
            // IsCompatible tests.
            if (e.PropertyName == $"{nameof(IEvaluatedPointsGroup.ObservedValue)}.{nameof(IEvaluatedPointValue.Material)}.{nameof(BuildingDesign.Velnora.Helper.ViewEvaluationPointCameraNormal)}")
            {
                this.InvalidateGeometry();
                SceneViewer.EnqueViewUpdate(this);
                return true;
            }
            if (e.PropertyName == $"{nameof(IEvaluatedPointsGroup.ObservedValue)}.{nameof(IlluminationCamera.CameraPosition)}")
            {
                this.InvalidateGeometry();
                SceneViewer.EnqueViewUpdate(this);
                return true;
            }
            // Any Children-prefixed path counts, since the points drawn come from the group.
            if (e.PropertyName.StartsWith(nameof(IEvaluatedPointsGroup.Children)))
            {
                this.InvalidateGeometry();
                SceneViewer.EnqueViewUpdate(this);
                return true;
            }
            return false;
        }

        private void InvalidateGeometry()
        {
            // A disabled view just drops its mesh; the forced redraw matters only when it is on
            // screen.
            Geometry = null;
            if (IsEnabled)
                SceneViewer.ForceRedraw();
        }

        private IGeometry<Vector3> CreateGeometry()
        {
            IEvaluatedPointsGroup group = SceneNode as IEvaluatedPointsGroup;
            if (group.ObservedValue == null || group.ObservedValue.Material == null)
                return null;
            IlluminationCamera illuminationCamera = group.ObservedValue as IlluminationCamera;
            if (TypeHelper.IsNull(illuminationCamera))
                return null;
            ITransformation<Vector3, double> rotation = null;
            CurveMeshParameters<Vector3> meshParameters = new(new UniformParametricCurveMesher(0.05), new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position), 100);
            PolylineMesh polylineMesh = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreatePolylineMesh(meshParameters);
            // Symbol size follows the grid, using the smaller of DepthStep and WidthStep, or 1 for
            // other groups. For example, with DepthStep 0.5 and WidthStep 0.8, step is 0.5, the
            // ellipse gets 0.0625 and the line is 0.25 long.
            double step = 1;
            if (group is GridEvaluatedPointsGroupInRoom)
            {
                GridEvaluatedPointsGroupInRoom roomGrid = group as GridEvaluatedPointsGroupInRoom;
                step = roomGrid.DepthStep < roomGrid.WidthStep ? roomGrid.DepthStep : roomGrid.WidthStep;
            }
            foreach (EvaluatedPoint point in group.EvaluatedPoints)
            {
                if (point.IsEnabled)
                {
                    // The origin pushed through the point's transformation gives its position;
                    // without a transformation the point sits at the origin.
                    Vector3 position = Vector3.Zero;
                    if (point.Transformation != null)
                        point.Transformation.TransformPoint(ref position);
                    // Rebuilt per point from the unit vector toward the camera, so each symbol
                    // gets its own direction.
                    rotation = MatrixD3.RotationFromE2((illuminationCamera.CameraPosition - position).Normalized);
                    Ellipse ellipse = new(step * 0.125);
                    ellipse.Transform(MatrixD3.Rotation(Vector3.E1, Constants.PiHalf));
                    Line verticalLine = new(Vector3.Zero, Vector3.E2 * (step * 0.5));
                    // Shapes are made at the origin and rotated there, then moved by the point's
                    // transformation; swapping these steps would swing them around the world
                    // origin.
                    if (rotation != null)
                    {
                        ellipse.Transform(rotation);
                        verticalLine.Transform(rotation);
                    }
                    if (point.Transformation != null)
                    {
                        ellipse.Transform(point.Transformation);
                        verticalLine.Transform(point.Transformation);
                    }
                    // All points append to one shared mesh, so a group with no enabled points
                    // returns an empty mesh rather than null.
                    ellipse.Mesh(polylineMesh, meshParameters);
                    verticalLine.Mesh(polylineMesh, meshParameters);
                }
            }
            return polylineMesh;
        }
    }
}
