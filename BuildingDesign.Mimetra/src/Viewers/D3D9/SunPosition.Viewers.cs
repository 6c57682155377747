/*
 * Two Direct3D 9 viewers draw the floor area a room uses for insolation, for scene nodes that are
 * room insolation groups. Both resolve the room from the node and ask the insolation area helper
 * for that floor part. The fill viewer draws it as a light yellow surface without lighting, and
 * the wire viewer optimizes the mesh and draws its outline as thin olive curves. When the node
 * does not resolve to a room, both return null geometry, material and mesh parameters.
 */
using LorsaRa.Common.Colors;
using LorsaRa.Common.MVVM;
using LorsaRa.Math;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using BuildingDesign.Project;
using BuildingDesign.Viewers.D3D9;

namespace BuildingDesign.Mimetra.Viewers.D3D9
{
    public class InsolationAreaFillViewer : ColorWithoutLightingGeometryViewer
    {
        public InsolationAreaFillViewer(string effectPath, int sortOrder)
            : base(effectPath, sortOrder, true, _vertexDeclaration)
        {
            // One material is built per viewer and shared by every room it draws; its mesh
            // parameters are handed out with it in GetGeometryAndMaterial.
            _material = new SurfaceMaterial<Vector3>(SurfaceModes.SolidFill, 
                                new ColorBrush(new ColorScRGB(1.0f, 1.0f, 0.2f), 0.6, true),
                                Project.Helper.DefaultMeshParameters);
        }

        private static readonly VertexDeclaration _vertexDeclaration = new VertexDeclaration(LorsaRa.Modelling.Sharpdx.Helper.PositionsElement, LorsaRa.Modelling.Sharpdx.Helper.NormalsElement);

        SurfaceMaterial<Vector3> _material;



        public override bool IsCompatible(ISceneNodeView<Vector3> sceneNodeView)
        {
            // Accepts only views created by EvaluationPointsGroupNodeViewer whose node is a room
            // insolation group; the wire viewer checks only the node type, so any view of such a
            // node qualifies there.
            return (sceneNodeView is EvaluationPointsGroupNodeViewer.View) &&
                    (sceneNodeView.SceneNode is EvaluatedPointsGroups.RoomInsolationGroup);
        }


        protected override void GetGeometryAndMaterial(ISceneNodeView<Vector3> view, out IGeometry geometry, out IMaterial<Vector3> material, out IMeshParameters<Vector3> meshParameters)
        {
            var room = Project.Helper.Room(view.SceneNode) as Room.Room;
            if (room != null)
            {
                // The floor part mesh is drawn as returned, with the material's own mesh
                // parameters.
                geometry = EvaluatedPoints.ObservedValues.InsolationArea.GetFloorPartUsedForInsolation(room);
                material = _material;
                meshParameters = _material.MeshParameters;
            }
            else
            {
                geometry = null;
                material = null;
                meshParameters = null;
            }
        }

        class InsolationMesh : Mesh<Vector3>
        {
            public InsolationMesh(IMaterial<Vector3> material, ISceneNodeView<Vector3> sceneNodeView, LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.GeometryViewer<Vector3> viewer, VertexDeclaration vertexDeclaration)
                : base(material, sceneNodeView, viewer, vertexDeclaration)
            { }
        }
    }




    public class InsolationAreaWireViewer : ThinWireWithoutDashGeometryViewer
    {
        public InsolationAreaWireViewer(string effectPath, int sortOrder)
            : base(effectPath, sortOrder, false)
        {
            // No dash style is passed, in line with the dash-free base viewer.
            _material = Project.Helper.CreateCurveMaterialFromApplicationSettings(new ColorScRGB(0.6f, 0.6f, 0.05f), 1.0, true, null, 1.0);
        }


        private static readonly VertexDeclaration _vertexDeclaration = new VertexDeclaration(LorsaRa.Modelling.Sharpdx.Helper.PositionsElement, LorsaRa.Modelling.Sharpdx.Helper.NormalsElement);

        CurveMaterial<Vector3> _material;


        public override bool IsCompatible(ISceneNodeView<Vector3> sceneNodeView)
        {
            return (sceneNodeView.SceneNode is EvaluatedPointsGroups.RoomInsolationGroup);
        }


        protected override void GetGeometryAndMaterial(ISceneNodeView<Vector3> view, out IGeometry geometry, out IMaterial<Vector3> material, out IMeshParameters<Vector3> meshParameters)
        {
            var room = Project.Helper.Room(view.SceneNode) as Room.Room;
            if (room != null)
            {
                // Optimize changes the mesh in place with the given tolerances before it is turned
                // into polylines; the explicit cast throws if the helper returns another mesh
                // type.
                var mesh = EvaluatedPoints.ObservedValues.InsolationArea.GetFloorPartUsedForInsolation(room);
                ((Mesh<Polygon, IndexPolygon, Vector3>)mesh).Optimize(new MeshOptimizationParameters(true, true, new Tolerances(0.001, 0.0001, 0.0)));
                geometry = mesh.ToPolylines(Project.Helper.DefaultMeshParameters);
                material = _material;
                // The same default parameters were used to build the polylines above.
                meshParameters = Project.Helper.DefaultMeshParameters;
            }
            else
            {
                geometry = null;
                material = null;
                meshParameters = null;
            }
        }

        class InsolationMesh : Mesh<Vector3>
        {
            public InsolationMesh(IMaterial<Vector3> material, ISceneNodeView<Vector3> sceneNodeView, LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.GeometryViewer<Vector3> viewer, VertexDeclaration vertexDeclaration)
                : base(material, sceneNodeView, viewer, vertexDeclaration)
            { }
        }
    }
}
