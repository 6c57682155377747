/*
 * Wraps a mesh built by WireCharacteristicViewer so that the viewer's Scale is applied as a
 * transform instead of being baked into the vertices. The mesh listens to the viewer's change
 * event from construction until Dispose. On a Scale change it recomputes its transform and forces
 * a redraw.
 */
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Views;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.Project;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using BuildingDesign.Velnora.Viewers;
using System.ComponentModel;

namespace BuildingDesign.Velnora.Views
{
  public class CharacteristicMesh : Mesh<Vector3>
  {
    public CharacteristicMesh(IMaterial<Vector3> material, ISceneNodeView<Vector3> sceneNodeView, ICharacteristicViewer viewer, ISceneViewer<Vector3> sceneViewer, VertexDeclaration vertexDeclaration)
      : base(material, sceneNodeView, viewer, sceneViewer, vertexDeclaration)
    {
      viewer.PropertyChanged += OnViewerPropertyChanged;
    }

    public override void UpdateTransformation(ISceneNodeView<Vector3> sceneNodeView)
    {
      base.UpdateTransformation(sceneNodeView);

      // SharpDX multiplies row vectors from the left, so the scaling acts in local space before
      // the node's transform: with Scale 0.01 a vertex at 800 ends 8 units from the local origin
      // before placement.
      Transformation = SharpDX.Matrix.Scaling((float)(GeometryViewer as ICharacteristicViewer).Scale) * Transformation;
    }

    public override void Dispose()
    {
      (GeometryViewer as ICharacteristicViewer).PropertyChanged -= OnViewerPropertyChanged;
      base.Dispose();
    }

    private void OnViewerPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "Scale")
      {
        UpdateTransformation(SceneNodeView);
        SceneViewer.ForceRedraw();
      }
    }
  }
}
