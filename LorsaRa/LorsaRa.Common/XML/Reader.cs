using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using LorsaRa.Common.Events;

namespace LorsaRa.Common.XML
{
	/// <summary>
	/// Reads the documents that <see cref="Writer"/> writes: each object is built by the activator
	/// registered for its type name, each text value by the parser registered for it.
	/// </summary>
	public partial class Reader : IReader
	{
		XDocument _document;
		Dictionary<int, XElement> _elementsById;
		readonly Dictionary<int, object> _objects = new Dictionary<int, object>();
		readonly HashSet<int> _inProgress = new HashSet<int>();
		readonly List<IDeserializable> _activated = new List<IDeserializable>();
		List<string> _initializedActivators = new List<string>();

		public Reader()
		{
			Culture = CultureInfo.InvariantCulture;
			Activators = new Dictionary<string, IObjectActivator>();
			XmlParsers = new Dictionary<string, IXmlParser>();
			Exceptions = new List<Exception>();
			Initializators = new List<Action<IReader>>();
		}

		public int Version { get; private set; }

		public int MinimalSupportedVersion { get; set; }

		public CultureInfo Culture { get; set; }

		public Dictionary<string, IObjectActivator> Activators { get; }

		public Dictionary<string, IXmlParser> XmlParsers { get; }

		public IList<Exception> Exceptions { get; }

		/// <summary>
		/// The binary data written into <see cref="Writer.BinaryDataStream"/> with the document.
		/// </summary>
		public Stream BinaryDataStream { get; set; }

		/// <summary>
		/// Run when a document is read, once its version is known, to register activators and
		/// parsers.
		/// </summary>
		public List<Action<IReader>> Initializators { get; }

		/// <summary>
		/// Raised for each object built by an activator.
		/// </summary>
		public event EventHandler<ValueEventArgs<object>> ItemActivated;

		/// <summary>
		/// Reads the document; <see cref="Deserialize"/> then builds its content.
		/// </summary>
		public void Read(XmlReader xmlReader)
		{
			Load(XDocument.Load(xmlReader));
		}

