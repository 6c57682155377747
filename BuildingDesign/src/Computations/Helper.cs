/*
 * Registers the dynamic properties that hold computation settings and results on scene nodes and
 * the project, and gives extension accessors for them: iteration count, mesh step and whether it
 * is computed, per-mode radiosity results, computation modes, invalidation mode and an obsolete
 * flag. The static constructor registers each property with its default and display metadata, and
 * hooks a change handler that swaps the mesh step between an explicit value, a computed value and
 * the application setting. The other helpers choose a mesh step from illuminated surface area,
 * collect illuminated geometry nodes, and cast rays to find openings that touch a room. They also
 * seed node settings from application settings, create a default mode and point the 3D viewer at
 * it, clear illuminated meshes, and build display names for groups.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Lighting.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.CAD;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Opening;
using BuildingDesign.Project;
using BuildingDesign.Project.ViewMode;
using BuildingDesign.Room;
using BuildingDesign.Viewers.D3D9;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace BuildingDesign.Computations
{
    public static class Helper
    {
        public static readonly DynamicProperty IterationsCountProperty;
        public const double DefaultOuterIlluminance = 5000.0;
        public static readonly DynamicProperty ComputationMeshStepProperty;


        /// <summary>
        /// Read-only, displayed mesh step. When automatic stepping is switched off, the change
        /// handler copies this value into ComputationMeshStep and then clears it.
        /// </summary>
        public static readonly DynamicProperty ComputedComputationMeshStepProperty;
        public static readonly DynamicProperty ComputeComputationMeshStepProperty;
        public static readonly DynamicProperty LightCalculationProperty;
        public static readonly DynamicProperty ComputationModeProperty;
        public static readonly DynamicProperty ComputationModesProperty;
        public static readonly DynamicProperty InvalidationModeProperty;
        public static readonly DynamicProperty ComputationIsObsoleteProperty;
        public static readonly DynamicProperty AreaComputationMeshStepProperty;
        public static readonly DynamicProperty AreaComputeComputationMeshStepProperty;

        /// <summary>
        /// Runs once, before any member of the class is first used. AreaGroup joins the Computation
        /// and Room resources, and HolesGroup joins the Computation and Area resources, both passed
        /// through AddDefaultSufix. Each property is registered with its default value, and the
        /// metadata that follows only shapes how it is named, grouped and edited.
        /// </summary>
        static Helper()
        {
            DynamicProperty property;
            string AreaGroup = BuildingDesign.Helper.AddDefaultSufix(BuildingDesign.Properties.Resources.Computation + " (" + BuildingDesign.Properties.Resources.Room + ")");
            string HolesGroup = BuildingDesign.Helper.AddDefaultSufix(BuildingDesign.Properties.Resources.Computation + " (" + BuildingDesign.Properties.Resources.Area + ")");

            IterationsCountProperty = property = DynamicProperty.Register("IterationsCount", (uint)3, true, null, true);
            LorsaRa.Common.Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("IterationsCount"));
            LorsaRa.Common.Metadata.Group.SetValue(property.Metadata, BuildingDesign.Helper.ComputationGroup);
            // Besides the shared computation group, the overload that takes "Settings" also gives
            // the property AreaGroup. The mesh-step and compute-flag properties below follow the
            // same pattern.
            LorsaRa.Common.Metadata.Group.SetValue(property.Metadata, AreaGroup, null, "Settings");
            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[property.Metadata] = true;

            // The default explicit step is 0.5, tagged as a length in meters.
            ComputationMeshStepProperty = property = DynamicProperty.Register("ComputationMeshStep", 0.5, true, null, true);
            LorsaRa.Common.Metadata.Quality[property.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
            LorsaRa.Common.Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("ComputationMeshStep"));
            LorsaRa.Common.Metadata.Group.SetValue(property.Metadata, BuildingDesign.Helper.ComputationGroup);
            LorsaRa.Common.Metadata.Group.SetValue(property.Metadata, AreaGroup, null, "Settings");
            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[property.Metadata] = true;

            // A separate setting with a default of 1.0 that shares the "ComputationMeshStep"
            // display name but appears only under HolesGroup. InitComputationProperties reads it
            // for nodes that are not rooms.
            AreaComputationMeshStepProperty = property = DynamicProperty.Register("AreaComputationMeshStep", 1.0, true, null, true);
            LorsaRa.Common.Metadata.Quality[property.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
            LorsaRa.Common.Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("ComputationMeshStep"));
            LorsaRa.Common.Metadata.Group[property.Metadata] = HolesGroup;
            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[property.Metadata] = true;

            ComputedComputationMeshStepProperty = property = DynamicProperty.Register("ComputedComputationMeshStep", 0.5, true, null, true);
            LorsaRa.Common.Metadata.Quality[property.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
            LorsaRa.Common.Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("ComputationMeshStep"));
            LorsaRa.Common.Metadata.Group.SetValue(property.Metadata, BuildingDesign.Helper.ComputationGroup);
            LorsaRa.Common.Metadata.IsReadOnly[property.Metadata] = true;
            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[property.Metadata] = true;

            ComputeComputationMeshStepProperty = property = DynamicProperty.Register("ComputeComputationMeshStep", true, true, null, true);
            LorsaRa.Common.Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("ComputeMeshStep"));
            LorsaRa.Common.Metadata.Group.SetValue(property.Metadata, BuildingDesign.Helper.ComputationGroup);
            LorsaRa.Common.Metadata.Group.SetValue(property.Metadata, AreaGroup, null, "Settings");
            // Every change of this flag on any node runs OnComputeComputationMeshStepChanged,
            // which keeps ComputationMeshStep consistent with the flag.
            property.PropertyChanged += new EventHandler<System.ComponentModel.PropertyChangedEventArgs>(OnComputeComputationMeshStepChanged);
            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[property.Metadata] = true;
            
            // The area variant of the flag has no change handler. Only InitComputationProperties
            // reads it, and only from the application settings.
            AreaComputeComputationMeshStepProperty = property = DynamicProperty.Register("AreaComputeComputationMeshStep", true, true, null, true);
            LorsaRa.Common.Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("ComputeMeshStep"));
            LorsaRa.Common.Metadata.Group[property.Metadata] = HolesGroup;
            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[property.Metadata] = true;

            // Holds a Radiosity result with a default of null. Reads and writes go through
            // ForContext(mode.Id), so one node can carry a separate result per mode. ReferenceCopy
            // makes cloned nodes point to the same Radiosity object.
            LightCalculationProperty = property = DynamicProperty.Register<Radiosity>("LightCalculation", null, false, null, true);
            LightCalculationProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.ReferenceCopy;
            LorsaRa.Common.Metadata.IsEnabled[property.Metadata] = false;

            // The list of modes, with a current entry, is stored on the project.
            // InitDefaultComputationMode creates it when it is missing.
            ComputationModesProperty = property = DynamicProperty.Register<NotifyChangeListWithCurrent<Mode>>("ComputationModes", null, true, null, true);
            LorsaRa.Common.Metadata.IsEnabled[property.Metadata] = false;
            LorsaRa.Common.Metadata.Group.SetValue(property.Metadata, BuildingDesign.Helper.ComputationGroup);

            // The mode assigned to a node, such as an evaluated points group.
            // InitDefaultComputationMode sets the default mode here.
            ComputationModeProperty = property = DynamicProperty.Register<Mode>("ComputationMode", null, true, null, true);
            property.CloneBehavior = DynamicProperty.CloneBehaviorModes.Inherit;
            LorsaRa.Common.Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>("Mode"));
            LorsaRa.Common.Metadata.Group[property.Metadata] = BuildingDesign.Properties.Resources.Group_Design;

            InvalidationModeProperty = property = DynamicProperty.Register("ComputationInvalidationMode", InvalidationMode.Immediate, true, null, true);
            LorsaRa.Common.Metadata.Name[property.Metadata] = BuildingDesign.Properties.Resources.ComputationInvalidation;
            LorsaRa.Common.Metadata.Group[property.Metadata] = HolesGroup;

            // Defaults to false. When HasValidLightCalculation is asked to check it, a true value
            // makes the stored result count as invalid no matter what it reports.
            ComputationIsObsoleteProperty = property = DynamicProperty.Register("ComputationIsObsolete", false, true, null, true);
            LorsaRa.Common.Metadata.IsEnabled[property.Metadata] = false;
        }


        #region Get/Set

        /// <summary>
        /// These accessors read and write the registered properties directly on the node, with no
        /// checks of their own.
        /// </summary>
        public static uint IterationsCount(this ISceneNode<Vector3> area)
        {
            return area.Value<uint>(Helper.IterationsCountProperty);
        }

        public static void SetIterationsCount(this ISceneNode<Vector3> area, uint count)
        {
            area.SetValue(Helper.IterationsCountProperty, count);
        }

        public static double ComputationMeshStep(this ISceneNode<Vector3> area)
        {
            return area.Value<double>(Helper.ComputationMeshStepProperty);
        }

        public static void SetComputationMeshStep(this ISceneNode<Vector3> area, double computationMeshStep)
        {
            area.SetValue(Helper.ComputationMeshStepProperty, computationMeshStep);
        }

        public static bool ComputeComputationMeshStep(this ISceneNode<Vector3> area)
        {
            return area.Value<bool>(Helper.ComputeComputationMeshStepProperty);
        }

        public static void SetComputeComputationMeshStep(this ISceneNode<Vector3> area, bool computeComputationMeshStep)
        {
            area.SetValue(Helper.ComputeComputationMeshStepProperty, computeComputationMeshStep);
        }


        /// <summary>
        /// Both arguments are checked for null first. When checkObsoleteValue is set and the node
        /// is marked obsolete, the method returns false before any lookup. Otherwise it needs a
        /// stored Radiosity for this mode whose IsValid is true.
        /// </summary>
        public static bool HasValidLightCalculation(this ISceneNode<Vector3> node, Mode mode, bool checkObsoleteValue)
        {
            ValidationHelper.ValidateNonNullArgument(node, "node");
            ValidationHelper.ValidateNonNullArgument(mode, "mode");
            if (checkObsoleteValue && node.Value<bool>(Helper.ComputationIsObsoleteProperty))
                return false;
            var lightCalculation = node.LightCalculation(mode);
            return lightCalculation != null && lightCalculation.IsValid;
        }

        /// <summary>
        /// Unlike HasValidLightCalculation, this returns true for any stored result, including one
        /// that is invalid or obsolete.
        /// </summary>
        public static bool HasLightCalculation(this ISceneNode<Vector3> node, Mode mode)
        {
            return node.LightCalculation(mode) != null;
        }

        /// <summary>
        /// The result is read from the mode-specific variant of LightCalculationProperty keyed by
        /// mode.Id, then cast to Radiosity. A stored value of another type would make this cast
        /// throw.
        /// </summary>
        public static Radiosity LightCalculation(this ISceneNode<Vector3> node, Mode mode)
        {
            return (Radiosity)node.DP[LightCalculationProperty.ForContext(mode.Id)];
        }

        /// <summary>
        /// Writes through the indexer, whereas SetLightCalculationFast below writes the same slot
        /// through SetValueFast.
        /// </summary>
        public static void SetLightCalculation(this ISceneNode<Vector3> node, Mode mode, Radiosity value)
        {
            node.DP[LightCalculationProperty.ForContext(mode.Id)] = value;
        }

        /// <summary>
        /// Finds the result stored for this mode. If one exists, its Embree data is cleared before
        /// the value is removed from the node. If nothing is stored, nothing happens.
        /// </summary>
        public static void ClearLightCalculation(this ISceneNode<Vector3> node, Mode mode)
        {
            ValidationHelper.ValidateNonNullArgument(node, "node");
            ValidationHelper.ValidateNonNullArgument(mode, "mode");
            var prop = LightCalculationProperty.ForContext(mode.Id);
            Radiosity radiosity = node.Value<Radiosity>(prop);
            if (radiosity != null)
            {
                radiosity.ClearEmbreeData();
                node.DP.ClearValueFast(prop);
            }
        }

        /// <summary>
        /// This overload clears the value under the base LightCalculationProperty itself rather
        /// than a mode-specific variant, and it calls no ClearEmbreeData.
        /// </summary>
        public static void ClearLightCalculation(this ISceneNode<Vector3> node)
        {
            node.DP.ClearValueFast(Helper.LightCalculationProperty);
        }

        public static void SetLightCalculationFast(this ISceneNode<Vector3> node, Mode mode, Radiosity value)
        {
            node.DP.SetValueFast(LightCalculationProperty.ForContext(mode.Id), value);
        }

        public static NotifyChangeListWithCurrent<Mode> ComputationModes(this Project.Project project)
        {
            return project.Value<NotifyChangeListWithCurrent<Mode>>(Helper.ComputationModesProperty);
        }

        public static Mode ComputationMode(this ISceneNode<Vector3> sceneNode)
        {
            return sceneNode.Value<Mode>(Helper.ComputationModeProperty);
        }

        #endregion


        /// <summary>
        /// A room searches its own subtree for the "EvaluatedPointsGroup" semantic. Any other node
        /// uses the overload that also passes "Room", in the position GetIlluminatedNodes names
        /// forbidenSemantic. The result is a deferred LINQ query, so the enabled filter is applied
        /// each time it is enumerated.
        /// </summary>
        public static IEnumerable<IEvaluatedPointsGroup> GetEnabledEvaluatedPointsGroups(this ISceneNode<Vector3> node)
        {
            IEnumerable<ISceneNode<Vector3>> path;
            if (node.IsRoom())
            {
                path = node.FindSemanticPath("EvaluatedPointsGroup", false);
            }
            else
            {
                path = node.FindSemanticPath("EvaluatedPointsGroup", "Room", false);
            }
            return path.OfType<IEvaluatedPointsGroup>().Where(n => n.IsEnabledInStructure);
        }


        /// <summary>
        /// Only geometries that implement IArea add to the total area. The step is sqrt(area /
        /// 2500), capped by the limit set below, rounded to 0.1, and finally clamped to [0.05, 2].
        /// Example: 400 m² gives sqrt(0.16) = 0.4, which is kept. 40000 m² gives 4, which is capped
        /// to 2, or to 0.9 in a room 2.7 high.
        /// </summary>
        public static double ComputeMeshStep(ISceneNode<Vector3> areaNode, IList<IGeometryNode> illuminatedNodes)
        {
            int totalPoints = 2500;//allow total calculation points
            double area = illuminatedNodes.Select(n => n.Geometry).OfType<IArea>().Sum(g => g.Area);

            double gridStep = Math.Sqrt(area / totalPoints);
            double minGridStep = 2.0;

            // The height cap applies only to rooms taller than 0.1. It lowers the 2.0 limit to a
            // third of the height, so a 1.5-high room caps the step at 0.5.
            if (areaNode is Room.Room room)
            {
                if (room.Geometry.Height > 0.1)
                {
                    double gridStep_ = room.Geometry.Height / 3;
                    minGridStep = Math.Min(minGridStep, gridStep_);
                }
            }

            if (gridStep > minGridStep)
            {
                gridStep = minGridStep;
            }

            // Rounding can turn a very small step into zero. That case, and a total area of zero,
            // falls back to the node's stored ComputationMeshStep.
            gridStep = LorsaRa.Common.Helper.RoundToMultiple(gridStep, 0.1);

            if (gridStep <= 0)
            {
                gridStep = ComputationMeshStep(areaNode);
            }

            // The clamp is applied last, so the fallback value above is also forced into [0.05,
            // 2].
            if (gridStep < 0.05)
            {
                gridStep = 0.05;
            }
            else if (gridStep > 2.0)
            {
                gridStep = 2;
            }

            return gridStep;
        }


        /// <summary>
        /// First, roots matching any of the semantics are gathered into one shared HashSet, so a
        /// root found under several semantics is walked only once. Then each root and all of its
        /// descendants are scanned. The output contains no duplicates, but its order follows the
        /// HashSet and not the tree.
        /// </summary>
        public static List<IGeometryNode> GetIlluminatedNodes(this ISceneNode<Vector3> root, IEnumerable<string> semantics, string forbidenSemantic, bool onlyEnabled)
        {
            HashSet<ISceneNode<Vector3>> illuminatedRoots = new HashSet<ISceneNode<Vector3>>();
            foreach (var semantic in semantics)
            {
                root.FindSemanticPath(semantic, forbidenSemantic, illuminatedRoots, false);
            }
            HashSet<IGeometryNode> illuminatedNodes = new HashSet<IGeometryNode>();
            foreach (ISceneNode<Vector3> illuminatedRoot in illuminatedRoots)
            {
                string illuminatedRootSemantic = illuminatedRoot.Semantic();
                foreach (var illuminatedNode in illuminatedRoot.ThisAndAllChildren())
                {
                    // When onlyEnabled is false, disabled nodes pass this check.
                    if (!onlyEnabled || illuminatedNode.IsEnabledInStructure)
                    {
                        // Only descendants whose semantic matches their root's semantic are kept.
                        // A nested node of another semantic is still walked but is not collected.
                        if (illuminatedRootSemantic == illuminatedNode.Semantic())
                        {
                            IGeometryNode geometryNode = illuminatedNode as IGeometryNode;
                            if (geometryNode != null)
                            {
                                // Surface and solid geometries are kept. Any other geometry, or a
                                // node that is not an IGeometryNode, is skipped.
                                if (geometryNode.Geometry is ISurface<Vector3> || geometryNode.Geometry is ISolid)
                                {
                                    illuminatedNodes.Add(geometryNode);
                                }
                            }
                        }
                    }
                }
            }

            return illuminatedNodes.ToList();
        }

        /// <summary>
        /// Results are appended to the caller's list, which is never cleared here. Each pair holds
        /// a flag telling which end of the opening touches the room, and the opening node itself. A
        /// room without a building adds nothing.
        /// </summary>
        public static void FindRoomOpenings(Room.Room room, List<KeyValuePair<bool, IGeometryNode>> openings)
        {
            ValidationHelper.ValidateNonNullArgument(room, "room");
            ValidationHelper.ValidateNonNullArgument(openings, "openings");

            ISceneNode<Vector3> building = room.Building();

            if (building == null)
            {
                return;
            }

            // The same tolerance is used for the bounding-box test and for the ray intersections.
            double precisionError = 1E-03;

            // These lists are reused across every surface and ray and cleared before each use, so
            // the loops allocate no new lists.
            List<PointIntersection<Vector3>> intersectionPoints = new List<PointIntersection<Vector3>>();
            List<IGeometryNode> surfaces = new List<IGeometryNode>();
            building.FindEnabledOpeningGeometryNodes(surfaces);
            List<Vector3> p0 = new List<Vector3>();
            List<Vector3> p1 = new List<Vector3>();

            foreach (IGeometryNode surface in surfaces)
            {
                // Only openings with extruded geometry are considered; any other geometry is
                // skipped.
                if (surface.Geometry is ExtrudedGeometryVector extrudedGeometryVector)
                {
                    var geometryBoundingBox = surface.GlobalBoundingBox;
                    var roomBoundingBox = room.GlobalBoundingBox;

                    // The cheap bounding-box test filters out openings that cannot touch the room
                    // before any ray is cast. If either box is null, the opening is skipped.
                    if (geometryBoundingBox != null && roomBoundingBox != null && roomBoundingBox.Intersects(geometryBoundingBox, precisionError))
                    {
                        p0.Clear();
                        p1.Clear();
                        extrudedGeometryVector.Bottom.AddOpeningGeometryBorderPoints(p0);
                        extrudedGeometryVector.Top.AddOpeningGeometryBorderPoints(p1);
                        // A convex bottom is reduced to one ray, from the bottom centre to the top
                        // centre. Otherwise there is one ray per border point, and p0[i] is paired
                        // with p1[i], so Bottom and Top must give the same number of points in
                        // matching order.
                        if (extrudedGeometryVector.Bottom.IsConvex())
                        {
                            Vector3 center1 = p0.GeometricCenter();
                            Vector3 center2 = p1.GeometricCenter();

                            p0.Clear();
                            p1.Clear();
                            p0.Add(center1);
                            p1.Add(center2);
                        }

                        // The points are moved by the opening's global transformation, the same
                        // one that defines the GlobalBoundingBox used in the prefilter.
                        ITransformation<Vector3, double> t = surface.GlobalTransformation;

                        if (t != null)
                        {
                            t.TransformPoints(p0);
                            t.TransformPoints(p1);
                        }

                        // The opening is recorded once, for the first exploded room node that any
                        // of its rays hits. The breaks that follow stop the search for this
                        // surface.
                        foreach (var geometryNode in room.ExplodedNodes)
                        {
                            var intersectable = geometryNode.Intersectable;

                            if (intersectable != null)
                            {
                                bool intersectionFound = false;
                                for (int i = 0; i < p0.Count; i++)
                                {
                                    Vector3 start = p0[i];
                                    Vector3 end = p1[i];

                                    var dir = end - start;

                                    intersectionPoints.Clear();
                                    // The ray starts at the bottom point and points toward the
                                    // matching top point.
                                    intersectable.IntersectionPoints(intersectionPoints, start, dir, LineTypes.Ray, precisionError);

                                    if (intersectionPoints.Count > 0)
                                    {
                                        Vector3 intersectionPoint = intersectionPoints[0].Point;//point found
                                        // True when the first hit lies nearer the start point
                                        // (from Bottom) than the end point. For example, squared
                                        // distances of 0.01 to the start and 4 to the end give
                                        // true.
                                        bool topConnected = intersectionPoint.DistanceSquared(start) < intersectionPoint.DistanceSquared(end);//is start=p0 or end=p1 connected?
                                        openings.Add(new KeyValuePair<bool, IGeometryNode>(topConnected, surface));
                                        intersectionFound = true;
                                        break;
                                    }
                                }

                                if (intersectionFound)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Returns at once if the node already holds the compute flag, so the method runs once per
        /// node and leaves existing user values alone. Rooms take their defaults from the room
        /// settings, and every other node from the area settings, but both write the same node
        /// properties. The flag is set before the mesh step, so the explicit step set afterwards is
        /// what remains even if the change handler has already written a step.
        /// </summary>
        public static void InitComputationProperties(ISceneNode<Vector3> node)
        {
            if (node.DP.Contains(Helper.ComputeComputationMeshStepProperty))
            {
                return;
            }
            //create some extra properties that depends on type
            if (Project.Helper.IsRoom(node))
            {
                node.DP.SetFromSettingsIfNotContained(Helper.IterationsCountProperty);
                if (ApplicationSettings.Instance.GetValue<bool>(Helper.ComputeComputationMeshStepProperty))
                {
                    node.SetComputeComputationMeshStep(true);
                }
                else
                {
                    node.SetComputeComputationMeshStep(false);
                    node.SetComputationMeshStep(ApplicationSettings.Instance.GetValue<double>(Helper.ComputationMeshStepProperty));
                }
            }
            else
            {
                node.DP.SetFromSettingsIfNotContained(Helper.IterationsCountProperty);
                if (ApplicationSettings.Instance.GetValue<bool>(Helper.AreaComputeComputationMeshStepProperty))
                {
                    node.SetComputeComputationMeshStep(true);
                }
                else
                {
                    node.SetComputeComputationMeshStep(false);
                    node.SetComputationMeshStep(ApplicationSettings.Instance.GetValue<double>(Helper.AreaComputationMeshStepProperty));
                }
            }
        }

        /// <summary>
        /// Without a stored mode list, this creates one holding a single default mode, assigns that
        /// mode to the nodes found on the "EvaluatedPointsGroup" path, and points the 3D viewer's
        /// mesh property at the mode's context. With an existing list, it only points the viewer at
        /// the current mode, so Current must not be null when a 3D view mode exists.
        /// </summary>
        public static void InitDefaultComputationMode(Project.Project project)
        {
            // the structure root node from the project
            var projectRootNode = Project.Helper.Scene(project);

            // check if there are any computation modes defined
            if (!project.DP.Contains(Helper.ComputationModesProperty))
            {
                // create default mode
                NotifyChangeListWithCurrent<Mode> modes = new NotifyChangeListWithCurrent<Mode>(false);
                // The mode's Id later serves as the context key for the viewer's mesh property.
                Mode defaultMode = new Mode("Default", new ResourceValue<string>("Default"), "1".Invariant(), 100.0);
                modes.Add(defaultMode);
                project.SetValueFast(Helper.ComputationModesProperty, modes);

                // assign the defautl mode to all EvaluatedPointsGroup
                var enabledEvaluatedPointsGroups = projectRootNode.FindSemanticPath("EvaluatedPointsGroup", false);
                foreach (var sceneNode in enabledEvaluatedPointsGroups)
                {
                    sceneNode.DP.SetValueFast(Helper.ComputationModeProperty, defaultMode);
                }

                //set default view options for 3D viewer in the GUI
                //the visual aspect of the geometries (material color) has to depend on the current mode
                var viewMode3D = project.ViewMode3D();
                if (viewMode3D != null)
                {
                    // The viewer reads the IlluminatedMeshProperty variant for this mode's Id, so
                    // the displayed geometry follows this mode's results.
                    viewMode3D.IlluminatedNodeViewer.GeometryMeshProperty =
                        LorsaRa.Lighting.Scene.Nodes.Helper.IlluminatedMeshProperty.ForContext(defaultMode.Id);
                }
            }
            else
            {
                var currentMode = project.ComputationModes().Current;
                var viewMode3D = project.ViewMode3D();
                if (viewMode3D != null)
                {
                    viewMode3D.IlluminatedNodeViewer.GeometryMeshProperty =
                        LorsaRa.Lighting.Scene.Nodes.Helper.IlluminatedMeshProperty.ForContext(currentMode.Id);
                }
            }
        }

        /// <summary>
        /// Removes every context variant of IlluminatedMeshProperty, meaning the meshes for all
        /// modes, from the node and all of its descendants.
        /// </summary>
        public static void ClearIlluminatedMeshes(this ISceneNode<Vector3> node)
        {
            ValidationHelper.ValidateNonNullArgument(node, "node");
            // Matching properties are collected first and cleared afterwards, so the node's
            // property set is not changed while it is being enumerated. The list is reused for
            // each child.
            List<DynamicProperty> foundIlluminatedMeshProperties = new List<DynamicProperty>();
            foreach (var child in node.ThisAndAllChildren())
            {
                foundIlluminatedMeshProperties.Clear();
                foreach (var prop in child.DP.Properties)
                {
                    if (prop.DefaultContextProperty == LorsaRa.Lighting.Scene.Nodes.Helper.IlluminatedMeshProperty)
                    {
                        foundIlluminatedMeshProperties.Add(prop);
                    }
                }

                foreach (var prop in foundIlluminatedMeshProperties)
                {
                    child.DP.ClearValueFast(prop);
                }
            }
        }

        /// <summary>
        /// Uses the caller's StringBuilder as scratch space and clears it both before and after
        /// use. Position text, when present, is followed by " - name". Otherwise names are
        /// prepended while walking up the parents. For example, window "W1" in wall "Wall A"
        /// directly under an area gives "Wall A - W1".
        /// </summary>
        public static string GetGroupName(ISceneNode<Vector3> sceneNode, StringBuilder stringBuilder)
        {
            stringBuilder.Clear();
            string positionText = RoomPositionNodeViewer.View.GetCompletePositionText(sceneNode);
            if (!string.IsNullOrEmpty(positionText))
            {
                stringBuilder.Append(positionText);

                if (!string.IsNullOrEmpty(sceneNode.Name))
                {
                    stringBuilder.Append(" - ");
                    stringBuilder.Append(sceneNode.Name);
                }
            }
            else
            {
                ISceneNode<Vector3> n = sceneNode;
                while (n != null)
                {
                    if (!string.IsNullOrEmpty(n.Name))
                    {
                        if (stringBuilder.Length > 0)
                        {
                            stringBuilder.Insert(0, " - ");
                        }
                        stringBuilder.Insert(0, n.Name);
                    }
                    n = n.Parent;

                    // The walk stops before an area parent or at the root, so an area's own name
                    // is included only when it is the starting node. Unnamed nodes in between add
                    // neither a name nor a separator.
                    if (n == null || n.IsArea())
                    {
                        //check if it is area for containers without name, like windows
                        break;
                    }
                }
            }
            string res = stringBuilder.ToString();
            stringBuilder.Clear();
            return res;
        }

        /// <summary>
        /// The sender must expose dynamic properties and the arguments must be the dynamic-property
        /// change type, or the casts fail. Turning the flag on clears the explicit step. Turning it
        /// off restores the step from the computed value, which is then cleared, or from the
        /// application setting when no computed value exists.
        /// </summary>
        private static void OnComputeComputationMeshStepChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var props = (sender as IHaveDynamicProperties).DP;
            bool newValue = (bool)((LorsaRa.Common.Events.PropertyChangedEventArgs)(e as DynamicProperties.PropertyChangedEventArgs)).NewValue;
            if (newValue)
            {
                props.ClearValue(ComputationMeshStepProperty);
            }
            else
            {
                if (props.Contains(ComputedComputationMeshStepProperty))
                {
                    props.SetValue(ComputationMeshStepProperty, props.Value<double>(ComputedComputationMeshStepProperty));
                    props.ClearValue(ComputedComputationMeshStepProperty);
                }
                else
                {
                    props.SetValue(ComputationMeshStepProperty, ApplicationSettings.Instance.GetValue<double>(ComputationMeshStepProperty));
                }
            }
            // Raised after every change, so property views re-read which properties the node now
            // holds.
            props.NotifyAvailablePropertiesChanged();
        }
    }
}
