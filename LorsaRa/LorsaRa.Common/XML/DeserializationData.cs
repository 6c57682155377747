using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace LorsaRa.Common.XML
{
	/// <summary>
	/// The data of one object being read; its values are read when asked for.
	/// </summary>
	public class DeserializationData : IDeserializationData
	{
		readonly Reader _reader;
		Dictionary<string, XElement> _properties;
		Dictionary<string, object> _values;

		internal DeserializationData(Reader reader, XElement element)
		{
			_reader = reader;
			Element = element;
		}

		public IReader Reader => _reader;

		/// <summary>
		/// The element of the object.
		/// </summary>
		public XElement Element { get; }

		Dictionary<string, XElement> Properties
		{
			get
			{
				if (_properties == null)
				{
					_properties = new Dictionary<string, XElement>();
					foreach (var element in Element.Elements(Names.Property))
					{
						string name = (string)element.Attribute(Names.Name) ?? string.Empty;
						_properties.TryAdd(name, element);
					}
				}
				return _properties;
			}
		}

		/// <summary>
		/// The names of the values this data holds, in the order written.
		/// </summary>
		public IEnumerable<string> PropertyNames => Properties.Keys;

		public bool Contains(string name) => name != null && Properties.ContainsKey(name);

		public object GetPropertyValue(string name)
		{
			if (name == null || !Properties.TryGetValue(name, out XElement element))
			{
				return null;
			}
			_values ??= new Dictionary<string, object>();
			if (!_values.TryGetValue(name, out object value))
			{
				value = _reader.ReadValue(element);
				_values[name] = value;
			}
			return value;
		}

		public T GetPropertyValue<T>(string name)
		{
			return GetPropertyValue(name, default(T));
		}

		public T GetPropertyValue<T>(string name, T defaultValue)
		{
			if (!Contains(name))
			{
				return defaultValue;
			}
			object value = GetPropertyValue(name);
			if (value == null)
			{
				return default;
			}
			if (Helper.TryConvert(value, out T result))
			{
				return result;
			}
			_reader.Exceptions.Add(new Reader.DeserializationException($"The value {name} of type {value.GetType()} is not a {typeof(T)}."));
			return defaultValue;
		}

		/// <summary>
		/// The number of items of a collection.
		/// </summary>
		public int ItemsCount => BinaryContent ? (int?)Element.Attribute(Names.Count) ?? 0 : Element.Elements(Names.Item).Count();

		/// <summary>
		/// The items of a collection.
		/// </summary>
		public IEnumerable<object> Items => Element.Elements(Names.Item).Select(e => _reader.ReadValue(e));

		/// <summary>
		/// The entries of a dictionary.
		/// </summary>
		public IEnumerable<KeyValuePair<object, object>> Entries =>
			Element.Elements(Names.Entry).Select(e => new KeyValuePair<object, object>(
				_reader.ReadValue(e.Element(Names.Key)), _reader.ReadValue(e.Element(Names.Value))));

		/// <summary>
		/// True when the items are stored as binary content.
		/// </summary>
		public bool BinaryContent => Element.Attribute(Names.Binary) != null;

		/// <summary>
		/// The binary content of a collection.
		/// </summary>
		public byte[] Binary
		{
			get
			{
				var offset = (long?)Element.Attribute(Names.Offset);
				if (offset.HasValue)
				{
					var stream = _reader.BinaryDataStream ?? throw new Reader.DeserializationException("The document refers to binary data that the reader was not given.");
					var bytes = new byte[(int?)Element.Attribute(Names.Length) ?? 0];
					stream.Position = offset.Value;
					stream.ReadExactly(bytes, 0, bytes.Length);
					return bytes;
				}
				return Convert.FromBase64String(Element.Nodes().OfType<XText>().Select(t => t.Value).FirstOrDefault() ?? string.Empty);
			}
		}

		/// <summary>
		/// The text of the object's element.
		/// </summary>
		public string Text => Element.Value;
	}
}
