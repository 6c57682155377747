/*
 * Scene-level operations of the project view model: fitting the camera to a bounding box, keeping
 * the current area, building, level and room in step with the selection, switching the open undo
 * transaction, inserting new nodes under a suitable parent, dispatching node property changes by
 * semantic, and placing the axis node and working plane. The current-node properties feed
 * `FindSuitableParent` and `PlaceAxisNode` through `CurrentRoomOrArea`. `_disableZoomAnimation` is
 * a one-shot flag that `ZoomCamera` reads and then resets. `Clear` undoes the event subscriptions
 * and cached state built up elsewhere, cancelling background work before it detaches plugins, the
 * scene editor and `Model`.
 */
using LorsaRa.Common;
using LorsaRa.Common.Actions;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Animations;
using LorsaRa.Modelling.Scene.Animations.D3;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.Area;
using BuildingDesign.CAD;
using BuildingDesign.Plugin;
using BuildingDesign.Properties;
using BuildingDesign.Room;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Xps;
using System.Xml.Linq;
using CommunityToolkit.Mvvm.Input;
using CommonHelper = LorsaRa.Common.Helper;

namespace BuildingDesign.Project;

public partial class ProjectViewModel : SimpleViewModelBase<Project>, IWeakEventListener
{
    /// <summary>
    /// Falls back to the editor's current render window, and returns quietly when there is no
    /// window or no box.
    /// </summary>
    public void ZoomCamera(IBoundingBox<Vector3> boundingBox, RenderWindow<Vector3> renderWindow = null)
    {
        if (renderWindow == null)
        {
            renderWindow = SceneEditor.CurrentRenderWindow;
        }

        if (renderWindow == null)
        {
            return;
        }

        if (boundingBox == null)
        {
            return;
        }

        // A box with zero half-size, such as one around a single point, gives the zoom nothing to
        // fit, so it is replaced by a box built from `Vector3.One` at the same position.
        if (boundingBox.HalfSize.IsZero)
        {
            boundingBox = new BoundingBox(boundingBox.Position, Vector3.One);
        }

        // The animated path computes the target view on a clone of the camera, then animates from
        // the live camera to that clone over `LongAnimationTime` instead of moving the live camera
        // at once.
        if (!_disableZoomAnimation)
        {
            var oldCamera = renderWindow.SceneViewer.Camera;
            // Cloning leaves the live camera untouched, so the animation has separate start and
            // end states.
            var newCamera = renderWindow.SceneViewer.Camera.CloneOrDefault();

            Helper.FixCameraTransformation(newCamera);

            // Only this path passes the viewer's `Padding`; the direct zoom below has no padding
            // argument.
            newCamera.Zoom(boundingBox, renderWindow.SceneViewer.Padding, SizeModes3D.Scale | SizeModes3D.Translate, renderWindow.Host.AspectRatio);
            ResetTrackball(renderWindow.SceneViewer);

            // The animation class follows the live camera's type, and both cameras are cast to
            // that same type.
            if (oldCamera is OrthographicCameraNode)
            {
                _animationManager.AddAnimation(new OrthographicCameraAnimation(
                    oldCamera as OrthographicCameraNode,
                    newCamera as OrthographicCameraNode,
                    LongAnimationTime));
            }
            else
            {
                _animationManager.AddAnimation(new PerspectiveCameraAnimation(
                    oldCamera as PerspectiveCameraNode,
                    newCamera as PerspectiveCameraNode,
                    LongAnimationTime));
            }

            // Any pending overlay update is cancelled because the view is about to move.
            CancelOverlayUpdate();
        }
        else
        {
            renderWindow.SceneViewer.Zoom(boundingBox, SizeModes3D.Scale | SizeModes3D.Translate, renderWindow.Host.AspectRatio);
            ResetTrackball(renderWindow.SceneViewer);
        }

        // Reset after every zoom that gets past the early returns, so a disabled animation affects
        // only the next zoom; the early returns leave the flag as it was.
        _disableZoomAnimation = false;
    }

