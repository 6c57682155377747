using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LorsaRa.Common.XML;

namespace LorsaRa.Common.Collections
{
	/// <summary>
	/// A list that keeps its items in the order of its comparer; items the comparer finds equal
	/// to one already held are added only when duplicates are allowed.
	/// </summary>
	public class AlwaysSortedList<T> : IReadOnlyList<T>, ICollection<T>
	{
		readonly IComparer<T> _comparer;
		readonly bool _allowDuplicates;

		public AlwaysSortedList(IComparer<T> comparer, bool allowDuplicates)
			: this(comparer, 0, allowDuplicates)
		{
		}

		public AlwaysSortedList(IComparer<T> comparer, int capacity, bool allowDuplicates)
		{
			_comparer = comparer ?? Comparer<T>.Default;
			_allowDuplicates = allowDuplicates;
			Items = new List<T>(capacity);
		}

		public AlwaysSortedList(IEnumerable<T> items, IComparer<T> comparer, bool allowDuplicates)
			: this(comparer, 0, allowDuplicates)
		{
			Add(items ?? Enumerable.Empty<T>());
		}

		/// <summary>
		/// The items, in order.
		/// </summary>
		protected List<T> Items { get; }

		public int Count => Items.Count;

		public bool IsReadOnly => false;

		/// <summary>
		/// The item at <paramref name="index"/>; an item set there is moved to its place in the order.
		/// </summary>
		public T this[int index]
		{
			get => Items[index];
			set
			{
				Items.RemoveAt(index);
				Add(value);
			}
		}

		/// <summary>
		/// Adds <paramref name="item"/> at its place; false when an equal item is held and
		/// duplicates are not allowed.
		/// </summary>
		public bool Add(T item)
		{
			int index = Items.BinarySearch(item, _comparer);
			if (index >= 0)
			{
				if (!_allowDuplicates)
				{
					return false;
				}
				while (index < Items.Count && _comparer.Compare(Items[index], item) == 0)
				{
					index++;
				}
			}
			else
			{
				index = ~index;
			}
			Items.Insert(index, item);
			return true;
		}

		void ICollection<T>.Add(T item) => Add(item);

		public void Add(IEnumerable<T> items)
		{
			foreach (var item in items)
			{
				Add(item);
			}
		}

		int IndexOf(T item)
		{
			int index = Items.BinarySearch(item, _comparer);
			return index < 0 ? -1 : index;
		}

		public bool Contains(T item) => IndexOf(item) >= 0;

		public bool Remove(T item)
		{
			int index = IndexOf(item);
			if (index < 0)
			{
				return false;
			}
			Items.RemoveAt(index);
			return true;
		}

		public void RemoveAt(int index) => Items.RemoveAt(index);

		public void Clear() => Items.Clear();

		public void CopyTo(T[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);

		public T[] ToArray() => Items.ToArray();

		public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

		/// <summary>
		/// Builds lists sorted by the default comparer of T.
		/// </summary>
		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				var items = ((DeserializationData)data).Items.Select(i => XML.Helper.Convert<T>(i, data.Reader));
				return new AlwaysSortedList<T>(items, Comparer<T>.Default, true);
			}

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}

	/// <summary>
	/// An observable collection that can take several items at once.
	/// </summary>
	public class ObservableCollectionEx<T> : ObservableCollection<T>
	{
		public ObservableCollectionEx()
		{
		}

		public ObservableCollectionEx(IEnumerable<T> items)
			: base(items)
		{
		}
	}
}
