using LorsaRa.Common;
using LorsaRa.Common.XML;
using LorsaRa.Data;
using LorsaRa.Data.FTP;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace BuildingDesign.ModelImport
{
    /// <summary>
    /// This component is used to load and process the content of the model catalog. This is a single xml file on a FTP server.
    /// Models are downloaded over http, uploads and removals go over FTP.
    /// </summary>
    public class ModelCatalogDataSource : IModelCatalogDataSource
    {
        FTPSettings _ftpSettings;

        #region public

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelCatalogDataSource"/> class.
        /// </summary>
        /// <param name="localModelsFolder">The local models folder.</param>
        /// <param name="remoteRootDirectoryName">Name of the remote root directory.</param>
        /// <param name="ftpSettings">FTP settings for the access.</param>
        /// <exception cref="ArgumentException">
        /// localModelsFolder
        /// or
        /// remoteRootDirectoryName
        /// </exception>
        public ModelCatalogDataSource(string localModelsFolder, string remoteRootDirectoryName, FTPSettings ftpSettings)
        {
            ValidationHelper.ValidateNonNullOrEmptyArgument(localModelsFolder, nameof(localModelsFolder));
            ValidationHelper.ValidateNonNullOrEmptyArgument(remoteRootDirectoryName, nameof(remoteRootDirectoryName));

            LocalModelsFolder = localModelsFolder;
            RemoteRootDirectoryName = remoteRootDirectoryName;
            _ftpSettings = ftpSettings;
            WebclientIdentifier = "Bradaza MS Software / models";
        }

        /// <summary>
        /// Gets the name of the remote root directory.
        /// </summary>
        /// <value>
        /// The name of the remote root directory.
        /// </value>
        public string RemoteRootDirectoryName { get;  }

        /// <summary>
        /// Gets the local models folder.
        /// </summary>
        /// <value>
        /// The local models folder.
        /// </value>
        public string LocalModelsFolder { get; }

        /// <summary>
        /// Gets the web client identifier.
        /// </summary>
        /// <value>
        /// The web client identifier.
        /// </value>
        public string WebclientIdentifier { get; }

        /// <summary>
        /// Loads the model catalog items from the ftp server.
        /// </summary>
        /// <returns>An array with all items in the catalog.</returns>
        public Task<ModelCatalogItem[]> LoadItems()
        {
            WebClientEx webClient = CreateWebClient();
            Input input = new Input(_ftpSettings, RemoteRootDirectoryName, webClient);
            return LorsaRa.Common.Helper.ProcessAsync(input, DoLoadItems);
        }

        /// <summary>
        /// Downloads the model.
        /// </summary>
        /// <param name="fileName">Name of the file. We can submit a absolut path but we only take the filename.</param>
        /// <returns>
        /// <c>true</c> less the operation is successfull.
        /// </returns>
        /// <exception cref="ArgumentException">filename</exception>
        public Task<bool> DownloadModel(string fileName)
        {
            ValidationHelper.ValidateNonNullOrEmptyArgument(fileName, nameof(fileName));

            WebClientEx webClient = CreateWebClient();
            Input input = new Input(_ftpSettings, RemoteRootDirectoryName, webClient);
            return LorsaRa.Common.Helper.ProcessAsync(input, DoDownloadModel, Path.GetFileName(fileName));
        }

        /// <summary>
        /// Replaces the whole set of items with the given items.
        /// </summary>
        /// <param name="items">The items.</param>
        /// <returns>
        ///   <c>true</c> is the operation is successfull.
        /// </returns>
        public Task<bool> UploadItems(ModelCatalogItem[] items)
        {
            WebClientEx webClient = CreateWebClient();
            Input input = new Input(_ftpSettings, RemoteRootDirectoryName, webClient);
            return LorsaRa.Common.Helper.ProcessAsync(items, DoUploadItems, input);
        }

        /// <summary>
        /// Uploads the model.
        /// </summary>
        /// <param name="file">Filename with full path.</param>
        /// <returns>
        ///   <c>true</c> less operation is successfull.
        /// </returns>
        public Task<bool> UploadModel(string file)
        {
            ValidationHelper.ValidateNonNullOrEmptyArgument(file, nameof(file));

            WebClientEx webClient = CreateWebClient();
            Input input = new Input(_ftpSettings, RemoteRootDirectoryName, webClient);
            return LorsaRa.Common.Helper.ProcessAsync(file, DoUploadModel, input);
        }

        #endregion // public

        #region private

        private WebClientEx CreateWebClient()
        {
            WebClientEx webClient = new WebClientEx();
            webClient.Proxy = _ftpSettings.Proxy;
            webClient.Headers.Add(HttpRequestHeader.UserAgent, WebclientIdentifier);
            webClient.Credentials = new NetworkCredential(_ftpSettings.UserName, _ftpSettings.Password);
            return webClient;
        }

        private bool DoDownloadModel(Input input, string fileName)
        {
            WebClientEx webClient = input.WebClient;
            string host = input.FtpSettings.Host.Substring("ftp://".Length);
            host = "http://" + host;
            string remoteRootDirectoryName = input.RemoteRootDirectoryName;

            using (webClient)
            {
                try
                {
                    string urlFile = GetRemoteModelFilePath(host, remoteRootDirectoryName, fileName);

                    if (Directory.Exists(LocalModelsFolder) == false)
                    {
                        Directory.CreateDirectory(LocalModelsFolder);
                    }

                    string localFile = Path.Combine(LocalModelsFolder, fileName);
                    webClient.DownloadFile(urlFile, localFile);
                    return true;
                }
                catch (Exception e)
                {
                    ApplicationLog.Instance.AddException(e);
                    return false;
                }
            }
        }

        private static ModelCatalogItem[] DoLoadItems(Input input)
        {
            WebClientEx webClient = input.WebClient;
            string host = input.FtpSettings.Host;
            string remoteRootDirectoryName = input.RemoteRootDirectoryName;

            using (webClient)
            {
                try
                {
                    byte[] data;
                    string urlFile = GetModelsRemoteFilePath(host, remoteRootDirectoryName);
                    data = webClient.DownloadData(urlFile, counter: 3);
                    if (data != null)
                    {
                        using (CompressedXmlBuffer buffer = new CompressedXmlBuffer(null))
                        {
                            buffer.Reader.Initializators.Add(SetupModelsReader);
                            buffer.Data = data;
                            return buffer.Query<ModelCatalogItem>()?.ToArray();
                        }
                    }

                    return null;
                }
                catch (Exception e)
                {
                    ApplicationLog.Instance.AddException(e);
                    return null;
                }
            }
        }

        private static bool DoUploadItems(ModelCatalogItem[] items, Input input)
        {
            ValidationHelper.ValidateNonNullArgument(input, nameof(input));

            FTPSettings ftpSettings = input.FtpSettings;
            string host = ftpSettings.Host;
            string remoteRootDirectoryName = input.RemoteRootDirectoryName;
            WebClientEx webClient = input.WebClient;
            string urlFile = GetModelsRemoteFilePath(host, remoteRootDirectoryName);
            byte[] data = null;

            try
            {
                EnsureRemoteFolder(input);

                using (CompressedXmlBuffer xmlData = new CompressedXmlBuffer(null))
                {
                    LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(xmlData.Writer);
                    xmlData.Writer.XmlWriters[typeof(byte[])] = new ByteArrayWriter();

                    if (items != null)
                    {
                        foreach (ModelCatalogItem item in items)
                        {
                            xmlData.Store(item);
                        }
                    }

                    // Reads out the xml data and compresses it.
                    data = xmlData.Flush();
                }
            }
            catch (Exception e)
            {
                ApplicationLog.Instance.AddException(e);
                webClient.Dispose();
                return false;
            }

            using (webClient)
            {
                try
                {
                    if (data == null)
                    {
                        data = new byte[0];
                    }

                    byte[] responseData = webClient.UploadData(urlFile, data);
                    return ValidateResponseData(responseData);
                }
                catch (Exception e)
                {
                    ApplicationLog.Instance.AddException(e);
                    return false;
                }
            }
        }

        private static bool DoUploadModel(string model, Input input)
        {
            ValidationHelper.ValidateNonNullArgument(input, nameof(input));

            FTPSettings ftpSettings = input.FtpSettings;
            string host = ftpSettings.Host;
            FTP ftp = new FTP(ftpSettings);
            string remoteModelDirectory = Path.Combine(input.RemoteRootDirectoryName, "Models");
            ftp.CreateDirectory(remoteModelDirectory);

            try
            {
                string remoteFileName = Path.GetFileName(model);
                return ftp.UploadFile(Path.Combine(remoteModelDirectory, remoteFileName), model, counter: 3);
            }
            catch (Exception e)
            {
                ApplicationLog.Instance.AddException(e);
                return false;
            }
        }

        private static bool DoRemoveModel(string model, Input input)
        {
            ValidationHelper.ValidateNonNullArgument(input, nameof(input));

            FTPSettings ftpSettings = input.FtpSettings;
            string host = ftpSettings.Host;
            FTP ftp = new FTP(ftpSettings);
            string remoteModelDirectory = Path.Combine(input.RemoteRootDirectoryName, "Models");
            ftp.CreateDirectory(remoteModelDirectory);

            try
            {
                string remoteFileName = Path.GetFileName(model);
                return ftp.DeleteFile(Path.Combine(remoteModelDirectory, remoteFileName), counter: 3);
            }
            catch (Exception e)
            {
                ApplicationLog.Instance.AddException(e);
                return false;
            }
        }


        private static void EnsureRemoteFolder(Input input)
        {
            FTP ftp = new FTP(input.FtpSettings);
            string directoryName = input.RemoteRootDirectoryName;
            ftp.CreateDirectory(directoryName);
        }

        private static string GetModelsRemoteFilePath(string host, string remoteDirectory)
        {
            string slashes = "//";
            return host + slashes + remoteDirectory + slashes + "Models.db";
        }

        private static string GetRemoteModelFilePath(string host, string directory, string fileName)
        {
            string slash = "/";
            return host + slash + directory + slash + "Models" + slash + fileName;
        }

        private static void SetupModelsReader(IReader reader)
        {
            ValidationHelper.ValidateNonNullArgument(reader, nameof(reader));
            LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(reader.Version, reader.Activators, reader.XmlParsers);
            Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
        }

        private static bool ValidateResponseData(byte[] responseData)
        {
            return true;
        }

        public Task<bool> RemoveModel(string file)
        {
            ValidationHelper.ValidateNonNullOrEmptyArgument(file, nameof(file));

            WebClientEx webClient = CreateWebClient();
            Input input = new Input(_ftpSettings, RemoteRootDirectoryName, webClient);
            return LorsaRa.Common.Helper.ProcessAsync(file, DoRemoveModel, input);
        }

        #endregion // private

        #region public structs

        /// <summary>
        /// Input struct.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="Input"/> struct.
            /// </summary>
            /// <param name="ftpSettings">The FTP settings.</param>
            /// <param name="remoteRootDirectoryName">Name of the remote root directory.</param>
            /// <param name="webClient">The web client.</param>
            public Input(FTPSettings ftpSettings, string remoteRootDirectoryName, WebClientEx webClient)
            {
                FtpSettings = ftpSettings;
                RemoteRootDirectoryName = remoteRootDirectoryName;
                WebClient = webClient;
            }

            /// <summary>
            /// Gets the FTP settings.
            /// </summary>
            /// <value>
            /// The FTP settings.
            /// </value>
            public FTPSettings FtpSettings { get; }

            /// <summary>
            /// Gets the name of the remote root directory.
            /// </summary>
            /// <value>
            /// The name of the remote root directory.
            /// </value>
            public string RemoteRootDirectoryName { get; }

            /// <summary>
            /// Gets the web client.
            /// </summary>
            /// <value>
            /// The web client.
            /// </value>
            public WebClientEx WebClient { get; }
        }

        #endregion // public structs
    }
}
