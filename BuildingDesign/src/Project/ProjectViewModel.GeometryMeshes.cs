/*
 * Regenerates the derived meshes of a building model's scene nodes: walls get a mesh with opening
 * holes cut into it, openings get glass, frame and lining meshes stored as node properties, and
 * openings (or their factory parents) get a rounded glass-to-frame area ratio. The mesh routines
 * run in parallel over node lists and write results back through each node's DP property store,
 * clearing a property when nothing was produced. The remaining static helpers serve the project
 * view model: camera and working-plane transforms, selection pruning, paste naming, tooltip reset,
 * dimension batches and a one-shot rendering hook that refreshes illumination values.
 */
namespace BuildingDesign.Project
{
    using LorsaRa.Common;
    using LorsaRa.Common.Collections;
    using LorsaRa.Common.Colors;
    using LorsaRa.Common.Events;
    using LorsaRa.Common.IO;
    using LorsaRa.Common.MVVM;
    using LorsaRa.Lighting;
    using LorsaRa.Lighting.Materials;
    using LorsaRa.Math;
    using LorsaRa.Math.LinearAlgebra;
    using LorsaRa.Math.LinearAlgebra.Geometry;
    using LorsaRa.Math.LinearAlgebra.Geometry.D3;
    using LorsaRa.Modelling.Dimensions;
    using LorsaRa.Modelling.IO;
    using LorsaRa.Modelling.IO.WWCAD;
    using LorsaRa.Modelling.Materials;
    using LorsaRa.Modelling.Scene;
    using LorsaRa.Modelling.Scene.Animations;
    using LorsaRa.Modelling.Scene.Materials;
    using LorsaRa.Modelling.Scene.Nodes;
    using LorsaRa.Modelling.Scene.Nodes.D2;
    using LorsaRa.Modelling.Scene.Nodes.D3;
    using LorsaRa.Modelling.Scene.Nodes.Factories;
    using LorsaRa.Modelling.Scene.Viewers;
    using LorsaRa.Modelling.WorkingPlane;
    using LorsaRa.Modelling.WorkingPlane.D3;
    using BuildingDesign.Computations;
    using BuildingDesign.Opening;
    using static BuildingDesign.Opening.OpeningDimension;
    using BuildingDesign.Services;
    using BuildingDesign.Views;
    using Microsoft.Win32;
    using Microsoft.Xaml.Behaviors;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media;
    using WW;
    using WW.Cad.Drawing;
    using WW.Cad.IO;
    using WW.Cad.Model;
    using WW.Cad.Model.Entities;
    using WW.Cad.Model.Tables;
    using WW.Math;

    public partial class ProjectViewModel : SimpleViewModelBase<Project>, System.Windows.IWeakEventListener
    {
        /// <summary>
        /// Each geometry node in wallNodes gets a mesh with every real and fake opening cut out,
        /// stored in GeometryMeshProperty; nodes of other kinds are skipped by OfType.
        /// </summary>
        private static void GenerateWallGeometryMeshes(System.Collections.Generic.HashSet<LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>> wallNodes, System.Collections.Generic.List<LorsaRa.Modelling.Scene.Nodes.D3.IGeometryNode> openings, System.Collections.Generic.List<LorsaRa.Modelling.Scene.Nodes.D3.IGeometryNode> fakeOpenings)
        {
            // With no real openings the property is cleared on every wall, even when fakeOpenings
            // is not empty, so fake openings alone never produce a cut mesh.
            if (openings.Count == 0)
            {
                foreach (var wall in wallNodes.OfType<LorsaRa.Modelling.Scene.Nodes.D3.IGeometryNode>())
                {
                    wall.DP.ClearValueFast(BuildingDesign.Opening.Helper.GeometryMeshProperty);
                }
            }
            else
            {
                // Walls are processed concurrently, and each iteration writes only to its own
                // wall's properties.
                System.Threading.Tasks.Parallel.ForEach(wallNodes.OfType<LorsaRa.Modelling.Scene.Nodes.D3.IGeometryNode>(), (wall) =>
                {
                    // The cast gives null when the material's mesh parameters are not surface
                    // parameters; the same value is passed for both parameter arguments of
                    // CutOpeningHoles.
                    var wallSurfaceMeshParameters = LorsaRa.Modelling.Scene.Materials.Helper.MeshParameters((wall as LorsaRa.Modelling.Scene.Nodes.IGeometryNode<LorsaRa.Math.LinearAlgebra.Vector3>).Material) as LorsaRa.Math.LinearAlgebra.Geometry.ISurfaceMeshParameters<LorsaRa.Math.LinearAlgebra.Vector3>;
                    var mesh = BuildingDesign.Opening.Helper.CutOpeningHoles(wall, System.Linq.Enumerable.Concat(openings, fakeOpenings), wallSurfaceMeshParameters, wallSurfaceMeshParameters);
                    // A null mesh clears the property, so no earlier cut mesh remains on the wall.
                    if (mesh != null)
                    {
                        wall.DP.SetValueFast(BuildingDesign.Opening.Helper.GeometryMeshProperty, mesh);
                    }
                    else
                    {
                        wall.DP.ClearValueFast(BuildingDesign.Opening.Helper.GeometryMeshProperty);
                    }
                });
            }
        }

