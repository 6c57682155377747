/*
 * Stores emitter sample elements as parallel arrays, so that one index addresses a position, a
 * normal, an area and an area fraction. GetNormal and GetPosition assemble vectors from those
 * arrays, and the arrays must be at least as long as any index used. An index outside that range
 * throws from the array access.
 */
namespace LorsaRa.Lighting.Radiosity;

using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Common;
using LorsaRa.Math.Functions;

public class LuminescentSurface
{
    public LuminescentSurface(float[] positionsX1, float[] positionsX2, float[] positionsX3, float[] normalsX1,
        float[] normalsX2, float[] normalsX3, float[] areas, float[] areaFractions)
    {
        PositionsX1 = positionsX1;
        PositionsX2 = positionsX2;
        PositionsX3 = positionsX3;
        NormalsX1 = normalsX1;
        NormalsX2 = normalsX2;
        NormalsX3 = normalsX3;
        Areas = areas;
        AreaFractions = areaFractions;
    }

    public float[] PositionsX1 { get; private set; }

    public float[] PositionsX2 { get; private set; }

    public float[] PositionsX3 { get; private set; }

    public float[] NormalsX1 { get; private set; }

    public float[] NormalsX2 { get; private set; }

    public float[] NormalsX3 { get; private set; }

    public float[] Areas { get; private set; }

    public float[] AreaFractions { get; private set; }

    /// <summary>
    /// Only the three normal component arrays are read, so they must share one length.
    /// </summary>
    public Vector3F GetNormal(int index)
    {
        return new Vector3F(NormalsX1[index],
            NormalsX2[index],
            NormalsX3[index]);
    }

    public Vector3F GetPosition(int index)
    {
        return new Vector3F(PositionsX1[index],
            PositionsX2[index],
            PositionsX3[index]);
    }
}
