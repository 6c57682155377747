/*
 * Keeps a node item's child items in step with its scene node's children. Each child node is
 * translated into a tree item through the project's TreeViewModel, and nodes that translate to
 * nothing are skipped. Changes to the node's children are replayed in OnItemsChanged as matching
 * inserts, moves and removals, with Item.ItemIndex mapping node positions to item positions.
 * Serialization stores the owning item and the translated items, so loading reuses them instead of
 * translating again.
 */
#region @using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using System.ComponentModel;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Common.XML;
using LorsaRa.Common.WPF.Collections;
using LorsaRa.Math.LinearAlgebra;

#endregion @using

namespace BuildingDesign.Project.Tree
    {
    public class NodeChildrenCollection : TranslatingObservableCollection<ISceneNode<Vector3>, Item>, ISerializable
        {
        public class Activator : IObjectActivator
            {
            public bool CanFillProperties
                {
                get { return false; }
                }

            /// <summary>
            /// All state is set here, which is why CanFillProperties is false and FillProperties
            /// throws.
            /// </summary>
            public object CreateObject(IDeserializationData data)
                {
                var items = data.GetPropertyValue("TranslatedItems", null as IEnumerable<Item>);
                var item = data.GetPropertyValue(nameof(Item), null as NodeItem);

                // Stored items are reused as they are. When none were stored, because the
                // collection was empty at save time, the public constructor rebuilds from the
                // node's children.
                if (items is not null)
                    return new NodeChildrenCollection(item, items);
                else
                    return new NodeChildrenCollection(item);
                }

            public void FillProperties(IDeserializationData data, object item)
                {
                throw new NotSupportedException();
                }
            }

        private TreeViewModel _treeViewModel;

        private Item _item;

        private NodeChildrenCollection(NodeItem item, IEnumerable<Item> translatedItems) : base(item.Tag.Children, translatedItems)
            {
            _item = item;
            }

        public NodeChildrenCollection(NodeItem item) : base(item.Tag.Children, false)
            {
            _item = item;
            // Only this constructor calls Refresh; the deserializing one passes its already
            // translated items to the base instead.
            Refresh();
            }

        public void Serialize(ISerializationData data)
            {
            data.AddReferenceType(_item, nameof(Item));
            // An empty collection writes no array, which sends loading down the Refresh path.
            if (Count > 0)
                data.AddArray(this.ToArray(), "TranslatedItems", arrayNameEqualsElementName: true, type: SerializationType.Reference);
            }

        /// <summary>
        /// Translates changes of the node's children into changes of this collection.
        /// </summary>
        /// <param name="sender">The Sender</param>
        /// <param name="e">The args of the event <see cref="NotifyCollectionChangedEventArgs"/>.</param>
        protected override void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
            switch (e.Action)
                {
                case NotifyCollectionChangedAction.Add:
                    {
                    // Items are inserted after those of the children before the starting index; a
                    // child that cannot be translated is skipped and takes no place.
                    int index = Item.ItemIndex(this, Items, e.NewStartingIndex);
                    foreach (ISceneNode<Vector3> child in e.NewItems)
                        {
                        var item = TranslateItem(child);
                        if (item is not null)
                            this.Insert(index++, item);
                        }

                    break;
                    }

                case NotifyCollectionChangedAction.Move:
                    {
                    // Moves only one element, so the action assumes a single moved item; a child
                    // without an item here moves nothing.
                    var moved = this.FirstOrDefault(item => item.Tag == e.NewItems[0]);
                    if (moved is not null)
                        this.Move(this.IndexOf(moved), Item.ItemIndex(this, Items, e.NewStartingIndex));
                    break;
                    }

                case NotifyCollectionChangedAction.Remove:
                    {
                    // The removed children's items follow those of the children before them; a
                    // child without an item here is passed over.
                    int index = Item.ItemIndex(this, Items, e.OldStartingIndex);
                    foreach (var child in e.OldItems)
                        {
                        // The index is not advanced after a removal, because the next item slides
                        // into that place. For example, when removing B and C where only C has an
                        // item, B fails the check, and C matches and is removed at the same index.
                        if (index < Count && this[index].Tag == child)
                            this.RemoveAt(index);
                        }

                    break;
                    }

                case NotifyCollectionChangedAction.Replace:
                    {
                    // Each old child's item, where it has one, gives way to the new child's item,
                    // where that has one.
                    int index = Item.ItemIndex(this, Items, e.NewStartingIndex);
                    for (int i = 0; i < e.NewItems.Count; i++)
                        {
                        // The old child is checked at the current index before inserting, so an
                        // old child without an item removes nothing, while its replacement may
                        // still be inserted there.
                        if (index < Count && this[index].Tag == e.OldItems[i])
                            this.RemoveAt(index);
                        var item = TranslateItem((ISceneNode<Vector3>)e.NewItems[i]);
                        if (item is not null)
                            this.Insert(index++, item);
                        }

                    break;
                    }

                case NotifyCollectionChangedAction.Reset:
                    {
                    // The rebuild runs with notifications suppressed and is then announced once as
                    // a count, indexer and reset change, instead of one event per item.
                    using (SuppressChangeNotifications())
                        {
                        this.Clear();
                        foreach (var child in TypedItems)
                            {
                            var item = TranslateItem(child);
                            if (item is not null)
                                this.Add(item);
                            }
                        }

                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.Count)));
                    OnPropertyChanged(new PropertyChangedEventArgs(System.Windows.Data.Binding.IndexerName));
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    break;
                    }
                }
            }

        public override Item TranslateItem(ISceneNode<Vector3> item)
            {
            // The tree view model is looked up on first use and cached. While no project is
            // reachable nothing is cached, every node translates to null, and so it gets no item.
            if (_treeViewModel is null)
                _treeViewModel = _item.ProjectItem?.TreeViewModel;

            if (_treeViewModel is null)
                return null;

            return _treeViewModel.Convert(_item, item);
            }
        }
    }
