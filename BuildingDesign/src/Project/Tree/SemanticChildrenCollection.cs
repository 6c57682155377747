/*
 * Mirrors the scene children of a node item as tree items, and replaces each child whose semantic
 * is in the project's GroupedSemantics with a single SemanticNodeItem per semantic; group entries
 * are kept ahead of the other items. The base collection watches item.Tag.Children and calls
 * OnItemsChanged. The handler converts added nodes through the tree view model, places them in
 * source order, creates missing group entries, and on removal drops group entries whose semantic
 * no longer occurs. AdditionalItems are appended after the translated items and re-added after a
 * reset. The nested Activator rebuilds the collection from serialized data.
 */
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Collections = LorsaRa.Common.Collections;

namespace BuildingDesign.Project.Tree;

/// <summary>Unterelementcollection, die alle Semantiken im project.GroupedSemantics gruppiert.</summary>
public class SemanticChildrenCollection : LorsaRa.Common.WPF.Collections.TranslatingObservableCollection<ISceneNode<Vector3>, Item>, ISerializable
{
    #region Konstructor
    /// <summary>
    /// Looked up from the owning item's project on the first change that finds it; until then every
    /// change is ignored.
    /// </summary>
    private TreeViewModel _treeViewModel;
    private Item _item;

    /// <summary>
    /// Used by deserialization, which hands over the already translated items instead of rebuilding
    /// them from the node's children.
    /// </summary>
    private SemanticChildrenCollection(NodeItem item, IEnumerable<Item> translatedItems) : base(item.Tag.Children, translatedItems)
    {
        _item = item;
    }

    public SemanticChildrenCollection(NodeItem item) : base(item.Tag.Children, false)
    {
        _item = item;
        // Refresh builds the initial items only when the node already has children.
        if (item.Tag.Children.Count > 0)
            Refresh();
    }
    #endregion

    /// <summary>
    /// Über diese Eigenschaft kann man Items festlegen, die auch am Ende der Collection eingefügt werden.
    /// Es wird die Gruppierung der Semantik übergangen.
    /// </summary>
    public Item[] AdditionalItems
    {
        get => _additionalItems;
        set
        {
            // Reference comparison, so assigning the same array again does nothing even if its
            // contents changed.
            if (value == _additionalItems)
                return;
            // The old extras are removed first so they don't stay next to the new ones.
            if (!Collections.Helper.IsNullOrEmpty(_additionalItems))
                foreach (var item in _additionalItems)
                    Remove(item);

            _additionalItems = value;
            if (!Collections.Helper.IsNullOrEmpty(_additionalItems))
                foreach (var item in _additionalItems)
                {
                    item.SetParent(_item, true);
                    Add(item);
                }
        }
    }
    private Item[] _additionalItems;

    #region ISerializable Members
    public void Serialize(ISerializationData data)
    {
        data.AddReferenceType(_item, "Item");
        data.AddArray(AdditionalItems, "AdditionalItems", false, SerializationType.Reset);
        // Translated items are written only when there are any; if they are absent on read, the
        // Activator picks the constructor that translates from the node's children.
        if (Count > 0)
            data.AddArray(this.ToArray(), "TranslatedItems", true, SerializationType.Add);
    }

    public class Activator : IObjectActivator
    {
        public bool CanFillProperties => false;

        public object CreateObject(IDeserializationData data)
        {
            var translatedItems = data.GetPropertyValue<IEnumerable<Item>>("TranslatedItems", null);
            var item = data.GetPropertyValue<NodeItem>("Item", null);
            var result = translatedItems != null? new SemanticChildrenCollection(item, translatedItems) : new SemanticChildrenCollection(item);

            // Below reader version 57, the CeilingItem entries already among the translated items
            // become the additional items; from 57 on, the stored array is read. The field is set
            // directly, so the setter doesn't add these items a second time.
            if (data.Reader.Version < 57)
            {
                var ceilings = result.OfType<CeilingItem>().ToArray();
                if (ceilings.Length > 0)
                    result._additionalItems = ceilings;
            }
            else
                result._additionalItems = data.GetPropertyValue<Item[]>(nameof(AdditionalItems), null);

            return result;
        }

        /// <summary>
        /// Left empty because CanFillProperties is false and CreateObject already restores
        /// everything.
        /// </summary>
        public void FillProperties(IDeserializationData data, object item)
        {
        }
    }
    #endregion

    protected override void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (_treeViewModel == null)
            _treeViewModel = _item?.ProjectItem?.TreeViewModel;
        // Without a model the grouped semantics can't be looked up, so the change is dropped.
        if (_treeViewModel?.Model == null)
            return;

