using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using LorsaRa.Common.Colors;
using LorsaRa.Common.XML;
using LorsaRa.Lighting.Materials;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;

namespace LorsaRa.Lighting
{

    /// <summary>
    /// Provides helpful methods for use of the types in this namespace.
    /// </summary>
    public static class Helper
    {

        /// <summary>
        /// Returns a <see cref="Vector3" /> whose (X1, X2, X3) components are converted from the (R, G, B) color components.
        /// </summary>
        public static Vector3 ToVector(this ColorScRGB color) { return new Vector3(color.R, color.G, color.B); }

        /// <summary>
        /// Returns a <see cref="ColorScRGB" /> whose (R, G, B) components are converted from the (X1, X2, X3) coordinates.
        /// </summary>
        public static ColorScRGB ToColor(this Vector3 vector) { return new ColorScRGB(System.Convert.ToSingle(vector.X1), System.Convert.ToSingle(vector.X2), System.Convert.ToSingle(vector.X3)); }

        /// <summary>
        /// Maps serialized type names to activators so XML content can be rebuilt on load.
        /// </summary>
        public static void AddXMLActivators(int version, IDictionary<string, IObjectActivator> activators, IDictionary<string, IXmlParser> parsers)
        {
            // Data older than version 32 can name this generic ResourceValue type, so an activator
            // for that name is still registered for those files.
            if (version < 32)
                activators["LorsaRa.Lighting.ResourceValue`1[System.String]"] = new LorsaRa.Common.Collections.ResourceValue<string>.Activator();
            activators[typeof (IlluminationMaterial).ToString()] = new IlluminationMaterial.Activator();
            activators[typeof (Radiosity.Radiosity).ToString()] = new Radiosity.Radiosity.Activator();
            Common.XML.Helper.AddListActivator<OpeningSide>(activators);
            Common.XML.Helper.AddListActivator<ISceneNode<Vector3>>(activators);
            Common.XML.Helper.AddListActivator<IGeometryNode>(activators);
            Common.XML.Helper.AddEnumParser<Radiosity.Radiosity.ComputationTypeEnum>(parsers);
        }

        /// <summary>
        /// Registers the enum writer that matches the enum parser added in AddXMLActivators, so the
        /// value can be written and read back.
        /// </summary>
        public static void AddXMLSerializators(IWriter writer)
        {
            Common.XML.Helper.AddEnumXmlWriter<Radiosity.Radiosity.ComputationTypeEnum>(writer);
        }
    }
}
