/*
 * Models a room as an exploded solid whose child surface nodes are tagged Ceiling, Wall or Floor,
 * and rebuilds those surfaces when the roof, a RoomObject child or a RoomCutout child changes.
 * GetExplodedGeometries drives the rebuild. It meshes the base surfaces, letting a roof mesh
 * replace the flat ceiling. It then merges RoomObject solids in, cuts RoomCutout solids out,
 * optimises the mesh and emits polygons ordered ceilings, walls, floors. FindOldNode,
 * CreateSurfaceNode and TryUpdateOldNode depend on that order to reuse and number child nodes. The
 * static helpers classify polygons by testing their centres, and short probes along their normals,
 * against the solid and surface containment of intersectables.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Materials;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Metadata = LorsaRa.Common.Metadata;
using Tolerances = LorsaRa.Math.Geometry.Tolerances;

namespace BuildingDesign.Room
{
    /// <summary>
    /// Owns an optional roof; its exploded child nodes carry Ceiling, Wall or Floor semantics and
    /// supply the reflectance and area properties.
    /// </summary>
    public class Room : ExplodedSolidNode
    {
        /// <summary>
        /// Tags the node with the Room semantic. The parameterless constructor skips this and is
        /// used here only by the Activator, which restores state from serialized data.
        /// </summary>
        public Room(ExtrudedGeometryVector geometry, IlluminationMaterial material)
            : base(geometry, material)
        {
            Project.Helper.SetSemantic(this, "Room");
        }

        private Room()
        {
        }

        /// <summary>
        /// Yields null when the base geometry is not an ExtrudedGeometryVector; Semantic,
        /// RemoveInvalidaRoomObjects and the Activator read its Height or BoundingBox.
        /// </summary>
        public new ExtrudedGeometryVector Geometry => base.Geometry as ExtrudedGeometryVector;

        /// <summary>
        /// Appends the four read-only descriptors registered in the static constructor to the base
        /// list, so the derived room values appear among the available properties.
        /// </summary>
        public override IEnumerable<IProperty> AvailableProperties => LorsaRa.Common.Collections.Helper.Concat(base.AvailableProperties, FloorReflectanceProperty, CeilingReflectanceProperty, WallsReflectanceProperty, AreaProperty);

        public Roof.Roof Roof
        {
            get { return _roof; }
            // Assigned through SetValue under the name "Roof", which DoOnPropertyChanged matches
            // to rebuild the surfaces; the Activator writes _roof directly and hooks up its change
            // events itself.
            set { SetValue("Roof", value, ref _roof); }
        }

        /// <summary>
        /// Reads only the first direct child tagged Ceiling, so a room with several ceilings
        /// reports the first one's material reflectance; 0 when no such geometry child exists.
        /// </summary>
        public double CeilingReflectance => Project.Helper.FirstOrDefaultDirectSemanticChild(this, "Ceiling") is IGeometryNode<Vector3> ceilingNode ? 
            (ceilingNode.Material as IIlluminationMaterial).Reflectance : 0;
        public double FloorReflectance => Project.Helper.FirstOrDefaultDirectSemanticChild(this, "Floor") is IGeometryNode<Vector3> floorNode ? 
            (floorNode.Material as IIlluminationMaterial).Reflectance : 0;
        
        /// <summary>
        /// One value per wall child, in child order; an empty array when there are no walls.
        /// </summary>
        public double[] WallsReflectance => Walls.Select(w => (w.Material as IIlluminationMaterial).Reflectance).ToArray();
        /// <summary>
        /// Filters by semantic first, then keeps only geometry nodes, so a Wall-tagged child
        /// without geometry is skipped.
        /// </summary>
        public IEnumerable<IGeometryNode<Vector3>> Walls => Children.Where(n => Project.Helper.Semantic(n) == "Wall").OfType<IGeometryNode<Vector3>>();

        /// <summary>
        /// Sums the areas of all direct Floor children whose geometry implements IArea; other floor
        /// geometries add nothing, so the result is 0 when no floor qualifies. The value is
        /// computed on every read.
        /// </summary>
        public double Area
        {
            get
            {
                var area = 0.0;
                foreach (var floorNode in Project.Helper.FindDirectSemanticChildren(this, "Floor"))
                {
                    if (floorNode is IGeometryNode<Vector3> gn && gn.Geometry is IArea area2)
                        area += area2.Area;
                }
                return area;
            }
        }

        /// <summary>
        /// Stores the roof as a reference under "Roof", the key the Activator reads back.
        /// </summary>
        public override void Serialize(ISerializationData data)
        {
            base.Serialize(data);
            data.AddReferenceType<Roof.Roof>(Roof, "Roof");
        }

        #region Check if is cutout

        /// <summary>
        /// Builds one test object from the meshed Wall, Floor and Ceiling children only; room
        /// objects, cutouts and other children are ignored. The shared mesh is flipped before the
        /// intersectable is created.
        /// </summary>
        public LorsaRa.Math.LinearAlgebra.Geometry.IIntersectable<LorsaRa.Math.LinearAlgebra.Vector3> GetRoomInterectable()
        {
            var roomMesh = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreatePolygonMesh(Project.Helper.SimpleMeshParameters);

            for (int i = 0; i < Children.Count; i++)
            {
                string semantic = Project.Helper.Semantic(Children[i]);
                if (semantic == "Wall" || semantic == "Floor" || semantic == "Ceiling")
                {
                    if (Children[i] is IGeometryNode<Vector3> node && node.Geometry is IMeshable<ISurfaceMeshParameters<Vector3>, Vector3> meshable)
                    {
                        // The shared mesh already holds the points of earlier children, so the
                        // count marks where this child's points will begin.
                        int countBeforeNodeMesh = roomMesh.Points.Count;

                        meshable.Mesh(roomMesh, Project.Helper.SimpleMeshParameters);
                        roomMesh.ApplyTransformation(false);
                        // Transforms only the points just appended into global space; transforming
                        // the whole list would move earlier children's points a second time.
                        // Example: 40 points before and 64 after transforms 24 points starting at
                        // index 40.
                        LorsaRa.Math.LinearAlgebra.Helper.TransformPoints(roomMesh.Points, Children[i].GlobalTransformation, countBeforeNodeMesh, roomMesh.Points.Count - countBeforeNodeMesh);
                    }
                }
            }

            roomMesh.Flip();

            // Null when no child produced a polygon, e.g. a room with no meshable Wall, Floor or
            // Ceiling children.
            if (roomMesh.ChildrenIndexes.Count == 0)
                return null;

            return roomMesh.CreateIntersectable();
        }

        /// <summary>
        /// Removes polygons whose centre lies in any solid other than the one at skippedIndex. A
        /// centre strictly inside a solid removes the polygon outright. A centre on a solid's
        /// surface removes it only when a short segment through the centre hits that solid at a
        /// face whose normal opposes the polygon normal, or, with skippedIndex set, when the solid
        /// comes after skippedIndex. Polygons with a NaN or zero normal are removed as well. Tests
        /// run in parallel and removals are applied afterwards in one serial pass.
        /// </summary>
        public static void RemovePolygonsInsideSolids(PolygonMesh mesh, List<IIntersectable<Vector3>> solids, int skippedIndex, bool meshWillBeReversed, double tolerance = 0.001)
        {
            // A concurrent bag because the parallel body adds indexes from several threads at
            // once.
            ConcurrentBag<int> removedPolygons = new ConcurrentBag<int>();

            // Do for parallel
            Parallel.For(0, mesh.ChildrenIndexes.Count,
                () => new MeshData(),
                (i, state, data) =>
                {
                    // data is this worker's own MeshData from the init delegate, so clearing and
                    // refilling it for polygon i needs no locking and no new allocation.
                    data.Points.Clear();
                    mesh.ChildrenIndexes[i].GetValues(mesh.Points, data.Points);

                    Vector3 normal = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.NewellsNormal(data.Points);
                    Vector3 center = LorsaRa.Math.LinearAlgebra.Helper.Average(data.Points);

                    // Degenerate polygons, such as ones with collinear or repeated points, yield
                    // no usable normal and are always dropped.
                    if (normal.IsNaN() || normal.IsZero)
                    {
                        removedPolygons.Add(i);
                        return data;
                    }

                    for (int j = 0; j < solids.Count; j++)
                    {
                        // With skippedIndex -1 no index matches, so every solid is tested.
                        if (j == skippedIndex)
                            continue;

                        var solid = solids[j];
                        if (solid != null && solid.SolidContains(center, tolerance))
                        {
                            if (solid.SurfaceContains(center, tolerance))
                            {
                                data.Intersections.Clear();
                                bool ok = false;

                                // Both branches probe the same segment, 0.002 long and centred on
                                // the polygon centre; meshWillBeReversed only sets the direction
                                // it runs. Example: centre (0,1,0) and normal (0,1,0): the
                                // reversed case runs down from (0,1.001,0) to (0,0.999,0), the
                                // other runs up from (0,0.999,0).
                                if (meshWillBeReversed)
                                {
                                    Vector3 start = center + normal * 0.001;
                                    Vector3 direction = normal * -0.002;
                                    solid.IntersectionPoints(data.Intersections, start, direction, LineTypes.OnlyBetweenStartAndEnd, tolerance);

                                    for (int k = 0; k < data.Intersections.Count; k++)
                                    {
                                        // A hit whose face normal points against the polygon
                                        // normal means the solid's surface at that spot faces the
                                        // opposite way to the polygon.
                                        if (data.Intersections[k].Normal.DotProduct(normal) < 0)
                                        {
                                            ok = true;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    Vector3 start = center - normal * 0.001;
                                    Vector3 direction = normal * 0.002;
                                    solid.IntersectionPoints(data.Intersections, start, direction, LineTypes.OnlyBetweenStartAndEnd, tolerance);

                                    for (int k = 0; k < data.Intersections.Count; k++)
                                    {
                                        if (data.Intersections[k].Normal.DotProduct(normal) < 0)
                                        {
                                            ok = true;
                                            break;
                                        }
                                    }
                                }

                                // Fallback when no opposing face was hit: solids listed after
                                // skippedIndex still claim the polygon, solids before it do not.
                                if (!ok && skippedIndex >= 0)
                                    ok = j > skippedIndex;

                                if (!ok)
                                    continue; // Skip, this solid doesn't have hellish normals

                                removedPolygons.Add(i);
                                break;
                            }
                            else
                            {
                                // The centre is inside the solid but not on its boundary, so no
                                // ray test is needed.
                                removedPolygons.Add(i);
                                break;
                            }
                        }
                    }

                    return data;
                },

                _ => { });

            // Do serial, cannot run in parallel
            if (removedPolygons.Count > 0)
            {
                // Sorted and removed from the highest index down, so each RemoveChild leaves the
                // lower indexes still waiting unchanged. Example: collected {7,2,5} removes 7,
                // then 5, then 2.
                var indexes = removedPolygons.ToList();
                indexes.Sort();

                for (int i = indexes.Count - 1; i >= 0; i--)
                {
                    mesh.RemoveChild(indexes[i]);
                }

                // Invalidated once after the whole batch rather than after every removal.
                mesh.InvalidateCachedValues();
            }
        }

        /// <summary>
        /// Scratch buffers owned by a single worker of RemovePolygonsInsideSolids: the current
        /// polygon's points and the ray hits.
        /// </summary>
        private class MeshData
        {
            public List<Vector3> Points { get; } = new List<Vector3>();
            public List<PointIntersection<Vector3>> Intersections { get; } = new List<PointIntersection<Vector3>>();
        }

        /// <summary>
        /// Rotates the polygon's points in place so the vertex chosen by GetPolygonOriginIndex
        /// comes first, keeping cyclic order and winding. Does nothing for a null polygon, a NaN
        /// plane normal, or when the origin is already first or not found. Example: [A,B,C,D] with
        /// origin 2 becomes [C,D,A,B] after moving the first point to the end twice.
        /// </summary>
        public static void SortPolygonPoints(Polygon polygon)
        {
            if (polygon == null)
                return;

            Vector3 normal = polygon.PlaneNormal;
            if (normal.IsNaN())
                return;

            double d = polygon.PlaneD;
            INotifyChangedList<Vector3> points = polygon.Points;
            int originIndex = GetPolygonOriginIndex(points, normal, d);
            if (originIndex > 0)
            {
                // Change notifications are held back during the rotation; the cached values are
                // invalidated once afterwards.
                using (points.SuppressChangeNotifications())
                {
                    for (int i = 0; i < originIndex; i++)
                    {
                        Vector3 first = points[0];
                        points.RemoveAt(0);
                        points.Add(first);
                    }
                }

                polygon.InvalidateCachedValues();
            }
        }

        /// <summary>
        /// Meshes each part and intersects it with the room mesh and with every part mesh already
        /// in meshes, so every pair among the room and the parts is intersected once. Part meshes
        /// are appended in roomParts order; when meshes starts empty, meshes[i] belongs to
        /// roomParts[i], and the callers index them that way.
        /// </summary>
        public static void PrepareRoomPartMeshes(
            List<ISolid> roomParts,
            ISurfaceMeshParameters<Vector3> parameters,
            PolygonMesh roomMesh,
            double tolerance,

            List<PolygonMesh> meshes)
        {
            for (int i = 0; i < roomParts.Count; i++)
            {
                PolygonMesh partMesh = roomParts[i].ToPolygons(parameters);

                roomMesh.IntersectPolygonPolygon(partMesh, tolerance);

                for (int j = 0; j < meshes.Count; j++)
                {
                    meshes[j].IntersectPolygonPolygon(partMesh, tolerance);
                }

                meshes.Add(partMesh);
            }
        }

        /// <summary>
        /// Collects solids for one semantic. For each enabled direct child of root carrying it, the
        /// method walks that child and all its descendants and takes every enabled geometry node
        /// whose geometry is an ISolid. Each solid is cloned and moved into root's coordinate
        /// space, leaving the node's own geometry untouched. Returns an empty list when nothing
        /// matches; a null root or empty semantic fails validation.
        /// </summary>
        public static List<ISolid> FindRoomPartGeometries(ISceneNode<Vector3> root, string semantic)
        {
            ValidationHelper.ValidateNonNullArgument(root, nameof(root));
            ValidationHelper.ValidateNonNullOrEmptyArgument(semantic, nameof(semantic));

            List<ISolid> roomParts = new List<ISolid>();

            foreach (ISceneNode<Vector3> partRootNode in root.Children)
            {
                if (!partRootNode.IsEnabledInStructure || Project.Helper.Semantic(partRootNode) != semantic)
                    continue;

                foreach (ISceneNode<Vector3> partNode in partRootNode.ThisAndAllChildren())
                {
                    if (!(partNode is IGeometryNode<Vector3> node) || !partNode.IsEnabledInStructure)
                        continue;

                    if (!(node.Geometry is ISolid originalSolid))
                        continue;

                    ISolid solid = LorsaRa.Common.Helper.CloneOrDefault(originalSolid); // Clone object, cannot cost changes
                    // Transformation relative to root; when it is null the clone keeps its local
                    // coordinates.
                    ITransformation<Vector3, double> transformation = node.Transformation(root);
                    if (transformation != null)
                        solid.Transform(transformation);

                    roomParts.Add(solid);
                }
            }

            return roomParts;
        }

        #endregion

        /// <summary>
        /// Picks a repeatable first vertex. The points are transformed into a frame looking along
        /// the plane normal, and the method returns the index of the lowest point in that frame,
        /// breaking ties within 0.0001 by the smaller other coordinate. Returns -1 for null or
        /// empty input.
        /// </summary>
        public static int GetPolygonOriginIndex(IList<Vector3> polygonPoints, Vector3 planeNormal, double planeD)
        {
            if (polygonPoints.IsNullOrEmpty())
                return -1;

            bool isVertical = false;

            Vector3 direction;
            // A normal along +Y or -Y, meaning a horizontal plane, cannot use Y as the up
            // direction, so Z is used instead, negated for an upward normal. isVertical marks this
            // case and makes X1 the primary coordinate instead of X2.
            double dotProduct = planeNormal.DotProduct(Vector3.E2);
            if (dotProduct.Equal(1, 1E-12))
            {
                direction = Vector3.E3Negated;
                isVertical = true;
            }
            else if (dotProduct.Equal(-1, 1E-12))
            {
                direction = Vector3.E3;
                isVertical = true;
            }
            else
            {
                direction = Vector3.E2;
            }

            // The inverse of the view transform maps world points into the plane's frame; only X1
            // and X2 are compared below, and X3 is ignored.
            MatrixD3 inverse = LorsaRa.Modelling.Scene.Nodes.D3.ProjectionCameraNode.CreateTransformation(planeNormal.Negated, direction).Inverse; // D3 projection is expecting direction, applies negated
            List<Vector3> list = polygonPoints.ToList();
            inverse.TransformPoints(list);

            int originIndex = -1;
            Vector2 point;
            // The primary coordinate starts at MaxValue, so the first point always wins and
            // overwrites the secondary start value as well.
            if (isVertical)
            {
                point = Vector2.MaxValue;
                point.X2 = double.MinValue;
            }
            else
            {
                point = Vector2.MaxValue;
                point.X1 = double.MinValue;
            }

            for (int i = 0; i < list.Count; i++)
            {
                Vector3 newPoint = list[i];
                if (isVertical)
                {
                    // Horizontal-plane case: the smallest X1 wins, then the smallest X2 among
                    // points within 0.0001 of it.
                    if (newPoint.X1 < point.X1 - 0.0001)
                    {
                        point.X1 = newPoint.X1;
                        point.X2 = newPoint.X2;
                        originIndex = i;
                    }
                    else if (newPoint.X1.Equal(point.X1, 0.0001) && newPoint.X2 < point.X2)
                    {
                        point.X2 = newPoint.X2;
                        originIndex = i;
                    }
                }
                else if (newPoint.X2 < point.X2 - 0.0001)
                {
                    point.X1 = newPoint.X1;
                    point.X2 = newPoint.X2;
                    originIndex = i;
                }
                else if (newPoint.X2.Equal(point.X2, 0.0001) && newPoint.X1 < point.X1)
                {
                    point.X1 = newPoint.X1;
                    originIndex = i;
                }
            }

            return originIndex;
        }

        /// <summary>
        /// Removes room-mesh polygons whose centre lies in the part solid. Polygons strictly inside
        /// are always removed. For polygons on the part's surface, a probe point is moved
        /// 2×tolerance times the Newell normal, backwards for a normal part and forwards for a
        /// cutout. Such a polygon goes when the probe is outside the room or inside the part. With
        /// a null roomGeometry, surface polygons are kept.
        /// </summary>
        public static void DoSubtract(PolygonMesh roomMesh, IIntersectable<Vector3> roomGeometry, IIntersectable<Vector3> roomPartGeometry, bool roomIsCutOut, double tolerance = 1E-6)
        {
            List<Vector3> pointsBuffer = new List<Vector3>();

            // Walks backwards so that RemoveChild does not shift the indexes still to be visited.
            for (int i = roomMesh.ChildrenIndexes.Count - 1; i >= 0; i--)
            {
                pointsBuffer.Clear();
                roomMesh.ChildrenIndexes[i].GetValues(roomMesh.Points, pointsBuffer);

                Vector3 center = LorsaRa.Math.LinearAlgebra.Helper.Average(pointsBuffer);
                if (roomPartGeometry.SolidContains(center, tolerance))
                {
                    // Is inside, has to be removed or reversed
                    if (roomPartGeometry.SurfaceContains(center, tolerance))
                    {
                        Vector3 normal = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.NewellsNormal(pointsBuffer);
                        // Example with tolerance 1E-6: the probe offset is 2E-6 times the normal,
                        // positive for a cutout and negative otherwise.
                        if (roomIsCutOut)
                            normal.Product(2 * tolerance);
                        else
                            normal.Product(-2 * tolerance);

                        // We have plane, where is polygon that we want to use as base plane for checking solid, choose point that we will use for check if it is inside solid
                        center.Plus(normal);

                        // Do not remove interiors!
                        if (roomGeometry != null)
                        {
                            if (!roomGeometry.SolidContains(center, tolerance) || roomPartGeometry.SolidContains(center, tolerance))
                                roomMesh.RemoveChild(i);
                        }
                    }
                    else
                    {
                        roomMesh.RemoveChild(i);
                    }
                }
            }
        }

        /// <summary>
        /// Removes cutout-mesh polygons that are outside all given solids or lie on the surface of
        /// any of them; degenerate polygons are removed too. With a roof, a polygon strictly
        /// outside every solid is kept when it is off the room mesh surface and
        /// IsPointUnderTheCeiling, needing one hit, finds a downward-facing room surface above it.
        /// A null roomMeshIntersectable skips that check.
        /// </summary>
        public static void DoSubtractOutsideParts(PolygonMesh cutoutMesh, List<IIntersectable<Vector3>> solids, bool containsRoof, IIntersectable<Vector3> roomMeshIntersectable, bool testAllPoints, double tolerance = 1E-6)
        {
            List<Vector3> pointsBuffer = new List<Vector3>();
            List<PointIntersection<Vector3>> buffer = new List<PointIntersection<Vector3>>();

            for (int i = cutoutMesh.ChildrenIndexes.Count - 1; i >= 0; i--)
            {
                pointsBuffer.Clear();
                cutoutMesh.ChildrenIndexes[i].GetValues(cutoutMesh.Points, pointsBuffer);

                Vector3 normal = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.NewellsNormal(pointsBuffer);
                Vector3 center = LorsaRa.Math.LinearAlgebra.Helper.Average(pointsBuffer);

                if (normal.IsNaN() || normal.IsZero)
                {
                    cutoutMesh.RemoveChild(i);
                    continue;
                }

                // surface stays true only for centres outside every solid. A centre inside some
                // solid counts as outside just when it lies on any solid's surface, and then the
                // roof check is skipped.
                bool outside = !solids.Any(s => s.SolidContains(center, tolerance));
                bool surface = true;
                if (!outside)
                {
                    outside = solids.Any(s => s.SurfaceContains(center, tolerance));
                    surface = false;
                }

                // Test if polygon is under the roof
                if (outside && containsRoof && surface)
                {
                    if (roomMeshIntersectable != null && !roomMeshIntersectable.SurfaceContains(center, tolerance))
                        outside = !IsPointUnderTheCeiling(roomMeshIntersectable, buffer, normal, center, tolerance, 1);
                }

                if (outside)
                    cutoutMesh.RemoveChild(i);
            }
        }

        /// <summary>
        /// Casts vertical rays from a point just off the polygon. It counts one for a room surface
        /// above whose normal points down (Y at most -0.05) and, when more than one hit is
        /// required, one for a surface below whose normal points up (Y at least 0.05). Returns true
        /// when the count reaches requiredIntersectionCount; a centre on the room surface returns
        /// false at once. intersections is a buffer owned by the caller and is cleared before each
        /// cast.
        /// </summary>
        private static bool IsPointUnderTheCeiling(
            IIntersectable<Vector3> roomIntersectable, 
            List<PointIntersection<Vector3>> intersections, 
            Vector3 normal, 
            Vector3 center, 
            double tolerance, 
            int requiredIntersectionCount = 2)
        {
            // Lets test if polygon is under the roof geometry (proper roof tile, not plane)
            // Expecting room mesh is closed -> two intersections

            if (roomIntersectable.SurfaceContains(center, tolerance))
                return false; // Is on top of roof and is not intended to be used

            // The start is moved 2×tolerance along the polygon normal so the ray does not begin on
            // the polygon. Example: tolerance 1E-6, normal (1,0,0) and centre (3,1,2) give
            // (3.000002,1.000002,2) after the upward nudge below.
            Vector3 start = center;
            start.Plus(normal * (tolerance * 2));

            // Test that polygon is in front of roof geometry
            if (!normal.DotProduct(Vector3.E2Negated).Equal(1, 1E-12))
            {
                // Every polygon except one facing straight down also gets this upward nudge of
                // 2×tolerance.
                start.Plus(new Vector3(0, tolerance * 2, 0));
            }

            int count = 0;

            // This direction is the same in alls sides and roof geometry usually is not under the floor level
            // and we have ensured before that room is below roof plane
            Vector3 direction = new Vector3(0, 1000, 0);
            // A long upward ray with OnlyStart; only the first downward-facing hit matters, so the
            // loop breaks after counting it.
            intersections.Clear();
            roomIntersectable.IntersectionPoints(intersections, start, direction, LineTypes.OnlyStart, tolerance);

            for (int k = 0; k < intersections.Count; k++)
            {
                if (intersections[k].Normal.X2 > -1 * 0.05) // Not facing down
                    continue;

                count++;
                break;
            }

            // The downward cast runs only when two hits are required.
            // RemovePolygonsIfTheyAreUnderTheCeiling uses the default 2; DoSubtractOutsideParts
            // passes 1.
            if (requiredIntersectionCount > 1)
            {
                direction.X2 = -1000;
                intersections.Clear();

                roomIntersectable.IntersectionPoints(intersections, start, direction, LineTypes.OnlyStart, tolerance);

                for (int k = 0; k < intersections.Count; k++)
                {
                    if (intersections[k].Normal.X2 < 1 * 0.05) // Not facing up
                        continue;

                    count++;
                    break;
                }

                // Within this branch, a polygon whose normal does not point up has its requirement
                // forced to 2.
                if (normal.X2 < 1E-12)
                {
                    requiredIntersectionCount = 2;
                }
            }

            return count >= requiredIntersectionCount;
        }

        /// <summary>
        /// Removes part polygons that have a downward-facing room surface above them and an
        /// upward-facing one below, using the default of two required hits. The pass runs backwards
        /// so removals keep the pending indexes valid.
        /// </summary>
        private static void RemovePolygonsIfTheyAreUnderTheCeiling(PolygonMesh geometryMesh, IIntersectable<Vector3> roomIntersectable, double tolerance = 1E-6)
        {
            List<Vector3> points = new List<Vector3>();
            List<PointIntersection<Vector3>> buffer = new List<PointIntersection<Vector3>>();

            for (int i = geometryMesh.ChildrenIndexes.Count - 1; i >= 0; i--)
            {
                points.Clear();
                geometryMesh.ChildrenIndexes[i].GetValues(geometryMesh.Points, points);

                if (IsPointUnderTheCeiling(roomIntersectable, buffer, 
                    LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.NewellsNormal(points), 
                    LorsaRa.Math.LinearAlgebra.Helper.Average(points), 
                    tolerance))
                {
                    geometryMesh.RemoveChild(i);
                }
            }
        }

        /// <summary>
        /// Probes a point 2×tolerance along normal from center and reports whether any allowed
        /// solid contains it. A negative maxSolidIndex allows all solids; otherwise the allowed
        /// ones are those up to maxSolidIndex plus the one at roomGeometryIndex. Example: 5 solids,
        /// maxSolidIndex 1 and roomGeometryIndex 4 test indexes 0, 1 and 4.
        /// </summary>
        private static bool SolidContains(List<IIntersectable<Vector3>> solids, Vector3 center, Vector3 normal, int maxSolidIndex, int roomGeometryIndex, double tolerance)
        {
            normal.Product(2 * tolerance);

            center.Plus(normal);

            if (maxSolidIndex < 0)
            {
                for (int i = 0; i < solids.Count; i++)
                {
                    if (solids[i].SolidContains(center, tolerance))
                        return true;
                }
            }
            else
            {
                for (int j = 0; j < solids.Count; j++)
                {
                    if ((j > maxSolidIndex && j != roomGeometryIndex))
                        continue;

                    if (solids[j].SolidContains(center, tolerance))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Chooses how RemovePolygonsInsideSolids2 treats a centre that lies on a solid surface:
        /// which side the probe goes to and which solids it may land in.
        /// </summary>
        private enum RemoveMode
        {
            AddedPartMesh,
            RemovedPartMesh,
            RoomMesh,
            RoomMeshRemovedPart
        }

        /// <summary>
        /// Serial removal pass. A polygon is dropped when its centre is strictly inside any solid
        /// other than skippedIndex, or lies on such a solid's surface and the mode's probe lands in
        /// an allowed solid. If the probe fails, the next solid is tried. Degenerate polygons are
        /// removed. meshIndex bounds the allowed solids, and roomGeometryIndex stays allowed
        /// throughout.
        /// </summary>
        private static void RemovePolygonsInsideSolids2(
            PolygonMesh mesh, 
            List<IIntersectable<Vector3>> solids, 
            int meshIndex, 
            int skippedIndex, 
            int roomGeometryIndex,
            RemoveMode removeMode,
            double tolerance = 0.001)
        {
            List<Vector3> pointsBuffer = new List<Vector3>();

            // Do serial, cannot run in parallel
            for (int i = mesh.ChildrenIndexes.Count - 1; i >= 0; i--)
            {
                pointsBuffer.Clear();
                mesh.ChildrenIndexes[i].GetValues(mesh.Points, pointsBuffer);

                Vector3 normal = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.NewellsNormal(pointsBuffer);
                Vector3 center = LorsaRa.Math.LinearAlgebra.Helper.Average(pointsBuffer);

                if (normal.IsNaN() || normal.IsZero)
                {
                    mesh.RemoveChild(i);
                    continue;
                }

                // The normal is reversed at most once per polygon, even when several touching
                // solids are tested, so every probe uses the same side.
                bool normalFlipped = false;

                for (int j = 0; j < solids.Count; j++)
                {
                    if (j == skippedIndex)
                        continue;

                    var solid = solids[j];
                    if (solid != null && solid.SolidContains(center, tolerance))
                    {
                        if (solid.SurfaceContains(center, tolerance))
                        {
                            bool ok = false;

                            // RoomMesh: probes behind the polygon; with meshIndex -1, as
                            // AddRoomObjectsMeshParts passes, every solid is allowed.
                            if (removeMode == RemoveMode.RoomMesh)
                            {
                                if (!normalFlipped)
                                {
                                    normal.Negate();
                                    normalFlipped = true;
                                }
                                ok = SolidContains(solids, center, normal, meshIndex, roomGeometryIndex, tolerance);
                            }
                            else if (removeMode == RemoveMode.AddedPartMesh)
                            {
                                if (!normalFlipped)
                                {
                                    normal.Negate();
                                    normalFlipped = true;
                                }

                                // A touching solid listed after this part's own index, other than
                                // the room geometry, never removes the polygon. Example: part 1 of
                                // three objects, with the room at index 3: touching solid 2 is
                                // ignored, while touching solid 0 starts a probe against solids 0,
                                // 1 and 3.
                                if (j > meshIndex && j != roomGeometryIndex)
                                    ok = false;
                                else
                                    ok = SolidContains(solids, center, normal, meshIndex, roomGeometryIndex, tolerance);
                            }
                            else if (removeMode == RemoveMode.RemovedPartMesh)
                            {
                                if (!normalFlipped)
                                {
                                    normal.Negate();
                                    normalFlipped = true;
                                }

                                if (j > meshIndex && j != roomGeometryIndex)
                                    ok = false;
                                else
                                    ok = SolidContains(solids, center, normal, meshIndex, roomGeometryIndex, tolerance);

                                // Second try: probes on the original front side, since
                                // normal.Negated undoes the earlier reversal, and allows every
                                // solid.
                                if (!ok)
                                    ok = SolidContains(solids, center, normal.Negated, solids.Count - 1, roomGeometryIndex, tolerance);
                            }
                            else if (removeMode == RemoveMode.RoomMeshRemovedPart)
                            {
                                // RoomMeshRemovedPart: probes in front of the polygon with the
                                // normal unreversed.
                                ok = SolidContains(solids, center, normal, meshIndex, roomGeometryIndex, tolerance);
                            }


                            if (!ok)
                                continue; // Skip, this solid doesn't have hellish normals

                            mesh.RemoveChild(i);
                            break;
                        }
                        else
                        {
                            // The centre is strictly inside the solid, so the polygon is removed
                            // without probing.
                            mesh.RemoveChild(i);
                            break;
                        }
                    }
                }
            }
        }

        #region ExplodedSolidNode

        /// <summary>
        /// Adding, replacing or clearing the roof changes the room's surfaces, so they are rebuilt
        /// after the base handling.
        /// </summary>
        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            if (propertyName == "Roof")
                ExplodeToSurfaces();
        }

        /// <summary>
        /// Edits inside the roof object rebuild the surfaces. Changes from the Children collection
        /// go through OnChildrenPropertyChanged, which rebuilds only for RoomObject or RoomCutout
        /// children.
        /// </summary>
        protected override void OnSubChanged(object sender, EventArgs e, object data)
        {
            base.OnSubChanged(sender, e, data);

            if (sender == Roof)
            {
                ExplodeToSurfaces();
            }
            else if (sender == Children)
            {
                OnChildrenPropertyChanged(sender, e);
            }
        }

        /// <summary>
        /// Drops parts without a bounding box. Also drops parts whose box misses the room's box,
        /// every wall's box and, when checkAgainstOtherParts is set, every other part's box.
        /// Nothing is filtered when the room geometry has no box. Because the loop runs from the
        /// end, parts already dropped at higher indexes no longer count as neighbours.
        /// </summary>
        private void RemoveInvalidaRoomObjects(List<ISolid> roomParts, List<IGeometryNode<Vector3>> walls, bool checkAgainstOtherParts)
        {
            IBoundingBox<Vector3> roomBB = Geometry.BoundingBox;
            if (roomBB == null)
                return;

            bool hasIntersection = false;

            // Find parts that are not inside the room, and remove them
            for (int i = roomParts.Count - 1; i >= 0; i--)
            {
                IBoundingBox<Vector3> partBB = roomParts[i].BoundingBox;
                if (partBB == null)
                {
                    roomParts.RemoveAt(i);
                    continue;
                }

                hasIntersection = roomBB.Intersects(partBB);

                if (!hasIntersection)
                {
                    // Test if part is intersectsing another room object
                    for (int j = walls.Count - 1; j >= 0; j--)
                    {
                        var w = walls[j].BoundingBox;
                        if (w == null)
                            continue;

                        hasIntersection = w.Intersects(partBB);
                        if (hasIntersection)
                            break;
                    }

                    // Test if part is intersecsting another roomobject
                    if (!hasIntersection && checkAgainstOtherParts)
                    {
                        for (int j = roomParts.Count - 1; j >= 0; j--)
                        {
                            if (i == j)
                                continue;

                            var roPartBb = roomParts[j].BoundingBox;
                            if (roPartBb == null)
                                continue;

                            hasIntersection = roPartBb.Intersects(partBB);
                            if (hasIntersection)
                                break;
                        }
                    }

                }

                if (!hasIntersection)
                    roomParts.RemoveAt(i);
            }
        }

        /// <summary>
        /// Decides whether a child change needs a rebuild. A collection change rebuilds when the
        /// added node, or the removed node when nothing was added, is a RoomObject or RoomCutout. A
        /// property change rebuilds when a child's semantic moves to or from those values. It also
        /// rebuilds when such a child changes anything but enabled or visible state, Position, or a
        /// property whose name starts with IlluminatedMesh.
        /// </summary>
        private void OnChildrenPropertyChanged(object sender, EventArgs e)
        {
            if (e is IndexedItemsChangedEventArgs<int>)
            {
                var data = e as PropertyChangedEventArgs;
                var newNode = data.NewValue as ISceneNode<Vector3>;
                var oldNode = data.OldValue as ISceneNode<Vector3>;

                if (!TypeHelper.IsNull(newNode))
                {
                    string semantic = Project.Helper.Semantic(newNode);
                    if (semantic == "RoomObject" ||
                        semantic == "RoomCutout")
                    {
                        ExplodeToSurfaces();
                        return;
                    }
                }
                else if (!TypeHelper.IsNull(oldNode))
                {
                    // Reached only when the new value is null, so a replacement is judged by the
                    // new node alone.
                    string semantic = Project.Helper.Semantic(oldNode);
                    if (semantic == "RoomObject" ||
                        semantic == "RoomCutout")
                    {
                        ExplodeToSurfaces();
                        return;
                    }
                }
            }
            else if (e is SubPropertyChangedEventArgs)
            {
                var arg = e as SubPropertyChangedEventArgs;

                var senderNode = arg.Sender as ISceneNode<Vector3>;
                if (TypeHelper.IsNull(senderNode))
                    return;

                string semantic = Project.Helper.Semantic(senderNode);

                if (arg.Arguments is LorsaRa.Common.Collections.DynamicProperties.PropertyChangedEventArgs p &&
                    p.Property == Project.Helper.SemanticProperty)
                {
                    if ("RoomObject".Equals(p.OldValue) || 
                        "RoomObject".Equals(p.NewValue) ||
                        "RoomCutout".Equals(p.OldValue) ||
                        "RoomCutout".Equals(p.NewValue))
                    {
                        ExplodeToSurfaces();
                        return;
                    }
                }
                else if (semantic == "RoomObject" || semantic == "RoomCutout")
                {
                    // When no last sub-argument is available, the kind of change is unknown and
                    // the surfaces are always rebuilt.
                    EventArgs lastArgument = e.LastSubArguments();
                    if (lastArgument != null)
                    {
                        // Do not recreate on some specials changes
                        string changedProperty = lastArgument.SinglePropertyName();

                        if (changedProperty != "IsEnabledInStructure" &&
                            changedProperty != "IsVisibleInStructure" &&
                            changedProperty != "IsVisible" &&
                            changedProperty != "Position" &&
                            lastArgument.PropertyName()?.StartsWith("IlluminatedMesh") != true)
                        {
                            ExplodeToSurfaces();
                            return;
                        }
                    }
                    else
                    {
                        ExplodeToSurfaces();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Classifies a planar surface by its normal after the geometry's own transformation is
        /// applied. A normal pointing up within 1E-6 gives Floor or Ceiling. Any downward component
        /// beyond 1E-6 gives Ceiling. Everything else, including upward slopes, gives Wall.
        /// Non-planar surfaces and those without a bounding box give null, which
        /// GetExplodedGeometries places with the floors.
        /// </summary>
        private string Semantic(ISurface<Vector3> geometry)
        {
            IPlanarGeometry planar = geometry as IPlanarGeometry;
            if (planar == null || planar.BoundingBox == null)
                return null;

            Vector3 planeNormal = planar.PlaneNormal;
            if (planar is IGeometryWithTransformation<Vector3> haveTransformation && haveTransformation.Transformation != null)
            {
                haveTransformation.Transformation.TransformVector(ref planeNormal);
            }  

            double dot = planeNormal.DotProduct(Vector3.E2);
            // An upward-facing surface counts as Floor when the Y of its bounding-box position is
            // below three quarters of the room height. Example: height 3 gives a 2.25 threshold,
            // so Y 0.0 is Floor and Y 2.6 is Ceiling. A missing box defaults to Floor.
            if (dot.Equal(1, 1E-6))
            {
                IBoundingBox<Vector3> partBB = planar.BoundingBox;
                IBoundingBox<Vector3> roomBB = Geometry.Base.BoundingBox;

                if (partBB == null || roomBB == null)
                    return "Floor";
                else if (planar.BoundingBox.Position.X2 < Geometry.Height * 0.75)
                    return "Floor";
                else
                    return "Ceiling";
            }
            else if (dot < -1E-6)
            {
                return "Ceiling";
            }
            else
            {
                return "Wall";
            }
        }

        /// <summary>
        /// Merges RoomObject solids into the room mesh. Their meshes are cut against the room and
        /// each other, and room polygons inside objects are removed. Each object mesh then loses
        /// its polygons inside other objects or the room volume, and the rest is imported into
        /// roomMesh. Returns one intersectable per kept object, in order, or null when the room has
        /// no RoomObject children.
        /// </summary>
        private List<IIntersectable<Vector3>> AddRoomObjectsMeshParts(
            double tolerance,
            SurfaceMeshParameters<Vector3> parameters,
            PolygonMesh roomMesh,
            List<IGeometryNode<Vector3>> oldNodes,
            bool containsRoof)
        {
            // Lets do if before unhardning -> is cheaper and other checks are based on it

            var roomObjectList = FindRoomPartGeometries(this, "RoomObject");
            if (roomObjectList.Count == 0)
                return null;

            RemoveInvalidaRoomObjects(roomObjectList, oldNodes, true);

            List<IIntersectable<Vector3>> intersectables = new List<IIntersectable<Vector3>>(roomObjectList.Count);
            List<PolygonMesh> meshes = new List<PolygonMesh>(roomObjectList.Count);

            intersectables.AddRange(roomObjectList.Select(ro => ro.CreateIntersectable()));
            // Built from the room mesh before any object is cut in, so the roof checks use the
            // room's original shape; the mesh parameters here are fixed values, not the settings.
            var roomMeshIntersectable = LorsaRa.Math.LinearAlgebra.Geometry.D3.TriangleMesh.CreateIntersectable(
                roomMesh.ToTriangles(new SurfaceMeshParameters<Vector3>(new UniformParametricCurveMesher(1), new UniformParametricSurfaceMesher(1), 100)), null, null, false, true);

            // Prepare meshes and intersectables for room objects
            PrepareRoomPartMeshes(roomObjectList, parameters, roomMesh, tolerance, meshes);

            // All indexes -1: no solid is skipped, and probes may land in any object.
            RemovePolygonsInsideSolids2(roomMesh, intersectables, -1, -1, -1, RemoveMode.RoomMesh);

            // The room volume goes last in the list: the extruded geometry without a roof, the
            // meshed shape with one. AddedPartMesh always allows it through roomGeometryIndex.
            if (Roof == null)
            {
                intersectables.Add(Geometry.CreateIntersectable());
            }
            else
            {
                intersectables.Add(roomMeshIntersectable);
            }

            for (int i = 0; i < roomObjectList.Count; i++)
            {
                PolygonMesh partMesh = meshes[i];

                RemovePolygonsInsideSolids2(partMesh, intersectables, i, i, intersectables.Count - 1, RemoveMode.AddedPartMesh);

                if (containsRoof)
                    RemovePolygonsIfTheyAreUnderTheCeiling(partMesh, roomMeshIntersectable);

                // Imported only after the object's own removal passes have run.
                roomMesh.ImportChildren(partMesh, 0, partMesh.ChildrenIndexes.Count);
            }

            // Drops the room entry, so the returned list holds objects only;
            // AddRoomCutoutsMeshParts adds them after its own room geometry.
            intersectables.RemoveAt(intersectables.Count - 1);

            return intersectables;
        }

        /// <summary>
        /// Cuts RoomCutout solids out of the room mesh. Room polygons inside cutouts are removed.
        /// Each cutout mesh keeps only polygons lying within the room volume or a room object, plus
        /// roof-covered ones, and these are then imported into roomMesh. Nothing happens when no
        /// cutout survives filtering.
        /// </summary>
        private void AddRoomCutoutsMeshParts(
            PolygonMesh roomMesh, 
            IList<IIntersectable<Vector3>> roomObjectIntersectables,
            List<IGeometryNode<Vector3>> oldNodes,
            bool containsRoof,
            SurfaceMeshParameters<Vector3> parameters,
            double tolerance)
        {
            List<ISolid> roomCutouts = FindRoomPartGeometries(this, "RoomCutout");

            // Empty, return
            if (roomCutouts.Count == 0)
                return;

            RemoveInvalidaRoomObjects(roomCutouts, oldNodes, false);

            if (roomCutouts.Count == 0)
                return;

            List<IIntersectable<Vector3>> intersectables = new List<IIntersectable<Vector3>>(roomCutouts.Count);
            intersectables.AddRange(roomCutouts.Select(ro => ro.CreateIntersectable()));

            List<PolygonMesh> meshes = new List<PolygonMesh>(roomCutouts.Count);

            // Volumes a cutout polygon must lie in to survive: the extruded room geometry first,
            // then any RoomObject intersectables.
            List<IIntersectable<Vector3>> inside = new List<IIntersectable<Vector3>>() { Geometry.CreateIntersectable() };
            if (roomObjectIntersectables != null)
            {
                inside.AddRange(roomObjectIntersectables);
            }

            // RoomObject solids are appended after the cutouts only so PrepareRoomPartMeshes also
            // splits along them; the extra parts and their meshes are removed right after. They
            // are fetched again and not filtered. Example: 2 cutouts and 3 objects give 5 meshes,
            // trimmed back to 2.
            int insideIndex = roomCutouts.Count;
            roomCutouts.AddRange(FindRoomPartGeometries(this, "RoomObject"));

            PrepareRoomPartMeshes(roomCutouts, parameters, roomMesh, tolerance, meshes);

            roomCutouts.RemoveRange(insideIndex, roomCutouts.Count - insideIndex);
            meshes.RemoveRange(insideIndex, meshes.Count - insideIndex);

            // Invalidated before roomMeshIntersectable is built, because the intersections just
            // changed the mesh.
            roomMesh.InvalidateCachedValues();

            IIntersectable<Vector3> roomMeshIntersectable = roomMesh.CreateIntersectable();

            RemovePolygonsInsideSolids2(roomMesh, intersectables, -1, -1, -1, RemoveMode.RoomMeshRemovedPart);

            for (int i = 0; i < roomCutouts.Count; i++)
            {
                // Room index -1: in RemovedPartMesh mode the first probe may land only in solids
                // up to i, and the second in any solid.
                RemovePolygonsInsideSolids2(meshes[i], intersectables, i, i, -1, RemoveMode.RemovedPartMesh);
            }

            for (int i = 0; i < roomCutouts.Count; i++)
            {
                // Drops each cutout polygon outside the room and objects, keeping roof-covered
                // ones when the room has a roof.
                DoSubtractOutsideParts(meshes[i], inside, containsRoof, roomMeshIntersectable, false);
            }

            for (int i = 0; i < meshes.Count; i++)
            {
                PolygonMesh partMesh = meshes[i];
                roomMesh.ImportChildren(partMesh, 0, partMesh.ChildrenIndexes.Count, false);
            }
        }

        /// <summary>
        /// Rebuilds the room surfaces. Base surfaces are meshed into one polygon mesh, with the
        /// roof mesh replacing the downward-facing flat ceiling when the roof meshes. RoomObjects
        /// are then added and RoomCutouts subtracted. The mesh is optimised, and every polygon
        /// becomes a classified surface. buffer and semantics are filled in parallel, ordered
        /// ceilings, walls, floors.
        /// </summary>
        protected override void GetExplodedGeometries(List<ISurface<Vector3>> buffer, List<string> semantics, bool clone, List<IGeometryNode<Vector3>> oldNodes)
        {
            List<ISurface<Vector3>> pureSurfaces = new List<ISurface<Vector3>>();
            // The room names its surfaces itself below, from the meshed parts.
            base.GetExplodedGeometries(pureSurfaces, new List<string>(), clone, oldNodes);

            // The distance tolerance 1E-6 is used by every mesh operation below and by the sort's
            // containment tests.
            Tolerances tolerance = new Tolerances(1E-6, 1E-6, 0);

            var roomMeshChannelsSet = new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position);
            var createdMeshChannelsSet = new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position);

            double meshingStep = ApplicationSettings.Instance.GetValue<double>(BuildingDesign.Helper.MeshStepProperty);
            // Lower bound: a setting of 0.01 or 0 meshes at 0.05.
            if (meshingStep < 0.05)
                meshingStep = 0.05;

            SurfaceMeshParameters<Vector3> parameters =
                new SurfaceMeshParameters<Vector3>(
                    new UniformParametricCurveMesher(meshingStep),
                    new UniformParametricSurfaceMesher(meshingStep, false), 
                    roomMeshChannelsSet, createdMeshChannelsSet);

            PolygonMesh roomMesh = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreatePolygonMesh(parameters);
            List<ISurface<Vector3>> surfaces = pureSurfaces;

            if (this.Roof != null)
            {
                // When the roof meshes into roomMesh, base surfaces whose normal is within about 8
                // degrees of straight down (dot above 0.99) are dropped. When it fails, the mesh
                // is recreated so no partial roof output stays in it.
                if (this.Roof.Mesh(roomMesh, this, true, 0)) 
                {
                    // Room.Ceiling doesn't have any geometry
                    surfaces.Remove(g => 
                        g is IPlanarGeometry planGeom && 
                        planGeom.PlaneNormal.DotProduct(Vector3.E2Negated) > 0.99);
                }
                else
                {
                    roomMesh = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreatePolygonMesh(parameters);
                }
            }

            foreach (var sur in surfaces)
                sur.Mesh(roomMesh, parameters);

            // Objects come first because the cutout step needs their intersectables to keep cutout
            // polygons that lie inside an object.
            var roomObjectIntersectables = 
                AddRoomObjectsMeshParts(tolerance.DistanceTolerance, parameters, roomMesh, oldNodes, (this.Roof != null));

            AddRoomCutoutsMeshParts(roomMesh, roomObjectIntersectables, oldNodes, (this.Roof != null), parameters, tolerance.DistanceTolerance);

            // Because of export side must be sorted right way so lets do it
            var sortPoints = roomMesh.ChildrenIndexes.Select(ch => ch.GetValues(roomMesh.Points).ToArray()).ToArray();

            // Do optimization and holes fix
            BuildingDesign.Roof.Roof.OptimizeAndFixMesh(roomMesh, tolerance);

            // Recreate geometries and intersectables - indexed mesh change same instances and it is pain with dirty and modification lists
            Polygon[] geometries = new Polygon[roomMesh.ChildrenIndexes.Count];
            // Ordering uses sortPoints, taken before OptimizeAndFixMesh, which holds each original
            // polygon's points. Each new polygon gets as its key the index of the last original
            // polygon whose points all lie on it, or -1 when none does. Sorting geometries by that
            // key keeps the output close to the pre-optimisation order.
            IIntersectable<Vector3>[] intersectables = new IIntersectable<Vector3>[roomMesh.ChildrenIndexes.Count];
            for (int i = 0; i < roomMesh.ChildrenIndexes.Count; i++)
            {
                geometries[i] = roomMesh.CreateGeometry(i);
                intersectables[i] = geometries[i].CreateIntersectable();
            }

            // Sort geometries so this walls that are included by another walls are front, ceiing is oldest one - first position bellow starter index
            Array.Sort(intersectables.Select(polygon => sortPoints.IndexOfLast(points => points.All(p => polygon.SurfaceContains(p, tolerance.DistanceTolerance)))).ToArray(), geometries);

            // oldestIndex is the position of the first floor in buffer, -1 until one is placed.
            // Ceilings go to the front and walls are inserted before the floors, so the order ends
            // up ceilings, walls, floors. Example: W1, F1, C1, W2 yields C1, W1, W2, F1.
            int oldestIndex = -1;

            foreach (var pureSurface in geometries)
            {
                SortPolygonPoints(pureSurface);

                // A polygon that PolygonPointsToRectangle converts is output as that rectangle,
                // otherwise as the polygon itself; the semantic always comes from the polygon.
                var node = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.PolygonPointsToRectangle(pureSurface.Points, pureSurface.PlaneNormal, pureSurface.Mode);
                ISurface<Vector3> taken = node ?? (ISurface<Vector3>)pureSurface;
                string semantic = Semantic(pureSurface);

                if (semantic == "Ceiling")
                {
                    // Inserting each ceiling at index 0 reverses the ceilings' sorted order and
                    // shifts the first floor's position by one.
                    buffer.Insert(0, taken);
                    semantics.Insert(0, semantic);

                    if (oldestIndex >= 0)
                        oldestIndex++;

                    continue;
                }
                else if (semantic == "Wall")
                {
                    if (oldestIndex >= 0)
                    {
                        buffer.Insert(oldestIndex, taken);
                        semantics.Insert(oldestIndex, semantic);

                        oldestIndex++;
                    }
                    else
                    {
                        buffer.Add(taken);
                        semantics.Add(semantic);
                    }

                    continue;
                }
                else // Floor
                {
                    buffer.Add(taken);
                    semantics.Add(semantic);
                    if (oldestIndex < 0)
                        oldestIndex = semantics.Count - 1;
                }
            }
        }

        // For rooms with objects - to prevent that whole object will be replaced
        protected override IGeometryNode<Vector3> FindOldNode(IList<ISurface<Vector3>> geometries, IList<string> semantics, IList<ITransformation<Vector3, double>> transformations, int index, IList<IGeometryNode<Vector3>> oldNodes)
        {
            // Keeps the base match when its semantic agrees. Otherwise, and only when the old and
            // new surface counts are equal, an old node is picked by its position within its
            // semantic group, using the ceilings, walls, floors order from GetExplodedGeometries.
            // Example: semantics Ceiling, Wall, Wall, Floor at index 2 look for the wall at
            // position 1.
            IGeometryNode<Vector3> oldNode = base.FindOldNode(geometries, semantics, transformations, index, oldNodes);
            if (oldNode != null && Project.Helper.Semantic(oldNode) == semantics[index])
                return oldNode;

            // To make search little bit more quick - there in no point or anythink else useful to find by.. lets do best guess.
            // I think is better to lose some nodes then go throu all nodes
            // not really tested!
            if (geometries.Count != oldNodes.Count)
                return null;

            if (oldNodes.IsNullOrEmpty())
                return null;

            string semantic = semantics[index];
            if (semantic == "Ceiling")
            {
                // Ceiling is first
                return Project.Helper.FindSemanticNodeAtIndex(oldNodes, index, "Ceiling");
            }
            else if (semantic == "Wall")
            {
                // Wall is after roofs
                int i = index - GetCeilingCount(semantics);
                return Project.Helper.FindSemanticNodeAtIndex(oldNodes, i, "Wall");
            }
            else // Floors
            {
                int i = index - GetCeilingAndWallsCount(semantics);
                return Project.Helper.FindSemanticNodeAtIndex(oldNodes, i, "Floor");
            }
        }

        /// <summary>
        /// Counts only the leading Ceiling entries; a Ceiling after any other value is not counted.
        /// </summary>
        private static int GetCeilingCount(IList<string> semantics)
        {
            int count = 0;
            for (int i = 0; i < semantics.Count; i++)
            {
                // Ceilings are first!
                if (semantics[i] != "Ceiling")
                    break;

                count++;
            }

            return count;
        }

        /// <summary>
        /// Counts the leading run of Ceiling or Wall entries, stopping at the first floor or null.
        /// Example: Ceiling, Wall, Floor, Wall gives 2.
        /// </summary>
        private static int GetCeilingAndWallsCount(IList<string> semantics)
        {
            int count = 0;
            for (int i = 0; i < semantics.Count; i++)
            {
                if (semantics[i] != "Ceiling" && semantics[i] != "Wall")
                    break;

                count++;
            }

            return count;
        }

        // Called just for new created surfaces
        protected override IGeometryNode<Vector3> CreateSurfaceNode(IList<ISurface<Vector3>> geometries, IList<ITransformation<Vector3, double>> transformations, IList<string> semantics, int index, IMaterial<Vector3> material)
        {
            // Ceilings are numbered from 1 by index, and walls from 1 within their group, using
            // index minus the ceiling count; with two ceilings, index 4 becomes wall 3. Floors get
            // an unnumbered name.
            IGeometryNode<Vector3> node = base.CreateSurfaceNode(geometries, transformations, semantics, index, material);

            string semantic = semantics[index];
            if (semantic == "Ceiling")
            {
                node.Name = Properties.Resources.Ceiling + " " + (index + 1);
                Project.Helper.SetSemantic(node, "Ceiling");
            }
            else if (semantic == "Wall")
            {
                int ceilingCount = GetCeilingCount(semantics);
                node.Name = Properties.Resources.Wall;

                node.Name = Properties.Resources.Wall + " " + (index - ceilingCount + 1);
                Project.Helper.SetSemantic(node, "Wall");
            }
            else
            {
                node.Name = Properties.Resources.Floor;
            }

            return node;
        }

        protected override bool TryUpdateOldNode(List<ISurface<Vector3>> geometries, ITransformation<Vector3, double>[] transformations, List<string> semantics, int index, IGeometryNode<Vector3> oldNode)
        {
            // Uses the same naming as CreateSurfaceNode and also resets the semantic, Floor
            // included, on reused nodes. A failed base update returns false without renaming.
            if (!base.TryUpdateOldNode(geometries, transformations, semantics, index, oldNode))
                return false;

            // Rename room and fix semantic
            // Does node has to be renamed? What user change if he change id of ceiling index?
            string semantic = semantics[index];
            if (semantic == "Ceiling")
            {
                oldNode.Name = Properties.Resources.Ceiling + " " + (index + 1);
                Project.Helper.SetSemantic(oldNode, "Ceiling");
            }
            else if (semantic == "Wall")
            {
                int ceilingCount = GetCeilingCount(semantics);
                oldNode.Name = Properties.Resources.Wall + " " + (index - ceilingCount + 1);
                Project.Helper.SetSemantic(oldNode, "Wall");
            }
            else
            {
                oldNode.Name = Properties.Resources.Floor;
                Project.Helper.SetSemantic(oldNode, "Floor");
            }

            return true;
        }

        protected override object DoClone(object context)
        {
            // The roof is cloned separately and assigned through the Roof property, so the copy
            // holds its own roof object.
            Room room = base.DoClone(context) as Room;
            if (Roof != null)
                room.Roof = Roof.Clone() as Roof.Roof;

            return room;
        }

        protected override void OnGeometryMeshChanged(object sender, EventArgs e)
        {
            base.OnGeometryMeshChanged(sender, e);
            // Area is computed from the floor geometry on every read, so a mesh change raises its
            // change notification.
            OnPropertyChanged("Area");
        }

        #endregion

        /// <summary>
        /// Backing field for Roof; the Activator writes it directly while deserializing.
        /// </summary>
        private Roof.Roof _roof;

        #region Static properties

        public static readonly IProperty CeilingReflectanceProperty;
        public static readonly IProperty FloorReflectanceProperty;
        public static readonly IProperty WallsReflectanceProperty;
        public static readonly IProperty AreaProperty;

        #endregion

        #region Constructors

        /// <summary>
        /// Registers the read-only property descriptors. The three reflectance values share the
        /// Reflectance group and the 0.## format, and are disabled by default with a separate
        /// enabled value keyed to "Report". Area sits in the Geometry group in square metres, with
        /// one decimal.
        /// </summary>
        static Room()
        {
            ResourceValue<string> reflectance = new ResourceValue<string>("Reflectance");
            ResourceValue<string> rsrcGeometry = new ResourceValue<string>("Geometry");

            IProperty property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Room>("CeilingReflectance", true, true, new ResourceValue<string>("Ceiling"));
            CeilingReflectanceProperty = property;
            Metadata.Group.SetValue(property.Metadata, reflectance, null, null);
            Metadata.IsReadOnly[property.Metadata] = true;
            Metadata.NumberFormat[property.Metadata] = "0.##";
            Metadata.IsEnabled[property.Metadata] = false;
            Metadata.IsEnabled.SetValue(property.Metadata, true, null, "Report");

            property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Room>("FloorReflectance", true, true, new ResourceValue<string>("Floor"));
            FloorReflectanceProperty = property;
            Metadata.Group.SetValue(property.Metadata, reflectance, null, null);
            Metadata.IsReadOnly[property.Metadata] = true;
            Metadata.NumberFormat[property.Metadata] = "0.##";
            Metadata.IsEnabled[property.Metadata] = false;
            Metadata.IsEnabled.SetValue(property.Metadata, true, null, "Report");

            property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Room>("WallsReflectance", true, true, new ResourceValue<string>("Walls"));
            WallsReflectanceProperty = property;
            Metadata.Group.SetValue(property.Metadata, reflectance, null, null);
            Metadata.IsReadOnly[property.Metadata] = true;
            Metadata.NumberFormat[property.Metadata] = "0.##";
            Metadata.IsEnabled[property.Metadata] = false;
            Metadata.IsEnabled.SetValue(property.Metadata, true, null, "Report");

            property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Room>("Area", true, true, new ResourceValue<string>("Area"));
            AreaProperty = property;
            Metadata.Group.SetValue(property.Metadata, rsrcGeometry, null, null);
            Metadata.IsReadOnly[property.Metadata] = true;
            Metadata.Quality[property.Metadata] = LorsaRa.Common.Qualities.SI.Derived.SquareMeter;
            Metadata.NumberFormat[property.Metadata] = "F1";
        }

        #endregion

        #region Activator

        /// <summary>
        /// Deserialization factory: creates the room through the private constructor and restores
        /// the roof after the base has filled the geometry.
        /// </summary>
        public new class Activator : ExplodedSolidNode.Activator
        {
            public override object CreateObject(IDeserializationData data)
            {
                Room room = new Room();
                return room;
            }

            public override void FillProperties(IDeserializationData data, object item)
            {
                base.FillProperties(data, item);

                Room e = item as Room;
                // Written to the field, bypassing SetValue and the rebuild it triggers; the roof's
                // change events are hooked up at the end instead.
                e._roof = data.GetPropertyValue("Roof", (Roof.Roof)null);

                // Backward compatibility - it was offset just from room bottom level like roof cutout offset, not from the global origin.
                if (data.Reader.Version < 58 &&
                    e._roof != null &&
                    !double.IsPositiveInfinity(e._roof.MaxHeight))
                {
                    // Depends on base.FillProperties having set the geometry. Example: MaxHeight
                    // 1.5 on a room of height 3 becomes 4.5.
                    e._roof.MaxHeight += e.Geometry.Height;
                }


                // Subscribes the room to the roof's sub-changes, so OnSubChanged can rebuild the
                // surfaces when the roof is edited.
                e.RegisterSubChange(true, e._roof, "Roof");
            }
        }

        #endregion
    }
}
