/*
 * Resolves a plugin's configuration file path from its id, then saves or loads that file as a
 * string-keyed object dictionary.
 */
using BuildingDesign.Plugin;
using System.Collections.Generic;

namespace BuildingDesign.Services
{
    public interface IPluginConfigurationService
    {
        string GetConfigurationFilePath(string pluginId);

        void SaveConfiguration(string configurationFilePath, Dictionary<string, object> configuration);

        Dictionary<string, object> LoadConfiguration(string configurationFilePath);
    }
}
