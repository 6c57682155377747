using System;

namespace LorsaRa.Common.Events
{
	/// <summary>
	/// Property change that carries the value before and after the change.
	/// </summary>
	public class PropertyChangedEventArgs : System.ComponentModel.PropertyChangedEventArgs
	{
		public PropertyChangedEventArgs(string propertyName, object newValue = null, object oldValue = null)
			: base(propertyName)
		{
			NewValue = newValue;
			OldValue = oldValue;
		}

		public object NewValue { get; }

		public object OldValue { get; }
	}

	/// <summary>
	/// A change inside an object held by a property: the holder re-raises the change of its sub
	/// object under "ParentPropertyName.InnerPropertyName".
	/// </summary>
	public class SubPropertyChangedEventArgs : System.ComponentModel.PropertyChangedEventArgs
	{
		public SubPropertyChangedEventArgs(string parentPropertyName, object sender, EventArgs arguments)
			: base(ComposeName(parentPropertyName, arguments))
		{
			ParentPropertyName = parentPropertyName;
			Sender = sender;
			Arguments = arguments;
		}

		/// <summary>
		/// The name of the property that holds the sub object.
		/// </summary>
		public string ParentPropertyName { get; }

		/// <summary>
		/// The sub object that raised the inner change.
		/// </summary>
		public object Sender { get; }

		/// <summary>
		/// The inner change.
		/// </summary>
		public EventArgs Arguments { get; }

		static string ComposeName(string parentPropertyName, EventArgs arguments)
		{
			string inner = (arguments as System.ComponentModel.PropertyChangedEventArgs)?.PropertyName;
			if (string.IsNullOrEmpty(inner))
			{
				return parentPropertyName;
			}
			if (string.IsNullOrEmpty(parentPropertyName))
			{
				return inner;
			}
			return parentPropertyName + "." + inner;
		}
	}

	/// <summary>
	/// The kinds of change of an indexed collection.
	/// </summary>
	public enum ItemsChanges
	{
		Add,
		Remove,
		ValueChanged,
		Move,
		Reset,
	}

	/// <summary>
	/// A change of one item of an indexed collection, raised as a change of its indexer property.
	/// </summary>
	public class IndexedItemsChangedEventArgs<TIndex> : PropertyChangedEventArgs
	{
		public const string IndexerName = "Item[Int32]";

		public IndexedItemsChangedEventArgs(ItemsChanges change, TIndex newIndex, object newValue, TIndex oldIndex, object oldValue)
			: base(IndexerName, newValue, oldValue)
		{
			Change = change;
			NewIndex = newIndex;
			OldIndex = oldIndex;
		}

		public ItemsChanges Change { get; }

		public TIndex NewIndex { get; }

		public TIndex OldIndex { get; }
	}

	/// <summary>
	/// Event arguments holding one value.
	/// </summary>
	public class ValueEventArgs<T> : EventArgs
	{
		public ValueEventArgs(T value)
		{
			Value = value;
		}

		public T Value { get; }
	}
}
