/*
 * Reacts to the project's manipulators (observers) being switched on or off and routes weak events
 * from settings, plugins, scene viewers, computation modes and scene nodes. When a manipulator is
 * enabled, the handler clears manipulation nodes and disables the other observers. It adjusts the
 * snapper and working plane and opens an undo transaction on the project's ActionStack if none is
 * open. When the manipulator is disabled, it undoes those steps and disposes the transaction.
 * Values saved with ModellingHelper.PushValue while enabling are popped back while disabling, so
 * the two halves must stay paired.
 */
using LorsaRa.Common;
using static LorsaRa.Common.Actions.ActionStack;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Documents;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Lighting.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Properties;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Animations;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using BuildingDesign.Computations;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Plugin;
using BuildingDesign.Project.ViewMode;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using D3 = LorsaRa.Modelling.Scene.D3;

namespace BuildingDesign.Project
{
    //InitAndEvents.cs
    public partial class ProjectViewModel : SimpleViewModelBase<Project>, IWeakEventListener
    {
        #region Manipulators

        /// <summary>
        /// Only IsEnabled and Message changes matter here; while _skipManipulatorPropertyChange is
        /// set, every change is ignored, including enable and disable.
        /// </summary>
        void OnManipulatorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_skipManipulatorPropertyChange)
                return;

            var manipulator = sender as ObserverBase<Vector3>;
            var project = Model;