		public void Read(Stream stream)
		{
			using (var xmlReader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, CloseInput = false }))
			{
				Read(xmlReader);
			}
		}

		public void Read(XDocument document)
		{
			Load(document);
		}

		void Load(XDocument document)
		{
			var root = document.Root;
			if (root == null || root.Name.LocalName != Names.Root)
			{
				throw new DeserializationException("The document holds no serialized data.");
			}
			_document = document;
			Version = (int?)root.Attribute(Names.Version) ?? 0;
			Exceptions.Clear();
			// The initializers register anew for each document, with its version: what they
			// registered for the document read before is taken away first.
			_initializedActivators.ForEach(key => Activators.Remove(key));
			string[] registered = Activators.Keys.ToArray();
			foreach (var initializator in Initializators)
			{
				initializator(this);
			}
			_initializedActivators = Activators.Keys.Except(registered).ToList();
			if (Version < MinimalSupportedVersion)
			{
				throw new DeserializationException($"Documents of version {Version} are not supported; the oldest supported version is {MinimalSupportedVersion}.");
			}
		}

		/// <summary>
		/// The object written into the document read last.
		/// </summary>
		public object Deserialize()
		{
			if (_document == null)
			{
				throw new InvalidOperationException("No document has been read.");
			}
			_objects.Clear();
			_inProgress.Clear();
			_activated.Clear();
			_elementsById = new Dictionary<int, XElement>();
			foreach (var element in _document.Root.Descendants())
			{
				var id = (int?)element.Attribute(Names.Id);
				if (id.HasValue)
				{
					_elementsById[id.Value] = element;
				}
			}
			var first = _document.Root.Elements().FirstOrDefault();
			object result = first == null ? null : ReadValue(first);
			foreach (var item in _activated)
			{
				item.OnActivated(this);
			}
			_activated.Clear();
			return result;
		}

		/// <summary>
		/// The value written into <paramref name="element"/>.
		/// </summary>
		internal object ReadValue(XElement element)
		{
			if (element.Attribute(Names.Null) != null)
			{
				return null;
			}
			var reference = (int?)element.Attribute(Names.Ref);
			if (reference.HasValue)
			{
				return Resolve(reference.Value);
			}
			var id = (int?)element.Attribute(Names.Id);
			if (id.HasValue && _objects.TryGetValue(id.Value, out object known))
			{
				return known;
			}
			string key = (string)element.Attribute(Names.Type);

			if (key != null && XmlParsers.TryGetValue(key, out IXmlParser parser))
			{
				using (var xmlReader = element.CreateReader())
				{
					xmlReader.MoveToContent();
					return Register(id, parser.Parse(this, xmlReader));
				}
			}
			if (key != null && Activators.TryGetValue(key, out IObjectActivator activator))
			{
				return Activate(element, id, activator);
			}
			Type basicType = BasicTypes.FromName(key) ?? TypeResolver.Find(key);
			if (basicType != null && BasicTypes.TryParse(basicType, element.Value, out object value))
			{
				return value;
			}
			// A type read under its own name that brings its activator as a nested Activator class
			// needs no registration.
			IObjectActivator nested = TypeResolver.NestedActivator(basicType);
			if (nested != null)
			{
				Activators[key] = nested;
				return Activate(element, id, nested);
			}
			Exceptions.Add(new DeserializationException($"No activator or parser is registered for {key}."));
			return null;
		}

		object Activate(XElement element, int? id, IObjectActivator activator)
		{
			if (id.HasValue)
			{
				_inProgress.Add(id.Value);
			}
			var data = new DeserializationData(this, element);
			object item = activator.CreateObject(data);
			Register(id, item);
			if (activator.CanFillProperties)
			{
				activator.FillProperties(data, item);
			}
			if (id.HasValue)
			{
				_inProgress.Remove(id.Value);
			}
			if (item is IDeserializable deserializable)
			{
				_activated.Add(deserializable);
			}
			ItemActivated?.Invoke(this, new ValueEventArgs<object>(item));
			return item;
		}

		object Register(int? id, object item)
		{
			if (id.HasValue)
			{
				_objects[id.Value] = item;
			}
			return item;
		}

		object Resolve(int id)
		{
			if (_objects.TryGetValue(id, out object item))
			{
				return item;
			}
			if (_inProgress.Contains(id))
			{
				Exceptions.Add(new DeserializationException($"The object {id} refers to itself before it is built."));
				return null;
			}
			if (_elementsById != null && _elementsById.TryGetValue(id, out XElement element))
			{
				return ReadValue(element);
			}
			Exceptions.Add(new DeserializationException($"The object {id} is not in the document."));
			return null;
		}

		#region Exceptions

		/// <summary>
		/// A document, or a part of it, that cannot be read.
		/// </summary>
		public class DeserializationException : Exception
		{
			public DeserializationException(string message, Exception innerException = null)
				: base(message, innerException)
			{
			}
		}

		/// <summary>
		/// A stored dynamic property value that no registered property takes; kept so that
		/// upgrades can use the value.
		/// </summary>
		public class DynamicPropertydeserializationException : DeserializationException
		{
			public DynamicPropertydeserializationException(string propertyName, object owner, object value)
				: base($"No dynamic property {propertyName} is registered for {owner?.GetType()}.")
			{
				PropertyName = propertyName;
				Owner = owner;
				Value = value;
			}

			public string PropertyName { get; }

			public object Owner { get; }

			public object Value { get; }
		}

		#endregion
	}

	/// <summary>
	/// Finds the types named in documents, for the values that need no activator.
	/// </summary>
	internal static class TypeResolver
	{
		static readonly Dictionary<string, Type> _cache = new Dictionary<string, Type>();

		public static Type Find(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return null;
			}
			lock (_cache)
			{
				if (_cache.TryGetValue(name, out Type cached))
				{
					return cached;
				}
				Type type = null;
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					try
					{
						type = assembly.GetType(name, false);
					}
					catch (Exception)
					{
						type = null;
					}
					if (type != null)
					{
						break;
					}
				}
				if (type == null && name.Contains('['))
				{
					// A generic type whose arguments stand in other assemblies than the type itself.
					type = Type.GetType(name, null, (assembly, typeName, ignoreCase) => Find(typeName), false);
				}
				_cache[name] = type;
				return type;
			}
		}

		/// <summary>
		/// A new instance of the class Activator nested in <paramref name="type"/> (made for the
		/// type arguments of a generic type); null when the type has none.
		/// </summary>
		public static IObjectActivator NestedActivator(Type type)
		{
			Type activatorType = type?.GetNestedType("Activator", BindingFlags.Public | BindingFlags.NonPublic);
			if (activatorType == null)
			{
				return null;
			}
			if (activatorType.IsGenericTypeDefinition)
			{
				activatorType = activatorType.MakeGenericType(type.GetGenericArguments());
			}
			if (!typeof(IObjectActivator).IsAssignableFrom(activatorType) || activatorType.IsAbstract || activatorType.GetConstructor(Type.EmptyTypes) == null)
			{
				return null;
			}
			return (IObjectActivator)System.Activator.CreateInstance(activatorType);
		}
	}
}
