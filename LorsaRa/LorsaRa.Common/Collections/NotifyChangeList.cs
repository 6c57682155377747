using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common.Events;
using LorsaRa.Common.XML;

namespace LorsaRa.Common.Collections
{
	/// <summary>
	/// A list that notifies its changes and whose notifications can be held back.
	/// </summary>
	public interface INotifyChangeList<T> : IList<T>, IReadOnlyList<T>, INotifyCollectionChanged, INotifyPropertyChanged
	{
		new int Count { get; }

		new T this[int index] { get; set; }

		/// <summary>
		/// Holds the notifications back until the returned object is disposed; then one reset is
		/// notified.
		/// </summary>
		IDisposable SuppressChangeNotifications();

		IDisposable SuppressChangeNotifications(bool notifyAtEnd);

		/// <summary>
		/// Notifies that the whole list changed.
		/// </summary>
		void OnItemsReset();
	}

	/// <summary>
	/// The same as <see cref="INotifyChangeList{T}"/>.
	/// </summary>
	public interface INotifyChangedList<T> : INotifyChangeList<T>
	{
	}

	/// <summary>
	/// A list with a current item.
	/// </summary>
	public interface IListWithCurrent<T> : IList<T>
	{
		T Current { get; set; }
	}

	/// <summary>
	/// A list that notifies each change as a collection change and as a change of its indexer
	/// property (<see cref="IndexedItemsChangedEventArgs{TIndex}"/>); when made with
	/// <c>notifyItemChanges</c> it also passes on the changes of its items.
	/// </summary>
	public class NotifyChangeList<T> : NotifyPropertyChange, INotifyChangedList<T>, IList, ISerializable
	{
		const string IndexerName = IndexedItemsChangedEventArgs<int>.IndexerName;

		List<T> _items;
		bool _notifyItemChanges;
		bool _collectionChangedWhileSuppressed;

		public NotifyChangeList()
			: this(false)
		{
		}

		public NotifyChangeList(bool notifyItemChanges)
		{
			_items = new List<T>();
			_notifyItemChanges = notifyItemChanges;
		}

		public NotifyChangeList(int capacity, bool notifyItemChanges)
		{
			_items = new List<T>(capacity);
			_notifyItemChanges = notifyItemChanges;
		}

		public NotifyChangeList(IEnumerable<T> items)
			: this(items, false)
		{
		}

		/// <summary>
		/// A list of <paramref name="item"/> followed by <paramref name="items"/>.
		/// </summary>
		public NotifyChangeList(T item, T[] items)
			: this(Enumerable.Repeat(item, 1).Concat(items))
		{
		}

		public NotifyChangeList(IEnumerable<T> items, bool notifyItemChanges)
		{
			_items = items == null ? new List<T>() : new List<T>(items);
			_notifyItemChanges = notifyItemChanges;
			RegisterItems(_items, true);
		}

		public event NotifyCollectionChangedEventHandler CollectionChanged;

		/// <summary>
		/// True when the changes of the items are passed on.
		/// </summary>
		public bool NotifyItemChanges => _notifyItemChanges;

		/// <summary>
		/// True stops passing on the changes of the items; false passes them on from now on.
		/// </summary>
		public bool DontNotifyItemsSubchanges
		{
			get => !_notifyItemChanges;
			set
			{
				if (value != _notifyItemChanges)
				{
					return;
				}
				foreach (var item in _items)
				{
					RegisterSubChange(!value, item, IndexerName);
				}
				_notifyItemChanges = !value;
			}
		}

		#region IList

		public int Count => _items.Count;

		public bool IsReadOnly => false;

		bool IList.IsFixedSize => false;

		bool ICollection.IsSynchronized => false;

		object ICollection.SyncRoot => this;