    /// <summary>
    /// Without a selected scene node, walks down from area to building to level to room. At each
    /// step it keeps the old node if it is still a child of the new parent, and otherwise takes the
    /// first child. A missing level nulls everything below it. With a selected node, each current
    /// node becomes that node's nearest ancestor with the matching semantic.
    /// </summary>
    public void UpdateCurrentNodes()
    {
        var project = Model;
        if (project.IsNull())
        {
            return;
        }

        // A `SelectedItem` that is not a scene node counts as no selection.
        var selectedSceneNode = SelectedItem as ISceneNode<Vector3>;

        // A selected node that has no parent leaves all current nodes and the tree's current room
        // unchanged.
        if (selectedSceneNode is not null &&
            selectedSceneNode.Parent.IsNull())
        {
            return;
        }

        var oldArea = CurrentArea;
        var oldBuilding = CurrentBuilding;
        var oldLevel = CurrentLevel;
        var oldRoom = CurrentRoom;

        if (selectedSceneNode.IsNull())
        {
            // Areas are direct semantic children of the scene root, buildings of the area and
            // levels of the building. Rooms are looked up with `FindSemanticPath` instead.
            var areas = Helper.FindDirectSemanticChildren(Helper.Scene(project), "Area");

            //Current Area will be the oldArea, if exists in the areas list
            if (oldArea.IsNull() || !areas.Contains(oldArea))
            {
                CurrentArea = areas.FirstOrDefault();
            }
            else
            {
                CurrentArea = oldArea;
            }

            if (CurrentArea.IsNotNull())
            {
                var buildings = Helper.FindDirectSemanticChildren(CurrentArea, "Building");
                if (oldBuilding.IsNull() || !buildings.Contains(oldBuilding))
                {
                    CurrentBuilding = buildings.FirstOrDefault();
                }
                else
                {
                    CurrentBuilding = oldBuilding;
                }

                if (CurrentBuilding.IsNotNull())
                {
                    var levels = Helper.FindDirectSemanticChildren(CurrentBuilding, "Level");
                    if (oldLevel.IsNull() || !levels.Contains(oldLevel))
                    {
                        CurrentLevel = levels.FirstOrDefault();
                    }
                    else
                    {
                        CurrentLevel = oldLevel;
                    }

                    if (CurrentLevel.IsNotNull())
                    {
                        var rooms = Helper.FindSemanticPath(CurrentLevel, "Room", false);
                        if (oldRoom.IsNull() || !rooms.Contains(oldRoom))
                        {
                            // The first match is cast with `as`, so a non-`Room` result gives a
                            // null current room.
                            CurrentRoom = rooms.FirstOrDefault() as Room.Room;
                        }
                        else
                        {
                            CurrentRoom = oldRoom;
                        }
                    }
                    else
                    {
                        CurrentRoom = null;
                    }
                }
                else
                {
                    CurrentLevel = null;
                    CurrentRoom = null;
                }
            }
            else
            {
                CurrentBuilding = null;
                CurrentLevel = null;
                CurrentRoom = null;
                // With no area in the scene, all four current nodes are cleared.
                CurrentArea = null;
            }
        }
        else
        {
            // Each ancestor is looked up on its own. For example, selecting a node inside a room
            // on the second level makes that level current, even though it is not the level's
            // first sibling.
            CurrentBuilding = Helper.FindSemanticParent(selectedSceneNode, "Building");
            CurrentLevel = Helper.FindSemanticParent(selectedSceneNode, "Level");
            CurrentRoom = Helper.FindSemanticParent(selectedSceneNode, "Room") as Room.Room;
            CurrentArea = Helper.FindSemanticParent(selectedSceneNode, "Area");
        }

        // The tree view is told only after all four nodes are set, using `CurrentRoomOrArea`,
        // which this method does not assign.
        TreeViewModel.UpdateCurrentRoom(CurrentRoomOrArea);
    }

    /// <summary>
    /// Closes the open transaction before replacing it: `Discard` when `discard` is true, `Dispose`
    /// otherwise. Passing the record that is already current does nothing, so re-setting it never
    /// closes it. Passing null closes the current one and leaves none open.
    /// </summary>
    public void SetCurrentTransaction(ActionStack.NewTransactionRecord disposable, bool discard = false)
    {
        if (disposable == _actionTransaction)
        {
            return;
        }

        if (_actionTransaction is not null)
        {
            if (discard)
            {
                _actionTransaction.Discard();
            }
            else
            {
                _actionTransaction.Dispose();
            }
        }

        _actionTransaction = disposable;
    }

