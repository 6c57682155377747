/*
 * Identifies a plugin price by plugin id and a major.minor version, and optionally by a
 * from-version that marks an update price. The nested Activator rebuilds the struct through the
 * five-argument constructor from serialized values. Serialize writes the same five properties
 * under matching names, so the two stay symmetric.
 */
using LorsaRa.Common.XML;
using System;
using System.Linq;

namespace BuildingDesign.Plugin
{
    public struct PluginPriceKey : ISerializable
    {
        /// <summary>
        /// Properties cannot be filled after the object is created, so every value must come
        /// through CreateObject, and FillProperties throws.
        /// </summary>
        public class Activator : IObjectActivator
        {
            public bool CanFillProperties => false;

            /// <summary>
            /// Missing properties fall back to a null id and zero versions, which gives the same
            /// key as the three-argument constructor.
            /// </summary>
            public object CreateObject(IDeserializationData data)
                => new PluginPriceKey(
                    data.GetPropertyValue<string>(nameof(PluginId), null),
                    data.GetPropertyValue(nameof(Major), 0),
                    data.GetPropertyValue(nameof(Minor), 0),
                    data.GetPropertyValue(nameof(FromMajor), 0),
                    data.GetPropertyValue(nameof(FromMinor), 0)
                );

            public void FillProperties(IDeserializationData data, object item)
            {
                throw new NotSupportedException();
            }


        }
        private string _pluginId;
        private int _major;
        private int _minor;
        private int _fromMajor;
        private int _fromMinor;

        public PluginPriceKey(string pluginId, int major, int minor, int fromMajor, int fromMinor)
        {
            _pluginId = pluginId;
            _major = major;
            _minor = minor;
            _fromMajor = fromMajor;
            _fromMinor = fromMinor;
        }

        public PluginPriceKey(string pluginId, int major, int minor)
        {
            _pluginId = pluginId;
            _major = major;
            _minor = minor;
            _fromMajor = 0;
            _fromMinor = 0;
        }
        public string PluginId => _pluginId;
        public int Major => _major;
        public int Minor => _minor;
        public int FromMajor => _fromMajor;
        public int FromMinor => _fromMinor;

        public void Serialize(ISerializationData data)
        {
            data.AddReferenceType(_pluginId, nameof(PluginId));
            data.AddValueType(Major, nameof(Major));
            data.AddValueType(Minor, nameof(Minor));
            data.AddValueType(FromMajor, nameof(FromMajor));
            data.AddValueType(FromMinor, nameof(FromMinor));

        }

        /// <summary>
        /// Only _fromMajor decides the update form: (id "A", 2, 1, 1, 5) prints "A : 2.1 Update
        /// from : 1.5", while from-version 0.5 prints just "A : 2.1".
        /// </summary>
        public override string ToString()
        {
            if (_fromMajor == 0)
                return $"{_pluginId} : {_major}.{_minor}";
            else
                return $"{_pluginId} : {_major}.{_minor} Update from : {_fromMajor}.{_fromMinor}";
        }



    }
}
