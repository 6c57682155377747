/*
 * Downloads a gzip-compressed XML list of published application versions, deserializes it, and
 * reports an update when any version has a higher major number than the running one.
 * CheckForUpdates gathers the non-blank change notes of all such newer versions and their latest
 * publication date. It returns null when the download fails or no newer version has notes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;

namespace BuildingDesign.Services
{
    public class ApplicationUpdateService : IApplicationUpdateService
    {
        public async Task<UpdateData> CheckForUpdates(int buildingDesignVersion)
        {
            DeploymentManager dm = DeploymentManager.Instance;
            byte[] updateList = null;

            try
            {
                // Any download failure is logged and turned into a null result instead of being
                // thrown to the caller.
                using (WebClientEx webClient = dm.CreateWebClient())
                {
                    updateList = await webClient.DownloadDataTaskAsync(Path.Combine(dm.RemoteDataPath, "ServerData.db"),
                        3);
                }
            }
            catch (Exception x)
            {
                ApplicationLog.Instance.AddException(x);
                updateList = null;
            }

            if (updateList == null)
                return null;

            Reader xmlReader = new Reader();
            // The initializer registers the basic, common and application activators and parsers,
            // then drops the parser registered under the ColorSRGB full type name.
            xmlReader.Initializators.Add(r =>
            {
                LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(r.Version, r.Activators, r.XmlParsers);
                LorsaRa.Common.Helper.AddXMLActivators(r.Version, r.Activators, r.XmlParsers);
                LorsaRa.Common.XML.Helper.AddListActivator<IMultiCulture<string>>(r.Activators);
                LorsaRa.Common.XML.Helper.AddArrayActivator<MultiCulture<string>>(r.Activators);
                Helper.AddXMLActivators(r.Version, r.Activators, r.XmlParsers);
                xmlReader.XmlParsers.Remove(typeof(LorsaRa.Common.Colors.ColorSRGB).FullName);
            });

            ApplicationVersion[] versions;

            using (XmlTextReader reader = new XmlTextReader(new System.IO.Compression.GZipStream(
                       new System.IO.MemoryStream(updateList), System.IO.Compression.CompressionMode.Decompress,
                       false)))
            {
                // A null resolver stops the parser from fetching external DTDs or entities that
                // the downloaded document references.
                reader.XmlResolver = null;
                xmlReader.Read(reader);
                // The root must deserialize to an object array; entries that are not
                // ApplicationVersion are skipped.
                versions = ((object[])xmlReader.Deserialize()).OfType<ApplicationVersion>().ToArray();
            }

            List<string> changes = new List<string>();
            DateTime lastVersionDate = DateTime.MinValue;

            foreach (ApplicationVersion version in versions)
                if (version.Version.Major > buildingDesignVersion)
                {
                    foreach (string change in version.Changes.Select(item => item.Current))
                        if (!String.IsNullOrWhiteSpace(change))
                            changes.Add(change);

                    if (lastVersionDate < version.DateOfPublication)
                        lastVersionDate = version.DateOfPublication;
                }

            if (changes.Count > 0)
            {
                // The update becomes mandatory once the newest qualifying version is more than two
                // days old: published three days before today gives 3 > 2, so it is mandatory,
                // while exactly two days gives false.
                bool mandatory = DateTime.Today - lastVersionDate > TimeSpan.FromDays(2);

                return new UpdateData(lastVersionDate, changes.ToArray(),
                    Path.Combine(DeploymentManager.Instance.RemoteDataPath, "BuildingDesignUpdate.exe"),
                    mandatory);
            }

            return null;
        }

    }
}
