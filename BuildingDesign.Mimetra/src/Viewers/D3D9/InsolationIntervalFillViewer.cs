/*
 * Draws, for each room insolation group, fans of triangles that show the sun's sweep over each
 * insolation interval of every enabled and visible child. CreateInsolationMesh reads the
 * insolation date, GPS coordinates and angle to north from the current project. It turns sampled
 * sun directions into the group's local frame and places each sample at an interpolated
 * intersection distance from the child's origin. GetGeometryAndMaterial hands that mesh and the
 * shared mesh parameters to the base viewer, and UpdateParametersBlock supplies the world matrix.
 * SetData and UnsetData bracket drawing by turning face culling off and then setting it to
 * clockwise.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using BuildingDesign.Geolocation;
using BuildingDesign.Insolation;
using BuildingDesign.Insolation.EvaluatedPoints.ObservedValues;
using BuildingDesign.Mimetra.EvaluatedPointsGroups;
using SharpDX.Direct3D9;
using SharpDX.Mathematics.Interop;
using System;
using System.Collections.Generic;
using VertexDeclaration = LorsaRa.Modelling.Scene.Viewers.VertexDeclaration;

namespace BuildingDesign.Mimetra.Viewers.D3D9
{
    public class InsolationIntervalFillViewer : ColorWithoutLightingGeometryViewer
    {
        private class InsolationMesh : Mesh<Vector3>
        {
            public InsolationMesh(IMaterial<Vector3> material, ISceneNodeView<Vector3> sceneNodeView, GeometryViewer<Vector3> viewer, VertexDeclaration vertexDeclaration)
                : base(material, sceneNodeView, viewer, vertexDeclaration) { }
        }

        /// <summary>
        /// Built once in the constructor and reused for every mesh; CreateInsolationMesh also
        /// passes it to CreateTriangleMesh, so the mesh it builds carries the channels declared
        /// here.
        /// </summary>
        private SurfaceMeshParameters<Vector3> _meshParameters;

        public InsolationIntervalFillViewer(string effectPath, int sortOrder)
            : base(effectPath, sortOrder, true, new VertexDeclaration(new IVertexElement[] { LorsaRa.Modelling.Sharpdx.Helper.PositionsElement, LorsaRa.Modelling.Sharpdx.Helper.ColorsElement }))
        {
            // The second channel set adds Color to Position, matching the colour element in the
            // vertex declaration given to the base constructor and the "Colors" point channel
            // written in CreateInsolationMesh.
            _meshParameters = new SurfaceMeshParameters<Vector3>(new LorsaRa.Math.LinearAlgebra.Geometry.D3.UniformParametricCurveMesher(1), new LorsaRa.Math.LinearAlgebra.Geometry.D3.UniformParametricSurfaceMesher(1, true),
                new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position), new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position, CommonChannelsD3.Color), 100);
        }

        /// <summary>
        /// Only RoomInsolationGroup nodes are drawn; their children supply the intervals and
        /// distances.
        /// </summary>
        public override bool IsCompatible(ISceneNodeView<Vector3> sceneNodeView)
        {
            return sceneNodeView.SceneNode is RoomInsolationGroup;
        }

        public override void UpdateParametersBlock(Mesh<Vector3> mesh, Effect effect)
        {
            effect.SetValue(LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.WorldHandle, GetTransformation(mesh));
        }

        public override void SetData(SharpDX.Direct3D9.Device device, Effect effect, SceneViewer<Vector3> sceneViewer, int pass)
        {
            base.SetData(device, effect, sceneViewer, pass);

            // Culling is turned off so triangles show from both sides whatever their winding.
            device.SetRenderState(RenderState.CullMode, Cull.None);
        }

        public override void UnsetData(SharpDX.Direct3D9.Device device, Effect effect, SceneViewer<Vector3> sceneViewer)
        {
            base.UnsetData(device, effect, sceneViewer);

            // Resets culling to clockwise after drawing, so later drawing does not inherit the
            // Cull.None set in SetData.
            device.SetRenderState(RenderState.CullMode, Cull.Clockwise);
        }

        protected override void GetGeometryAndMaterial(ISceneNodeView<Vector3> view, out IGeometry geometry, out LorsaRa.Modelling.Scene.Materials.IMaterial<Vector3> material, out IMeshParameters<Vector3> meshParameters)
        {
            geometry = CreateInsolationMesh(view.SceneNode);
            // No material is returned; appearance comes from the per-vertex colours.
            material = null;
            meshParameters = _meshParameters;
        }

        private TriangleMesh CreateInsolationMesh(ISceneNode<Vector3> group)
        {
            // Angular step between samples, in the units of Interval.Start and End; the last step
            // is clamped so the end angle is sampled. Example: Start 0, End 4000 gives samples at
            // 0, 1500, 3000 and 4000, hence four points and three triangles.
            double stepSize = 1500;

            List<ColorScRGB> sunColors = new List<ColorScRGB>(), triangleColors = new List<ColorScRGB>();
            List<Vector3> trianglePoints = new List<Vector3>(), points = new List<Vector3>();
            List<IndexTriangle> indexes = new List<IndexTriangle>();
            Project.Project project = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.GetCurrentProject() as Project.Project;
            DateTime dt = project.Value<DateTime>(BuildingDesign.Insolation.Helper.InsolationDateProperty);
            GPSCoordinates coordinates = project.Value<GPSCoordinates>(BuildingDesign.Insolation.Helper.GPSCoordinatesProperty);
            double c = project.Value<double>(BuildingDesign.Insolation.Helper.AngleToNorthProperty);
            // The inverse of the group's global transformation maps sun directions into the
            // group's own coordinates, where the mesh is built.
            MatrixD3 toLocalTransformation = group.GlobalTransformation.ToMatrixD3().Inverse;
            foreach (ISceneNode<Vector3> sceneNode in group.Children)
            {
                if (!sceneNode.IsEnabledInStructure || !sceneNode.IsVisibleInStructure())
                    continue;
                InsolationInterval? interval = sceneNode.Value<InsolationInterval>(InsolationBase.InsolationProperty);
                if (interval == null)
                    continue;
                // Holds a start and end distance per interval, read in order as d0 and d1; it must
                // have at least twice as many entries as there are intervals.
                List<double>? distances = sceneNode.Value<List<double>>(InsolationBase.IntersectionDistancesProperty);
                if (distances == null)
                    continue;

                Vector3 start = Vector3.Zero;
                // The fan's apex is the child's origin; a child without a transformation uses the
                // group origin.
                sceneNode.Transformation?.TransformPoint(ref start);
                points.Clear();
                sunColors.Clear();
                int i = 0;
                foreach (InsolationInterval.Interval intervalValue in interval.Intervals)
                {
                    double d0 = distances[i++], d1 = distances[i++];

                    Vector3 direction;
                    double startAngle = intervalValue.Start, endAngle = intervalValue.End;
                    double angle = startAngle;
                    double angleRange = endAngle - startAngle;
                    double distanceRange = d1 - d0;
                    // A Start greater than End skips this loop, so that interval adds no
                    // triangles.
                    while (angle <= endAngle) // step by step
                    {
                        Helper.GetToSunDirection(coordinates, dt.Day, dt.Month, angle, c, 0, out direction);
                        // Distance is interpolated linearly by angle: with d0 10, d1 20, Start 0
                        // and End 4000, the sample at 1500 lies 13.75 from the apex.
                        double distance = d0 + distanceRange * (angle - startAngle) / angleRange;
                        toLocalTransformation.TransformVector(ref direction);
                        points.Add(start + direction * distance);
                        // The colour is derived from the X2 component of the local-space
                        // direction.
                        ColorScRGB sunColor = BuildingDesign.Insolation.Helper.GetSunColor(direction.X2);
                        sunColors.Add(sunColor);

                        // Stops once the end angle is sampled; without this check the clamp below
                        // would hold angle at End and the loop would never finish.
                        if (angle == endAngle) break;
                        angle += stepSize;
                        if (angle > endAngle)
                            angle = endAngle;
                    }

                    // Each consecutive sample pair forms one triangle with the apex; all three
                    // vertices take the later sample's colour, so sunColors[0] is never used and
                    // each triangle is one colour.
                    for (int j = 1; j < points.Count; j++)
                    {
                        triangleColors.Add(sunColors[j]);
                        triangleColors.Add(sunColors[j]);
                        triangleColors.Add(sunColors[j]);

                        trianglePoints.Add(start);

                        trianglePoints.Add(points[j]);
                        trianglePoints.Add(points[j - 1]);
                    }
                    // Clearing here keeps the fans of different intervals from being joined.
                    points.Clear();
                    sunColors.Clear();
                }
            }

            // Vertices are not shared: each triangle owns three consecutive points, so its indices
            // are i, i+1, i+2 and its colour stays separate from its neighbours.
            for (int i = 0; i < trianglePoints.Count; i += 3)
                indexes.Add(new IndexTriangle(i, i + 1, i + 2));

            TriangleMesh mesh = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreateTriangleMesh(_meshParameters, 0, 0);
            // Colours, points and triangles were appended in matching order, so colour k belongs
            // to point k.
            mesh.PointsChannelData<ColorScRGB>("Colors").Add(triangleColors);
            mesh.Points.Add(trianglePoints);
            mesh.ChildrenIndexes.Add(indexes);

            return mesh;
        }
    }
}
