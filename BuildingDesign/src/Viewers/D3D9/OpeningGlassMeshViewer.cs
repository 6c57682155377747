/*
 * Gives every opening glass node a view that draws its geometry mesh property with a fixed blue
 * surface material. OpeningGlassGeometryViewer picks up these views by checking for this viewer
 * type, and draws them with culling turned off only when the material's exact type is
 * SurfaceMaterial<Vector3>.
 */
using LorsaRa.Common;
using LorsaRa.Common.Colors;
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

namespace BuildingDesign.Viewers.D3D9
{
  /// <summary>
  /// Class OpeningGlassMeshViewer.
  /// Implements the <see cref="GeometryPropertyNodeViewer{Vector3}" />
  /// </summary>
  /// <seealso cref="GeometryPropertyNodeViewer{Vector3}" />
  public class OpeningGlassMeshViewer : GeometryPropertyNodeViewer<Vector3>
  {
    /// <summary>
    /// Creates the view.
    /// </summary>
    /// <param name="node">The node.</param>
    /// <param name="sceneViewer">The scene viewer.</param>
    /// <returns>ISceneNodeView&lt;Vector3&gt;.</returns>
    public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
    {
      // A new material is built on each call, and any material on the node is ignored, so all
      // glass is drawn alike.
      var material = Project.Helper.CreateSurfaceMaterial(Colors.Blue, 0.1);

      // The mesh is read from GeometryMeshProperty on the node.
      return new GeometryPropertyNodeView<Vector3>(node, material, this, sceneViewer, GeometryMeshProperty);
    }
  }
}
