namespace LorsaRa.Lighting.Radiosity;

using System.Collections.Generic;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;

public partial class OpeningSide
{
    /// <summary>
    /// Adds the corners of the opening's outline in the geometry's space (the node's transformation
    /// is applied by the caller). A geometry without corners adds nothing.
    /// </summary>
    private static void AddGeometryCornersPoints(IExtrudable geometry, List<Vector3> cornerPoints)
    {
        if (geometry is IGeometryWithBorderCorners<Vector3> withCorners)
            cornerPoints.AddRange(withCorners.BorderCorners);
    }
}
