using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LorsaRa.Common.Collections;

namespace LorsaRa.Common.XML
{
	/// <summary>
	/// A parser given as a delegate.
	/// </summary>
	public class DelegateXmlParser : IXmlParser
	{
		readonly Func<IReader, XmlReader, object> _parse;

		public DelegateXmlParser(Func<IReader, XmlReader, object> parse)
		{
			ValidationHelper.ValidateNonNullArgument(parse, nameof(parse));
			_parse = parse;
		}

		public object Parse(IReader reader, XmlReader xmlReader) => _parse(reader, xmlReader);
	}

	/// <summary>
	/// A value writer given as a delegate.
	/// </summary>
	public class DelegateXmlWriter<T> : IXmlWriter
	{
		readonly Action<T, IWriter, XmlWriter> _write;

		public DelegateXmlWriter(Action<T, IWriter, XmlWriter> write)
		{
			ValidationHelper.ValidateNonNullArgument(write, nameof(write));
			_write = write;
		}

		public void Write(object item, IWriter writer, XmlWriter xmlWriter) => _write((T)item, writer, xmlWriter);
	}

	/// <summary>
	/// An activator that builds the object in one step through a delegate.
	/// </summary>
	public class DelegateActivator<T> : IObjectActivator
	{
		readonly Func<IDeserializationData, T> _create;

		public DelegateActivator(Func<IDeserializationData, T> create)
		{
			ValidationHelper.ValidateNonNullArgument(create, nameof(create));
			_create = create;
		}

		public bool CanFillProperties => false;

		public object CreateObject(IDeserializationData data) => _create(data);

		public void FillProperties(IDeserializationData data, object item)
		{
		}
	}

	/// <summary>
	/// Builds collections of T: the collection is created for the stored number of items, made
	/// known to references, and then filled with the items.
	/// </summary>
	public class CollectionActivator<T> : IObjectActivator
	{
		readonly Func<int, IDeserializationData, IList<T>> _create;
		readonly Func<byte[], int, T> _binaryParse;
		readonly int _stride;

		/// <param name="create">Creates the collection for the number of items.</param>
		public CollectionActivator(Func<int, IDeserializationData, IList<T>> create)
		{
			ValidationHelper.ValidateNonNullArgument(create, nameof(create));
			_create = create;
		}

		/// <param name="create">Creates the collection for the number of items.</param>
		/// <param name="binaryParse">Reads one item at an offset of binary content.</param>
		/// <param name="stride">The number of bytes of one item.</param>
		public CollectionActivator(Func<int, IDeserializationData, IList<T>> create, Func<byte[], int, T> binaryParse, int stride)
			: this(create)
		{
			_binaryParse = binaryParse;
			_stride = stride;
		}

		public virtual bool CanFillProperties => true;

		public virtual object CreateObject(IDeserializationData data)
		{
			return _create(((DeserializationData)data).ItemsCount, data);
		}

		public virtual void FillProperties(IDeserializationData data, object item)
		{
			var list = (IList<T>)item;
			var items = ReadItems((DeserializationData)data);
			if (list.IsReadOnly)
			{
				// Arrays have their size already; their items are set in place.
				for (int i = 0; i < items.Count && i < list.Count; i++)
				{
					list[i] = items[i];
				}
				return;
			}
			foreach (var value in items)
			{
				list.Add(value);
			}
		}

		/// <summary>
		/// The stored items.
		/// </summary>
		protected List<T> ReadItems(DeserializationData data)
		{
			var result = new List<T>();
			if (data.BinaryContent)
			{
				if (_binaryParse == null)
				{
					throw new Reader.DeserializationException($"No binary reader is registered for items of {typeof(T)}.");
				}
				byte[] bytes = data.Binary;
				int count = data.ItemsCount;
				for (int i = 0; i < count; i++)
				{
					result.Add(_binaryParse(bytes, i * _stride));
				}
				return result;
			}
			foreach (object value in data.Items)
			{
				result.Add(Helper.Convert<T>(value, data.Reader));
			}
			return result;
		}
	}

	/// <summary>
	/// Builds <see cref="List{T}"/>.
	/// </summary>
	public class ListActivator<T> : CollectionActivator<T>
	{
		public ListActivator()
			: base((count, data) => new List<T>(count))
		{
		}
	}

