/*
 * Pastes the clipboard's scene nodes into this project as an undoable paste, and also decides when
 * redo is available. The copied nodes must share one parent and one semantic, and a paste from
 * another project needs the same active plugins by Id. Each original and its descendants get a
 * temporary copy id, and clones are matched back to originals by that id. Each copied node is
 * cloned into each target parent, and the ids are used to carry computation-mode values across and
 * to relink grid surfaces and roof bases to clones in the same target. The clones are then either
 * dragged with the translator while the transaction stays open, or inserted or offset directly
 * with the transaction closed. Finally affected buildings are regenerated, views are recreated,
 * and the copy ids are cleared from both originals and clones.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.IO;
using LorsaRa.Common.MVVM;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Geometry;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;
using Microsoft.Xaml.Behaviors;
using System;
using System.Collections.Generic;
using System.Linq;
using BuildingDesign.Plugin;
using BuildingDesign.Roof;
using BuildingDesign.Services;
using SharpDX.Direct3D9;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls.Primitives;
using BuildingDesign.Computations;
using BuildingDesign;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using MessageBox = System.Windows.MessageBox;
using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;

namespace BuildingDesign.Project
{
    public partial class ProjectViewModel :
        SimpleViewModelBase<Project>, IWeakEventListener
    {
        /// <summary>
        /// canEnableTranslator asks for drag-to-place mode; the method turns it off when more than
        /// one target is chosen or nothing was cloned.
        /// </summary>
        private void DoClipboardPaste(bool canEnableTranslator)
        {
            var clipboardData = _clipboardService.Clipboard;
            var selectionNodes = clipboardData?.SceneNodes;

            // Stops when the clipboard or its node list is empty.
            if (selectionNodes.IsNullOrEmpty())
            {
                return;
            }

            var isPastedToAnotherProject = false;

            // Different projects need identical active plugin sets, compared by Id; otherwise an
            // error is shown and nothing is pasted.
            if (clipboardData.Project != Model)
            {
                isPastedToAnotherProject = true;

                var activePlugins = Helper.ActivePlugins(Model);
                var clipboardDataPlugins = Helper.ActivePlugins(clipboardData.Project);

                if (!activePlugins.AreEqual(
                        clipboardDataPlugins,
                        (a, b) => string.Equals(a.Id, b.Id)))
                {
                    NavigationService.Current.ShowErrorMessageBox(Properties.Resources.CopyPasteInvalidModulesError);
                    return;
                }
            }

            //All nodes must have the same parent
            var selectionParentNode = selectionNodes[0].Parent;

            // Mixed parents or mixed semantics end the paste silently, without a message.
            if (!selectionNodes.All(n => n.Parent == selectionParentNode))
            {
                return;
            }

            //All nodes must have same semantic
            var snSnapChild = Helper.Semantic(selectionNodes[0]);
            if (!selectionNodes.All(n => string.Equals(Helper.Semantic(n), snSnapChild)))
            {
                return;
            }

            // Ids are numbered from 0 in ThisAndAllChildren order. For example, A with child A1
            // and then B gives A=0, A1=1, B=2. If A1 is a GridNodeOnSurfaceFactory with surface S,
            // S takes 2 and B takes 3.
            var copyId = 0;

            foreach (var firstNode in selectionNodes.SelectMany(i => i.ThisAndAllChildren()))
            {
                var firstNodeDP = firstNode.DP;

                firstNodeDP.SetValueFast(Helper.CopyIdProperty, copyId++);

                if (firstNode is GridNodeOnSurfaceFactory)
                {
                    var riSurface = firstNode as GridNodeOnSurfaceFactory;
                    if (riSurface is not null && riSurface.SurfaceNode != null)
                    {
                        var snSurface = riSurface.SurfaceNode;
                        var snSurfaceDP = snSurface.DP;

                        snSurfaceDP.SetValueFast(Helper.CopyIdProperty, copyId++);
                    }
                }
            }

            // The original parent's semantic is normalized by CheckWallSemantic so it can be
            // compared with the selected nodes' semantics; it is null when there is no parent.
            var copiedSelectionParentNodeSemantic = selectionParentNode.IsNull()
                ? null
                : Helper.CheckWallSemantic(Helper.Semantic(selectionParentNode));

            var targetParentNodes = new List<ISceneNode<Vector3>>();

            var canBeTranslated = canEnableTranslator;

            ISceneNode<Vector3>[] selectedNodes = Model.SelectedItems.OfType<ISceneNode<Vector3>>().ToArray();

            if (selectedNodes.Length != 0)
            {
                // When every selected node has the same normalized semantic as the original
                // parent, each one becomes a target. Two or more targets rule out dragging.
                if (selectedNodes.All(n => Helper.CheckWallSemantic(Helper.Semantic(n)) ==
                                            copiedSelectionParentNodeSemantic))
                {
                    targetParentNodes.AddRange(selectedNodes);
                    if (targetParentNodes.Count > 1)
                    {
                        canBeTranslated = false;
                    }
                }
                else
                {
                    // Otherwise the semantic parents of the copied semantic are tried in the order
                    // returned. The first selected node that has an ancestor with that semantic
                    // supplies the single target, and the search stops.
                    foreach (Tuple<string, int> semanticParent in Helper.GetSemanticParents(snSnapChild))
                    {
                        // sometimes a single node is selected -> so only use the first targetParentNode
                        foreach (var node in selectedNodes)
                        {
                            var parent = Helper.FindSemanticParent(node, semanticParent.Item1);
                            if (parent != null)
                            {
                                targetParentNodes.Add(parent);
                                break;
                            }
                        }

                        if (targetParentNodes.Count > 0)
                        {
                            break;
                        }
                    }
                }
            }
            else
            {
                // With nothing selected, a paste from another project is refused because the
                // original parent belongs to that project. Within the same project, the original
                // parent becomes the target.
                if (isPastedToAnotherProject)
                {
                    NavigationService.Current.ShowErrorMessageBox(Properties.Resources.CantPasteNodes);
                    return;
                }

                if (selectionParentNode is not null)
                {
                    targetParentNodes.Add(selectionParentNode);
                }
            }

            //At least 1 target parent must be present
            if (targetParentNodes.Count == 0)
            {
                return;
            }

            // All changes from here on form one undo step. The transaction is kept in a field
            // because drag mode leaves it open when this method returns.
            _actionTransaction = Model.ActionStack.BeginTransaction(LorsaRa.UI.WPF.Properties.Resources.Copy);

            var copyPasteData = new List<CopyPasteData>();

            foreach (var targetNode in targetParentNodes)
            {
                // GridNodeFactory targets receive no clones.
                if (targetNode is GridNodeFactory)
                {
                    continue;
                }

                foreach (var copiedNode in selectionNodes)
                {
                    // Clones that fail are skipped, so the list holds at most targets × copied
                    // nodes entries, ordered by target. For example, 2 targets and 3 nodes give up
                    // to 6 entries.
                    var pastedNode = copiedNode.CloneOrDefault();
                    if (pastedNode.IsNull())
                    {
                        continue;
                    }

                    copyPasteData.Add(new CopyPasteData(targetNode, copiedNode, pastedNode));
                }
            }

            var modes = Model.ComputationModes();

            if (modes is not null)
            {
                foreach (var mode in modes)
                {
                    // Copies each computation mode's value from an original to every clone with
                    // the same copy id, one in each target.
                    foreach (var node in selectionNodes.SelectMany(n =>
                                 n.ThisAndAllChildren()))
                    {
                        // Only originals that have a value for this mode are copied; clones of the
                        // others keep whatever CloneOrDefault gave them.
                        if (mode.HasValue(node))
                        {
                            var nodeCopyId = node.Value<int>(Helper.CopyIdProperty);

                            var oldValue = mode.GetValue(node, false);

                            foreach (var pastedNode in copyPasteData.Select(i => i.PastedNode)
                                .SelectMany(n => n.ThisAndAllChildren())
                                .Where(n2 =>
                                    n2.Value<int>(Helper.CopyIdProperty) ==
                                    nodeCopyId))
                            {
                                mode.SetValue(pastedNode, oldValue);
                            }
                        }
                    }
                }
            }

            // Flattens every clone and its descendants; the relinking below searches this array.
            var updatedPastedNodes = copyPasteData.Select(i => i.PastedNode)
                .SelectMany(n => n.ThisAndAllChildren()).ToArray();

            // The target of each pasted node: links are repointed to the clones in the same target.
            var pastedNodeTargets = copyPasteData.SelectMany(i => i.PastedNode.ThisAndAllChildren(),
                (i, n) => (Node: n, i.TargetNode)).ToDictionary(p => p.Node, p => p.TargetNode);

            //Update GridOnSurface
            foreach (var gridNodeOnSurface in updatedPastedNodes.OfType<GridNodeOnSurfaceFactory>())
            {
                if (gridNodeOnSurface.SurfaceNode is not null)
                {
                    // The copyId local is reused here to hold the surface's id; a negative id
                    // means no match is attempted.
                    copyId = (int)(gridNodeOnSurface.SurfaceNode as DynamicProperties).GetValue(
                        Helper.CopyIdProperty, true);

                    if (copyId >= 0)
                    {
                        // Takes the first geometry clone with the surface's id in the same target,
                        // so a grid pasted into T1 links to T1's surface clone and not T2's. When
                        // none is found the link stays on the original surface.
                        var selectedNode = updatedPastedNodes.OfType<IGeometryNode<Vector3>>().Where(n =>
                            (int)(n as DynamicProperties).GetValue(Helper.CopyIdProperty, true) ==
                            copyId && pastedNodeTargets[n] == pastedNodeTargets[gridNodeOnSurface]).FirstOrDefault();

                        if (selectedNode is not null)
                        {
                            gridNodeOnSurface.SurfaceNode = selectedNode;
                        }
                    }
                }
            }

            //Update RoofNodeBaseNode

            foreach (var roof in updatedPastedNodes.OfType<RoofNode>())
            {
                // A roof's base node is relinked the same way, by copy id within the same target;
                // with no match it keeps the original base.
                var baseNodeCopyId = roof.BaseNode.Value<int>(Helper.CopyIdProperty);

                var selectedNode = updatedPastedNodes
                    .Where(n => n.Value<int>(Helper.CopyIdProperty) == baseNodeCopyId &&
                        pastedNodeTargets[n] == pastedNodeTargets[roof]).FirstOrDefault() as
                    IGeometryNode;

                if (selectedNode is not null)
                {
                    roof.BaseNode = selectedNode;
                }
            }


            var renderWindow = _sceneEditor.CurrentRenderWindow;

            // With nothing pasted there is nothing to drag, so the transaction is closed below.
            if (copyPasteData.Count == 0)
            {
                canBeTranslated = false;
            }

            if (canBeTranslated)
            {
                // Taken before the loop because the working plane below is set from the first
                // clone.
                var directionForOthers = copyPasteData[0].PastedNode;

                int index = 1;
                foreach (var copyPasteItem in copyPasteData)
                {
                    SetPastedNodeNameOrPosition(copyPasteItem);

                    // A clone is inserted after the last selected node in its target, or after the
                    // copied node, and index grows each time so clones keep their order. For
                    // example, a last selected node at 4 puts the clones at 5, 6 and so on. When
                    // neither node is found, IndexOf gives -1 and the clones go to 0, 1 and so on.
                    var indexInTarget =
                        copyPasteItem.TargetNode.Children.IndexOf(
                            SceneManager.SelectedNodes.LastOrDefault());

                    if (indexInTarget < 0)
                    {
                        indexInTarget = copyPasteItem.TargetNode.Children.IndexOf(copyPasteItem.CopiedNode);
                    }

                    copyPasteItem.TargetNode.AddChildAccordingToIsGenerated(copyPasteItem.PastedNode, indexInTarget + index++);
                }

                //Set WorkingPlane
                SetWorkingPlaneTransformationFromNode(directionForOthers);

                Snapper.ProjectOnWorkingPlane = true;
                ProjectCursorPositionToWorkingPlane();

                // Dragging starts only when a Translator exists; the transaction stays open either
                // way.
                if (Translator is not null)
                {
                    StartDragging(copyPasteData.Select(i => i.PastedNode).ToArray());
                }

                RemoveManipulationNodes();
            }
            else
            {
                var indexOffset = 1;
                foreach (var copyPasteItem in copyPasteData)
                {
                    SetPastedNodeNameOrPosition(copyPasteItem);

                    ISceneNode<Vector3> targetNodeParent = copyPasteItem.TargetNode;
                    ISceneNode<Vector3> pastedNode = copyPasteItem.PastedNode;

                    // Offsets are keyed by the copied semantic; TryGetValue leaves offset at its
                    // default when no entry exists.
                    CopyPasteOffsets.TryGetValue(snSnapChild, out Vector3 offset);

                    // Pasting into a different parent, or with a zero offset, is a plain
                    // insertion. Pasting into the same parent with an offset places the clone at
                    // offset.Norm along offset.Normalized through AddAndMoveByOthers.
                    if (copyPasteItem.CopiedNode.Parent != targetNodeParent || offset.IsZero)
                    {
                        var indexInTarget =
                            copyPasteItem.TargetNode.Children.IndexOf(
                                SceneManager.SelectedNodes.LastOrDefault());

                        // indexOffset only advances when the last selected node is found;
                        // otherwise -1 is passed as the insertion index.
                        if (indexInTarget >= 0)
                        {
                            indexInTarget += indexOffset++;
                        }

                        copyPasteItem.TargetNode.AddChildAccordingToIsGenerated(pastedNode, indexInTarget);
                    }
                    else
                    {
                        Helper.AddAndMoveByOthers(pastedNode, targetNodeParent, targetNodeParent,
                            offset.Norm, offset.Normalized, -1, snSnapChild);
                    }
                }

                // After CTRL + V, selection should change to the pasted objects -> so do this in a delayed way
                Model.SelectedItems.SetFrom(copyPasteData.Select(i => i.PastedNode).OfType<object>().ToArray(), 50);
            }

            for (int i = 0; i < copyPasteData.Count; i++)
            {
                // Targets whose geometry mesh depends on the pasted semantic are queued for
                // regeneration; OnNodePasted then runs for each original and clone pair.
                if (AffectsGeometryMesh(Helper.Semantic(copyPasteData[i].PastedNode)))
                {
                    _buildingsToRegenerate.Add(copyPasteData[i].TargetNode);
                }

                OnNodePasted(copyPasteData[i].CopiedNode, copyPasteData[i].PastedNode);
            }

            if (!canBeTranslated)
            {
                // Outside drag mode the paste is complete, so the transaction is disposed and the
                // field is cleared.
                LorsaRa.Common.Helper.DisposeAndClear(ref _actionTransaction);
            }

            RegenerateBuildingsToRegenerate();

            Model.UpdateSceneLayers();

            if (renderWindow is not null)
            {
                foreach (var item in copyPasteData)
                {
                    // Each top-level clone is queued for view recreation in the current render
                    // window, if there is one.
                    renderWindow.SceneViewer.EnqueViewRecreation(item.PastedNode);
                }
            }

            // Clear node copy ids
            foreach (var node in updatedPastedNodes.SelectMany(i => i.ThisAndAllChildren()))
            {
                // Ids are cleared from clones and their surface nodes so stale numbers cannot
                // match anything in a later paste.
                var modelNode = node as IHaveDynamicProperties;

                modelNode.DP.ClearValueFast(Helper.CopyIdProperty);

                var giosModelNode = modelNode as GridNodeOnSurfaceFactory;
                if (giosModelNode?.SurfaceNode != null)
                {
                    giosModelNode.SurfaceNode.DP.ClearValueFast(Helper.CopyIdProperty);
                }
            }

            // Clear node copy ids of the copied nodes

            foreach (var node in selectionNodes.SelectMany(i => i.ThisAndAllChildren()))
            {
                // The originals stay on the clipboard and may be pasted again, which renumbers
                // them, so their ids and their surfaces' ids are cleared too.
                var modelNode = node as IHaveDynamicProperties;

                modelNode.DP.ClearValueFast(Helper.CopyIdProperty);

                var giosModelNode = modelNode as GridNodeOnSurfaceFactory;
                if (giosModelNode?.SurfaceNode != null)
                {
                    giosModelNode.SurfaceNode.DP.ClearValueFast(Helper.CopyIdProperty);
                }
            }
        }

        /// <summary>
        /// Redo is unavailable while IsManipulatingOn is set or when there is no model; otherwise
        /// it follows the action stack's CanRedo.
        /// </summary>
        private bool OnCanRedo()
        {
            if (IsManipulatingOn)
            {
                return false;
            }

            var a = Model;

            return a is not null && a.ActionStack.CanRedo;
        }
    }
}
