using System.Collections.Generic;

namespace LorsaRa.Common.Collections
{
	/// <summary>
	/// An object with children.
	/// </summary>
	public interface IChildren<T>
	{
		IEnumerable<T> Children { get; }
	}

	/// <summary>
	/// An object whose children can be changed.
	/// </summary>
	public interface IChildrenWritable<T> : IChildren<T>
	{
		new IList<T> Children { get; }
	}

	/// <summary>
	/// An object with a parent.
	/// </summary>
	public interface IParent<T>
	{
		T Parent { get; }
	}

	/// <summary>
	/// An object whose parent can be set.
	/// </summary>
	public interface IParentWritable<T> : IParent<T>
	{
		/// <summary>
		/// Sets the parent; with <paramref name="removeFromOldParent"/> the object is also removed
		/// from the children of its old parent.
		/// </summary>
		void SetParent(T parent, bool removeFromOldParent = true);
	}

	/// <summary>
	/// The children of a parent: the items added get the parent, the items removed lose it. The
	/// changes of the children are passed on.
	/// </summary>
	public class ParentChildrenList<TParent, TChild> : NotifyChangeList<TChild>
	{
		public ParentChildrenList(TParent parent)
			: this(parent, true)
		{
		}

		public ParentChildrenList(TParent parent, bool notifyItemChanges)
			: base(notifyItemChanges)
		{
			Parent = parent;
		}

		public TParent Parent { get; }

		protected override void OnItemAttached(TChild item, bool attached)
		{
			if (!(item is IParentWritable<TParent> child))
			{
				return;
			}
			if (attached)
			{
				if (!Equals(child.Parent, Parent))
				{
					child.SetParent(Parent, true);
				}
			}
			else if (Equals(child.Parent, Parent))
			{
				child.SetParent(default, false);
			}
		}
	}

	/// <summary>
	/// The children of a parent of the same type.
	/// </summary>
	public class ParentChildrenList<T> : ParentChildrenList<T, T>
	{
		public ParentChildrenList(T parent)
			: base(parent)
		{
		}

		public ParentChildrenList(T parent, bool notifyItemChanges)
			: base(parent, notifyItemChanges)
		{
		}
	}
}
