/*
 * Keeps a polygon mesh that is rebuilt from the node's children by adding and cutting solids, and
 * offers a static search for scene nodes whose polygons intersect a given set of nodes. A child
 * change other than the five listed properties triggers a rebuild. The rebuild collects the parts
 * marked "AddedPart" and "RemovedPart" and moves them to be centred near the origin. It then
 * merges the added parts, applies the removed parts, cleans up the result, moves it back and
 * meshes it into Geometry. The nested Activator rebuilds a node from deserialized Geometry and
 * Material values.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.XML;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.Project;
using BuildingDesign.Roof;
using BuildingDesign.Room;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BuildingDesign
{
    public class CSGNode : GeometryNode<PolygonMesh>
    {
        protected override void OnSubChanged(object sender, EventArgs e, object data)
        {
            base.OnSubChanged(sender, e, data);
            // Only events raised through Children can cause a rebuild; all other events are
            // handled by the base class alone.
            if (sender == Children)
            {
                var subPropertyName = LorsaRa.Common.Events.Helper.PropertyName(LorsaRa.Common.Events.Helper.LastSubArguments(e));
                
                // Changes to these five child properties are ignored. Any other child property,
                // including one whose name comes back empty, causes a full rebuild.
                if (subPropertyName == nameof(ISceneNode.IsVisible) ||
                    subPropertyName == nameof(ISceneNode<Vector3>.GlobalTransformation) ||
                    subPropertyName == nameof(ISceneNode.IsVisibleInStructure) ||
                    subPropertyName == nameof(ISceneNode.Name) ||
                    subPropertyName == nameof(ISceneNode.Description))
                    return;

                this.RegenerateMesh();
            }
        }

        private void RegenerateMesh()
        {      
            // The old geometry is cleared first. If no merged bounding box comes back, the node
            // ends up empty, but listeners are still notified at the end.
            this.Geometry.Clear();

            var boundingBox = LorsaRa.Math.LinearAlgebra.Geometry.Helper.Merge(Children.Select(n => n.BoundingBox).NonNull());

            if (boundingBox != null)
            {
                var boundingBoxCenter = boundingBox.Position;

                var addedParts = Room.Room.FindRoomPartGeometries(this, "AddedPart");
                var removedParts = Room.Room.FindRoomPartGeometries(this, "RemovedPart");

                var globalTransform = MatrixD3.Translation(-boundingBoxCenter);

                foreach (var part in addedParts.Concat(removedParts))
                {
                    // The parts are transformed in place, before their intersectables and meshes
                    // are created from them.
                    part.Transform(globalTransform);
                }

                var buildingGeometryMesh = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreatePolygonMesh(Project.Helper.SimpleMeshParameters, 0, 0);

                var addedIntersectables = AddMeshParts(addedParts, buildingGeometryMesh, Project.Helper.SimpleMeshParameters, 0.001);
                RemoveCutoutParts(removedParts, addedIntersectables, buildingGeometryMesh, Project.Helper.SimpleMeshParameters, 0.001);
                Roof.Roof.OptimizeAndFixMesh(buildingGeometryMesh, new Tolerances(0.001, 0.001, 0.0));
                // The polygon mesh is converted, and its normals are computed, after the cutouts
                // and the cleanup pass have run.
                buildingGeometryMesh.EnsurePointsAreNotSharedAcrossPolygons();
                buildingGeometryMesh = buildingGeometryMesh.ToPolygons(Project.Helper.DefaultMeshParameters);
                buildingGeometryMesh.ComputeNormals();

                buildingGeometryMesh.Transform(MatrixD3.Translation(boundingBoxCenter));
                buildingGeometryMesh.ApplyTransformation();

                buildingGeometryMesh.Mesh(Geometry, Project.Helper.DefaultMeshParameters);
            }

            this.Geometry.NotifyMeshChanged();
        }

        /// <summary>
        /// The lists are kept aligned by index. intersectables[i] and partMeshList[i] must both
        /// describe parts[i], which depends on PrepareRoomPartMeshes appending one mesh per part in
        /// order.
        /// </summary>
        private static List<IIntersectable<Vector3>> AddMeshParts(List<ISolid> parts,PolygonMesh mesh, SurfaceMeshParameters<Vector3> parameters, double tolerance)
        {
            var intersectables = new List<IIntersectable<Vector3>>(parts.Count);

            var partMeshList = new List<PolygonMesh>(parts.Count);

            intersectables.AddRange(parts.Select(ro => ro.CreateIntersectable()));

            Room.Room.PrepareRoomPartMeshes(parts, parameters, mesh, tolerance, partMeshList);

            for (int i = 0; i < parts.Count; ++i)
            {
                var intersectable = intersectables[i];

                // Each added solid is subtracted from the growing mesh before that part's own mesh
                // is imported into it.
                Room.Room.DoSubtract(mesh, null, intersectable, false);

                var itemMesh = partMeshList[i];

                // Slot i is emptied so that only the other parts' solids reach
                // RemovePolygonsInsideSolids, and it is restored afterwards. With three parts,
                // iteration 1 passes [s0, null, s2], and the caller gets back the full list.
                intersectables[i] = null;
                Room.Room.RemovePolygonsInsideSolids(itemMesh, intersectables, -1, false);
                intersectables[i] = intersectable;

                mesh.ImportChildren(itemMesh, 0, itemMesh.ChildrenIndexes.Count);
            }

            return intersectables;
        }


		private static void RemoveCutoutParts(List<ISolid> removedParts, List<IIntersectable<Vector3>> addedParts, PolygonMesh buildingGeometryMesh, ISurfaceMeshParameters<Vector3> meshParameters, double tolerance)
        {
            if (removedParts.Count == 0)
                return;

            var removedSolidIntersectables = new List<IIntersectable<Vector3>>();
            var partMeshList = new List<PolygonMesh>(removedParts.Count);

            // Any pending transformation is applied before the mesh is intersected with the
            // removed parts.
            buildingGeometryMesh.ApplyTransformation();

            for (int i = 0; i < removedParts.Count; ++i)
            {
                removedSolidIntersectables.Add(removedParts[i].CreateIntersectable());

                var roomPartMesh = removedParts[i].ToPolygons(meshParameters);

                // The boolean result is discarded; only the call's effect on the two meshes
                // matters here.
                _ = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.IntersectPolygonPolygon(buildingGeometryMesh, roomPartMesh, tolerance, false);
            }

            var buildingLocalIntersectable = buildingGeometryMesh.CreateIntersectable();

            Room.Room.PrepareRoomPartMeshes(removedParts, meshParameters, buildingGeometryMesh, tolerance, partMeshList);

            var cutIntersectable = removedSolidIntersectables[0];

            for (int i = 0; i < removedParts.Count; ++i)
            {
                // The first removed solid is passed as the second argument on every iteration,
                // together with each solid i in turn.
                Room.Room.DoSubtract(buildingGeometryMesh, cutIntersectable, removedSolidIntersectables[i], true);
            }

            for (int i = 0; i < removedParts.Count; ++i)
            {
                // Here the index i is passed, while AddMeshParts nulls the slot itself and passes
                // -1.
                Room.Room.RemovePolygonsInsideSolids(partMeshList[i], removedSolidIntersectables, i, true, 0.001); 
            }

            // partMeshList has to be in a sperate loop now because removing polygons in the for loop above affects the inside and outside
            // areas differently. This leads to the wrong result when doing the following subtraction for all parts
            for (int i = 0; i < removedParts.Count; ++i)
            {
                Room.Room.DoSubtractOutsideParts(partMeshList[i], addedParts, false, buildingLocalIntersectable, false, tolerance);
            }

            for (int i = 0; i < partMeshList.Count; ++i)
            {
                var itemMesh = partMeshList[i];

                // The trimmed cutout meshes are imported with the extra true flag, unlike the
                // plain import in AddMeshParts.
                buildingGeometryMesh.ImportChildren(itemMesh, 0, itemMesh.ChildrenIndexes.Count, true);
            }


            buildingGeometryMesh.ApplyTransformation();
        }


        public static List<ISceneNode<Vector3>> FindIntersectedNodes(ISceneManager<Vector3> sceneManager, ISceneNode<Vector3>[] removedParts, string semantic)
        {
            // The argument must be non-empty, so removedParts[0] below always exists. Its parent
            // defines the common frame for every geometry compared.
            ValidationHelper.ValidateNonNullOrEmptyArgument(removedParts, nameof(removedParts));

            var intersectedNodes = new List<ISceneNode<Vector3>>();

            var parentNode = removedParts[0].Parent;
            var nodes = removedParts.SelectMany(
                n => n.ThisAndAllChildren()).OfType<IGeometryNode<Vector3>>().ToList();

            var boundingBox = LorsaRa.Math.LinearAlgebra.Geometry.Helper.Merge(nodes.Select(n => n.GlobalBoundingBox).NonNull());

            var intersectedNodesInRoom = new List<ISceneNode<Vector3>>();
            // This is a broad phase: the hierarchy collects candidates whose bounds meet the
            // merged box within 1e-06. Only enabled nodes with a matching semantic are kept.
            sceneManager.BoundingVolumeHierarchy.AddIntersectables(intersectedNodesInRoom, boundingBox, 1e-06);

            intersectedNodesInRoom.Remove(n => !n.IsEnabledInStructure || n.Semantic() != semantic);

            var roomGeometries = new List<PolygonMesh>(nodes.Count);
            for (int i = 0; i < nodes.Count; ++i)
            {
                var roomGeom = (nodes[i].Geometry as IMeshable<ISurfaceMeshParameters<Vector3>, Vector3>)?.ToPolygons(Project.Helper.SimpleMeshParameters);
                if (roomGeom != null)
                {
                    // Each input geometry is brought into the parent's frame. A null
                    // transformation leaves the mesh as it is.
                    var transformation = LorsaRa.Modelling.Scene.Nodes.Helper.Transformation(nodes[i], parentNode);
                    if (transformation != null)
                        roomGeom.TransformAndApplyWithoutNotification(transformation);

                    roomGeometries.Add(roomGeom);
                }
            }

            // Candidates are expanded to all of their geometry descendants, and the semantic
            // filter is not applied again to those descendants. Nodes that belong to the input
            // itself are skipped.
            foreach (var intersectedNode in intersectedNodesInRoom.SelectMany(n => n.ThisAndAllChildren()).OfType<IGeometryNode<Vector3>>())
            {
                if (nodes.Contains(intersectedNode))
                    continue;

                var intersectedNodePolygonMesh = (intersectedNode.Geometry as IMeshable<ISurfaceMeshParameters<Vector3>, Vector3>)?.ToPolygons(Project.Helper.SimpleMeshParameters);
                if (intersectedNodePolygonMesh == null)
                    continue;
                
                var transformation = LorsaRa.Modelling.Scene.Nodes.Helper.Transformation(intersectedNode, parentNode);
                if (transformation != null)
                    intersectedNodePolygonMesh.Transform(transformation);

                intersectedNodePolygonMesh.ApplyTransformation(false);
                // A candidate is added once, on the first input geometry it intersects, and the
                // break stops further tests for that candidate.
                for (int i = 0; i < roomGeometries.Count; ++i)
                {
                    var intersected = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.IntersectPolygonPolygon(intersectedNodePolygonMesh, roomGeometries[i], 1e-06, false);
                    if (intersected)
                    {
                        intersectedNodes.Add(intersectedNode);
                        break;
                    }
                }
            }

            return intersectedNodes;
        }

        public class Activator : GeometryNode<PolygonMesh>.Activator
        {
            public override object CreateObject(IDeserializationData data)
            {
                // Missing Geometry or Material values default to null and are passed straight to
                // the constructor.
                return new CSGNode(data.GetPropertyValue<PolygonMesh>(nameof(Geometry), null),
                                      data.GetPropertyValue<IMaterial<Vector3>>(nameof(Material), null));
            }
        }

        public CSGNode(PolygonMesh polygonMesh, IMaterial<Vector3> material) : base(polygonMesh, material)
        {
        }
    }
}