        /// <summary>
        /// Glass and frame meshes are built for all openings in parallel first, and only then does
        /// a sequential pass compute reduction factors, because ComputeConstructionReductionFactor
        /// reads the glass and frame properties that the first pass writes.
        /// </summary>
        private static void GenerateOpeningGlassAndFrameGeometries(System.Collections.Generic.List<LorsaRa.Modelling.Scene.Nodes.D3.IGeometryNode> openings)
        {
            // The thread-local state is a reusable base-point list, created once per worker,
            // cleared before and after each opening and returned for the next iteration; the final
            // per-worker action does nothing.
            _ = System.Threading.Tasks.Parallel.For(0, openings.Count, () => new System.Collections.Generic.List<LorsaRa.Math.LinearAlgebra.Vector3>(), (i, s, basePoints) =>
            {
                var opening = openings[i];
                var surfaceMeshParameters = LorsaRa.Modelling.Scene.Materials.Helper.MeshParameters((opening as LorsaRa.Modelling.Scene.Nodes.IGeometryNode<LorsaRa.Math.LinearAlgebra.Vector3>).Material) as LorsaRa.Math.LinearAlgebra.Geometry.ISurfaceMeshParameters<LorsaRa.Math.LinearAlgebra.Vector3>;
                _ = opening.DP.Value<LiningInclination>(BuildingDesign.Opening.Helper.LiningAnglesConfigurationProperty);
                _ = opening.DP.Value<LiningDirection>(BuildingDesign.Opening.Helper.LiningDirectionProperty);
                basePoints.Clear();
                // The frame material is ensured before meshing, so a node with a frame but no
                // frame material gets the default one.
                EnsureFrameMaterial(opening);
                BuildingDesign.Opening.Helper.MeshOpeningGlassAndFrameGeometry(opening, surfaceMeshParameters, openings, basePoints, out var glassMesh, out var frameMesh);
                // Glass and frame are handled independently: a null mesh clears its property and a
                // non-null one replaces it.
                if (glassMesh == null)
                {
                    opening.DP.ClearValueFast(BuildingDesign.Opening.Helper.OpeningGlassMeshProperty);
                }
                else
                {
                    opening.DP.SetValueFast(BuildingDesign.Opening.Helper.OpeningGlassMeshProperty, glassMesh);
                }
                if (frameMesh == null)
                {
                    opening.DP.ClearValueFast(BuildingDesign.Opening.Helper.OpeningFrameMeshProperty);
                }
                else
                {
                    opening.DP.SetValueFast(BuildingDesign.Opening.Helper.OpeningFrameMeshProperty, frameMesh);
                }

                basePoints.Clear();
                return basePoints;
            }, (bp) =>
            {
            });

            // Runs sequentially, after Parallel.For has returned and every opening's meshes are in
            // place.
            foreach (var opening in openings)
            {
                ISceneNode<Vector3> node = opening;
                // For a generated opening, the factor is stored on its nearest non-generated
                // ancestor when that ancestor is a SceneNodeFactory; otherwise it stays on the
                // opening. It is still computed from the opening's own meshes.
                if (node.IsGenerated())
                {
                    if ((node.FindParent(n => !(n as ISceneNode<Vector3>).IsGenerated())
                        as ISceneNode<Vector3>) is SceneNodeFactory<Vector3> factoryParent)
                    {
                        node = factoryParent;
                    }
                }
                var value = ComputeConstructionReductionFactor(opening);
                // Zero means no factor could be computed, and then nothing is written, so any
                // previous value on the node is kept.
                if (value != 0)
                {
                    node.DP.SetValueFast(BuildingDesign.Opening.Helper.ConstructionReductionFactorProperty, value);
                }
            }
        }