            if (e.PropertyName == nameof(manipulator.IsEnabled))
            {
                var selectedNode = SelectedItem as ISceneNode<Vector3>;
                // A D3.Selector never changes IsManipulatingOn; every other manipulator mirrors
                // its own enabled state into it.
                if (!(manipulator is D3.Selector))
                    IsManipulatingOn = manipulator.IsEnabled;

                var enabled = manipulator.IsEnabled;
                // Snap types are refreshed first on both enable and disable, so the branches below
                // already see the updated snap settings.
                UpdateEnabledSnapTypes();
                if (enabled)
                {
                    // Enabling clears the manipulation nodes unless _skipManipulationNodesUpdate
                    // is set; disabling always rebuilds them through UpdateManipulationNodes.
                    if (!_skipManipulationNodesUpdate)
                        RemoveManipulationNodes();
                    // A state-machine observer becomes ActiveFactory while enabled and is cleared
                    // on disable; other observers publish their Message instead, which matches the
                    // Message handling at the end of this method.
                    if (manipulator is ObservableWithStateMachine<Vector3>)
                        ActiveFactory = manipulator as ObservableWithStateMachine<Vector3>; //see also UpdateActiveFactory
                    else
                        ManipulatorMessage = manipulator.Message;
                }
                else
                {
                    UpdateManipulationNodes();
                    if (manipulator is ObservableWithStateMachine<Vector3>)
                        ActiveFactory = null;
                }

                // SemanticSelector is left out of the exclusivity step: any other manipulator
                // disables the remaining observers when enabled and restores their enabled flags
                // through PopIsEnabledOnObservers when disabled.
                if (!(manipulator is BuildingDesign.Opening.SemanticSelector))
                {
                    if (enabled)
                        DisableOtherObservers(manipulator);
                    else
                        PopIsEnabledOnObservers(manipulator);
                }

                // Recomputed with a null argument on every enable and every disable, whichever
                // manipulator type follows.
                _snapper.ProjectOnWorkingPlane = ShouldProjectOnWorkingPlane(null);
                // The selection-style manipulators share one path: a transaction named after the
                // translator resource and the current selection, cleared manipulation nodes and an
                // emptied snapper ignore list, with highlighting in the 3D view mode following the
                // enabled state.
                if (manipulator is PlanarGeometrySelector ||
                    manipulator is BuildingDesign.Opening.SemanticSelector ||
                    manipulator is AlignTranslator)
                {
                    if (enabled)
                    {
                        // If a transaction is already in progress, no new one is started and
                        // _actionTransaction is not replaced.
                        if (!project.ActionStack.IsTransactionInProgress)
                        {
                            var operationName = BuildingDesign.Helper.GetActionName(Resources.Translator, SceneEditor.SceneManager.SelectedNodes);

                            _actionTransaction = project.ActionStack.BeginTransaction(operationName);
                        }


                        RemoveManipulationNodes();
                        _snapper.Settings.IgnoredNodes.Clear();
                    }

                    Helper.ViewMode3D(project).EnableHighlighting = enabled;
                }
                else if (manipulator is D3.Translator)
                {
                    if (enabled)
                    {
                        // Perpendicular translation is refused as soon as any selected node has
                        // the semantic "Opening"; on disable, the first Translator in _observers
                        // gets it allowed again.
                        _translator.AllowPerpendicularTranslation = !SceneEditor.SceneManager.SelectedNodes.Any(n => Helper.Semantic(n) == "Opening");

                        // When perpendicular translation is enabled, the working plane is left as
                        // it is; all the plane adjustments below happen only in the planar case.
                        if (!(_translator.IsPerpendicularTranslationEnabled))
                        {
                            var cam = SceneEditor?.CurrentRenderWindow?.SceneViewer.Camera as LorsaRa.Modelling.Scene.Nodes.D3.OrthographicCameraNode;
                            // True only for an orthographic camera whose look direction is almost
                            // parallel to Vector3.E2. For unit vectors, a direction 5° off E2
                            // gives |dot| ≈ 0.996 and passes, while 10° gives ≈ 0.985 and fails.
                            bool camLooksAlongXorY = cam is not null && Math.Abs(cam.LookDirection.DotProduct(Vector3.E2)) > 0.99;

                            // handle moving manipulation nodes without moving the owner (snapping doors etc...)
                            if (!_translator.TranslatedNodes.IsNullOrEmpty() &&
                                LorsaRa.Modelling.Scene.Helper.IsFactoryManipulationNode(_translator.TranslatedNodes[0]))
                            {
                                // Stays false unless the opening-in-wall case below succeeds; in
                                // that case the generic rotation from the manipulation node is
                                // skipped.
                                bool openingWorkingPlaneSet = false;
                                // Applies only when exactly one item is selected, it is an Opening
                                // whose parent is a Wall, and the camera check above passed.
                                if (camLooksAlongXorY && project.SelectedItems.Count == 1 &&
                                    project.SelectedItems[0] is ISceneNode<Vector3> opening && Helper.Semantic(opening) == "Opening" &&
                                    opening.Parent != null && Helper.Semantic(opening.Parent) == "Wall")
                                {
                                    // applies for 2D floor plan orthogonal view looking at xy plane
                                    if (LorsaRa.Modelling.Scene.Nodes.Helper.ManipulationPointMoveConstraint(_translator.TranslatedNodes[0]).IsZero) // dragged manip node is 'human-entry' - move along the wall only
                                    {
                                        // Setting the working plane so that along the wall/datum direction.. Restored when translation finishes.
                                        var opiningWorkingPlane = PrepareWorkingPlaneForOpeningTranslation(selectedNode, false);
                                        // The current plane is saved under
                                        // "OrthoWallWorkingPlane"; the disable branch pops it with
                                        // TryPopValue, so the plane returns once the translation
                                        // finishes.
                                        _sceneEditor.ModellingHelper.PushValue("OrthoWallWorkingPlane", _sceneEditor.WorkingPlane); // restored after manipulation end.
                                        _sceneEditor.WorkingPlane = opiningWorkingPlane;

                                        // keeping opening (manipulator node) plane transformation - but now under new working plane
                                        DoSetWorkingPlaneTransformation(null);
                                        openingWorkingPlaneSet = true; // we are done
                                    }
                                }

                                // Reached for any factory manipulation node outside the
                                // single-opening case, and also for an opening whose manipulation
                                // point has a non-zero move constraint.
                                if (!openingWorkingPlaneSet)
                                {
                                    // otherwise the working plane is rotated based on the translated node
                                    SetWorkingPlaneTransformationFromFactoryManipulationNode(selectedNode, _translator.TranslatedNodes[0], cam == null);

                                    // Both the selected owners and the dragged manipulation nodes
                                    // are put on the snapper's ignore list, so the point being
                                    // moved cannot snap to itself or to its siblings.
                                    foreach (var item in SceneManager.SelectedNodes)
                                        AddNodeToSnapperIgnoredNodes(item);
                                    foreach (var item in _translator.TranslatedNodes)
                                        AddNodeToSnapperIgnoredNodes(item);// snapping with other/own manipulation nodes ruined translation taking 'into account the distance to translated manipulation point' due to translation of translated manipulation point by snapping.
                                }
                            }
                            else
                            {
                                // Same opening-in-wall test as above, but on the selected node
                                // itself rather than on a manipulation node, and with true passed
                                // to PrepareWorkingPlaneForOpeningTranslation; any other node just
                                // aligns the working plane to itself.
                                if (camLooksAlongXorY && Helper.Semantic(selectedNode) == "Opening" &&
                                    selectedNode.Parent != null && Helper.Semantic(selectedNode.Parent) == "Wall") // handle moving opening by mouse (dragging) in floor plan view
                                {
                                    // Setting the working plane so that along the wall/datum direction.. Restored when translation finishes.
                                    var opiningWorkingPlane = PrepareWorkingPlaneForOpeningTranslation(selectedNode, true);
                                    _sceneEditor.ModellingHelper.PushValue("OrthoWallWorkingPlane", _sceneEditor.WorkingPlane); // restored after manipulation end.
                                    _sceneEditor.WorkingPlane = opiningWorkingPlane;

                                    // keeping opening (manipulator node) plane transformation - but now under new working plane
                                    DoSetWorkingPlaneTransformation(null);
                                }
                                else
                                    SetWorkingPlaneTransformationFromNode(selectedNode);
                            }
                        }

                        // The working plane axes are shown for any translator, planar or not; the
                        // disable branch hides them again before the transaction is disposed.
                        Helper.SwitchSemanticNodes(_sceneEditor.WorkingPlane, "WorkingPlaneAxis", true);

                        // Enumerable.All is true for an empty sequence, so with no highlighted
                        // nodes the transaction is named as a geometry edit.
                        if (!project.ActionStack.IsTransactionInProgress)
                        {
                            string operationName = string.Empty;
                            // Geometry edit
                            if (SceneEditor.SceneManager.HighlightedNodes.All(n => LorsaRa.Modelling.Scene.Helper.IsFactoryManipulationNode(n)))
                                operationName = BuildingDesign.Helper.GetActionName(BuildingDesign.Properties.Resources.GeometryEditation, SceneEditor.SceneManager.SelectedNodes);
                            // Regular translator operation
                            else
                                operationName = BuildingDesign.Helper.GetActionName(Resources.Translator, SceneEditor.SceneManager.SelectedNodes);


                            _actionTransaction = project.ActionStack.BeginTransaction(operationName);
                        }
                    }
                    else
                    {
                        // TryPopValue makes this a no-op when no opening translation pushed a
                        // plane, so an ordinary translation keeps its current working plane.
                        if (_sceneEditor.ModellingHelper.TryPopValue<WorkingPlane<Vector3>>("OrthoWallWorkingPlane", out var wpPop))
                            _sceneEditor.WorkingPlane = wpPop;

                        // Restores the snapper hit-test flag only if one was pushed under that
                        // key; otherwise the setting is left untouched.
                        if (_sceneEditor.ModellingHelper.TryPopValue<bool>("HitTestSceneNodes", out var hit))
                            _snapper.Settings.HitTestSceneNodes = hit; // restore hit test option if changed


                        // Like the other TryPopValue calls, this restores the distance only if a
                        // value was pushed under this key; nothing in this handler pushes it.
                        if (_sceneEditor.ModellingHelper.TryPopValue<double>("MaxDistanceFromWorkingPlane", out var dist))
                            _snapper.MaxDistanceFromWorkingPlane = dist;

                        // Only the first Translator found among the observers is reset; any
                        // further translators keep their current flag.
                        var ts = _observers.OfType<D3.Translator>().FirstOrDefault();
                        if (ts != null)
                            ts.AllowPerpendicularTranslation = true;

                        PlaceAxisNode(null, null);
                        Helper.SwitchSemanticNodes(_sceneEditor.WorkingPlane, "WorkingPlaneAxis", false);
                    }

                }
                else if (manipulator is DirectionPointRotator)
                {
                    if (enabled)
                    {
                        // Both snapper flags are saved before they are forced on. The disable
                        // branch pops them with PopValue rather than TryPopValue, so every disable
                        // of this rotator relies on the matching enable having pushed them.
                        _sceneEditor.ModellingHelper.PushValue("HitTestSceneNodes", _snapper.Settings.HitTestSceneNodes);
                        _sceneEditor.ModellingHelper.PushValue("SnapToSceneNodes", _snapper.Settings.SnapToSceneNodes);

                        // Due to ground snapping
                        _snapper.Settings.SnapToSceneNodes = true;
                        _snapper.Settings.HitTestSceneNodes = true;


                        if (!project.ActionStack.IsTransactionInProgress)
                        {
                            var operationName = BuildingDesign.Helper.GetActionName(Resources.Rotator, SceneEditor.SceneManager.SelectedNodes);

                            _actionTransaction = project.ActionStack.BeginTransaction(operationName);
                        }
                    }
                    else
                    {
                        // Popped in the reverse order of the pushes, each into the same setting it
                        // was read from.
                        _snapper.Settings.SnapToSceneNodes = _sceneEditor.ModellingHelper.PopValue<bool>("SnapToSceneNodes");
                        _snapper.Settings.HitTestSceneNodes = _sceneEditor.ModellingHelper.PopValue<bool>("HitTestSceneNodes");

                    }
                }
                else if (manipulator is LorsaRa.Modelling.Scene.Rotator<Vector3>)
                {
                    // The branches are tested in order, so a manipulator that matches an earlier
                    // type never reaches this generic rotator branch.
                    if (enabled)
                    {
                        // As with the translator, the working plane is aligned to the selected
                        // node and its axis nodes are shown before the transaction opens.
                        SetWorkingPlaneTransformationFromNode(selectedNode);
                        Helper.SwitchSemanticNodes(_sceneEditor.WorkingPlane, "WorkingPlaneAxis", true);

                        if (!project.ActionStack.IsTransactionInProgress)
                        {
                            var operationName = BuildingDesign.Helper.GetActionName(Resources.Rotator, SceneEditor.SceneManager.SelectedNodes);
                            _actionTransaction = project.ActionStack.BeginTransaction(operationName);
                        }

                        // Snapping works in the space of the first selected node's parent, so this
                        // step needs at least one selected node, and that node must have a parent.
                        _snapper.LocalSpaceTransformation = SceneManager.SelectedNodes[0].Parent.GlobalTransformation.ToMatrixD3();
                    }
                    else
                    {
                        // Undoes any ignore-list entries for the selected nodes that were made
                        // while the rotation was active.
                        foreach (var item in SceneManager.SelectedNodes)
                            RemoveNodeFromSnapperIgnoredNodes(item);

                        PlaceAxisNode(null, null);
                        Helper.SwitchSemanticNodes(_sceneEditor.WorkingPlane, "WorkingPlaneAxis", false);


                        // The as-cast combined with ?. makes this a no-op unless the selected node
                        // is a GridNodeOnSurfaceFactory.
                        if (manipulator is GridNodeItemsRotator) // force generate, geometry must update in view mode if graphics changed etc...
                            (selectedNode as GridNodeOnSurfaceFactory)?.ForceRegenerate();
                    }
                }

                // Terminating actions
                // All 'Helper.SwitchSemanticNodes()' actions must be done before transaction is closed
                if (!enabled) LorsaRa.Common.Helper.DisposeAndClear(ref _actionTransaction);

                // Returning here keeps an IsEnabled change from also being treated as a Message
                // change.
                return;
            }

