using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml;

namespace LorsaRa.Common.XML
{
	/// <summary>
	/// An object that writes its own data for the XML writer.
	/// </summary>
	public interface ISerializable
	{
		void Serialize(ISerializationData data);
	}

	/// <summary>
	/// An object told by the reader when the whole document is read.
	/// </summary>
	public interface IDeserializable
	{
		void OnActivated(IReader reader);
	}

	/// <summary>
	/// Writes the data of objects of one type (in place of <see cref="ISerializable"/>).
	/// </summary>
	public interface ISerializator
	{
		void Serialize(object item, ISerializationData data);
	}

	/// <summary>
	/// Builds objects back from their data. When <see cref="CanFillProperties"/> holds, the reader
	/// first creates the object, makes it known to references, and then fills it.
	/// </summary>
	public interface IObjectActivator
	{
		bool CanFillProperties { get; }

		object CreateObject(IDeserializationData data);

		void FillProperties(IDeserializationData data, object item);
	}

	/// <summary>
	/// Parses a value written as XML text; the reader stands on the value's element.
	/// </summary>
	public interface IXmlParser
	{
		object Parse(IReader reader, XmlReader xmlReader);
	}

	/// <summary>
	/// Writes a value as XML text into the value's element.
	/// </summary>
	public interface IXmlWriter
	{
		void Write(object item, IWriter writer, XmlWriter xmlWriter);
	}

	/// <summary>
	/// The data of one object being written.
	/// </summary>
	public interface ISerializationData
	{
		IWriter Writer { get; }

		/// <summary>
		/// Adds a value; without a name it is stored under the expression passed as value.
		/// </summary>
		void Add(object value, [CallerArgumentExpression(nameof(value))] string name = null, SerializationType type = SerializationType.Element);

		void AddValueType<T>(T value, string name);

		void AddReferenceType<T>(T value, string name);

		void AddArray<T>(IEnumerable<T> items, string name, bool arrayNameEqualsElementName = false, SerializationType type = SerializationType.Element, bool pow2 = false);

		void AddDictionary<TKey, TValue>(IDictionary<TKey, TValue> dictionary, string name, bool keysAreReferences = false, SerializationType keyType = SerializationType.Element, SerializationType valueType = SerializationType.Element);
	}

	/// <summary>
	/// The data of one object being read.
	/// </summary>
	public interface IDeserializationData
	{
		IReader Reader { get; }

		/// <summary>
		/// True when the data holds a value named <paramref name="name"/>.
		/// </summary>
		bool Contains(string name);

		/// <summary>
		/// The value named <paramref name="name"/>, null when there is none.
		/// </summary>
		object GetPropertyValue(string name);

		/// <summary>
		/// The value named <paramref name="name"/>, the default of T when there is none.
		/// </summary>
		T GetPropertyValue<T>(string name);

		/// <summary>
		/// The value named <paramref name="name"/>, <paramref name="defaultValue"/> when there is none.
		/// </summary>
		T GetPropertyValue<T>(string name, T defaultValue);
	}

	/// <summary>
	/// The reading context: the version of the document and the activators and parsers by type name.
	/// </summary>
	public interface IReader
	{
		int Version { get; }

		int MinimalSupportedVersion { get; set; }

		CultureInfo Culture { get; }

		Dictionary<string, IObjectActivator> Activators { get; }

		Dictionary<string, IXmlParser> XmlParsers { get; }

		/// <summary>
		/// The problems met while reading that did not stop it.
		/// </summary>
		IList<Exception> Exceptions { get; }
	}

	/// <summary>
	/// The writing context: the serializators and value writers by type.
	/// </summary>
	public interface IWriter
	{
		int Version { get; }

		CultureInfo Culture { get; }

		Dictionary<Type, ISerializator> Serializators { get; }

		Dictionary<Type, IXmlWriter> XmlWriters { get; }
	}

	/// <summary>
	/// How a value is stored. The writer keeps every object once and refers to it afterwards, so
	/// the kinds differ only in <see cref="Attribute"/> (a short text stored on the element).
	/// </summary>
	public enum SerializationType
	{
		Element,
		Attribute,
		AttributeOptional,
		Child,
		Children,
		Property,
		Reference,
		Value,
		Typed,
		Node,
		Observable,
		RememberType,
		Reset,
		SerializedNode,
		Subobject,
		Xml,
		HonorInterface,
		Add,
		Aggregate,
	}
}