        // changed means the nodes in items go through the add path below, and removed means the
        // entries for removedItems are taken out afterwards.
        bool changed = false, removed = false;
        IList items = null, removedItems = null;
        var project = _treeViewModel.Model;

        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                items = e.NewItems;
                changed = true;
                break;
            case NotifyCollectionChangedAction.Remove:
                removedItems = e.OldItems;
                removed = true;
                break;
            case NotifyCollectionChangedAction.Replace:
                items = e.NewItems;
                removedItems = e.OldItems;
                changed = removed = true;
                break;
            case NotifyCollectionChangedAction.Move:
                // Only the first moved node is handled.
                var movedItem = e.NewItems[0];
                // A node with its own tree item moves within this collection; otherwise it may sit
                // inside a group entry.
                if (this.Any(item => (item.Tag == movedItem)))
                {
                    var oi = Items as IList;
                    var oldIndex = Collections.Helper.IndexOf(this, i => (i.Tag == movedItem), true);
                    // The target starts after all group entries and adds one for each ungrouped
                    // source node before NewStartingIndex. For example, with two group entries and
                    // source nodes A (grouped) and B (ungrouped) ahead of index 2, the target is 2
                    // + 1 = 3.
                    int newIndex = this.Count(item => item is SemanticNodeItem);
                    for (int i = 0; i < e.NewStartingIndex; i++)
                    {
                        var semantic = Item.GetSemantic(oi[i] as ISceneNode<Vector3>);
                        if (!project.GroupedSemantics.Contains(semantic))
                            newIndex++;
                    }

                    Move(oldIndex, newIndex);
                }
                else
                {
                    // Finds the group entry that holds the moved node; if there is none, the move
                    // is ignored.
                    var parentItem = this.FirstOrDefault(item => item.Children.Any(i => (i.Tag == movedItem)));
                    if (parentItem == null)
                        break;
                    var oldIndex = Collections.Helper.IndexOf(parentItem.Children, i => (i.Tag == movedItem), true);

                    var movedNode = movedItem as ISceneNode<Vector3>;
                    // This is the node's position among its scene siblings, which is then mapped
                    // to a position inside the group entry's children.
                    var newIndex = movedNode.Parent.Children.IndexOf(movedNode);
                    // On a downward move, scan forward to the next sibling with the group's
                    // semantic and take the index just before it in the group. On an upward move,
                    // scan back to the previous such sibling and take the index just after it.
                    if (e.NewStartingIndex > e.OldStartingIndex)
                    {
                        // die Position entspricht ja schon dem wird wollen, daher müssen wir noch einen Schritt weiter, es sei denn es ist schon anscheinend das Ende
                        if (newIndex == movedNode.Parent.Children.Count - 1)
                        {
                            newIndex = parentItem.Children.Count - 1;
                        }
                        else
                        {
                            while (movedNode.Parent.Children.Count > (newIndex + 1) && Helper.Semantic(movedNode.Parent.Children[++newIndex]) != parentItem.Semantic)
                                ;
                            newIndex = Collections.Helper.IndexOf(parentItem.Children, i => i.Tag == movedNode.Parent.Children[newIndex], true);
                            if (newIndex > 0)
                                newIndex--;
                        }
                    }
                    else if (newIndex != 0)
                    {
                        // Bezieht sich die verschiebung hier auf ein anders Item im Baum, daher müssen wir den Index dementsprechend posittionieren.
                        while (newIndex >= 1 && Helper.Semantic(movedNode.Parent.Children[--newIndex]) != parentItem.Semantic)
                            ;

                        newIndex = Collections.Helper.IndexOf(parentItem.Children, i => i.Tag == movedNode.Parent.Children[newIndex], true);
                        if (newIndex < parentItem.Children.Count - 1)
                            newIndex++;
                    }

                    // If a node is not found in the group, or the index falls outside the group's
                    // children, the collection is rebuilt from the whole source list through the
                    // add path.
                    if (oldIndex >= 0 && newIndex >= 0 && newIndex < parentItem.Children.Count)
                    {
                        if (oldIndex != newIndex)
                            Collections.Helper.Move(parentItem.Children, oldIndex, newIndex);
                    }
                    else
                    {
                        // fail safe
                        Clear();
                        items = Items as IList;
                        changed = true;
                    }
                }