    public void AddNodeToProject(ISceneNode<Vector3> sceneNode, ISceneManager<Vector3> sceneManager)
    {
        // A name is assigned only when the node has none.
        sceneNode.Name ??= sceneNode.DefaultName;

        // The semantic must be set before `FindSuitableParent` reads it below. Text nodes go to
        // the text layer, and every other node goes to the general objects layer.
        if (sceneNode is TextNode<Vector3>)
        {
            Helper.SetSemantic(sceneNode, "Text");
            sceneNode.Layer = Model.GetLayer(Project.TextLayerId);
        }
        else
        {
            Helper.SetSemantic(sceneNode, "Object");
            sceneNode.Layer = Model.GetLayer(Project.GeneralObjectsLayerId);
        }

        // The parent is looked up from the selection or the current room or area. When none is
        // found, the exception is thrown after the node's name, semantic and layer have already
        // been changed.
        var parent = FindSuitableParent(Helper.Semantic(sceneNode));
        if (parent is not null)
        {
            parent.AddChildAccordingToIsGenerated(sceneNode);
        }
        else
        {
            throw new InvalidOperationException();
        }

        // The new node becomes the selection, then `OnNodeCreated` runs for it.
        sceneManager.SelectedNodes.SetFrom(sceneNode);

        OnNodeCreated(sceneNode);
    }

    public ISceneNode<Vector3> FindSuitableParent(string nodeSemantic)
    {
        ISceneNode<Vector3> selectedNode = SelectedItem as ISceneNode<Vector3>;
        // When nothing in the scene is selected, the current room, or the area if there is no
        // room, is the starting point.
        selectedNode ??= CurrentRoomOrArea;

        return FindSuitableParent(selectedNode, nodeSemantic);
    }

    /// <summary>
    /// Returns one parent per selected item, with duplicates removed by the set. Several items in
    /// the same room yield one entry. The array is empty when there is no project or no selection.
    /// </summary>
    public ISceneNode<Vector3>[] FindSuitableParents(string nodeSemantic)
    {
        var selectedItems = Model?.SelectedItems;
        if (selectedItems is null || selectedItems.Count == 0)
        {
            return Array.Empty<ISceneNode<Vector3>>();
        }

        var set = new HashSet<ISceneNode<Vector3>>(selectedItems.Count);
        foreach (var selectedItem in selectedItems)
        {
            // Items that are not scene nodes reach the overload as null.
            var suitableParent = FindSuitableParent(
                selectedItem as ISceneNode<Vector3>,
                nodeSemantic);

            if (suitableParent is not null)
            {
                set.Add(suitableParent);
            }
        }

        return set.ToArray();
    }