        /// <summary>
        /// Returns glass area divided by glass area plus upward-facing frame area, rounded to two
        /// decimals, or 0 when the node is null, either mesh is missing, or either mesh has zero
        /// total area.
        /// </summary>
        private static double ComputeConstructionReductionFactor(ISceneNode<Vector3> opening)
        {
            if (opening == null)
            {
                return 0;
            }

            var glassMesh = opening.DP.Value<PolygonMesh>(BuildingDesign.Opening.Helper.OpeningGlassMeshProperty);
            var frameMesh = opening.DP.Value<PolygonMesh>(BuildingDesign.Opening.Helper.OpeningFrameMeshProperty);
            if (glassMesh == null || frameMesh == null)
            {
                return 0;
            }

            var glassArea = glassMesh.Area;
            var frameArea = frameMesh.Area;
            if (glassArea == 0 || frameArea == 0)
            {
                return 0;
            }

            // The full frame area serves only the zero check above; it is then rebuilt from the
            // child polygons whose plane normal has a dot product with E3 above 0.9, which for
            // unit normals means facing within about 25.8 degrees of +E3.
            frameArea = 0;
            for (var i = 0; i < frameMesh.ChildrenIndexes.Count; i++)
            {
                var polygon = frameMesh.CreateGeometry(i);
                if (polygon.PlaneNormal.DotProduct(Vector3.E3) > 0.9)
                {
                    frameArea += polygon.Area;
                }
            }

            // Example: glass 1.2 and facing frame polygons 0.3 give 1.2 / 1.5 = 0.8. If no frame
            // polygon faces E3, frameArea stays 0 and the factor is 1.
            var factor = glassArea / (glassArea + frameArea);
            return System.Math.Round(factor, 2);
        }

        /// <summary>
        /// This method sets default opening frame surface material to the opening frame mesh.
        /// </summary>
        /// <param name="opening">The opening node.</param>
        private static void EnsureFrameMaterial(ISceneNode<Vector3> opening)
        {
            // Only a node that has a frame but no frame material is changed; an existing frame
            // material is never overwritten.
            if (!opening.DP.Contains(BuildingDesign.Opening.Helper.OpeningFrameMaterialProperty)
                && opening.DP.Contains(BuildingDesign.Opening.Helper.OpeningFrameProperty))
            {
                opening.DP.SetValueFast(BuildingDesign.Opening.Helper.OpeningFrameMaterialProperty, Helper.CreateOpeningFrameIlluminationMaterial());
            }
        }

        /// <summary>
        /// Walks up from child until Helper.CanInsert accepts nodeSemantic under the node's
        /// semantic. Returns child itself when it already qualifies, and null when no ancestor does
        /// or child is null.
        /// </summary>
        private static ISceneNode<Vector3> FindSuitableParent(ISceneNode<Vector3> child, string nodeSemantic)
        {
            while (child != null && !Helper.CanInsert(Helper.Semantic(child), nodeSemantic))
            {
                child = child.Parent;
            }

            return child;
        }

        /// <summary>
        /// Lining meshes for the given lining type are built per opening in parallel with the same
        /// per-worker base-point list. Unlike glass and frame, the result is set without a clear
        /// branch for a null value.
        /// </summary>
        private static void GenerateOpeningLiningGeometries(System.Collections.Generic.List<LorsaRa.Modelling.Scene.Nodes.D3.IGeometryNode> openings, BuildingDesign.Opening.OpeningLiningType type)
        {
            _ = System.Threading.Tasks.Parallel.For(0, openings.Count, () => new System.Collections.Generic.List<LorsaRa.Math.LinearAlgebra.Vector3>(), (i, s, basePoints) =>
            {
                var opening = openings[i];
                var surfaceMeshParameters = LorsaRa.Modelling.Scene.Materials.Helper.MeshParameters((opening as LorsaRa.Modelling.Scene.Nodes.IGeometryNode<LorsaRa.Math.LinearAlgebra.Vector3>).Material) as LorsaRa.Math.LinearAlgebra.Geometry.ISurfaceMeshParameters<LorsaRa.Math.LinearAlgebra.Vector3>;
                _ = opening.DP.Value<LiningInclination>(BuildingDesign.Opening.Helper.LiningAnglesConfigurationProperty);
                _ = opening.DP.Value<LiningDirection>(BuildingDesign.Opening.Helper.LiningDirectionProperty);
                basePoints.Clear();
                var value = BuildingDesign.Opening.Helper.MeshLiningGeometry(opening, type, surfaceMeshParameters, openings, basePoints);
                opening.DP.SetValueFast(BuildingDesign.Opening.Helper.GeometryMeshProperty, value);
                basePoints.Clear();
                return basePoints;
            }, (bp) =>
            {
            });
        }

