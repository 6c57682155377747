/*
 * Models one side of an opening through which light from an outer Radiosity passes. The
 * constructor combines the node's global transform with an offset and uses that matrix to build
 * distance-based sample levels, a line intersectable and the world corner points. From the corner
 * points it derives the centre and half-size, falling back to the node's bounding box.
 * SurfaceElements picks a sample level by squared distance from the centre, and
 * CanLitSurfaceElement culls elements with a cone–box test. GetOpeningsInView gathers other
 * openings seen through this one's corners, dropping same-node, back-facing and coplanar ones.
 */
namespace LorsaRa.Lighting.Radiosity;

using System;
using System.Collections.Generic;
using LorsaRa.Math;
using LorsaRa.Math.Functions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Common;
using LorsaRa.Modelling.Scene.Nodes;

public partial class OpeningSide
{
    public OpeningSide(Radiosity outerRadiosity, Vector3F normal, IMeshable<ISurfaceMeshParameters<Vector3>, Vector3> geometry,
        ISceneNode<Vector3> node, double[] distanceSteps, float divisionFactor, float reductionFactor, Func<float, float> characteristic, Vector3 offset, float polutionFactor)
    {
        ValidationHelper.ValidateNonNullArgument(outerRadiosity, nameof(outerRadiosity));
        ValidationHelper.ValidateNonNullArgument(geometry, nameof(geometry));
        ValidationHelper.ValidateNonNullArgument(node, nameof(node));
        ValidationHelper.ValidateNonNullArgument(characteristic, nameof(characteristic));
        _node = node;
        _reductionFactor = reductionFactor;
        _outerRadiosity = outerRadiosity;
        _characteristic = characteristic;
        var globalTransformation = node.GlobalTransformation.ToMatrixD3();
        // The offset enters the same matrix that is used for the sample levels, the intersectable
        // and the corner points. The fallback below adds it to the bounding-box position directly.
        globalTransformation.Append(MatrixD3.Translation(offset));
        Helper.CreateOpeningSurfaceLevels(distanceSteps, divisionFactor, geometry, globalTransformation.ToMatrixD3(),
                         out _surfaceLevelDistances, out _surfaceLevels);
        _geometryIntersectable = ((IIntersectableSource<Vector3>)(geometry as IGeometry<Vector3>)).CreateIntersectable(globalTransformation);
        this.Normal = normal;
        var cornerPoints = new List<Vector3>(4);
        AddGeometryCornersPoints(geometry as IExtrudable, cornerPoints);
        // A polygon needs at least three corners and must be convex. Otherwise the node's bounding
        // box is used and OpeningCornerPoints stays null.
        if (cornerPoints.Count > 2 && cornerPoints.IsPolygonConvex())
        {
            OpeningCornerPoints = cornerPoints.ToArray();
            // The corner array is transformed in place to world space before the centre and
            // extents are taken from it.
            globalTransformation.TransformPoints(OpeningCornerPoints);
            Position = (Vector3F)LorsaRa.Math.LinearAlgebra.Helper.GeometricCenter(OpeningCornerPoints);
            LorsaRa.Math.LinearAlgebra.Helper.MinMaxCoordinates(OpeningCornerPoints, out Vector3 min, out Vector3 max);
            BoundingBoxHalfSize = (max - min) / 2.0;
        }
        else
        {
            var boundingBox = node.GlobalBoundingBox;
            // When the node has no bounding box, Position and BoundingBoxHalfSize keep their
            // default values.
            if(boundingBox!=null)
            {
                Position = (Vector3F)(boundingBox.Position + offset);
                BoundingBoxHalfSize = boundingBox.HalfSize;
            }
        }
        PolutionFactor = polutionFactor;
    }

    public Radiosity OuterRadiosity => _outerRadiosity;

    public ISceneNode<Vector3> Node => _node;

    public ILineIntersectable<Vector3> Intersectable => _geometryIntersectable;

    public float ReductionFactor => _reductionFactor;

    public Vector3[] OpeningCornerPoints { get; }

    public float PolutionFactor { get; }

    public Vector3F Position { get; }

    public Vector3F Normal { get; }

    public Vector3 BoundingBoxHalfSize { get; }

    public float EvaluateCharacteristic(float angle)
    {
        return _characteristic(angle);
    }