            // State-machine observers are skipped because their messages reach the view through
            // ActiveFactory instead.
            if (e.PropertyName == nameof(manipulator.Message) && !(manipulator is ObservableWithStateMachine<Vector3>))
                ManipulatorMessage = manipulator.Message;

        }

        #endregion

        /// <summary>
        /// True while _propertiesControlValueTimer is enabled, meaning the properties control has
        /// not yet been rebuilt from the timer.
        /// </summary>
        public bool WillRegeneratePropertiesControl()
        {
            return _propertiesControlValueTimer.IsEnabled;
        }



        /// <summary>
        /// Returns false when there is no model or scene. Otherwise it returns false as soon as one
        /// evaluated points group is enabled in the structure, has children and reports that its
        /// ObservedValue is not computed for it. Disabled or empty groups never block the result,
        /// so a scene with no such groups counts as fully computed.
        /// </summary>
        public bool IsAllComputed()
        {
            var project = Model;
            if (project == null)
                return false;


            var scene = project.Scene();
            if (scene == null)
                return false;

            foreach (var item in scene.FindSemanticPath("EvaluatedPointsGroup", false).OfType<IEvaluatedPointsGroup>())
                if (item.IsEnabledInStructure && item.Children.Count > 0 && !item.ObservedValue.IsComputed(item))
                    return false;

            return true;
        }


        /// <summary>
        /// Dispatches on the sender or the manager type, and the first matching branch wins. The
        /// method always returns true, so every delivered event is reported as handled.
        /// </summary>
        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            // A settings change refreshes the number formats and the editor background, then lets
            // the 3D view mode reload its own settings last.
            if (sender == ApplicationSettings.Instance)
            {
                UpdatePropertyProvidersNumberFormat();
                if (_sceneEditor != null && _sceneEditor.CurrentRenderWindow != null)
                {
                    _sceneEditor.CurrentRenderWindow.Host.BackgroundColor = ApplicationSettings.Instance.GetValue<LorsaRa.Common.Colors.IColor>(BuildingDesign.Helper.EditorBackgroundProperty);
                }

                var project = Model;
                if (project != null)
                    Helper.ViewMode3D(project)?.OnApplicationSettingsChanged(); // initialize after global settings and style settings
            }
            else if (managerType == typeof(CollectionChangedEventManager))
            {
                // Among collection changes, only a plugin list is handled; other collections fall
                // through with nothing done.
                if (sender is IList<IPlugin>)
                    OnProjectActivePluginsChanged(e as NotifyCollectionChangedEventArgs, false);
            }
            else if (sender is LorsaRa.Modelling.Scene.Viewers.ISceneViewer<Vector3>)
            {
                if (_sceneEditor != null && _trackball != null) // updates in 3D window
                {
                    var changedPropertyName = e.SinglePropertyName();

                    // An orthographic camera removes the CameraEdit trackball mode; any other
                    // camera adds it back unless it is already present.
                    if (!changedPropertyName.IsNullOrEmpty() && changedPropertyName == nameof(LorsaRa.Modelling.Scene.Viewers.ISceneViewer<Vector3>.Camera))
                    {
                        var windows = _sceneEditor.CurrentRenderWindow;
                        if (windows != null)
                        {
                            if (windows.SceneViewer.Camera is LorsaRa.Modelling.Scene.Nodes.D3.OrthographicCameraNode)
                                _trackball.AllowedModes.Remove(TrackballModes.CameraEdit);
                            else
                                _trackball.AllowedModes.AddNotContained(TrackballModes.CameraEdit);
                        }
                    }
                    else if (changedPropertyName == nameof(LorsaRa.Modelling.Scene.Viewers.ISceneViewer<Vector3>.WorldToViewport))
                    {
                        // The overlay is redrawn after a delay only when no mouse button is held
                        // and the camera is not being animated. During a drag or an animated move,
                        // the dimensions are removed at once instead.
                        bool noMouseButtonIsDown = !NavigationService.Current.IsMouseLeftButtonDown() && !NavigationService.Current.IsMouseRightButtonDown() && !NavigationService.Current.IsMouseMiddleButtonDown();
                        var cam = _sceneEditor.CurrentRenderWindow?.SceneViewer?.Camera;
                        if (noMouseButtonIsDown && cam != null && AnimationManager.GetObjectAnimation<IObjectAnimation>(cam) == null)
                            UpdateOverlayAfterWhile();
                        else 
                            _sceneEditor.DimensionHelper.RemoveDimensions(); // remove immediately
                    }
                }
            }

            // force regen charts/property controls on computations list selection.. Mode change etc...
            else if (sender is NotifyChangeListWithCurrent<Computations.Mode>)
            {
                var changedPropertyName = e.SinglePropertyName();
                // Changes to Current or CurrentIndex switch the illumination mesh to the selected
                // mode and rebuild the view. Any other change on this list clears the computed
                // values of every Area and of the Rooms found under each Area.
                if (changedPropertyName == nameof(NotifyChangeListWithCurrent<Computations.Mode>.Current) || changedPropertyName == nameof(NotifyChangeListWithCurrent<Computations.Mode>.CurrentIndex))
                {
                    var selMode = Computations.Helper.ComputationModes(Model).Current;
                    if (selMode != null)
                    {
                        // The mesh property is keyed by the mode's Id, so each computation mode
                        // shows its own illumination mesh; a null selection changes nothing.
                        Helper.ViewMode3D(Model).IlluminatedNodeViewer.GeometryMeshProperty = LorsaRa.Lighting.Scene.Nodes.Helper.IlluminatedMeshProperty.ForContext(selMode.Id); // switch to a different illumination mesh based on mode selected
                        _sceneEditor.CurrentRenderWindow?.SceneViewer.ForceCompleteViewRecreation(); // regenerate the illumination graphics on computation mode change
                    }
                }
                // force regen charts/property controls on computation results change
                else
                    foreach (var item in Helper.FindSemanticPath(Helper.Scene(Model), "Area", false))
                    {
                        LightCalculator.ClearComputedValues(item);
                        foreach (var subitem in Helper.FindSemanticPath(item, "Room", false))
                        {
                            LightCalculator.ClearComputedValues(subitem);
                        }
                    }
            }
            else if (sender is ISceneNode<Vector3>) // remove old node children and register new
            {
                // A node still attached to a parent just forwards the change. A detached node
                // forwards it only when Parent itself changed, after first unregistering its
                // semantic handlers; other changes on detached nodes are ignored.
                var node = sender as ISceneNode<Vector3>;
                if (node.Parent != null)
                    OnObservedNodePropertyChanged(sender, e as System.ComponentModel.PropertyChangedEventArgs);
                else if (e.SinglePropertyName() == nameof(node.Parent))
                {
                    // when removing from scene - to unsubscribe semantic node property changed handlers
                    RegisterSceneNodeSemanticChanges(false, node, new HashSet<ISceneNode<Vector3>>());
                    OnObservedNodePropertyChanged(sender, e as System.ComponentModel.PropertyChangedEventArgs);
                }
            }

            return true;
        }
    }

}