    /// <summary>
    /// Runs `base.Clear` first, then cancels background work, deactivates plugins and drops the
    /// clipboard if it holds this project. It then detaches every event handler and disposes the
    /// scene editor before nulling the model and cached view models.
    /// </summary>
    public override void Clear()
    {
        base.Clear();

        _messageClearCancellationTokenSource?.Cancel();

        CancelDimensionsRegeneration();
        CancelOverlayUpdate();
        if (_resultsOverviewCancellationTokenSource != null)
        {
            _resultsOverviewCancellationTokenSource.Cancel();
            _resultsOverviewCancellationTokenSource.Dispose();
            _resultsOverviewCancellationTokenSource = null;
        }

        var project = Model;
        if (project is not null)
        {
            // Plugins are deactivated before `Model` is set to null further down, because each
            // plugin receives the project.
            foreach (var plugin in Helper.ActivePlugins(project))
            {
                plugin.OnDeactivated(this, project);
            }

            // The clipboard is emptied only when its content came from this project.
            if (_clipboardService.Clipboard?.Project == project)
            {
                _clipboardService.Clipboard = null;
            }
        }

        PropertyChangedEventManager.RemoveListener(ApplicationSettings.Instance, this, string.Empty);

        _animationManager.StopAndClear();
        _animationManager.AnimationDone -= OnAnimationDone;
        _animationManager.AnimationAdded -= OnAnimationAdded;
        RemoveManipulationNodes();

        RegisterChangesForNodesWithDimensions(false);

        Snapper.Settings.IgnoredNodes.Clear();
        
        // Both handlers are removed from every observer. Removing a handler that was never
        // attached leaves a C# event unchanged. Node factories additionally lose their
        // `AddNodeToEditor` callback and three event subscriptions.
        foreach (var observer in _observers)
        {
            if (observer is not null)
            {
                observer.PropertyChanged -= OnNodeFactoryPropertyChanged;
                observer.PropertyChanged -= OnManipulatorPropertyChanged;
            }

            if (observer is SceneNodeFactory<Vector3>)
            {
                (observer as SceneNodeFactory<Vector3>).AddNodeToEditor = null;

                var newObserver = observer as SceneNodeFactory<Vector3>;
                newObserver.EditorData.PointConfirmed -= OnEditorDataPointChanged;
                newObserver.ModellingCanceled -= OnFactoryModellingCanceled;
                newObserver.ModellingFinished -= OnFactoryModellingFinished;
            }
        }

        _observers.ClearOneByOne();
        _snapper.PropertyChanged -= OnSnapperPropertyChanged;
        _snapper.SceneNodeIndexGetter = null;
        _snapper.Settings.HitTestPredicate = null;

        _trackball.TransformChanged -= OnTrackballTransformChanged;

        if (_sceneEditor is not null)
        {
            _sceneEditor.SceneViewerMouseLeftButtonUp -= OnSceneViewerMouseLeftButtonUp;
            _sceneEditor.SceneViewerMouseLeftButtonDown -= OnSceneViewerMouseLeftButtonDown;
            SceneEditor.SceneViewerMouseRightButtonUp -= OnSceneViewerMouseButtonUp;
            SceneEditor.SceneViewerMouseMiddleButtonUp -= OnSceneViewerMouseButtonUp;
            _sceneEditor.SceneViewerMouseRightButtonDown -= OnSceneViewerMouseRightButtonDown;
            _sceneEditor.PropertyChanging -= OnSceneViewerPropertyChanging;
            _sceneEditor.PropertyChanged -= OnSceneViewerPropertyChanged;
            // Selection handlers are detached before the selected and highlighted collections are
            // cleared, so clearing them does not reach `OnSelectedNodesChanged` or
            // `OnHighlightedNodesChanged`.
            _sceneEditor.SceneManager.SelectedNodes.CollectionChanged -= OnSelectedNodesChanged;
            _sceneEditor.SceneManager.HighlightedNodes.CollectionChanged -= OnHighlightedNodesChanged;
            _sceneEditor.SceneManager.Scene = null;
            _sceneEditor.SceneManager.SelectedNodes.Clear();
            _sceneEditor.SceneManager.HighlightedNodes.Clear();
            _sceneEditor.Dispose();
            _sceneEditor.ClearProjectEditor();
        }

        // The timer is unhooked and stopped before the reference is dropped, so a queued tick
        // cannot call back into a cleared view model.
        if (_propertiesControlValueTimer != null)
        {
            _propertiesControlValueTimer.Tick -= OnPropertiesControlValueTimer;
            _propertiesControlValueTimer.Stop();
            _propertiesControlValueTimer = null;
        }

        ClearCommands();
        _contextMenuCommands?.Clear();

        foreach (var viewModel in _statusBarViewModels)
        {
            viewModel.Clear();
        }

        _statusBarViewModels.Clear();

        Model = null;

        if (TreeViewModel != null)
        {
            TreeViewModel.Clear();
            TreeViewModel = null;
        }

        _commandGroups.Clear();
        _contextMenuCommands?.Clear();
        CurrentArea = null;
        CurrentBuilding = null;
        CurrentLevel = null;
        CurrentRoom = null;
        CurrentRoomOrArea = null;
        foreach (var gridNodeOnSurface in _manipulatedGridNodeOnSurfaceFactories)
        {
            gridNodeOnSurface.SurfaceNode.PropertyChanged -= OnGridNodeOnSurfacePropertyChanged;
        }

        _manipulatedGridNodeOnSurfaceFactories.Clear();
        _propertyChangedHandlers.Clear();
        _selectedItemsViewModel.Clear();

        if (CADProvider.Instance != null)
        {
            CADProvider.Instance.Attached -= OnCadProviderAttached;
        }

        SelectedItem = null;
        _lastSelectedNode = null;

        if (_currentAreaSizeViewModel != null)
        {
            _currentAreaSizeViewModel.Clear();
            _currentAreaSizeViewModel = null;
        }

        if (_resultsViewModel != null)
        {
            _resultsViewModel.Clear();
            _resultsViewModel = null;
        }

        _lightCalculator = null;

        if (_lightSceneListener != null)
        {
            _lightSceneListener.MarkNodeComputationObsolete -= OnLightSceneListenerMarkNodeComputationObsolete;
            _lightSceneListener.ClearNodeComputation -= OnLightSceneListenerClearNodeComputation;
            _lightSceneListener.UpdateViewModeMinMaxIllumination -= OnLightSceneListenerUpdateViewModeMinMaxIllumination;
            _lightSceneListener = null;
        }

        if (_cadDrawingService is not null)
        {
            _cadDrawingService.CADDrawingChanged -= OnCADDrawingChanged;
            // The CAD service is disposed only if it implements `IDisposable`; its change event is
            // unhooked either way.
            if (_cadDrawingService is IDisposable cadService)
            {
                cadService.Dispose();
            }
            _cadDrawingService = null;
        }
    }

