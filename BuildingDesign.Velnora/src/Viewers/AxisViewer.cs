/*
 * Draws one fixed line as a wire mesh for scene nodes carrying the luminescent geometry semantic.
 * IsCompatible picks those nodes. Create and Update both tessellate the same line with the
 * material's curve mesh parameters and pass the polyline to the base DoUpdate, so the drawn line
 * never depends on the node's own geometry.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Scene.D3.Viewers;
using LorsaRa.Modelling.Sharpdx.Views;
using BuildingDesign.Project;
using BuildingDesign.CAD;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Nodes;

namespace BuildingDesign.Velnora.Viewers
{
    public class AxisViewer : WireGeometryViewer
    {
        private CurveMaterial<Vector3> _material;

        public AxisViewer(CurveMaterial<Vector3> material)
        {
            _material = material;
        }

        public override bool IsCompatible(ISceneNodeView<Vector3> sceneNodeView)
        {
            var geometryNode = sceneNodeView.SceneNode as IGeometryNode<Vector3>;
            // A node that is not a geometry node fails the cast and is rejected before Semantic is
            // called.
            if (geometryNode != null && geometryNode.Semantic() == Project.Helper.LuminescentGeometrySemantic)
                return true;
            return false;
        }

        public override Mesh<Vector3> Create(ISceneNodeView<Vector3> view)
        {
            ICurveMeshParameters<Vector3> parameters = _material.MeshParameters;

            PolylineMesh mesh = DoCreate(view, view.SceneViewer, parameters);

            Mesh<Vector3> geometryView = new Mesh<Vector3>(_material, view, this, view.SceneViewer, VertexDeclaration);

            // If DoUpdate fails, the new mesh is disposed and null is returned, so callers of
            // Create must handle a null result.
            if (DoUpdate(mesh, geometryView))
                return geometryView;

            geometryView.Dispose();
            return null;
        }

        public override bool Update(Mesh<Vector3> geometryView, ISceneNodeView<Vector3> view)
        {
            ICurveMeshParameters<Vector3> parameters = _material.MeshParameters;

            PolylineMesh mesh = DoCreate(view, view.SceneViewer, parameters);
            // The material is set again on every update, so an existing mesh takes on the viewer's
            // current material.
            geometryView.Material = _material;


            return DoUpdate(mesh, geometryView);
        }

        private PolylineMesh DoCreate(ISceneNodeView<Vector3> view, ISceneViewer<Vector3> sceneViewer, ICurveMeshParameters<Vector3> parameters)
        {
            var point1 = Vector3.Zero;
            // The end point is E2 negated and scaled by 2, so the segment runs from the origin to
            // -2·E2 before the Infinite line type is applied.
            Vector3 dir = Vector3.E2.Negated * 2;
            Vector3 point2 = dir;
            Line line = new Line(point1, point2, true, LineTypes.Infinite); 
            return line.ToPolylines(parameters);
        }
    }
}