        /// <summary>
        /// Combines the given transformation with a rotation taking the camera look direction onto
        /// -E2 and, when a bounding box is given, a translation derived from it. A null camera
        /// returns the transformation unchanged.
        /// </summary>
        private static LorsaRa.Math.LinearAlgebra.ITransformation<LorsaRa.Math.LinearAlgebra.Vector3, double> AppendCameraTransformation(LorsaRa.Math.LinearAlgebra.ITransformation<LorsaRa.Math.LinearAlgebra.Vector3, double> transformation, LorsaRa.Modelling.Scene.Nodes.D3.OrthographicCameraNode camera, LorsaRa.Math.LinearAlgebra.Geometry.IBoundingBox<LorsaRa.Math.LinearAlgebra.Vector3> bounding)
        {
            if (camera == null)
            {
                return transformation;
            }

            // View-up starts as E2 and is carried through the transformation, so the dot product
            // below compares the look direction with the transformed up axis.
            var viewUp = Vector3.E2;
            if (transformation != null)
            {
                transformation.TransformVector(ref viewUp);
            }

            var lookDirection = camera.LookDirection;
            var lookDirectionAbs = lookDirection;
            // The component-wise absolute look direction is used later to keep only the box
            // centre's coordinates along the look axis.
            lookDirectionAbs.Abs();

            var cameraTrannsformation = MatrixD3.Identity;

            // A look direction opposite to view-up (dot product of -1) keeps the identity matrix.
            // A look direction equal to view-up needs a fixed half-turn about E2, because the
            // rotation from a vector onto itself gives no axis. Any other direction is rotated
            // onto the negative E2 axis.
            var directionsDP = lookDirection.DotProduct(viewUp);
            if (!DoubleHelper.Equal(directionsDP, -1))
            {
                if (DoubleHelper.Equal(directionsDP, 1))
                {
                    cameraTrannsformation = MatrixD3.Rotation(Vector3.E2, Vector3.E2Negated, Vector3.Zero);
                }
                else
                {
                    cameraTrannsformation = MatrixD3.Rotation(lookDirection, Vector3.E2Negated, Vector3.Zero);
                }
            }

            if (bounding != null)
            {
                if (transformation != null)
                {
                    // The box is cloned through the inverse transformation so the translation is
                    // computed in the frame before that transformation.
                    bounding = LorsaRa.Math.LinearAlgebra.Geometry.Helper.TransformClone(bounding, transformation.Inverse);
                }

                // Translation = centre times |look| plus half-size times look, component-wise.
                // Example: look (0,0,-1), centre (2,3,5), half-size (1,1,4) give (0,0,5) +
                // (0,0,-4) = (0,0,1).
                var position = bounding.Position;
                var size = bounding.HalfSize;
                position.Product(lookDirectionAbs);
                size.Product(lookDirection);
                size.Plus(position);
                transformation = LorsaRa.Math.LinearAlgebra.Helper.AppendIfNotNull(transformation, MatrixD3.Translation(size));
            }

            return LorsaRa.Math.LinearAlgebra.Helper.AppendIfNotNull(cameraTrannsformation, transformation);
        }

        /// <summary>
        /// Builds a front-face surface material coloured from the application's general object
        /// material, with 0.6 * 0.45 = 0.27 as the brush's second argument, default mesh parameters
        /// and a dashed curve material in the selecting colour.
        /// </summary>
        private static LorsaRa.Modelling.Scene.Materials.IMaterial<LorsaRa.Math.LinearAlgebra.Vector3> CreateMaterialForNodeFactory()
        {
            var illuminationMaterial = LorsaRa.Common.ApplicationSettings.Instance.GetValue<LorsaRa.Lighting.Materials.IlluminationMaterial>(BuildingDesign.Helper.GeneralObjectMaterialProperty);

            var curveMaterial = Helper.CreateCurveMaterialFromApplicationSettings(DefaultMaterials.SelectingColor, 2.0, true, LorsaRa.Modelling.Materials.CurveDashStyles.Dash);

            return new LorsaRa.Modelling.Scene.Materials.SurfaceMaterial<LorsaRa.Math.LinearAlgebra.Vector3>(
                LorsaRa.Modelling.Materials.SurfaceModes.Front,
                new LorsaRa.Modelling.Materials.ColorBrush(illuminationMaterial.Color, 0.6 * 0.45),
                Helper.DefaultMeshParameters,
                curveMaterial);
        }