	/// <summary>
	/// Builds arrays of T.
	/// </summary>
	public class ArrayActivator<T> : CollectionActivator<T>
	{
		public ArrayActivator()
			: base((count, data) => new T[count])
		{
		}
	}

	/// <summary>
	/// Builds collections of T stored as binary content of fixed size items.
	/// </summary>
	public class BinaryArrayActivator<T> : CollectionActivator<T>
	{
		public BinaryArrayActivator(Func<byte[], int, T> parse, int stride)
			: base((count, data) => new T[count], parse, stride)
		{
		}

		public BinaryArrayActivator(Func<int, IDeserializationData, IList<T>> create, Func<byte[], int, T> parse, int stride)
			: base(create, parse, stride)
		{
		}

		/// <summary>
		/// The list of the items held in bytes written by
		/// <see cref="BinaryUnalignedArraySerializator{T}"/>; each item is made by its constructor
		/// that takes an int array.
		/// </summary>
		public static object ParseWithoutAlignment(byte[] bytes, Func<byte[], int, int> readInt)
		{
			return UnalignedBytes.Read(bytes, readInt).Select(UnalignedBytes.Create<T>).ToList();
		}
	}

	/// <summary>
	/// Builds collections whose items are lists of ints of different lengths (such as index
	/// polygons), stored as binary content by <see cref="BinaryUnalignedArraySerializator{T}"/>.
	/// </summary>
	public class BinaryUnalignedArrayActivator<T> : IObjectActivator
	{
		readonly Func<byte[], int, int> _readInt;
		readonly Func<byte[], Func<byte[], int, int>, object> _parse;

		/// <param name="readInt">Reads one int at an offset.</param>
		/// <param name="parse">Makes the collection of the binary content, such as
		/// <see cref="BinaryArrayActivator{T}.ParseWithoutAlignment"/>.</param>
		public BinaryUnalignedArrayActivator(Func<byte[], int, int> readInt, Func<byte[], Func<byte[], int, int>, object> parse)
		{
			ValidationHelper.ValidateNonNullArgument(readInt, nameof(readInt));
			ValidationHelper.ValidateNonNullArgument(parse, nameof(parse));
			_readInt = readInt;
			_parse = parse;
		}

		public bool CanFillProperties => false;

		public object CreateObject(IDeserializationData data)
		{
			var content = (DeserializationData)data;
			if (!content.BinaryContent)
			{
				var collection = _parse(Array.Empty<byte>(), _readInt);
				foreach (object item in content.Items)
				{
					((IList)collection).Add(Helper.Convert<T>(item, data.Reader));
				}
				return collection;
			}
			return _parse(content.Binary, _readInt);
		}

		public void FillProperties(IDeserializationData data, object item)
		{
		}
	}

	/// <summary>
	/// Lists of ints of different lengths as bytes: each list is its count followed by its values.
	/// </summary>
	public static class UnalignedBytes
	{
		/// <summary>
		/// The lists of ints held in <paramref name="bytes"/>.
		/// </summary>
		public static IEnumerable<int[]> Read(byte[] bytes, Func<byte[], int, int> readInt)
		{
			int offset = 0;
			while (offset + 4 <= bytes.Length)
			{
				int count = readInt(bytes, offset);
				offset += 4;
				var values = new int[count];
				for (int i = 0; i < count; i++)
				{
					values[i] = readInt(bytes, offset);
					offset += 4;
				}
				yield return values;
			}
		}

		/// <summary>
		/// An item made from its ints by its constructor that takes an int array.
		/// </summary>
		internal static T Create<T>(int[] values) => (T)System.Activator.CreateInstance(typeof(T), new object[] { values });
	}

	/// <summary>
	/// Builds <see cref="Dictionary{TKey, TValue}"/>.
	/// </summary>
	public class DictionaryActivator<TKey, TValue> : IObjectActivator
	{
		public bool CanFillProperties => true;

		public object CreateObject(IDeserializationData data) => new Dictionary<TKey, TValue>();

		public void FillProperties(IDeserializationData data, object item)
		{
			var dictionary = (IDictionary<TKey, TValue>)item;
			foreach (var entry in ((DeserializationData)data).Entries)
			{
				dictionary[Helper.Convert<TKey>(entry.Key, data.Reader)] = Helper.Convert<TValue>(entry.Value, data.Reader);
			}
		}
	}

