/*
 * Outlines the insolation intervals of room insolation groups as gray segments radiating from each
 * enabled and visible child's origin. CreateInsolationMesh reads the date, GPS coordinates and
 * angle to north from the current project. It computes the sun direction at each interval's start
 * and end angle, converts it to the group's local frame and puts the endpoints at the start and
 * end intersection distances. GetGeometryAndMaterial returns that polyline mesh with the material
 * built in the constructor and that material's mesh parameters.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using BuildingDesign.Geolocation;
using BuildingDesign.Insolation;
using BuildingDesign.Insolation.EvaluatedPoints.ObservedValues;
using BuildingDesign.Mimetra.EvaluatedPointsGroups;
using SharpDX.Direct3D9;
using System;
using System.Collections.Generic;
using VertexDeclaration = LorsaRa.Modelling.Scene.Viewers.VertexDeclaration;

namespace BuildingDesign.Mimetra.Viewers.D3D9
{
    public class InsolationIntervalWireViewer : ThinWireWithoutDashGeometryViewer
    {
        private class InsolationMesh : Mesh<Vector3>
        {
            public InsolationMesh(IMaterial<Vector3> material, ISceneNodeView<Vector3> sceneNodeView, GeometryViewer<Vector3> viewer, VertexDeclaration vertexDeclaration)
                : base(material, sceneNodeView, viewer, vertexDeclaration) { }
        }

        /// <summary>
        /// Gray curve material created once from application settings; its MeshParameters are also
        /// what GetGeometryAndMaterial reports.
        /// </summary>
        private CurveMaterial<Vector3> _material;

        public InsolationIntervalWireViewer(string effectPath, int sortOrder)
            : base(effectPath, sortOrder, false)
        {
            _material = Project.Helper.CreateCurveMaterialFromApplicationSettings(Colors.Gray, 1, true, null, 1);
        }

        public override bool IsCompatible(ISceneNodeView<Vector3> sceneNodeView)
        {
            // Same filter as InsolationIntervalFillViewer, so both draw the same groups.
            return sceneNodeView.SceneNode is RoomInsolationGroup;
        }

        protected override void GetGeometryAndMaterial(ISceneNodeView<Vector3> view, out IGeometry geometry, out IMaterial<Vector3> material, out IMeshParameters<Vector3> meshParameters)
        {
            geometry = CreateInsolationMesh(view.SceneNode);
            material = _material;
            meshParameters = _material.MeshParameters;
        }

        /// <summary>
        /// Static, as it uses no viewer state; unlike the fill viewer it samples no angles between
        /// start and end, so each interval yields two rays rather than a fan.
        /// </summary>
        private static PolylineMesh CreateInsolationMesh(ISceneNode<Vector3> group)
        {
            List<Vector3> points = new List<Vector3>();
            List<IndexPolyline> indexes = new List<IndexPolyline>();
            Project.Project project = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.GetCurrentProject() as Project.Project;
            DateTime dt = project.Value<DateTime>(BuildingDesign.Insolation.Helper.InsolationDateProperty);
            GPSCoordinates coordinates = project.Value<GPSCoordinates>(BuildingDesign.Insolation.Helper.GPSCoordinatesProperty);
            double c = project.Value<double>(BuildingDesign.Insolation.Helper.AngleToNorthProperty);
            // The inverse global transformation takes sun directions into the group's local frame.
            MatrixD3 toLocalTransformation = group.GlobalTransformation.ToMatrixD3().Inverse;
            foreach (ISceneNode<Vector3> sceneNode in group.Children)
            {
                if (!sceneNode.IsEnabledInStructure || !sceneNode.IsVisibleInStructure())
                    continue;
                InsolationInterval? interval = sceneNode.Value<InsolationInterval>(InsolationBase.InsolationProperty);
                if (interval == null)
                    continue;
                // Read two at a time per interval as d0 and d1; fewer than two entries per
                // interval makes the list indexer throw.
                List<double>? distances = sceneNode.Value<List<double>>(InsolationBase.IntersectionDistancesProperty);
                if (distances == null)
                    continue;

                // Index of this child's first point; every segment of the child starts there.
                int startIndex = points.Count;
                int i = 0;
                foreach (InsolationInterval.Interval intervalValue in interval.Intervals)
                {
                    double d0 = distances[i++], d1 = distances[i++];

                    // The origin is added again for each interval, so one interval adds three
                    // points: the origin, the start-angle endpoint and the end-angle endpoint.
                    Vector3 initialPoint = Vector3.Zero;
                    sceneNode.Transformation?.TransformPoint(ref initialPoint);
                    points.Add(initialPoint);

                    double startAngle = intervalValue.Start, endAngle = intervalValue.End;
                    Vector3 d;
                    double angle = startAngle;
                    Helper.GetToSunDirection(coordinates, dt.Day, dt.Month, angle, c, 0, out d);
                    toLocalTransformation.TransformVector(ref d);
                    // The start ray ends at distance d0 along the start-angle direction; the end
                    // ray below uses d1.
                    points.Add(initialPoint + d * d0);
                    angle = endAngle;
                    Helper.GetToSunDirection(coordinates, dt.Day, dt.Month, angle, c, 0, out d);
                    toLocalTransformation.TransformVector(ref d);
                    points.Add(initialPoint + d * d1);
                }

                // Links the child's first point to each later one. Example: two intervals add six
                // points at s to s+5, giving segments (s,s+1) through (s,s+5), where (s,s+3) joins
                // two copies of the origin.
                for (int j = startIndex + 1; j < points.Count; j++)
                    indexes.Add(new IndexPolyline(startIndex, j));
            }

            // Points of all children share one list, and the indexes refer into it by absolute
            // position.
            return new PolylineMesh(points, indexes);
        }
    }
}
