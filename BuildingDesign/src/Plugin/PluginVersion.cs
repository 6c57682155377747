/*
 * Extends ApplicationVersion with a plugin id, a differential flag and an application version
 * number, and serializes them after the base fields. The nested Activator hides the base Activator
 * and reads all six values back by property name to rebuild a PluginVersion.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;
using System;
using System.Collections.Generic;

namespace BuildingDesign.Plugin
{
    public class PluginVersion : ApplicationVersion
    {
        string _pluginId;
        bool _isDifferential;
        int _buildingDesignVersion;
        /// <summary>
        /// buildingDesignVersion is -1 when the caller gives no value, and isDifferencial sets
        /// IsDifferential.
        /// </summary>
        public PluginVersion(string pluginId, Version version, IEnumerable<IMultiCulture<string>> changes, DateTime dateOfPublication, bool isDifferencial = false, int buildingDesignVersion = -1)
            : base(version, changes, dateOfPublication)
        {
            _pluginId = pluginId;
            _isDifferential = isDifferencial;
            _buildingDesignVersion = buildingDesignVersion;
        }

        public string PluginId => _pluginId;
        public bool IsDifferential => _isDifferential;
        public int BuildingDesignVersion => _buildingDesignVersion;

        public override void Serialize(ISerializationData data)
        {
            base.Serialize(data);

            data.AddValueType(IsDifferential, nameof(IsDifferential));
            data.AddValueType(BuildingDesignVersion, nameof(BuildingDesignVersion));
            data.AddReferenceType(PluginId, nameof(PluginId));

        }

        new public class Activator : ApplicationVersion.Activator
        {
            /// <summary>
            /// Reads each property without an explicit fallback value. The names must match those
            /// written by Serialize and by the base class, such as Version, Changes and
            /// DateOfPublication.
            /// </summary>
            public override object CreateObject(IDeserializationData data)
            {
                return new PluginVersion(
                    data.GetPropertyValue<string>(nameof(PluginId)),
                    data.GetPropertyValue<Version>(nameof(Version)),
                    data.GetPropertyValue<IEnumerable<IMultiCulture<string>>>(nameof(Changes)),
                    data.GetPropertyValue<DateTime>(nameof(DateOfPublication)),
                    data.GetPropertyValue<bool>(nameof(IsDifferential)), 
                    data.GetPropertyValue<int>(nameof(BuildingDesignVersion)));

            }
        }
    }
}
