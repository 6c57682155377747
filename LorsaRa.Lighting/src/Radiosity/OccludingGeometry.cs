/*
 * Pairs a required triangle mesh with a single-precision transparency spectrum. The constructor
 * rejects a null mesh through validation before storing anything.
 */
namespace LorsaRa.Lighting.Radiosity;

using LorsaRa.Math;
using LorsaRa.Math.Functions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Common;
using System.Diagnostics.CodeAnalysis;

public class OccludingGeometry
{
    public OccludingGeometry(TriangleMesh mesh, Vector3 transparencySpectrum)
    {
        ValidationHelper.ValidateNonNullArgument(mesh, nameof(mesh));
        Mesh = mesh;
        TransparencySpectrum = (Vector3F)transparencySpectrum;
    }

    public TriangleMesh Mesh { get; private set; }

    public Vector3F TransparencySpectrum { get; private set; }
}
