using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;

namespace LorsaRa.Common
{
	public static partial class Helper
	{
		#region XML

		/// <summary>
		/// Registers the parsers of the basic value types (numbers, texts, dates, ...).
		/// </summary>
		public static void AddXMLBasicTypeDeserializators(int version, IDictionary<string, IObjectActivator> activators, IDictionary<string, IXmlParser> parsers)
		{
			foreach (var type in BasicTypes.Types)
			{
				var basicType = type;
				parsers[type.ToString()] = new DelegateXmlParser((reader, xmlReader) =>
				{
					BasicTypes.TryParse(basicType, xmlReader.ReadElementContentAsString(), out object value);
					return value;
				});
			}
		}

		/// <summary>
		/// Registers the value writers of the basic value types.
		/// </summary>
		public static void AddXMLBasicTypeSerializators(this IWriter writer)
		{
			var basicWriter = new DelegateXmlWriter<object>((item, w, xmlWriter) => xmlWriter.WriteString(BasicTypes.ToText(item)));
			foreach (var type in BasicTypes.Types)
			{
				writer.XmlWriters[type] = basicWriter;
			}
		}

		/// <summary>
		/// Registers the activators and parsers of the common types.
		/// </summary>
		public static void AddXMLActivators(int version, IDictionary<string, IObjectActivator> activators, IDictionary<string, IXmlParser> parsers)
		{
			activators[typeof(DynamicProperties).ToString()] = new DynamicProperties.Activator();
			activators[typeof(MultiCulture<string>).ToString()] = new MultiCulture<string>.Activator();
			activators[typeof(InvariantValue<string>).ToString()] = new InvariantValue<string>.Activator();
			activators[typeof(ResourceValue<string>).ToString()] = new ResourceValue<string>.Activator();
			activators.AddNotifyChangeListActivator<IMultiCulture<string>>();
			activators.AddListActivator<string>();
			activators.AddArrayActivator<string>();
			activators.AddArrayActivator<double>();
			activators.AddArrayActivator<object>();
			activators.AddListActivator<IChannel<string>>();
			activators[typeof(Channel<string, double>).ToString()] = new Channel<string, double>.Activator();
			activators[typeof(Channel<string, int>).ToString()] = new Channel<string, int>.Activator();
			activators[typeof(ApplicationVersion).ToString()] = new ApplicationVersion.Activator();
			activators[typeof(ProxySettings).ToString()] = new ProxySettings.Activator();
			activators[typeof(UriContainer).ToString()] = new UriContainer.Activator();
			activators[typeof(NamedUri).ToString()] = new NamedUri.Activator();
			parsers.AddEnumParser<ProxySettings.ProxyMode>();
			parsers[typeof(DynamicProperty).ToString()] = new DelegateXmlParser((reader, xmlReader) =>
				DynamicProperty.FromName(xmlReader.ReadElementContentAsString(), null, false));
			parsers.AddEnumParser<ComparisonOperators>();
			AddXMLActivatorsOfServices(version, activators, parsers);
		}

		/// <summary>
		/// Registers the serializators and value writers of the common types.
		/// </summary>
		public static void AddXMLSerializators(IWriter writer)
		{
			writer.XmlWriters[typeof(DynamicProperty)] = new DelegateXmlWriter<DynamicProperty>((property, w, xmlWriter) => xmlWriter.WriteString(property.Name));
			writer.AddEnumXmlWriter<ComparisonOperators>();
			writer.AddEnumXmlWriter<ProxySettings.ProxyMode>();
			AddXMLSerializatorsOfServices(writer);
		}

		/// <summary>
		/// Registers the activators and parsers of the types of the other parts of the library.
		/// </summary>
		static partial void AddXMLActivatorsOfServices(int version, IDictionary<string, IObjectActivator> activators, IDictionary<string, IXmlParser> parsers);

		/// <summary>
		/// Registers the serializators and value writers of the types of the other parts of the library.
		/// </summary>
		static partial void AddXMLSerializatorsOfServices(IWriter writer);

		#endregion
	}
}
