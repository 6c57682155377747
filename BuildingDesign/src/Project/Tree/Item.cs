/*
 * Defines the shared state of every project tree item: a weakly held tag, a parent link, lazily
 * created children, and the expanded, enabled, visible, current and gray flags the tree view binds
 * to. Gray is derived from enabled and visible and is pushed down to generated children in
 * DoOnPropertyChanged. Items are built either by the constructor, which registers for tag changes,
 * or by a subclass Activator, whose FillProperties restores what Serialize wrote. Tag
 * notifications arrive through ReceiveWeakEvent and are handed to each subclass's OnTagWeakEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.XML;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI;
using LorsaRa.Common.Collections;
using System.Windows;
using System.Diagnostics;
using System.Windows.Media;
using LorsaRa.UI.WPF;
using LorsaRa.Common;
using LorsaRa.Common.Events;
using LorsaRa.Math.LinearAlgebra;

namespace BuildingDesign.Project.Tree
    {
    /// <summary>
    /// Basic item of the project tree.
    /// </summary>
    [DebuggerDisplay("{Name}")]
    public abstract class Item : NotifyPropertyChangeSimple, IChildrenWritable<Item>, IParentWritable<Item>, IWeakEventListener, ISerializable
        {
        public abstract class Activator : IObjectActivator
            {
            public abstract object CreateObject(IDeserializationData data);

            public bool CanFillProperties
                {
                get { return true; }
                }

            public virtual void FillProperties(IDeserializationData data, object item)
                {
                // Fields are written directly, so no change notifications fire while the object is
                // read; missing flags default to false and missing references to null.
                var i = item as Item;

                i._isVisible = data.GetPropertyValue(nameof(i.IsVisible), false);
                i._isExpanded = data.GetPropertyValue(nameof(i.IsExpanded), false);
                i._isEnabled = data.GetPropertyValue(nameof(i.IsEnabled), false);
                i._isVisible = data.GetPropertyValue(nameof(i.IsVisible), false);
                i._parent = data.GetPropertyValue(nameof(i.Parent), null as Item);
                i._name = data.GetPropertyValue(nameof(i.Name), null as string);
                i._iconName = data.GetPropertyValue(nameof(i.IconName), null as string);

                object tag = data.GetPropertyValue(nameof(i.Tag));

                // A tag that was not stored, or was already collected when written, leaves _tag
                // null, so Tag returns null and both capabilities stay false.
                if (!TypeHelper.IsNull(tag))
                    {
                    i._tag = new WeakReference(tag);
                    i._canBeDisabled = (tag is ISceneNode<Vector3>) && Helper.CanBeDisabled(tag as ISceneNode<Vector3>);
                    i._canBeHidden = (tag is ISceneNode<Vector3>) && Helper.CanBeHidden(tag as ISceneNode<Vector3>);
                    }

                // Children are in the data only when the item was expanded at save time; otherwise
                // this is null and Children builds them lazily on first access.
                i._children = data.GetPropertyValue(nameof(i.Children), null as IList<Item>);

                // Gray is recomputed from the restored flags, e.g. enabled true and visible false
                // gives gray true.
                i.UpdateIsGray(notify: false);
                }

            protected Activator()
                {
                }
            }

        /// <summary>
        /// Weather this item is expanded or collapsed (in the tree view or control)
        /// </summary>
        private bool _isExpanded = false;
        /// <summary>
        /// Both capabilities are fixed when the tag is set and can be true only for scene-node tags
        /// that Helper accepts.
        /// </summary>
        private bool _canBeDisabled = false;
        private bool _canBeHidden = false;
        private bool _isEnabled;
        private bool _isVisible;
        /// <summary>
        /// True only while SetIsVisibleWithoutChildren or SetIsEnabledWithoutChildren runs the
        /// setter, so change handling can tell those calls apart.
        /// </summary>
        private bool _skipPropagation;
        private bool _isCurrent;
        private string _name;
        private string _iconName;

        /// <summary>
        /// Child items
        /// </summary>
        private IList<Item> _children;

        private Item _parent;

        /// <summary>
        /// A building scene element, like a room or a wall
        /// </summary>
        private WeakReference _tag;

        private bool _isGray;

        /// <summary>
        /// Semantic for selection
        /// </summary>
        public abstract string Semantic { get; }

        protected abstract void OnTagWeakEvent(object sender, EventArgs e);

        /// <summary>
        /// This constructor should only in serialization context or for fake items like 
        /// the RootItem
        /// </summary>
        protected Item()
            {
            _canBeDisabled = false;
            _canBeHidden = false;
            }

        protected Item(Item parent, object tag, string iconName, bool isExpanded, bool isEnabled, bool isVisible)
            {
            _isEnabled = isEnabled;
            _isVisible = isVisible;
            // The tag is held weakly, so the item does not keep the scene element alive.
            _tag = new WeakReference(tag);
            if (tag is LorsaRa.Modelling.Scene.Nodes.ISceneNode<Vector3>)
                {
                var node = tag as LorsaRa.Modelling.Scene.Nodes.ISceneNode<Vector3>;
                _canBeDisabled = Helper.CanBeDisabled(node);
                _canBeHidden = Helper.CanBeHidden(node);
                }
            _iconName = iconName;
            _isExpanded = isExpanded;
            _parent = parent;

            //gray color item
            UpdateIsGray(notify: false);
            // An item under a gray parent starts gray even when it is itself enabled and visible.
            if (parent?.IsGray == true)
                {
                _isGray = true;
                }

            // This virtual call runs the subclass override before the subclass constructor body,
            // so an override may rely only on fields set above, such as the tag.
            RegisterTagChanges(false);
            }

        /// <summary>
        /// Gets parent.
        /// </summary>
        public Item Parent
            {
            get { return _parent; }
            }

        /// <summary>
        /// Sets parent.
        /// </summary>
        public void SetParent(Item parent, bool removeFromOldParent = true)
            {
            _parent = parent;
            // Only turns gray on; moving under a parent that is not gray leaves the current value.
            if (parent?.IsGray == true)
                {
                _isGray = true;
                }
            }

        /// <summary>
        /// Gets Tag.
        /// </summary>
        public object Tag
            {
            get
                {
                // Null when no tag was set or the tagged object has been collected.
                if (_tag != null)
                    return _tag.Target;
                else
                    return default;
                }
            }

        public string Name
            {
            get
                {
                return _name;
                }
            protected set
                {
                SetValue(nameof(Name), isChanged: value != _name, value, ref _name);
                }
            }

        /// <summary>
        /// Gets Children.
        /// </summary>
        public IList<Item> Children
            {
            get
                {
                // When CreateChildren returns null for a leaf item, the field stays null, so each
                // access calls it again and AreChildrenGenerated stays false.
                if (_children == null)
                    {
                    _children = CreateChildren();
                    }
                return _children;
                }
            }

        /// <summary>
        /// Gets the name of the icon image
        /// </summary>
        public string IconName
            {
            get { return _iconName; }
            }

        /// <summary>
        /// Weather this item is expanded or collapsed (in the tree view or control)
        /// </summary>
        public bool IsExpanded
            {
            get
                {
                return _isExpanded;
                }
            set
                {
                SetValue(nameof(IsExpanded), isChanged: value != _isExpanded, value, ref _isExpanded);
                }
            }

        public bool CanBeDisabled
            {
            get { return _canBeDisabled; }
            }

        public bool CanBeHidden
            {
            get { return _canBeHidden; }
            }

        public bool IsEnabled
            {
            get
                {
                return _isEnabled;
                }
            set
                {
                SetValue(nameof(IsEnabled), isChanged: value != _isEnabled, value, ref _isEnabled);
                }
            }

        public bool IsVisible
            {
            get
                {
                return _isVisible;
                }
            set
                {
                SetValue(nameof(IsVisible), isChanged: value != _isVisible, value, ref _isVisible);
                }
            }

        /// <summary>
        /// If selected
        /// </summary>
        public bool IsCurrent
            {
            get { return _isCurrent; }
            set
                {
                SetValue(nameof(IsCurrent), isChanged: _isCurrent != value, value, ref _isCurrent);
                }
            }

        /// <summary>
        /// The root item in the tree view
        /// </summary>
        public ProjectItem ProjectItem
            {
            get
                {
                // The cast yields null when the root found is not a ProjectItem.
                var p = LorsaRa.Common.Helper.Root<Item>(this);
                return p as ProjectItem;
                }
            }

        public bool IsGray
            {
            get { return _isGray; }
            set
                {
                SetValue(nameof(IsGray), isChanged: _isGray != value, value, ref _isGray);
                }
            }

        IEnumerable<Item> LorsaRa.Common.Collections.IChildren<Item>.Children
            {
            get
                {
                return Children;
                }
            }

        /// <summary>
        /// Weather or not "Children" have been generated
        /// </summary>
        public bool AreChildrenGenerated
            {
            get
                {
                return _children != null;
                }
            }

        /// <summary>
        /// Every weak event is forwarded to OnTagWeakEvent; returning true tells the WPF weak event
        /// manager that the event was handled.
        /// </summary>
        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
            {
            OnTagWeakEvent(sender, e);
            return true;
            }

        public void SetIsVisibleWithoutChildren(bool isVisible)
            {
            _skipPropagation = true;
            IsVisible = isVisible;
            _skipPropagation = false;
            }

        public void SetIsEnabledWithoutChildren(bool isEnabled)
            {
            _skipPropagation = true;
            IsEnabled = isEnabled;
            _skipPropagation = false;
            }

        public virtual void Serialize(ISerializationData data)
            {
            data.AddValueType(IsExpanded, nameof(IsExpanded));
            data.AddValueType(IsEnabled, nameof(IsEnabled));
            data.AddValueType(IsVisible, nameof(IsVisible));
            data.AddReferenceType(Parent, nameof(Parent));
            data.AddReferenceType(Name, nameof(Name));
            data.AddReferenceType(IconName, nameof(IconName));

            // Children are written only for expanded items, so collapsed branches are rebuilt from
            // their nodes after loading rather than restored.
            if (IsExpanded)
                {
                // Persist expansion state of each element
                data.AddReferenceType(Children, nameof(Children));
                }
            // A collected tag is left out, so the restored item has no tag.
            if (_tag != null && _tag.IsAlive)
                data.AddReferenceType(_tag.Target, nameof(Tag));
            }

        public void CollapseThisAndAllChildren()
            {
            IsExpanded = false;
            // Children that were never created are not generated just to collapse them.
            if (!AreChildrenGenerated)
                return;
            foreach (var c in Children)
                c.CollapseThisAndAllChildren();
            }

        public static string GetSemantic(ISceneNode<Vector3> sceneNode)
            {
            var ret = Helper.Semantic(sceneNode);
            // Floor and ceiling nodes share the wall semantic, e.g. "Floor" becomes "Wall"; any
            // other value is returned unchanged.
            if (ret == "Floor" || ret == "Ceiling")
                ret = "Wall";

            return ret;
            }

        protected bool SkipPropagation
            {
            get { return _skipPropagation; }
            }

        protected virtual ImageSource GetIcon(int size)
            {
            var t = Semantic;
            // Items without a semantic, such as CeilingItem, get no icon.
            if (t is null)
                return null;
            return IconProvider.Instance.GetIcon(t, size);
            }

        protected virtual void RegisterTagChanges(bool recursive)
            {
            // The base registers nothing itself; the recursive form only walks children that have
            // already been generated.
            if (recursive)
                {
                if (_children != null)
                    foreach (var i in _children)
                        i.RegisterTagChanges(recursive);
                }
            }

        protected virtual IList<Item> CreateChildren()
            {
            // The default children list is created with this item as its owner.
            return new ParentChildrenList<Item>(this);
            }

        /// <summary>
        /// The position in <paramref name="items"/> of the node at <paramref name="nodeIndex"/> of
        /// <paramref name="nodes"/>, the list the items stand for in order. A node translated to no
        /// item takes no place, so only the earlier nodes that have an item are counted.
        /// </summary>
        internal static int ItemIndex(IEnumerable<Item> items, System.Collections.IEnumerable nodes, int nodeIndex)
            {
            // Tags are compared by reference, so distinct nodes are never merged by an overridden
            // Equals. Example: nodes A, B, C, D with items only for A and C, and nodeIndex 3: the
            // first three nodes are A, B and C, of which A and C have items, so the result is 2.
            var shown = new HashSet<object>(items.Select(item => item.Tag), ReferenceEqualityComparer.Instance);
            return nodes.Cast<object>().Take(nodeIndex).Count(shown.Contains);
            }

        protected void InitName(string name)
            {
            // Sets the name without a change notification, for use during construction.
            _name = name;
            }

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
            {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            // A change of either flag recomputes gray through the IsGray setter rather than the
            // field.
            if (propertyName== nameof(IsEnabled) || propertyName == nameof(IsVisible))
                {
                UpdateIsGray(notify: true);
                }
            else if (propertyName == nameof(IsGray) && AreChildrenGenerated)
                {
                // Each generated child takes this item's gray value. Branches not yet generated
                // are skipped, and items created later under a gray parent start gray in the
                // constructor.
                foreach (var item in Children)
                    {
                    item.IsGray = IsGray;
                    }
                }
            }

        private void UpdateIsGray(bool notify)
            {
            // Gray when disabled or hidden: enabled true and visible true gives false, and any
            // false gives true.
            bool grayValue = !IsEnabled || !IsVisible;
            // notify is false only when called from the constructor and FillProperties, where the
            // field is written without a change notification.
            if (notify)
                {
                IsGray = grayValue;
                }
            else
                {
                _isGray = grayValue;
                }
            }
        }
    }
