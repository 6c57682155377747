/*
 * Renders colored fans of sun rays for the insolation intervals of room insolation groups. For
 * each enabled, visible child of a group, the viewer reads the insolation intervals and their
 * intersection distances. It steps the sun direction from each interval's start to its end and
 * places points along those rays at linearly interpolated distances. It then joins consecutive
 * samples to the evaluated point as flat-colored triangles. The mesh is rebuilt each time geometry
 * is requested, uses no material, and is drawn with culling disabled between SetData and
 * UnsetData.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using BuildingDesign.Insolation;
using BuildingDesign.Insolation.EvaluatedPoints.ObservedValues;
using BuildingDesign.Project;
using SharpDX.Direct3D9;
using SharpDX.Mathematics.Interop;
using LorsaRa.Common;
using BuildingDesign.EN17037.EvaluatedPointsGroups;
using LorsaRa.Common.Collections;

namespace BuildingDesign.EN17037.Viewers.D3D9;

/// <summary>
/// Viewer drawing filled insolation intervals of room insolation groups.
/// </summary>
public class InsolationIntervalFillViewer: ColorWithoutLightingGeometryViewer
{
    #region Fields

    /// <summary>
    /// These parameters are shared by every mesh this viewer creates and declare both position and
    /// color channels, which the triangle colors rely on.
    /// </summary>
    private readonly SurfaceMeshParameters<Vector3> _meshParameters;
    /// <summary>
    /// Used only for the address country code; the date, location and north angle come from the
    /// current project of the projects view model.
    /// </summary>
    private Project.Project _project;

    #endregion // Fields

    #region Constructor

    /// <summary>
    /// InsolationIntervalFillViewer constructor
    /// </summary>
    public InsolationIntervalFillViewer(string effectPath, int sortOrder, Project.Project project) : 
        base(effectPath, sortOrder, true, new LorsaRa.Modelling.Scene.Viewers.VertexDeclaration(LorsaRa.Modelling.Sharpdx.Helper.PositionsElement, LorsaRa.Modelling.Sharpdx.Helper.ColorsElement))
    {
        _project = project;
        _meshParameters = new SurfaceMeshParameters<Vector3>(
            new UniformParametricCurveMesher(1.0),
            new UniformParametricSurfaceMesher(1.0, true),
            new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position),
            new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position, CommonChannelsD3.Color),
            100.0);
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
    public override void UpdateParametersBlock(Mesh<Vector3> mesh, Effect effect)
    {
        // The world matrix is set for each mesh so that group-local vertices are placed at the
        // group's transformation.
        effect.SetValue(LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.WorldHandle, GetTransformation(mesh));
    }

    /// <inheritdoc/>
    public override void SetData(Device device, Effect effect, SceneViewer<Vector3> sceneViewer, int pass)
    {
        base.SetData(device, effect, sceneViewer, pass);

        // Culling is turned off so the fans remain visible from both sides, whichever way the sun
        // sweep winds them.
        device.SetRenderState(RenderState.CullMode, Cull.None);
    }

    /// <inheritdoc/>
    public override void UnsetData(Device device, Effect effect, SceneViewer<Vector3> sceneViewer)
    {
        base.UnsetData(device, effect, sceneViewer);

        // Restores clockwise culling after drawing, so viewers that draw later are not left with
        // culling disabled.
        device.SetRenderState(RenderState.CullMode, Cull.Clockwise);
    }

    /// <inheritdoc/>
    protected override void GetGeometryAndMaterial(ISceneNodeView<Vector3> view, out IGeometry geometry, out LorsaRa.Modelling.Scene.Materials.IMaterial<Vector3> material, out IMeshParameters<Vector3> meshParameters)
    {
        // The geometry is rebuilt from the current node state on every call, and no material is
        // returned because vertex colors supply the shading.
        geometry = CreateInsolationMesh(view.SceneNode);
        material = null;
        meshParameters = _meshParameters;
    }
    #endregion // Overrides of GeometryViewer

    #region Internal methods

    /// <summary>
    /// Creates TriangleMesh of sun ray fans for the insolation intervals of the group.
    /// </summary>
    private TriangleMesh CreateInsolationMesh(ISceneNode<Vector3> group)
    {
        List<ColorScRGB> points = new();
        List<Vector3> origins = [];
        List<Vector3> destinations = new();
        List<ColorScRGB> colors = [];
        List<IndexTriangle> triangles = [];

        var project = ((LorsaRa.Data.Project.ProjectsViewModel)AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel).GetCurrentProject() as Project.Project;

        var date = project.Value(BuildingDesign.Insolation.Helper.InsolationDateProperty);
        var location = project.Value(BuildingDesign.Insolation.Helper.GPSCoordinatesProperty);
        var angleToNorth = project.Value(BuildingDesign.Insolation.Helper.AngleToNorthProperty);
        var hAngle = 0.0;

        // When no desired values exist for the country code, including a null code, the horizontal
        // angle stays 0.
        var insolationValues = InsolationValues.GetDesiredValues(_project.Address?.CountryCode);
        if(insolationValues != null)
        {
            hAngle = insolationValues.MinimalHorizontalAngle;
        }

        // Sampling step in the time units of the interval bounds. For example, an interval from 0
        // to 4000 is sampled at 0, 1500, 3000 and a clamped 4000, which gives four points and
        // three triangles.
        var step = 1500.0;
        
        foreach (var node in group.Children)
        {
            if(!node.IsEnabledInStructure || !node.IsVisibleInStructure())
                continue;
            
            if(node.Value(InsolationBase.InsolationProperty) is not InsolationInterval insolation)
                continue;

            if (node.Value(InsolationBase.IntersectionDistancesProperty) is not List<double> intervalLimits)
                continue;

            // The child's own transformation applied to the origin gives the evaluated point in
            // group space; this point is the apex of every fan for that child.
            var destination = Vector3.Zero;
            node.Transformation?.TransformPoint(ref destination);

            destinations.Clear();
            points.Clear();

            // Applying the inverse of the group's global transformation to the sun direction
            // converts it into the group's local frame, the same frame as the apex.
            var transformation = group.GlobalTransformation.ToMatrixD3().Inverse;
            var intervals = insolation.Intervals;
            var limitIndex = 0;

            for (var k = 0; k < intervals.Length; k++)
            {
                // The distances are stored in pairs, one pair per interval (start, then end) and
                // read in order. The list must therefore hold at least twice as many entries as
                // there are intervals.
                var startDistance = intervalLimits[limitIndex++];
                var endDistance = intervalLimits[limitIndex++];
                var segment = intervals[k];

                var start = segment.Start;
                var end = segment.End;
                var time = start;
                var duration = end - start;
                var distanceRange = endDistance - startDistance;

                while (time <= end)
                {
                    Helper.GetToSunDirection(location, date.Day, date.Month, time, angleToNorth, hAngle, out Vector3 toSunDirection);
                    // The distance is linear in time. For example, with start distance 10, end
                    // distance 20 and a time halfway through the interval, the result is 10 + 10 ×
                    // 0.5 = 15.
                    var distance = startDistance + distanceRange * (time - start) / duration;
                    transformation.TransformVector(ref toSunDirection);
                    destinations.Add(destination + toSunDirection * distance);
                    // Each sample's color comes from the X2 component of the transformed sun
                    // direction.
                    points.Add(BuildingDesign.Insolation.Helper.GetSunColor(toSunDirection.X2));

                    // The break, together with the clamp below, guarantees that the last sample is
                    // exactly at the end time and is taken once.
                    if (time == end)
                        break;

                    time += step;

                    if (time > end)
                        time = end;
                }

                // Consecutive samples j-1 and j form a triangle with the apex, so n samples give
                // n-1 triangles and a single sample gives none. Each triangle is flat-colored with
                // sample j's color.
                for (var j = 1; j < destinations.Count; j++)
                {
                    origins.Add(destination);
                    origins.Add(destinations[j]);
                    origins.Add(destinations[j - 1]);

                    colors.Add(points[j]);
                    colors.Add(points[j]);
                    colors.Add(points[j]);
                }

                // Clearing after each interval keeps fans of separate intervals from being joined
                // to each other.
                destinations.Clear();
                points.Clear();
            }
        }

        // Vertices are never shared: origins and colors grow three at a time, so triangle i uses
        // indices i, i+1 and i+2, and the two lists stay the same length.
        for (var i = 0; i < origins.Count; i += 3)
        {
            triangles.Add(new IndexTriangle(i, i + 1, i + 2));
        }
        
        TriangleMesh mesh = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreateTriangleMesh(_meshParameters);
                
        // The colors are added in the same order as the positions, so the color channel lines up
        // one to one with the points.
        mesh.PointsChannelData<ColorScRGB>("Colors").Add(colors);
        mesh.Points.Add(origins);
        mesh.ChildrenIndexes.Add(triangles);

        return mesh;
    }
    #endregion // Implementation
}
