/*
 * Implements the undo/redo handlers, the scene-tree commands and the screenshot command for the
 * project view model. Undo and redo attach a temporary PropertyChanged handler to the scene while
 * the action stack replays. The handler collects the buildings or removed nodes touched by the
 * replay. Afterwards the handlers refresh the current nodes, prune the selection, register the
 * scene changes and regenerate. Each tree command's can-execute check returns false while
 * IsManipulatingOn is set, and then checks the selection. Each execute handler wraps its scene
 * edits in one named ActionStack transaction, so the edit undoes as a single step.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.IO;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.Text;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D2;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using LorsaRa.Products;
using LorsaRa.Products.Electrical;
using BuildingDesign.Project.Tree;
using Microsoft.Win32;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BuildingDesign.Project
{
    using Resources = BuildingDesign.Properties.Resources;

    public partial class ProjectViewModel : SimpleViewModelBase<Project>, IWeakEventListener
    {
        #region Undo/Redo

        /// <summary>
        /// Replays the next action on the project's action stack, then refreshes any buildings
        /// whose geometry the replay touched.
        /// </summary>
        private void OnRedo()
        {
            // Local handler that only lives for the duration of Redo. It inspects the innermost
            // indexed-item change of each scene event. When an added or removed node has a
            // semantic that affects the geometry mesh, it queues that node's building in
            // _buildingsToRegenerate.
            void OnRedoScenePropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (!(LorsaRa.Common.Events.Helper.LastSubArguments(e) is IndexedItemsChangedEventArgs<int> arguments))
                    return;

                // A removed node has already left the tree, so its building is found through the
                // parent of the children list that raised the change. That list is the last of the
                // event's sub-senders.
                if (arguments.OldValue is ISceneNode<Vector3> oldScene && AffectsGeometryMesh(oldScene.Semantic()))
                {
                    if (LorsaRa.Common.Events.Helper.SubSenders(e).Last() is ParentChildrenList<ISceneNode<Vector3>, ISceneNode<Vector3>> parentChildrenList)
                    {
                        _buildingsToRegenerate.Add(parentChildrenList.Parent.Building());
                    }
                }
                if (arguments.NewValue is ISceneNode<Vector3> newScene && AffectsGeometryMesh(newScene.Semantic()))
                {
                    _buildingsToRegenerate.Add(newScene.Building());
                }
            }

            Project project = Model;
            ISceneNode<Vector3> scene = project.Scene();
            // The handler is attached only around Redo, so changes made later by the refresh steps
            // below are not collected.
            scene.PropertyChanged += OnRedoScenePropertyChanged;
            project.ActionStack.Redo();
            scene.PropertyChanged -= OnRedoScenePropertyChanged;

            // The selection and current-node updates run inside Suppress, so they are not recorded
            // as new actions on the stack the user just redid.
            using (project.ActionStack.Suppress())
            {
                UpdateCurrentNodes();
                RemoveInvalidSelectedNodes(project, scene);
            }
            // Each call to the regenerate methods below consumes the buildings collected by the
            // handler during Redo.
            RegisterSceneChanges(project, true);
            RegenerateBuildingsToRegenerate();
            RegenerateResultsOverviewAfterWhile();
        }

        /// <summary>
        /// Undo is unavailable during a manipulation or when no project is loaded.
        /// </summary>
        private bool OnCanUndo()
        {
            if (IsManipulatingOn)
            {
                return false;
            }

            Project project = Model;
            return project is not null && project.ActionStack.CanUndo;
        }

        /// <summary>
        /// Reverts the last action and re-registers the semantic changes of the nodes the revert
        /// removed.
        /// </summary>
        private void OnUndo()
        {
            Project project = Model;
            HashSet<ISceneNode<Vector3>> removedNodes = new HashSet<ISceneNode<Vector3>>();

            // Collects the nodes removed by the undo into removedNodes, for every event whose
            // innermost change has a scene node as its old value.
            void OnUndoScenePropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (LorsaRa.Common.Events.Helper.LastSubArguments(e) is IndexedItemsChangedEventArgs<int> arguments)
                {
                    if (arguments.OldValue is ISceneNode<Vector3> sceneNode)
                    {
                        // A node with no tree item is only followed further when it is a scenario
                        // still listed in the scene's scenarios. In that case every node returned
                        // by its NodesOfType(true, false) is collected.
                        if (TreeViewModel.FindTreeViewItem(sceneNode) == null)
                        {
                            if (sceneNode is Scenario scenario && Model.Scene().Scenarios().IndexOf(scenario) >= 0)
                            {
                                foreach (ISceneNode<Vector3> subNode in scenario.NodesOfType(true, false))
                                {
                                    removedNodes.Add(subNode);
                                }
                            }
                        }
                        else
                        {
                            // A node that still has a tree item is registered at once, with
                            // removedNodes passed as the collection argument.
                            RegisterSceneNodeSemanticChanges(false, sceneNode, removedNodes);
                        }
                    }
                }
            }

            ISceneNode<Vector3> scene = project.Scene();
            scene.PropertyChanged += OnUndoScenePropertyChanged;
            project.ActionStack.Undo();
            scene.PropertyChanged -= OnUndoScenePropertyChanged;

            // Same suppressed refresh as in OnRedo, so the cleanup does not add entries to the
            // action stack.
            using (project.ActionStack.Suppress())
            {
                UpdateCurrentNodes();
                RemoveInvalidSelectedNodes(project, scene);
            }
            // The removed nodes are registered only after the undo and the selection cleanup have
            // finished. semanticChangedNodes is a fresh set used just as the collection argument
            // of these calls.
            HashSet<ISceneNode<Vector3>> semanticChangedNodes = new HashSet<ISceneNode<Vector3>>();
            foreach (ISceneNode<Vector3> removedNode in removedNodes)
            {
                RegisterSceneNodeSemanticChanges(false, removedNode, semanticChangedNodes);
            }
            RegisterSceneChanges(project, true);
            RegenerateBuildingsToRegenerate();
            RegenerateResultsOverviewAfterWhile();
        }
        #endregion

        #region Scene Tree

        /// <summary>
        /// Block creation needs a non-empty selection. Every selected item must be a non-generated
        /// scene node whose semantic is in _canCreateBlockSemantics, and all must share one
        /// semantic. Selecting two nodes of different allowed semantics returns false at the second
        /// node.
        /// </summary>
        private bool OnCanCreateBlock()
        {
            if (IsManipulatingOn)
            {
                return false;
            }

            Project project = Model;
            if (project.IsNull() || project.SelectedItems.Count == 0)
            {
                return false;
            }

            string semantic = null;
            for (int i = 0; i < project.SelectedItems.Count; i++)
            {
                if (!(project.SelectedItems[i] is ISceneNode<Vector3> node) || node.IsGenerated() ||
                    !_canCreateBlockSemantics.Contains(node.Semantic()))
                {
                    return false;
                }
                // semantic is null only on the first pass, so from the second item on each
                // semantic is compared with the first one.
                if (semantic != null && semantic != node.Semantic())
                {
                    return false;
                }
                semantic = node.Semantic();
            }

            return true;
        }

        /// <summary>
        /// Groups the selected nodes into a new GroupNode named Block. The block is inserted under
        /// the parent of the first node after sorting, and becomes the only selected item.
        /// </summary>
        private void OnCreateBlock()
        {
            Project project = Model;
            using (project.ActionStack.BeginTransaction(Resources.CreateBlock))
            {
                GroupNode block = new GroupNode
                {
                    Name = Resources.Block
                };
                List<ISceneNode<Vector3>> children = project.SelectedItems.OfType<ISceneNode<Vector3>>().ToList();
                // Orders the nodes by the world position of their local origin, found by
                // transforming the zero vector. A node without a transformation counts as the
                // origin. X1 sorts ascending, then X3 descending, then X2 ascending. X1 and X3
                // values within 1e-12 count as equal. For example, origins (0,0,3) and (0,0,1) tie
                // on X1, and the one with X3 = 3 comes first.
                children.Sort((a, b) =>
                {
                    Vector3 pa = Vector3.Zero;
                    Vector3 pb = Vector3.Zero;
                    a.Transformation?.TransformPoint(ref pa);
                    b.Transformation?.TransformPoint(ref pb);
                    int cmp = DoubleHelper.Equal(pa.X1, pb.X1, 1e-12) ? 0 : pa.X1.CompareTo(pb.X1);
                    if (cmp != 0)
                    {
                        return cmp;
                    }
                    cmp = DoubleHelper.Equal(pa.X3, pb.X3,  1e-12) ? 0 : -pa.X3.CompareTo(pb.X3);
                    if (cmp != 0)
                    {
                        return cmp;
                    }
                    return pa.X2.CompareTo(pb.X2);
                });
                // The block copies the transformation and semantic of the first sorted node, so
                // the block is anchored at that node's origin.
                block.Transformation = children[0].Transformation;
                block.SetSemantic(children[0].Semantic());
                children[0].Parent.Children.Add(block);
                block.Children.Add(children);
                // Applying the block's inverse transformation to each child re-expresses the child
                // relative to the block frame it now sits in. This step is skipped when the first
                // node had no transformation.
                if (block.Transformation != null)
                {
                    ITransformation<Vector3, double> inverseTransformation = block.InverseTransformation;
                    foreach (ISceneNode<Vector3> blockChild in block.Children)
                    {
                        blockChild.Transform(inverseTransformation);
                    }
                }
                project.SelectedItems.SetFrom(block);
            }
        }

        /// <summary>
        /// Looks only at the first selected grid factory that is not generated. It allows the
        /// explode when that factory's semantic equals its template's semantic. With a null
        /// template the comparison is against null. Other selected items are ignored, and a
        /// selection with no such factory returns false.
        /// </summary>
        private bool OnCanExplodeGrid()
        {
            if (IsManipulatingOn)
            {
                return false;
            }
            
            Project project = Model;
            if (project.IsNull() || project.SelectedItems.Count == 0)
            {
                return false;
            }

            for (int i = 0; i < project.SelectedItems.Count; i++)
            {
                if (project.SelectedItems[i] is GridNodeFactory<Vector3> gridNodeFactory &&
                    !gridNodeFactory.IsGenerated())
                {
                    return gridNodeFactory.Semantic() == gridNodeFactory.Template?.Semantic();
                }
            }
  
            return false;
        }

        /// <summary>
        /// Splitting into rows or columns requires every selected item to be a grid factory.
        /// Generated factories are accepted here.
        /// </summary>
        private bool OnCanExplodeGridToRowsOrColumns()
        {
            if (IsManipulatingOn)
            {
                return false;
            }
            
            Project project = Model;
            if (project.IsNull() || project.SelectedItems.Count == 0)
            {
                return false;
            }

            for (int i = 0; i < project.SelectedItems.Count; i++)
            {
                if (project.SelectedItems[i] is not GridNodeFactory<Vector3>)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Replaces each selected grid factory with the nodes returned by its Explode. Each new
        /// node is added under the factory's former parent and passed to OnNodeCreated. The
        /// selection is cleared afterwards.
        /// </summary>
        private void OnExplodeGrid()
        {
            Project project = Model;
            using (project.ActionStack.BeginTransaction(Resources.ExplodeGrid))
            {
                foreach (GridNodeFactory<Vector3> factory in project.SelectedItems.OfType<GridNodeFactory<Vector3>>())
                {
                    ISceneNode<Vector3>[] children = factory.Explode();
                    ISceneNode<Vector3> grid = factory.Parent;
                    // A factory without a parent is skipped, leaving the nodes already returned by
                    // Explode unattached.
                    if (grid == null)
                    {
                        continue;
                    }
                    grid.Children.Remove(factory);
                    foreach (ISceneNode<Vector3> block in children)
                    {
                        grid.Children.Add(block);
#pragma warning disable CS0612
                        OnNodeCreated(block);
#pragma warning restore CS0612
                    }
                }
                project.SelectedItems.Clear();
                project.ActionStack.EndTransaction();
            }
        }

        /// <summary>
        /// Replaces each selected grid factory by the row grids returned from ToRows, under the
        /// same parent. The factory's parent is not null-checked here, unlike in OnExplodeGrid.
        /// </summary>
        private void OnGridToRows()
        {
            Project project = Model;
            using (project.ActionStack.BeginTransaction(Resources.GridToRows))
            {
                foreach (GridNodeFactory<Vector3> factory in project.SelectedItems.OfType<GridNodeFactory<Vector3>>())
                {
                    GridNodeFactory<Vector3>[] children = factory.ToRows();
                    ISceneNode<Vector3> grid = factory.Parent;
                    grid.Children.Remove(factory);
                    foreach (GridNodeFactory<Vector3> newGrid in children)
                    {
                        grid.Children.Add(newGrid);
#pragma warning disable CS0612
                        OnNodeCreated(newGrid);
#pragma warning restore CS0612
                        // Each new row grid that carries the compute-surroundings property has it
                        // set to false.
                        if (newGrid.Contains(BuildingDesign.Helper.ComputeSurroundingsProperty))
                        {
                            newGrid.SetValue(BuildingDesign.Helper.ComputeSurroundingsProperty, false);
                        }
                    }
                }
                project.SelectedItems.Clear();
                project.ActionStack.EndTransaction();
            }
        }

        /// <summary>
        /// Column counterpart of OnGridToRows. It uses ToColumns and the same per-grid handling,
        /// including setting compute-surroundings to false.
        /// </summary>
        private void OnGridToColumns()
        {
            Project project = Model;
            using (project.ActionStack.BeginTransaction(Resources.GridToCols))
            {
                foreach (GridNodeFactory<Vector3> factory in project.SelectedItems.OfType<GridNodeFactory<Vector3>>())
                {
                    GridNodeFactory<Vector3>[] children = factory.ToColumns();
                    ISceneNode<Vector3> grid = factory.Parent;
                    grid.Children.Remove(factory);
                    foreach (GridNodeFactory<Vector3> newGrid in children)
                    {
                        grid.Children.Add(newGrid);
#pragma warning disable CS0612
                        OnNodeCreated(newGrid);
#pragma warning restore CS0612
                        if (newGrid.Contains(BuildingDesign.Helper.ComputeSurroundingsProperty))
                        {
                            newGrid.SetValue(BuildingDesign.Helper.ComputeSurroundingsProperty, false);
                        }
                    }
                }
                project.SelectedItems.Clear();
                project.ActionStack.EndTransaction();
            }
        }

        /// <summary>
        /// Only plain GroupNode instances can be exploded. Subclasses are rejected by the exact
        /// type check. Each must also be non-generated and have one of the semantics accepted for
        /// block creation.
        /// </summary>
        private bool OnCanExplodeBlock()
        {
            if (IsManipulatingOn)
            {
                return false;
            }
            
            Project project = Model;
            if (project.IsNull() || project.SelectedItems.Count == 0)
            {
                return false;
            }

            for (int i = 0; i < Model.SelectedItems.Count; i++)
            {
                if (!(Model.SelectedItems[i] is GroupNode groupNode) || groupNode.IsGenerated())
                {
                    return false;
                }
                if (groupNode.GetType() != typeof(GroupNode))
                {
                    return false;
                }
                if (!_canCreateBlockSemantics.Contains(groupNode.Semantic()))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reverses OnCreateBlock. Each child of a selected group is moved to the group's parent.
        /// The child's transformation is combined with the group's, so the child loses nothing by
        /// leaving the group.
        /// </summary>
        private void OnExplodeBlock()
        {
            Project project = Model;
            using (project.ActionStack.BeginTransaction(Resources.ExplodeBlock))
            {
                ISceneNode<Vector3>[] children = null;
                foreach (GroupNode group in project.SelectedItems.OfType<GroupNode>())
                {
                    ISceneNode<Vector3> grid = group.Parent;
                    if (grid == null)
                    {
                        // A group without a parent ends the whole command at this point. Any
                        // groups already processed stay exploded, and the selection is not
                        // updated.
                        return;
                    }
                    children = group.Children.ToArray();
                    for (int i = 0; i < children.Length; i++)
                    {
                        ISceneNode<Vector3> child = children[i];
                        // The group matrix with the child matrix prepended gives the child's
                        // transformation in the parent's frame. The group's transformation must be
                        // non-null here.
                        MatrixD3 matrix = group.Transformation.ToMatrixD3();
                        matrix.Prepend(child.Transformation.ToMatrixD3());
                        child.Transformation = matrix;
                        grid.Children.Add(child);
                    }
                    grid.Children.Remove(group);
                }
                // children holds the former children of the last exploded group only. The
                // selection is set to those nodes, and stays untouched when no group was selected.
                if (children != null)
                {
                    project.SelectedItems.SetFrom(children);
                    project.ActionStack.EndTransaction();
                }
            }
        }

        /// <summary>
        /// Shows the given nodes and hides their siblings that share their semantic. Nodes of other
        /// semantics under the same parent are left as they are.
        /// </summary>
        private void OnHideAllButThis(object parameter)
        {
            if (!(parameter is IEnumerable<object> args))
            {
                return;
            }
            ISceneNode<Vector3>[] selectedChildren = args.OfType<ISceneNode<Vector3>>().ToArray();
            if (selectedChildren.IsNullOrEmpty())
            {
                return;
            }
            ISceneNode<Vector3> grid = selectedChildren[0].Parent;
            string semantic = selectedChildren[0].Semantic();
            if (grid == null)
            {
                return;
            }
            // The command does nothing unless every given node has the same parent and the same
            // semantic as the first.
            foreach (ISceneNode<Vector3> selectedChild in selectedChildren)
            {
                if (selectedChild.Parent != grid)
                {
                    return;
                }
                if (selectedChild.Semantic() != semantic)
                {
                    return;
                }
            }
            using (Model.ActionStack.BeginTransaction(Resources.HideAllButThis))
            {
                foreach (ISceneNode<Vector3> blockOfSameTypeInGrid in grid.Children.Where(i => i.Semantic() == semantic))
                {
                    if (!selectedChildren.Contains(blockOfSameTypeInGrid))
                    {
                        blockOfSameTypeInGrid.IsVisible = false;
                    }
                }
                foreach (ISceneNode<Vector3> selected in selectedChildren)
                {
                    selected.IsVisible = true;
                }
            }
        }

        /// <summary>
        /// Sets IsEnabled on each node returned by GetSelectedNodes and on all of its descendants.
        /// All the changes go into one transaction. A parameter that is not an IList&lt;object&gt;
        /// reaches GetSelectedNodes as null.
        /// </summary>
        private void OnEnableAll(object parameter)
        {
            Project project = Model;
            ISceneNode<Vector3>[] selectedNodes = GetSelectedNodes(parameter as IList<object>, project);
            using (project.ActionStack.BeginTransaction(Resources.EnableAll))
            {
                foreach (ISceneNode<Vector3> selectedNode in selectedNodes)
                {
                    foreach (ISceneNode<Vector3> subNode in selectedNode.ThisAndAllChildren())
                    {
                        subNode.IsEnabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Visibility counterpart of OnEnableAll. It makes each selected node and all of its
        /// descendants visible in one transaction.
        /// </summary>
        private void OnShowAll(object parameter)
        {
            Project project = Model;
            ISceneNode<Vector3>[] selectedNodes = GetSelectedNodes(parameter as IList<object>, project);
            using (project.ActionStack.BeginTransaction(Resources.ShowAll))
            {
                foreach (ISceneNode<Vector3> selectedNode in selectedNodes)
                {
                    foreach (ISceneNode<Vector3> subNode in selectedNode.ThisAndAllChildren())
                    {
                        subNode.IsVisible = true;
                    }
                }
            }
        }

        /// <summary>
        /// Collapses the tree item of each given node together with its whole subtree. Nodes
        /// without a tree item are skipped.
        /// </summary>
        private void OnPackAllChildren(object parameter)
        {
            if (!(parameter is IEnumerable<object> nodes))
            {
                return;
            }
            using (Model.ActionStack.BeginTransaction(Resources.PackAllChildren))
            {
                foreach (object node in nodes)
                {
                    Item treeNode = TreeViewModel.FindTreeViewItem(node);
                    treeNode?.CollapseThisAndAllChildren();
                }
            }
        }

        /// <summary>
        /// Expands the tree item of each given node and every item below it. Items with a null
        /// Children collection are skipped.
        /// </summary>
        private void OnUnpackAllChildren(object parameter)
        {
            if (!(parameter is IEnumerable<object> nodes))
            {
                return;
            }
            using (Model.ActionStack.BeginTransaction(Resources.UnpackAllChildren))
            {
                foreach (object node in nodes)
                {
                    Item treeNode = TreeViewModel.FindTreeViewItem(node);
                    if (treeNode != null && treeNode.Children != null)
                    {
                        foreach (Item subNode in treeNode.ThisAndAllChildren())
                        {
                            subNode.IsExpanded = true;
                        }
                    }
                }
            }
        }
        #endregion

        #region Results
        /// <summary>
        /// Starts a screenshot by hiding the cursor node, subscribing OnSharpDXControlRenderingDone
        /// to RenderingDone and flagging the control for redraw. The capture then happens in that
        /// handler after the next render. Without a scene editor, a current render window or a
        /// SharpDX host, nothing happens.
        /// </summary>
        private void OnSaveScreenshot()
        {
            if (_sceneEditor is null)
            {
                return;
            }
            var renderWindow = _sceneEditor.CurrentRenderWindow;
            if (renderWindow is null)
            {
                return;
            }
            if (renderWindow.Host is not SharpDXControl sharpDXControl)
            {
                return;
            }
            _sceneEditor.CursorNode.IsVisible = false;
            sharpDXControl.RenderingDone += OnSharpDXControlRenderingDone;
            sharpDXControl.NeedsRedraw = true;
        }
        #endregion
    }
}