        /// <summary>
        /// Builds a line working plane through the opening's bottom or top edge, running along the
        /// parent's X1 axis, for moving the opening vertically. The parent's geometry must provide
        /// a bounding box region.
        /// </summary>
        private static LorsaRa.Modelling.Scene.Nodes.D3.WorkingPlane PrepareWorkingPlaneForOpeningTranslation(ISceneNode<Vector3> opening, bool bottom)
        {
            var parent = opening.Parent as LorsaRa.Modelling.Scene.Nodes.D3.IGeometryNode;

            var position = Vector3.Zero;
            var direction = Vector3.E1;

            var globalOpeningBox = (opening as IHaveBoundingRegion<Vector3>).BoundingBox;
            var parentBox = (parent.Geometry as IHaveBoundingRegion<Vector3>).BoundingBox;
            if (parentBox != null)
            {
                // The direction's length is the parent's full X1 extent, twice the half-size.
                direction.X1 = parentBox.HalfSize.X1 * 2.0;
                // Without an opening box, the line height falls back to the opening's own X2
                // offset; with a box, the min or max corner overrides it.
                position.X2 = opening.Transformation.ToMatrixD3().Offset.X2;
            }

            if (globalOpeningBox != null)
            {
                if (bottom)
                {
                    position.X2 = globalOpeningBox.MinCorner.X2;
                }
                else
                {
                    position.X2 = globalOpeningBox.MaxCorner.X2;
                }
            }

            // Position and direction are mapped into world space through the parent's global
            // transformation, skipped when that transformation is null.
            parent.GlobalTransformation?.TransformLine(ref position, ref direction);

            var workingPlane = new LorsaRa.Modelling.Scene.Nodes.D3.WorkingPlane(new LorsaRa.Modelling.WorkingPlane.D3.Line(position,
                  direction, LorsaRa.Math.LinearAlgebra.Geometry.LineTypes.Line))
            {
                Material = Helper.CreateHighlightedCurveMaterial(),
            };
            return workingPlane;
        }

        /// <summary>
        /// Only when the node has no tmp-to-world transformation yet: the factory parent's global
        /// transformation is stored in TmpTransformationProperty and then applied to the node.
        /// </summary>
        private static void SetTmpTransformation(ISceneNode<Vector3> surfaceNode, ISceneNode<Vector3> gridNodeOnSurfaceFactory)
        {
            if (surfaceNode.TmpToWorldTransformation() == null)
            {
                surfaceNode.DP.SetValueFast(BuildingDesign.Helper.TmpTransformationProperty,
                    gridNodeOnSurfaceFactory.Parent?.GlobalTransformation);
                surfaceNode.Transform(gridNodeOnSurfaceFactory.Parent?.GlobalTransformation);
            }
        }

        /// <summary>
        /// Removes selected items that are scene nodes whose root is not the given scene; items
        /// that are not scene nodes are kept.
        /// </summary>
        private static void RemoveInvalidSelectedNodes(Project project, ISceneNode<Vector3> scene)
        {
            _ = project.SelectedItems.Remove(i =>
            {
                var node = i as ISceneNode<Vector3>;
                if (TypeHelper.IsNull(node))
                {
                    return false;
                }

                var nodeScene = node.Root();
                return nodeScene != scene;
            });
        }

        /// <summary>
        /// The match is exact and case-sensitive; any other semantic returns false.
        /// </summary>
        private static bool AffectsGeometryMesh(string semantic)
        {
            return semantic is "Level" or "Apartment" or "Room" or "Opening" or "Floor" or "Wall" or "Ceiling";
        }

