/*
 * Checks a scene subtree of a building design and reports each problem as a validation item. It
 * collects the Area and Room nodes to check. For each node it runs a fixed set of checks: polygon
 * planarity, whether objects and solar tubes sit inside the room's walls and ceilings, whether
 * openings lie on their host wall, floor or ceiling, whether openings overlap each other, and
 * whether an opening's lining is thicker than its depth. Each check adds its findings to one
 * shared list, and only the room checks or the area checks apply to a given node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.Opening;
using BuildingDesign.Project;
using BuildingDesign.Properties;
using BuildingDesign.Room;
using NodesHelper = LorsaRa.Modelling.Scene.Nodes.Helper;
using OpeningHelper = BuildingDesign.Opening.Helper;
using ProjectHelper = BuildingDesign.Project.Helper;

namespace BuildingDesign.Computations.Summary.Validation;

public class NodeValidationService : INodeValidationService
{
    /// <summary>
    /// Both searches add into the same hash set, so a node matched by both appears only once. The
    /// order of the returned array follows the set's enumeration and is not specified.
    /// </summary>
    public ISceneNode<Vector3>[] FindNodesForValidation(ISceneNode<Vector3> root)
    {
        var nodes = new HashSet<ISceneNode<Vector3>>();
        ProjectHelper.FindSemanticPath(root, "Area", nodes, false);
        ProjectHelper.FindSemanticPath(root, "Room", nodes, false);
        return nodes.ToArray();
    }

    /// <summary>
    /// Every check is called for every node and decides for itself whether it applies. Object,
    /// opening-on-host and solar-tube checks need a Room. Intersection and lining checks need an
    /// Area. The polygon check runs on any node. Only the lining check uses the bounding volume
    /// hierarchy.
    /// </summary>
    public Item[] Validate(ProjectViewModel projectViewModel, ISceneNode<Vector3> node)
    {
        var items = new List<Item>();
        var bvh = projectViewModel.SceneManager.BoundingVolumeHierarchy;
        ValidatePolygonPoints(node, items);
        GeneralObjectsAreInRoom(items, node);
        OpeningOutsideOfWall(items, node);
        OpeningsIntersect(items, node);
        OpeningsLiningThicknessValidation(bvh, items, node);
        SolarTubesAreInRoom(items, node);
        return items.ToArray();
    }

    private static void GeneralObjectsAreInRoom(IList<Item> items, ISceneNode<Vector3> node)
    {
        if (!ProjectHelper.IsRoom(node))
        {
            return;
        }

        ValidateNodesAreInRoom(items, node, "Object", Resources.Validation_GeneralObjectOutsideOfRoom);
    }

    /// <summary>
    /// Area nodes use the FindSemanticPath overload that also takes "Room"; any other node uses the
    /// plain overload. Both include the starting node's subtree.
    /// </summary>
    private static List<ISceneNode<Vector3>> GetNodesToValidate(ISceneNode<Vector3> node, string semantic)
    {
        if (ProjectHelper.Semantic(node) == "Area")
        {
            return ProjectHelper.FindSemanticPath(node, semantic, "Room", true);
        }
        else
        {
            return ProjectHelper.FindSemanticPath(node, semantic, true);
        }
    }

    /// <summary>
    /// Picks sample points by geometry type: transformed corners for a rectangle, vertices for a
    /// polygon, corners for an extruded vector geometry. Any other geometry falls back to its
    /// bounding-box corners. The caller transforms the returned array in place.
    /// </summary>
    private static Vector3[] GetOpeningPointsToTest(IGeometry<Vector3> openingGeometry)
    {
        if (openingGeometry is Rectangle d3Rectangle)
        {
            return d3Rectangle.TransformedCorners.ToArray();
        }
        else if (openingGeometry is Polygon polygon)
        {
            return polygon.Points.ToArray();
        }
        else if (openingGeometry is ExtrudedGeometryVector geometry)
        {
            return geometry.Corners;
        }

        return openingGeometry.BoundingBox.Corners.ToArray();
    }

    /// <summary>
    /// Compares each pair of enabled extruded openings once per building found under the area.
    /// Opening x overlaps opening y if x's centre or any of x's shrunken border edges hits y.
    /// </summary>
    private static void OpeningsIntersect(IList<Item> items, ISceneNode<Vector3> node)
    {
        if (!ProjectHelper.IsArea(node))
        {
            return;
        }

        var openingNodes = new List<IGeometryNode>();
        var points = new List<Vector3>();
        var areaNodes = GetNodesToValidate(node, "Building");
        foreach (var area in areaNodes)
        {
            openingNodes.Clear();
            OpeningHelper.FindEnabledOpeningGeometryNodes(area, openingNodes);
            // The outer loop stops one short because the last opening has no later partner. The
            // inner loop starts at x + 1, so each pair is tested only once.
            for (var x = 0; x < openingNodes.Count - 1; x++)
            {
                var openingNode = openingNodes[x];
                if (!openingNode.IsEnabledInStructure)
                {
                    continue;
                }

                if (openingNode.Geometry is not ExtrudedGeometry)
                {
                    continue;
                }

                var globalBoundingBox = openingNode.GlobalBoundingBox;
                if (globalBoundingBox == null)
                {
                    continue;
                }

                points.Clear();
                OpeningHelper.AddOpeningGeometryBorderPoints(((ExtrudedGeometry)openingNode.Geometry).Base, points);
                if (points.Count == 0)
                {
                    continue;
                }

                // The border points come from the base geometry. They are moved by the global
                // transformation when one exists, so the centre and edges are in the same frame
                // used for the global bounding boxes.
                if (openingNode.GlobalTransformation != null)
                {
                    openingNode.GlobalTransformation.TransformPoints(points);
                }

                var openingCenter = points.GeometricCenter();
                for (var y = x + 1; y < openingNodes.Count; y++)
                {
                    var toCompare = openingNodes[y];
                    if (!toCompare.IsEnabledInStructure)
                    {
                        continue;
                    }

                    if (toCompare.Geometry is not ExtrudedGeometry)
                    {
                        continue;
                    }

                    var toCompareGlobalBoundingBox = toCompare.GlobalBoundingBox;
                    if (toCompareGlobalBoundingBox == null)
                    {
                        continue;
                    }

                    // A cheap bounding-box test with a 0.001 tolerance filters out distant pairs
                    // before the costly intersection tests.
                    if (!globalBoundingBox.Intersects(toCompareGlobalBoundingBox, 0.001))
                    {
                        continue;
                    }

                    var intersectable = toCompare.Intersectable;
                    if (intersectable == null)
                    {
                        continue;
                    }

                    var intersects = intersectable.Intersects(openingCenter, 1e-12);
                    if (!intersects)
                    {
                        // Walks the border as a closed loop. With four points the edges are 0-1,
                        // 1-2, 2-3 and then 3-0 through the wrap to index 0.
                        for (var z = 0; z < points.Count; z++)
                        {
                            var a = points[z];
                            Vector3 b;
                            if (z + 1 < points.Count)
                            {
                                b = points[z + 1];
                            }
                            else
                            {
                                b = points[0];
                            }

                            // Both edge ends move 0.001 toward the centre. An edge that only lies
                            // on the neighbour's boundary, such as two openings sharing a side,
                            // therefore no longer counts as an overlap.
                            a += (openingCenter - a).Normalized * 0.001;
                            b += (openingCenter - b).Normalized * 0.001;
                            if (intersectable.Intersects(a, b - a, LineTypes.Segment, 1e-12))
                            {
                                intersects = true;
                                break;
                            }
                        }
                    }

                    if (!intersects)
                    {
                        continue;
                    }

                    // Only opening x is reported. The break stops further comparisons for x, so
                    // each opening gives at most one item here.
                    items.Add(Item.CreateValidationItem(openingNode.Name, null,
                        ProjectHelper.FindSemanticParent(openingNode, "Room"), openingNode,
                        Resources.Validation_OpeningsIntersect));
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Flags openings whose estimated lining thickness exceeds their extrusion height. The openings
    /// are searched directly under the area node.
    /// </summary>
    private static void OpeningsLiningThicknessValidation(BoundingVolumeHierarchy<ISceneNode<Vector3>, Vector3> bvh,
        IList<Item> items, ISceneNode<Vector3> node)
    {
        if (!ProjectHelper.IsArea(node))
        {
            return;
        }

        var estimatedLiningThresholdToleranceErrorTop = 0.000000001;
        var openingNodes = new List<IGeometryNode>();
        OpeningHelper.FindEnabledOpeningGeometryNodes(node, openingNodes);
        foreach (var openingNode in openingNodes)
        {
            if (!openingNode.IsEnabledInStructure)
            {
                continue;
            }

            if (openingNode.Geometry is not ExtrudedGeometryVector extrudedGeometryVector)
            {
                continue;
            }

            var estimatedOpeningLiningThickness =
                OpeningHelper.EstimateOpeningLiningThickness(bvh, openingNode, false);
            // The negated comparisons also skip a NaN estimate, because every comparison with NaN
            // is false. Example: height 0.2 and estimate 0.25 (below the maximum) is reported. An
            // estimate of exactly 0.2 is not, because it must exceed the height by more than 1e-9.
            if (!(estimatedOpeningLiningThickness > 0) ||
                !(estimatedOpeningLiningThickness < OpeningHelper.MaxEstimatedOpeningLining) ||
                !(estimatedOpeningLiningThickness - estimatedLiningThresholdToleranceErrorTop >
                  extrudedGeometryVector.Height))
            {
                continue;
            }

            items.Add(Item.CreateValidationItem(openingNode.Name, null,
                ProjectHelper.FindSemanticParent(openingNode, "Room"), openingNode,
                Resources.LiningThicknessIsTooSmall));
        }
    }

    /// <summary>
    /// For each enabled opening in the room, finds the nearest Wall, Floor or Ceiling ancestor as
    /// the host. It moves the opening's sample points into the host's frame and casts a line along
    /// the host's plane normal through each point. A line that misses the host within 1e-6 means
    /// that point falls outside the host, and the opening is reported once.
    /// </summary>
    private static void OpeningOutsideOfWall(IList<Item> items, ISceneNode<Vector3> node)
    {
        if (!ProjectHelper.IsRoom(node))
        {
            return;
        }

        const double EPSILON = 1e-06;
        var toTest = new HashSet<IGeometryNode<Vector3>>();
        ProjectHelper.FindSemanticPath(node, "Opening", null, toTest, true, true);
        foreach (var item in toTest)
        {
            if (!item.IsEnabledInStructure)
            {
                continue;
            }

            var parent = ProjectHelper.FindSemanticParent(item, "Wall", "Floor", "Ceiling") as
                IGeometryNode<Vector3>;
            if (parent.IsNull())
            {
                continue;
            }

            var openingNode = item;
            if (openingNode.IsNull())
            {
                continue;
            }

            var points = GetOpeningPointsToTest(openingNode.Geometry);
            var transformation = NodesHelper.Transformation(openingNode, parent);
            transformation?.TransformPoints(points);
            // The host geometry must be an IPlanarGeometry; otherwise the forced cast leaves null
            // and reading PlaneNormal throws.
            var parentNormal = (parent.Geometry as IPlanarGeometry)!.PlaneNormal;
            var parentIntersectable = parent.Geometry.CreateIntersectable(null);
            foreach (var point in points)
            {
                if (!parentIntersectable.Intersects(point, parentNormal, LineTypes.Line, EPSILON))
                {
                    items.Add(Item.CreateValidationItem(item.Name, null, node, item,
                        Resources.Validation_OpeningOutsideOfWall));
                    break;
                }
            }
        }
    }

    private static void SolarTubesAreInRoom(IList<Item> items, ISceneNode<Vector3> node)
    {
        if (!ProjectHelper.IsRoom(node))
        {
            return;
        }

        ValidateNodesAreInRoom(items, node, "SolarTube", Resources.Validation_SolarTubeOutsideOfRoom);
    }

    /// <summary>
    /// Merges the global boxes of the room's direct Wall and Ceiling children. It then reports each
    /// searched node whose global box does not touch that merged box within 1e-6. A node that only
    /// partly sticks out still touches the box and is not reported. Nodes without a box are
    /// skipped, and nothing is reported when merging yields null.
    /// </summary>
    private static void ValidateNodesAreInRoom(IList<Item> items, ISceneNode<Vector3> node, string semantic,
        string error)
    {
        var sceneNodesToCheck = GetNodesToValidate(node, semantic);
        if (sceneNodesToCheck.Count == 0)
        {
            return;
        }

        var mergedBoundingBox = ProjectHelper.FindDirectSemanticChildren(node, "Wall", "Ceiling")
            .Select(n => n.GlobalBoundingBox).NonNull().Merge();
        if (mergedBoundingBox == null)
        {
            return;
        }

        var threshold = 0.000001;
        foreach (var sceneNode in sceneNodesToCheck)
        {
            var globalBoundingBox = sceneNode.GlobalBoundingBox;
            if (globalBoundingBox == null)
            {
                continue;
            }

            if (!mergedBoundingBox.Intersects(globalBoundingBox, threshold))
            {
                items.Add(Item.CreateValidationItem(sceneNode.Name, null, node, sceneNode, error));
            }
        }
    }

    /// <summary>
    /// A polygon is valid when it has at least three points, a usable normal, and every vertex at
    /// the same plane distance as the first within 0.001. A null polygon counts as valid so callers
    /// can pass optional bases.
    /// </summary>
    private static bool ValidatePolygon(Polygon polygon)
    {
        if (polygon == null)
        {
            return true;
        }

        if (polygon.Points.Count < 3)
        {
            return false;
        }

        var normal = polygon.PlaneNormal;
        if (normal.IsNaN())
        {
            return false;
        }

        var epsilon = 0.001;
        // Example: with normal (0,0,1), vertices at z 0, 0 and 0.0005 pass, while a vertex at z
        // 0.002 fails.
        var distanceDirection = Plane.DistanceFromOrigin(polygon.Points[0], normal);
        for (var x = 1; x < polygon.Points.Count; x++)
        {
            var distance = Plane.DistanceFromOrigin(polygon.Points[x], normal);
            if (!DoubleHelper.Equal(distance, distanceDirection, epsilon))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks every geometry node in the subtree of each found node. A node's own polygon and the
    /// base polygon of an extruded vector geometry are each validated, so one node can produce two
    /// items. Items carry the name of the validated node, not of the failing child.
    /// </summary>
    private static void ValidatePolygonPoints(IList<Item> items, ISceneNode<Vector3> node, string semantic,
        string error)
    {
        var sceneNodesToCheck = GetNodesToValidate(node, semantic);
        if (sceneNodesToCheck.Count == 0)
        {
            return;
        }

        foreach (var sceneNode in sceneNodesToCheck.SelectMany(n =>
                     n.ThisAndAllChildren().OfType<IGeometryNode<Vector3>>()))
        {
            if (sceneNode.Geometry is Polygon polygon)
            {
                if (!ValidatePolygon(polygon))
                {
                    items.Add(Item.CreateValidationItem(node.Name, null, node, sceneNode, error));
                }
            }

            polygon = (sceneNode.Geometry as ExtrudedGeometryVector)?.Base as Polygon;
            if (polygon == null)
            {
                continue;
            }

            if (!ValidatePolygon(polygon))
            {
                items.Add(Item.CreateValidationItem(node.Name, null, node, sceneNode, error));
            }
        }
    }

    /// <summary>
    /// A room's own extruded base polygon is checked first; then the Object and BuildingGeometry
    /// nodes beneath the node are checked with the same message.
    /// </summary>
    private static void ValidatePolygonPoints(ISceneNode<Vector3> node, IList<Item> items)
    {
        if (node is Room.Room room)
        {
            var polygon = room.Geometry?.Base as Polygon;
            if (polygon != null)
            {
                if (!ValidatePolygon(polygon))
                {
                    items.Add(Item.CreateValidationItem(node.Name, null, node, node,
                        Resources.Validation_PolygonPointAreNotOnPlane));
                }
            }
        }

        ValidatePolygonPoints(items, node, "Object", Resources.Validation_PolygonPointAreNotOnPlane);
        ValidatePolygonPoints(items, node, "BuildingGeometry",
            Resources.Validation_PolygonPointAreNotOnPlane);
    }
}
