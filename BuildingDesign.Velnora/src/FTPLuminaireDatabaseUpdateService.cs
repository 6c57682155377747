using LorsaRa.Common;
using LorsaRa.Data.FTP;
using BuildingDesign.Velnora.DatabaseEditor;

namespace BuildingDesign.Velnora
{
    /// <summary>
    /// Implementation of a <see cref="ILuminaireDatabaseUpdateService"/> providing luminarie database sources from remote FTP server.
    /// </summary>
    public class FTPLuminaireDatabaseUpdateService : ILuminaireDatabaseUpdateService
    {
        /// <summary>
        /// The luminaire data source instance used for reading remote to retrieve infos and for updating the local database from remote.
        /// </summary>
        private FTPLuminaireDataSource _dataSource;

        /// <summary>
        /// Creates a new instance of a <see cref="FTPLuminaireDatabaseUpdateService"/>.
        /// </summary>
        /// <param name="fileTransferService">The file transfer service used to read data from remote FTP server.</param>
        public FTPLuminaireDatabaseUpdateService(IFTPBasedFileTransferService fileTransferService)
        {
            // Initialize the luminaire data source using the remote directory.
            _dataSource = new FTPLuminaireDataSource(DeploymentManager.Instance.RemoteDataDirectoryName, DeploymentManager.Instance.Proxy, fileTransferService);
        }

        /// <inheritdoc />
        public async System.Threading.Tasks.Task DownloadDatabase(int supplierId, bool luminairesAreInFreeDB, DatabaseInfo databaseInfo)
        {
            // Get the local data path.
            string path = Helper.GetDataPath(supplierId, luminairesAreInFreeDB);
            // The catalogue file is written into the supplier's data folder from GetDataPath.
            string filename = System.IO.Path.Combine(path, "Luminaires.db");

            // Store the luminiaires from remote to the local database.
            var exception = await _dataSource.StoreLuminairesToFile(supplierId.ToString(), filename);
            // If success, we need to update the info database, otherwise we would use the fallback implementation.
            if (exception == null)
            {
                // Images in the data folder are removed only after a successful download, so they
                // are not kept alongside the new catalogue.
                BuildingDesign.Helper.DeleteImages(path);

                // If success, we need to update the info database. This is the subset of the product supplier database,
                // it contains only luminaires that are part of a project and containes the latest supplied data set. 
                await Helper.StoreLocalLuminairesInfoSource(System.IO.Path.Combine(path, "LuminairesInfo.db"), databaseInfo);
            }
            else
            {
                ApplicationLog.Instance.AddEntry(exception);
            }
        }

        /// <summary>
        /// Gets the database infos asynchronous.
        /// </summary>
        /// <param name="supplierId">The supplier identifier.</param>
        /// <returns>A <see cref="System.Threading.Tasks.Task"/> that returns a <see cref="Tuple{T1, T2}"/>.</returns>
        public async System.Threading.Tasks.Task<System.Tuple<DatabaseInfo, DatabaseInfo>> GetLocalAndRemoteDatabaseInfos(int supplierId)
        {
            // Read the remote luminaires' info database.
            DatabaseInfo remoteInfo;
            // Any failure reading the remote info is logged and reported as null instead of being
            // thrown to the caller.
            try
            {
                remoteInfo = await _dataSource.ReadLuminairesInfo(supplierId.ToString());
            }
            catch (System.Exception ex)
            {
                ApplicationLog.Instance.AddException(ex);
                return null;
            }

            // A null remote info also yields null, so callers get either both infos or nothing.
            if (remoteInfo == null)
            {
                ApplicationLog.Instance.AddEntry($"No database info found for producer with id: {supplierId}");
                return null;
            }

            // The local info is read where DownloadDatabase wrote it: the free database path when
            // it is there, else the one of VelnoraDB.
            string filename = Helper.FindDataFile(supplierId, "LuminairesInfo.db");

            // Put both databases together into a tuple.
            return new System.Tuple<DatabaseInfo, DatabaseInfo>(await Helper.ReadLocalLuminairesInfoSource(filename), remoteInfo);
        }
    }
}
