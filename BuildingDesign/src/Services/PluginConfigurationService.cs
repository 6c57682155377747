/*
 * Stores and reads per-plugin settings as a compressed XML file holding one string-keyed
 * dictionary, at a path derived from a hash of the plugin id. GetConfigurationFilePath gives the
 * location, SaveConfiguration writes there and LoadConfiguration reads it back. Both must register
 * the same types, so a new value type stored in the dictionary needs adding to both.
 */
namespace BuildingDesign.Services
{
    using LorsaRa.Data;
    using System;
    using System.IO;
    using System.Linq;
    using LorsaRa.Common;
    using LorsaRa.Common.XML;
    using BuildingDesign.Plugin;
    using System.Collections.Generic;

    /// <summary>
    /// Saves configuration of the plugin.
    /// </summary>
    public class PluginConfigurationService : IPluginConfigurationService
    {
        #region fields

        private IHashService _hashService;

        #endregion fields

        #region construction

        public PluginConfigurationService(IHashService hashService)
        {
            _hashService = hashService;
        }

        #endregion construction

        #region methods

        public void SaveConfiguration(String configurationFilePath, Dictionary<String, Object> configuration)
        {
            // Argument checks sit outside the try, so bad arguments throw to the caller, while I/O
            // and serialization errors below are only logged.
            ValidationHelper.ValidateNonNullOrEmptyArgument(configurationFilePath, "configurationFilePath");
            ValidationHelper.ValidateNonNullArgument(configuration, "configuration");

            try {

                String directoryPath = Path.GetDirectoryName(configurationFilePath);

                if (!Directory.Exists(directoryPath)) {

                    Directory.CreateDirectory(directoryPath);

                    DirectoryInfo directoryInfo = Directory.CreateDirectory(directoryPath);
                    directoryInfo.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                }

                using (CompressedXmlDataSource provider = new CompressedXmlDataSource(CompressedXmlDataSource.WriteFormat.Compressed, configurationFilePath)) {

                    provider.Writer.AddDictionarySerializator<String, Object>();

                    provider.Writer.AddXMLBasicTypeSerializators();
                    provider.Writer.AddEnumXmlWriter<State>();

                    // Existing content is removed before storing, so the file holds only this
                    // dictionary rather than accumulating earlier ones.
                    provider.RemoveAll();
                    provider.Store(configuration);
                }

            } catch (Exception exc) {

                ApplicationLog.Instance.AddException(exc);
            }
        }

        public Dictionary<String, Object> LoadConfiguration(String configurationFilePath)
        {
            try {

                using (CompressedXmlDataSource provider = new CompressedXmlDataSource(CompressedXmlDataSource.WriteFormat.Unknown, configurationFilePath)) {

                    provider.Reader.Initializators.Add(reader =>
                        {
                            reader.Activators.AddDictionaryActivator<String, Object>();

                            LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(reader.Version, reader.Activators, reader.XmlParsers);
                            reader.XmlParsers.AddEnumParser<State>();
                        });

                    // Returns the first stored dictionary, or null when none is stored; any
                    // exception while opening or reading also yields null.
                    return provider.Query<Dictionary<String, Object>>().FirstOrDefault();
                }

            } catch (Exception exc) {

                ApplicationLog.Instance.AddException(exc);
                return null;
            }
        }

        public String GetConfigurationFilePath(String pluginId)
        {
            // Hash appends the application name and returns 128 uppercase hex characters (64
            // SHA-512 bytes), so the file name differs per plugin id and per application.
            String hashedId = _hashService.Hash(pluginId);

            String userAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);

            if (!String.IsNullOrEmpty(userAppData)) {

                String[] appPathSegments = userAppData.Split(System.IO.Path.DirectorySeparatorChar);

                // The separator on the drive segment keeps Path.Combine from producing a
                // drive-relative path. For example, C:\Users\x\AppData\Roaming splits into C:,
                // Users, x, AppData, Roaming; the drive becomes C:\ and segment 2 is replaced,
                // giving C:\Users\Public\AppData\Roaming.
                appPathSegments[0] = appPathSegments[0] + "\\";

                if (System.Environment.OSVersion.Version.Major < 6) {

                    //all users
                    appPathSegments[2] = "All Users";

                } else {

                    //public
                    appPathSegments[2] = "Public";
                }

                String applicationDataPath = Path.Combine(appPathSegments);

                return Path.Combine(applicationDataPath, "LocalSettings", hashedId + ".db");
            }

            // Used when the application data folder is unavailable: the settings go under the
            // common documents folder instead.
            String commonApplicationData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments);

            return Path.Combine(commonApplicationData, "LocalSettings", hashedId + ".db");
        }

        #endregion methods
    }
}
