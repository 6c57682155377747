using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Qualities.SI;
using LorsaRa.Common.WPF;
using LorsaRa.Data;
using LorsaRa.Lighting.Materials;
using LorsaRa.Math;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.WPF;
using BuildingDesign.Project;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Resource = BuildingDesign.Properties.Resources;
using ModellingResource = LorsaRa.Modelling.Properties.Resources;
using Metadata = LorsaRa.Common.Metadata;
using CommonHelper = LorsaRa.Common.Helper;
using MathHelper = LorsaRa.Math.LinearAlgebra.Helper;
using MeshHelper = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper;
using NodesHelper = LorsaRa.Modelling.Scene.Nodes.Helper;

namespace BuildingDesign.Opening
{
    public static class Helper
    {
        /// <summary>
        /// Extrusion depth given to openings whose geometry is only IExtrudable, and the fallback
        /// result of EstimateOpeningLiningThickness whenever no usable depth can be measured.
        /// </summary>
        public static readonly double DefaultSidewallsHeight = 0.3;
        /// <summary>
        /// Upper bound for a measured lining depth: with sanitizeResult set, any estimate above
        /// this value, or any negative estimate, is replaced by DefaultSidewallsHeight.
        /// </summary>
        public static readonly double MaxEstimatedOpeningLining = 1;

        /// <summary>
        /// Holds a cached mesh; the static constructor turns off its serialization and marks its
        /// metadata disabled, the same treatment given to the glass and frame mesh properties.
        /// </summary>
        public static DynamicProperty GeometryMeshProperty = DynamicProperty.Register<PolygonMesh>("GeometryMesh", null, true);
        /// <summary>
        /// Distance from the glass to the opening face, registered in the static constructor with a
        /// default of 0.1 metres. MeshLiningGeometry uses it to split the lining into inner and
        /// outer parts, and MeshOpeningGlassAndFrameGeometry uses it to place the glass and frame
        /// along -Z.
        /// </summary>
        public static readonly DynamicProperty GlassToParapetDistanceProperty;
        public static DynamicProperty OpeningGlassMeshProperty = DynamicProperty.Register<PolygonMesh>("OpeningGlassMesh", null, true);
        public static DynamicProperty OpeningFrameMeshProperty = DynamicProperty.Register<PolygonMesh>("OpeningFrameMesh", null, true);
        public static DynamicProperty OpeningFrameMaterialProperty = DynamicProperty.Register<IlluminationMaterial>("OpeningFrameMaterial", null, true);
        /// <summary>
        /// Per-opening LiningInclination whose Angles list gives one inclination per outline edge;
        /// ApplyLiningDirection pads and resolves it before GenerateLining tilts the lining sides.
        /// </summary>
        public static DynamicProperty LiningAnglesConfigurationProperty = DynamicProperty.Register<LiningInclination>("LiningAnglesConfiguration", null, true);
        public static DynamicProperty OpeningFrameProperty = DynamicProperty.Register<OpeningFrame>("OpeningFrame", null, true);
        /// <summary>
        /// Project-level list of frame presets, filled with OpeningFrame.CreateDefaultOptions by
        /// InitOpeningProperties when the project has no value yet.
        /// </summary>
        public static DynamicProperty OpeningFrameConfigurationsProperty = DynamicProperty.Register<NotifyChangeList<OpeningFrame>>("OpeningFrameConfigurations", null, true);
        /// <summary>
        /// Defaults to FromInsideOut; with FromOutsideIn, ApplyLiningDirection moves the outline to
        /// the far face and reverses the extrusion, but only when the opening has a
        /// LiningInclination.
        /// </summary>
        public static DynamicProperty LiningDirectionProperty = DynamicProperty.Register<LiningDirection>("LiningDirection", LiningDirection.FromInsideOut, true);
        /// <summary>
        /// Project-level list of inclination presets, filled with
        /// LiningInclination.CreateDefaultOptions by InitOpeningProperties when missing.
        /// </summary>
        public static DynamicProperty LiningAnglesConfigurationsProperty = DynamicProperty.Register<NotifyChangeList<LiningInclination>>("LiningAnglesConfigurations", null, true);
        /// <summary>
        /// Registered in the static constructor with a default of 0.75 and added to the node
        /// factory properties; unlike its neighbours this field is not readonly.
        /// </summary>
        public static DynamicProperty ConstructionReductionFactorProperty;
        /// <summary>
        /// Registered in the static constructor with a default of 1.5 metres, stepping by 0.025 in
        /// the editor.
        /// </summary>
        public static readonly DynamicProperty DefaultOpeningHeightProperty;
        /// <summary>
        /// Registered in the static constructor with a default of 0.9 metres, stepping by 0.025 in
        /// the editor.
        /// </summary>
        public static readonly DynamicProperty DefaultOpeningSillHeightProperty;

        /// <summary>
        /// Field initializers run before this body, so the properties registered at their
        /// declarations already exist when their metadata is set here; the readonly properties are
        /// registered here first and then given their metadata.
        /// </summary>
        static Helper()
        {
            const string geometryDataGroup = "Geometry";
            // Group name for the "Settings" variant of the construction reduction factor's group,
            // built with the shared suffix helper.
            var settingsDataGroup = BuildingDesign.Helper.AddDefaultSufix("WDLS");

            // The three mesh properties are not serialized and their metadata is disabled, so they
            // take part in neither saving nor property editing.
            GeometryMeshProperty.SerializeValue = false;
            Metadata.IsEnabled[GeometryMeshProperty.Metadata] = false;

            OpeningGlassMeshProperty.SerializeValue = false;
            Metadata.IsEnabled[OpeningGlassMeshProperty.Metadata] = false;

            OpeningFrameMeshProperty.SerializeValue = false;
            Metadata.IsEnabled[OpeningFrameMeshProperty.Metadata] = false;

            DefaultOpeningHeightProperty = DynamicProperty.Register<double>("DefaultOpeningHeight", 1.5, true);
            Metadata.Name.SetValue(DefaultOpeningHeightProperty.Metadata, new ResourceValue<string>("DefaultOpeningHeight"));
            Metadata.Group.SetValue(DefaultOpeningHeightProperty.Metadata, BuildingDesign.Helper.AddDefaultSufix(ModellingResource.Material));
            Metadata.StepChange[DefaultOpeningHeightProperty.Metadata] = 0.025;
            Metadata.Quality[DefaultOpeningHeightProperty.Metadata] = Base.Meter;

            DefaultOpeningSillHeightProperty = DynamicProperty.Register<double>("DefaultOpeningSillHeight", 0.9, true);
            Metadata.Name.SetValue(DefaultOpeningSillHeightProperty.Metadata, new ResourceValue<string>("DefaultOpeningSillHeight"));
            Metadata.Group.SetValue(DefaultOpeningSillHeightProperty.Metadata, BuildingDesign.Helper.AddDefaultSufix(ModellingResource.Material));
            Metadata.StepChange[DefaultOpeningSillHeightProperty.Metadata] = 0.025;
            Metadata.Quality[DefaultOpeningSillHeightProperty.Metadata] = Base.Meter;

            Metadata.Name.SetValue(LiningAnglesConfigurationProperty.Metadata, new ResourceValue<string>("LiningAnglesConfiguration"));
            Metadata.Group.SetValue(LiningAnglesConfigurationProperty.Metadata, new ResourceValue<string>(geometryDataGroup));
            // The lining configuration, the frame configurations and the frame use the Referred
            // clone behaviour, so all three are handled the same way when a node is cloned.
            LiningAnglesConfigurationProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.Referred;

            Metadata.Name.SetValue(LiningDirectionProperty.Metadata, new ResourceValue<string>("LiningDirection"));
            Metadata.Group.SetValue(LiningDirectionProperty.Metadata, new ResourceValue<string>(geometryDataGroup));

            Metadata.Name.SetValue(OpeningFrameConfigurationsProperty.Metadata, new ResourceValue<string>("LiningAnglesConfiguration"));
            Metadata.Group.SetValue(OpeningFrameConfigurationsProperty.Metadata, new ResourceValue<string>(geometryDataGroup));
            OpeningFrameConfigurationsProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.Referred;

            OpeningFrameProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.Referred;

            Metadata.Name.SetValue(OpeningFrameProperty.Metadata, new ResourceValue<string>("OpeningFrame"));
            Metadata.Group.SetValue(OpeningFrameProperty.Metadata, new ResourceValue<string>(geometryDataGroup));

            // Both project-level preset lists are disabled in metadata, so they are not offered as
            // ordinary editable properties.
            Metadata.IsEnabled[LiningAnglesConfigurationsProperty.Metadata] = false;

            Metadata.IsEnabled[OpeningFrameConfigurationsProperty.Metadata] = false;

            Metadata.Name.SetValue(OpeningFrameMaterialProperty.Metadata, new ResourceValue<string>("OpeningFrameMaterial"));
            Metadata.Group.SetValue(OpeningFrameMaterialProperty.Metadata, new ResourceValue<string>("Material"));
            // The frame material is a read-only value whose accessor is not read-only, and it gets
            // a second group entry keyed by "Settings".
            Metadata.IsReadOnlyValue[OpeningFrameMaterialProperty.Metadata] = true;
            Metadata.IsReadOnlyValueAccess[OpeningFrameMaterialProperty.Metadata] = false;
            Metadata.Group.SetValue(OpeningFrameMaterialProperty.Metadata, BuildingDesign.Helper.AddDefaultSufix(ModellingResource.Material), null, "Settings");

            ConstructionReductionFactorProperty = DynamicProperty.Register<double>("ConstructionReductionFactor", 0.75, true);
            Metadata.Name.SetValue(ConstructionReductionFactorProperty.Metadata, new ResourceValue<string>("ConstructionReductionFactor"));
            Metadata.StepChange[ConstructionReductionFactorProperty.Metadata] = 0.01;
            LorsaRa.Common.WPF.Metadata.ValidationRule[ConstructionReductionFactorProperty.Metadata] = BuildingDesign.Helper.GreaterThanZeroToOneValidationRule;
            // StepChange is assigned twice for this property; the later value, 0.05, is the one
            // left in the metadata.
            Metadata.StepChange[ConstructionReductionFactorProperty.Metadata] = 0.05;
            Metadata.Group.SetValue(ConstructionReductionFactorProperty.Metadata, BuildingDesign.Helper.ComputationGroup);
            Metadata.Group.SetValue(ConstructionReductionFactorProperty.Metadata, settingsDataGroup, null, "Settings");
            // Shown in the table editor and added to the node factory properties, as the
            // glass-to-parapet distance is below.
            BDMetadata.ShowInTableEditor[ConstructionReductionFactorProperty.Metadata] = true;
            Project.Helper.AddNodeFactoryProperty(ConstructionReductionFactorProperty);

            GlassToParapetDistanceProperty = DynamicProperty.Register<double>("GlassToParapetDistance", 0.1, true);
            Metadata.Name.SetValue(GlassToParapetDistanceProperty.Metadata, new ResourceValue<string>("GlassToParapetDistance"));
            Metadata.Quality[GlassToParapetDistanceProperty.Metadata] = Base.Meter;
            BDMetadata.ShowInTableEditor[GlassToParapetDistanceProperty.Metadata] = true;
            // The glass-to-parapet distance gets the greater-than-or-zero validation rule, while
            // the reduction factor above gets the greater-than-zero-to-one rule.
            LorsaRa.Common.WPF.Metadata.ValidationRule[GlassToParapetDistanceProperty.Metadata] = BuildingDesign.Helper.GreaterThanOrZeroValidationRule;
            Metadata.Group.SetValue(GlassToParapetDistanceProperty.Metadata, new ResourceValue<string>(geometryDataGroup));
            Project.Helper.AddNodeFactoryProperty(GlassToParapetDistanceProperty);
        }

