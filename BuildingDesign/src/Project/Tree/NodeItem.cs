/*
 * Tree item for a scene node. Its name comes from the project's node text, and its enabled and
 * visible flags mirror the node's in both directions. Its children are either grouped by semantic,
 * with a ceiling item for a room's roof, or translated one to one by NodeChildrenCollection. Node
 * property changes arrive through the weak listener registered in RegisterTagChanges and are
 * mapped in OnTagWeakEvent; item flag changes are written back to the node inside a transaction on
 * the project's action stack.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.UI;
using LorsaRa.UI.WPF;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace BuildingDesign.Project.Tree
    {
    /// <summary>
    /// All Items which are generated for nodes
    /// </summary>
    public class NodeItem : Item
        {
        public new class Activator : Item.Activator
            {
            public override object CreateObject(IDeserializationData data)
                {
                return new NodeItem();
                }

            public override void FillProperties(IDeserializationData data, object item)
                {
                base.FillProperties(data, item);
                var i = item as NodeItem;
                // A missing CreateChildren value means no children are created.
                i._createChildren = data.GetPropertyValue("CreateChildren", false);

                var groupChildrenBySemantic = data.GetPropertyValue("GroupChildrenBySemantic");
                // When the flag is absent, grouping is derived from the tag by the same rule as in
                // the constructor.
                if (groupChildrenBySemantic is bool)
                    i._groupChildrenBySemantic = (bool)groupChildrenBySemantic;
                else
                    {
                    var node = i.Tag;
                    i._groupChildrenBySemantic = !(node is SceneNodeFactory<Vector3>) && !Helper.IsBlock(node);
                    }
                }
            }

        private bool _createChildren;
        private bool _groupChildrenBySemantic;

        protected NodeItem()
            {
            }

        public NodeItem(Item parent, ISceneNode<Vector3> tag, string iconName = null, bool isExpanded = false, bool createChildren = true, bool? groupChildrenBySemantic = null) :
            base(parent, tag, iconName, isExpanded, ((IEnableableWritable)tag).IsEnabled, tag.IsVisible)
            {
            _createChildren = createChildren;
            // By default factories and blocks list their children one to one, and all other nodes
            // group them by semantic.
            if (groupChildrenBySemantic is null)
                _groupChildrenBySemantic = !(tag is SceneNodeFactory<Vector3>) && !Helper.IsBlock(tag);
            else
                _groupChildrenBySemantic = groupChildrenBySemantic.Value;
            InitName(GetName(tag));
            }

        public NodeItem(Item parent, ISceneNode<Vector3> tag, string iconName, bool isExpanded, bool createChildren) :
            base(parent, tag, iconName, isExpanded, ((IEnableableWritable)tag).IsEnabled, tag.IsVisible)
            {
            // This overload never sets grouping, so it stays false and CreateChildren uses a
            // NodeChildrenCollection.
            _createChildren = createChildren;
            InitName(GetName(tag));
            }

        public new ISceneNode<Vector3> Tag
            {
            get
                {
                // Null when the tag has been collected or is not a scene node.
                return base.Tag as ISceneNode<Vector3>;
                }
            }


        public override string Semantic
            {
            get { return GetSemantic(Tag); }
            }

        public override void Serialize(ISerializationData data)
            {
            base.Serialize(data);
            data.AddValueType(_createChildren, "CreateChildren");
            data.AddValueType(_groupChildrenBySemantic, "GroupChildrenBySemantic");
            }

        /// <summary>
        /// Updates the Name of the corresponding tree item
        /// </summary>
        public void UpdateNameFromNode()
            {
            Name = GetName(Tag);
            }

        protected override void OnTagWeakEvent(object sender, EventArgs e)
            {
            var ePropertyName = LorsaRa.Common.Events.Helper.SinglePropertyName(e);

            if (ePropertyName == "Name")
                {
                Name = GetName(Tag);
                }
            else if (ePropertyName == "Position")
                {
                Name = GetName(Tag);
                // Position changes also rename generated descendants whose names depend on
                // position.
                UpdateNameFromPositionChange();
                }
            else if (ePropertyName == "IsEnabled")
                {
                IsEnabled = ((IEnableableWritable)Tag).IsEnabled;
                }
            else if (ePropertyName == "IsVisible")
                {
                IsVisible = Tag.IsVisible;
                }
            else if (ePropertyName == nameof(BuildingDesign.Room.Room.Roof))
                {
                // Null when children are not grouped by semantic, in which case EnsureRoofItem
                // changes nothing; reading Children here creates them if needed.
                var children = Children as SemanticChildrenCollection;

                EnsureRoofItem(children);
                }
            }

        protected override void RegisterTagChanges(bool recursive)
            {
            base.RegisterTagChanges(recursive);

            var t = Tag;
            if (!TypeHelper.IsNull(t))
                {
                // An empty property name subscribes to every property change, and the weak event
                // manager does not keep this item alive.
                PropertyChangedEventManager.AddListener((INotifyPropertyChanged)t, this, String.Empty);
                }
            }

        /// <summary>
        /// Creates Children.
        /// </summary>
        protected override IList<Item> CreateChildren()
            {
            // Without createChildren the item is a leaf, and Children stays ungenerated.
            if (_createChildren)
                {
                if (_groupChildrenBySemantic)
                    {
                    var ret = new SemanticChildrenCollection(this);
                    // The roof item is set when the collection is created, so a room that already
                    // has a roof shows its ceiling at once.
                    EnsureRoofItem(ret);
                    return ret;
                    }
                else
                    return new NodeChildrenCollection(this);
                }
            else
                {
                return null;
                }
            }

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
            {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            if (propertyName == "IsEnabled")
                {
                var tn = LorsaRa.Common.PropertyDefinitions.Helper.NameWithMetadata(SceneNode<Vector3>.IsEnabledProperty, null as object, null as string);
                // Requires the item to be attached to a project, since ProjectItem.Tag is used
                // directly. The item's value is pushed to the node inside a transaction named from
                // the property's metadata, and the transaction closes when the using block ends.
                using (ProjectItem.Tag.ActionStack.BeginTransaction(tn))
                    {
                    ((IEnableableWritable)Tag).IsEnabled = IsEnabled;
                    }
                }
            else if (propertyName == "IsVisible")
                {
                var tn = LorsaRa.Common.PropertyDefinitions.Helper.NameWithMetadata(SceneNode<Vector3>.IsVisibleProperty, null as object, null as string);
                using (ProjectItem.Tag.ActionStack.BeginTransaction(tn))
                    {
                    Tag.IsVisible = IsVisible;
                    }
                }
            }

        protected string GetName(ISceneNode<Vector3> node)
            {
            // Null when the item has no project root or the project has no tag.
            return ProjectItem?.Tag?.GetNodeText(node);
            }

        protected void FixCreateChildren()
            {
            // Used by subclass activators after FillProperties, which reads a missing
            // CreateChildren as false.
            _createChildren = true;
            }

        private void UpdateNameFromPositionChange()
            {
            Name = GetName(Tag);
            if (AreChildrenGenerated)
                {
                foreach (var child in Children)
                    {
                    // Only generated NodeItem children whose node has the position dynamic
                    // property are renamed, and the recursion stops at children without it. The
                    // child's node must implement IHaveDynamicProperties for the cast.
                    if (child is NodeItem child_ && ((IHaveDynamicProperties)child_.Tag).DP.Contains(Helper.PositionProperty))
                        {
                        child_.UpdateNameFromPositionChange();
                        }
                    }
                }
            }

        private void EnsureRoofItem(SemanticChildrenCollection children)
            {
            // A tag that is not a Room counts as having no roof.
            var roof = (Tag as BuildingDesign.Room.Room)?.Roof;
            if (children is not null)
                {
                if (roof is null)
                    children.AdditionalItems = null;
                else
                    children.AdditionalItems = [new CeilingItem(this, roof)];
                }
            }
        }
    }
