using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace LorsaRa.Common.XML
{
	/// <summary>
	/// The data of one object being written: each value is one child element named by the value's
	/// name.
	/// </summary>
	public class SerializationData : ISerializationData
	{
		readonly Writer _writer;

		internal SerializationData(Writer writer, XElement element)
		{
			_writer = writer;
			Element = element;
		}

		public IWriter Writer => _writer;

		/// <summary>
		/// The element of the object.
		/// </summary>
		public XElement Element { get; }

		public void Add(object value, [CallerArgumentExpression(nameof(value))] string name = null, SerializationType type = SerializationType.Element)
		{
			var element = new XElement(Names.Property, new XAttribute(Names.Name, name ?? string.Empty));
			Element.Add(element);
			_writer.WriteValue(element, value);
		}

		public void AddValueType<T>(T value, string name)
		{
			Add(value, name);
		}

		public void AddReferenceType<T>(T value, string name)
		{
			Add(value, name);
		}

		public void AddArray<T>(IEnumerable<T> items, string name, bool arrayNameEqualsElementName = false, SerializationType type = SerializationType.Element, bool pow2 = false)
		{
			Add(items, name, type);
		}

		public void AddDictionary<TKey, TValue>(IDictionary<TKey, TValue> dictionary, string name, bool keysAreReferences = false, SerializationType keyType = SerializationType.Element, SerializationType valueType = SerializationType.Element)
		{
			Add(dictionary, name);
		}

		/// <summary>
		/// Writes <paramref name="items"/> as the items of this object.
		/// </summary>
		public void AddItems(IEnumerable items)
		{
			foreach (object item in items)
			{
				var element = new XElement(Names.Item);
				Element.Add(element);
				_writer.WriteValue(element, item);
			}
		}

		/// <summary>
		/// Writes the entries of <paramref name="dictionary"/> as the entries of this object.
		/// </summary>
		public void AddEntries(IDictionary dictionary)
		{
			foreach (DictionaryEntry entry in dictionary)
			{
				var key = new XElement(Names.Key);
				var value = new XElement(Names.Value);
				Element.Add(new XElement(Names.Entry, key, value));
				_writer.WriteValue(key, entry.Key);
				_writer.WriteValue(value, entry.Value);
			}
		}

		/// <summary>
		/// Writes <paramref name="bytes"/> as the binary content of this object, holding
		/// <paramref name="count"/> items.
		/// </summary>
		public void AddBinary(byte[] bytes, int count)
		{
			Element.SetAttributeValue(Names.Binary, "1");
			Element.SetAttributeValue(Names.Count, count);
			var stream = _writer.BinaryDataStream;
			if (stream != null)
			{
				Element.SetAttributeValue(Names.Offset, stream.Position);
				Element.SetAttributeValue(Names.Length, bytes.Length);
				stream.Write(bytes, 0, bytes.Length);
				return;
			}
			Element.Add(new XText(Convert.ToBase64String(bytes)));
		}
	}
}