        /// <summary>
        /// Text nodes are always queued for view recreation; an EvaluatedPoint queues its parent,
        /// and only when both the parent and the viewer exist; an EvaluatedPointsGroup queues
        /// itself; all other semantics do nothing.
        /// </summary>
        private static void OnNodeSelectionChanged(ISceneViewer<Vector3> sceneViewer, ISceneNode<Vector3> sceneNode)
        {
            if (sceneNode is TextNode<Vector3>)
            {
                sceneViewer?.EnqueViewRecreation(sceneNode);
            }
            else
            {
                var semantic = sceneNode.Semantic();
                switch (semantic)
                {
                    case "EvaluatedPoint" when sceneNode.Parent != null && sceneViewer != null:
                        sceneViewer.EnqueViewRecreation(sceneNode.Parent);
                        break;
                    case "EvaluatedPointsGroup":
                        sceneViewer?.EnqueViewRecreation(sceneNode);
                        break;
                }
            }
        }

        /// <summary>
        /// Closes the tooltip and drops its content and template selector so the next display
        /// starts empty.
        /// </summary>
        private static void ClearTooltip(System.Windows.Controls.ToolTip toolTip)
        {
            toolTip.IsOpen = false;
            toolTip.ContentTemplateSelector = null;
            toolTip.Content = null;
        }

        /// <summary>
        /// True only when the event names a single property from the four listed.
        /// </summary>
        private static bool RegeneratePropertiesControl(System.EventArgs e)
        {
            var name = e.SinglePropertyName();
            return name is "IsEnabledInStructure" or "OpeningFrame" or "GlassType" or "LiningAnglesConfiguration";
        }

        /// <summary>
        /// Nodes with a position property get the target's next position for their semantic in that
        /// semantic's format; otherwise a non-empty name is replaced by a copy name, and an empty
        /// name is left as is.
        /// </summary>
        private static void SetPastedNodeNameOrPosition(CopyPasteData data)
        {
            if (data.PastedNode.DP.Contains(Helper.PositionProperty))
            {
                var nodeSemantic = Helper.Semantic(data.PastedNode);
                var format = Helper.GetPositionFormat(nodeSemantic);
                data.PastedNode.DP.SetValueFast(Helper.PositionProperty,
                    data.TargetNode.GetNextPosition(nodeSemantic, format));
            }
            else
            {
                if (!string.IsNullOrEmpty(data.PastedNode.Name))
                {
                    // The base name and index are taken from the pasted name, the index is
                    // adjusted against the target's children and the copied node, and
                    // CreateCopyName joins them.
                    var idx = GetPasteIndex(data.PastedNode.Name, out var name);
                    idx = GetPasteIndexFromSiblings(data.CopiedNode, data.TargetNode.Children, idx, name);
                    data.PastedNode.Name = CreateCopyName(name, idx);
                }
            }
        }

        /// <summary>
        /// The ModifyDxfColors setting selects the project's ColorFactory over DefaultColorFactory.
        /// </summary>
        private static IColorFactory CreateColorFactory() => ApplicationSettings.Instance.GetValue<bool>(BuildingDesign.Helper.ModifyDxfColorsProperty) ? new BuildingDesign.Services.ColorFactory() : new DefaultColorFactory();

        /// <summary>
        /// Unsubscribes itself first, so the illumination update and flag reset happen on the first
        /// rendering only.
        /// </summary>
        private void OnBeforeRendering(object sender, System.EventArgs e)
        {
            (sender as IRenderWindowHost).BeforeRendering -= OnBeforeRendering;
            LightCalculator.UpdateViewModeIlluminationValues(false);
            this.WillUpdateMinMaxIllumination = false;
        }

        /// <summary>
        /// Each OpeningDimensionData becomes an OpeningDimension carrying its BottomValue, and any
        /// other data becomes a Dimension2. All dimensions share one colour, with arrow ends,
        /// visibility and intersection tests switched off and no initial distance computation.
        /// </summary>
        public static DimensionDataBatch<Vector3> CreateDimension2Batch(IDimensionData<Vector3>[] dimensions)
        {
            var dimensionsColor = new ColorSRGB(0, 0, 102);
            return new DimensionDataBatch<Vector3>((tm, d) => d is OpeningDimensionData cd ? (new OpeningDimension(tm) { BottomValue = cd.BottomValue }) : new Dimension2(tm))
            {
                TextMaterial = Helper.CreateDimension2TextMaterial(dimensionsColor),
                Material = Helper.CreateDimensionsMaterial(dimensionsColor),
                TestVisibility = false,
                DimensionEnd = DimensionEnd.Arrow,
                DimensionsData = dimensions,
                MaxSteps = 30,
                MinimalDistance = 0.006,
                Step = 0.002,
                TestSceneIntersections = false,
                TestDimensionIntersections = false,
                ComputeInitialDimensionDistance = false,
            };
        }
    }
}