	/// <summary>
	/// Writes collections of T as binary content of fixed size items.
	/// </summary>
	public class BinaryArraySerializator<T> : ISerializator
	{
		readonly Action<T, byte[], int> _write;
		readonly int _size;

		public BinaryArraySerializator(Action<T, byte[], int> write, int size)
		{
			ValidationHelper.ValidateNonNullArgument(write, nameof(write));
			_write = write;
			_size = size;
		}

		public void Serialize(object item, ISerializationData data)
		{
			var items = ((IEnumerable<T>)item).ToList();
			var bytes = new byte[items.Count * _size];
			for (int i = 0; i < items.Count; i++)
			{
				_write(items[i], bytes, i * _size);
			}
			((SerializationData)data).AddBinary(bytes, items.Count);
		}
	}

	/// <summary>
	/// Writes collections of lists of ints of different lengths as binary content, each item as
	/// its count followed by its values; <see cref="BinaryUnalignedArrayActivator{T}"/> reads them.
	/// </summary>
	public class BinaryUnalignedArraySerializator<T> : ISerializator
	{
		readonly Func<T, int> _size;
		readonly Action<T, byte[], int> _write;

		/// <param name="size">The number of bytes of the values of an item.</param>
		/// <param name="write">Writes the values of an item at an offset.</param>
		public BinaryUnalignedArraySerializator(Func<T, int> size, Action<T, byte[], int> write)
		{
			ValidationHelper.ValidateNonNullArgument(size, nameof(size));
			ValidationHelper.ValidateNonNullArgument(write, nameof(write));
			_size = size;
			_write = write;
		}

		public void Serialize(object item, ISerializationData data)
		{
			var items = ((IEnumerable<T>)item).ToList();
			int total = items.Sum(i => 4 + _size(i));
			var bytes = new byte[total];
			int offset = 0;
			foreach (var value in items)
			{
				int size = _size(value);
				FastBitConverter.GetBytes(size / 4, bytes, offset);
				_write(value, bytes, offset + 4);
				offset += 4 + size;
			}
			((SerializationData)data).AddBinary(bytes, items.Count);
		}
	}

	/// <summary>
	/// Writes <see cref="Tuple"/> values item by item.
	/// </summary>
	public class TupleSerializator : ISerializator
	{
		public static readonly TupleSerializator Instance = new TupleSerializator();

		public void Serialize(object item, ISerializationData data)
		{
			var tuple = (System.Runtime.CompilerServices.ITuple)item;
			for (int i = 0; i < tuple.Length; i++)
			{
				data.Add(tuple[i], "Item" + (i + 1));
			}
		}
	}

	/// <summary>
	/// Builds <see cref="Tuple"/> values of the item types given.
	/// </summary>
	public class TupleActivator : IObjectActivator
	{
		readonly Type[] _types;

		public TupleActivator(params Type[] types)
		{
			_types = types;
		}

		public bool CanFillProperties => false;

		public object CreateObject(IDeserializationData data)
		{
			var values = new object[_types.Length];
			for (int i = 0; i < _types.Length; i++)
			{
				object value = data.GetPropertyValue("Item" + (i + 1));
				values[i] = value;
			}
			var tupleType = Type.GetType("System.Tuple`" + _types.Length).MakeGenericType(_types);
			return System.Activator.CreateInstance(tupleType, values);
		}

		public void FillProperties(IDeserializationData data, object item)
		{
		}
	}

	/// <summary>
	/// Writes <see cref="KeyValuePair{TKey, TValue}"/> values.
	/// </summary>
	public class KeyValuePairSerializator<TKey, TValue> : ISerializator
	{
		public void Serialize(object item, ISerializationData data)
		{
			var pair = (KeyValuePair<TKey, TValue>)item;
			data.Add(pair.Key, "Key");
			data.Add(pair.Value, "Value");
		}
	}

	/// <summary>
	/// Builds <see cref="KeyValuePair{TKey, TValue}"/> values.
	/// </summary>
	public class KeyValuePairActivator<TKey, TValue> : IObjectActivator
	{
		public bool CanFillProperties => false;

		public object CreateObject(IDeserializationData data)
		{
			return new KeyValuePair<TKey, TValue>(data.GetPropertyValue<TKey>("Key"), data.GetPropertyValue<TValue>("Value"));
		}

