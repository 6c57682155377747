/*
 * Describes one context-menu command entry. It is either a named command with a predicate that
 * decides which selected objects it applies to, or a ready ICommand, and each carries a group and
 * a multi-selection flag. The factory methods wrap a typed predicate (scene node or project tree
 * item) into the untyped object predicate the first constructor needs. Entries compare and hash by
 * command name when one is set, otherwise by the ICommand instance.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;
using LorsaRa.Common;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.Project.Tree;
using BuildingDesign.Project.ViewMode;

namespace BuildingDesign
{
    [DebuggerDisplay("{CommandName}")]
    public class ContextMenuCommandItemData : IEquatable<ContextMenuCommandItemData>
    {
        public ContextMenuCommandItemData(Predicate<object> itemPredicate, string commandName, string group, bool usableWithMultipleItems)
        {
            ValidationHelper.ValidateNonNullArgument(itemPredicate, "itemPredicate");
            ValidationHelper.ValidateNonNullOrEmptyArgument(commandName, "commandName");
            ValidationHelper.ValidateNonNullOrEmptyArgument(group, "group");

            this.ItemPredicate = itemPredicate;
            this.CommandName = commandName;
            this.Group = group;
            this.UsableWithMultipleItems = usableWithMultipleItems;
        }

        /// <summary>
        /// Leaves ItemPredicate and CommandName unset, so equality and hashing for such entries
        /// rely on Command alone.
        /// </summary>
        public ContextMenuCommandItemData(ICommand command, string group, bool usableWithMultipleItems)
        {
            this.Command = command;
            this.Group = group;
            this.UsableWithMultipleItems = usableWithMultipleItems;
        }

        public static ContextMenuCommandItemData CreateForNode(Predicate<ISceneNode<Vector3>> sceneNodePredicate, string commandName, string group, bool usableWithMultipleItems)
        {
            // The type check runs first, so the node predicate is never called for objects that
            // are not 3D scene nodes; such objects yield false.
            return new ContextMenuCommandItemData(
                i => i is ISceneNode<Vector3> && sceneNodePredicate(i as ISceneNode<Vector3>),
                 commandName, group, usableWithMultipleItems);
        }

        public static ContextMenuCommandItemData CreateForTreeViewItem(Predicate<Item> treeViewItemPredicate, string commandName, string group, bool usableWithMultipleItems)
        {
            return new ContextMenuCommandItemData(
                i =>
                {
                    // The project is looked up each time the predicate runs, not when the entry is
                    // built, so it follows whichever project is current; with none, or one of
                    // another view-model type, the entry does not apply.
                    var projectViewModel = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.CurrentProjectViewModel as Project.ProjectViewModel;
                    if (projectViewModel == null) 
                        return false;

                    // HACK: because: Cannot implicitly convert type 'LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>' to 'BuildingDesign.Project.Tree.Item'
                    var treeViewItem = projectViewModel.TreeViewModel.FindTreeViewItem(i);
                    if (treeViewItem == null) 
                        return false;

                    return treeViewItemPredicate(treeViewItem);
                },
                commandName, group, usableWithMultipleItems);
        }

        public Predicate<object> ItemPredicate { get; }
        public string CommandName { get; }
        public string Group { get; }
        public bool UsableWithMultipleItems { get; }
        public ICommand Command { get; }

        public override int GetHashCode()
        {
            if (!string.IsNullOrEmpty(CommandName))
                return CommandName.GetHashCode();
            else if (Command != null)
                return Command.GetHashCode();
            return 0;
        }

        /// <summary>
        /// Mirrors GetHashCode: a named entry matches any entry with the same name, whatever its
        /// predicate or group; an unnamed entry matches only the same Command reference, and one
        /// with neither is equal to nothing, itself included.
        /// </summary>
        public bool Equals(ContextMenuCommandItemData other)
        {
            if (!string.IsNullOrEmpty(CommandName))
                return this.CommandName == other.CommandName;
            else if (Command != null)
                return this.Command != null && this.Command == other.Command;
            return false;
        }
    }
}
