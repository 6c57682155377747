/*
 * Prepares and applies the radiosity light computation for an area or room node. Illuminated nodes
 * are meshed at a step derived from the area and cut into parts. The parts are moved into a space
 * centered on the scene box, intersected, trimmed against opaque solids and refined near openings,
 * luminescents and evaluated points. They then become IlluminatedGeometry entries of a Radiosity,
 * and occluders become triangle OccludingGeometry entries. Prepare steps end with Radiosity.Init,
 * and process steps write per-polygon results into each node mesh's compound illumination channel.
 * Meshes reach scene nodes through context-specific dynamic properties, and Radiosity.MeshMap
 * links a node's combined mesh to its parts.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Contexts;
using LorsaRa.Lighting.Materials;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Lighting.Scene.Nodes;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Opening;
using BuildingDesign.Project;
using BuildingDesign.Room;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using D3 = LorsaRa.Math.LinearAlgebra.Geometry.D3;
using Geometry = LorsaRa.Math.LinearAlgebra.Geometry;

namespace BuildingDesign.Computations
{
    /// <summary>
    /// Base for light computation methods. Derived types supply ComputationType, Id, Name, the
    /// observed value list and the radiosity usability test. They can extend the step lists by
    /// overriding CreatePrepareSteps or CreateProcessSteps, whose entries point at the private step
    /// methods below.
    /// </summary>
    public abstract class LightComputationMethod : IComputationMethod
    {
        /// <summary>
        /// <see cref="Name"/>
        /// </summary>
        public const string UnregisterNodeChangesName = "UnregisterNodeChanges";
        /// <summary>
        /// <see cref="Name"/>
        /// </summary>
        public const string AddIlluminatedGeometriesName = "AddIlluminatedGeometries";
        /// <summary>
        /// <see cref="Name"/>
        /// </summary>
        public const string AddOcclusionNodesName = "AddOcclusionNodes";
        /// <summary>
        /// <see cref="Name"/>
        /// </summary>
        public const string AddOpeningNodesName = "AddOpeningNodes";
        /// <summary>
        /// <see cref="Name"/>
        /// </summary>
        public const string SetRadiosityValuesName = "SetRadiosityValues";
        /// <summary>
        /// <see cref="Name"/>
        /// </summary>
        public const string InitRadiosityName = "InitRadiosity";
        /// <summary>
        /// <see cref="Name"/>
        /// </summary>
        public const string ProcessName = "Process";
        /// <summary>
        /// <see cref="Name"/>
        /// </summary>
        public const string RegisterNodeChangesName = "RegisterNodeChanges";
        /// <summary>
        /// Context-independent property that, through ForContext, holds the outer lining mesh of an
        /// opening while an area is meshed. CombineOpeningMeshes later appends that mesh to the
        /// illuminated mesh and clears the property.
        /// </summary>
        public static readonly DynamicProperty OpeningOuterMeshPartProperty;
        /// <summary>
        /// Set to 0.001 in the static constructor; it is a mutable static, so a change made
        /// anywhere is seen by every instance.
        /// </summary>
        public static double Tolerance;
        /// <summary>
        /// Thirteen ascending distances, each giving one luminescent surface in
        /// FillLuminescentSurfaces. A value divided by the division factor becomes that surface's
        /// mesh step, and its square is stored in the distances list.
        /// </summary>
        public static readonly double[] DistanceSteps = new double[]
        {
            0.5,
            1d,
            1.5,
            2d,
            2.5,
            3d,
            4d,
            5d,
            7.5,
            10d,
            12.5,
            15d,
            20d
        };
        /// <summary>
        /// Semantics of nodes treated as area occluders; the constructor fills it with Object and
        /// BuildingGeometry.
        /// </summary>
        private List<string> _areaOcclusionNodesSemantics;
        /// <summary>
        /// Semantics used to collect illuminated nodes and, in AddOcclusionNodes, the occluding
        /// nodes. By default it holds walls, ceilings, floors, objects, building geometry and
        /// openings.
        /// </summary>
        private List<string> _illuminatedNodesSemantics;
        /// <summary>
        /// Cached step arrays, null until PrepareSteps or ProcessSteps is first read.
        /// </summary>
        private ComputationStep[] _prepareSteps;
        private ComputationStep[] _processSteps;
        /// <summary>
        /// Cached result of CreateComputedObservedValues, null until ComputedObservedValues is
        /// first read.
        /// </summary>
        private string[] _computedObservedValues;
        public abstract ComputationType ComputationType { get; }
        public abstract string Id { get; }
        public abstract string Name { get; }

        /// <summary>
        /// Registers the opening outer mesh property once, with a null default. ReferenceHolder
        /// cloning and disabled metadata are set right after registration, before any instance can
        /// use the property.
        /// </summary>
        static LightComputationMethod()
        {
            OpeningOuterMeshPartProperty = DynamicProperty.Register<PolygonMesh>(nameof(OpeningOuterMeshPartProperty), null);
            OpeningOuterMeshPartProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.ReferenceHolder;
            Metadata.IsEnabled[OpeningOuterMeshPartProperty.Metadata] = false;

            Tolerance = 0.001;
        }

        /// <summary>
        /// Both lists are created per instance and exposed as mutable lists, so a derived class can
        /// add semantics after construction.
        /// </summary>
        public LightComputationMethod()
        {
            _areaOcclusionNodesSemantics = new List<string>
            {
                "Object",
                "BuildingGeometry",
            };
            _illuminatedNodesSemantics = new List<string>
            {
                "Wall",
                "Ceiling",
                "Floor",
                "Object",
                "BuildingGeometry",
                "Opening",
            };
        }
        /// <summary>
        /// Lets a derived method decide whether a given Radiosity instance fits its computation.
        /// </summary>
        public abstract bool IsRadiosityUsable(Radiosity radiosity);
        /// <summary>
        /// Built lazily: the derived CreateComputedObservedValues runs on the first read, and the
        /// same array is returned on every later read.
        /// </summary>
        public string[] ComputedObservedValues
        {
            get
            {
                if (_computedObservedValues == null)
                {
                    _computedObservedValues = CreateComputedObservedValues();
                }
                return _computedObservedValues;
            }
        }
        /// <summary>
        /// ToArray fixes the yielded sequence, so an override of CreatePrepareSteps is enumerated
        /// once per instance and later reads share the array.
        /// </summary>
        public ComputationStep[] PrepareSteps
        {
            get
            {
                if (_prepareSteps == null)
                {
                    _prepareSteps = CreatePrepareSteps().ToArray();
                }

                return _prepareSteps;
            }
        }
        public ComputationStep[] ProcessSteps
        {
            get
            {
                if (_processSteps == null)
                {
                    _processSteps = CreateProcessSteps().ToArray();
                }

                return _processSteps;
            }
        }
        public List<string> AreaOcclusionNodesSemantics => _areaOcclusionNodesSemantics;
        public List<string> IlluminatedNodesSemantics => _illuminatedNodesSemantics;

        protected abstract string[] CreateComputedObservedValues();

        /// <summary>
        /// Default rule: only nodes enabled in the structure are computed; derived methods can
        /// narrow it.
        /// </summary>
        public virtual bool CanCompute(ISceneNode<Vector3> node)
        {
            return node.IsEnabledInStructure;
        }

        /// <summary>
        /// Does nothing by default; a derived method can react to clearing by overriding it.
        /// </summary>
        public virtual void OnComputedValuesClear(ISceneNode<Vector3> node, Radiosity radiosity)
        {
        }

        /// <summary>
        /// A node already marked obsolete is not re-registered. Otherwise registration is needed
        /// only when one of its dynamic properties derives from LightCalculationProperty and
        /// currently holds a Radiosity.
        /// </summary>
        public bool ShouldRegisterNodeChanges(ISceneNode<Vector3> node)
        {
            if (node.Value(Helper.ComputationIsObsoleteProperty))
            {
                return false;
            }

            var dp = node.DP;
            // Every stored property is scanned because a context-specific copy of
            // LightCalculationProperty is recognised only through its DefaultContextProperty.
            foreach (DynamicProperty key in dp.Properties)
            {
                if (key.DefaultContextProperty == Helper.LightCalculationProperty &&
                    dp[key] is Radiosity)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clears the light results of node and passes the invalidation on. For an area, receiving
        /// child rooms are cleared through the light calculator. For any other node, rooms of the
        /// building whose radiosity shares an opening with this node's radiosity are handed to the
        /// scene listener. oldParent is used only to find the building when the node no longer
        /// resolves to one.
        /// </summary>
        public virtual void ClearComputedValues(ProjectViewModel projectViewModel, ISceneNode<Vector3> node, ISceneNode<Vector3> oldParent)
        {
            var model = projectViewModel.Model;
            if (model == null)
            {
                return;
            }
            // Only the first computation mode is used below to look up radiosities, while
            // ClearComputation receives all modes.
            var modes = Helper.ComputationModes(model);
            if (modes.IsNullOrEmpty())
            {
                return;
            }

            // All clearing below runs inside the suppression scope of the model's action stack.
            using (model.ActionStack.Suppress())
            {
                // Captured before ClearComputation runs, so the opening comparison further down
                // works from the radiosity the node had before clearing.
                var radiosity = Helper.LightCalculation(node, modes[0]);
                // Listener registration is switched off before clearing; the RegisterNodeChanges
                // process step switches it on again after a new computation.
                projectViewModel.LightSceneListener.RegisterNodeChanges(node, false);
                LightCalculator.ClearComputation(node, modes);
                node.ClearValue(Helper.ComputationIsObsoleteProperty);
                Helper.ClearIlluminatedMeshes(node);
                // Observed values of every enabled evaluated points group under the node are
                // cleared, passing false as the second argument.
                foreach (var observedNode in Helper.GetEnabledEvaluatedPointsGroups(node))
                {
                    observedNode.ObservedValue?.Clear(observedNode, false);
                }

                // Without a radiosity there is nothing to pass on; the node's own values are
                // already cleared at this point.
                if (radiosity == null)
                {
                    return;
                }

                if (node.IsArea())
                {
                    //if current node is area => clear child areas to recompute their occlusion part
                    foreach (var room in node.FindSemanticPath(SemanticMapping.Room.Name))
                    {
                        var childRadiosity = Helper.LightCalculation(room, modes[0]);
                        // Only rooms whose radiosity has the LightReceiving flag are cleared; the
                        // == true also filters out rooms that have no radiosity.
                        if (childRadiosity?.ComputationType.HasFlag(Radiosity.ComputationTypeEnum.LightReceiving) == true)
                        {
                            projectViewModel.LightCalculator.ClearComputedValues(room, null);
                        }
                    }
                }
                else
                {
                    //if opening was edited => clear all rooms, which includes this opening
                    var building = node.Building();
                    //in some cases, building can be unavailable, but we can get building from node which holds opening => use it to get building and clear computation.
                    if (building.IsNull() && oldParent.IsNotNull())
                    {
                        building = oldParent.Building();
                    }
                    if (building.IsNotNull())
                    {
                        foreach (var room in building.FindSemanticPath(SemanticMapping.Room.Name))
                        {
                            var childRadiosity = Helper.LightCalculation(room, modes[0]);
                            if (childRadiosity != null)
                            {
                                // A room is invalidated when any of its opening nodes also appears
                                // in this node's radiosity opening list; a room that shares none
                                // keeps its results.
                                if ((childRadiosity.OpeningNodes.Any(o => radiosity.OpeningNodes.Contains(o))))
                                {
                                    projectViewModel.LightSceneListener.OnClearNodeComputation(room);
                                }
                            }
                        }
                    }
                }
            }
        }

        public virtual void OnComputationCompleted(ProjectViewModel projectViewModel)
        {
        }
        /// <summary>
        /// For an area root, nodes of the requested semantics are gathered with the room semantic
        /// as an extra search argument, and the area's openings are appended by a second search.
        /// Any other root needs a single search. GetIlluminatedMeshes later trims and extends the
        /// returned list in place.
        /// </summary>
        public static List<IGeometryNode> GetIlluminatedNodes(ISceneNode<Vector3> rootNode, List<string> semantics)
        {
            List<IGeometryNode> result;
            if (rootNode.IsArea())
            {
                result = Helper.GetIlluminatedNodes(rootNode, semantics, SemanticMapping.Room.Name, true);
                result.AddRange(Helper.GetIlluminatedNodes(rootNode, new[] { SemanticMapping.Opening.Name }, null, true));
            }
            else
            {
                result = Helper.GetIlluminatedNodes(rootNode, semantics, null, true);
            }
            return result;
        }
        /// <summary>
        /// Occluders are searched like illuminated nodes. When the root is a Room and the semantics
        /// include openings, the room's own openings are appended, and AddNotContained skips any
        /// the search already returned.
        /// </summary>
        public static List<IGeometryNode> GetOcclusionNodes(ISceneNode<Vector3> root, List<string> semantics)
        {
            var occludingNodes = Helper.GetIlluminatedNodes(root, semantics, null, true);
            if (root is Room.Room room && semantics.Contains(SemanticMapping.Opening.Name))
            {
                var openings = new List<KeyValuePair<bool, IGeometryNode>>();
                Helper.FindRoomOpenings(room, openings);
                foreach (var opening in openings)
                {
                    occludingNodes.AddNotContained(opening.Value);
                }
            }

            return occludingNodes;
        }
        /// <summary>
        /// Meshes one node for illumination or occlusion. Round parameters are used for ellipses,
        /// ellipsoids, and ellipse extrusions that would get fewer than 20 steps along their
        /// circumference. For example, a circumference of 3 with meshStep 0.5 gives 6, so the round
        /// parameters apply. Openings are meshed as lining geometry; other nodes are meshed from
        /// their stored geometry mesh or from the geometry itself. Invalid parts are removed before
        /// returning.
        /// </summary>
        public static PolygonMesh CreateMesh(ISceneNode<Vector3> areaNode, IGeometryNode node, double meshStep, List<IGeometryNode> openingNodes, SurfaceMeshParameters<Vector3> meshParameters, SurfaceMeshParameters<Vector3> roundMeshParameters, bool useWholeOpening)
        {
            var geometry = node.Geometry as IMeshable<ISurfaceMeshParameters<Vector3>, Vector3>;
            var parameters = meshParameters;
            if (node.Geometry is Ellipse || node.Geometry is Ellipsoid)
            {
                parameters = roundMeshParameters;
            }
            else if (node.Geometry is ExtrudedGeometry extruded)
            {
                var curve = extruded.Base;
                if (curve is Ellipse && ((ICircumference)curve).Circumference / meshStep < 20.0)
                {
                    parameters = roundMeshParameters;
                }
            }
            // A geometry that cannot be meshed ends the computation with an exception, even for
            // openings, whose branch does not use the cast.
            if (geometry == null)
            {
                throw new Exception("Unable to mesh node.");
            }

            if (node.Semantic() == SemanticMapping.Opening.Name)
            {
                // Inside an area the inner lining part is meshed, otherwise the outer part. The
                // occlusion path passes useWholeOpening true and so always gets the whole lining,
                // while the illuminated path passes false.
                var openingMeshType = areaNode.IsArea() ? OpeningLiningType.InnerPart : OpeningLiningType.OuterPart;
                if (useWholeOpening)
                {
                    openingMeshType = OpeningLiningType.Whole;
                }
                var openingMesh = Opening.Helper.MeshLiningGeometry(node, openingMeshType, parameters, openingNodes);
                openingMesh.RemoveInvalidParts();
                return openingMesh;
            }
            else
            {
                // A mesh already stored under GeometryMeshProperty is re-meshed with the chosen
                // parameters; only a mesh built from the raw geometry gets ApplyTransformation.
                var mesh = node.Value(Opening.Helper.GeometryMeshProperty);
                if (mesh != null)
                {
                    mesh = mesh.ToPolygons(parameters);
                }
                else
                {
                    mesh = geometry.ToPolygons(parameters);
                    mesh.ApplyTransformation();
                }
                mesh.RemoveInvalidParts();
                return mesh;
            }
        }

        /// <summary>
        /// Refines one polygon by appending new polygons that cover it; the original stays in place
        /// and SplitMeshes removes it afterwards. Triangles are halved across their longest edge,
        /// and quads become four quads around the centroid. Convex polygons with more vertices
        /// become a triangle fan around the vertex average, and other polygons get no new pieces.
        /// The return value is the number of polygons appended: 2, 4, the vertex count, or 0.
        /// </summary>
        public static int SplitPolygon(PolygonMesh mesh, int index)
        {
            // Meshes that carry children channels or points channels are rejected with an
            // exception; the points added below are positions only.
            if (mesh.ChildrenChannels != null)
            {
                throw new Exception();
            }
            if (mesh.PointsChannels != null)
            {
                throw new Exception();
            }

            var polygon = mesh.ChildrenIndexes[index];
            // Holds the polygon count before splitting; the difference at the end is the number of
            // polygons appended.
            var oldPointsCount = mesh.ChildrenIndexes.Count;
            if (polygon.Data.Count == 3)
            {
                var p0 = mesh.Points[polygon.Data[0]];
                var p1 = mesh.Points[polygon.Data[1]];
                var p2 = mesh.Points[polygon.Data[2]];
                var d1 = p0.DistanceSquared(p1);
                var d2 = p1.DistanceSquared(p2);
                var d3 = p2.DistanceSquared(p0);
                // Squared lengths pick the longest edge: d1 is edge 0–1, d2 is edge 1–2 and d3 is
                // edge 2–0. For lengths 5, 3 and 4 (squared 25, 9 and 16) this branch splits edge
                // 0–1 at its midpoint and adds triangles (1, 2, mid) and (2, 0, mid). Ties fall
                // through to the later branches.
                if (d1 > d2)
                {
                    if (d1 > d3)
                    {
                        var mid1 = mesh.Points.AddAndFindIndex((p0 + p1) / 2.0);
                        mesh.Add(polygon.Data[1], polygon.Data[2], mid1);
                        mesh.Add(polygon.Data[2], polygon.Data[0], mid1);
                    }
                    else
                    {
                        // Edge 2–0 is at least as long as edge 0–1 here, so it is split instead.
                        var mid2 = mesh.Points.AddAndFindIndex((p0 + p2) / 2.0);
                        mesh.Add(polygon.Data[0], polygon.Data[1], mid2);
                        mesh.Add(polygon.Data[1], polygon.Data[2], mid2);
                    }
                }
                else if (d2 > d3)
                {
                    // Reached when edge 1–2 is at least as long as edge 0–1 and longer than edge
                    // 2–0, so its midpoint is used.
                    var mid0 = mesh.Points.AddAndFindIndex((p1 + p2) / 2.0);
                    mesh.Add(polygon.Data[2], polygon.Data[0], mid0);
                    mesh.Add(polygon.Data[0], polygon.Data[1], mid0);
                }
                else
                {
                    // Remaining case: edge 2–0 is at least as long as both other edges.
                    var mid3 = mesh.Points.AddAndFindIndex((p0 + p2) / 2.0);
                    mesh.Add(polygon.Data[0], polygon.Data[1], mid3);
                    mesh.Add(polygon.Data[1], polygon.Data[2], mid3);
                }
            }
            else if (polygon.Data.Count == 4)
            {
                var p0 = mesh.Points[polygon.Data[0]];
                var p1 = mesh.Points[polygon.Data[1]];
                var p2 = mesh.Points[polygon.Data[2]];
                var p3 = mesh.Points[polygon.Data[3]];

                // Quads get four edge midpoints plus the vertex average, and each new quad keeps
                // one original corner, so a 2 by 2 square becomes four 1 by 1 squares.
                var mid0 = mesh.Points.AddAndFindIndex((p0 + p1) / 2.0);
                var mid1 = mesh.Points.AddAndFindIndex((p1 + p2) / 2.0);
                var mid2 = mesh.Points.AddAndFindIndex((p2 + p3) / 2.0);
                var mid3 = mesh.Points.AddAndFindIndex((p3 + p0) / 2.0);
                var mid4 = mesh.Points.AddAndFindIndex((p0 + p1 + p2 + p3) / 4.0);

                mesh.Add(mid3, polygon.Data[0], mid0, mid4);
                mesh.Add(mid0, polygon.Data[1], mid1, mid4);
                mesh.Add(mid1, polygon.Data[2], mid2, mid4);
                mesh.Add(mid2, polygon.Data[3], mid3, mid4);
            }
            else
            {
                var arr = new List<Vector3>(polygon.Data.Count);
                polygon.GetValues(mesh.Points, arr);
                // Polygons with more than four vertices are fanned from their vertex average only
                // when convex; a non-convex polygon gets nothing appended and the return value is
                // 0.
                if (D3.Helper.IsPolygonConvex(arr))
                {
                    var mid = mesh.Points.AddAndFindIndex(arr.Average());
                    for (var i = 0; i < arr.Count - 1; i++)
                    {
                        mesh.Add(polygon.Data[i], polygon.Data[i + 1], mid);
                    }
                    mesh.Add(polygon.Data.Last(), polygon.Data[0], mid);
                }
            }
            return mesh.ChildrenIndexes.Count - oldPointsCount;
        }
        /// <summary>
        /// Builds one luminescent surface per DistanceSteps entry. Each step is meshed at
        /// distanceStep / divisionFactor, reusing meshes from meshCache keyed by geometry,
        /// parameter hash and mesh type. The squared distance is appended to distances in the same
        /// order. With divisionFactor 5, the step 2.5 meshes at 0.5 and records 6.25. The list
        /// arguments are cleared and refilled as scratch buffers, so their earlier contents are
        /// lost.
        /// </summary>
        protected static void FillLuminescentSurfaces( 
            MeshCache<PolygonMesh> meshCache, 
            double divisionFactor, 
            IList<IMeshable<ISurfaceMeshParameters<Vector3>, Vector3>> luminescentGeometries, 
            List<PolygonMesh> meshes, 
            List<Vector3> polygonPoints, 
            List<LorsaRa.Lighting.Radiosity.Helper.LuminescentElement> surfaceElements, 
            List<float> distances, 
            List<LuminescentSurface> surfaces, 
            MatrixD3 transformation)
        {
            distances.Clear();
            surfaces.Clear();
            foreach (var distanceStep in DistanceSteps)
            {
                var meshParameters = LorsaRa.Lighting.Radiosity.Helper.MeshParameters(distanceStep / divisionFactor);
                meshes.Clear();
                foreach (var geo in luminescentGeometries)
                {
                    // On a cache miss the geometry is meshed and stored; later calls with the same
                    // geometry and step get the stored mesh object back.
                    var key = new GeometryValueHashCacheKey((D3.IGeometry)geo, meshParameters.ValueHash, typeof(PolygonMesh));
                    var mesh = meshCache.GetCachedMesh(key);
                    if (mesh == null)
                    {
                        mesh = geo.ToPolygons(meshParameters);
                        meshCache.Add(key, mesh);
                    }
                    meshes.Add(mesh);
                }
                polygonPoints.Clear();
                surfaceElements.Clear();
                distances.Add((float)(distanceStep * distanceStep));
                // GetDataFromMeshes fills polygonPoints and surfaceElements from this step's
                // meshes under the given transformation, and returns the area handed to the new
                // surface.
                var area = LorsaRa.Lighting.Radiosity.Helper.GetDataFromMeshes(meshes, transformation.ToMatrixD3(), polygonPoints, surfaceElements);
                surfaces.Add(LorsaRa.Lighting.Radiosity.Helper.CreateLuminescentSurface(surfaceElements, area));
            }
        }
        /// <summary>
        /// Prepare steps are yielded in order: listener off, illuminated geometries, occluders,
        /// openings, iteration count, then Init. Init comes after every step that fills the
        /// radiosity's geometry lists. Overrides can yield these steps and insert their own.
        /// </summary>
        protected virtual IEnumerable<ComputationStep> CreatePrepareSteps()
        {
            yield return new ComputationStep(UnregisterNodeChangesName, 0, true, UnregisterNodeChanges);
            yield return new ComputationStep(AddIlluminatedGeometriesName, 10, true, AddIlluminatedGeometries);
            yield return new ComputationStep(AddOcclusionNodesName, 10, true, AddOcclusionNodes);
            yield return new ComputationStep(AddOpeningNodesName, 10, true, AddOpeningNodes);
            yield return new ComputationStep(SetRadiosityValuesName, 1, true, SetRadiosityValues);
            yield return new ComputationStep(InitRadiosityName, 50, true, InitRadiosity);
        }
        /// <summary>
        /// Process writes the results into the meshes, and re-registering the listener comes after
        /// it, restoring what UnregisterNodeChanges switched off.
        /// </summary>
        protected virtual IEnumerable<ComputationStep> CreateProcessSteps()
        {
            yield return new ComputationStep(ProcessName, 10, true, Process);
            yield return new ComputationStep(RegisterNodeChangesName, 100, true, RegisterNodeChanges);
        }
        /// <summary>
        /// Ids continue after the largest existing NodeId, so newly added nodes never reuse an id
        /// already in the list. With ids 0 to 3 present the next node gets 4; an empty list starts
        /// at 0.
        /// </summary>
        protected static int GetIlluminatedGeometriesIdOffset(List<IlluminatedGeometry> illuminatedGeometries)
        {
            return illuminatedGeometries.Count > 0 ? illuminatedGeometries.Max(ig => ig.NodeId) + 1 : 0;
        }
        /// <summary>
        /// Writes per-polygon radiosity values into the node meshes. Only when something changed
        /// and a render window exists is the view of areaNode queued for recreation and the
        /// illumination range refresh queued. Rooms then merge their opening outer parts into the
        /// illuminated meshes.
        /// </summary>
        private void Process(ISceneNode<Vector3> areaNode, Radiosity radiosity, LightCalculator lightCalculator)
        {
            if (ApplyLightValuesToMeshPoints(radiosity))
            {
                var viewModel = lightCalculator.ProjectViewModel;
                var curWindow = viewModel.SceneEditor.CurrentRenderWindow;
                if (curWindow != null)
                {
                    curWindow.SceneViewer.EnqueViewRecreation(areaNode);
                    viewModel.EnqueMinMaxIlluminationUpdateOnNextRender();
                }
            }

            if (areaNode.IsRoom())
            {
                CombineOpeningMeshes(areaNode, radiosity);
            }

            // after radiosity was applied to mesh points, normals are not used at all. 
            // Clearing the channel decreases amount of memory used and also optimize GC time when clearing the mesh => can decrease app shutting down speed.
            foreach (var ig in radiosity.IlluminatedGeometries)
            {
                ig.Mesh.PointsChannels?.Remove(ch => ch.Id == "Normals");
            }
        }
        private void UnregisterNodeChanges(ISceneNode<Vector3> node, Radiosity radiosity, LightCalculator lightCalculator)
        {
            lightCalculator.ProjectViewModel.LightSceneListener.RegisterNodeChanges(node, false);
        }
        private void RegisterNodeChanges(ISceneNode<Vector3> node, Radiosity radiosity, LightCalculator lightCalculator)
        {
            lightCalculator.ProjectViewModel.LightSceneListener.RegisterNodeChanges(node, true);
        }
        private void SetRadiosityValues(ISceneNode<Vector3> root, Radiosity radiosity, LightCalculator lightCalculator)
        {
            radiosity.Iterations = Helper.IterationsCount(root);
        }
        private void InitRadiosity(ISceneNode<Vector3> root, Radiosity radiosity, LightCalculator lightCalculator)
        {
            radiosity.Init();
        }
        /// <summary>
        /// Collects illuminated nodes, meshes them into parts and appends IlluminatedGeometry
        /// entries to the radiosity. A node gets one entry per part, or a single entry when it has
        /// only one part. All entries of node i share the id i + indexOffset and are added
        /// consecutively, which ApplyLightValuesToMeshPoints relies on when it groups results by
        /// NodeId.
        /// </summary>
        private void AddIlluminatedGeometries(ISceneNode<Vector3> areaNode, Radiosity radiosity, LightCalculator lightCalculator)
        {
            var context = radiosity.Context;
            var illuminatedGeometries = radiosity.IlluminatedGeometries;

            //get semantics from all available light computations
            var semantics = new HashSet<string>(IlluminatedNodesSemantics);
            // Semantics are merged from every LightComputationMethod in the calculator; the set
            // drops duplicates, so all light methods gather the same node set.
            foreach (var lightNode in lightCalculator.ComputationMethods.OfType<LightComputationMethod>())
            {
                semantics.Add(lightNode.IlluminatedNodesSemantics);
            }

            var illuminatedNodes = GetIlluminatedNodes(areaNode, semantics.ToList());

            // Mesh step has to be computed with all available illuminated nodes, not only
            // with nodes that are in the current computation: floor and ceilings can be removed
            // from the scene during the illumination computation, but the mesh step must remain the same.
            double meshStep = GetMeshStep(areaNode, illuminatedNodes, true);
            // GetIlluminatedMeshes fills these four lists index-aligned with illuminatedNodes,
            // after it has trimmed empty nodes from that same list and appended opening frame
            // nodes to it.
            var meshesPartsList = new List<List<PolygonMesh>>();
            var nodesMeshes = new List<PolygonMesh>();
            var globalMeshCenters = new List<Vector3>();
            var transformations = new List<MatrixD3>();
            GetIlluminatedMeshes(
                areaNode,
                illuminatedNodes,
                meshStep,
                meshStep / 2.0 /*divides the meshStep parameter in the meshing algorithm, which is 2 by default, but for our purposes of round geometry creation we need shrink it in this way*/,
                context,
                radiosity.Offset,
                meshesPartsList,
                nodesMeshes,
                globalMeshCenters,
                transformations);
            var indexOffset = GetIlluminatedGeometriesIdOffset(illuminatedGeometries);
            for (int i = 0; i < illuminatedNodes.Count; i++)
            {
                var nodeParts = meshesPartsList[i];
                var node = illuminatedNodes[i];
                Vector3 center = globalMeshCenters[i];
                MatrixD3 transformation = transformations[i];

                // The reduction factor depends on the node semantic and the area node, and is
                // stored as a float on every entry of the node.
                double reductionFactor = InteriorSurfacesPollution.GetReductionFactor(node.Semantic(), areaNode);

                // A non-convex geometry is flagged on each of its entries through !convex.
                var convex = node.Geometry.IsConvex();
                var semantic = node.Semantic();
                // Multi-part nodes: each part with a bounding box becomes its own entry, with its
                // box moved into radiosity space by the node's transformation. Parts without a box
                // are skipped. MeshMap maps the node's combined mesh to these parts so that
                // results can later be copied back into it.
                if (nodeParts.Count > 1)
                {
                    var polygonMeshes = new HashSet<PolygonMesh>();
                    foreach (var part in nodeParts)
                    {
                        var box = part.BoundingBox;
                        if (box != null)
                        {
                            box.Transform(transformation);
                            polygonMeshes.Add(part);
                            illuminatedGeometries.Add(new IlluminatedGeometry(
                                part,
                                i + indexOffset,
                                !convex,
                                box.MinCorner,
                                box.MaxCorner,
                                transformation,
                                (float)reductionFactor,
                                center,
                                semantic));
                        }
                    }
                    radiosity.MeshMap[nodesMeshes[i]] = polygonMeshes;
                }
                else
                {
                    // A single-part node uses its combined mesh and its global box shifted by
                    // radiosity.Offset. It gets no MeshMap entry, so results are written straight
                    // into that mesh.
                    var box = node.GlobalBoundingBox;
                    illuminatedGeometries.Add(new IlluminatedGeometry(
                        nodesMeshes[i],
                        i + indexOffset,
                        !convex,
                        box.MinCorner + radiosity.Offset,
                        box.MaxCorner + radiosity.Offset,
                        transformation,
                        (float)reductionFactor,
                        center,
                        semantic));
                }
            }
        }
        /// <summary>
        /// Turns illuminated nodes into computation meshes in a fixed order. Nodes are meshed in
        /// parallel, empty ones are dropped, and opening frames are added. Everything is centered
        /// on the combined box, cut into parts and moved to centered global space. The parts are
        /// then intersected, trimmed, refined near openings, luminescents and evaluated points, and
        /// moved back to local space. Finally each node's combined mesh is rebuilt.
        /// illuminatedNodes is changed in place, and every output list ends index-aligned with it.
        /// </summary>
        private void GetIlluminatedMeshes(
            ISceneNode<Vector3> areaNode,
            List<IGeometryNode> illuminatedNodes,
            double meshStep,
            double roundGeometryMeshStep,
            IContext<string> context,
            Vector3 radiosityOffset,
            List<List<PolygonMesh>> nodeMeshParts,
            List<PolygonMesh> nodeMeshes,
            List<Vector3> reflectances,
            List<MatrixD3> transformations)
        {
            CreateIlluminatedGeometryMeshParameters(meshStep, roundGeometryMeshStep, out var meshParameters, out var roundMeshParameters);

            // openings which will be used to remove points between openings and illuminated geometries
            var openingsUsedToGenerateIlluminatedNodesFromGeometries = new List<IGeometryNode>();
            // openings whose frames are added as illuminated geometries
            var openingFrameNodes = new List<IGeometryNode>();
            // In area mode, every enabled opening below the area both cuts geometry and
            // contributes its frame. Otherwise the building's openings cut geometry, but only the
            // room's own openings add frames.
            bool isArea = areaNode.IsArea();
            if (isArea)
            {
                // get all enabled openings
                Opening.Helper.FindEnabledOpeningGeometryNodes(areaNode, openingsUsedToGenerateIlluminatedNodesFromGeometries);
                openingFrameNodes = openingsUsedToGenerateIlluminatedNodesFromGeometries.ToList();
            }
            else
            {
                // get all enabled openings of the building
                Opening.Helper.FindEnabledOpeningGeometryNodes(areaNode.Building(), openingsUsedToGenerateIlluminatedNodesFromGeometries);

                var openingsFromRoom = new List<KeyValuePair<bool, IGeometryNode>>();
                Helper.FindRoomOpenings(areaNode as Room.Room, openingsFromRoom);

                openingFrameNodes = openingsFromRoom.Select(i => i.Value).ToList();
            }


            // Both properties are taken in the radiosity's context through ForContext, and every
            // mesh read or write below uses them.
            var illuminatedMeshProperty = LorsaRa.Lighting.Scene.Nodes.Helper.IlluminatedMeshProperty.ForContext(context.Id);
            var openingOuterMeshPartProperty = OpeningOuterMeshPartProperty.ForContext(context.Id);

            // create meshes
            var usedProperties = new List<DynamicProperty>(illuminatedNodes.Count);
            // Pre-filled with nulls so the parallel loop below can assign by index without growing
            // the list from several threads.
            for (int i = 0; i < illuminatedNodes.Count; i++)
            {
                usedProperties.Add(null);
            }
            var meshes = new List<PolygonMesh>();

            // Each iteration writes only its own node and its own slot of usedProperties. In area
            // mode an opening's mesh goes to the outer part property, and everything else goes to
            // the illuminated mesh property. The chosen property is remembered so later steps read
            // and write the same one.
            Parallel.For(0, illuminatedNodes.Count, i =>
            {
                var node = illuminatedNodes[i];
                var mesh = CreateMesh(areaNode, node, meshStep, openingsUsedToGenerateIlluminatedNodesFromGeometries, meshParameters, roundMeshParameters, false);
                if (node.Semantic() == SemanticMapping.Opening.Name && isArea)
                {
                    node.DP.SetValueFast(openingOuterMeshPartProperty, mesh);
                    usedProperties[i] = openingOuterMeshPartProperty;
                }
                else
                {
                    node.DP.SetValueFast(illuminatedMeshProperty, mesh);
                    usedProperties[i] = illuminatedMeshProperty;
                }
            });


            // filter empty children
            for (int i = illuminatedNodes.Count - 1; i >= 0; i--)
            {
                var node = illuminatedNodes[i];
                var property = usedProperties[i];
                var mesh = node.DP.Value<PolygonMesh>(property);

                // do not compute meshes without children
                if (mesh.ChildrenIndexes.Count == 0)
                {
                    node.DP.ClearValueFast(property);
                    illuminatedNodes.RemoveAt(i);
                    usedProperties.RemoveAt(i);
                }
                else
                {
                    meshes.Add(mesh);
                }
            }
            meshes.Reverse();

            // compute transformations to radiosity space
            for (int i = 0; i < illuminatedNodes.Count; i++)
            {
                var node = illuminatedNodes[i];

                // Transformations and reflectance vectors are appended in the same order as
                // illuminatedNodes.
                transformations.Add(GetRadiosityTransformation(node, radiosityOffset));

                reflectances.Add(GetReflectanceSpectrum(node.Material));
            }

            // add opening frames
            foreach (var node in openingFrameNodes)
            {
                var mesh = node.DP.Value(Opening.Helper.OpeningFrameMeshProperty);
                if (mesh != null)
                {
                    var polygonMesh = mesh.ToPolygons(meshParameters);
                    if (polygonMesh != null)
                    {
                        transformations.Add(GetRadiosityTransformation(node, radiosityOffset));
                        reflectances.Add(GetReflectanceSpectrum(node.DP.Value(Opening.Helper.OpeningFrameMaterialProperty)));
                        meshes.Add(polygonMesh);
                        illuminatedNodes.Add(node);
                        usedProperties.Add(null);
                    }
                }
            }

            var tol = new Tolerances(0.0001, AngleHelper.DegreeToRadian(1));

            // compute move offset: scene center (box center) or origin coordinates (0,0,0)?
            Vector3 divideOffset = Vector3.Zero;

            // NaN corners mean no box has been grown yet. If no node contributes a box, the offset
            // stays zero and the meshes are not moved.
            var min = Vector3.NaN;
            var max = Vector3.NaN;
            for (int i = 0; i < illuminatedNodes.Count; i++)
            {
                var node = illuminatedNodes[i];
                var globalMatrix = node.GlobalTransformation.ToMatrixD3();
                node.GrowBoundingBox(ref min, ref max, true, false, globalMatrix);
            }
            if (!min.IsNaN())
            {
                divideOffset = (min + max) / 2.0;
            }
           
            // Split meshes to parts if room area
            if (isArea)
            {
                BuildingDesign.Helper.SplitMeshToParts(meshes, nodeMeshParts, 0, 5, 10.0);
                
            }  
            else
            {
                BuildingDesign.Helper.SplitMeshToParts(meshes, nodeMeshParts, 0, 5, 5.0);
            }
            // Parts are moved to global space and shifted by -divideOffset, so intersecting,
            // trimming and refining all work in one space centered on the scene box. The inverse
            // call further down undoes this.
            TransformMeshesToGlobalSpace(illuminatedNodes, nodeMeshParts, -divideOffset, false);
            IntersectMeshes(illuminatedNodes, nodeMeshParts);
            // This is a lazy query over nodeMeshParts, so each enumeration reads the current
            // lists. After PrepareComputationMeshes replaces them, the final normal computation
            // sees the rebuilt parts.
            var allMeshesPartsList = nodeMeshParts.SelectMany(nm => nm);
            Parallel.ForEach(allMeshesPartsList, Radiosity.CreateParallelOptions(), m =>
            {
                m.RemoveInvalidParts();
            });

            // Trimming uses the same -divideOffset translation, so the solids and the parts are
            // compared in the centered space.
            RemoveUnusableParts(illuminatedNodes, MatrixD3.Translation(-divideOffset), nodeMeshParts, areaNode.IsRoom());
            
            // Each part is moved so its box position sits at the origin, duplicate points are
            // merged, and elements are connected with tolerances of 0.0001 and 1 degree. The part
            // is then moved back. ConnectElements receives meshStep squared, 0.25 for a step of
            // 0.5.
            Parallel.ForEach(allMeshesPartsList, mesh =>
            {
                var box = mesh.BoundingBox;
                if (box != null)
                {
                    var p = box.Position;
                    mesh.TransformAndApplyWithoutNotification(MatrixD3.Translation(-p));
                    mesh.RemoveDuplicitPointsWithTheSameOrientation(tol);
                    mesh.RemoveInvalidParts();
                    mesh.ConnectElements(tol, meshStep * meshStep);
                    mesh.RemoveInvalidParts();
                    mesh.TransformAndApplyWithoutNotification(MatrixD3.Translation(p));
                }
            });
            // Refinement works on a flat snapshot of all parts, and it receives the scene center
            // so that opening, luminescent and evaluated point positions can be shifted into the
            // same centered space.
            DivdeMeshes(areaNode, roundGeometryMeshStep, openingsUsedToGenerateIlluminatedNodesFromGeometries, allMeshesPartsList.ToList(), divideOffset);
            // Reverses the earlier move with +divideOffset and each node's inverse global
            // transformation, returning the parts to node-local space.
            TransformMeshesToGlobalSpace(illuminatedNodes, nodeMeshParts, divideOffset, true);
            // Parts left without polygons are cleared but stay in their lists, so part positions
            // in each list do not change.
            for (int i = nodeMeshParts.Count - 1; i >= 0; i--)
            {
                foreach (var part in nodeMeshParts[i])
                {
                    if (part.ChildrenIndexes.Count == 0)
                    {
                        part.Clear();
                    }
                }
            }
            // Rebuilds every part with the illumination channel, replaces the contents of
            // nodeMeshParts, and collects one combined mesh per node into nodeMeshes.
            PrepareComputationMeshes(nodeMeshParts, nodeMeshes, meshStep);
            SetMeshesToNodes(illuminatedNodes, nodeMeshes, usedProperties);
            // Normals are computed last, on the rebuilt parts; Process later removes any points
            // channel with id Normals from the illuminated meshes.
            Parallel.ForEach(allMeshesPartsList, m => D3.Helper.ComputeNormals(m));
        }

        /// <summary>
        /// Builds normal and round mesh parameters with identical channel sets: position and
        /// polygon normal for polygons, position for vertices. Only the step differs, and both pass
        /// true to the surface mesher.
        /// </summary>
        protected static void CreateIlluminatedGeometryMeshParameters(double meshStep, double roundGeometryMeshStep, out SurfaceMeshParameters<Vector3> meshParameters, out SurfaceMeshParameters<Vector3> roundMeshParameters)
        {
            var polygonVertexChannelSet = new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position, CommonChannelsD3.PolygonNormal);
            var vertexChannelSet = new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position);
            meshParameters = new SurfaceMeshParameters<Vector3>(
                new UniformParametricCurveMesher(meshStep),
                new UniformParametricSurfaceMesher(meshStep, true),
                polygonVertexChannelSet,
                vertexChannelSet,
                descriptorsEffectiveMaximumPrice: 100);
            roundMeshParameters = new SurfaceMeshParameters<Vector3>(
                new UniformParametricCurveMesher(roundGeometryMeshStep),
                new UniformParametricSurfaceMesher(roundGeometryMeshStep, true),
                polygonVertexChannelSet,
                vertexChannelSet,
                descriptorsEffectiveMaximumPrice: 100);
        }

        /// <summary>
        /// For each node, sums the point and polygon counts of all its parts to size one combined
        /// mesh. Every part is then re-meshed with position plus the compound illumination channel
        /// and meshed into that combined mesh. The outer list is cleared and refilled, so callers
        /// holding it see the new parts. nodeMeshes receives one combined mesh per node in the same
        /// order.
        /// </summary>
        private static void PrepareComputationMeshes(List<List<PolygonMesh>> meshes, List<PolygonMesh> nodeMeshes, double meshStep)
        {
            var vertexChannelSet = new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position, CommonChannelsD3.PolygonNormal);
            var channelSet = new IChannelDeclaration<Vector3>[] { CommonChannelsD3.Position, Project.Helper.CompoundIlluminationChannel };
            var parameters = new SurfaceMeshParameters<Vector3>(
                new UniformParametricCurveMesher(meshStep),
                new UniformParametricSurfaceMesher(meshStep, false),
                vertexChannelSet,
                new ChannelSetDeclaration<Vector3>(channelSet),
                descriptorsEffectiveMaximumPrice: 100);
            var newMeshes = new List<List<PolygonMesh>>();
            for (int i = 0; i < meshes.Count; i++)
            {
                var newList = new List<PolygonMesh>();
                int pointsCount = 0;
                int polygonsCount = 0;
                foreach (var part in meshes[i])
                {
                    pointsCount += part.Points.Count;
                    polygonsCount += part.ChildrenIndexes.Count;
                }
                var newMesh = D3.Helper.CreatePolygonMesh(parameters, pointsCount, polygonsCount);
                foreach (var part in meshes[i])
                {
                    var newPart = part.ToPolygons(parameters);
                    newPart.Mesh(newMesh, parameters);
                    newList.Add(newPart);
                }
                nodeMeshes.Add(newMesh);
                newMeshes.Add(newList);
            }
            meshes.Clear();
            meshes.AddRange(newMeshes);
        }
        /// <summary>
        /// Stores each node's combined mesh under the property chosen when the node was first
        /// meshed; nodes with a null property, such as opening frames, are skipped.
        /// </summary>
        private static void SetMeshesToNodes(List<IGeometryNode> illuminatedNodes, List<PolygonMesh> nodeMeshes, List<DynamicProperty> usedProperties)
        {
            for (int i = 0; i < illuminatedNodes.Count; i++)
            {
                if (usedProperties[i] != null)
                {
                    illuminatedNodes[i].DP.SetValueFast(usedProperties[i], nodeMeshes[i]);
                }
            }
        }
        /// <summary>
        /// The node's global transformation with a translation by the radiosity offset; this maps
        /// node geometry into radiosity space for boxes and meshes.
        /// </summary>
        private static MatrixD3 GetRadiosityTransformation(IGeometryNode node, Vector3 radiosityOffset)
        {
            var globalMatrix = node.GlobalTransformation.ToMatrixD3();
            globalMatrix.Translate(radiosityOffset);
            return globalMatrix;
        }
        /// <summary>
        /// Reflectance comes only from an IlluminationMaterial; any other material, or none, gives
        /// zero.
        /// </summary>
        private static Vector3 GetReflectanceSpectrum(IMaterial<Vector3> m)
        {
            if (m is IlluminationMaterial material)
            {
                return material.ReflectanceSpectrum;
            }
            return Vector3.Zero;
        }
        /// <summary>
        /// Refines meshes in two passes. The first targets opening polygons and luminescent boxes
        /// with (distance, step) pairs (5, 1), (2, 0.5) and (1, 0.25). Polygons within 5 of such an
        /// area are split toward a step of 1, and closer ones further. The second pass repeats this
        /// around evaluated points with (5, 1), (1, 0.5) and (0.25, 0.2). Every area is placed
        /// relative to sceneCenter to match the centered meshes.
        /// </summary>
        private static void DivdeMeshes(ISceneNode<Vector3> areaNode, double roundMeshStep, List<IGeometryNode> openingNodes, List<PolygonMesh> meshes, Vector3 sceneCenter)
        {
            if (meshes.Count == 0)
            {
                return;
            }
            var isArea = areaNode.IsArea();
            var splittingContext = new MeshSplittingContext();
            var highPrecisionAreas = new List<HighPrecisionArea>();
            // Opening meshes are built with the round mesh step and are already placed in centered
            // space.
            var openingMeshes = GetOpeningMeshesForSubdivisions(areaNode, openingNodes, roundMeshStep, sceneCenter);

            GenerateHighPrecisionAreasFromOpenings(splittingContext, openingMeshes, highPrecisionAreas);

            List<ISceneNode<Vector3>> luminescents;
            if (isArea)
            {
                luminescents = areaNode.FindSemanticPath(SemanticMapping.LuminescentGeometry.Name, SemanticMapping.Room.Name, true);
            }
            else
            {
                luminescents = areaNode.FindSemanticPath(SemanticMapping.LuminescentGeometry.Name, true);
            }
            GenerateHighPrecisionAreasFromLuminescents(sceneCenter, highPrecisionAreas, luminescents);

            var steps = new[] { (5.0, 1.0), (2.0, 0.5), (1.0, 0.25) };
            DivideMeshes(meshes, splittingContext, steps, highPrecisionAreas);

            List<ISceneNode<Vector3>> evaluatedPointsGroups;
            if (Project.Helper.IsArea(areaNode))
            {
                evaluatedPointsGroups = areaNode.FindSemanticPath(SemanticMapping.EvaluatedPointsGroup.Name, SemanticMapping.Room.Name, true);
            }
            else
            {
                evaluatedPointsGroups = areaNode.FindSemanticPath(SemanticMapping.EvaluatedPointsGroup.Name, true);
            }

            // Opening and luminescent areas are dropped so the second pass refines only around
            // evaluated points; the splitting context is reused.
            highPrecisionAreas.Clear();
            GenerateHighPrecisionAreasFromEvaluatedPointGroups(sceneCenter, highPrecisionAreas, evaluatedPointsGroups);

            steps = new[] { (5.0, 1.0), (1.0, 0.5), (0.25, 0.2) };
            DivideMeshes(meshes, splittingContext, steps, highPrecisionAreas);

            Parallel.For(0, meshes.Count, Radiosity.CreateParallelOptions(), i =>
            {
                meshes[i].RemoveInvalidParts();
            });
        }
        /// <summary>
        /// Each evaluated point becomes a zero-size area at its global position relative to the
        /// scene center. For line and grid groups whose observed value is an IlluminationNormal,
        /// that normal is transformed by the group's global transformation. Polygons already facing
        /// that normal are then not split. Otherwise the NaN normal makes orientation ignored.
        /// Groups without a global box are skipped.
        /// </summary>
        private static void GenerateHighPrecisionAreasFromEvaluatedPointGroups(Vector3 sceneCenter, List<HighPrecisionArea> openingMeshData, List<ISceneNode<Vector3>> evaluatedPointsGroups)
        {
            foreach (var group in evaluatedPointsGroups)
            {
                var box = group.GlobalBoundingBox;
                if (box != null)
                {
                    var normal = Vector3.NaN;
                    if (group is LineNodeFactory<Vector3> ||
                        group is GridNodeFactory<Vector3>)
                    {
                        var observedValue = (group as IEvaluatedPointsGroup).ObservedValue;
                        if (observedValue is IlluminationNormal value)
                        {
                            normal = value.Normal;
                            group.GlobalTransformation?.TransformVector(ref normal);
                        }
                    }

                    foreach (var point in group.FindSemanticPath(SemanticMapping.EvaluatedPoint.Name, true))
                    {
                        var matrix = point.GlobalTransformation.ToMatrixD3();
                        var center = matrix.Offset;
                        var area = new[]
                        {
                            new Tuple<Vector3, Vector3, Vector3>(center - sceneCenter, center - sceneCenter, normal)
                        };
                        openingMeshData.Add(new HighPrecisionArea(area[0].Item1, area[0].Item2, area));
                    }
                }
            }
        }
        /// <summary>
        /// Creates one area per luminescent node, spanning its global box in centered coordinates,
        /// with a NaN normal so polygon orientation is ignored.
        /// </summary>
        private static void GenerateHighPrecisionAreasFromLuminescents(Vector3 sceneCenter, List<HighPrecisionArea> openingMeshData, List<ISceneNode<Vector3>> luminescents)
        {
            foreach (var node in luminescents)
            {
                var box = node.GlobalBoundingBox;
                if (box != null)
                {
                    var area = new[]
                    {
                        new Tuple<Vector3, Vector3, Vector3>(box.MinCorner - sceneCenter, box.MaxCorner - sceneCenter, Vector3.NaN)
                    };
                    openingMeshData.Add(new HighPrecisionArea(area[0].Item1, area[0].Item2, area));
                }
            }
        }
        /// <summary>
        /// Creates one area per opening mesh that has a box. Each polygon contributes its own min,
        /// max and Newell normal, so refinement can test orientation polygon by polygon. Points1 of
        /// the splitting context serves as a scratch buffer here.
        /// </summary>
        private static void GenerateHighPrecisionAreasFromOpenings(MeshSplittingContext splittingContext, List<PolygonMesh> openingMeshes, List<HighPrecisionArea> openingMeshData)
        {
            foreach (var mesh in openingMeshes)
            {
                var box = mesh.BoundingBox;
                if (box != null)
                {
                    var area = new Tuple<Vector3, Vector3, Vector3>[mesh.ChildrenIndexes.Count];
                    for (int i = 0; i < mesh.ChildrenIndexes.Count; i++)
                    {
                        var polygon = mesh.ChildrenIndexes[i];
                        splittingContext.Points1.Clear();
                        polygon.GetValues(mesh.Points, splittingContext.Points1);
                        splittingContext.Points1.MinMaxCoordinates(out var minCorner, out var maxCorner);
                        var normal = D3.Helper.NewellsNormal(splittingContext.Points1);
                        area[i] = new Tuple<Vector3, Vector3, Vector3>(minCorner, maxCorner, normal);
                    }
                    openingMeshData.Add(new HighPrecisionArea(box.MinCorner, box.MaxCorner, area));
                }
            }
        }
        /// <summary>
        /// Each (distanceLimit, divideStep) pair repeats DivideMeshParts while it still splits
        /// something, at most seven times. The counter reaches 6 after six successful calls, and a
        /// seventh successful call breaks out. The pairs run from coarse to fine.
        /// </summary>
        private static void DivideMeshes(List<PolygonMesh> meshes, MeshSplittingContext splittingContext, (double distanceLimit, double divideStep)[] steps, List<HighPrecisionArea> highPrecisionAreas)
        {
            const int iterationsMax = 5;
            foreach (var (distanceLimit, divideStep) in steps)
            {
                int iterations = 0;
                while (DivideMeshParts(meshes, highPrecisionAreas, splittingContext, divideStep, distanceLimit))
                {
                    if (iterations > iterationsMax)
                    {
                        break;
                    }
                    iterations++;
                }
            }
        }
        /// <summary>
        /// Meshes the base face of each extruded opening: the bottom when the opening's room is
        /// areaNode, the top otherwise, flipped when the extrusion is flipped. The face is placed
        /// with the node's global transformation combined with the extrusion's transformation and
        /// translated by -sceneCenter. Openings without ExtrudedGeometryVector geometry are
        /// skipped, so the result can be shorter than openingNodes.
        /// </summary>
        private static List<PolygonMesh> GetOpeningMeshesForSubdivisions(ISceneNode<Vector3> areaNode, List<IGeometryNode> openingNodes, double meshStep, Vector3 sceneCenter)
        {
            var openingMeshes = new List<PolygonMesh>(openingNodes.Count);
            if (openingNodes.Count > 0)
            {
                var vertexChannelSet = new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position);
                var parameters = new SurfaceMeshParameters<Vector3>(
                    new UniformParametricCurveMesher(meshStep),
                    new UniformParametricSurfaceMesher(meshStep, false),
                    vertexChannelSet,
                    vertexChannelSet,
                    descriptorsEffectiveMaximumPrice: 100);
                foreach (var node in openingNodes)
                {
                    if (node.Geometry is ExtrudedGeometryVector cast)
                    {
                        PolygonMesh baseMesh;
                        if (Project.Helper.Room(node) == areaNode)
                        {
                            baseMesh = cast.Bottom.ToPolygons(parameters);
                        }
                        else
                        {
                            baseMesh = cast.Top.ToPolygons(parameters);
                        }
                        if (cast.Flipped)
                        {
                            baseMesh.Flip();
                        }
                        var nodeMatrix = node.GlobalTransformation.ToMatrixD3();
                        nodeMatrix.Append(cast.Transformation.ToMatrixD3());
                        nodeMatrix.Translate(-sceneCenter);
                        baseMesh.TransformAndApplyWithoutNotification(nodeMatrix);
                        openingMeshes.Add(baseMesh);
                    }
                }
            }

            return openingMeshes;
        }
        /// <summary>
        /// Occluders reuse the area's stored mesh step when one exists, because the false argument
        /// stops GetMeshStep from writing it. The round step is half the mesh step.
        /// </summary>
        protected void AddOccludingGeometries(ISceneNode<Vector3> areaNode, List<IGeometryNode> occludingNodes, Radiosity radiosity, LightCalculator lightCalculator)
        {
            var meshStep = GetMeshStep(areaNode, occludingNodes, false);
            AddOccludingGeometries(areaNode, occludingNodes, meshStep, meshStep / 2, radiosity.OccludingGeometries, radiosity.Offset);
        }

        /// <summary>
        /// Occluders are collected with this method's own illuminated semantics, not the merged set
        /// used by AddIlluminatedGeometries.
        /// </summary>
        private void AddOcclusionNodes(ISceneNode<Vector3> root, Radiosity radiosity, LightCalculator lightCalculator)
        {
            var occlusionNodes = GetOcclusionNodes(root, IlluminatedNodesSemantics);
            AddOccludingGeometries(root, occlusionNodes, radiosity, lightCalculator);
        }
        /// <summary>
        /// Meshes occluders into triangle meshes in radiosity space. Opening frames come first,
        /// then each node meshed with the whole opening lining, moved by its global transformation
        /// plus offset, and triangulated. Nodes whose triangulation returns null add nothing.
        /// </summary>
        private void AddOccludingGeometries(ISceneNode<Vector3> areaNode, IList<IGeometryNode> occludingNodes, double meshStep, double roundMeshStep, List<OccludingGeometry> occludingGeometries, Vector3 offset)
        {
            var vertexChannelSet = new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position);
            var vertexChannelSet1 = new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position);
            var meshParameters = new SurfaceMeshParameters<Vector3>(
                new UniformParametricCurveMesher(meshStep),
                new UniformParametricSurfaceMesher(meshStep, false),
                vertexChannelSet,
                vertexChannelSet1,
                descriptorsEffectiveMaximumPrice: 100);
            var roundMeshParameters = new SurfaceMeshParameters<Vector3>(
                new UniformParametricCurveMesher(roundMeshStep),
                new UniformParametricSurfaceMesher(roundMeshStep, true),
                vertexChannelSet,
                vertexChannelSet1,
                descriptorsEffectiveMaximumPrice: 100);

            var openings = new List<IGeometryNode>();
            if (areaNode.IsArea())
            {
                Opening.Helper.FindEnabledOpeningGeometryNodes(areaNode, openings);
            }
            else
            {
                Opening.Helper.FindEnabledOpeningGeometryNodes(areaNode.Building(), openings);
            }

            AddOccludingGeometriesFromOpeningFrames(occludingGeometries, offset, meshParameters, openings);

            var meshes = new List<PolygonMesh>(occludingNodes.Count);
            foreach (var node in occludingNodes)
            {
                meshes.Add(CreateMesh(areaNode, node, meshStep, openings, meshParameters, roundMeshParameters, true));
            }
            for (int i = 0; i < occludingNodes.Count; i++)
            {
                PolygonMesh mesh = meshes[i];
                var matrix = occludingNodes[i].GlobalTransformation.ToMatrixD3();
                matrix.Translate(offset);
                mesh.TransformAndApplyWithoutNotification(matrix);
            }

            var splitParts = new List<Tuple<int, int>>();
            for (int i = 0; i < meshes.Count; i++)
            {
                var mesh = meshes[i].ToTriangles(meshParameters);
                if (mesh != null)
                {
                    // Holds the material's TransparencySpectrum despite the variable name, and
                    // stays zero for materials that are not IlluminationMaterial.
                    Vector3 reflectanceSpectrum = Vector3.Zero;
                    if (occludingNodes[i].Material is IlluminationMaterial m)
                    {
                        reflectanceSpectrum = m.TransparencySpectrum;
                    }
                    // Large area occluders with more than 1000 triangles and a zero spectrum are
                    // cut along a BVH built with a predicate on nodes holding more than 1000
                    // triangles. Each (offset, count) node part becomes its own TriangleMesh with
                    // the same spectrum; all other occluders are added whole.
                    if (areaNode.IsArea() && reflectanceSpectrum.IsZero && mesh.ChildrenCount > 1000)
                    {
                        var bvh = Geometry.Helper.CreateBVH<IndexTriangle>(mesh.Points, mesh.ChildrenIndexes, bvhNode => bvhNode.DataCount > 1000);
                        splitParts.Clear();
                        bvh.GetRoot().AddNodeParts(splitParts);
                        foreach (var (dataOffset, dataCount) in splitParts)
                        {
                            var newMesh = new TriangleMesh(new List<Vector3>(), new List<IndexTriangle>(dataCount));
                            newMesh.ImportChildren(mesh, dataOffset, dataCount);
                            occludingGeometries.Add(new OccludingGeometry(newMesh, reflectanceSpectrum));
                        }
                    }
                    else
                    {
                        occludingGeometries.Add(new OccludingGeometry(mesh, reflectanceSpectrum));
                    }
                }
            }
        }
        /// <summary>
        /// Frame meshes are triangulated, moved to radiosity space and added with a zero spectrum;
        /// openings without a frame mesh add nothing.
        /// </summary>
        private static void AddOccludingGeometriesFromOpeningFrames(List<OccludingGeometry> occludingGeometries, Vector3 offset, SurfaceMeshParameters<Vector3> meshParameters, List<IGeometryNode> openingNodes)
        {
            foreach (var node in openingNodes)
            {
                var openingFrameMesh = node.Value(Opening.Helper.OpeningFrameMeshProperty);
                if (openingFrameMesh != null)
                {
                    var frameMesh = openingFrameMesh.ToTriangles(meshParameters);
                    var nodeMatrix = node.GlobalTransformation.ToMatrixD3();
                    nodeMatrix.Translate(offset);
                    frameMesh.TransformAndApplyWithoutNotification(nodeMatrix);
                    occludingGeometries.Add(new OccludingGeometry(frameMesh, Vector3.Zero));
                }
            }
        }

        /// <summary>
        /// Only rooms record opening nodes; ClearComputedValues later compares these lists to find
        /// the rooms that share an edited opening.
        /// </summary>
        private void AddOpeningNodes(ISceneNode<Vector3> root, Radiosity radiosity, LightCalculator lightCalculator)
        {
            if (!root.IsRoom())
            {
                return;
            }
            var openings = new List<KeyValuePair<bool, IGeometryNode>>();
            Helper.FindRoomOpenings(root as Room.Room, openings);
            radiosity.OpeningNodes.Add(openings.Select(i => i.Value));
        }

        // move geometries and meshes to global space position, from scene space => improve the performance in GetIlluminatedMeshes function.
        private static void TransformMeshesToGlobalSpace(IList<IGeometryNode> illuminatedNodes, List<List<PolygonMesh>> meshes, Vector3 offset, bool inverse)
        {
            var translation = MatrixD3.Translation(offset);
            if (inverse)
            {
                //Translate to scene center and transform to local space
                Parallel.For(0, illuminatedNodes.Count, i =>
                {
                    foreach (var polygonMesh in meshes[i])
                    {
                        polygonMesh.TransformAndApplyWithoutNotification(translation.AppendIfNotNull(illuminatedNodes[i].InverseGlobalTransformation));
                    }
                });
            }
            else
            {
                //Transform to global space and translate to scene center  
                Parallel.For(0, illuminatedNodes.Count, i =>
                {
                    foreach (var polygonMesh in meshes[i])
                    {
                        polygonMesh.TransformAndApplyWithoutNotification(illuminatedNodes[i].GlobalTransformation.AppendIfNotNull(translation));
                    }
                });
            }
        }
        /// <summary>
        /// Pairs parts of different nodes whose boxes meet within 1e-6, skipping openings as the
        /// first node and wall–wall pairs, and collecting both (a, b) and (b, a). Each pair is then
        /// cut with IntersectPolygonPolygon, and both meshes are cleaned when it reports a change.
        /// </summary>
        private static void IntersectMeshes(IList<IGeometryNode> illuminatedNodes, List<List<PolygonMesh>> meshes)
        {
            var newIntersectedMeshes = new List<MeshPair>();
            for (int i = 0; i < meshes.Count; i++)
            {
                var semantic = illuminatedNodes[i].Semantic();
                if (semantic == SemanticMapping.Opening.Name)
                {
                    continue;
                }
                bool isWall = Project.Helper.WallsSemantics.Contains(semantic);
                foreach (var mesh in meshes[i])
                {
                    var box = mesh.BoundingBox;
                    if (box != null)
                    {
                        for (int j = 0; j < meshes.Count; j++)
                        {
                            if (i != j)
                            {
                                //intersect only if one of the meshes is not wall
                                if (isWall && Project.Helper.WallsSemantics.Contains(illuminatedNodes[j].Semantic()))
                                {
                                    continue;
                                }
                                foreach (var other in meshes[j])
                                {
                                    if (other.BoundingBox != null &&
                                        box.Intersects(other.BoundingBox, 1e-6))
                                    {
                                        newIntersectedMeshes.Add(new MeshPair()
                                        {
                                            FirstMesh = mesh,
                                            SecondMesh = other,
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Pairs are processed in rounds, because two MeshPair values are equal when they share
            // any mesh. Each round keeps only pairs with no mesh in common, so the parallel loop
            // never has two pairs changing one mesh at once. For (A,B), (B,C), (D,E), the backward
            // scan takes (D,E) and (B,C), leaving (A,B) for the next round.
            var newIntersectedMeshesAndRemoveDuplicate = new List<MeshPair>();
            while (newIntersectedMeshes.Count > 0)
            {
                newIntersectedMeshesAndRemoveDuplicate.Clear();
                for (int i = newIntersectedMeshes.Count - 1; i >= 0; i--)
                {
                    if (!newIntersectedMeshesAndRemoveDuplicate.Contains(newIntersectedMeshes[i]))
                    {
                        newIntersectedMeshesAndRemoveDuplicate.Add(newIntersectedMeshes[i]);
                        newIntersectedMeshes.RemoveAt(i);
                    }
                }


                Parallel.ForEach(newIntersectedMeshesAndRemoveDuplicate, pair =>
                {
                    if (Geometry.D3.Helper.IntersectPolygonPolygon(pair.FirstMesh, pair.SecondMesh, 0.001, false, null, true))
                    {
                        pair.FirstMesh.RemoveInvalidParts();
                        pair.SecondMesh.RemoveInvalidParts();
                    }
                });
            }
        }
        /// <summary>
        /// Removes polygons of each part that lie inside opaque solids. Only nodes with an
        /// IIlluminationMaterial of opacity exactly 1 and solid, polygon mesh or triangle mesh
        /// geometry get an intersectable and a box, both moved by transformation. Openings and all
        /// other nodes get null entries, keeping the lists aligned with illuminatedNodes. For each
        /// part, solids whose box meets the part box are passed in that aligned order, with node
        /// index i, to Room.RemovePolygonsInsideSolids.
        /// </summary>
        private static void RemoveUnusableParts(IList<IGeometryNode> illuminatedNodes, ITransformation<Vector3, double> transformation, List<List<PolygonMesh>> meshes, bool isRoom)
        {
            var intersectables = new List<IIntersectable<Vector3>>(illuminatedNodes.Count);

            var boxes = new List<IBoundingBox<Vector3>>(illuminatedNodes.Count);
            IIntersectable<Vector3> empty = null;
            for (int i = 0; i < illuminatedNodes.Count; i++)
            {
                var node = illuminatedNodes[i];
                if (node.Semantic() == SemanticMapping.Opening.Name)
                {
                    boxes.Add(null);
                    intersectables.Add(empty);
                    continue;
                }
                IIntersectable<Vector3> intersectable = null;
                if (node.Material is IIlluminationMaterial material && material.Opacity == 1.0)
                {
                    if (node.Geometry is ISolid ||
                        node.Geometry is PolygonMesh ||
                        node.Geometry is TriangleMesh)
                    {
                        intersectable = node.Geometry.CreateIntersectable(node.GlobalTransformation.AppendIfNotNull(transformation));
                    }
                }
                if (intersectable != null)
                {
                    boxes.Add(node.GlobalBoundingBox.TransformClone(transformation));
                    intersectables.Add(intersectable);
                }
                else
                {
                    boxes.Add(null);
                    intersectables.Add(empty);
                }
            }

            var currentSolids = new List<IIntersectable<Vector3>>(intersectables.Count);

            for (int i = 0; i < illuminatedNodes.Count; i++)
            {
                var node = illuminatedNodes[i];
                if (node.Semantic() == SemanticMapping.Opening.Name)
                {
                    continue;
                }
                //if illuminated node semantic is ceiling, floor or luminescentGeometry and have been divided to parts, then the part must know whitch solid is above it, whitch is below
                //list of parts may be empty
                var illuminatedGeometryParts = meshes[i];
                foreach (var mesh in illuminatedGeometryParts)
                {
                    if (mesh.BoundingBox != null)
                    {
                        currentSolids.Clear();
                        bool allEmpty = true;
                        for (int j = 0; j < boxes.Count; j++)
                        {
                            var box = boxes[j];
                            if (box != null && boxes[j].Intersects(mesh.BoundingBox, 1e-6))
                            {
                                currentSolids.Add(intersectables[j]);
                                allEmpty = false;
                            }
                            else
                            {
                                currentSolids.Add(null);
                            }
                        }
                        // Parts whose box meets no solid box skip the call entirely.
                        if (!allEmpty)
                        {
                            Room.Room.RemovePolygonsInsideSolids(mesh, currentSolids, i, isRoom, 0.0001);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks polygons for splitting and splits them. A polygon is marked when it lies within
        /// distanceLimit of an area polygon, its area exceeds 1.05 × desiredMeshStep², and it is
        /// not aligned with the expected normal (dot above 0.9). When a normal is given it must
        /// also pass the facing test below. With step 0.5 the limit is 0.2625, so a 0.5 by 0.5
        /// square stays whole. Returns true when any mesh had a polygon marked.
        /// </summary>
        private static bool DivideMeshParts(List<PolygonMesh> meshes,
                                            List<HighPrecisionArea> highPrecisionAreas,
                                            MeshSplittingContext splitContext,
                                            double desiredMeshStep,
                                            double distanceLimit)
        {
            splitContext.Reset(meshes.Count);

            // polygons with area not larger than the desired mesh step area are not split
            var areaLimitForSplitting = desiredMeshStep * desiredMeshStep * 1.05;

            for (int i = 0; i < highPrecisionAreas.Count; i++)
            {
                HighPrecisionArea area = highPrecisionAreas[i];

                for (int j = 0; j < meshes.Count; j++)
                {
                    var mesh = meshes[j];
                    var box = mesh.BoundingBox;
                    // Meshes without a box, or too far from the area, are skipped before any
                    // polygon test.
                    if (mesh == null ||
                        box == null ||
                        !D3.BoundingBox.Intersects(box.MinCorner, box.MaxCorner, area.MinCorner, area.MaxCorner, distanceLimit))
                    {
                        // either bounding box is not initialized or is too far away => not relevant for splitting
                        continue;
                    }

                    // polygon data is in the scene space reference
                    foreach (var polygonData in area.PolygonData)
                    {
                        Vector3 min = polygonData.Item1;
                        Vector3 max = polygonData.Item2;
                        Vector3 expectedNormal = polygonData.Item3;
                        Vector3 areaCenter = (min + max) / 2.0;
                        bool ignoreOrientation = expectedNormal.IsNaN();

                        // get intersecting polygons for splitting
                        splitContext.IntersectedPolygons.Clear();
                        // The mesh BVH supplies indices of candidate polygons near the area
                        // polygon; they are sorted ascending before testing.
                        mesh.BVH.AddIntersectables(splitContext.IntersectedPolygons, ref min, ref max, distanceLimit);
                        splitContext.IntersectedPolygons.Sort();

                        for (int index = 0; index < splitContext.IntersectedPolygons.Count; index++)
                        {
                            int pIndex = splitContext.IntersectedPolygons[index];

                            // get polygon data and check, wether the polygon candidate for splitting is large enough
                            splitContext.Points1.Clear();
                            mesh.ChildrenIndexes[pIndex].GetValues(mesh.Points, splitContext.Points1);
                            var normal = D3.Helper.NewellsNormal(splitContext.Points1);

                            // polygons oriented like the expected normal are not split
                            if (!ignoreOrientation && normal.DotProduct(expectedNormal) > 0.9)
                            {
                                continue;
                            }

                            var area2 = D3.Helper.PolygonArea(splitContext.Points1, normal);
                            if (area2 <= areaLimitForSplitting)
                            {
                                continue;
                            }

                            splitContext.Points1.MinMaxCoordinates(out var min2, out var max2);

                            bool intersectBoundingBoxes = D3.BoundingBox.Intersects(min2, max2, min, max, distanceLimit);
                            if (!intersectBoundingBoxes)
                            {
                                continue;
                            }

                            // The vectors run from the polygon's box corners to the area center.
                            // The polygon is kept only if, for at least one corner, its normal
                            // points toward the center (dot at least 0.005) and the expected
                            // normal points back toward it (dot at most -0.005).
                            if (!ignoreOrientation)
                            {
                                // check orientation: exclude polygons without the same orientation
                                Vector3 areaMinNormal = areaCenter - min2;
                                areaMinNormal.Normalize();

                                Vector3 areaMaxNormal = areaCenter - max2;
                                areaMaxNormal.Normalize();

                                if ((normal.DotProduct(areaMinNormal) < 0.005 || expectedNormal.DotProduct(areaMinNormal) > -0.005) && (normal.DotProduct(areaMaxNormal) < 0.005 || expectedNormal.DotProduct(areaMaxNormal) > -0.005))
                                {
                                    continue;
                                }
                            }
                            // mesh and polygon belongs to each other => register polygon to be splitted
                            splitContext.SplittedIndices[j].Add(pIndex);
                        }
                    }
                }
            }

            SplitMeshes(meshes, splitContext.SplittedIndices);
            return splitContext.SplittedIndices.Any(set => set.Count > 0);
        }
        /// <summary>
        /// Splits the marked polygons of each mesh in parallel, one mesh per iteration. New
        /// polygons are appended after the existing ones, so original indices stay valid while the
        /// marked originals are removed. With more than 250 marked, the index list is rebuilt
        /// without them; otherwise they are removed from the highest index down so earlier indices
        /// do not shift.
        /// </summary>
        private static void SplitMeshes(List<PolygonMesh> meshes, List<HashSet<int>> splittedIndexes)
        {
            Parallel.For(0, meshes.Count, i =>
            {
                var list = new List<int>(splittedIndexes[i]);
                list.Sort();
                var mesh = meshes[i];
                for (int index = 0; index < list.Count; index++)
                {
                    SplitPolygon(mesh, list[index]);
                }
                if (list.Count > 250)
                {
                    //changes in mesh may be quite large, so create new indexes instead of modifying existing collection, which has too much items
                    var indexes = new List<IndexPolygon>(mesh.ChildrenIndexes.Count - list.Count);
                    for (int j = 0; j < mesh.ChildrenIndexes.Count; j++)
                    {
                        if (!splittedIndexes[i].Contains(j))
                        {
                            indexes.Add(mesh.ChildrenIndexes[j]);
                        }
                    }
                    mesh.ChildrenIndexes.Clear();
                    mesh.ChildrenIndexes.TryAddRange(indexes);
                }
                else
                {
                    for (int j = list.Count - 1; j >= 0; j--)
                    {
                        mesh.RemoveChild(list[j]);
                    }
                }

                // The polygon list changed, so cached values are invalidated before the next
                // DivideMeshParts call reads BoundingBox and BVH again.
                mesh.InvalidateCachedValues();
            });
        }

        /// <summary>
        /// Returns a mesh step clamped to 0.05..50. When the area computes its own step, a call
        /// with canSetValueToAreaNode true computes it and stores it on the area. Other calls reuse
        /// the stored value, or compute one without storing it when none above zero is stored.
        /// Otherwise Helper.ComputationMeshStep supplies the step. A computed 0.02 becomes 0.05,
        /// and 80 becomes 50.
        /// </summary>
        protected static double GetMeshStep(ISceneNode<Vector3> areaNode, List<IGeometryNode> nodes, bool canSetValueToAreaNode)
        {
            double meshStep;
            if (Helper.ComputeComputationMeshStep(areaNode))
            {
                // Computing "global" mesh step: it should be computed even if current node is tiny object => mesh step should be larger
                // canSetValueToAreaNode = true only for multiroom mode. Another rooms and another light computations can read our value, while we are using it
                if (canSetValueToAreaNode)
                {
                    meshStep = Helper.ComputeMeshStep(areaNode, nodes);
                    areaNode.DP.SetValueFast(Helper.ComputedComputationMeshStepProperty, meshStep);
                }
                else
                {
                    meshStep = areaNode.Value(Helper.ComputedComputationMeshStepProperty);
                    if (meshStep <= 0.0)
                    {
                        meshStep = Helper.ComputeMeshStep(areaNode, nodes);
                    }
                }
            }
            else
            {
                meshStep = Helper.ComputationMeshStep(areaNode);
            }
            if (meshStep < 0.05)
            {
                meshStep = 0.05;
            }
            else if (meshStep > 50.0)
            {
                meshStep = 50.0;
            }
            return meshStep;
        }
        /// <summary>
        /// For every geometry node under the area's openings, appends the part stored in the
        /// opening outer mesh property to the illuminated mesh of the same context and clears the
        /// stored part. Nodes missing either mesh are left unchanged.
        /// </summary>
        private static void CombineOpeningMeshes(ISceneNode<Vector3> areaNode, Radiosity radiosity)
        {
            var illuminatedMeshProperty = LorsaRa.Lighting.Scene.Nodes.Helper.IlluminatedMeshProperty.ForContext(radiosity.Context.Id);
            var openingOuterMeshPartProperty = OpeningOuterMeshPartProperty.ForContext(radiosity.Context.Id);
            var openingNodes = areaNode.FindSemanticPath(SemanticMapping.Opening.Name, false)
                .SelectMany(o => o.ThisAndAllChildren())
                .OfType<IGeometryNode<Vector3>>();
            foreach (var node in openingNodes)
            {
                var mesh = node.Value<PolygonMesh>(illuminatedMeshProperty);
                var outerPart = node.Value<PolygonMesh>(openingOuterMeshPartProperty);
                if (mesh != null && outerPart != null)
                {
                    mesh.ImportChildren(outerPart, 0, outerPart.ChildrenCount);
                    node.DP.ClearValueFast(openingOuterMeshPartProperty);
                }
            }
        }
        /// <summary>
        /// First rebuilds every multi-part node mesh from its parts, tracking the largest polygon
        /// count so the values buffer fits any node. It then walks IlluminatedGeometries in order
        /// and collects values of consecutive entries with the same NodeId at growing offsets. The
        /// collected values are applied when the id changes and once after the loop. For parts with
        /// 40 and 60 elements, slots 0–39 come from the first and 40–99 from the second.
        /// </summary>
        private static bool ApplyLightValuesToMeshPoints(Radiosity radiosity)
        {
            int maxElementsCount = radiosity.MaxSurfaceElementsInOneIlluminatedGeometry;
            foreach (var pair in radiosity.MeshMap)
            {
                var nodeMesh = pair.Key;
                nodeMesh.Clear();
                nodeMesh.InvalidateCachedValues();
                foreach (var part in pair.Value)
                {
                    nodeMesh.ImportChildren(part, 0, part.ChildrenCount);
                }
                if (nodeMesh.ChildrenIndexes.Count > maxElementsCount)
                {
                    maxElementsCount = nodeMesh.ChildrenIndexes.Count;
                }
            }

            var values = new Vector3[maxElementsCount];
            bool changed = false;
            int valuesOffset = 0;
            int lastNodeId = -1;
            for (int i = 0; i < radiosity.IlluminatedGeometries.Count; i++)
            {
                var illuminatedGeometry = radiosity.IlluminatedGeometries[i];
                if (illuminatedGeometry.NodeId != lastNodeId && lastNodeId >= 0)
                {
                    // i - 1 is the last entry of the finished node, and ApplyValuesToMesh finds
                    // that node's mesh through it.
                    changed |= ApplyValuesToMesh(radiosity, values, i - 1);
                    valuesOffset = 0;
                }
                IlluminationValue.GetValues(radiosity, illuminatedGeometry, values, valuesOffset);
                valuesOffset += illuminatedGeometry.SurfaceElementPositionsX1.Length;
                lastNodeId = illuminatedGeometry.NodeId;
            }
            changed |= ApplyValuesToMesh(radiosity, values, radiosity.IlluminatedGeometries.Count - 1);
            return changed;
        }
        private static bool ApplyValuesToMesh(Radiosity radiosity, Vector3[] values, int illuminatedGeometryIndex)
        {
            // An index of -1 occurs only when there are no illuminated geometries at all, and then
            // nothing changes.
            if (illuminatedGeometryIndex < 0)
            {
                return false;
            }
            var mesh = radiosity.IlluminatedGeometries[illuminatedGeometryIndex].Mesh;
            // Values go into the combined node mesh when this entry's mesh is one of its parts in
            // MeshMap, otherwise into the entry's own mesh.
            var nodeMesh = radiosity.MeshMap.FirstOrDefault(item => item.Value.Contains(mesh)).Key;
            if (nodeMesh != null)
            {
                return TryApplyValueToPointsChannel(nodeMesh, values);
            }
            return TryApplyValueToPointsChannel(mesh, values);
        }
        /// <summary>
        /// Writes per-polygon values into the compound illumination points channel, averaging over
        /// the polygons sharing each point; values[i] belongs to polygon i. A mesh without that
        /// channel returns false. Points with the same position and orientation are merged first,
        /// within 1e-6 and 10 degrees. Polygons with values 3, 6 and 9 meeting at one point give it
        /// 6, and points used by no polygon stay zero.
        /// </summary>
        private static bool TryApplyValueToPointsChannel(PolygonMesh mesh, Vector3[] values)
        {
            var illumination = mesh.PointsChannelData<Vector3>(Project.Helper.CompoundIlluminationChannel.Name);
            if (illumination == null)
            {
                return false;
            }
            mesh.RemoveDuplicitPointsWithTheSameOrientation(new Tolerances(1e-6, AngleHelper.DegreeToRadian(10), 0));
            var counts = new int[mesh.Points.Count];

            // resize the channel to the points count and reset its values
            if (illumination.Count > mesh.Points.Count)
            {
                illumination.RemoveToEnd(mesh.Points.Count);
            }
            for (int i = 0; i < illumination.Count; i++)
            {
                illumination[i] = Vector3.Zero;
            }
            while (illumination.Count < mesh.Points.Count)
            {
                illumination.Add(Vector3.Zero);
            }

            // average polygon values in the shared points
            for (int i = 0; i < mesh.ChildrenIndexes.Count; i++)
            {
                var polygon = mesh.ChildrenIndexes[i];
                for (int j = 0; j < polygon.Data.Count; j++)
                {
                    int pointIndex = polygon.Data[j];
                    illumination[pointIndex] += values[i];
                    counts[pointIndex]++;
                }
            }
            for (int i = 0; i < illumination.Count; i++)
            {
                if (counts[i] != 0)
                {
                    illumination[i] /= (double)counts[i];
                }
            }
            return true;
        }
        /// <summary>
        /// Scratch buffers reused across DivideMeshParts calls; SplittedIndices holds one set of
        /// polygon indices per mesh.
        /// </summary>
        private class MeshSplittingContext
        {
            public MeshSplittingContext()
            {
                Points1 = new List<Vector3>();
                Points2 = new List<Vector3>();
                SplittedIndices = new List<HashSet<int>>();
                IntersectedPolygons = new List<int>();
            }
            public List<Vector3> Points1 { get; }
            public List<Vector3> Points2 { get; }
            public List<HashSet<int>> SplittedIndices { get; }
            public List<int> IntersectedPolygons { get; }

            // cleanup the context before reuse
            public void Reset(int count)
            {
                if (count > SplittedIndices.Count)
                {
                    foreach (var set in SplittedIndices)
                    {
                        set.Clear();
                    }
                    while (SplittedIndices.Count < count)
                    {
                        SplittedIndices.Add(new HashSet<int>());
                    }
                }
                else if (count < SplittedIndices.Count)
                {
                    SplittedIndices.RemoveToEnd(count);
                    foreach (var set in SplittedIndices)
                    {
                        set.Clear();
                    }
                }
                else
                {
                    foreach (var set in SplittedIndices)
                    {
                        set.Clear();
                    }
                }
                Points1.Clear();
                Points2.Clear();
                IntersectedPolygons.Clear();
            }
        }
        /// <summary>
        /// A region that draws refinement. Its corners bound it for a quick mesh box test. Each
        /// PolygonData entry is (min corner, max corner, expected normal), where a NaN normal means
        /// orientation is ignored. All coordinates are in the centered scene space.
        /// </summary>
        private class HighPrecisionArea
        {
            public HighPrecisionArea(Vector3 minCorner, Vector3 maxCorner, Tuple<Vector3, Vector3, Vector3>[] polygonData)
            {
                MinCorner = minCorner;
                MaxCorner = maxCorner;
                PolygonData = polygonData;
            }

            public Vector3 MinCorner { get; }

            public Vector3 MaxCorner { get; }

            public Tuple<Vector3, Vector3, Vector3>[] PolygonData { get; }
        }
        /// <summary>
        /// A pair of parts to intersect. Two pairs are equal when they share any mesh in either
        /// position, and the constant hash code agrees with that equality. IntersectMeshes uses
        /// this equality through List.Contains to build rounds of pairs with no mesh in common.
        /// </summary>
        private struct MeshPair : IEquatable<MeshPair>
        {
            public PolygonMesh FirstMesh;

            public PolygonMesh SecondMesh;

            public override int GetHashCode()
            {
                return 0;
            }

            public override bool Equals(object obj)
            {
                return obj is MeshPair && Equals((MeshPair)obj);
            }

            public bool Equals(MeshPair other)
            {
                return ReferenceEquals(this.FirstMesh, other.FirstMesh) ||
                       ReferenceEquals(this.FirstMesh, other.SecondMesh) ||
                       ReferenceEquals(this.SecondMesh, other.FirstMesh) ||
                       ReferenceEquals(this.SecondMesh, other.SecondMesh);
            }
        }

    }
}
