/*
 * Collects shared helpers for the building design application. CreateDefaultKeyboardShortCuts
 * gathers shortcut entries from every enabled plugin through a temporary ProjectViewModel, adds
 * fixed file, edit, camera, object, rendering and results entries, and orders them with
 * SortKeyBoardShortcuts. The other members are independent of each other: they register a
 * decimal-places property, build node display names and opaque materials, deduplicate DXF geometry
 * and materials, move nodes by a level's CAD drawing offset, and split large polygon meshes into
 * BVH-based parts that AddNodeParts enumerates. The static entry points keep no state of their own
 * between calls.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.CAD;
using BuildingDesign.Computations;
using BuildingDesign.Plugin;
using BuildingDesign.Project;
using BuildingDesign.Project.ViewMode;
using BuildingDesign.Properties;
using BuildingDesign.Viewers.D3D9;
using Bugsnag;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BuildingDesign
{
    public static partial class Helper
    {
        /// <summary>
        /// Builds the default shortcut list in three stages: plugin computations and commands, then
        /// the fixed built-in commands, then one ToList copy sorted by SortKeyBoardShortcuts. The
        /// ProjectViewModel gets its drawing and import services from the application service
        /// provider and null for its other four arguments; here it only serves to look up command
        /// names and texts and to let plugins fill their ribbon commands.
        /// </summary>
        public static List<KeyboardShortCutItem> CreateDefaultKeyboardShortCuts()
        {
            // Entries go into a HashSet, so an entry that KeyboardShortCutItem's equality treats
            // as equal to an earlier one is kept only once.
            HashSet<KeyboardShortCutItem> shortcutsHashSet = new HashSet<KeyboardShortCutItem>();
            //----------------------Plugin and CoreCommands ----------------------
            var projectViewModel = new ProjectViewModel(
                Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<LorsaRa.Modelling.IO.ICADDrawingService>(AppInitialization<BuildingDesignInitialization>.Instance.ServiceProvider),
                Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<BuildingDesign.Services.IModelImportService>(AppInitialization<BuildingDesignInitialization>.Instance.ServiceProvider),
                null, null, null, null);
            //-------------- Plugin commands ---------
            var pluginCommands = new Dictionary<string, List<ToolBarCommands>>();
            // Each enabled plugin contributes up to three kinds of entries: its computation
            // methods, its ribbon commands (collected into pluginCommands and read after this
            // loop) and its core commands.
            foreach (var plugin in AppInitialization<BuildingDesignInitialization>.Instance.PluginHost.EnabledPlugins)
            {
                // Computation entries use the computation id and name, sit in the
                // Resources.Computation group and have no default key gesture.
                foreach (var computation in plugin.ComputationMethods)
                    shortcutsHashSet.Add(new KeyboardShortCutItem(computation.Id, computation.Name, Resources.Computation));
                //by ribbon commands
                plugin.FillPluginCommands(pluginCommands, projectViewModel);
                // By CoreCommands
                foreach (var menu in plugin.CoreCommands)
                {
                    // The menu key becomes the entry's group name, and SortKeyBoardShortcuts later
                    // turns that name back into a sort index.
                    var localName = MenuGroup.GetName(menu.Key);
                    foreach (var indexedStructures in menu.Value)
                    {
                        // Groups that list no command names add nothing.
                        if (indexedStructures.CommandsNames == null || indexedStructures.CommandsNames.Length == 0)
                            continue;
                        foreach (var commandName in indexedStructures.CommandsNames)
                        {
                            // A name that matches none of the view model's commands yields null
                            // and is skipped without error.
                            var command = projectViewModel.Commands.FirstOrDefault(commandName);
                            if (command != null)
                            {
                                shortcutsHashSet.Add(new KeyboardShortCutItem(command.Name, command.Text, localName));
                            }
                        }
                    }
                }
            }

            // Ribbon commands from all plugins are merged here after every plugin has filled the
            // dictionary; unlike the core commands, each item's Command is used with no null
            // check.
            foreach (var menu in pluginCommands)
            {
                var localName = MenuGroup.GetName(menu.Key);
                foreach (var indexedCommands in menu.Value)
                {
                    foreach (var item in indexedCommands.Commands)
                    {
                        var command = item.Command;
                        shortcutsHashSet.Add(new KeyboardShortCutItem(command.Name, command.Text, localName));
                    }
                }
            }

            //----------------------File commands -------------
            projectViewModel.Clear();
            // File entries use the four-argument constructor, whose last argument is the default
            // gesture; entries built with three arguments have no default gesture.
            string localFileName = MenuGroup.GetName(MenuGroup.FileGroupId);
            shortcutsHashSet.Add(new KeyboardShortCutItem("Open", LorsaRa.Common.Properties.Resources.UIDocuments_OpenCommand, localFileName, "Ctrl+O"));
            shortcutsHashSet.Add(new KeyboardShortCutItem("New", LorsaRa.Common.Properties.Resources.UIDocuments_NewCommand, localFileName, "Ctrl+N"));
            shortcutsHashSet.Add(new KeyboardShortCutItem("Save", LorsaRa.Common.Properties.Resources.UIDocuments_SaveCommand, localFileName, "Ctrl+S"));
            shortcutsHashSet.Add(new KeyboardShortCutItem("SaveAs", LorsaRa.Common.Properties.Resources.UIDocuments_SaveAsCommand, localFileName, "Ctrl+Shift+S"));
            shortcutsHashSet.Add(new KeyboardShortCutItem("Close", LorsaRa.Common.Properties.Resources.Close, localFileName, "Ctrl+W"));
            shortcutsHashSet.Add(new KeyboardShortCutItem("Print", LorsaRa.UI.WPF.Properties.Resources.ReportPrint_PrintCommand, localFileName, "Ctrl+P"));

            //----------------------Edit commands---------------
            string localEditName = MenuGroup.GetName(MenuGroup.EditGroupId);
            shortcutsHashSet.Add(new KeyboardShortCutItem("Undo", LorsaRa.UI.WPF.Properties.Resources.Undo, localEditName, "Ctrl+Z"));
            shortcutsHashSet.Add(new KeyboardShortCutItem("Redo", LorsaRa.UI.WPF.Properties.Resources.Redo, localEditName, "Ctrl+Y"));
            shortcutsHashSet.Add(new KeyboardShortCutItem("ClipboardCut", LorsaRa.UI.WPF.Properties.Resources.Cut, localEditName, "Ctrl+X"));
            shortcutsHashSet.Add(new KeyboardShortCutItem("ClipboardCopy", LorsaRa.UI.WPF.Properties.Resources.Copy, localEditName, "Ctrl+C"));
            shortcutsHashSet.Add(new KeyboardShortCutItem("ClipboardPaste", LorsaRa.UI.WPF.Properties.Resources.Paste, localEditName, "Ctrl+V"));
            // Paste-and-drag and SaveScreenshot are listed without a default gesture.
            shortcutsHashSet.Add(new KeyboardShortCutItem("ClipboardPasteAndDrag", Resources.PasteAndDrag, localEditName));
            shortcutsHashSet.Add(new KeyboardShortCutItem("Remove", LorsaRa.Common.Properties.Resources.Remove, localEditName, "Delete"));
            shortcutsHashSet.Add(new KeyboardShortCutItem("Settings", LorsaRa.Common.Properties.Resources.Group_Settings, localEditName, "F10"));
            shortcutsHashSet.Add(new KeyboardShortCutItem("SaveScreenshot", Resources.SaveScreenshot, localEditName));
            shortcutsHashSet.Add(new KeyboardShortCutItem("Search", LorsaRa.UI.WPF.Properties.Resources.Search, localEditName, "Ctrl+F"));
            shortcutsHashSet.Add(new KeyboardShortCutItem("Clear", LorsaRa.UI.WPF.Properties.Resources.Clear, localEditName, "Esc"));
            // Find, FindAndReplace and Replace all show the same FindAndReplace text, fetched by
            // resource name through ResourceValue, and differ only by id and gesture.
            shortcutsHashSet.Add(new KeyboardShortCutItem("FindAndReplace", ResourceValue<string>.GetValue(nameof(LorsaRa.UI.WPF.Properties.Resources.FindAndReplace)), localEditName, "Ctrl+F"));
            shortcutsHashSet.Add(new KeyboardShortCutItem("Find", ResourceValue<string>.GetValue(nameof(LorsaRa.UI.WPF.Properties.Resources.FindAndReplace)), localEditName, "F3"));
            shortcutsHashSet.Add(new KeyboardShortCutItem("Replace", ResourceValue<string>.GetValue(nameof(LorsaRa.UI.WPF.Properties.Resources.FindAndReplace)), localEditName, "Ctrl+R"));

            //----------------------Camera commands ------------
            string localCamera = MenuGroup.GetName(MenuGroup.CameraGroupId);
            // Camera entries have no default gestures.
            shortcutsHashSet.Add(new KeyboardShortCutItem("SetPerspectiveCamera", Resources.SetPerspectiveCammera, localCamera));
            shortcutsHashSet.Add(new KeyboardShortCutItem("SetOrthoCamera", Resources.SetOrthoCammera, localCamera));
            shortcutsHashSet.Add(new KeyboardShortCutItem("AutoZoomCamera", Resources.AutoZoomCamera, localCamera));
            shortcutsHashSet.Add(new KeyboardShortCutItem("ZoomSelectedNodes", Resources.ZoomSelectedNodes, localCamera));
            shortcutsHashSet.Add(new KeyboardShortCutItem("SetCameraViewFront", LorsaRa.Modelling.Properties.Resources.CameraView_Front, localCamera));
            shortcutsHashSet.Add(new KeyboardShortCutItem("SetCameraViewBack", LorsaRa.Modelling.Properties.Resources.CameraView_Back, localCamera));
            shortcutsHashSet.Add(new KeyboardShortCutItem("SetCameraViewLeft", LorsaRa.Modelling.Properties.Resources.CameraView_Left, localCamera));
            shortcutsHashSet.Add(new KeyboardShortCutItem("SetCameraViewRight", LorsaRa.Modelling.Properties.Resources.CameraView_Right, localCamera));
            shortcutsHashSet.Add(new KeyboardShortCutItem("SetCameraViewTop", LorsaRa.Modelling.Properties.Resources.CameraView_Top, localCamera));
            shortcutsHashSet.Add(new KeyboardShortCutItem("SetCameraViewBottom", LorsaRa.Modelling.Properties.Resources.CameraView_Bottom, localCamera));


            //----------------------General Object Commnads-------
            string localGeneralObjects = MenuGroup.GetName(MenuGroup.GeneralObjectsGroupId);
            // The "Prism" id is shown with the ExtrudedGeometry text.
            shortcutsHashSet.Add(new KeyboardShortCutItem("Cuboid", LorsaRa.Math.Properties.Resources.Cuboid, localGeneralObjects));
            shortcutsHashSet.Add(new KeyboardShortCutItem("Prism", LorsaRa.Math.Properties.Resources.ExtrudedGeometry, localGeneralObjects));
            shortcutsHashSet.Add(new KeyboardShortCutItem("Ellipsoid", LorsaRa.Math.Properties.Resources.Ellipsoid, localGeneralObjects));
            shortcutsHashSet.Add(new KeyboardShortCutItem("Cylinder", LorsaRa.Math.Properties.Resources.Cylinder, localGeneralObjects));
            shortcutsHashSet.Add(new KeyboardShortCutItem("Text", LorsaRa.Modelling.Properties.Resources.Text, localGeneralObjects));
            shortcutsHashSet.Add(new KeyboardShortCutItem("AddCADObject", Resources.AddCADObject, localGeneralObjects));
            shortcutsHashSet.Add(new KeyboardShortCutItem("CreateGridNodeObject", Resources.CreateGridNodeObject, localGeneralObjects));
            shortcutsHashSet.Add(new KeyboardShortCutItem("ExplodeGrid", Resources.ExplodeGrid, localGeneralObjects));
            shortcutsHashSet.Add(new KeyboardShortCutItem("GridToRows", Resources.GridToRows, localGeneralObjects));
            shortcutsHashSet.Add(new KeyboardShortCutItem("GridToCols", Resources.GridToCols, localGeneralObjects));
            shortcutsHashSet.Add(new KeyboardShortCutItem("CreateBlock", Resources.CreateBlock, localGeneralObjects));
            shortcutsHashSet.Add(new KeyboardShortCutItem("ExplodeBlock", Resources.ExplodeBlock, localGeneralObjects));

            //----------------------Rendering -------------
            string localRendering = Resources.Group_Rendering;
            //Rendering modes
            foreach (var mode in ViewMode3D.AvailableViewModeItems)
            {
                // The rendering group name comes straight from Resources.Group_Rendering instead
                // of MenuGroup.GetName. Each id is "Toggle_" followed by the mode id; a mode with
                // id "Wire" would give "Toggle_Wire".
                shortcutsHashSet.Add(new KeyboardShortCutItem("Toggle_"+mode.Id, mode.Name, localRendering));
            }
            //Additional rendering modes
            foreach (var mode in ViewMode3D.AvailableAdditionalViewModeItems)
            {
                shortcutsHashSet.Add(new KeyboardShortCutItem("Toggle_" + mode.Id, mode.Name, localRendering));
            }

            //----------------------Results -------------
            shortcutsHashSet.Add(new KeyboardShortCutItem("ToggleResultsOverview", Resources.ShowResultsOverview, localEditName, "Ctrl+R"));
            //----------------------Sorting ------------
            List<KeyboardShortCutItem> shortcuts = shortcutsHashSet.ToList();
            // The list is sorted in place and then returned.
            SortKeyBoardShortcuts(shortcuts);
            
            return shortcuts;
        }

        /// <summary>
        /// Sorts in place by the group's index from MenuGroup.GetSortIndexFromName and then by
        /// CommandText with string.Compare, which is culture-sensitive and puts a null text first.
        /// For two entries in the same group, "Copy" comes before "Cut". List.Sort is not stable,
        /// so entries with equal group and text, such as the three find entries, have no fixed
        /// relative order.
        /// </summary>
        public static void SortKeyBoardShortcuts(List<KeyboardShortCutItem> shorctuts)
        {
            shorctuts.Sort((a, b) =>
            {
                var result = MenuGroup.GetSortIndexFromName(a.Group).CompareTo(MenuGroup.GetSortIndexFromName(b.Group));
                if (result != 0)
                    return result;

                return string.Compare(a.CommandText, b.CommandText);
            });
        }

        /// <summary>
        /// Pairs an angle with a length; it is private to Helper.
        /// </summary>
        private class AngleMapItem
        {
            public double Angle { get; set; }
            public double Length { get; set; }
        }

        /// <summary>
        /// Registers an int dynamic property with the given default and sets its display name, its
        /// row group (set to the number-of-decimal-places text) and three read-only flags. The
        /// number-of-decimal-places editor template is attached only when the running
        /// initialization is a BuildingDesignInitialization; otherwise the property keeps whatever
        /// editor its metadata gives by default.
        /// </summary>
        public static DynamicProperty<int> RegisterDecimalPlacesProperty(string propertyName, string name, int defaultValue)
        {
            var nbDecimalsProperty = DynamicProperty.Register<int>(propertyName, defaultValue);
            LorsaRa.Common.Metadata.IsReadOnly[nbDecimalsProperty.Metadata] = false;
            LorsaRa.Common.Metadata.IsReadOnlyValue[nbDecimalsProperty.Metadata] = true;
            LorsaRa.Common.Metadata.IsReadOnlyValueAccess[nbDecimalsProperty.Metadata] = false;
            LorsaRa.Common.Metadata.Name.SetValue(nbDecimalsProperty.Metadata, name, null, null);
            ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group)[nbDecimalsProperty.Metadata] = Resources.NumberOfDecimalsPlaces;
            ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group).SetValue(nbDecimalsProperty.Metadata, Resources.NumberOfDecimalsPlaces, null, null);
            if (AppInitialization.Instance is BuildingDesignInitialization managerConfig)
            {
                LorsaRa.Common.WPF.Metadata.AssigningEditorTemplate[nbDecimalsProperty.Metadata] = managerConfig.NumberOfDecimalPlacesTemplate;
            }

            return nbDecimalsProperty;
        }

        /// <summary>
        /// Joins the room position text and the node name with one space when both are non-empty:
        /// position "A1" and name "Door" give "A1 Door". Position "A1" with an empty name gives
        /// "A1"; an empty position returns the name as it is, even if that is null or empty.
        /// </summary>
        public static string GetNameWithPosition(this ISceneNode<Vector3> sceneNode)
        {
            string positionText = RoomPositionNodeViewer.View.GetCompletePositionText(sceneNode);
            string name = sceneNode.Name;
            bool emptyPosition = string.IsNullOrEmpty(positionText);
            if (!emptyPosition && !string.IsNullOrEmpty(name))
                return positionText + " " + name;

            return emptyPosition ? name : positionText;
        }

        /// <summary>
        /// Walks every descendant geometry node and gives the node a full-opacity copy of its
        /// material when that material is a SurfaceMaterial whose fill is a ColorBrush with opacity
        /// other than 1.0. Other material and fill types are left as they are.
        /// </summary>
        public static void MakeOpaque(this ISceneNode<Vector3> sceneNode)
        {
            foreach (var geometryNode in sceneNode.AllChildren().OfType<IGeometryNode<Vector3>>())
            {
                if (!(geometryNode.Material is SurfaceMaterial<Vector3> material))
                {
                    continue;
                }

                // The test is exact equality, so an opacity of 0.999 is still replaced, and a
                // non-ColorBrush fill is skipped whatever its opacity.
                if (material.Fill.Opacity == 1.0 || !(material.Fill is LorsaRa.Modelling.Materials.ColorBrush))
                {
                    continue;
                }

                var brush = material.Fill as LorsaRa.Modelling.Materials.ColorBrush;
                // The node receives a new material from CloneWithChange instead of an in-place
                // edit of the fill. The new brush keeps the color and the depth-test flag and only
                // sets opacity to 1.0.
                geometryNode.Material = material.CloneWithChange(new LorsaRa.Modelling.Materials.ColorBrush(brush.Color, 1.0, brush.EnableDepthTest));
            }
        }

        /// <summary>
        /// Optimize Dxf Node - 3d geometries will be collapsed into Material
        /// </summary>
        /// <param name="dxf"></param>
        /// <param name="geometryNodes">temp variable for geometry of all nodes in dxf node</param>
        /// <param name="textNodes">temp variable for text of all nodes in dxf node</param>
        public static void OptimizeDxfContent(ISceneNode<Vector3> dxf, HashSet<IGeometryNode<Vector3>> geometryNodes, HashSet<TextNode<Vector3>> textNodes)
        {
            // The second value, π/180, equals one degree in radians.
            Tolerances tolerances = new Tolerances(0.001, System.Math.PI / 180.0, 0.0);
            // The caller's sets are cleared first, so they can be reused across calls; afterwards
            // they hold only this dxf node's descendants.
            geometryNodes.Clear();
            textNodes.Clear();
            // Descendants are gathered through AllChildren and filtered by type; the sets keep
            // each node once.
            geometryNodes.Add(dxf.AllChildren().OfType<IGeometryNode<Vector3>>());
            textNodes.Add(dxf.AllChildren().OfType<TextNode<Vector3>>());
            // Deduplication works on List snapshots of the sets. Geometries are compared with the
            // tolerances above, while materials are deduplicated separately for geometry nodes and
            // for text nodes.
            LorsaRa.Modelling.Scene.Nodes.Helper.DeduplicateGeometries(geometryNodes.ToList(), tolerances);
            LorsaRa.Modelling.Scene.Nodes.Helper.DeduplicateMaterials(geometryNodes.ToList());
            LorsaRa.Modelling.Scene.Nodes.Helper.DeduplicateMaterials(textNodes.ToList());
        }

        /// <summary>
        /// Gets the global transformation based on parent level. Element rotation is ignored.
        ///
        /// We do not want to transform the element rotation from global to local and apply it back as this could lead
        /// to alteration of element shape -> Do this on the level where we want to change the shape (for example on import) instead.
        /// This function only gets the "important" part which is the Translation and Scaling based on the model level it
        /// belongs to.
        /// </summary>
        /// <param name="evaluatedPointsGroup"></param>
        /// <returns></returns>
        public static MatrixD3 GetGlobalTransformationForCADExport(this ISceneNode<Vector3> evaluatedPointsGroup)
        {
            // The nearest "Level" semantic parent decides the result. With no level, or with a
            // zero CADDrawingOffset on it, the plain global transformation is returned.
            var semanticParent = Project.Helper.FindSemanticParent(evaluatedPointsGroup, "Level");
            if (semanticParent == null)
            {
                return evaluatedPointsGroup.GlobalTransformation.ToMatrixD3();
            }
            var cadDrawingOffset = semanticParent.Value<Vector3>(CADDrawingOffsetProperty);
            // With a non-zero offset, a translation by the offset is combined with the node's
            // transformation taken with respect to the level instead of the global one.
            if (!cadDrawingOffset.IsZero)
                return MatrixD3.Translation(cadDrawingOffset) * evaluatedPointsGroup.Transformation(semanticParent).ToMatrixD3();
            return evaluatedPointsGroup.GlobalTransformation.ToMatrixD3();
        }

        /// <summary>
        /// Both arguments must be non-null. The search for a "Level" or "Building" parent starts at
        /// nodeParent, not at sceneNode. When one is found, the node is moved by the negated
        /// CADDrawingOffset: an offset of (5, 2, 0) becomes a translation by (-5, -2, 0). With no
        /// such parent, nothing is changed.
        /// </summary>
        public static void ApplyInverseCADReferencePointTransformation(this ISceneNode<Vector3> sceneNode, ISceneNode<Vector3> nodeParent)
        {
            ValidationHelper.ValidateNonNullArgument(sceneNode, nameof(sceneNode));
            ValidationHelper.ValidateNonNullArgument(nodeParent, nameof(nodeParent));
            var semanticParent = Project.Helper.FindSemanticParent(nodeParent, "Level", "Building");
            if (semanticParent != null)
            {
                // For a GridNodeOnSurfaceFactory only its SurfaceNode is translated, and the
                // method returns before the factory node itself is moved.
                if (sceneNode is GridNodeOnSurfaceFactory gnosf)
                {
                    gnosf.SurfaceNode.Transform(MatrixD3.Translation(-semanticParent.Value<Vector3>(CADDrawingOffsetProperty)));
                    return;
                }
                sceneNode.Transform(MatrixD3.Translation(-semanticParent.Value<Vector3>(CADDrawingOffsetProperty)));
            }
        }

        /// <summary>
        /// Writes the same row group value into the RowGroup metadata of every given property,
        /// replacing any earlier value.
        /// </summary>
        public static void SetRowGroup(IEnumerable<IProperty> properties, string value)
        {
            foreach (var property in properties)
            {
                ((IMetadataKey<string, object>)LorsaRa.Common.Metadata.RowGroup)[property.Metadata] = value;
            }
        }

        /// <summary>
        /// Adds one list to generatedParts for each input mesh, in input order. A mesh with more
        /// than minPolygonCount polygons is split into BVH parts; any other mesh is added alone as
        /// the same instance. With the defaults, a mesh of exactly 500 polygons is not split, but
        /// one with 501 is.
        /// </summary>
        public static void SplitMeshToParts(List<PolygonMesh> meshes, List<List<PolygonMesh>> generatedParts, int minPolygonCount = 500, int minPolygonPartCount = 50, double maxSize = 10.0)
        {
            // The part range list is allocated once and cleared for each mesh that gets split.
            List<Tuple<int, int>> partList = new List<Tuple<int, int>>();

            foreach (PolygonMesh polygonMesh in meshes)
            {
                if (polygonMesh.ChildrenCount > minPolygonCount)
                {
                    partList.Clear();
                    // The predicate returns true only for a node holding more than
                    // minPolygonPartCount polygons whose largest bounding-box extent exceeds
                    // maxSize. With the defaults, 80 polygons spanning 12 units give true, while
                    // 80 spanning 8 units, or 50 spanning 20, give false.
                    var bvh = LorsaRa.Math.LinearAlgebra.Geometry.Helper.CreateBVH<IndexPolygon>(polygonMesh.Points, polygonMesh.ChildrenIndexes, (bvhNode) =>
                    {
                        if (bvhNode.DataCount <= minPolygonPartCount)
                            return false;
                        return (bvhNode.MaxCorner - bvhNode.MinCorner).MaxComponent > maxSize;
                    });
                    // Collects (start, count) ranges into the BVH data array for every node that
                    // holds data.
                    AddNodeParts(bvh.GetRoot(), partList);

                    // The data array holds polygon indices of the source mesh in BVH order, and
                    // each part covers a contiguous slice of it.
                    var data = bvh.GetData();
                    var partialMeshes = new List<PolygonMesh>(partList.Count);
                    foreach (var part in partList)
                    {
                        // Starts with an empty point list and a polygon list sized to the part's
                        // count; ImportChildren then copies each polygon and its points from the
                        // source mesh.
                        var partMesh = new PolygonMesh(new List<Vector3>(), new List<IndexPolygon>(part.Item2));
                        for (int i = 0; i < part.Item2; i++)
                        {
                            // A part (100, 30) imports the polygons at data[100] through
                            // data[129].
                            int dataIndex = data[i + part.Item1];
                            partMesh.ImportChildren(polygonMesh, dataIndex);
                        }

                        // Each part takes the source mesh's transformation, so parts stay in the
                        // same place as the original mesh.
                        partMesh.Transformation = polygonMesh.Transformation;
                        partialMeshes.Add(partMesh);
                    }
                    generatedParts.Add(partialMeshes);
                }
                else
                {
                    generatedParts.Add(new List<PolygonMesh>() { polygonMesh });
                }
            }
        }

        /// <summary>
        /// Walks the tree in pre-order: the node's own range comes first if it holds any data, then
        /// the left subtree, then the right. Recursion depth equals the tree depth.
        /// </summary>
        public static void AddNodeParts(LorsaRa.Math.LinearAlgebra.Geometry.BoundingVolumeHierarchy<Int32, Vector3>.Node node, List<Tuple<int, int>> parts)
        {
            if (node.DataCount > 0)
            {
                parts.Add(new Tuple<int, int>(node.DataStartIndex, node.DataCount));
            }
            if (node.Left != null)
            {
                AddNodeParts(node.Left, parts);
            }
            if (node.Right != null)
            {
                AddNodeParts(node.Right, parts);
            }
        }

        /// <summary>
        /// Gets the length number format.
        /// </summary>
        /// <returns>length number format.</returns>
        public static string GetLengthNumberFormat()
        {
            // Builds a .NET fixed-point format string from the length decimal places setting: a
            // value of 3 gives "F3", which formats 2.5 as "2.500".
            return "F" + ApplicationSettings.Instance.GetValue<int>(LenghtDecimalNumbersProperty).ToString();
        }
    }
}
