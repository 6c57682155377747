/*
 * Reads the next XML node and parses its value as a GlassType name, mapping "Diffuse" to "Pure". A
 * name that matches no member makes Enum.Parse throw.
 */
using LorsaRa.Common.XML;
using System;
using System.Xml;

namespace BuildingDesign.Daylight
{
    public class GlassTypeParser : IXmlParser
    {
        public object Parse(IReader reader, XmlReader xmlReader)
        {
            xmlReader.Read();

            string value = xmlReader.Value;
            if (value == "Diffuse")
            {
                value = "Pure";
            }

            return Enum.Parse(typeof(GlassType), value);
        }
    }
}
