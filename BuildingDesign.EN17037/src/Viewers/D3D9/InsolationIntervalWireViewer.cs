/*
 * Draws gray thin lines for the sun rays that bound each insolation interval of room insolation
 * groups. For every enabled, visible child with interval insolation and intersection distances,
 * the viewer adds three points per interval: the evaluated point, and the positions along the
 * start-time and end-time sun rays at the stored distances. It then links the child's first stored
 * point to every later point as two-point polylines. The material is created once from application
 * settings and supplies the mesh parameters, and geometry is rebuilt on each request.
 */
using System.Collections.Generic;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using BuildingDesign.Geolocation;
using BuildingDesign.Insolation;
using BuildingDesign.Insolation.EvaluatedPoints.ObservedValues;
using BuildingDesign.Project;
using LorsaRa.Common;
using BuildingDesign.EN17037.EvaluatedPointsGroups;
using LorsaRa.Common.Collections;

namespace BuildingDesign.EN17037.Viewers.D3D9;

/// <summary>
/// Viewer drawing the limiting sun rays of insolation intervals of room insolation groups.
/// </summary>
public class InsolationIntervalWireViewer: ThinWireWithoutDashGeometryViewer
{
    #region Fields

    /// <summary>
    /// Created once in the constructor; its mesh parameters are also handed out with every
    /// geometry.
    /// </summary>
    private readonly CurveMaterial<Vector3> _material;
    /// <summary>
    /// Used only for the country code that selects the minimal horizontal angle.
    /// </summary>
    private Project.Project _project;

    #endregion // Fields

    #region Constructor

    /// <summary>
    /// InsolationIntervalWireViewer constructor
    /// </summary>
    public InsolationIntervalWireViewer(string effectPath, int sortOrder, Project.Project project) : 
        base(effectPath, sortOrder, false)
    {
        _project = project;
        _material = BuildingDesign.Project.Helper.CreateCurveMaterialFromApplicationSettings(Colors.Gray, 1, true, null, 1);
    }

    #endregion // Constructors

    #region Implementation of Interface - IGeometryViewer

    public override bool IsCompatible(ISceneNodeView<Vector3> sceneNodeView)
    {
        return sceneNodeView.SceneNode is RoomInsolationGroup;
    }

    #endregion // Implementation of Interface - IGeometryViewer

    #region Overrides of GeometryViewer
    
    /// <inheritdoc/>
    protected override void GetGeometryAndMaterial(ISceneNodeView<Vector3> view, out IGeometry geometry, out LorsaRa.Modelling.Scene.Materials.IMaterial<Vector3> material, out IMeshParameters<Vector3> meshParameters)
    {
        // Geometry is rebuilt from the current node values each time it is requested.
        geometry = CreateInsolationMesh(view.SceneNode);
        material = _material;
        meshParameters = _material.MeshParameters;
    }
    #endregion // Overrides of GeometryViewer

    #region Internal methods

    /// <summary>
    /// Creates PolylineMesh.
    /// </summary>
    private PolylineMesh CreateInsolationMesh(ISceneNode<Vector3> group)
    {
        List<Vector3> points = [];
        List<IndexPolyline> indexes = [];

        var project = ((LorsaRa.Data.Project.ProjectsViewModel)AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel).GetCurrentProject() as Project.Project;

        var date = project.Value(BuildingDesign.Insolation.Helper.InsolationDateProperty);
        var location = project.Value(BuildingDesign.Insolation.Helper.GPSCoordinatesProperty);
        var angleToNorth = project.Value(BuildingDesign.Insolation.Helper.AngleToNorthProperty);
        var hAngle = 0.0;
        
        // If no desired values are found for the country code, the horizontal angle remains 0.
        var insolationValues = InsolationValues.GetDesiredValues(_project.Address?.CountryCode);
        if(insolationValues != null)
        {
            hAngle = insolationValues.MinimalHorizontalAngle;
        }

        // One inverse group transformation serves all children here. It brings the sun directions
        // into the group's local frame, where the child positions are.
        var transformation = group.GlobalTransformation.ToMatrixD3().Inverse;
        
        foreach (var node in group.Children)
        {
            if(!node.IsEnabledInStructure || !node.IsVisibleInStructure())
                continue;
            
            if(node.Value(InsolationBase.InsolationProperty) is not InsolationInterval insolation)
                continue;

            // The distances come in start/end pairs, one pair per interval, read sequentially, so
            // the list needs two entries per interval.
            if (node.Value(InsolationBase.IntersectionDistancesProperty) is not List<double> intervalLimits)
                continue;
            
            // Index of this child's first point. Every line for the child starts from it.
            var current = points.Count;
            var intervals = insolation.Intervals;
            var limitIndex = 0;

            for (var k = 0; k < intervals.Length; k++)
            {
                var startDistance = intervalLimits[limitIndex++];
                var endDistance = intervalLimits[limitIndex++];
                var segment = intervals[k];

                // The evaluated point is recomputed and stored again for each interval. A child's
                // points therefore repeat the pattern apex, start ray point, end ray point.
                var destination = Vector3.Zero;
                node.Transformation?.TransformPoint(ref destination);
                points.Add(destination);

                Helper.GetToSunDirection(location, date.Day, date.Month, segment.Start, angleToNorth, hAngle, out Vector3 toSunDirection);
                transformation.TransformVector(ref toSunDirection);
                // The ray toward the sun at the interval start is scaled by the start distance,
                // and the next ray uses the end time and the end distance.
                points.Add(destination + toSunDirection * startDistance);

                Helper.GetToSunDirection(location, date.Day, date.Month, segment.End, angleToNorth, hAngle, out toSunDirection);
                transformation.TransformVector(ref toSunDirection);
                points.Add(destination + toSunDirection * endDistance);
            }

            // Example with two intervals: points current to current+5 give lines from current to
            // current+1 through current+5. The line to current+3 joins two copies of the same
            // apex, so it has zero length.
            for (int i = current + 1; i < points.Count; i++)
            {
                indexes.Add(new IndexPolyline(current, i));
            }
        }

        return new PolylineMesh(points, indexes);
    }

    #endregion // Implementation
}
