
/*
 * Registers the project view model's relay commands into menu groups and holds the handlers for
 * several of them. InitCommandBindings builds a new map from menu group to command lists and fills
 * it with file, edit, camera and tree-view context-menu commands; AddCommands appends bindings
 * under a group looked up by id, skipping duplicates, and RemoveCommandBindings drops them again.
 * ModifyWorkingPlane wraps an action that changes the working plane so an active drag is
 * re-snapped afterwards. The other handlers start computations, open the computation overview, add
 * CAD objects and rooms, and disable evaluated points that lie inside solid geometry.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Documents;
using LorsaRa.Common.IO;
using LorsaRa.Common.MVVM;

using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Nodes;

using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;

using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.Properties;



using BuildingDesign.CAD;

using BuildingDesign.Computations;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Room;
using BuildingDesign.Room.Factories;

using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;

using Key = System.Windows.Input.Key;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace BuildingDesign.Project
{
    public partial class ProjectViewModel : SimpleViewModelBase<Project>, IWeakEventListener
    {
        private void ModifyWorkingPlane(Action action)
        {
            // Both observables being set means a translate-and-snap drag is active; only then is
            // the snapper and translator state saved, changed and restored around the action.
            if (_translator.Observable != null && _snapper.Observable != null)
            {
                var oldTranslatedNodes = _translator.TranslatedNodes;
                // The dragged nodes are detached while the action runs, so the working-plane
                // change does not move them.
                _translator.TranslatedNodes = null;

                action();

                var oldIgnoredNodes = Snapper.Settings.IgnoredNodes.ToArray();

                Snapper.Settings.IgnoredNodes.Clear();
                // During re-snapping the snapper ignores the nodes in _ignoredNodesCache instead
                // of its usual set; the old set is copied to an array first so it can be put back.
                Snapper.Settings.IgnoredNodes.Add(_ignoredNodesCache);

                var oldTypes = Snapper.EnabledSnapTypes;
                // Every snap type is enabled for this one update, whatever the user has switched
                // off.
                Snapper.EnabledSnapTypes = SnapPointType.All;

                if (_cursorPosition.HasValue)
                {
                    Snapper.Update(_cursorPosition.Value, true);
                }
                else
                {
                    // Without a known cursor position the snapper re-snaps from the position it
                    // last saw.
                    Snapper.UpdateFromOldCursorPosition();
                }

                Snapper.EnabledSnapTypes = oldTypes;

                Snapper.Settings.IgnoredNodes.Clear();
                Snapper.Settings.IgnoredNodes.Add(oldIgnoredNodes);
                // The cache only applies to this re-snap and is emptied once the normal ignored
                // nodes are back.
                _ignoredNodesCache.Clear();

                // The translator's reference positions are reset to the newly snapped point, so
                // the next mouse move measures from there rather than from the pre-change point.
                _translator.UpdatePreviousPosition();
                _translator.UpdateMouseDownPosition();

                _translator.TranslatedNodes = oldTranslatedNodes;
            }
            else
            {
                // With no drag in progress the action needs no snapper or translator handling.
                action();
            }
        }

        private void InitCommandBindings()
        {
            // A new map is built on each call, so earlier group registrations are discarded.
            _commandGroups = new Dictionary<MenuGroup, List<ToolBarCommands>>();

            AddFileCommands();
            AddEditCommands();
            AddCameraCommands();
            AddTreeViewContextMenuCommands();
        }

        private void AddCommands(string menuGroupId, params IRelayCommand[] commands)
        {
            // Wraps the commands with ToolBarCommands.Create and passes them to the list-based
            // overload.
            AddCommands(menuGroupId, ToolBarCommands.Create(commands));
        }

        private void AddCommands(string menuGroupId, IEnumerable<ToolBarCommands> commands)
        {
            // The group must already exist in MenuGroup.AllMenuGroups; this code only creates the
            // command list for it, never the group.
            var group = MenuGroup.AllMenuGroups.First(g => g.Id == menuGroupId);
            if (!_commandGroups.TryGetValue(group, out var commandGroup))
            {
                commandGroup = new List<ToolBarCommands>();
                _commandGroups[group] = commandGroup;
            }

            foreach (var binding in commands)
            {
                // A binding with the same commands as an existing entry is skipped, so registering
                // the same commands twice leaves one entry. Bindings are otherwise appended, so
                // call order sets their order within the group.
                if (commandGroup.Any(c => c.HasSameCommands(binding)))
                    continue;

                commandGroup.Add(binding);
            }
        }

        private void RemoveCommandBindings(string menuGroupId, ToolBarCommands[] removedCommands)
        {
            var group = MenuGroup.AllMenuGroups.First(g => g.Id == menuGroupId);
            // A group that never received commands has nothing to remove and is left alone.
            if (!_commandGroups.TryGetValue(group, out var commandGroup))
                return;

            foreach (var command in removedCommands)
                commandGroup.Remove(i => i.HasSameCommands(command));
        }

        private void AddFileCommands()
        {
            // The Open, New, Save, SaveAs and Close commands are looked up by name on the shared
            // projects view model; Print is created by this view model. The three calls leave the
            // File group ordered Open, New, Save, SaveAs, Print, Close.
            var projectsViewModel = BuildingDesignInitialization.Instance.ProjectsViewModel;
            
            AddCommands(
                MenuGroup.FileGroupId,
                new[]
                {
                    projectsViewModel.Commands.FirstOrDefault("Open"),
                    projectsViewModel.Commands.FirstOrDefault("New"),
                    projectsViewModel.Commands.FirstOrDefault("Save"),
                    projectsViewModel.Commands.FirstOrDefault("SaveAs"),
                });

            AddCommands(
                MenuGroup.FileGroupId,
                new IRelayCommand[]
                {
                    Commands.Add<object>(OnPrint, OnCanPrint, "Print", Resources.ReportPrint_PrintCommand)
                });

            AddCommands(MenuGroup.FileGroupId, projectsViewModel.Commands.FirstOrDefault("Close"));
        }

        private void AddEditCommands()
        {
            // Each Commands.Add call registers a handler, its can-execute check, a command name
            // and a label. Paste and PasteAndDrag share OnCanClipboardPaste, and SaveScreenshot
            // has no can-execute check.
            AddCommands(
                MenuGroup.EditGroupId,
                new IRelayCommand[]
                {
                    Commands.Add(OnUndo, OnCanUndo, "Undo",
                        Resources.Undo),
                    Commands.Add(OnRedo, OnCanRedo, "Redo",
                        Resources.Redo),
                    null,
                    Commands.Add(OnClipboardCopy, OnCanClipboardCopy, "ClipboardCopy",
                        Resources.Copy),
                    Commands.Add(OnClipboardPaste, OnCanClipboardPaste, "ClipboardPaste",
                        Resources.Paste),
                    Commands.Add(OnClipboardPasteAndDrag, OnCanClipboardPaste, "ClipboardPasteAndDrag",
                        BuildingDesign.Properties.Resources.PasteAndDrag),
                    LorsaRa.Common.MVVM.Helper.AddRemoveCommand(Commands,
                        OnRemove,
                        OnCanRemove),
                    Commands.Add(OnRemovePoint, OnCanRemovePoint, "RemovePoint",
                        BuildingDesign.Properties.Resources.RemovePoint),
                    Commands.Add<object>(OnAddPoint, OnCanAddPoint, "AddPoint",
                        BuildingDesign.Properties.Resources.AddPoint),
                    null,
                    Commands.Add<string>(OnSettings, OnCanSettings, "Settings",
                        LorsaRa.Common.Properties.Resources.Group_Settings),
                    Commands.Add(OnSaveScreenshot, null, "SaveScreenshot",
                        BuildingDesign.Properties.Resources.SaveScreenshot)
                });
        }

        private void AddCameraCommands()
        {
            // The perspective and orthographic commands have no can-execute check. AutoZoom and
            // all six fixed-direction views share OnCanSetCameraView.
            AddCommands(
                MenuGroup.CameraGroupId,
                new IRelayCommand[]
                {
                    Commands.Add(
                        () => SetPerspectiveCamera(),
                        null,
                        "SetPerspectiveCamera",
                        BuildingDesign.Properties.Resources.SetPerspectiveCammera),
                    Commands.Add(
                        () => SetOrthoCamera(),
                        null,
                        "SetOrthoCamera",
                        BuildingDesign.Properties.Resources.SetOrthoCammera),
                    null,
                    Commands.Add(OnAutoZoomCamera, OnCanSetCameraView, "AutoZoomCamera",
                        BuildingDesign.Properties.Resources.AutoZoomCamera),
                    Commands.Add(OnZoomSelectedNodesCamera, OnCanZoomSelectedNodesCamera, "ZoomSelectedNodes",
                        BuildingDesign.Properties.Resources.ZoomSelectedNodes),
                    null,
                    Commands.Add(() => SetCameraView(CameraView.Front), OnCanSetCameraView, "SetCameraViewFront",
                        LorsaRa.Modelling.Properties.Resources.CameraView_Front),
                    Commands.Add(() => SetCameraView(CameraView.Back), OnCanSetCameraView, "SetCameraViewBack",
                        LorsaRa.Modelling.Properties.Resources.CameraView_Back),
                    Commands.Add(() => SetCameraView(CameraView.Left), OnCanSetCameraView, "SetCameraViewLeft",
                        LorsaRa.Modelling.Properties.Resources.CameraView_Left),
                    Commands.Add(() => SetCameraView(CameraView.Right), OnCanSetCameraView, "SetCameraViewRight",
                        LorsaRa.Modelling.Properties.Resources.CameraView_Right),
                    Commands.Add(() => SetCameraView(CameraView.Top), OnCanSetCameraView, "SetCameraViewTop",
                        LorsaRa.Modelling.Properties.Resources.CameraView_Top),
                    Commands.Add(() => SetCameraView(CameraView.Bottom), OnCanSetCameraView, "SetCameraViewBottom",
                        LorsaRa.Modelling.Properties.Resources.CameraView_Bottom),
                    Commands.Add(OnSetCameraViewFromSurface, OnCanSetCameraViewFromSurface,
                        "SetCameraViewFromSurface",
                        BuildingDesign.Properties.Resources.SetCameraViewFromSurface)
                });
        }

        private void AddTreeViewContextMenuCommands()
        {
            // These commands are registered by name but not added to any menu group; the
            // context-menu items below refer to them by those names.
            Commands.Add<object>(OnHideAllButThis, null, "HideAllButThis", BuildingDesign.Properties.Resources.HideAllButThis);
            Commands.Add<object>(OnEnableAll, null, "EnableAll", BuildingDesign.Properties.Resources.EnableAll);
            Commands.Add<object>(OnShowAll, null, "ShowAll", BuildingDesign.Properties.Resources.ShowAll);

            Commands.Add<object>(OnPackAllChildren, null, "PackAllChildren", BuildingDesign.Properties.Resources.PackAllChildren);
            Commands.Add<object>(OnUnpackAllChildren, null, "UnpackAllChildren", BuildingDesign.Properties.Resources.UnpackAllChildren);

            foreach (string name in new[] { "HideAllButThis", "EnableAll", "ShowAll" })
                _contextMenuCommands.Add(ContextMenuCommandItemData.CreateForNode(node => true, name, "Visibility", true));
            foreach (string name in new[] { "PackAllChildren", "UnpackAllChildren" })
                _contextMenuCommands.Add(ContextMenuCommandItemData.CreateForTreeViewItem(item => true, name, "Tree", true));
            _contextMenuCommands.Add(ContextMenuCommandItemData.CreateForNode(node => true, "RegeneratePositions", "Tree", true));
        }

        private bool OnCanAddCADObject()
        {
            // Adding a CAD object needs a current room or area and no running manipulation.
            if (CurrentRoomOrArea == null)
                return false;

            return !IsManipulatingOn;
        }

        private void OnAddCADObject()
        {
            // Manipulators are stopped before the wizard opens.
            StopManipulators();

            var data = new CADObjectWizardData(Model, CurrentRoomOrArea);
            // NavigateTo returns a nullable bool; false and null are both treated as a cancel.
            if (NavigationService.Current.NavigateTo(data, false) != true)
            {
                if (data.Object != null && data.Parent != null)
                {
                    // On cancel, an object the wizard had already inserted into its parent is
                    // removed again.
                    data.Parent.Children.Remove(data.Object);
                }

                OnWizardFinished(data, false);
            }
            else
            {
                var node = data.Object;
                if (node != null)
                {
                    // On success the selection is set from the new node before the creation and
                    // wizard-finished handlers run.
                    Model.SelectedItems.SetFrom(node);
                    OnNodeCreated(node);
                    OnWizardFinished(data, true);
                }
            }

            // The wizard data is cleared on both the cancel and the success path.
            data.Clear();
        }

        /// <summary>
        /// Computation is blocked during manipulation, while this project has a computation view
        /// model, when there is no room or area, or while any open project is computing.
        /// </summary>
        private bool OnCanCompute()
        {
            if (IsManipulatingOn)
                return false;

            if (ComputationViewModel != null)
                return false;

            if (CurrentRoomOrArea == null)
                return false;
            
            if (BuildingDesignInitialization.Instance.ProjectsViewModel.IsComputationRunningOnAnyProject())
                return false;

            return true;
        }

        private void OnCompute()
        {
            var room = CurrentRoomOrArea;
            // The room is checked again because the command can run without its can-execute check.
            if (room == null)
                return;

            // Passes no method id list, unlike the three typed compute handlers below.
            ComputeNode(room);
        }

        private void OnComputeArtificialIllumination()
        {
            var room = CurrentRoomOrArea;
            if (room == null)
                return;

            // When LightCalculator or its method list is null, ids is null.
            var ids = LightCalculator?.ComputationMethods?
                .Where(c => c.ComputationType == ComputationType.ArtificialLighting)
                .Select(c => c.Id)
                .ToArray();

            // With no artificial-lighting methods available the command does nothing and shows no
            // message.
            if (ids != null && ids.Any())
            {
                ComputeNode(room, ids);
            }
        }

        private void OnComputeDaylight()
        {
            var room = CurrentRoomOrArea;
            if (room == null)
                return;

            // Same pattern as the artificial-lighting handler, filtered to daylight methods.
            var ids = LightCalculator?.ComputationMethods?
                .Where(c => c.ComputationType == ComputationType.Daylight)
                .Select(c => c.Id)
                .ToArray();

            // No daylight methods means nothing is computed.
            if (ids != null && ids.Any())
            {
                ComputeNode(room, ids);
            }
        }

        private void OnComputeInsolation()
        {
            var room = CurrentRoomOrArea;
            if (room == null)
                return;

            // Same pattern again, filtered to insolation methods.
            var ids = LightCalculator?.ComputationMethods?
                .Where(c => c.ComputationType == ComputationType.Insolation)
                .Select(c => c.Id)
                .ToArray();

            if (ids != null && ids.Any())
            {
                // Only the ids of the insolation methods are passed, so other method types are not
                // run.
                ComputeNode(room, ids);
            }
        }

        private bool OnCanShowComputationOverview(object parameter)
        {
            return !IsManipulatingOn;
        }

        private void OnShowComputationOverview(object parameter)
        {
            var vm = new BuildingDesign.Computations.Summary.ViewModel(this)
            {
                Model = Model
            };

            // A parameter that is not a Type reaches SetSelectedIndexFromPageType as null.
            vm.SetSelectedIndexFromPageType(parameter as Type);

            // The regeneration is not awaited, so navigation to the overview follows straight
            // away.
            vm.RegenerateAsync();

            NavigationService.Current.NavigateTo(vm, true);
        }

        private bool OnCanDisableHiddenPoints()
        {
            if (Model == null)
                return false;

            return !IsManipulatingOn;
        }

        private void OnDisableHiddenPoints()
        {
            var epgs = GetEvaluatedPointsGroupFromSelectedItems();
            // Only evaluated-point groups found through the current selection are processed; with
            // none, the user gets a message and nothing changes.
            if (epgs.IsNullOrEmpty())
            {
                NavigationService.Current.ShowMessageBox(
                    BuildingDesign.Properties.Resources.NoEvaluatedPointsGroupsFound,
                    ApplicationInfo.Instance.Name);
                return;
            }

            // All point changes go into one undo transaction named after the command.
            using (Model.ActionStack.BeginTransaction(BuildingDesign.Properties.Resources.DisableHiddenPoints))
            {
                foreach (var epg in epgs)
                {
                    var roomOrArea = epg.FindSemanticParent("Room", "Area");
                    // A group without a Room or Area parent ends the whole method, so later groups
                    // in the list are not processed.
                    if (roomOrArea == null)
                        return;

                    List<ISceneNode<Vector3>> objects = new();
                    // Hiding candidates are the room's or area's direct "Object" children; an area
                    // also contributes its "BuildingGeometry" nodes.
                    var objs = roomOrArea.FindDirectSemanticChildren("Object");
                    if(!objs.IsNullOrEmpty())
                        objects.Add(objs);

                    if (roomOrArea.Semantic() == "Area")
                    {
                        var bgs = roomOrArea.FindSemanticChildren("BuildingGeometry", false);
                        if (!bgs.IsNullOrEmpty())
                            objects.Add(bgs);
                    }

                    // Every descendant of the candidates is searched, but only geometry nodes
                    // enabled in the structure with a non-null intersectable can hide a point.
                    var hidingObjects = objects
                        .SelectMany(go => go.ThisAndAllChildren())
                        .OfType<IGeometryNode<Vector3>>().Where(n => n.IsEnabledInStructure)
                        .Select(n => n.Intersectable)
                        .NonNull()
                        .ToArray();

                    foreach (var ep in epg.EvaluatedPoints)
                    {
                        // The point's position is the translation part of its global transform, so
                        // a transform that moves a point to (1, 2, 0.5) is tested at (1, 2, 0.5).
                        var pos = ep.GlobalTransformation.ToMatrixD3().Offset;

                        foreach (var node in hidingObjects)
                        {
                            // A point inside any solid, within a tolerance of 1e-6, is disabled,
                            // and the remaining solids are skipped. Points outside every solid
                            // keep their current state and are not re-enabled.
                            if (node.SolidContains(pos, 1e-6))
                            {
                                ep.IsEnabled = false;
                                break;
                            }
                        }
                    }
                }
            }
        }

        private bool OnCanAdd(object parameter)
        {
            // The parameter is ignored; adding is allowed whenever no manipulation is running.
            return !IsManipulatingOn;
        }

        private void OnAddRoom(object parameter)
        {
            // The first factory of type Factory is used. If there is none, null is passed on to
            // StartRoomFactory as it stands.
            var factory = Model.FactoryProvider.Factories.OfType<Factory>().FirstOrDefault();
            StartRoomFactory(factory, 0);
        }
    }
}