        /// <summary>
        /// Returns the host node's mesh with every qualifying opening cut out, in the host's local
        /// space, or null when there is nothing to cut. Each opening is turned into a cutter: its
        /// surfaces go into one shared mesh and its solid into a list of intersectables. The host
        /// mesh is split along the cutter surfaces, and then whole polygons that fall inside any
        /// solid are dropped. Elliptical openings get roundMeshParameters for their solid. Openings
        /// with inclined linings use the solid from CreateOpeningIntersectionGeometry instead of
        /// the plain extrusion.
        /// </summary>
        public static PolygonMesh CutOpeningHoles(IGeometryNode geometryNode, IEnumerable<IGeometryNode> openingNodes,
            ISurfaceMeshParameters<Vector3> meshParameters, ISurfaceMeshParameters<Vector3> roundMeshParameters)
        {
            // openingNodes is not validated; a null sequence is handled like an empty one by the
            // IsNullOrEmpty check below.
            ValidationHelper.ValidateNonNullArgument(geometryNode, nameof(geometryNode));
            ValidationHelper.ValidateNonNullArgument(meshParameters, nameof(meshParameters));
            ValidationHelper.ValidateNonNullArgument(roundMeshParameters, nameof(roundMeshParameters));

            if (openingNodes.IsNullOrEmpty())
            {
                return null;
            }

            var globalBB = geometryNode.GlobalBoundingBox;
            if (globalBB == null)
            {
                return null;
            }

            // The overlap test below moves each opening box by -Position and compares it with
            // ±HalfSize, a box centred on the origin. Example: host position (5,1.5,0), half-size
            // (2.5,1.5,0.15); opening corners (4,1,-0.1)–(5,2,0.2) become
            // (-1,-0.5,-0.1)–(0,0.5,0.2), which overlap the centred box.
            Vector3 globalBBMinCorner = -globalBB.Position;
            Vector3 meshOffset = Vector3.Zero;
            // Host and cutters are both shifted by meshOffset, the negated local bounding box
            // position, and the shift is undone before returning; it stays zero when the host
            // geometry has no bounding box.
            var localBB = geometryNode.Geometry.BoundingBox;
            if (localBB != null)
            {
                meshOffset -= localBB.Position;
            }

            Vector3 globalBBMinPoint = -globalBB.HalfSize;
            Vector3 globalBBMaxPoint = globalBB.HalfSize;

            // Only hosts whose semantic check yields "Wall" get the orientation filter and the
            // small Z nudge of the cutters applied further down.
            var shouldSwitchFace = Project.Helper.CheckWallSemantic(geometryNode.Semantic()) == "Wall";

            var result = MeshHelper.CreatePolygonMesh(meshParameters);

            // Shared tolerance for the box overlap test, the polygon intersection and the solid
            // containment used by the subtraction.
            double meshOffsetWithPlane = 0.0001;
            var intersectables = new List<IIntersectable<Vector3>>();
            foreach (var opening in openingNodes)
            {
                // The host may appear in its own opening list; it is never used as a cutter
                // against itself.
                if (opening == geometryNode)
                {
                    continue;
                }

                if (!(opening.Geometry is ExtrudedGeometryVector) && !(opening.Geometry is IExtrudable))
                {
                    continue;
                }

                var openingBB = opening.GlobalBoundingBox;
                if (openingBB == null)
                {
                    continue;
                }

                Vector3 openingMinCorner = openingBB.MinCorner;
                Vector3 openingMaxCorner = openingBB.MaxCorner;

                // Openings whose global box does not reach the host box, within the tolerance,
                // cannot cut it and are skipped before any geometry is built.
                if (!BoundingBox.Intersects(openingMinCorner + globalBBMinCorner, openingMaxCorner + globalBBMinCorner, globalBBMinPoint, globalBBMaxPoint, meshOffsetWithPlane))
                {
                    continue;
                }

                // On walls, openings that carry a semantic and are not parallel or antiparallel to
                // the wall (for example an opening in a perpendicular wall touching this wall's
                // box) are not cut into this wall.
                if (shouldSwitchFace && opening.DP.Contains(Project.Helper.SemanticProperty) && !OpeningAndWallHaveEqualOrientation(opening, geometryNode))
                {
                    continue;
                }

                var flippedGeometry = false;
                ExtrudedGeometryVector extrudedOpeningGeometry = null;
                if (opening.Geometry is ExtrudedGeometryVector)
                {
                    // Work on a clone so that flipping and transforming do not alter the opening's
                    // own geometry; a flipped clone is unflipped and the flag records which way
                    // the Z nudge below must go.
                    extrudedOpeningGeometry = (opening.Geometry as ICloneable).Clone() as ExtrudedGeometryVector;
                    if (extrudedOpeningGeometry.Flipped)
                    {
                        flippedGeometry = true;
                        extrudedOpeningGeometry.Flip();
                    }
                }
                else if (opening.Geometry is IExtrudable)
                {
                    // A plain extrudable surface is given a DefaultSidewallsHeight extrusion so it
                    // can act as a solid cutter.
                    extrudedOpeningGeometry = new ExtrudedGeometryVector(CommonHelper.CloneOrDefault(opening.Geometry) as IExtrudable, Helper.DefaultSidewallsHeight);
                }

                // The clone's as-cast yields null when the cloned object is not an
                // ExtrudedGeometryVector; such openings are skipped.
                if (extrudedOpeningGeometry == null)
                {
                    continue;
                }

                if (!extrudedOpeningGeometry.IsValidSolid)
                {
                    continue;
                }

                // Maps opening space to host space: the opening's global transformation followed
                // by the host's inverse global transformation, then the meshOffset shift.
                var transformation = opening.GlobalTransformation.AppendIfNotNull(geometryNode.InverseGlobalTransformation).ToMatrixD3();
                transformation.Translate(meshOffset);

                if (shouldSwitchFace)
                {
                    // Cutters in a wall are nudged 1e-5 along Z, positively when the geometry was
                    // flipped or the opening has no material, negatively otherwise.
                    if (flippedGeometry || opening.Material == null)
                    {
                        transformation.Translate(new Vector3(0.0, 0.0, 0.00001));
                    }
                    else
                    {
                        transformation.Translate(new Vector3(0.0, 0.0, -0.00001));
                    }
                }

                extrudedOpeningGeometry.Transform(transformation);

                ISurfaceMeshParameters<Vector3> meshParametersToUse = meshParameters;

                // Elliptical openings take their solid from a separate mesh built with
                // roundMeshParameters, while their surfaces added to the shared cutter mesh still
                // use meshParameters; lining angles are not applied to them.
                if (extrudedOpeningGeometry.Base is Ellipse)
                {
                    meshParametersToUse = roundMeshParameters;
                    var roundMeshToCollectByIntersectable = MeshHelper.CreatePolygonMesh(meshParametersToUse);

                    extrudedOpeningGeometry.Mesh(roundMeshToCollectByIntersectable, meshParametersToUse);
                    intersectables.AddNotNull(roundMeshToCollectByIntersectable.CreateIntersectable());

                    extrudedOpeningGeometry.Mesh(result, meshParameters);
                    continue;
                }

                var openingLiningInclination = opening.Value<LiningInclination>(LiningAnglesConfigurationProperty);
                if (openingLiningInclination?.Angles != null)
                {
                    // An inclined lining is cut with the closed solid from
                    // CreateOpeningIntersectionGeometry, which follows the lining angles, instead
                    // of the straight extrusion; its transformation is rebuilt without the wall Z
                    // nudge.
                    if (opening.Geometry is ExtrudedGeometryVector && openingLiningInclination.Angles.Any(a => a != 0))
                    {
                        var intersectionGeometry = CreateOpeningIntersectionGeometry(opening, meshParameters);
                        
                        var openingTransformation = opening.GlobalTransformation.ToMatrixD3();
                        openingTransformation.Append(geometryNode.InverseGlobalTransformation.ToMatrixD3());
                        openingTransformation.Translate(meshOffset);

                        intersectionGeometry.TransformAndApplyWithoutNotification(openingTransformation);

                        // A null intersectable is not added, but the surfaces are still meshed
                        // into the cutter mesh and the straight extrusion is not used for this
                        // opening.
                        var intersectable = intersectionGeometry.CreateIntersectable();
                        if (intersectable != null)
                        {
                            intersectables.Add(intersectable);
                        }

                        intersectionGeometry.Mesh(result, meshParameters);
                        continue;
                    }
                }

                // Straight case: the transformed extrusion itself is both the solid and the
                // cutting surface.
                intersectables.Add(extrudedOpeningGeometry.CreateIntersectable());
                extrudedOpeningGeometry.Mesh(result, meshParameters);
            }

            // No opening reached the cutter mesh, so the host is left uncut and null is returned.
            if (result.ChildrenIndexes.Count == 0)
            {
                return null;
            }

            var geometry = geometryNode.Geometry;
            var polyMesh = (geometry as IMeshable<ISurfaceMeshParameters<Vector3>, Vector3>).ToPolygons(meshParameters);
            // The host mesh gets the same meshOffset as the cutters so both are in one frame for
            // the intersection.
            polyMesh.Transform(MatrixD3.Translation(meshOffset));
            polyMesh.ApplyTransformation();
            // The subtraction below removes whole polygons only, so the host polygons are first
            // intersected with the cutter surfaces, which lets polygons be cut along the opening
            // outlines.
            MeshHelper.IntersectPolygonPolygon(polyMesh, result, meshOffsetWithPlane);

            polyMesh.DoSubtractUsingIntersectables(intersectables, meshOffsetWithPlane);
            // When every polygon was removed the mesh is cleared and returned empty, not null.
            if (polyMesh.ChildrenCount == 0)
            {
                polyMesh.Clear();
            }
            else
            {
                if (polyMesh.PointsChannels != null)
                {
                    // All point channels except Positions are dropped before optimisation; normals
                    // are rebuilt after the ToPolygons call.
                    polyMesh.PointsChannels.Remove(ch => ch.Id != "Positions");
                }

                // Degenerate parts are removed both before and after optimisation, each time with
                // a 1e-6 tolerance.
                polyMesh.RemoveInvalidParts(1e-6);
                polyMesh.Optimize(new SurfaceMeshOptimizationParameters(true, false, new Tolerances(0.0001, 1e-6, 0.0), false));
                polyMesh.RemoveInvalidParts(1e-6);
                polyMesh.EnsurePointsAreNotSharedAcrossPolygons();
                // Rebuilding through ToPolygons reinstates the channels requested by
                // meshParameters, including a Normals channel when it asks for one.
                polyMesh = polyMesh.ToPolygons(meshParameters);

                var normalsChannel = polyMesh.PointsChannel<Vector3>("Normals");
                if (normalsChannel != null)
                {
                    // Planar hosts get their plane normal copied to every point, so all faces of a
                    // cut wall share one exact normal; other hosts get computed normals.
                    if (geometry is IPlanarGeometry)
                    {
                        var normal = (geometry as IPlanarGeometry).PlaneNormal;
                        for (int j = 0; j < normalsChannel.Data.Count; j++)
                        {
                            normalsChannel.Data[j] = normal;
                        }
                    }
                    else
                    {
                        polyMesh.ComputeNormals();
                    }
                }

                // Undoes the meshOffset applied to host and cutters, returning the result to the
                // host's local space.
                polyMesh.Transform(MatrixD3.Translation(-meshOffset));
            }

            polyMesh.InvalidateCachedValues();
            return polyMesh;
        }

        /// <summary>
        /// Builds the side faces of an opening's lining, either the inner part up to the glass or
        /// the outer part beyond it, chosen by type. basePoints is an optional buffer; points are
        /// appended to it and later shifted in place, so a reused buffer must be empty on entry and
        /// holds the shifted outline afterwards. Edges shared with another opening get no side
        /// face, and corner patches from GenerateBasePoints are meshed as extra polygons. An
        /// opening whose geometry is neither extruded nor extrudable yields an empty mesh, not
        /// null.
        /// </summary>
        public static PolygonMesh MeshLiningGeometry(IGeometryNode openingNode, OpeningLiningType type, ISurfaceMeshParameters<Vector3> meshParameters, IEnumerable<IGeometryNode> allOpenings,
            List<Vector3> basePoints = null)
        {
            var mesh = MeshHelper.CreatePolygonMesh(meshParameters);

            var extrudedGeometry = openingNode.Geometry as ExtrudedGeometryVector;
            // A plain extrudable surface is cloned, flipped, extruded by DefaultSidewallsHeight
            // and flipped again, as in MeshOpeningGlassAndFrameGeometry.
            if (extrudedGeometry == null && openingNode.Geometry is IExtrudable)
            {
                var geometry = CommonHelper.CloneOrDefault(openingNode.Geometry as IExtrudable);
                geometry.Flip();
                extrudedGeometry = new ExtrudedGeometryVector(geometry, DefaultSidewallsHeight);
                extrudedGeometry.Flip();
            }

            if (extrudedGeometry == null)
            {
                return mesh;
            }

            if (basePoints == null)
            {
                basePoints = new List<Vector3>();
            }

            // hiddenEdges receives indices of edges lying inside a neighbouring opening, which
            // GenerateLining skips; addedParts receives corner patch polygons.
            var hiddenEdges = new HashSet<int>();
            var addedParts = new List<Vector3[]>();
            // grow is false, so shared-corner points keep their positions for the lining.
            GenerateBasePoints(openingNode, extrudedGeometry, meshParameters, allOpenings, basePoints, addedParts, hiddenEdges, false);

            // Despite its name this variable holds the glass-to-parapet distance;
            // ModifyExtrusionVector turns it into the offset ratio actually used for the base
            // points.
            var basePointsOffsetRatio = openingNode.Value<double>(Helper.GlassToParapetDistanceProperty);
            var topPoints = new List<Vector3>();

            var extrusionVector = extrudedGeometry.ExtrusionVector;
            var angles = openingNode.Value<LiningInclination>(Helper.LiningAnglesConfigurationProperty);
            var liningDirection = openingNode.Value<LiningDirection>(Helper.LiningDirectionProperty);
            // Example with a 0.3 extrusion and a 0.1 distance, FromInsideOut: InnerPart shortens
            // the vector to 0.1 with ratio 0, so the lining spans 0 to 0.1; OuterPart shortens it
            // to 0.2 with ratio 0.1/0.2 = 0.5, so the base moves 0.1 along it and the lining spans
            // 0.1 to 0.3.
            var basePointsOffsetRatio2 = ModifyExtrusionVector(type, liningDirection, ref extrusionVector, basePointsOffsetRatio);

            // The second vector argument is the unmodified extrusion, used for the full far-face
            // shift that FromOutsideIn applies to the outline.
            Helper.ApplyLiningDirection(liningDirection, angles, basePoints, openingNode.GlobalTransformation.ToMatrixD3(), ref extrusionVector, extrudedGeometry.ExtrusionVector,
                out var anglesList, out var flipPolygons);

            var sidePolygons = Helper.GenerateLining(basePoints, extrusionVector, anglesList, flipPolygons, topPoints, basePointsOffsetRatio2, hiddenEdges);

            for (int i = 0; i < sidePolygons.Count; i++)
            {
                sidePolygons[i].Mesh(mesh, meshParameters);
            }

            foreach (var addedPart in addedParts)
            {
                // Corner patches are already in the opening's local space, so they are meshed with
                // the identity transformation.
                SimpleMesher.MeshPolygon(addedPart, MatrixD3.Identity, mesh,
                    meshParameters.RequiredSurfaceChannels);
            }

            return mesh;
        }

