using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace LorsaRa.Common.XML
{
	/// <summary>
	/// Writes objects as an XML document. Each object is written once, at its first occurrence,
	/// and referred to by its id afterwards; <see cref="Reader"/> reads the document back.
	/// </summary>
	public class Writer : IWriter
	{
		/// <summary>
		/// The version written into new documents.
		/// </summary>
		public const int CurrentVersion = 68;

		readonly Dictionary<object, int> _ids = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
		readonly Dictionary<Type, List<KeyValuePair<object, int>>> _equalObjects = new Dictionary<Type, List<KeyValuePair<object, int>>>();
		int _nextId;
		bool _initialized;

		public Writer()
		{
			Version = CurrentVersion;
			Culture = CultureInfo.InvariantCulture;
			Serializators = new Dictionary<Type, ISerializator>();
			XmlWriters = new Dictionary<Type, IXmlWriter>();
			EqualityComparers = new Dictionary<Type, Func<object, object, bool>>();
			Initializators = new List<Action<IWriter>>();
		}

		public int Version { get; set; }

		public CultureInfo Culture { get; set; }

		public Dictionary<Type, ISerializator> Serializators { get; }

		public Dictionary<Type, IXmlWriter> XmlWriters { get; }

		/// <summary>
		/// For the types given, an object equal by the comparison to one written before is written
		/// as a reference to that one.
		/// </summary>
		public Dictionary<Type, Func<object, object, bool>> EqualityComparers { get; }

		/// <summary>
		/// When set, binary content is written into this stream and the document refers to it;
		/// <see cref="Reader.BinaryDataStream"/> must then hold the same data when reading.
		/// </summary>
		public Stream BinaryDataStream { get; set; }

		/// <summary>
		/// Run once before the first object is written, to register serializators and value writers.
		/// </summary>
		public List<Action<IWriter>> Initializators { get; }

		/// <summary>
		/// The document holding <paramref name="item"/>.
		/// </summary>
		public XDocument Serialize(object item)
		{
			Initialize();
			_ids.Clear();
			_equalObjects.Clear();
			_nextId = 0;
			BinaryDataStream?.SetLength(0);
			var root = new XElement(Names.Root, new XAttribute(Names.Version, Version));
			var element = new XElement(Names.Item);
			WriteValue(element, item);
			root.Add(element);
			return new XDocument(root);
		}

		public void Write(object item, XmlWriter xmlWriter)
		{
			Serialize(item).WriteTo(xmlWriter);
		}

		public void Write(object item, Stream stream)
		{
			using (var xmlWriter = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = false }))
			{
				Write(item, xmlWriter);
			}
		}

		void Initialize()
		{
			if (_initialized)
			{
				return;
			}
			_initialized = true;
			foreach (var initializator in Initializators)
			{
				initializator(this);
			}
		}

		internal static string TypeKey(Type type) => type.ToString();

		/// <summary>
		/// Writes <paramref name="value"/> into <paramref name="element"/>.
		/// </summary>
		internal void WriteValue(XElement element, object value)
		{
			if (value == null)
			{
				element.SetAttributeValue(Names.Null, "1");
				return;
			}
			Type type = value.GetType();
			element.SetAttributeValue(Names.Type, TypeKey(type));

			if (XmlWriters.TryGetValue(type, out IXmlWriter xmlWriter))
			{
				WriteXml(element, xmlWriter, value);
				return;
			}
			if (BasicTypes.IsBasic(type))
			{
				element.Value = BasicTypes.ToText(value);
				return;
			}
			if (!type.IsValueType)
			{
				if (_ids.TryGetValue(value, out int id))
				{
					element.SetAttributeValue(Names.Ref, id);
					return;
				}
				if (EqualityComparers.TryGetValue(type, out var equals))
				{
					if (!_equalObjects.TryGetValue(type, out var written))
					{
						written = new List<KeyValuePair<object, int>>();
						_equalObjects.Add(type, written);
					}
					foreach (var pair in written)
					{
						if (equals(pair.Key, value))
						{
							element.SetAttributeValue(Names.Ref, pair.Value);
							return;
						}
					}
					written.Add(new KeyValuePair<object, int>(value, _nextId + 1));
				}
				id = ++_nextId;
				_ids.Add(value, id);
				element.SetAttributeValue(Names.Id, id);
			}

			var data = new SerializationData(this, element);
			if (Serializators.TryGetValue(type, out ISerializator serializator))
			{
				serializator.Serialize(value, data);
			}
			else if (value is ISerializable serializable)
			{
				serializable.Serialize(data);
			}
			else if (value is IDictionary dictionary)
			{
				data.AddEntries(dictionary);
			}
			else if (value is IEnumerable items)
			{
				data.AddItems(items);
			}
			else
			{
				throw new NotSupportedException($"No serializator is registered for {type}.");
			}
		}

		void WriteXml(XElement element, IXmlWriter xmlWriter, object value)
		{
			// The value writer writes into an element of its own, so that it may write attributes
			// as well as content; both are moved to the value's element.
			var text = new StringBuilder();
			using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
			{
				writer.WriteStartElement(Names.Value);
				xmlWriter.Write(value, this, writer);
				writer.WriteEndElement();
			}
			var written = XElement.Parse(text.ToString(), LoadOptions.PreserveWhitespace);
			foreach (var attribute in written.Attributes())
			{
				element.SetAttributeValue(attribute.Name, attribute.Value);
			}
			element.Add(written.Nodes());
		}
	}
}
