/*
 * Gives a Direct3D9 mesh a type of its own with the base mesh behaviour; the constructor forwards
 * the material, owning view, geometry viewer and vertex declaration unchanged.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Views;

namespace BuildingDesign.Velnora.Views.D3D9
{
    public class CharacteristicMesh : LorsaRa.Modelling.Sharpdx.Direct3D9.Views.Mesh<Vector3>
    {
        public CharacteristicMesh(
            IMaterial<Vector3> material,
            ISceneNodeView<Vector3> sceneNodeView,
            LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.GeometryViewer<Vector3> viewer,
            LorsaRa.Modelling.Scene.Viewers.VertexDeclaration vertexDeclaration)
            : base(material, sceneNodeView, viewer, vertexDeclaration)
        {
        }
    }
}
