/*
 * Labels EASAT nodes and evaluated points in the 3D view with their Name, drawn in the project's
 * text material.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3;

using BuildingDesign.EvaluatedPoints;
using BuildingDesign.Evtatec.Easat;
using BuildingDesign.Project;

namespace BuildingDesign.Evtatec.Viewers.D3D9;

/// <summary>
/// Implements <see cref="NodeViewer{T}"/> for <see cref="EasatNode"/> instances.
/// </summary>
public class EasatNameViewer : NodePropertyViewer
{
    /// <summary>
    /// Standard constructor.
    /// </summary>
    public EasatNameViewer()
        : base(BuildingDesign.Project.Helper.CreateTextMaterial(), n => n.Name, "Name") { }

    /// <inheritdoc />
    public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
    {
        // Any node the base check rejects stays rejected, whatever its type.
        if (!base.IsCompatible(sceneNode)) { return false; }

        // Only these two node types get a name label.
        return sceneNode is EasatNode || sceneNode is EvaluatedPoint;
    }
}
