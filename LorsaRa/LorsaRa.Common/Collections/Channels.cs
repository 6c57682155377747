using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LorsaRa.Common.Collections
{
	/// <summary>
	/// A named list of values, one for each item of a <see cref="ChannelList{T, K}"/> (such as the
	/// normals of the points of a mesh).
	/// </summary>
	public interface IChannel<K>
	{
		K Id { get; }

		Type ItemType { get; }

		int Count { get; }

		/// <summary>
		/// Adds the default value of the channel's type at the end.
		/// </summary>
		void AddDefault();

		/// <summary>
		/// Adds at the end the value at <paramref name="index"/> of <paramref name="source"/> (a
		/// channel of the same type).
		/// </summary>
		void AddFrom(IChannel<K> source, int index);

		void RemoveAt(int index);

		void Clear();

		/// <summary>
		/// A channel with the same id and type holding the values at <paramref name="indexes"/>, in
		/// their order.
		/// </summary>
		IChannel<K> Select(IEnumerable<int> indexes);
	}

	/// <summary>
	/// A channel of values of type <typeparamref name="T"/> with the id <typeparamref name="K"/>.
	/// </summary>
	public class Channel<K, T> : IChannel<K>, XML.ISerializable
	{
		public Channel(K id, List<T> data)
		{
			Id = id;
			Data = data ?? new List<T>();
		}

		/// <summary>
		/// A channel of the values of <paramref name="data"/>, copied.
		/// </summary>
		public Channel(K id, IEnumerable<T> data)
			: this(id, data?.ToList())
		{
		}

		public K Id { get; }

		public List<T> Data { get; }

		/// <summary>
		/// The value of the item at <paramref name="index"/>.
		/// </summary>
		public T this[int index]
		{
			get => Data[index];
			set => Data[index] = value;
		}

		public Type ItemType => typeof(T);

		public int Count => Data.Count;

		public void AddDefault() => Data.Add(default);

		public void AddFrom(IChannel<K> source, int index) => Data.Add(((Channel<K, T>)source).Data[index]);

		public void RemoveAt(int index) => Data.RemoveAt(index);

		public void Clear() => Data.Clear();

		public IChannel<K> Select(IEnumerable<int> indexes) => new Channel<K, T>(Id, indexes.Select(i => Data[i]).ToList());

		public override string ToString() => Id + " (" + Data.Count + ")";

		public void Serialize(XML.ISerializationData data)
		{
			data.Add(Id, nameof(Id));
			data.Add(Data, nameof(Data));
		}

		/// <summary>
		/// Builds channels of this type.
		/// </summary>
		public class Activator : XML.IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(XML.IDeserializationData data)
			{
				var values = data.GetPropertyValue(nameof(Data)) as IEnumerable;
				return new Channel<K, T>(data.GetPropertyValue<K>(nameof(Id)), values?.Cast<object>().Select(v => XML.Helper.Convert<T>(v, data.Reader)).ToList());
			}

			public void FillProperties(XML.IDeserializationData data, object item)
			{
			}
		}
	}

	/// <summary>
	/// The channels of a <see cref="ChannelList{T, K}"/>.
	/// </summary>
	public class ChannelCollection<K> : List<IChannel<K>>
	{
		/// <summary>
		/// The channel with the id <paramref name="id"/>; null when there is none.
		/// </summary>
		public IChannel<K> Channel(K id)
		{
			return this.FirstOrDefault(c => EqualityComparer<K>.Default.Equals(c.Id, id));
		}
	}

	/// <summary>
	/// A list of items with channels of further values, one value for each item in every channel.
	/// Adding or removing items adds (default values) or removes the values of the channels too.
	/// </summary>
	public class ChannelList<T, K> : IList<T>, IList, XML.ISerializable
	{
		readonly List<T> _items;

		public ChannelList()
			: this(new List<T>())
		{
		}

		/// <summary>
		/// The list over <paramref name="items"/> (a list is used as it is).
		/// </summary>
		public ChannelList(IEnumerable<T> items)
		{
			_items = items as List<T> ?? new List<T>(items);
		}

		public ChannelCollection<K> Channels { get; } = new ChannelCollection<K>();

		/// <summary>
		/// The items themselves.
		/// </summary>
		public IList<T> GetItems() => _items;

		public T this[int index]
		{
			get => _items[index];
			set => _items[index] = value;
		}

		object IList.this[int index]
		{
			get => _items[index];
			set => _items[index] = (T)value;
		}

		public int Count => _items.Count;

		public bool IsReadOnly => false;

		bool IList.IsFixedSize => false;

		bool ICollection.IsSynchronized => false;

		object ICollection.SyncRoot => this;

		public void Add(T item)
		{
			_items.Add(item);
			foreach (IChannel<K> channel in Channels)
			{
				channel.AddDefault();
			}
		}

		int IList.Add(object value)
		{
			Add((T)value);
			return _items.Count - 1;
		}

		/// <summary>
		/// Adds a copy of the item at <paramref name="index"/> with copies of its channel values;
		/// returns the index of the copy.
		/// </summary>
		public int AddCopyOf(int index)
		{
			_items.Add(_items[index]);
			foreach (IChannel<K> channel in Channels)
			{
				channel.AddFrom(channel, index);
			}
			return _items.Count - 1;
		}

		public void Insert(int index, T item)
		{
			if (index != _items.Count && Channels.Count > 0)
			{
				throw new NotSupportedException("Items with channels are only added at the end.");
			}
			Add(item);
		}

		void IList.Insert(int index, object value) => Insert(index, (T)value);

		public void RemoveAt(int index)
		{
			_items.RemoveAt(index);
			foreach (IChannel<K> channel in Channels)
			{
				channel.RemoveAt(index);
			}
		}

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

		void IList.Remove(object value) => Remove((T)value);

		public void Clear()
		{
			_items.Clear();
			foreach (IChannel<K> channel in Channels)
			{
				channel.Clear();
			}
		}

		public bool Contains(T item) => _items.Contains(item);

		bool IList.Contains(object value) => value is T item && Contains(item);

		public int IndexOf(T item) => _items.IndexOf(item);

		int IList.IndexOf(object value) => value is T item ? IndexOf(item) : -1;

		public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

		void ICollection.CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);

		public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

		/// <summary>
		/// Writes the items and the channels.
		/// </summary>
		public void Serialize(XML.ISerializationData data)
		{
			((XML.SerializationData)data).AddItems(_items);
			data.Add(Channels.ToList(), nameof(Channels));
		}
	}
}