		public T this[int index]
		{
			get => _items[index];
			set
			{
				T oldItem = _items[index];
				if (EqualityComparer<T>.Default.Equals(oldItem, value) && ReferenceEquals(oldItem, value))
				{
					return;
				}
				RegisterItem(oldItem, false);
				_items[index] = value;
				RegisterItem(value, true);
				OnItemsChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, value, oldItem, index),
					new IndexedItemsChangedEventArgs<int>(ItemsChanges.ValueChanged, index, value, index, oldItem));
			}
		}

		object IList.this[int index]
		{
			get => this[index];
			set => this[index] = (T)value;
		}

		public void Add(T item)
		{
			Insert(_items.Count, item);
		}

		int IList.Add(object value)
		{
			Add((T)value);
			return _items.Count - 1;
		}

		public void Insert(int index, T item)
		{
			_items.Insert(index, item);
			RegisterItem(item, true);
			OnItemsChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index),
				new IndexedItemsChangedEventArgs<int>(ItemsChanges.Add, index, item, -1, null));
		}

		void IList.Insert(int index, object value) => Insert(index, (T)value);

		public bool Remove(T item)
		{
			int index = _items.IndexOf(item);
			if (index < 0)
			{
				return false;
			}
			RemoveAt(index);
			return true;
		}

		void IList.Remove(object value)
		{
			if (value is T item)
			{
				Remove(item);
			}
		}

		public void RemoveAt(int index)
		{
			T item = _items[index];
			_items.RemoveAt(index);
			RegisterItem(item, false);
			OnItemsChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index),
				new IndexedItemsChangedEventArgs<int>(ItemsChanges.Remove, -1, null, index, item));
		}

		public void Clear()
		{
			if (_items.Count == 0)
			{
				return;
			}
			RegisterItems(_items, false);
			_items.Clear();
			OnItemsReset();
		}

		public bool Contains(T item) => _items.Contains(item);

		bool IList.Contains(object value) => value is T item && Contains(item);

		public int IndexOf(T item) => _items.IndexOf(item);

		public int IndexOf(T item, int index) => _items.IndexOf(item, index);

		int IList.IndexOf(object value) => value is T item ? IndexOf(item) : -1;

		public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

		void ICollection.CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);

		public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

		#endregion

		#region More changes

		public void AddRange(IEnumerable<T> items)
		{
			var added = items.ToList();
			if (added.Count == 0)
			{
				return;
			}
			_items.AddRange(added);
			RegisterItems(added, true);
			OnItemsReset();
		}

		/// <summary>
		/// Replaces the items by <paramref name="items"/>; one reset is notified.
		/// </summary>
		public void SetFrom(IEnumerable<T> items)
		{
			var newItems = items?.ToList() ?? new List<T>();
			RegisterItems(_items, false);
			_items.Clear();
			_items.AddRange(newItems);
			RegisterItems(_items, true);
			OnItemsReset();
		}

		/// <summary>
		/// Replaces the items by <paramref name="items"/>; with <paramref name="notify"/> false no
		/// change is notified.
		/// </summary>
		public void SetFrom(IEnumerable<T> items, bool notify)
		{
			if (notify)
			{
				SetFrom(items);
				return;
			}
			using (SuppressChangeNotifications(false))
			{
				SetFrom(items);
			}
		}

		/// <summary>
		/// Replaces the items by <paramref name="items"/>: when at most <paramref name="maxSingleChanges"/>
		/// items go or come, each is notified on its own, so the views keep the items that stay;
		/// more make one reset.
		/// </summary>
		public void SetFrom(IEnumerable<T> items, int maxSingleChanges)
		{
			var newItems = items?.ToList() ?? new List<T>();
			var removed = _items.Where(i => !newItems.Contains(i)).ToList();
			var added = newItems.Where(i => !_items.Contains(i)).ToList();
			if (removed.Count + added.Count > maxSingleChanges)
			{
				SetFrom(newItems);
				return;
			}
			foreach (T item in removed)
			{
				Remove(item);
			}
			foreach (T item in added)
			{
				Add(item);
			}
		}

		/// <summary>
		/// Adds <paramref name="item"/> unless the list holds it; true when it was added.
		/// </summary>
		public bool AddNotContained(T item)
		{
			if (Contains(item))
			{
				return false;
			}
			Add(item);
			return true;
		}

		/// <summary>
		/// Removes the items from <paramref name="index"/> to the end.
		/// </summary>
		public void RemoveToEnd(int index)
		{
			if (index >= _items.Count)
			{
				return;
			}
			var removed = _items.GetRange(index, _items.Count - index);
			_items.RemoveRange(index, removed.Count);
			RegisterItems(removed, false);
			OnItemsReset();
		}

		public void Move(int oldIndex, int newIndex)
		{
			if (oldIndex == newIndex)
			{
				return;
			}
			T item = _items[oldIndex];
			_items.RemoveAt(oldIndex);
			_items.Insert(newIndex, item);
			OnItemsChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, item, newIndex, oldIndex),
				new IndexedItemsChangedEventArgs<int>(ItemsChanges.Move, newIndex, item, oldIndex, item));
		}

		public void Swap(int index1, int index2)
		{
			if (index1 == index2)
			{
				return;
			}
			T item1 = _items[index1];
			T item2 = _items[index2];
			_items[index1] = item2;
			_items[index2] = item1;
			OnItemsReset();
		}

		public void Sort()
		{
			_items.Sort();
		}

		public void Sort(Comparison<T> comparison)
		{
			_items.Sort(comparison);
		}

		public void Sort(IComparer<T> comparer)
		{
			_items.Sort(comparer);
		}

		/// <summary>
		/// Sorts the items and notifies the change.
		/// </summary>
		public void SortWithNotifications(Comparison<T> comparison)
		{
			_items.Sort(comparison);
			OnItemsReset();
		}

		public T[] ToArray() => _items.ToArray();

		#endregion

		#region Notification

		/// <summary>
		/// Notifies that the whole list changed.
		/// </summary>
		public void OnItemsReset()
		{
			OnItemsChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset),
				new IndexedItemsChangedEventArgs<int>(ItemsChanges.Reset, -1, null, -1, null));
		}

		void OnItemsChanged(NotifyCollectionChangedEventArgs collectionArgs, IndexedItemsChangedEventArgs<int> propertyArgs)
		{
			if (ChangeNotificationsSuppressed)
			{
				_collectionChangedWhileSuppressed = true;
				DoOnPropertyChanged(propertyArgs);
				return;
			}
			DoOnCollectionChanged(collectionArgs);
			DoOnPropertyChanged(propertyArgs);
		}

		/// <summary>
		/// Raises <see cref="CollectionChanged"/>.
		/// </summary>
		protected virtual void DoOnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			CollectionChanged?.Invoke(this, e);
		}

		protected override void OnChangeNotificationsResumed()
		{
			if (_collectionChangedWhileSuppressed)
			{
				_collectionChangedWhileSuppressed = false;
				OnItemsReset();
			}
		}

		void RegisterItem(T item, bool register)
		{
			OnItemAttached(item, register);
			if (_notifyItemChanges)
			{
				RegisterSubChange(register, item, IndexerName);
			}
		}

		void RegisterItems(IEnumerable<T> items, bool register)
		{
			foreach (var item in items)
			{
				RegisterItem(item, register);
			}
		}

		/// <summary>
		/// Called for each item put into the list (<paramref name="attached"/> true) or taken out
		/// of it.
		/// </summary>
		protected virtual void OnItemAttached(T item, bool attached)
		{
		}

		#endregion

		#region Clone and serialization

		/// <summary>
		/// A copy of the list holding clones of the items that can be cloned.
		/// </summary>
		protected override object DoClone(object context)
		{
			var clone = (NotifyChangeList<T>)base.DoClone(context);
			clone.CollectionChanged = null;
			clone._collectionChangedWhileSuppressed = false;
			clone._items = new List<T>(_items.Count);
			foreach (var item in _items)
			{
				clone._items.Add(item is ICloneable cloneable && !(item is string) ? (T)(context == null ? cloneable.Clone() : CloneItem(item, context)) : item);
			}
			clone.RegisterItems(clone._items, true);
			return clone;
		}

		static object CloneItem(object item, object context)
		{
			return item is NotifyPropertyChange notifying ? notifying.CloneInContext(context) : ((ICloneable)item).Clone();
		}

		public virtual void Serialize(ISerializationData data)
		{
			var content = (SerializationData)data;
			content.Element.SetAttributeValue("NotifyItemChanges", _notifyItemChanges);
			content.AddItems(_items);
		}

		/// <summary>
		/// Builds lists of this type.
		/// </summary>
		public class Activator : CollectionActivator<T>
		{
			public Activator()
				: base((count, data) => new NotifyChangeList<T>(count, (bool?)((DeserializationData)data).Element.Attribute("NotifyItemChanges") ?? false))
			{
			}

			/// <param name="createList">Creates the list for the number of items.</param>
			/// <param name="createArray">Creates an array for the number of items (not used by this activator).</param>
			public Activator(Func<int, IDeserializationData, IList<T>> createList, Func<int, IDeserializationData, IList<T>> createArray)
				: base(createList)
			{
			}

			public override void FillProperties(IDeserializationData data, object item)
			{
				var list = (IList<T>)item;
				var items = ReadItems((DeserializationData)data);
				if (list is NotifyChangeList<T> notifyList)
				{
					notifyList.SetFrom(items, false);
					return;
				}
				foreach (var value in items)
				{
					list.Add(value);
				}
			}
		}

		/// <summary>
		/// Writes lists of this type.
		/// </summary>
		public class Serializator : ISerializator
		{
			public void Serialize(object item, ISerializationData data)
			{
				((NotifyChangeList<T>)item).Serialize(data);
			}
		}

		#endregion
	}

	/// <summary>
	/// Builds <see cref="NotifyChangeList{T}"/> objects, also of items stored without alignment.
	/// </summary>
	public class NotifyChangeListActivator<T> : NotifyChangeList<T>.Activator
	{
		/// <summary>
		/// The list of the items held in bytes written by
		/// <see cref="BinaryUnalignedArraySerializator{T}"/>; each item is made by its constructor
		/// that takes an int array.
		/// </summary>
		public static object ParseWithoutAlignment(byte[] bytes, Func<byte[], int, int> readInt)
		{
			return new NotifyChangeList<T>(UnalignedBytes.Read(bytes, readInt).Select(UnalignedBytes.Create<T>), false);
		}
	}

	/// <summary>
	/// A <see cref="NotifyChangeList{T}"/> with a current item.
	/// </summary>
	public class NotifyChangeListWithCurrent<T> : NotifyChangeList<T>, IListWithCurrent<T>
	{
		T _current;

		public NotifyChangeListWithCurrent()
			: base(false)
		{
		}

		public NotifyChangeListWithCurrent(bool notifyItemChanges)
			: base(notifyItemChanges)
		{
		}

		public NotifyChangeListWithCurrent(IEnumerable<T> items)
			: base(items, false)
		{
		}

		public NotifyChangeListWithCurrent(IEnumerable<T> items, bool notifyItemChanges)
			: base(items, notifyItemChanges)
		{
		}

		public NotifyChangeListWithCurrent(IEnumerable<T> items, T current)
			: base(items, false)
		{
			_current = current;
		}

		/// <summary>
		/// The current item.
		/// </summary>
		public T Current
		{
			get => _current;
			set
			{
				int oldIndex = CurrentIndex;
				if (SetValue(nameof(Current), !EqualityComparer<T>.Default.Equals(_current, value), value, ref _current))
				{
					OnPropertyChanged(nameof(CurrentIndex), CurrentIndex, oldIndex);
				}
			}
		}

		/// <summary>
		/// The index of the current item; -1 when there is none.
		/// </summary>
		public int CurrentIndex
		{
			get => _current == null ? -1 : IndexOf(_current);
			set => Current = value >= 0 && value < Count ? this[value] : default;
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			((SerializationData)data).Element.SetAttributeValue(nameof(Current), IndexOf(_current));
		}

		/// <summary>
		/// Builds lists of this type with their current item.
		/// </summary>
		public new class Activator : CollectionActivator<T>
		{
			public Activator()
				: base((count, data) => new NotifyChangeListWithCurrent<T>((bool?)((DeserializationData)data).Element.Attribute("NotifyItemChanges") ?? false))
			{
			}

			public override void FillProperties(IDeserializationData data, object item)
			{
				var list = (NotifyChangeListWithCurrent<T>)item;
				var content = (DeserializationData)data;
				list.SetFrom(ReadItems(content), false);
				int current = (int?)content.Element.Attribute(nameof(Current)) ?? -1;
				if (current >= 0 && current < list.Count)
				{
					list._current = list[current];
				}
			}
		}

		/// <summary>
		/// Writes lists of this type with their current item.
		/// </summary>
		public new class Serializator : ISerializator
		{
			public static readonly Serializator Instance = new Serializator();

			public void Serialize(object item, ISerializationData data)
			{
				((NotifyChangeListWithCurrent<T>)item).Serialize(data);
			}
		}
	}
}