		public void FillProperties(IDeserializationData data, object item)
		{
		}
	}

	/// <summary>
	/// Writes collections item by item (the default for collections, registered where a type must
	/// not take another serializator).
	/// </summary>
	public class ListSerializator : ISerializator
	{
		public static readonly ListSerializator Instance = new ListSerializator();

		public void Serialize(object item, ISerializationData data)
		{
			((SerializationData)data).AddItems((IEnumerable)item);
		}
	}

	/// <summary>
	/// Writes <see cref="ChannelList{T, K}"/> objects with their items as binary content of fixed
	/// size items, and their channels.
	/// </summary>
	public class BinaryChannelListSerializator<T, K> : ISerializator
	{
		readonly BinaryArraySerializator<T> _items;

		public BinaryChannelListSerializator(Action<T, byte[], int> write, int size)
		{
			_items = new BinaryArraySerializator<T>(write, size);
		}

		public void Serialize(object item, ISerializationData data)
		{
			var list = (ChannelList<T, K>)item;
			_items.Serialize(list.GetItems(), data);
			data.Add(list.Channels.ToList(), nameof(list.Channels));
		}
	}

	/// <summary>
	/// Builds <see cref="ChannelList{T, K}"/> objects: their items stored one by one, as binary
	/// content of fixed size items, or as lists of ints of different lengths; and their channels.
	/// </summary>
	public class ChannelListActivator<T, K> : IObjectActivator
	{
		readonly Func<byte[], int, T> _parse;
		readonly int _stride;
		readonly Func<byte[], int, int, T> _createUnaligned;

		public ChannelListActivator()
		{
		}

		/// <param name="parse">Reads one item at an offset of binary content.</param>
		/// <param name="stride">The number of bytes of one item.</param>
		public ChannelListActivator(Func<byte[], int, T> parse, int stride)
		{
			_parse = parse;
			_stride = stride;
		}

		/// <param name="createUnaligned">Makes an item of the given number of ints at an offset of
		/// binary content, in which each item is its count of ints followed by its ints.</param>
		public ChannelListActivator(Func<byte[], int, int, T> createUnaligned)
		{
			_createUnaligned = createUnaligned;
		}

		public bool CanFillProperties => true;

		public object CreateObject(IDeserializationData data) => new ChannelList<T, K>();

		public void FillProperties(IDeserializationData data, object item)
		{
			var list = (ChannelList<T, K>)item;
			var content = (DeserializationData)data;
			if (content.BinaryContent && _parse != null)
			{
				byte[] bytes = content.Binary;
				for (int i = 0; i < content.ItemsCount; i++)
				{
					list.GetItems().Add(_parse(bytes, i * _stride));
				}
			}
			else if (content.BinaryContent && _createUnaligned != null)
			{
				byte[] bytes = content.Binary;
				int offset = 0;
				while (offset + 4 <= bytes.Length)
				{
					int count = ByteConversionHelper.ToInt(bytes, offset);
					list.GetItems().Add(_createUnaligned(bytes, offset + 4, count));
					offset += 4 + count * 4;
				}
			}
			else
			{
				foreach (object value in content.Items)
				{
					list.GetItems().Add(Helper.Convert<T>(value, data.Reader));
				}
			}
			if (data.GetPropertyValue(nameof(list.Channels)) is IEnumerable channels)
			{
				list.Channels.AddRange(channels.OfType<IChannel<K>>());
			}
		}
	}

	/// <summary>
	/// Parses the values of an enum type given by its <see cref="Type"/>.
	/// </summary>
	public class EnumXMLParser : IXmlParser
	{
		readonly Type _enumType;

		public EnumXMLParser(Type enumType)
		{
			ValidationHelper.ValidateNonNullArgument(enumType, nameof(enumType));
			_enumType = enumType;
		}

		public object Parse(IReader reader, XmlReader xmlReader) => Enum.Parse(_enumType, xmlReader.ReadElementContentAsString());
	}

	/// <summary>
	/// Writes byte arrays as base64 text.
	/// </summary>
	public class ByteArrayWriter : IXmlWriter
	{
		public void Write(object item, IWriter writer, XmlWriter xmlWriter)
		{
			var bytes = (byte[])item;
			xmlWriter.WriteBase64(bytes, 0, bytes.Length);
		}
	}
}