        /// <summary>
        /// Produces the glass pane and frame meshes of an opening at the glass-to-parapet distance
        /// behind its face. The outline is built as for the lining, with grow set so corners shared
        /// with angled neighbours widen. GenerateLining is run only to shift the outline to the
        /// glass plane, following any lining inclination. The frame then splits that outline into
        /// parts, and each part's glass and frame are merged into the two outputs. Both outputs
        /// stay null when the opening has no valid extruded base.
        /// </summary>
        public static void MeshOpeningGlassAndFrameGeometry(IGeometryNode openingNode, ISurfaceMeshParameters<Vector3> meshParameters, IEnumerable<IGeometryNode> allOpenings, List<Vector3> basePointsBuffer,
            out PolygonMesh openingGlassMesh, out PolygonMesh openingFrameMesh)
        {
            openingGlassMesh = null;
            openingFrameMesh = null;

            var extrudedGeometry = openingNode.Geometry as ExtrudedGeometryVector;
            if (extrudedGeometry == null && openingNode.Geometry is IExtrudable)
            {
                var geometry = CommonHelper.CloneOrDefault(openingNode.Geometry as IExtrudable);
                geometry.Flip();
                extrudedGeometry = new ExtrudedGeometryVector(geometry, DefaultSidewallsHeight);
                extrudedGeometry.Flip();
            }

            // Both outputs stay null for geometry that is neither extruded nor extrudable, or
            // whose base surface is invalid.
            if (extrudedGeometry == null || !extrudedGeometry.Base.IsValidSurface)
            {
                return;
            }

            var liningThickness = openingNode.Value<double>(Helper.GlassToParapetDistanceProperty);
            // Glass and frame are centred this far behind the opening face along -Z.
            var frameOffset = new Vector3(0.0, 0.0, -liningThickness);

            if (basePointsBuffer == null)
            {
                basePointsBuffer = new List<Vector3>();
            }

            var hiddenEdges = new HashSet<int>();
            var addedParts = new List<Vector3[]>();
            // grow is true here, so edges shared with an angled neighbour are moved by half of the
            // neighbour's extrusion before the glass outline is derived.
            GenerateBasePoints(openingNode, extrudedGeometry, meshParameters, allOpenings, basePointsBuffer, addedParts, hiddenEdges, true);

            var topPoints = new List<Vector3>();
            var extrusionVector = extrudedGeometry.ExtrusionVector;
            var angles = openingNode.Value<LiningInclination>(Helper.LiningAnglesConfigurationProperty);
            var liningDirection = openingNode.Value<LiningDirection>(Helper.LiningDirectionProperty);
            // InnerPart: the extrusion is shortened to the glass distance, so the top points land
            // at the glass plane.
            var basePointsOffsetRatio = ModifyExtrusionVector(OpeningLiningType.InnerPart, liningDirection, ref extrusionVector, liningThickness);

            ApplyLiningDirection(liningDirection, angles, basePointsBuffer, openingNode.GlobalTransformation.ToMatrixD3(), ref extrusionVector, extrudedGeometry.ExtrusionVector,
                out var anglesList, out var flipPolygons);

            // The returned side polygons are discarded; this call is made for its side effects of
            // shifting basePointsBuffer and filling topPoints.
            GenerateLining(basePointsBuffer, extrusionVector, anglesList, flipPolygons, topPoints, basePointsOffsetRatio, hiddenEdges);

            // NaN top points, for example from a tangent of an angle at or near 90 degrees, are
            // only logged; processing continues with them.
            if (topPoints.Any(p => p.IsNaN()))
            {
                Debug.WriteLine("Warning - Geometry along opening lining angle will be NaN. We assume that no glass is needed.");
            }

            // With FromOutsideIn the lining runs from the far face back towards the glass, so the
            // top points, not the shifted base points, give the glass outline.
            if (liningDirection == LiningDirection.FromOutsideIn)
            {
                basePointsBuffer.SetFrom(topPoints);
            }

            var frame = openingNode.Value<OpeningFrame>(Helper.OpeningFrameProperty);
            if (frame == null)
            {
                frame = OpeningFrame.NoFrame;
            }

            var partsPointsGrouping = new List<Vector3[]>();
            var partsThicknesses = new List<FrameThickness>();
            // The frame splits the outline into one or more parts, each with its own four-sided
            // thickness; both lists are filled in step, index for index.
            frame.GenerateParts(basePointsBuffer.ToArray(), partsPointsGrouping, partsThicknesses);

            for (int i = 0; i < partsPointsGrouping.Count; i++)
            {
                GenerateOpeningFrame(meshParameters, partsPointsGrouping[i], partsThicknesses[i], frame.FrameDepth, frameOffset, out PolygonMesh glass, out PolygonMesh frameMesh);

                // The first part's meshes become the outputs and the meshes of later parts are
                // meshed into them.
                if (openingGlassMesh == null)
                {
                    openingGlassMesh = glass;
                }
                else
                {
                    glass.Mesh(openingGlassMesh, meshParameters);
                }

                if (openingFrameMesh == null)
                {
                    openingFrameMesh = frameMesh;
                }
                else
                {
                    frameMesh.Mesh(openingFrameMesh, meshParameters);
                }
            }

            // Frame normals are recomputed once after all parts are merged and points are unshared
            // across polygons; glass normals are left as meshed.
            if (openingFrameMesh != null)
            {
                openingFrameMesh.EnsurePointsAreNotSharedAcrossPolygons();
                openingFrameMesh.ComputeNormals();
            }
        }

        /// <summary>
        /// Builds one frame part as a ring of quads and its glass pane. The outline is inset by the
        /// per-side thicknesses, and both the outline and the inset copy are duplicated at ±depth/2
        /// around centerOffset. Front and back faces join outline to inset, and outer and inner
        /// sides join front to back. The glass is the reversed inset outline placed at
        /// centerOffset, the middle of the frame depth.
        /// </summary>
        private static void GenerateOpeningFrame(ISurfaceMeshParameters<Vector3> meshParameters, Vector3[] basePoints, FrameThickness frameThickness, double depth, Vector3 centerOffset,
            out PolygonMesh openingGlassMesh, out PolygonMesh openingFrameMesh)
        {
            // Keeps a copy of the original outline, because basePoints is handed to Polygon.Extend
            // and afterwards read as the inner ring.
            var topPoints = basePoints.ToArray();

            var depthCenterOffset = new Vector3(0.0, 0.0, depth / 2);

            var normal = MeshHelper.NewellsNormal(basePoints);
            // Negative per-side values give the inset in the order left, top, right, bottom;
            // GeneratePolygons reads thickness[n % 4] for edge n, so in a four-point outline edge
            // k of each ring uses side k.
            var thickness = new double[] { -frameThickness.Left, -frameThickness.Top, -frameThickness.Right, -frameThickness.Bottom };
            Polygon.Extend(basePoints, normal, thickness);

            // Vertex layout for an outline of L points: 0..L-1 outer front, L..2L-1 inner front,
            // 2L..3L-1 outer back, 3L..4L-1 inner back, where front is +depth/2.
            var vertices = new List<Vector3>(topPoints.Length * 4);
            var polygons = new List<IndexPolygon>();

            for (int i = 0; i < topPoints.Length; i++)
            {
                vertices.Add(topPoints[i] + centerOffset + depthCenterOffset);
            }

            for (int i = 0; i < basePoints.Length; i++)
            {
                vertices.Add(basePoints[i] + centerOffset + depthCenterOffset);
            }

            for (int i = 0; i < topPoints.Length; i++)
            {
                vertices.Add(topPoints[i] + centerOffset - depthCenterOffset);
            }

            for (int i = 0; i < basePoints.Length; i++)
            {
                vertices.Add(basePoints[i] + centerOffset - depthCenterOffset);
            }

            // Four strips: front face from outer to inner ring, back face with reversed winding,
            // outer side from outer front to outer back, inner side from inner front to inner
            // back. Any edge whose side thickness is zero is left out of every strip.
            GeneratePolygons(polygons, 0, topPoints.Length, topPoints.Length, false, thickness);
            GeneratePolygons(polygons, topPoints.Length * 2, topPoints.Length * 3, topPoints.Length, true, thickness);
            GeneratePolygons(polygons, 0, topPoints.Length, topPoints.Length * 2, true, thickness);
            GeneratePolygons(polygons, topPoints.Length, topPoints.Length * 2, topPoints.Length * 2, false, thickness);

            openingFrameMesh = MeshHelper.CreatePolygonMesh(meshParameters, vertices, polygons);
            openingFrameMesh.ComputeNormals();

            openingGlassMesh = MeshHelper.CreatePolygonMesh(meshParameters);

            var glassOffset = MatrixD3.Translation(centerOffset);
            // Reversing the inset outline gives the glass the opposite winding to the outline
            // order.
            Array.Reverse(basePoints);
            SimpleMesher.MeshPolygon(basePoints, glassOffset, openingGlassMesh, meshParameters.RequiredSurfaceChannels);
        }

