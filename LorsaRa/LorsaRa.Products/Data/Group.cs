/*
 * Keeps groups as a tree in which each group holds a list of its children and a reference to its
 * parent. SetParent keeps both sides in step. Serializing writes the parent as a reference and the
 * children as an array, and the nested Activator reads them back into the fields directly. A clone
 * copies the subtree without a parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;

namespace LorsaRa.Data
{
	/// <summary>
	/// A group of products in a tree of groups: adding a group to <see cref="Children"/> makes
	/// this group its parent.
	/// </summary>
	public class Group : ItemWithNameDescription<Group>, IChildren<Group>, IParentWritable<Group>
	{
		private ParentChildrenList<Group> _children;
		private Group _parent;

		public Group()
		{
			// The list is owned by this group, and registering it forwards changes of the children
			// as changes of Children; every constructor repeats both steps.
			_children = new ParentChildrenList<Group>(this);
			RegisterSubChange(true, _children, nameof(Children));
		}

		public Group(IMultiCulture<string> name)
			: this(name, null)
		{
		}

		public Group(IMultiCulture<string> name, IMultiCulture<string> description)
			: base(name, description)
		{
			_children = new ParentChildrenList<Group>(this);
			RegisterSubChange(true, _children, nameof(Children));
		}

		public Group(IMultiCulture<string> name, IMultiCulture<string> description, Guid id)
			: base(name, description, id)
		{
			_children = new ParentChildrenList<Group>(this);
			RegisterSubChange(true, _children, nameof(Children));
		}

		public ParentChildrenList<Group> Children => _children;

		IEnumerable<Group> IChildren<Group>.Children => _children;

		public Group Parent => _parent;

		public void SetParent(Group parent, bool removeFromOldParent = true)
		{
			// Returns early for the same parent, so no removal, add or notification happens.
			if (ReferenceEquals(_parent, parent))
			{
				return;
			}
			var old = _parent;
			_parent = parent;
			if (removeFromOldParent && old != null)
			{
				old.Children.Remove(this);
			}
			// The Contains check keeps a group from entering the parent's list twice.
			if (parent != null && !parent.Children.Contains(this))
			{
				parent.Children.Add(this);
			}
			OnPropertyChanged(nameof(Parent), parent, old);
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddReferenceType(_parent, nameof(Parent));
			data.AddArray(_children.ToArray(), nameof(Children));
		}

		/// <summary>
		/// The copy has the same children copied and no parent.
		/// </summary>
		protected override object DoClone(object context)
		{
			var clone = (Group)base.DoClone(context);
			clone._parent = null;
			// A new list owned by the clone, so adding copied children never touches the
			// original's list.
			clone._children = new ParentChildrenList<Group>(clone);
			foreach (var child in _children)
			{
				clone._children.Add((Group)child.Clone());
			}
			clone.RegisterSubChange(true, clone._children, nameof(Children));
			return clone;
		}

		public new class Activator : ItemWithNameDescription.Activator
		{
			public override object CreateObject(IDeserializationData data) => new Group();

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var group = (Group)item;
				// Assigned to the field, not through SetParent, so no parent's list changes and no
				// notification is raised while reading.
				group._parent = data.GetPropertyValue<Group>(nameof(Parent));
				var children = data.GetPropertyValue<IEnumerable<Group>>(nameof(Children));
				if (children != null)
				{
					using (group._children.SuppressChangeNotifications(false))
					{
						foreach (var child in children)
						{
							// Null entries and duplicates are skipped.
							if (child != null && !group._children.Contains(child))
							{
								group._children.Add(child);
							}
						}
					}
				}
			}
		}
	}
}
