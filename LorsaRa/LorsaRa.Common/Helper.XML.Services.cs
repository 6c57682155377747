using System.Collections.Generic;
using LorsaRa.Common.Colors;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.XML;

namespace LorsaRa.Common
{
	public static partial class Helper
	{
		/// <summary>
		/// Registers the activators and parsers of the qualities, colours and user settings.
		/// </summary>
		static partial void AddXMLActivatorsOfServices(int version, IDictionary<string, IObjectActivator> activators, IDictionary<string, IXmlParser> parsers)
		{
			activators[typeof(Quality<double>).ToString()] = new Quality<double>.Activator();
			parsers[typeof(ColorSRGB).ToString()] = new DelegateXmlParser((reader, xmlReader) => ColorSRGB.Parse(xmlReader.ReadElementContentAsString()));
			parsers[typeof(ColorScRGB).ToString()] = new DelegateXmlParser((reader, xmlReader) => ColorScRGB.Parse(xmlReader.ReadElementContentAsString()));
			UserSettings.Helper.AddActivators(activators);
		}

		/// <summary>
		/// Registers the value writers of the colours.
		/// </summary>
		static partial void AddXMLSerializatorsOfServices(IWriter writer)
		{
			writer.XmlWriters[typeof(ColorSRGB)] = XML.Helper.ToStringWriter;
			writer.XmlWriters[typeof(ColorScRGB)] = XML.Helper.ToStringWriter;
		}
	}
}
