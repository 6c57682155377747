/*
 * Registers the project's scene node factories and their commands, and keeps the model's
 * selection, per-node change handlers, dimension refresh and trackball in step with the scene.
 * AddNodeFactories sends every factory through AddModelFactory, AddGeometryNodeFactory or
 * AddTextNodeFactory into AddNodeFactory, which wires the factory's events and templates and
 * collects its activation command in a shared list that is later handed to AddCommands.
 * OnSelectedNodesChanged mirrors SceneManager.SelectedNodes into Model.SelectedItems, using
 * _skipSelectedNodesChange so that echoed changes don't sync again, and keeps
 * _nodesWithSelectionHandler as the set of nodes carrying a selection handler. ResetTrackball
 * zooms the current viewer and centres the trackball on the selection or on the current room,
 * building or area.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.WPF;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Geometry;
using LorsaRa.Modelling.Geometry.Factories;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Sharpdx;
using BuildingDesign.ModelFactories;
using BuildingDesign.PropertyProviders;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Xml.Linq;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Tables;
using WW.Math;

namespace BuildingDesign.Project
{
    public partial class ProjectViewModel : SimpleViewModelBase<Project>, IWeakEventListener
    {
        #region Misc

        /// <summary>
        /// Builds the general objects menu group in three steps: factory commands plus the
        /// conversion and CAD commands collected in commons, then the grid and block commands, then
        /// three commands that already exist and are looked up by id.
        /// </summary>
        private void AddNodeFactories()
        {
            List<ToolBarCommands> commons = new List<ToolBarCommands>();

            // The shelf, table, chair, stairs and tree factories go through AddModelFactory, which
            // records their ids in CommandsNotAddedToMenus and ModelFactoryCommands before the
            // usual registration.
            AddModelFactory(new ShelfFactory(), commons, CreateMaterialForNodeFactory);
            AddModelFactory(new TableFactory(), commons, CreateMaterialForNodeFactory);
            AddModelFactory(new ChairFactory(), commons, CreateMaterialForNodeFactory);
            AddModelFactory(new StairsFactory(), commons, CreateMaterialForNodeFactory);
            AddModelFactory(new TreeFactory(), commons, CreateMaterialForNodeFactory);
            AddGeometryNodeFactory(new CuboidNodeFactory(), commons, CreateMaterialForNodeFactory);
            AddGeometryNodeFactory(new ExtrudedGeometryVectorNodeFactory(), commons, CreateMaterialForNodeFactory);
            AddGeometryNodeFactory(new HeightMapNodeFactory(), commons, CreateMaterialForNodeFactory);
            AddGeometryNodeFactory(new EllipsoidNodeFactory(), commons, CreateMaterialForNodeFactory);
            AddGeometryNodeFactory(new CylinderNodeFactory(), commons, CreateMaterialForNodeFactory);
            // Factories passed false are still wired up and observed, but no activation command is
            // added to commons for them.
            AddGeometryNodeFactory(new PointNodeFactory(), commons, CreateMaterialForNodeFactory, false);
            AddGeometryNodeFactory(new RectangleNodeFactory(), commons, CreateMaterialForNodeFactory, false);
            AddGeometryNodeFactory(new TriangleNodeFactory(), commons, CreateMaterialForNodeFactory, false);
            // Polyline and line factories get curve materials and the factory at 74 gets point
            // materials; the others registered here use CreateMaterialForNodeFactory.
            AddGeometryNodeFactory(new PolylineNodeFactory(), commons, Helper.CreateCurveMaterial, false);
            AddGeometryNodeFactory(new PolygonNodeFactory(), commons, CreateMaterialForNodeFactory, false);
            AddGeometryNodeFactory(new EllipseNodeFactory(), commons, CreateMaterialForNodeFactory, false);
            AddGeometryNodeFactory(new PointNodeFactory(), commons, Helper.CreatePointMaterial, false);
            AddGeometryNodeFactory(new LineNodeFactory(), commons, Helper.CreateCurveMaterial, false);
            AddTextNodeFactory(new TextNodeFactory(), commons, Helper.CreateTextMaterialForTextNodeFactory);
            // These commands are appended after all factory commands in commons, so they come
            // after them in the array passed at 83.
            commons.Add(new ToolBarCommands(Commands.Add(OnAddCADObject, OnCanAddCADObject, "AddCADObject", Properties.Resources.AddCADObject)));
            commons.Add(new ToolBarCommands(Commands.Add(OnCreateGridNodeObject, OnCanCreateGridNodeObject, "CreateGridNodeObject", Properties.Resources.CreateGridNodeObject)));
            // Both room-part conversions share one handler pair; the captured key string
            // ("RoomObject" or "RoomCutout") selects which conversion runs and which can-execute
            // check applies.
            commons.Add(new ToolBarCommands(Commands.Add(() => OnConvertToRoomPart("RoomObject", Properties.Resources.ConvertToRoomObject), () => OnCanConvertToRoomPart("RoomObject"), ConvertToRoomObject, Properties.Resources.ConvertToRoomObject)));
            commons.Add(new ToolBarCommands(Commands.Add(() => OnConvertToRoomPart("RoomCutout", Properties.Resources.ConvertToRoomCutout), () => OnCanConvertToRoomPart("RoomCutout"), ConvertToRoomCutout, Properties.Resources.ConvertToRoomCutout)));
            commons.Add(new ToolBarCommands(Commands.Add(OnConvertToRemovedPart, OnCanConvertToRemovedPart, ConvertToRemovedPart, Properties.Resources.ConvertToCutout)));

            AddCommands(MenuGroup.GeneralObjectsGroupId, commons.ToArray());

            // Unterpunkts wie z.b. Grid explodieren 
            List<ToolBarCommands> grids = new List<ToolBarCommands>();
            grids.Add(new ToolBarCommands(Commands.Add(OnExplodeGrid, OnCanExplodeGrid, "ExplodeGrid", Properties.Resources.ExplodeGrid)));
            grids.Add(new ToolBarCommands(Commands.Add(OnGridToRows, OnCanExplodeGridToRowsOrColumns, "GridToRows", Properties.Resources.GridToRows)));
            grids.Add(new ToolBarCommands(Commands.Add(OnGridToColumns, OnCanExplodeGridToRowsOrColumns, "GridToCols", Properties.Resources.GridToCols)));
            grids.Add(new ToolBarCommands(Commands.Add(OnCreateBlock, OnCanCreateBlock, "CreateBlock", Properties.Resources.CreateBlock)));
            grids.Add(new ToolBarCommands(Commands.Add(OnExplodeBlock, OnCanExplodeBlock, "ExplodeBlock", Properties.Resources.ExplodeBlock)));
            AddCommands(MenuGroup.GeneralObjectsGroupId, grids);

            // The 'as' cast yields null when no command with that id exists or when it isn't a
            // RelayCommand.
            AddCommands(MenuGroup.GeneralObjectsGroupId, Commands.FirstOrDefault("ModelImport") as RelayCommand);
            AddCommands(MenuGroup.GeneralObjectsGroupId, Commands.FirstOrDefault("ModelExport") as RelayCommand);
            AddCommands(MenuGroup.GeneralObjectsGroupId, Commands.FirstOrDefault("ShowModelCatalog") as RelayCommand);
        }

        /// <summary>
        /// Model factories are geometry factories with extra bookkeeping; the id lists are filled
        /// before AddGeometryNodeFactory so the id is recorded even when addCommands is false.
        /// </summary>
        private void AddModelFactory(SceneNodeFactory<Vector3> factory, List<ToolBarCommands> commands, Func<IMaterial<Vector3>> createMaterial, bool addCommands = true)
        {
            CommandsNotAddedToMenus.Add(factory.Id);
            ModelFactoryCommands.Add(factory.Id);
            AddGeometryNodeFactory(factory, commands, createMaterial, addCommands);
        }

        /// <summary>
        /// createMaterial is assigned only when the factory implements
        /// IGeometryNodeFactory&lt;Vector3&gt;; for any other factory the delegate is dropped
        /// without notice.
        /// </summary>
        private void AddGeometryNodeFactory(SceneNodeFactory<Vector3> factory, List<ToolBarCommands> commands, Func<IMaterial<Vector3>> createMaterial, bool addCommands = true)
        {
            AddNodeFactory(factory, commands, addCommands);
            if (factory is IGeometryNodeFactory<Vector3>)
            {
                (factory as IGeometryNodeFactory<Vector3>).CreateMaterial = createMaterial;
            }
        }

        /// <summary>
        /// Same pattern as AddGeometryNodeFactory, but the material delegate is set only when the
        /// factory is a TextNodeFactory&lt;Vector3&gt;.
        /// </summary>
        private void AddTextNodeFactory(SceneNodeFactory<Vector3> factory, List<ToolBarCommands> commands, Func<TextMaterial<Vector3>> createMaterial, bool addCommands = true)
        {
            AddNodeFactory(factory, commands, addCommands);
            if (factory is LorsaRa.Modelling.Scene.Factories.TextNodeFactory<Vector3>)
            {
                (factory as TextNodeFactory<Vector3>).CreateMaterial = createMaterial;
            }
        }

        /// <summary>
        /// Common wiring for every factory: event subscriptions, the delegate that inserts finished
        /// nodes into the project, fresh manipulation templates, and registration in _observers.
        /// </summary>
        private void AddNodeFactory(SceneNodeFactory<Vector3> factory, List<ToolBarCommands> commands, bool addCommands = true)
        {
            // Confirmed editor points are forwarded to the snapper by OnEditorDataPointChanged.
            factory.EditorData.PointConfirmed += OnEditorDataPointChanged;
            factory.AddNodeToEditor = AddNodeToProject;
            factory.PropertyChanged += OnNodeFactoryPropertyChanged;
            factory.ModellingCanceled += OnFactoryModellingCanceled;
            factory.ModellingFinished += OnFactoryModellingFinished;
            // Each factory gets its own template instances from the Helper calls, not one shared
            // instance.
            factory.ManipulationNodeTemplate = Helper.CreateManipulationNodeTemplate();
            factory.EdgeMidPointTemplate = Helper.CreateManipulationMidPointNodeTemplate();
            _observers.Add(factory);

            if (addCommands)
            {
                // The lambda captures factory, so the command activates exactly this factory by
                // its id; the command is registered under factory.Id with factory.Name as its
                // label.
                var command = Commands.Add(() => ActivateFactory(factory.Id), OnCanFactoryCommand, factory.Id, factory.Name, null);

                // The factory id is handed to ToolBarCommands alongside the command.
                ToolBarCommands toolBarCommands = new ToolBarCommands(command, factory.Id);
                commands.Add(toolBarCommands);
            }
        }

        /// <summary>
        /// Copies the confirmed editor point into the snapper's mouse-up position, mapping it
        /// through the snapper's LocalSpaceTransformation when one is set; sender is expected to be
        /// the factory's EditorData&lt;Vector3&gt; subscribed in AddNodeFactory.
        /// </summary>
        private void OnEditorDataPointChanged(object sender, EventArgs e)
        {
            // Without a snapper there is nowhere to store the point.
            if (_snapper == null)
            {
                return;
            }
            var point = (sender as EditorData<Vector3>).Point;
            if (_snapper.LocalSpaceTransformation != null)
            {
                _snapper.MouseUpCursorPositionInWorld = _snapper.LocalSpaceTransformation.TransformPoint(point);
            }
            else
            {
                _snapper.MouseUpCursorPositionInWorld = point;
            }
        }
        #endregion

        #region PropertyChanged

        /// <summary>
        /// The value is discarded; the read has effect only through the ActiveFactory getter.
        /// </summary>
        private void OnHighlightedNodesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (SceneEditor != null)
            {
                _ = ActiveFactory;
            }
        }

        /// <summary>
        /// Builds a fixed-point .NET format string from the decimal-places setting, e.g. a setting
        /// of 3 gives "F3", so 1.5 is shown as "1.500", and pushes it to every child provider that
        /// supports number formats.
        /// </summary>
        private void UpdatePropertyProvidersNumberFormat()
        {
            var format = "F" + ApplicationSettings.Instance.GetValue<int>(BuildingDesign.Helper.LenghtDecimalNumbersProperty).ToString();
            foreach (var property in BaseAndHostPropertiesProvider.Children.OfType<IProviderWithNumberFormatSupport>())
            {
                property.SetNumberFormat(format);
            }
        }

        /// <summary>
        /// Nodes currently subscribed to OnSelectedSceneNodePropertyChanged; on a Reset it is used
        /// to find nodes that left the selection and must be unsubscribed.
        /// </summary>
        private readonly HashSet<ISceneNode<Vector3>> _nodesWithSelectionHandler = new HashSet<ISceneNode<Vector3>>();

        /// <summary>
        /// Runs in two phases: first syncs Model.SelectedItems unless a sync is already in
        /// progress, then updates handlers and per-node selection state for the affected nodes,
        /// refreshes manipulation nodes and asks for dimension regeneration.
        /// </summary>
        private void OnSelectedNodesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Model == null)
            {
                return;
            }
            var action = e.Action;
            if (_skipSelectedNodesChange == false)
            {
                if (action != NotifyCollectionChangedAction.Reset)
                {
                    // ItemsControl triggers "clear" first and then adds everything of selectedNodes - which would be way too slow, that's why we do the "else" check
                    var count = SceneManager.SelectedNodes.Count;
                    // Reconstructs the count before the change: e.g. 5 selected after adding 2
                    // means 3 before; 4 left after removing 1 means 5 before. A mismatch with
                    // Model.SelectedItems means the two lists have drifted, so the event is
                    // treated as a Reset.
                    if (e.OldItems != null)
                    {
                        count += e.OldItems.Count;
                    }
                    if (e.NewItems != null)
                    {
                        count -= e.NewItems.Count;
                    }
                    if (count != Model.SelectedItems.Count)
                    {
                        // Reset action if we run into problems
                        action = NotifyCollectionChangedAction.Reset;
                    }
                }

                // Set before editing Model.SelectedItems so that changes echoing back into this
                // handler skip the sync phase; cleared again at 234.
                _skipSelectedNodesChange = true;
                if (action == NotifyCollectionChangedAction.Reset)
                {
                    // On a Reset the whole model selection is rebuilt from the sender, which must
                    // be the IList<ISceneNode<Vector3>> of selected nodes.
                    Model.SelectedItems.SetFromWithCast(sender as IList<ISceneNode<Vector3>>);
                }
                else
                {
                    // Removals run before additions, so a node present in both OldItems and
                    // NewItems ends up selected.
                    if (e.OldItems != null)
                    {
                        foreach (var node in e.OldItems.OfType<ISceneNode<Vector3>>())
                        {
                            Model.SelectedItems.Remove(node);
                        }
                    }

                    if (e.NewItems != null)
                    {
                        foreach (var node in e.NewItems.OfType<ISceneNode<Vector3>>())
                        {
                            Model.SelectedItems.Add(node);
                        }
                    }
                }
                _skipSelectedNodesChange = false;
            }

            // May be null when there is no current render window; it is passed on to
            // OnNodeSelectionChanged as is.
            var sceneViewer = SceneEditor.CurrentRenderWindow?.SceneViewer;
            if (action == NotifyCollectionChangedAction.Reset)
            {
                var currentNodes = sender as IList<ISceneNode<Vector3>>;
                // ToList takes a snapshot because the loop removes from the HashSet it enumerates,
                // which would otherwise throw InvalidOperationException.
                foreach (var node in _nodesWithSelectionHandler.Where(n => !currentNodes.Contains(n)).ToList())
                {
                    node.PropertyChanged -= OnSelectedSceneNodePropertyChanged;
                    _nodesWithSelectionHandler.Remove(node);
                    OnNodeSelectionChanged(sceneViewer, node);
                }
                foreach (var node in currentNodes)
                {
                    // Unsubscribing first keeps a node that stays selected from getting the
                    // handler twice, since event handlers stack on repeated +=.
                    node.PropertyChanged -= OnSelectedSceneNodePropertyChanged;
                    node.PropertyChanged += OnSelectedSceneNodePropertyChanged;
                    _nodesWithSelectionHandler.Add(node);
                    OnNodeSelectionChanged(sceneViewer, node);
                }
            }
            else
            {
                // Incremental path: only the nodes named in the event are unsubscribed or
                // subscribed.
                if (e.OldItems != null)
                {
                    foreach (var node in e.OldItems.OfType<ISceneNode<Vector3>>())
                    {
                        node.PropertyChanged -= OnSelectedSceneNodePropertyChanged;
                        _nodesWithSelectionHandler.Remove(node);
                        OnNodeSelectionChanged(sceneViewer, node);
                    }
                }
                if (e.NewItems != null)
                {
                    foreach (var node in e.NewItems.OfType<ISceneNode<Vector3>>())
                    {
                        node.PropertyChanged -= OnSelectedSceneNodePropertyChanged;
                        node.PropertyChanged += OnSelectedSceneNodePropertyChanged;
                        _nodesWithSelectionHandler.Add(node);
                        OnNodeSelectionChanged(sceneViewer, node);
                    }
                }
            }

            // Both paths end here, so manipulation nodes and dimensions follow every selection
            // change, including ones whose sync phase was skipped.
            UpdateManipulationNodes();
            RegenerateDimensionsAfterWhile();

        }

        /// <summary>
        /// The handler is always removed first, so repeated calls with true leave exactly one
        /// subscription per node and false detaches all of them; does nothing when there is no
        /// editor or DimensionHelper.
        /// </summary>
        private void RegisterChangesForNodesWithDimensions(bool register)
        {
            if (SceneEditor?.DimensionHelper == null)
            {
                return;
            }
            foreach (var node in SceneEditor.DimensionHelper.SceneNodes)
            {
                node.PropertyChanged -= OnNodeWithDimensionsPropertyChanged;
                if (register)
                {
                    node.PropertyChanged += OnNodeWithDimensionsPropertyChanged;
                }
            }
        }

        /// <summary>
        /// Any property change on a node with dimensions hands off to
        /// RegenerateDimensionsAfterWhile.
        /// </summary>
        private void OnNodeWithDimensionsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RegenerateDimensionsAfterWhile();
        }
        #endregion

        #region trackball

        /// <summary>
        /// Picks the box for the working plane in order: merged visible boxes of the selected
        /// nodes, current room, building, area, then the depth-zoom box; the viewer is always
        /// zoomed to the depth-zoom box by height and aspect ratio.
        /// </summary>
        private void ResetTrackball(ISceneViewer<Vector3> sceneViewer)
        {
            if (SceneManager == null)
            {
                return;
            }
            var boundingBox = GetBoundingBoxForDepthZoom();

            IBoundingBox<Vector3> workingPlaneBoundingBox = null;
            if (SceneManager.SelectedNodes.Count > 0)
            {
                // NonNull drops selected nodes that have no visible bounding box before merging.
                workingPlaneBoundingBox = LorsaRa.Math.LinearAlgebra.Geometry.Helper.Merge(SceneManager.SelectedNodes.Select(n => n.VisibleGlobalBoundingBox).NonNull());
            }
            workingPlaneBoundingBox ??= CurrentRoom?.GlobalBoundingBox;
            workingPlaneBoundingBox ??= CurrentBuilding?.VisibleGlobalBoundingBox;
            workingPlaneBoundingBox ??= CurrentArea?.VisibleGlobalBoundingBox;
            workingPlaneBoundingBox ??= boundingBox;
            if (workingPlaneBoundingBox == null)
            {
                sceneViewer.Zoom(boundingBox, SizeModes3D.Height, sceneViewer.RenderWindowHost.AspectRatio);
                // With no box at all, the world origin is mapped into view space and used as the
                // trackball centre.
                var center = Vector3.Zero;
                sceneViewer.Camera.View.TransformPoint(ref center);
                // Dotting with E3 takes the z component of the view-space centre, e.g. (1, 2, -10)
                // gives a plane distance of 10.
                _trackball.SetWorkingPlane(Vector3.E3, Math.Abs(Vector3.E3.DotProduct(center)));
                _trackball.Center = center;
            }
            else
            {
                var center = workingPlaneBoundingBox.Position;
                sceneViewer.Zoom(boundingBox, SizeModes3D.Height, sceneViewer.RenderWindowHost.AspectRatio);
                sceneViewer.Camera.View.TransformPoint(ref center);
                _trackball.SetWorkingPlane(Vector3.E3, Math.Abs(Vector3.E3.DotProduct(center)));
                _trackball.Center = center;
                // AbsMaxComponent of the half size times 2 is the box's largest full extent, e.g.
                // half size (2, 3, 5) gives 10; the branch at 324 leaves this limit unchanged.
                _snapper.MaxCursorPositionInWorldDistance = workingPlaneBoundingBox.HalfSize.AbsMaxComponent * 2;
            }
        }

        /// <summary>
        /// Convenience overload for the editor's current render window; does nothing when there is
        /// none.
        /// </summary>
        private void ResetTrackball()
        {
            var renderWindow = SceneEditor?.CurrentRenderWindow;
            if (renderWindow == null)
            {
                return;
            }
            ResetTrackball(renderWindow.SceneViewer);
        }
        #endregion

    }

}
