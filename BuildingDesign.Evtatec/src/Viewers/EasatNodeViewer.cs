using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Scene.Viewers;

using BuildingDesign.Evtatec.Easat;
using BuildingDesign.Evtatec.Views.D3D9;

namespace BuildingDesign.Evtatec.Viewers;

/// <summary>
/// Implements <see cref="ISceneNodeViewer{T}"/> for <see cref="EasatNode"/> instances.
/// </summary>
public class EasatNodeViewer : GeometryNodeViewer<Vector3>
{
    /// <summary>
    /// Tells whether a scene node can be handled by this viewer.
    /// </summary>
    /// <param name="sceneNode"> The scene node to test the compatibility with. </param>
    /// <returns> Return true if the node is compatible otherwise false. </returns>
    public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
    {
        // The base check runs first, so a node must pass the generic geometry test and also be an
        // EasatNode.
        if (!base.IsCompatible(sceneNode)) { return false; }
        return sceneNode is Easat.EasatNode;
    }

    /// <summary>
    /// Returns the default EasatNodeView for the given node.
    /// </summary>
    public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
        => new Views.D3D9.EasatNodeView(node as EasatNode, this, sceneViewer);
}
