/*
 * Draws a marker at each enabled point of an evaluated points group whose observed value is an
 * illumination normal: a small ellipse plus a line segment pointing along the stored normal. The
 * geometry is built lazily on a view update and then kept. While the group has no such value,
 * creation returns null and is tried again on the next update. All ellipses and segments go into
 * one polyline mesh, and for a grid group the smaller grid step sets the size of every marker.
 */
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;

namespace BuildingDesign.Views.D3D9
{
    public class EvaluationPointsGroupNormalView : GeometryNodeView<Vector3>
    {
        /// <summary>
        /// Shared by every instance. It meshes curves with position data only, and the ellipses of
        /// all markers are tessellated with it.
        /// </summary>
        private static CurveMeshParameters<Vector3> _meshParameters;

        static EvaluationPointsGroupNormalView()
        {
            _meshParameters = new CurveMeshParameters<Vector3>(
                new UniformParametricCurveMesher(0.05),
                new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position),
                100);
        }

        //Public methods
        public EvaluationPointsGroupNormalView(IEvaluatedPointsGroup group, ISceneNodeViewer<Vector3> viewer, ISceneViewer<Vector3> sceneViewer)
            : base(group, null, null, viewer, sceneViewer)
        {
            InitMaterial(Project.Helper.CreateCurveMaterial());
        }

        //Protected methods
        protected override void DoUpdateViews()
        {
            // Geometry stays null when CreateGeometry finds nothing to draw, so creation is
            // retried on each update until it succeeds. A mesh that was built is not rebuilt here.
            if (Geometry == null)
            {
                Geometry = CreateGeometry();
            }

            base.DoUpdateViews();
        }

        //Private methods
        private IGeometry<Vector3> CreateGeometry()
        {
            
            IEvaluatedPointsGroup group = SceneNode as IEvaluatedPointsGroup;
            // Without an observed value that has a material, or when the value is not an
            // IlluminationNormal, no marker can be drawn and null is returned.
            if (group.ObservedValue == null || group.ObservedValue.Material == null)
            {
                return null;
            }

            IlluminationNormal value = group.ObservedValue as IlluminationNormal;
            if (value == null)
            {
                return null;
            }

            ITransformation<Vector3, double> vectorTransformation = null;
            // Markers are modelled along E2, so a rotation taking E2 to the stored normal is
            // needed only when the two differ.
            if (value.Normal != Vector3.E2)
            {
                vectorTransformation = MatrixD3.RotationFromE2(value.Normal);
            }

            PolylineMesh ret = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreatePolylineMesh(_meshParameters, 0, 0);

            // Marker size follows the finer grid spacing. With steps 0.8 and 0.6, minStep is 0.6,
            // which gives an ellipse radius of 0.075 and a segment 0.3 long. Groups that are not
            // grids use 1.0.
            double minStep = 1.0;
            if (group is GridEvaluatedPointsGroupInRoom)
            {
                GridEvaluatedPointsGroupInRoom r = group as GridEvaluatedPointsGroupInRoom;
                minStep = r.DepthStep < r.WidthStep ? r.DepthStep : r.WidthStep;
            }

            var ellipse = new Ellipse(minStep * 0.125, GeometryWithBorderModes.NoBorders, null);
            // Applied only to the ellipse, as the first step of its chain. The segment is not
            // rotated by it.
            MatrixD3 r90 = MatrixD3.Rotation(Vector3.E1, MathHelper.PiOver2);

            for (int i = 0; i < group.Children.Count; i++)
            {
                ISceneNode<Vector3> point = group.Children[i];
                if (point.IsEnabled)
                {
                    Vector3 position = Vector3.Zero;
                    
                    Vector3 normal = Vector3.E2 * (minStep * 0.5);

                    // The ellipse chain is r90, then the normal rotation, then the point's own
                    // transformation. Position and segment direction get the same last two steps
                    // through TransformLine, so both end up at the point's placement.
                    ITransformation<Vector3, double> t = r90;

                    if (vectorTransformation != null)
                    {   
                        t = t.Append(vectorTransformation);
                        vectorTransformation.TransformLine(ref position, ref normal);
                    }
                    if (point.Transformation != null)
                    {
                        t = t.Append(point.Transformation);
                        point.Transformation.TransformLine(ref position, ref normal);
                    }

                    ellipse.Transformation = t;
                    ellipse.Mesh(ret, _meshParameters);

                    // Each segment adds two points after the ellipse's own points, plus one
                    // polyline that refers to those two points by index.
                    ret.Points.Add(position);
                    ret.Points.Add(position + normal);
                    ret.ChildrenIndexes.Add(new IndexPolyline(ret.Points.Count - 2, ret.Points.Count - 1));
                }
            }

            return ret;
        }
    }
}