        /// <summary>
        /// Fills basePoints with the opening outline in local space and refines it against the
        /// other openings in world space. First, wherever an outline edge, or the same edge moved
        /// to the far face, crosses another opening's solid, the crossing points are inserted. Then
        /// edges whose two points both lie inside another extruded opening, on the near or the far
        /// face, are recorded in sharedEdges. If the neighbour's extrusion is at least one degree
        /// off from this one, those points may be moved (grow) and corner patches are added to
        /// addedParts.
        /// </summary>
        public static void GenerateBasePoints(IGeometryNode openingNode, ExtrudedGeometryVector openingGeometry, ISurfaceMeshParameters<Vector3> meshParameters, IEnumerable<IGeometryNode> allOpenings,
            List<Vector3> basePoints, List<Vector3[]> addedParts, HashSet<int> sharedEdges, bool grow)
        {
            if (openingGeometry == null)
            {
                return;
            }

            // Tolerance for the intersection and containment tests; the endpoint filter below uses
            // 1e-6 on squared distances, i.e. 1e-3 in distance.
            var epsilon = 1e-3;

            AddBasePoints(openingGeometry, meshParameters, basePoints);

            // Tests run on world-space copies, and every inserted point is mapped back through the
            // inverse so that basePoints and globalBasePoints stay index-aligned.
            var openingGlobalTransformationInvSimpleD3 = openingNode.GlobalTransformation.ToMatrixD3().Inverse;
            var globalBasePoints = basePoints.ToList();
            var globalTransformationSimpleD3 = openingNode.GlobalTransformation.ToMatrixD3();
            globalTransformationSimpleD3.TransformPoints(globalBasePoints);

            // This opening's extrusion in world space, used to test the edge on the far face as
            // well as the near one.
            var secondOpeningExtrusionVectorWorld = openingGeometry.ExtrusionVector;
            globalTransformationSimpleD3.TransformVector(ref secondOpeningExtrusionVectorWorld);

            var intersections = new List<PointIntersection<Vector3>>();
            for (int i = 0; i < globalBasePoints.Count; i++)
            {
                var lineStart = globalBasePoints[i];
                var lineEnd = globalBasePoints[i < globalBasePoints.Count - 1 ? i + 1 : 0];

                intersections.Clear();
                var direction = lineEnd - lineStart;
                foreach (var opening in allOpenings)
                {
                    if (opening == openingNode)
                    {
                        continue;
                    }

                    var intersectable = opening.Intersectable;
                    if (intersectable != null)
                    {
                        var intersectionsCountBefore = intersections.Count;
                        intersectable.IntersectionPoints(intersections, lineStart, direction, LineTypes.Segment, epsilon);

                        // When the near-face edge hits nothing on this opening, the same edge
                        // moved to the far face is tested, and its hits are moved back by the
                        // extrusion so they lie on the near-face edge.
                        if (intersectionsCountBefore == intersections.Count)
                        {
                            intersectable.IntersectionPoints(intersections, lineStart + secondOpeningExtrusionVectorWorld, direction, LineTypes.Segment, epsilon);
                            for (int j = intersectionsCountBefore; j < intersections.Count; j++)
                            {
                                intersections[j] = new PointIntersection<Vector3>(intersections[j].Point - secondOpeningExtrusionVectorWorld, intersections[j].Normal);
                            }
                        }
                    }
                }

                // Hits within 1e-3 of an edge end would duplicate an existing outline point and
                // are dropped.
                intersections.Remove(intersection => intersection.Point.DistanceSquared(lineStart) < 1e-6 ||
                    intersection.Point.DistanceSquared(lineEnd) < 1e-6);

                var orderedIntersections = intersections.OrderBy(intersection => intersection.Point.DistanceSquared(lineStart));

                // Hits are inserted in order of distance from lineStart. Example: at i=2 with two
                // hits they go to indices 3 and 4, i becomes 4, and the loop increment moves on to
                // index 5, the original end point, so the new sub-edges are not tested again.
                var insertionIndex = 1;
                foreach (var intersection in orderedIntersections)
                {
                    basePoints.Insert(i + insertionIndex, openingGlobalTransformationInvSimpleD3.TransformPoint(intersection.Point));
                    globalBasePoints.Insert(i + insertionIndex++, intersection.Point);
                }

                i += insertionIndex - 1;
            }

            foreach (var opening in allOpenings)
            {
                if (opening == openingNode)
                {
                    continue;
                }

                var intersectable = opening.Intersectable;
                if (intersectable != null)
                {
                    if (opening.Geometry is ExtrudedGeometryVector intersectingGeometry)
                    {
                        // Uses the index-aligned globalBasePoints taken before any grow step;
                        // moving basePoints below does not change the world points used for later
                        // containment tests.
                        for (int i = 0; i < basePoints.Count; i++)
                        {
                            var globalPoint = globalBasePoints[i];
                            var isContained = intersectable.SolidContains(globalPoint, epsilon);
                            if (isContained || intersectable.SolidContains(globalPoint + secondOpeningExtrusionVectorWorld, epsilon))
                            {
                                var nextIndex = i == globalBasePoints.Count - 1 ? 0 : i + 1;
                                var globalNextPoint = globalBasePoints[nextIndex];
                                // An edge counts as shared only when both of its points are inside
                                // the other solid on the same face: the near face when the start
                                // point is, otherwise the far face.
                                if (isContained)
                                {
                                    if (!intersectable.SolidContains(globalNextPoint, epsilon))
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    if (!intersectable.SolidContains(globalNextPoint + secondOpeningExtrusionVectorWorld, epsilon))
                                    {
                                        continue;
                                    }
                                }

                                if (sharedEdges != null)
                                {
                                    // The edge is recorded as shared before the angle check, so
                                    // even edges against a parallel neighbour get no lining face.
                                    sharedEdges.Add(i);
                                }

                                var extrusionDeltaWorld = intersectingGeometry.ExtrusionVector;
                                opening.GlobalTransformation?.TransformVector(ref extrusionDeltaWorld);

                                var angle = MathHelper.Angle(extrusionDeltaWorld, secondOpeningExtrusionVectorWorld);
                                // Neighbours whose extrusion is within one degree of this one need
                                // no grow step and no corner patches.
                                if (angle < System.Math.PI / 180)
                                {
                                    continue;
                                }

                                // From here on the neighbour's extrusion is expressed in this
                                // opening's local space, despite the World suffix of the name.
                                openingNode.InverseGlobalTransformation?.TransformVector(ref extrusionDeltaWorld);

                                // A corner is inner when the start point lies on the neighbour's
                                // near face; the result is inverted when the two openings belong
                                // to different rooms, compared by reference.
                                var isInnerCorner = isContained;
                                if (!ReferenceEquals(openingNode.Room(), opening.Room()))
                                {
                                    isInnerCorner = !isInnerCorner;
                                }

                                // With grow, both points of the shared edge move by half the
                                // neighbour's extrusion: forwards for an inner corner, backwards
                                // otherwise.
                                if (grow)
                                {
                                    if (isInnerCorner)
                                    {
                                        basePoints[i] += extrusionDeltaWorld / 2;
                                        basePoints[nextIndex] += extrusionDeltaWorld / 2;
                                    }
                                    else
                                    {
                                        basePoints[i] -= extrusionDeltaWorld / 2;
                                        basePoints[nextIndex] -= extrusionDeltaWorld / 2;
                                    }
                                }

                                if (addedParts != null)
                                {
                                    // Inner corners get two triangles spanning half of each
                                    // extrusion; other corners get two quads that reach back by
                                    // the full neighbour extrusion. The second polygon of each
                                    // pair uses reversed point order, and all points are in local
                                    // space.
                                    if (isInnerCorner)
                                    {
                                        var edge = basePoints[i];
                                        var edgePlusLining = edge + openingGeometry.ExtrusionVector / 2;
                                        var edgePlusLiningPlusHole = edgePlusLining + extrusionDeltaWorld / 2;
                                        addedParts.Add(new[] { edge, edgePlusLining, edgePlusLiningPlusHole });

                                        edge = basePoints[nextIndex];
                                        edgePlusLining = edge + openingGeometry.ExtrusionVector / 2;
                                        edgePlusLiningPlusHole = edgePlusLining + extrusionDeltaWorld / 2;
                                        addedParts.Add(new[] { edge, edgePlusLiningPlusHole, edgePlusLining });
                                    }
                                    else
                                    {
                                        var edge = basePoints[i];
                                        var edgePlusHole = edge - extrusionDeltaWorld;
                                        var edgePlusHolePlusLining = edgePlusHole + openingGeometry.ExtrusionVector / 2 + extrusionDeltaWorld / 2;
                                        var edgePlusLining = edge + openingGeometry.ExtrusionVector / 2;
                                        addedParts.Add(new[] { edge, edgePlusLining, edgePlusHolePlusLining, edgePlusHole });

                                        edge = basePoints[nextIndex];
                                        edgePlusHole = edge - extrusionDeltaWorld;
                                        edgePlusHolePlusLining = edgePlusHole + openingGeometry.ExtrusionVector / 2 + extrusionDeltaWorld / 2;
                                        edgePlusLining = edge + openingGeometry.ExtrusionVector / 2;
                                        addedParts.Add(new[] { edge, edgePlusHole, edgePlusHolePlusLining, edgePlusLining });
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a closed mesh of the space an inclined-lining opening takes up: the outline as
        /// the bottom, the outline moved along the per-vertex extrusion vectors as the top, and one
        /// side per edge. flipPolygons is inverted compared with the lining meshes, the offset
        /// ratio is zero and no edges are hidden. Returns null when the geometry is not an
        /// ExtrudedGeometryVector.
        /// </summary>
        public static PolygonMesh CreateOpeningIntersectionGeometry(IGeometryNode openingNode, ISurfaceMeshParameters<Vector3> meshParameters)
        {
            if (!(openingNode.Geometry is ExtrudedGeometryVector extrudedGeometry))
            {
                return null;
            }

            var basePoints = new List<Vector3>();
            AddBasePoints(extrudedGeometry, meshParameters, basePoints);

            var angles = openingNode.Value<LiningInclination>(Helper.LiningAnglesConfigurationProperty);
            var liningDirection = openingNode.Value<LiningDirection>(LiningDirectionProperty);

            var extrusionVector = extrudedGeometry.ExtrusionVector;
            // extrusionVector is passed both by reference and by value; the value copy is taken at
            // the call, so the far-face shift for FromOutsideIn uses the unmodified extrusion.
            Helper.ApplyLiningDirection(liningDirection, angles, basePoints, openingNode.GlobalTransformation.ToMatrixD3(), ref extrusionVector,
                extrusionVector, out var anglesList, out var flipPolygons);

            var mesh = MeshHelper.CreatePolygonMesh(meshParameters);

            var topPoints = new List<Vector3>();
            var sides = Helper.GenerateLining(basePoints, extrusionVector, anglesList, !flipPolygons, topPoints, 0);

            var bottomPolygon = new Polygon(basePoints.ToArray());
            bottomPolygon.Mesh(mesh, meshParameters);

            // The top ring is reversed so that the two caps have opposite winding.
            topPoints.Reverse();
            var topPolygon = new Polygon(topPoints.ToArray());
            topPolygon.Mesh(mesh, meshParameters);

            for (int i = 0; i < sides.Count; i++)
            {
                sides[i].Mesh(mesh, meshParameters);
            }

            return mesh;
        }

        /// <summary>
        /// Returns the outline moved along the, possibly inclined, extrusion to the given fraction
        /// of its length, with reversed point order. basePoints is modified in place. Example:
        /// ratio 0.5 with an uninclined 0.3 extrusion yields the cross-section 0.15 deep.
        /// </summary>
        public static Polygon CreateOpeningIlluminationGeometry(LiningDirection liningDirection, LiningInclination liningInclination, Vector3 extrusionVector, List<Vector3> basePoints,
            MatrixD3 openingTransformation, double basePointsOffsetRatio)
        {
            ApplyLiningDirection(liningDirection, liningInclination, basePoints, openingTransformation, ref extrusionVector, extrusionVector, out var anglesList, out var flipPolygons);

            Helper.GenerateIlluminationPoints(basePoints, extrusionVector, anglesList, basePointsOffsetRatio);
            return new Polygon(Enumerable.Reverse(basePoints).ToArray());
        }

        /// <summary>
        /// For every pair of wall-hosted extruded openings i &lt; j, looks for vertical outline
        /// edges of opening i on its near (base) or far (top) face that lie inside opening j. For
        /// each such pair it adds a thin extruded bridge node to fakeOpenings and corner patches to
        /// addedParts. Fewer than two openings produce nothing.
        /// </summary>
        public static void GenerateFakeOpenings(IList<IGeometryNode> allOpenings, List<IGeometryNode> fakeOpenings, List<Vector3[]> addedParts)
        {
            ValidationHelper.ValidateNonNullArgument(fakeOpenings, nameof(fakeOpenings));
            ValidationHelper.ValidateNonNullArgument(addedParts, nameof(addedParts));

            if (allOpenings == null || allOpenings.Count < 2)
            {
                return;
            }

            for (int i = 0; i < allOpenings.Count; i++)
            {
                var openingNode = allOpenings[i];

                if (!(openingNode.Geometry is ExtrudedGeometryVector openingGeometry))
                {
                    continue;
                }

                // Openings without a "Wall" semantic ancestor are ignored entirely.
                var openingWall = BuildingDesign.Project.Helper.FindSemanticParent(openingNode, "Wall");
                if (openingWall == null)
                {
                    continue;
                }

                var openingTransformation = openingNode.GlobalTransformation;

                // Either corner list may be missing; each face that has corners is processed
                // separately, base corners first.
                var openingGeometryBaseCorners = (openingGeometry.Base as IGeometryWithBorderCorners<Vector3>)?.BorderCorners;
                if (!openingGeometryBaseCorners.IsNullOrEmpty())
                {
                    DoGenerateFakeOpeningsAndAddedParts(allOpenings, fakeOpenings, addedParts, i, openingNode, openingGeometry, openingWall, openingTransformation, openingGeometryBaseCorners, true);
                }

                var openingGeometryTopCorners = (openingGeometry.Top as IGeometryWithBorderCorners<Vector3>)?.BorderCorners;
                if (!openingGeometryTopCorners.IsNullOrEmpty())
                {
                    DoGenerateFakeOpeningsAndAddedParts(allOpenings, fakeOpenings, addedParts, i, openingNode, openingGeometry, openingWall, openingTransformation, openingGeometryTopCorners, false);
                }
            }
        }

        /// <summary>
        /// Handles one face of one opening against every later opening. The corner array is
        /// transformed in place by the geometry's own transformation. For each other opening, the
        /// first vertical edge of this face whose clamped ends fall inside the other solid produces
        /// one bridge node and two corner patches, then the loop moves on to the next opening.
        /// </summary>
        private static void DoGenerateFakeOpeningsAndAddedParts(IList<IGeometryNode> allOpenings, List<IGeometryNode> fakeOpenings, List<Vector3[]> addedParts, int openingIndex, IGeometryNode openingNode, ExtrudedGeometryVector extrudedGeometry,
            ISceneNode<Vector3> openingWall, ITransformation<Vector3, double> openingTransformation, Vector3[] corners, bool baseCorners)
        {
            extrudedGeometry.Transformation?.TransformPoints(corners);
            for (int j = openingIndex + 1; j < allOpenings.Count; j++)
            {
                var otherOpeningNode = allOpenings[j];
                var otherOpeningBB = allOpenings[j].GlobalBoundingBox;
                // The other opening must be extruded, have a global box, sit under a wall and not
                // be parallel or antiparallel to this opening's wall, which in practice means it
                // lies in a wall at an angle to this one.
                if (!(otherOpeningNode.Geometry is ExtrudedGeometryVector otherOpeningGeometry && otherOpeningBB != null &&
                    Project.Helper.FindSemanticParent(otherOpeningNode, "Wall") != null && !OpeningAndWallHaveEqualOrientation(otherOpeningNode, openingWall)))
                {
                    continue;
                }

                for (int k = 0; k < corners.Length; k++)
                {
                    Vector3 cornerA = corners[k];
                    Vector3 cornerB = k < corners.Length - 1 ? corners[k + 1] : corners[0];

                    var axis = (cornerB - cornerA).Normalized;
                    var alignedAxis = axis.DotProduct(Vector3.E2);
                    // Only edges parallel to local E2 within 1e-6 are considered, i.e. the
                    // vertical sides of the outline.
                    if (!LorsaRa.Common.DoubleHelper.Equal(System.Math.Abs(alignedAxis), 1.0, 1e-6))
                    {
                        continue;
                    }

                    var otherOpeningIntersectable = otherOpeningNode.Intersectable;
                    if (otherOpeningIntersectable == null)
                    {
                        continue;
                    }

                    openingTransformation?.TransformPoint(ref cornerA);
                    openingTransformation?.TransformPoint(ref cornerB);

                    // The edge's X2 extent is clamped to the other opening's box. Example: an edge
                    // running from X2 2.4 down to 0.9 against a box spanning 1.0–2.1 becomes 2.1
                    // down to 1.0.
                    if (cornerA.X2 > cornerB.X2)
                    {
                        if (otherOpeningBB.MaxCorner.X2 < cornerA.X2) cornerA.X2 = otherOpeningBB.MaxCorner.X2;
                        if (otherOpeningBB.MinCorner.X2 > cornerB.X2) cornerB.X2 = otherOpeningBB.MinCorner.X2;
                    }
                    else
                    {
                        if (otherOpeningBB.MaxCorner.X2 < cornerB.X2) cornerB.X2 = otherOpeningBB.MaxCorner.X2;
                        if (otherOpeningBB.MinCorner.X2 > cornerA.X2) cornerA.X2 = otherOpeningBB.MinCorner.X2;
                    }

                    // Both clamped ends must lie inside the other opening's solid, within 1e-6,
                    // for the edge to be bridged.
                    if (!otherOpeningIntersectable.SolidContains(cornerA, 1e-6) || !otherOpeningIntersectable.SolidContains(cornerB, 1e-6))
                    {
                        continue;
                    }

                    var otherOpeningVertices = baseCorners ? (otherOpeningGeometry.Base as IGeometryWithBorderCorners<Vector3>)?.BorderCorners : (otherOpeningGeometry.Top as IGeometryWithBorderCorners<Vector3>)?.BorderCorners;

                    // For the far face the other opening's extrusion is negated, so its outline is
                    // brought to the matching face.
                    var offset = otherOpeningGeometry.ExtrusionVector;
                    if (!baseCorners)
                    {
                        offset.Negate();
                    }

                    var pointA = cornerA;
                    var pointB = cornerB;
                    var swapped = false;
                    // pointA is made the lower end; swapped records this so that the bridge quad
                    // keeps a consistent winding.
                    if (pointB.X2 < pointA.X2)
                    {
                        CommonHelper.Swap(ref pointB, ref pointA);
                        swapped = true;
                    }

                    // The other outline is transformed in place into world space, moved by the
                    // face offset.
                    otherOpeningGeometry.Transformation.AppendIfNotNull(MatrixD3.Translation(offset)).AppendIfNotNull(otherOpeningNode.GlobalTransformation)
                        ?.TransformPoints(otherOpeningVertices);

                    var projectedCornerA = otherOpeningVertices.ClosestTo(pointA);
                    var projectedCornerB = otherOpeningVertices.ClosestTo(pointB);
                    // Each end is paired with the nearest vertex of the other outline, and the
                    // pair is clamped to their common X2 range: the larger of the lows and the
                    // smaller of the highs.
                    var pointAZ = System.Math.Max(pointA.X2, projectedCornerA.X2);
                    pointA.X2 = projectedCornerA.X2 = pointAZ;
                    var pointBZ = System.Math.Min(pointB.X2, projectedCornerB.X2);
                    pointB.X2 = projectedCornerB.X2 = pointBZ;

                    var cornersAdd = swapped
                        ? new[] { projectedCornerA, pointA, pointB, projectedCornerB }
                        : new[] { projectedCornerA, projectedCornerB, pointB, pointA };
                    // The bridge quad joins the edge to the matching edge of the other opening and
                    // is extruded by this opening's height.
                    var fixedGeometry = new ExtrudedGeometryVector(
                        new Polygon(cornersAdd), extrudedGeometry.Height, false);

                    fakeOpenings.Add(NodesHelper.Node3D(fixedGeometry));

                    Vector3 localOpeningYOffset = extrudedGeometry.ExtrusionVector;
                    if (!baseCorners)
                    {
                        localOpeningYOffset.Negate();
                    }

                    openingNode.GlobalTransformation?.TransformVector(ref localOpeningYOffset);
                    otherOpeningNode.GlobalTransformation?.TransformVector(ref offset);

                    // Base face: two six-point patches, the second copied along the edge by
                    // projectedCornerB - projectedCornerA and reversed, so the pair wind
                    // oppositely; the far face gets two four-point patches built the same way.
                    if (baseCorners)
                    {
                        var midPoint = pointA + (projectedCornerA - pointA) / 2;
                        var recessedBasePoints = new[]
                        {
                            midPoint, midPoint + localOpeningYOffset / 2, pointA + localOpeningYOffset / 2,
                            pointA + localOpeningYOffset, projectedCornerA + localOpeningYOffset, projectedCornerA
                        };

                        addedParts.Add(recessedBasePoints.ToArray());

                        var transformation = MatrixD3.Translation(projectedCornerB - projectedCornerA);
                        transformation.TransformPoints(recessedBasePoints);
                        Array.Reverse(recessedBasePoints);
                        addedParts.Add(recessedBasePoints);
                        break;
                    }
                    else
                    {
                        var recessedBasePoints = new[]
                        {
                            pointA, pointA + localOpeningYOffset / 2, pointA + localOpeningYOffset / 2 + offset / 2,
                            pointA + offset / 2
                        };

                        addedParts.Add(recessedBasePoints.ToArray());

                        var transformation = MatrixD3.Translation(projectedCornerB - projectedCornerA);
                        transformation.TransformPoints(recessedBasePoints);
                        Array.Reverse(recessedBasePoints);
                        addedParts.Add(recessedBasePoints);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Measures how deep the host around an opening is by casting rays along the opening's
        /// world-space plane normal. One ray from the centre and one from each border point are
        /// tested against enabled wall, ceiling, floor, object and building geometry that has the
        /// same Area as the opening. The result is the largest exit distance that passes the
        /// filters in GetIntersectionDistance. With sanitizeResult, a missing or implausible result
        /// becomes DefaultSidewallsHeight.
        /// </summary>
        public static double EstimateOpeningLiningThickness(BoundingVolumeHierarchy<ISceneNode<Vector3>, Vector3> bvh, ISceneNode<Vector3> openingNode, bool sanitizeResult = true)
        {
            ValidationHelper.ValidateNonNullArgument(openingNode, nameof(openingNode));

            // When the geometry is an extrusion with an extrudable base, the base is measured;
            // otherwise the geometry itself is tried as an extrudable.
            if (!((openingNode as IGeometryNode<Vector3>)?.Geometry is ExtrudedGeometryVector openingGeometry) || !(openingGeometry.Base is IExtrudable extrudable))
            {
                extrudable = (openingNode as IGeometryNode<Vector3>)?.Geometry as IExtrudable;
            }

            if (extrudable == null)
            {
                return DefaultSidewallsHeight;
            }

            var epsilon = 1e-6;
            var liningThickness = -1.0;
            var normal = (extrudable as IPlanarGeometry).PlaneNormal;
            var intersectionSemantics = new[] { "Wall", "Ceiling", "Floor", "Object", "BuildingGeometry" };

            // Without an Area the candidate hosts cannot be filtered, so the default depth is
            // returned.
            var openingArea = openingNode.Area();
            if (openingArea == null)
            {
                return DefaultSidewallsHeight;
            }

            var openingTransformation = openingNode.GlobalTransformation;
            openingTransformation?.TransformVector(ref normal);

            if (normal.NormSquared > 0.0)
            {
                normal.Normalize();
            }

            var intersections = new List<PointIntersection<Vector3>>();
            var nodesAlongNormal = new List<ISceneNode<Vector3>>();

            var openingPoints = new List<Vector3>(4);
            AddOpeningGeometryBorderPoints(extrudable, openingPoints);
            openingTransformation?.TransformPoints(openingPoints);

            var point = openingPoints.GeometricCenter();
            // The query ray starts 2·epsilon out along the normal so that the opening's own plane
            // is not reported as a hit.
            var cornerPoint = point + normal * 2 * epsilon;

            nodesAlongNormal.Clear();
            bvh.AddIntersectables(nodesAlongNormal, ref cornerPoint, ref normal, LineTypes.Ray, 1e-6);

            // Keeps only enabled nodes with one of the host semantics whose Area is the very same
            // object as the opening's.
            nodesAlongNormal.Remove(node =>
            {
                if (!node.IsEnabledInStructure)
                {
                    return true;
                }

                if (!intersectionSemantics.Contains(node.Semantic()))
                {
                    return true;
                }

                if (!ReferenceEquals(openingArea, node.Area()))
                {
                    return true;
                }

                return false;
            });

            var inFacingCache = new List<Vector3>();
            var outFacingCache = new List<Vector3>();
            var liningThicknessCandidate = -1.0;
            foreach (var node in nodesAlongNormal)
            {
                var geometry = (node as IGeometryNode)?.Intersectable;
                if (geometry == null && node is IIntersectableSource<Vector3>)
                {
                    geometry = (node as IIntersectableSource<Vector3>).CreateIntersectable();
                }

                if (geometry == null)
                {
                    continue;
                }

                double inFacingIntersectionDistance = -1;
                double candidate = -1.0;
                // The centre ray's exit distance is computed first and then serves as the
                // reference that border-ray exits must match within 50%.
                GetIntersectionDistance(geometry, point, normal, intersections, inFacingCache, outFacingCache, -1.0, ref inFacingIntersectionDistance, ref candidate, epsilon);

                foreach (var borderPoint in openingPoints)
                {
                    // liningThicknessCandidate carries the nearest entry distance across all
                    // border rays and nodes, while liningThickness keeps the largest accepted exit
                    // distance.
                    GetIntersectionDistance(geometry, borderPoint, normal, intersections, inFacingCache, outFacingCache, candidate, ref liningThicknessCandidate, ref liningThickness, epsilon);
                }
            }

            if (sanitizeResult)
            {
                if (liningThickness < 0 || liningThickness > MaxEstimatedOpeningLining)
                {
                    liningThickness = DefaultSidewallsHeight;
                }
            }

            return liningThickness;
        }

        /// <summary>
        /// Appends representative points of an extrudable's outline: corners of rectangles and
        /// triangles, the points of polygons, and for any other shape its bounding box centre and
        /// corners projected onto its plane. AddNotContained drops repeats, so a flat box's eight
        /// corners project to four points.
        /// </summary>
        public static void AddOpeningGeometryBorderPoints(this IExtrudable extrudable, List<Vector3> points)
        {
            if (extrudable is Rectangle)
            {
                points.AddRange((extrudable as Rectangle).TransformedCorners);
                return;
            }

            if (extrudable is Triangle)
            {
                points.AddRange((extrudable as Triangle).BorderCorners);
                return;
            }

            if (extrudable is Polygon)
            {
                points.AddRange((extrudable as Polygon).Points);
                return;
            }

            var bb = extrudable.BoundingBox;
            if (bb != null)
            {
                var normal = extrudable.PlaneNormal;
                var d = extrudable.PlaneD;

                points.AddNotContained(Plane.ProjectPointOnPlane(normal, d, bb.Position));
                points.AddNotContained(bb.Corners.Select(p => Plane.ProjectPointOnPlane(normal, d, p)));
            }
        }

        /// <summary>
        /// True when the opening's local Z axis in world space is parallel or antiparallel to the
        /// wall's world plane normal within the tolerance. Example: an angle of 0.1 rad or of π -
        /// 0.1 counts as equal, while π/2 does not.
        /// </summary>
        public static bool OpeningAndWallHaveEqualOrientation(ISceneNode<Vector3> opening, ISceneNode<Vector3> wall)
        {
            const double ToleranceRadians = System.Math.PI / 16; //epsilon = 11.25 degrees.

            var wallDirection = wall.WorldSpacePlaneNormal();
            var openingDirection = Vector3.E3;
            opening.GlobalTransformation?.TransformVector(ref openingDirection);
            var angle = AngleHelper.NormalizeToPi(wallDirection.Angle(openingDirection));
            return LorsaRa.Common.DoubleHelper.Equal(0, angle, ToleranceRadians) ||
                   LorsaRa.Common.DoubleHelper.Equal(System.Math.PI, angle, ToleranceRadians);
        }

        /// <summary>
        /// Appends, without clearing result, every enabled geometry node that belongs to an
        /// "Opening" semantic path under node. A matching node that is itself geometry is taken
        /// alone, if enabled, and its children are not scanned; otherwise its enabled geometry
        /// descendants are taken. The HashSet keeps each opening node from being visited twice.
        /// </summary>
        public static void FindEnabledOpeningGeometryNodes(this ISceneNode<Vector3> node, IList<IGeometryNode> result)
        {
            ValidationHelper.ValidateNonNullArgument(node, nameof(node));
            ValidationHelper.ValidateNonNullArgument(result, nameof(result));

            var openingNodes = new HashSet<ISceneNode<Vector3>>();
            node.FindSemanticPath("Opening", openingNodes, true);

            foreach (var openingNode in openingNodes)
            {
                if (openingNode is IGeometryNode g)
                {
                    if (openingNode.IsEnabledInStructure)
                    {
                        result.Add(g);
                    }

                    continue;
                }

                foreach (var child in openingNode.AllChildren().OfType<IGeometryNode>())
                {
                    if (child.IsEnabledInStructure)
                    {
                        result.Add(child);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the room on the other side of an opening: the segment from the middle of its top
        /// to the middle of its bottom, in world space, is tested against the bounding box of every
        /// other room. The first room that also has a direct Wall, Ceiling or Floor child crossed
        /// by the segment is returned; null when none qualifies or the geometry is not extruded.
        /// </summary>
        public static ISceneNode<Vector3> FindOpeningSecondRoom(this IGeometryNode<Vector3> opening, ISceneNode<Vector3> openingRoom, IEnumerable<ISceneNode<Vector3>> rooms, double tolerance)
        {
            if (!(opening.Geometry is ExtrudedGeometryVector openingGeometry))
            {
                return null;
            }

            var openingPoint1 = openingGeometry.Top.Middle;
            var openingPoint2 = openingGeometry.Bottom.Middle;
            var openingVector21 = openingPoint2 - openingPoint1;
            opening.GlobalTransformation?.TransformLine(ref openingPoint1, ref openingVector21);

            foreach (var room in rooms)
            {
                if (ReferenceEquals(room, openingRoom))
                {
                    continue;
                }

                var roomBoundingBox = room.GlobalBoundingBox;
                if (roomBoundingBox == null || !roomBoundingBox.Intersects(openingPoint1, openingVector21, LineTypes.Segment, tolerance))
                {
                    continue;
                }

                for (int j = 0; j < room.Children.Count; j++)
                {
                    if (!(room.Children[j] is IGeometryNode<Vector3> child))
                    {
                        continue;
                    }
                    var childSemantic = child.Semantic();
                    if (childSemantic != "Wall" && childSemantic != "Ceiling" && childSemantic != "Floor")
                    {
                        continue;
                    }

                    var childIntersectable = child.Intersectable;
                    if (childIntersectable == null || !childIntersectable.Intersects(openingPoint1, openingVector21, LineTypes.Segment, tolerance))
                    {
                        continue;
                    }

                    return room;
                }
            }

            return null;
        }

        /// <summary>
        /// Removes openings that connect two rooms. Rooms are taken from the building of the first
        /// opening, and the list is walked backwards so that RemoveAt does not shift entries not
        /// yet visited. With a room given, each opening is checked against that room; otherwise
        /// against the opening's own Room().
        /// </summary>
        public static void RemoveRoomToRoomOpenings(this IList<IGeometryNode> openings, ISceneNode<Vector3> room)
        {
            if (openings.Count == 0)
            {
                return;
            }

            var building = openings[0].Building();
            if (building.IsNull())
            {
                return;
            }

            var rooms = building.FindSemanticPath("Room", false);

            for (int i = openings.Count - 1; i >= 0; i--)
            {
                if (room != null)
                {
                    if (openings[i].FindOpeningSecondRoom(room, rooms, 1e-6) != null)
                    {
                        openings.RemoveAt(i);
                    }
                }
                else if (openings[i].FindOpeningSecondRoom(openings[i].Room(), rooms, 1e-6) != null)
                {
                    openings.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Creates a ceiling opening from CAD corners, using corners 0 and 2 as its diagonal.
        /// Levels are tried with the current level first, then by top height descending, and rooms
        /// on each level by top height ascending. The first visible, enabled ceiling crossed by
        /// lines through both points along the floor normal receives the opening. Fewer than four
        /// corners, or no matching ceiling, yields null.
        /// </summary>
        public static GeometryNode<ExtrudedGeometryVector, Vector3> AddWindowToCeiling(IList<Vector3> openingCorners, ProjectViewModel projectViewModel)
        {
            if (openingCorners == null || openingCorners.Count < 4)
            {
                return null;
            }

            var nodesAlongNormal = new HashSet<ISceneNode<Vector3>>();
            var ceilingNodes = new HashSet<ISceneNode<Vector3>>();
            var intersectionsPointA = new List<PointIntersection<Vector3>>();
            var intersectionsPointB = new List<PointIntersection<Vector3>>();

            foreach (var level in GetLevelsForOpeningFromCad(projectViewModel))
            {
                nodesAlongNormal.Clear();
                level.FindSemanticPath("Room", nodesAlongNormal, true);

                nodesAlongNormal.RemoveWhere(r => r.GlobalBoundingBox == null || !r.IsVisibleInStructure);

                var levelInverseGlobalTransformation = BuildingDesign.Helper.GetGlobalTransformationForCADExport(level);
                // Corners are copied per level and taken from the level's CAD export space into
                // world space through that level's global transformation.
                var localCorners = openingCorners.ToArray();
                levelInverseGlobalTransformation.Inverse.TransformPoints(localCorners);
                level.GlobalTransformation.ToMatrixD3().TransformPoints(localCorners);

                foreach (var room in nodesAlongNormal.OrderBy(r => r.GlobalBoundingBox.MaxCorner.X2))
                {
                    var floorNormal = Vector3.E2;
                    // The ray direction defaults to E2, replaced by the floor's plane normal under
                    // the floor's local transformation when the room has a planar floor.
                    if (Project.Helper.FirstOrDefaultDirectSemanticChild(room, "Floor") is IGeometryNode<Vector3> floor && floor.Geometry is IPlanarGeometry)
                    {
                        floorNormal = (floor.Geometry as IPlanarGeometry).PlaneNormal;
                        floor.Transformation?.TransformVector(ref floorNormal);
                    }

                    ceilingNodes.Clear();
                    room.FindSemanticPath("Ceiling", ceilingNodes, true);

                    var epsilon = 0.1;
                    foreach (var node in ceilingNodes)
                    {
                        var ceiling = node as IGeometryNode<Vector3>;
                        if (ceiling == null || !node.IsEnabledInStructure || !node.IsVisibleInStructure())
                        {
                            continue;
                        }

                        var pointA = localCorners[0];
                        var pointB = localCorners[2];

                        if (PointsAreInsideCeiling(intersectionsPointA, intersectionsPointB, ceiling, ref pointA, ref pointB, epsilon, floorNormal))
                        {
                            return AddWindowToCeiling(ceiling, pointA, pointB, projectViewModel);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Creates a wall opening from CAD corners: corners 0 and 1 mark its span along the wall,
        /// and an optional corner 2 sets its depth. Levels are searched in the same order as for
        /// ceilings, and the first visible wall containing both points gets the opening. Fewer than
        /// two corners, or no matching wall, yields null.
        /// </summary>
        public static GeometryNode<ExtrudedGeometryVector, Vector3> AddWindowToWall(Vector3[] openingCorners, double openingInWallHeight, double openingInWallLiningHeight, ProjectViewModel projectViewModel)
        {
            if (openingCorners == null || openingCorners.Length < 2)
            {
                return null;
            }

            var wallNodes = new HashSet<ISceneNode<Vector3>>();
            var levels = GetLevelsForOpeningFromCad(projectViewModel);
            var epsilon = 0.1;

            foreach (var level in levels)
            {
                wallNodes.Clear();
                level.FindSemanticPath("Wall", wallNodes, true);

                if (wallNodes.Count == 0)
                {
                    continue;
                }

                var levelInverseGlobalTransformation = BuildingDesign.Helper.GetGlobalTransformationForCADExport(level);
                var localCorners = openingCorners.ToArray();
                levelInverseGlobalTransformation.Inverse.TransformPoints(localCorners);
                level.GlobalTransformation.ToMatrixD3().TransformPoints(localCorners);

                foreach (var wallGeometry in wallNodes.OfType<IGeometryNode<Vector3>>())
                {
                    if (wallGeometry.IsVisibleInStructure() && PointsAreInsideWall(wallGeometry, localCorners[0], localCorners[1], epsilon))
                    {
                        return AddWindowToWall(wallGeometry, localCorners, openingInWallHeight, openingInWallLiningHeight, projectViewModel);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Places the opening in its parent's space at (minX, height, 0). minX is the X1 of
        /// whichever of the first two corners has the smaller norm; example: corners (2,0,0) and
        /// (3.5,0,0) give 2.
        /// </summary>
        public static void UpdateOpeningTransformation(GeometryNode<ExtrudedGeometryVector, Vector3> openingNode, IList<Vector3> openingCorners, double height)
        {
            if (openingCorners == null || openingCorners.Count < 2 || openingNode.IsNull())
            {
                return;
            }

            var minX = openingCorners.Take(2).OrderBy(v => v.NormSquared).First().X1;

            openingNode.Transformation = MatrixD3.Translation(new Vector3(minX, height, 0.0));
        }

        /// <summary>
        /// Seeds the two project-level preset lists only when missing, so existing project values
        /// are kept.
        /// </summary>
        public static void InitOpeningProperties(this Project.Project project)
        {
            if (!project.Contains(LiningAnglesConfigurationsProperty))
            {
                project.SetValueFast(LiningAnglesConfigurationsProperty, LiningInclination.CreateDefaultOptions());
            }

            if (!project.Contains(OpeningFrameConfigurationsProperty))
            {
                project.SetValueFast(OpeningFrameConfigurationsProperty, OpeningFrame.CreateDefaultOptions());
            }
        }

        /// <summary>
        /// Gives an opening a glass-to-parapet distance equal to the Z half-size of its local
        /// bounding box, so a 0.3 deep box along Z gets 0.15. Nothing is set when the box is
        /// missing or has zero size, or when a value already exists.
        /// </summary>
        public static void InitGlassToParapetDistance(IGeometryNode<Vector3> openingNode)
        {
            if (openingNode == null)
            {
                return;
            }

            var bb = openingNode.Geometry.BoundingBox;
            if (bb != null)
            {
                if (!bb.HalfSize.IsZero && !openingNode.DP.Contains(GlassToParapetDistanceProperty))
                {
                    var value = bb.HalfSize.X3;
                    openingNode.DP.SetValueFast(GlassToParapetDistanceProperty, value);
                }
            }
        }

        #region private

        /// <summary>
        /// The points' X2 coordinate is replaced by the wall box position's X2, so the CAD height
        /// is ignored and only the position along the wall is tested; when the wall has no
        /// intersectable, box containment is used instead.
        /// </summary>
        private static bool PointsAreInsideWall(IGeometryNode<Vector3> wall, Vector3 pointA, Vector3 pointB, double tolerance)
        {
            var wallBoundingBox = wall.GlobalBoundingBox;
            if (wallBoundingBox == null)
            {
                return false;
            }

            var wallIntersectable = wall.Intersectable;
            if (wallIntersectable != null)
            {
                pointA.X2 = wallBoundingBox.Position.X2;
                pointB.X2 = wallBoundingBox.Position.X2;
                return wallIntersectable.SurfaceContains(pointA, tolerance) && wallIntersectable.SurfaceContains(pointB, tolerance);
            }

            return wallBoundingBox.Intersects(pointA, tolerance) && wallBoundingBox.Intersects(pointB, tolerance);
        }

        /// <summary>
        /// Casts full lines through both points along floorNormal at the ceiling and, when both
        /// hit, replaces the points with their first hits expressed in ceiling-local space. The
        /// caller's buffers are cleared on every exit so they can be reused across ceilings.
        /// </summary>
        private static bool PointsAreInsideCeiling(List<PointIntersection<Vector3>> intersectionsA, List<PointIntersection<Vector3>> intersectionsB,
            IGeometryNode<Vector3> ceiling, ref Vector3 pointA, ref Vector3 pointB, double tolerance, Vector3 floorNormal)
        {
            intersectionsA.Clear();
            intersectionsB.Clear();

            var ceilingIntersectable = ceiling.CreateIntersectable();
            ceilingIntersectable.IntersectionPoints(intersectionsA, pointA, floorNormal, LineTypes.Line, tolerance);
            ceilingIntersectable.IntersectionPoints(intersectionsB, pointB, floorNormal, LineTypes.Line, tolerance);

            if (intersectionsA.IsNullOrEmpty() || intersectionsB.IsNullOrEmpty())
            {
                intersectionsA.Clear();
                intersectionsB.Clear();
                return false;
            }

            pointA = intersectionsA.First().Point;
            pointB = intersectionsB.First().Point;

            var ceilingTransformation = ceiling.InverseGlobalTransformation;
            if (!ceilingTransformation.IsNull())
            {
                ceilingTransformation.TransformPoint(ref pointA);
                ceilingTransformation.TransformPoint(ref pointB);
            }

            intersectionsA.Clear();
            intersectionsB.Clear();
            return true;
        }

        /// <summary>
        /// Converts the span points to wall-local space in place and builds a rectangle whose width
        /// is the largest component of their box size. Example: (1,0,0) and (2.2,0,0.05) give a
        /// width of 1.2. The rectangle gets openingInWallHeight, is rotated from E3 to the wall
        /// normal and flipped, then extruded. The node is attached to the wall before its depth is
        /// set from corner 2 or from EstimateOpeningLiningThickness, which reads the node's global
        /// transformation and Area().
        /// </summary>
        private static GeometryNode<ExtrudedGeometryVector, Vector3> AddWindowToWall(IGeometryNode<Vector3> wall, IList<Vector3> wallOpeningPoints, double openingInWallHeight, double openingInWallLiningHeight,
            ProjectViewModel projectViewModel)
        {
            var wallInverseGlobalTransformation = wall.InverseGlobalTransformation;
            if (!wallInverseGlobalTransformation.IsNull())
            {
                wallOpeningPoints[0] = wallInverseGlobalTransformation.TransformPoint(wallOpeningPoints[0]);
                wallOpeningPoints[1] = wallInverseGlobalTransformation.TransformPoint(wallOpeningPoints[1]);
            }

            var rectangle = new Rectangle(new Size2(BoundingBox.FromPoints(new[] { wallOpeningPoints[0], wallOpeningPoints[1] }).Size.AbsMaxComponent, openingInWallHeight), OriginLocation.BottomLeft);
            rectangle.Transform(MatrixD3.RotationFromE3((wall.Geometry as IPlanarGeometry).PlaneNormal));
            rectangle.Flip();

            // 0.1 is a placeholder extrusion that the depth assignment below overwrites.
            var glassInfo = new ExtrudedGeometryVector(rectangle, 0.1);
            glassInfo.Flip();
            var glassAndFramegeometryNode = NodesHelper.Node3D(glassInfo, Project.Helper.CreateOpeningLiningIlluminationMaterial());
            glassAndFramegeometryNode.Layer = projectViewModel.Model.GetLayer(Project.Project.OpeningsLayerId);
            glassAndFramegeometryNode.SetSemantic("Opening");
            glassAndFramegeometryNode.Name = Project.Helper.GetDefaultName(wall, "Opening", Resource.Opening, true);
            UpdateOpeningTransformation(glassAndFramegeometryNode, wallOpeningPoints, openingInWallLiningHeight);

            (wall as ISceneNode<Vector3>).Children.Add(glassAndFramegeometryNode);

            if (wallOpeningPoints.Count > 2)
            {
                if (!wallInverseGlobalTransformation.IsNull())
                {
                    wallOpeningPoints[2] = wallInverseGlobalTransformation.TransformPoint(wallOpeningPoints[2]);
                }

                // With a third corner the depth is the distance from corner 1 to corner 2, both in
                // wall-local space.
                glassInfo.Height = (wallOpeningPoints[1] - wallOpeningPoints[2]).Norm;
            }
            else
            {
                glassInfo.Height = Helper.EstimateOpeningLiningThickness(projectViewModel.SceneManager.BoundingVolumeHierarchy, glassAndFramegeometryNode);
            }

            projectViewModel.OnNodeCreated(glassAndFramegeometryNode);
            return glassAndFramegeometryNode;
        }

        /// <summary>
        /// Builds a ceiling opening from two ceiling-local diagonal points: the rectangle takes the
        /// X1 and X2 extents of their box and is flipped when its normal points the same way as the
        /// ceiling's. It is placed at the minimum corner, attached to the ceiling, and then given a
        /// depth from EstimateOpeningLiningThickness.
        /// </summary>
        private static GeometryNode<ExtrudedGeometryVector, Vector3> AddWindowToCeiling(IGeometryNode<Vector3> ceiling, Vector3 pointA, Vector3 pointB, ProjectViewModel projectViewModel)
        {
            MathHelper.MinMaxCoordinates(new[] { pointA, pointB }, out var firstPointA, out var firstPointB);

            var size = BoundingBox.FromPoints(new[] { pointA, pointB }).Size;
            var xzrectangle = new Rectangle(new Size2(size.X1, size.X2), OriginLocation.BottomLeft);

            var ceilingPlane = ceiling.Geometry as IPlanarGeometry;
            if (ceilingPlane != null && ceilingPlane.PlaneNormal.DotProduct(xzrectangle.PlaneNormal) > 0)
            {
                xzrectangle.Flip();
            }

            var glass = new ExtrudedGeometryVector(xzrectangle, 0.1);
            glass.Flip();
            var glassAndFramegeometryNode = NodesHelper.Node3D(glass, Project.Helper.CreateOpeningLiningIlluminationMaterial());
            glassAndFramegeometryNode.Layer = projectViewModel.Model.GetLayer(Project.Project.OpeningsLayerId);
            glassAndFramegeometryNode.SetSemantic("Opening");
            glassAndFramegeometryNode.Name = Project.Helper.GetDefaultName(ceiling, "Opening", Resource.Opening, true);
            glassAndFramegeometryNode.Transformation = MatrixD3.Translation(firstPointA);

            ceiling.Children.Add(glassAndFramegeometryNode);
            glass.Height = Helper.EstimateOpeningLiningThickness(projectViewModel.SceneManager.BoundingVolumeHierarchy, glassAndFramegeometryNode);
            projectViewModel.OnNodeCreated(glassAndFramegeometryNode);
            return glassAndFramegeometryNode;
        }

        /// <summary>
        /// Removes whole polygons found inside any solid, walking backwards so that RemoveChild
        /// does not shift polygons not yet visited; nothing happens when there are no solids.
        /// </summary>
        private static void DoSubtractUsingIntersectables(this PolygonMesh mesh, IEnumerable<IIntersectable<Vector3>> solids, double tolerance = 1e-6)
        {
            if (solids.IsNullOrEmpty())
            {
                return;
            }

            var buffer = new List<Vector3>();
            for (int i = mesh.ChildrenIndexes.Count - 1; i >= 0; i--)
            {
                buffer.Clear();
                mesh.ChildrenIndexes[i].GetValues(mesh.Points, buffer);

                // Polygons with at most four points skip the convexity check and are tested by
                // their vertex average alone.
                var candidateForCentroid = buffer.Count <= 4;
                if (!candidateForCentroid)
                {
                    candidateForCentroid = buffer.IsPolygonConvex();
                }

                if (candidateForCentroid)
                {
                    var centroid = MathHelper.Average(buffer);
                    foreach (var solid in solids)
                    {
                        if (solid.SolidContains(centroid, tolerance))
                        {
                            mesh.RemoveChild(i);
                            break;
                        }
                    }
                }
                else
                {
                    // A non-convex polygon's centroid may lie outside it, so the polygon is
                    // removed only when every vertex is inside one of the solids.
                    var removeChild = false;
                    foreach (var solid in solids)
                    {
                        if (buffer.All(p => solid.SolidContains(p, tolerance)))
                        {
                            removeChild = true;
                            break;
                        }
                    }

                    if (removeChild)
                    {
                        mesh.RemoveChild(i);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one quad per outline edge between the base points and the top points. Without
        /// angles every point moves along the same extrusion vector. With angles, each non-zero
        /// edge angle adds edgeProjNormal·|v|·tan(angle) to the vectors of both edge points, so a
        /// point between two inclined edges gets both offsets. basePoints is shifted in place by
        /// basePointsOffsetRatio times each point's vector, topPoints is appended, and indices in
        /// hiddenEdges get no quad.
        /// </summary>
        public static List<Polygon> GenerateLining(List<Vector3> basePoints, Vector3 extrusionVector, List<double> angles, bool flipPolygons, List<Vector3> topPoints, double basePointsOffsetRatio,
            HashSet<int> hiddenEdges = null)
        {
            var liningPolygons = new List<Polygon>();

            if (angles == null)
            {
                for (int i = 0; i < basePoints.Count; i++)
                {
                    // In the uniform case the base moves by the ratio of the full vector; example:
                    // ratio 0.5 and vector (0,0,0.2) move every point by 0.1 along Z.
                    basePoints[i] = basePoints[i] + basePointsOffsetRatio * extrusionVector;
                }

                for (int i = 0; i < basePoints.Count; i++)
                {
                    topPoints.Add(basePoints[i] + extrusionVector);
                }
            }
            else
            {
                var extrusionVectorList = new List<Vector3>(basePoints.Count);

                for (int i = 0; i < basePoints.Count; i++)
                {
                    extrusionVectorList.Add(extrusionVector);
                }

                var normal = extrusionVector.Normalized;
                var tangentExtDist = extrusionVector.Norm;

                for (int i = 0; i < angles.Count; i++)
                {
                    var angle = angles[i];
                    if (angle == 0)
                    {
                        continue;
                    }

                    var lineStart = basePoints[i];
                    var lineEnd = i == angles.Count - 1 ? basePoints[0] : basePoints[i + 1];

                    var lineVector = lineEnd - lineStart;
                    Vector3 edgeProjNormal;

                    lineVector = lineVector.Normalized;
                    edgeProjNormal = lineVector.CrossProduct(normal);
                    edgeProjNormal = edgeProjNormal.Normalized;

                    // Example: |v| = 0.3 and angle π/4 give 0.3·tan(π/4) = 0.3 of sideways offset
                    // at both ends of the edge.
                    var angleExtDist = tangentExtDist * System.Math.Tan(angle);
                    // The last angle belongs to the closing edge from the last point back to point
                    // 0, so its offset goes to both of those points.
                    if (i == angles.Count - 1)
                    {
                        extrusionVectorList[i] = extrusionVectorList[i] + edgeProjNormal * angleExtDist;
                        extrusionVectorList[0] = extrusionVectorList[0] + edgeProjNormal * angleExtDist;
                    }
                    else
                    {
                        extrusionVectorList[i] = extrusionVectorList[i] + edgeProjNormal * angleExtDist;
                        extrusionVectorList[i + 1] = extrusionVectorList[i + 1] + edgeProjNormal * angleExtDist;
                    }
                }

                for (int i = 0; i < basePoints.Count; i++)
                {
                    basePoints[i] = basePoints[i] + basePointsOffsetRatio * extrusionVectorList[i];
                }

                for (int i = 0; i < basePoints.Count; i++)
                {
                    topPoints.Add(basePoints[i] + extrusionVectorList[i]);
                }
            }

            for (int i = 0; i < basePoints.Count; i++)
            {
                if (hiddenEdges != null && hiddenEdges.Contains(i))
                {
                    continue;
                }

                var nextIndex = i == basePoints.Count - 1 ? 0 : i + 1;

                var pointAInFloor = basePoints[nextIndex];
                var pointBInFloor = basePoints[i];
                var pointAInCeiling = topPoints[i];
                var pointBInCeiling = topPoints[nextIndex];

                // The two point orders wind the quad in opposite directions; flipPolygons picks
                // the reversed one for FromOutsideIn linings and for the closed intersection mesh.
                if (flipPolygons)
                {
                    liningPolygons.Add(new Polygon(new[] { pointAInFloor, pointBInCeiling, pointAInCeiling, pointBInFloor }));
                }
                else
                {
                    liningPolygons.Add(new Polygon(new[] { pointAInFloor, pointBInFloor, pointAInCeiling, pointBInCeiling }));
                }
            }

            return liningPolygons;
        }

        /// <summary>
        /// Same per-point extrusion vectors as GenerateLining, but only shifts basePoints in place
        /// by the ratio and builds no polygons.
        /// </summary>
        private static void GenerateIlluminationPoints(List<Vector3> basePoints, Vector3 extrusionVector, List<double> angles, double basePointsOffsetRatio)
        {
            if (angles == null)
            {
                for (int i = 0; i < basePoints.Count; i++)
                {
                    basePoints[i] = basePoints[i] + extrusionVector * basePointsOffsetRatio;
                }

                return;
            }

            var extrusionVectorList = new List<Vector3>(basePoints.Count);
            for (int i = 0; i < basePoints.Count; i++)
            {
                extrusionVectorList.Add(extrusionVector);
            }

            var normal = extrusionVector.Normalized;
            var tangentExtDist = extrusionVector.Norm;

            for (int i = 0; i < angles.Count; i++)
            {
                var angle = angles[i];
                if (angle == 0)
                {
                    continue;
                }

                var lineStart = basePoints[i];
                var lineEnd = i == angles.Count - 1 ? basePoints[0] : basePoints[i + 1];
                var lineVector = lineEnd - lineStart;
                var edgeProjNormal = lineVector.Normalized.CrossProduct(normal).Normalized;

                var addExtrusion = tangentExtDist * System.Math.Tan(angle);
                if (i == angles.Count - 1)
                {
                    extrusionVectorList[i] = extrusionVectorList[i] + edgeProjNormal * addExtrusion;
                    extrusionVectorList[0] = extrusionVectorList[0] + edgeProjNormal * addExtrusion;
                }
                else
                {
                    extrusionVectorList[i] = extrusionVectorList[i] + edgeProjNormal * addExtrusion;
                    extrusionVectorList[i + 1] = extrusionVectorList[i + 1] + edgeProjNormal * addExtrusion;
                }
            }

            for (int i = 0; i < basePoints.Count; i++)
            {
                basePoints[i] = basePoints[i] + basePointsOffsetRatio * extrusionVectorList[i];
            }
        }

        /// <summary>
        /// Appends the extruded base's outline points in local space. Rectangles give their
        /// transformed corners and polygons their points. Ellipses are sampled with a segment count
        /// taken from the mesher, and any other base is converted to polylines; the points of both
        /// are added in reverse order.
        /// </summary>
        private static void AddBasePoints(ExtrudedGeometryVector extrudedGeometry, ISurfaceMeshParameters<Vector3> meshParameters, List<Vector3> basePoints)
        {
            if (extrudedGeometry.Base is Rectangle)
            {
                basePoints.AddRange((extrudedGeometry.Base as Rectangle).TransformedCorners);
            }
            else if (extrudedGeometry.Base is Ellipse)
            {
                var segments = 0;
                var ellipse = extrudedGeometry.Base as Ellipse;

                var maxStep = BuildingDesign.Project.Helper.DefaultMeshStep;
                if (meshParameters.SurfaceMesher is UniformParametricSurfaceMesher<Vector3>)
                {
                    maxStep = (meshParameters.SurfaceMesher as UniformParametricSurfaceMesher<Vector3>).Step;
                }
                else if (meshParameters.SurfaceMesher is SimpleMesher)
                {
                    var simpleMesher = meshParameters.SurfaceMesher as SimpleMesher;
                    if (simpleMesher.MeshingMethod == MeshingMethod.NoSubdivision)
                    {
                        // A SimpleMesher without subdivision gives its MeshStep as a segment
                        // count, so a step of 24 yields 24 segments; in every other case the step
                        // is a length used to derive the count.
                        segments = (int)simpleMesher.MeshStep;
                    }
                    else
                    {
                        maxStep = simpleMesher.MeshStep;
                    }
                }

                if (segments == 0)
                {
                    segments = LorsaRa.Math.LinearAlgebra.Geometry.D2.SimpleMesher.ComputeEllipseSegmentsCount(ellipse.HalfSize.Width, ellipse.HalfSize.Height, 0, 2 * System.Math.PI, maxStep);
                }

                var mesh = new PolylineMesh(new List<Vector3>(), new List<IndexPolyline>());
                SimpleMesher.MeshEllipse(ellipse.HalfSize.Width, ellipse.HalfSize.Height, ellipse.Transformation.ToMatrixD3(), mesh,
                    new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position), segments);

                basePoints.EnsureCapacity(mesh.Points.Count);
                for (int i = mesh.Points.Count - 1; i >= 0; i--)
                {
                    basePoints.Add(mesh.Points[i]);
                }
            }
            else if (extrudedGeometry.Base is Polygon)
            {
                basePoints.AddRange((extrudedGeometry.Base as Polygon).Points);
            }
            else
            {
                // Locks on the mesh parameters while converting to polylines, so concurrent
                // callers do not convert with the same parameters at once.
                lock (meshParameters)
                {
                    var tmpCurve = (extrudedGeometry.Base as IMeshable<ISurfaceMeshParameters<Vector3>, Vector3>).ToPolylines(meshParameters);
                    basePoints.EnsureCapacity(tmpCurve.Points.Count);

                    for (int i = tmpCurve.Points.Count - 1; i >= 0; i--)
                    {
                        basePoints.Add(tmpCurve.Points[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Prepares per-edge angles and the lining direction for GenerateLining. A null inclination
        /// yields null angles and leaves the points and extrusion untouched, even for
        /// FromOutsideIn. Otherwise the angles are coerced, padded to one per base point and
        /// resolved where negative. With FromOutsideIn the outline moves to the far face by
        /// extrusionVector2, the extrusion is reversed and flipPolygons is set.
        /// </summary>
        public static void ApplyLiningDirection(LiningDirection liningDirection, LiningInclination liningInclination, List<Vector3> basePoints, MatrixD3 openingTransformation,
            ref Vector3 extrusionVector, Vector3 extrusionVector2, out List<double> angles, out bool flipPolygons)
        {
            flipPolygons = false;

            if (liningInclination == null)
            {
                angles = null;
                return;
            }

            angles = new List<double>(basePoints.Count);

            if (liningInclination != null && liningInclination.Angles != null)
            {
                foreach (var angle in liningInclination.Angles)
                {
                    angles.Add(LiningInclination.CoerceAngle(angle));
                }
            }

            // Padding: no angles give all zeros; one angle or several equal ones are repeated.
            // Unequal angles are padded with zeros; example: [0.1, 0.2] for four points becomes
            // [0.1, 0.2, 0, 0], while [0.1, 0.1] becomes four times 0.1.
            while (angles.Count < basePoints.Count)
            {
                switch (angles.Count)
                {
                    case 0:
                        angles.Add(0);
                        break;
                    case 1:
                        while (angles.Count < basePoints.Count)
                        {
                            angles.Add(angles[0]);
                        }
                        break;
                    default:
                        if (angles.AreEqual((double a, double b) => LorsaRa.Common.DoubleHelper.Equal(a, b, 1e-12)))
                        {
                            while (angles.Count < basePoints.Count)
                            {
                                angles.Add(angles[0]);
                            }
                        }
                        else
                        {
                            angles.Add(0);
                        }
                        break;
                }
            }

            var randomLogic = true;
            // Any negative angle sets randomLogic to false whenever the opening's Z axis has a
            // horizontal component. Entries equal to -2 then become π/2 plus the tilt of that axis
            // from its horizontal projection, and entries equal to -1 become minus that tilt, both
            // coerced again.
            if (angles.Any(a => a < 0))
            {
                var openingYVector = openingTransformation.TransformVector(Vector3.E3);
                var projectedOpeningVectorInTangentPlane = new Vector3(openingYVector.X1, 0, openingYVector.X3);
                if (!projectedOpeningVectorInTangentPlane.IsZero)
                {
                    projectedOpeningVectorInTangentPlane.Normalize();
                    randomLogic = false;
                    for (int i = 0; i < angles.Count; i++)
                    {
                        if (angles[i] == -2)
                        {
                            var angle = MathHelper.Angle(openingYVector, projectedOpeningVectorInTangentPlane);
                            angles[i] = LiningInclination.CoerceAngle(System.Math.PI / 2 + angle);
                        }
                        else if (angles[i] == -1)
                        {
                            var angle = MathHelper.Angle(openingYVector, projectedOpeningVectorInTangentPlane);
                            angles[i] = LiningInclination.CoerceAngle(-angle);
                        }
                    }
                }
            }

            if (liningDirection == LiningDirection.FromOutsideIn)
            {
                for (int i = 0; i < basePoints.Count; i++)
                {
                    // The outline moves the full original extrusion to the far face, because a
                    // FromOutsideIn lining starts there.
                    basePoints[i] = basePoints[i] + 1.0 * extrusionVector2;
                }
            }

            if (liningInclination != null && liningDirection == LiningDirection.FromOutsideIn)
            {
                // Angles are mirrored only when no negative entries were resolved from the
                // opening's tilt above.
                if (randomLogic)
                {
                    for (int i = 0; i < angles.Count; i++)
                    {
                        angles[i] = angles[i] * -1;
                    }
                }

                extrusionVector.Negate();
                flipPolygons = true;
            }
        }

        /// <summary>
        /// Rescales the extrusion for one lining part and returns the base-point offset ratio.
        /// Example: |v| = 0.3 and d = 0.1. FromInsideOut: InnerPart gives length 0.1 and ratio 0,
        /// and OuterPart gives length 0.2 and ratio 0.5, spanning 0.1 to 0.3. FromOutsideIn:
        /// InnerPart gives ratio (0.3-0.1)/0.1 = 2, so after the reversal the base at 0.3 moves 0.2
        /// back to 0.1 and the top reaches 0, while OuterPart gives ratio 0, spanning 0.3 to 0.1.
        /// Any other type leaves the vector unchanged.
        /// </summary>
        public static double ModifyExtrusionVector(OpeningLiningType type, LiningDirection liningDirection, ref Vector3 extrusionVector, double glassToParapetDistance)
        {
            var out_lininingVector = extrusionVector;
            double ratioB = 0;

            switch (type)
            {
                case OpeningLiningType.InnerPart:
                    {
                        extrusionVector.Normalize();
                        extrusionVector.Product(glassToParapetDistance);
                        break;
                    }

                case OpeningLiningType.OuterPart:
                    {
                        var m = extrusionVector.Norm;
                        extrusionVector.Normalize();
                        extrusionVector.Product(m - glassToParapetDistance);
                        ratioB = glassToParapetDistance / extrusionVector.Norm;
                        break;
                    }
            }

            if (liningDirection == LiningDirection.FromOutsideIn)
            {
                if (type == OpeningLiningType.InnerPart)
                {
                    ratioB = glassToParapetDistance / (out_lininingVector.Norm - glassToParapetDistance);
                    ratioB = 1 / ratioB;
                }
                else
                {
                    ratioB = 0.0;
                }
            }

            return ratioB;
        }

        /// <summary>
        /// Casts a ray from just beyond point and sorts the hits into entries (normal against the
        /// ray) and exits. The nearest entry distance is kept in inFacingIntersectionDistance. An
        /// exit is accepted only when it lies before that entry and, if a centre distance is given,
        /// within 50% of it. Accepted exits are rounded and the largest is kept in liningThickness.
        /// </summary>
        private static void GetIntersectionDistance(IIntersectable<Vector3> intersectable, Vector3 point, Vector3 normalizedDirection, List<PointIntersection<Vector3>> buffer,
            List<Vector3> inFacingIntersections, List<Vector3> outFacingIntersections, double midleIntersectionDistance, ref double inFacingIntersectionDistance, ref double liningThickness,
            double tolerance)
        {
            var cornerPoint = point + normalizedDirection * 2 * tolerance;

            buffer.Clear();
            intersectable.IntersectionPoints(buffer, cornerPoint, normalizedDirection, LineTypes.Ray, tolerance);
            if (buffer.Count == 0)
            {
                return;
            }

            inFacingIntersections.Clear();
            outFacingIntersections.Clear();

            foreach (var intersection in buffer)
            {
                var normal = intersection.Normal;
                if (normal.DotProduct(normalizedDirection) < 0)
                {
                    inFacingIntersections.Add(intersection.Point);
                }
                else
                {
                    outFacingIntersections.Add(intersection.Point);
                }
            }

            if (inFacingIntersections.Count > 0)
            {
                var closestIndex = MathHelper.IndexOfClosest(inFacingIntersections, cornerPoint);
                var inFacingIntersection = inFacingIntersections[closestIndex];
                var currentInFacingIntersectionDistance = inFacingIntersection.Distance(cornerPoint);
                if (inFacingIntersectionDistance <= 0 || currentInFacingIntersectionDistance < inFacingIntersectionDistance)
                {
                    inFacingIntersectionDistance = currentInFacingIntersectionDistance;
                }
            }

            if (outFacingIntersections.Count > 0)
            {
                foreach (var outFacingIntersection in outFacingIntersections)
                {
                    double currentOutFacingIntersectionDistance = outFacingIntersection.Distance(cornerPoint);

                    if (midleIntersectionDistance > 0)
                    {
                        if (!LorsaRa.Common.DoubleHelper.Equal(currentOutFacingIntersectionDistance, midleIntersectionDistance, midleIntersectionDistance * 0.5))
                        {
                            continue;
                        }
                    }

                    if (inFacingIntersectionDistance >= 0 && currentOutFacingIntersectionDistance >= inFacingIntersectionDistance)
                    {
                        continue;
                    }

                    currentOutFacingIntersectionDistance += 2 * tolerance;
                    // Truncates to tenths of a millimetre and then rounds up to whole millimetres;
                    // example: 0.24563 plus 2e-6 gives 2456.32, floored to 2456, 245.6, ceiled to
                    // 246, so 0.246.
                    currentOutFacingIntersectionDistance = System.Math.Ceiling(System.Math.Floor(currentOutFacingIntersectionDistance * 10000) / 10.0) / 1000;

                    if (liningThickness < 0)
                    {
                        liningThickness = currentOutFacingIntersectionDistance;
                    }
                    else if (currentOutFacingIntersectionDistance > liningThickness)
                    {
                        liningThickness = currentOutFacingIntersectionDistance;
                    }
                }
            }
        }

        /// <summary>
        /// Lists the visible levels with a bounding box, highest top first, and moves the current
        /// level to the front when it is among them.
        /// </summary>
        private static List<ISceneNode<Vector3>> GetLevelsForOpeningFromCad(ProjectViewModel projectViewModel)
        {
            var levels = Project.Helper.Scene(projectViewModel.Model).FindSemanticPath("Level", true);
            levels.Remove(level => level.GlobalBoundingBox == null || !level.IsVisibleInStructure);
            levels.Sort((a, b) => b.GlobalBoundingBox.MaxCorner.X2.CompareTo(a.GlobalBoundingBox.MaxCorner.X2));

            if (projectViewModel.CurrentLevel != null && levels.Remove(projectViewModel.CurrentLevel))
            {
                levels.Insert(0, projectViewModel.CurrentLevel);
            }

            return levels;
        }

        /// <summary>
        /// Appends a quad strip between the ring [from, to) and the same ring shifted by offset,
        /// wrapping the last point back to from. Example: with from 0, to 4 and offset 4, n = 3
        /// yields (3, 7, 4, 0), or (3, 0, 4, 7) when reversed. Edges whose thickness[n % 4] is zero
        /// within 1e-6 are skipped.
        /// </summary>
        private static void GeneratePolygons(List<IndexPolygon> polygons, int from, int to, int offset, bool reversed, double[] thickness)
        {
            for (int n = from; n < to; n++)
            {
                var nextIndex = n + 1;
                if (nextIndex == to)
                {
                    nextIndex = from;
                }

                if (reversed)
                {
                    if (!LorsaRa.Common.DoubleHelper.Equal0(thickness[n % 4], 1e-6))
                    {
                        polygons.Add(new IndexPolygon(n, nextIndex, nextIndex + offset, n + offset));
                    }
                }
                else
                {
                    if (!LorsaRa.Common.DoubleHelper.Equal0(thickness[n % 4], 1e-6))
                    {
                        polygons.Add(new IndexPolygon(n, n + offset, nextIndex + offset, nextIndex));
                    }
                }
            }
        }

        #endregion
    }
}
