/*
 * Builds the view for an opening frame node, drawing the node's geometry mesh property with the
 * frame material stored on that node. When the node has no such material, a front-face white
 * illumination material with the project's default mesh parameters is used instead.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Lighting.Materials;
using LorsaRa.Lighting.Sharpdx.Direct3D9.Viewers;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3;
using BuildingDesign.Project;
using SharpDX.Direct3D9;

namespace BuildingDesign.Viewers.D3D9
{
  /// <summary>
  /// Class OpeningFrameMeshViewer.
  /// Implements the <see cref="GeometryPropertyNodeViewer{Vector3}" />
  /// </summary>
  /// <seealso cref="GeometryPropertyNodeViewer{Vector3}" />
  public class OpeningFrameMeshViewer : GeometryPropertyNodeViewer<Vector3>
  {
    /// <summary>
    /// Creates the view.
    /// </summary>
    /// <param name="node">The node.</param>
    /// <param name="sceneViewer">The scene viewer.</param>
    /// <returns>ISceneNodeView&lt;Vector3&gt;.</returns>
    public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
    {
      var material = node.Value<IlluminationMaterial>(Opening.Helper.OpeningFrameMaterialProperty);

      // A fresh fallback material is created on each CreateView call when the node carries none,
      // so views never share it.
      if (material == null)
        material = new IlluminationMaterial(SurfaceModes.Front, Colors.White.ToScRGB(), Project.Helper.DefaultMeshParameters);

      // GeometryMeshProperty selects which node property supplies the mesh that is drawn.
      return new GeometryPropertyNodeView<Vector3>(node, material, this, sceneViewer, GeometryMeshProperty);
    }
  }
}