    /// <summary>
    /// Thresholds are squared distances from Position, chosen as in the emitter's version.
    /// Thresholds [0, 1, 9] with a squared distance of 4 give level 1.
    /// </summary>
    public OpeningSurface SurfaceElements(Vector3F point)
    {
        var distanceSquared = point.DistanceSquared(Position);
        for (int i = 1; i < _surfaceLevelDistances.Length; i++)
        {
            if (_surfaceLevelDistances[i] > distanceSquared) return _surfaceLevels[i- 1];
        }
        return _surfaceLevels[_surfaceLevels.Length - 1];
    }

    public int MaxElementsInSurfaceCount()
    {
        // This reports the element count of level 0, or 0 when there are no levels.
        return (_surfaceLevels.Length > 0) ? _surfaceLevels[0].PositionsX1.Length : 0;
    }

    /// <summary>
    /// The dot product with E2 classifies the normal. A value near 0 is a vertical side, a
    /// magnitude near 1 is a horizontal side, and anything else is slanted.
    /// </summary>
    public static float ComputePolutionFactor(float horizontalPolutionFactor, float verticalPolutionFactor, float slantPolutionFactor,
        float outerHorizontalPolutionFactor, float outerVerticalPolutionFactor, float outerSlantPolutionFactor, Vector3F normal)
    {
        float polutionFactor;
        double tolerance = 1e-6;
        double dot = normal.DotProduct(Vector3F.E2);
        if (dot.Equal0(tolerance))
            polutionFactor = verticalPolutionFactor * outerVerticalPolutionFactor;
        else if (System.Math.Abs(dot).Equal(1, tolerance))
            polutionFactor = horizontalPolutionFactor * outerHorizontalPolutionFactor;
        else
        {
            polutionFactor = slantPolutionFactor * outerSlantPolutionFactor;
            if (dot < 0) dot = -dot;
            // For slanted sides the product gains 5 % per 15° of deviation above 45°. A normal 60°
            // from E2 gives x = 15° and a factor of 1.05, while 30° gives 0.95.
            var x = (float)(System.Math.Acos(dot) - System.Math.PI / 4);
            polutionFactor *= 1.0f + x / (float)15.0.DegreeToRadian() * (5.0f / 100.0f);
        }
        return polutionFactor;
    }

    public bool CanLitSurfaceElement(Vector3 position, Vector3 normal)
    {
        // The opening's centre and half-size form the box, tested against the cone at the
        // element's position about its normal, with the shared squared-angle constant.
        var result = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.AABBConeIntersectWithSquaredAngle((Vector3)Position, BoundingBoxHalfSize, position, normal, IlluminatedGeometry.TanAngleSqPlusOne);
        return result;
    }

    public void GetOpeningsInView(Vector3F position, BoundingVolumeHierarchy<OpeningSide> bvh,
                                  ref Frustum frustum, List<OpeningSide> openings)
    {
        // On either early return the list is not cleared, so it keeps its previous contents.
        if (bvh == null) return;
        Frustum.SetupFrustum(ref frustum, (Vector3)position, this.OpeningCornerPoints);
        if (frustum == null) return;
        // This is the plane offset of this side, compared below with each candidate's offset.
        float distance = -Normal.DotProduct(Position);
        openings.Clear();
        bvh.AddIntersectables(openings, frustum, 0.001);
        // The loop iterates backwards, so RemoveAt does not shift entries that are still to be
        // visited.
        for (int i = openings.Count - 1; i >= 0; i--)
        {
            var opening = openings[i];
            // This drops the side itself and its sibling on the same node, as well as openings
            // whose normal points away from the viewing position.
            if (opening.Node == this.Node) openings.RemoveAt(i);
            else if (opening.Normal.DotProduct(opening.Position - position) > 0.0) openings.RemoveAt(i);
            else if (System.Math.Abs(opening.Normal.DotProduct(Normal)) > 0.99)
            {
                // With nearly antiparallel normals the offsets have opposite signs. Such openings
                // match only when both planes pass within 0.0025 of the origin.
                var distance2 = -opening.Normal.DotProduct(opening.Position);
                if (System.Math.Abs(distance2 - distance) < 0.005) openings.RemoveAt(i);
            }
        }
    }

    private Func<float, float> _characteristic;
    private float _reductionFactor;
    private ISceneNode<Vector3> _node;
    private float[] _surfaceLevelDistances;
    private OpeningSurface[] _surfaceLevels;
    private Radiosity _outerRadiosity;
    private ILineIntersectable<Vector3> _geometryIntersectable;
}