    /// <summary>
    /// Handlers are kept in a list per semantic. Only the first handler for a semantic triggers a
    /// walk of the whole scene to register semantic change tracking. The set passed in starts that
    /// walk with nothing visited. Adding the same handler twice stores it twice.
    /// </summary>
    public void AddNodePropertyChangedHandler(string semantic,
        Action<ProjectViewModel, ISceneNode<Vector3>, PropertyChangedEventArgs> propertyChangedHandler)
    {
        if (!_propertyChangedHandlers.TryGetValue(semantic, out var handlers))
        {
            handlers = new List<Action<ProjectViewModel, ISceneNode<Vector3>, PropertyChangedEventArgs>>();
            _propertyChangedHandlers.Add(semantic, handlers);

            RegisterSceneNodeSemanticChanges(true, Model?.Scene(), new HashSet<ISceneNode<Vector3>>());
        }

        handlers.Add(propertyChangedHandler);
    }

    public void RemoveNodePropertyChangedHandler(string semantic,
        Action<ProjectViewModel, ISceneNode<Vector3>, PropertyChangedEventArgs> propertyChangedHandler)
    {
        if (!_propertyChangedHandlers.TryGetValue(semantic, out var handlers))
        {
            return;
        }

        // `List.Remove` takes out one occurrence, so a handler added twice must be removed twice.
        handlers.Remove(propertyChangedHandler);

        // When the last handler for a semantic goes, its entry is deleted and the scene-wide
        // tracking is unregistered.
        if (handlers.Count == 0)
        {
            _propertyChangedHandlers.Remove(semantic);

            RegisterSceneNodeSemanticChanges(false, Model?.Scene(), new HashSet<ISceneNode<Vector3>>());
        }
    }

    /// <summary>
    /// The offset is the negated position of the helper's bounding box. For example, a box at (100,
    /// 50, 0) gives (-100, -50, 0). The result is zero when there is no model or the helper returns
    /// no box.
    /// </summary>
    public Vector3 GetComputationOffset()
    {
        var offset = Vector3.Zero;
        var bBox = Helper.GetBoundingBoxForOffset(Model?.Scene());
        if (bBox is not null)
        {
            offset = -bBox.Position;
        }

        return offset;
    }

    /// <summary>
    /// The node defaults to the current room or area. The axis node and the snapper's local space
    /// take its global transformation, which is null when both are null. The working plane is
    /// updated only when a project and a working plane exist.
    /// </summary>
    public void PlaceAxisNode(ISceneNode<Vector3> sceneNode, ICameraNode<Vector3> cameraNode)
    {
        sceneNode ??= CurrentRoomOrArea;

        var globalTransformation = sceneNode?.GlobalTransformation;

        if (_axisNode is not null)
        {
            _axisNode.Transformation = globalTransformation;
        }

        if (_snapper is not null)
        {
            _snapper.LocalSpaceTransformation = globalTransformation;
        }

        var project = Model;
        if (project is null ||
            _sceneEditor?.WorkingPlane is null)
        {
            return;
        }

        // The working-plane change runs under `project.ActionStack.Suppress()`, and the using
        // block ends that suppression even if an exception occurs.
        using (project.ActionStack.Suppress())
        {
            // The camera defaults to the current viewer's camera. It is cast to
            // `OrthographicCameraNode`, so a perspective camera reaches
            // `AppendCameraTransformation` as null.
            cameraNode ??= SceneEditor?.CurrentRenderWindow?.SceneViewer.Camera;
            var selectedBoundingBox = CurrentRoomOrArea?.GlobalBoundingBox;
            globalTransformation = AppendCameraTransformation(
                globalTransformation,
                cameraNode as OrthographicCameraNode,
                selectedBoundingBox);

            DoSetWorkingPlaneTransformation(globalTransformation);
        }
    }
}
