/*
 * Keeps, under a semantic node item, tree items for those children of the parent item's scene node
 * whose semantic equals the item's own, ordered as in the scene. It watches the parent's scene
 * children. On each change it inserts matching nodes, converted through the TreeViewModel, at the
 * place their scene index gives, and swaps items on replace. On remove or reset it drops items
 * whose node no longer has that parent. Nothing is done until the owning item's ProjectItem has a
 * TreeViewModel. The Activator rebuilds the collection from saved items or, when none were saved,
 * as a collection bound to the scene children.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.WPF.Collections;
using LorsaRa.Common.XML;
using LorsaRa.Modelling.Scene.Nodes;

namespace BuildingDesign.Project.Tree
{
    public class SemanticChildren : TranslatingObservableCollection<ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>, Item>, LorsaRa.Common.XML.ISerializable
    {
        public class Activator : IObjectActivator
        {
            public bool CanFillProperties
                => false;

            public object CreateObject(IDeserializationData data)
            {
                var translatedItems = data.GetPropertyValue<IEnumerable<Item>>("TranslatedItems", null);
                var item = data.GetPropertyValue<SemanticNodeItem>("Item", default);
                return translatedItems != null
                    ? new SemanticChildren(item, translatedItems)
                    : new SemanticChildren(item);
            }

            public void FillProperties(IDeserializationData data, object item)
                => throw new NotSupportedException();
        }

        private TreeViewModel _treeViewModel;
        private SemanticNodeItem _item;

        /// <summary>
        /// Restores the saved items bound to the parent's scene children, without converting
        /// anything again.
        /// </summary>
        private SemanticChildren(SemanticNodeItem item, IEnumerable<Item> translatedItems)
            : base(item.Parent.Tag.Children, translatedItems)
            => _item = item;

        public SemanticChildren(SemanticNodeItem item) : base(null)
        {
            _item = item;
            Items = item.Parent.Tag.Children;
        }

        public void Serialize(ISerializationData data)
        {
            data.AddReferenceType(_item, "Item");
            // An empty collection saves no TranslatedItems, so on loading it comes back through
            // the public constructor.
            if (Count > 0)
                data.AddArray(this.ToArray(), "TranslatedItems", true, LorsaRa.Common.XML.SerializationType.Aggregate);
        }

        protected override void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Cached on the first successful lookup; while none is found, changes are ignored, and
            // items missed then are only caught up by a later add or reset.
            if (_treeViewModel == null)
                _treeViewModel = _item.ProjectItem?.TreeViewModel;
            if (_treeViewModel == null)
                return;
            var add = false;
            var remove = false;
            var todo = true;
            // Defaults to the whole scene child list, which Reset uses; Add narrows it to the
            // added nodes.
            IEnumerable newItems = Items;
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    newItems = e.NewItems;
                    add = true;
                    break;
                case NotifyCollectionChangedAction.Remove:
                    remove = true;
                    break;
                case NotifyCollectionChangedAction.Replace:
                    {
                        newItems = e.NewItems;
                        // Positions of the items for the replaced nodes, reused in order by new
                        // matching nodes.
                        var toMove = new List<int>();
                        foreach (var item in e.OldItems)
                        {
                            var oldIndex = this.IndexOf(i => i.Tag == item, true);
                            if (oldIndex > -1)
                                toMove.Add(oldIndex);
                        }
                        var semantic = _item.Semantic;
                        foreach (ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode in newItems)
                            if (!this.Any(i => i.Tag == sceneNode) && string.Equals(Item.GetSemantic(sceneNode), semantic))
                            {
                                NodeItem item = new NodeItem(_item, sceneNode, TreeViewModel.GetIconName(sceneNode), false, true, null);
                                if (toMove.Count > 0)
                                {
                                    this[toMove.First()] = item;
                                    toMove.RemoveAt(0);
                                }
                                else
                                    Add(item);
                            }
                        // Leftover positions left by the replace are dropped; these are indexes,
                        // removed from the highest down so earlier ones stay valid.
                        foreach (var index in toMove.OrderByDescending(i => i))
                            RemoveAt(index);
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    add = true;
                    // With items present, a reset adds only missing matches and then removes items
                    // whose node left the parent; with none, it adds every match without the
                    // presence check and skips removal.
                    todo = remove = Count > 0;
                    break;
            }
            if (add)
            {
                var semantic = _item.Semantic;
                foreach (ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode in newItems)
                    if (string.Equals(Item.GetSemantic(sceneNode), semantic) && (!todo || !this.Any(i => i.Tag == sceneNode)))
                    {
                        var item = _treeViewModel.Convert(_item, sceneNode);
                        if (item != null)
                        {
                            // The item goes after the last item whose node comes earlier among the
                            // parent's children, otherwise at the front; for example, items for
                            // scene indexes 0 and 4 and a new node at 2 give Insert(1).
                            var index = sceneNode.Parent.Children.IndexOf(sceneNode);
                            var added = false;
                            for (var i = Count - 1; i >= 0; i--)
                                if (sceneNode.Parent.Children.IndexOf(this[i].Tag as ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>) < index)
                                {
                                    Insert(i + 1, item);
                                    added = true;
                                    break;
                                }
                            if (!added)
                                Insert(0, item);
                        }
                    }
            }
            if (remove)
            {
                if (todo)
                {
                    var parent = _item.Parent.Tag;
                    var children = parent.Children;
                    // Removal goes by each node's current Parent rather than by e.OldItems,
                    // walking from the end so that lower indexes stay valid after RemoveAt.
                    for (var i = Count - 1; i >= 0; i--)
                        if (parent != ((this[i].Tag as ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>)?.Parent))
                            RemoveAt(i);
                }
                else
                    Clear();
            }
        }
    }
}