                break;
            case NotifyCollectionChangedAction.Reset:
                // A reset re-adds every source node through the add path.
                Clear();
                items = Items as IList;
                changed = true;
                break;
        }

        HashSet<string> groupedSemanticsToAdd = new HashSet<string>();
        if (changed && items != null)
        {
            var isGray = _item.IsGray;
            var filtering = _treeViewModel.IsSearchFilterActive();
            foreach (ISceneNode<Vector3> si in items)
            {
                // While a search filter is active under a gray item, i.e. not a hit, nodes outside
                // the filter are left out.
                if (filtering && isGray && !_treeViewModel.ItemsFilter.Contains(si))
                    continue;

                var semantic = Item.GetSemantic(si);
                // Grouped nodes are only collected so that one group entry is created per
                // semantic; other nodes get their own item.
                if (project.GroupedSemantics.Contains(semantic))
                    Collections.Helper.AddNotContained(groupedSemanticsToAdd, semantic);
                else
                {
                    // If Convert returns null, the node gets no tree item.
                    var item = _treeViewModel.Convert(_item, si);
                    if (item != null)
                    {
                        item.SetParent(_item, true);

                        // check if and where we can insert (insert on adding is too much effort
                        var i = (sender as IList<ISceneNode<Vector3>>).IndexOf(si);
                        bool foundIndex = false;
                        // Walks back from i, capped at the last index, to the first item whose
                        // node sits at or before i in the source, and inserts after it. For
                        // example, with source [A, B, C] and items for A and C, adding B (i = 1)
                        // skips C (source index 2) and inserts after A at index 1.
                        for (int j = Math.Min(i, this.Count - 1); j >= 0; j--)
                        {
                            if ((sender as IList<ISceneNode<Vector3>>).IndexOf(this[j].Tag as ISceneNode<Vector3>) <= i)
                            {
                                Insert(j + 1, item);
                                foundIndex = true;
                                break;
                            }
                        }
                        if (!foundIndex)
                            Insert(0, item);
                    }
                }
            }

            // fügt die Einträge für die neue Semantik als letztes ein, notfalls nach allen anderen Einträgen
            foreach (var semantic in groupedSemanticsToAdd)
            {
                // An existing entry for the semantic is reused, so duplicates are never created.
                if (!this.Any(i => string.Equals(i.Semantic, semantic)))
                {
                    var gn = new SemanticNodeItem(_item, project.GetSemanticName(semantic), semantic, false);
                    // While searching, a category is gray like the item it groups, so under a hit
                    // it shows all its nodes.
                    if (filtering)
                        gn.IsGray = isGray;

                    AddSemanticNodeItem(project, semantic, gn);
                }
            }

        }

        // Clear also removed the extras, so after a reset they are appended again behind the
        // translated items.
        if (e.Action == NotifyCollectionChangedAction.Reset && !Collections.Helper.IsNullOrEmpty(AdditionalItems))
        {
            foreach (var item in AdditionalItems)
            {
                item.SetParent(_item, true);
                Add(item);
            }
        }

        if (removed && removedItems != null)
        {
            // alle Einträge für gruppierte Semantiken, die nicht mehr verwendet werden, löschen
            groupedSemanticsToAdd.Clear();
            foreach (var item in Items)
            {
                var semantic = Item.GetSemantic(item as ISceneNode<Vector3>);
                groupedSemanticsToAdd.Add(semantic);
            }
            // Iterates backwards so that RemoveAt doesn't shift the entries still to be checked.
            for (int i = Count - 1; i >= 0; i--)
            {
                var semantic = this[i].Semantic;
                if (project.GroupedSemantics.Contains(semantic) && !groupedSemanticsToAdd.Contains(semantic))
                    RemoveAt(i);
            }

            // Removes the items of removed ungrouped nodes; nodes shown only through a group entry
            // have no item here.
            foreach (var item in removedItems)
            {
                var index = Collections.Helper.IndexOf(this, i => (i.Tag == item), true);
                if (index >= 0)
                    RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Inserts the entry before the first non-group item or before the first group entry whose
    /// semantic compares at or after it, so group entries stay sorted by CompareSemantics and ahead
    /// of all other items.
    /// </summary>
    private void AddSemanticNodeItem(Project project, string semantic, SemanticNodeItem newItem)
    {
        // check if an insert is possible
        for (int i = 0; i < Count; i++)
        {
            if (this[i] is not SemanticNodeItem sni)
            {
                Insert(i, newItem);
                return;
            }

            if (TreeViewModel.CompareSemantics(project, semantic, sni.Semantic) <= 0)
            {
                Insert(i, newItem);
                return;
            }
        }

        // no chance to insert
        Add(newItem);
    }
}
