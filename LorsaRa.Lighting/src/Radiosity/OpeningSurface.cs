/*
 * Holds one sample level of an opening side as parallel position and area arrays sharing a single
 * normal. GetPosition assembles a point from the three coordinate arrays at an index, which must
 * be valid for all of them.
 */
namespace LorsaRa.Lighting.Radiosity;

using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Common;
using LorsaRa.Math.Functions;

public class OpeningSurface
{
    /// <summary>
    /// Unlike emitter samples, there is one normal per level here rather than one per element.
    /// </summary>
    public OpeningSurface(float[] positionsX1, float[] positionsX2, float[] positionsX3, Vector3F normal, float[] areas)
    {
        PositionsX1 = positionsX1;
        PositionsX2 = positionsX2;
        PositionsX3 = positionsX3;
        Normal = normal;
        Areas = areas;
    }

    public float[] PositionsX1 { get; private set; }

    public float[] PositionsX2 { get; private set; }

    public float[] PositionsX3 { get; private set; }

    public Vector3F Normal { get; private set; }

    public float[] Areas { get; private set; }

    public Vector3F GetPosition(int index)
    {
        return new Vector3F(PositionsX1[index],
            PositionsX2[index],
            PositionsX3[index]);
    }
}
