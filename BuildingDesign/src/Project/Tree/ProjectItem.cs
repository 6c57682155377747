/*
 * Builds the tree item for a project and keeps its children in step with the children of the
 * project's scene. ChildrenCollection watches the scene's child list and translates each child
 * through the project item's TreeViewModel. It then replays adds, moves, removals, replacements
 * and resets onto its own list. The project item uses that collection as its children and follows
 * the project's name through property-change notifications once registered. Both types can be
 * rebuilt from serialized data through their Activator classes, the collection from its saved
 * translated items when there are any.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using LorsaRa.Common.Collections;
using LorsaRa.Common.WPF.Collections;
using LorsaRa.Common.XML;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Scene.Nodes;

namespace BuildingDesign.Project.Tree
{
    public class ProjectItem : Item, IDeserializable
    {
        /// <summary>
        /// Creates a bare project item through the private constructor when deserializing; neither
        /// tag nor name is set here.
        /// </summary>
        public class Activator : Item.Activator
        {
            public override object CreateObject(IDeserializationData data)
                => new ProjectItem();
        }

		/// <summary>
		/// Keeps one tree item per scene child, in scene order; scene children that translate to
		/// null get no item, so indexes can differ from the scene's and are worked out from the
		/// children that have one.
		/// </summary>
		public class ChildrenCollection : TranslatingObservableCollection<object, Item>, ISerializable
        {
            public class Activator : IObjectActivator
            {
                public bool CanFillProperties
                    => false;

                public object CreateObject(IDeserializationData data)
                {
                    // Saved translated items are reused as they are; when none were saved, the
                    // collection is built fresh and fills itself through Refresh.
                    var translatedItems = data.GetPropertyValue<IEnumerable<Item>>("TranslatedItems", null);
                    var item = data.GetPropertyValue<ProjectItem>("Item", default);
                    return translatedItems != null
                        ? new ChildrenCollection(item, translatedItems)
                        : new ChildrenCollection(item);
                }

                /// <summary>
                /// CanFillProperties is false, so all state comes from CreateObject and a later
                /// fill is refused.
                /// </summary>
                public void FillProperties(IDeserializationData data, object item)
                    => throw new NotSupportedException();
            }

            /// <summary>
            /// Cached on the first successful lookup through the owning item's ProjectItem; until
            /// one is found, every translation returns null and no items appear.
            /// </summary>
            private TreeViewModel _treeViewModel;
            private Item _item;

			/// <summary>
			/// Restores the saved items as they stand, bound to the project scene's children,
			/// without translating anything again.
			/// </summary>
			private ChildrenCollection(ProjectItem item, IEnumerable<Item> translatedItems)
                : base(Helper.Scene(item.Tag).Children, translatedItems)
                => _item = item;

            public ChildrenCollection(ProjectItem item)
                : base(Helper.Scene(item.Tag).Children, false)
            {
                // TranslateItem dereferences _item, so _item is assigned before Refresh.
                _item = item;
                Refresh();
            }

            public override Item TranslateItem(object item)
            {
                if (_treeViewModel == null)
                    _treeViewModel = _item.ProjectItem?.TreeViewModel;
                if (_treeViewModel == null)
                    return null;
                // A scene child that is not a Vector3 scene node reaches Convert as null.
                return _treeViewModel.Convert(_item, item as ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>);
            }

            protected override void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                int i;
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        // Items go after those of the scene children before the starting index;
                        // an untranslatable child is skipped and takes no place.
                        i = Item.ItemIndex(this, Items, e.NewStartingIndex);
                        foreach (var item in e.NewItems)
                        {
                            var translatedItem = TranslateItem(item);
                            if (translatedItem != null)
                                Insert(i++, translatedItem);
                        }
                        break;
                    case NotifyCollectionChangedAction.Move:
                        // A scene child without an item here moves nothing.
                        i = this.IndexOf(item => item.Tag == e.NewItems[0]);
                        if (i >= 0)
                            Move(i, Item.ItemIndex(this, Items, e.NewStartingIndex));
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        // The removed children's items follow those of the children before them;
                        // a child without an item here is passed over.
                        i = Item.ItemIndex(this, Items, e.OldStartingIndex);
                        // i does not advance: after RemoveAt, the next removed child's item, if it
                        // has one, slides into the same position.
                        foreach (var item in e.OldItems)
                            if (i < Count && this[i].Tag == item)
                                RemoveAt(i);
                        break;
                    case NotifyCollectionChangedAction.Replace:
                        // Each old child's item, where it has one, gives way to the new child's
                        // item, where that has one.
                        i = Item.ItemIndex(this, Items, e.NewStartingIndex);
                        for (var n = 0; n < e.NewItems.Count; n++)
                        {
                            // For example, replacing the scene child at index 2 whose item sits at
                            // 1 removes that item at 1, inserts the new item at 1, and moves i to
                            // 2 for the next pair.
                            if (i < Count && this[i].Tag == e.OldItems[n])
                                RemoveAt(i);
                            var translatedItem = TranslateItem(e.NewItems[n]);
                            if (translatedItem != null)
                                Insert(i++, translatedItem);
                        }
                        break;
                    case NotifyCollectionChangedAction.Reset:
                        // Rebuilds from every scene child with per-item notifications held back,
                        // then raises Count, the indexer and a single Reset so that bound views
                        // reload once.
                        using (SuppressChangeNotifications())
                        {
                            Clear();
                            foreach (var item in TypedItems)
                            {
                                var translatedItem = TranslateItem(item);
                                if (translatedItem != null)
                                    Add(translatedItem);
                            }
                        }
                        OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                        break;
                }
            }

			public void Serialize(ISerializationData data)
            {
                // The owning item is stored by reference and the current items as children, under
                // the names the Activator reads back.
                data.AddReferenceType(_item, "Item");
                var items = new Item[Count];
                for (var i = 0; i < Count; i++)
                    items[i] = this[i];
                data.AddArray(items, "TranslatedItems", false, LorsaRa.Common.XML.SerializationType.Children);
            }
        }

        /// <summary>
        /// Read by the child collections through ProjectItem to translate scene nodes; until it is
        /// set, those collections yield no items.
        /// </summary>
        public TreeViewModel TreeViewModel { get; set; }

        private ProjectItem() { }

        /// <summary>
        /// Has no parent and is tagged with the project; the name starts from the project's
        /// invariant name when the project has one.
        /// </summary>
        public ProjectItem(Project project) : base(null, project, "Project", true, true, true)
        {
            if (project.Name != null)
                InitName(project.Name.Invariant);
        }

        public Project Tag
            => base.Tag as Project;

        public override string Semantic
            => null;

        /// <summary>
        /// Called when a deserialized item is activated, so that the restored item listens to its
        /// project again.
        /// </summary>
        public void OnActivated(IReader reader)
        {
            RegisterTagChanges(true);
        }

        protected override IList<Item> CreateChildren()
            => new ChildrenCollection(this);

        /// <summary>
        /// Copies the project's invariant name, or clears the name when the project has none.
        /// </summary>
        protected override void OnTagWeakEvent(object sender, EventArgs e)
        {
            if (Tag.Name != null)
                Name = Tag.Name.Invariant;
            else
                Name = null;
        }

        protected override void RegisterTagChanges(bool recursive)
        {
            base.RegisterTagChanges(recursive);
            // The empty property name registers the item for changes to every property of the
            // project.
            if (Tag is Project project)
                System.ComponentModel.PropertyChangedEventManager.AddListener(project, this, string.Empty);
        }
    }
}
