/*
 * Publishes a luminaire database, optional supplier messages in Czech, Slovak and English, and the
 * supplier's images. The properties are bound to the view and hold the data source, the supplier
 * name, the messages and the progress state, and every setter goes through SetValue. The Publish
 * command uploads the database first. Only if that succeeds does it add each non-blank message to
 * the remote message list for its culture and then copy the images on a background scheduler.
 * IsLoading gates both commands, so a user can neither publish again nor cancel while an upload
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.WelcomePage;
using LorsaRa.Data.FTP;
using BuildingDesign.Velnora.Properties;

namespace BuildingDesign.Velnora.DatabaseEditor
{
    /// <summary>
    /// Publishing luminaire database view model.
    /// </summary>
    public class PublishDatabaseViewModel : SimpleViewModelBase<object>
    {
        #region Fields

        /// <summary>
        /// Null until assigned, and while it is null the Publish command stays disabled.
        /// </summary>
        private ILuminaireDataSource _luminaireDataSource;
        private string _supplierName;
        private string _messageCS;
        private string _messageSK;
        private string _messagesEN;
        /// <summary>
        /// Holds a resource text during each upload phase and goes back to null when publishing
        /// ends.
        /// </summary>
        private string _publishingStatus;
        private bool _isLoading;

        #endregion

        #region Properties

        /// <summary>
        /// Luminaire database data source.
        /// </summary>
        public ILuminaireDataSource LuminaireDataSource
        {
            get => _luminaireDataSource;
            set => SetValue(nameof(LuminaireDataSource), value, ref _luminaireDataSource, notifyName: true);
        }

        /// <summary>
        /// Supplier name.
        /// </summary>
        public string SupplierName
        {
            get => _supplierName;
            set => SetValue(nameof(SupplierName), value, ref _supplierName, notifyName: true);
        }

        /// <summary>
        /// Message (Czech).
        /// </summary>
        public string MessageCS
        {
            get => _messageCS;
            set => SetValue(nameof(MessageCS), value, ref _messageCS, notifyName: true);
        }

        /// <summary>
        /// Message (Slovak).
        /// </summary>
        public string MessageSK
        {
            get => _messageSK;
            set => SetValue(nameof(MessageSK), value, ref _messageSK, notifyName: true);
        }

        /// <summary>
        /// Message (English).
        /// </summary>
        public string MessageEN
        {
            get => _messagesEN;
            set => SetValue(nameof(MessageEN), value, ref _messagesEN, notifyName: true);
        }

        /// <summary>
        /// Is it loading?
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set => SetValue(nameof(IsLoading), value, ref _isLoading, notifyName: true);
        }

        /// <summary>
        /// Publishing status text.
        /// </summary>
        public string PublishingStatus
        {
            get => _publishingStatus;
            set => SetValue(nameof(PublishingStatus), value, ref _publishingStatus, notifyName: true);
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Initializes commands.
        /// </summary>
        protected override void InitCommands()
        {
            // The publish command is registered with its resource key as the name and the
            // localized text as the caption.
            Commands.Add(OnPublish, OnCanPublish, nameof(Resources.PublishDatabase), Resources.PublishDatabase);
            Commands.AddCancelCommand(OnCancel, OnCanCancel);
        }

        #endregion

        #region Command: Publish

        private bool OnCanPublish() => !IsLoading && LuminaireDataSource != null;

        /// <summary>
        /// Runs the publishing steps in order and reports one combined result. Each await finishes
        /// before its result is folded into success with &amp;=, so a failed message upload does
        /// not stop the later messages or the image copy. Only a failed database upload skips them
        /// all.
        /// </summary>
        private async void OnPublish()
        {
            this.IsLoading = true;

            // Publish database
            this.PublishingStatus = Resources.UploadingItems;
            bool success = await LuminaireDataSource.PublishLuminairesDatabase();

            if (success)
            {
                // Messages are sent in the order cs, sk, en, and each one goes into the remote
                // list for its own culture.
                bool publishMessage = await PublishMessage(MessageCS, new CultureInfo("cs"));
                success &= publishMessage;

                publishMessage = await PublishMessage(MessageSK, new CultureInfo("sk"));
                success &= publishMessage;

                publishMessage = await PublishMessage(MessageEN, new CultureInfo("en"));
                success &= publishMessage;

                // Publish images
                this.PublishingStatus = Resources.UploadingImages;
                // PublishImages runs on the application's background task scheduler and receives
                // the data source's LockedPath as its producerId argument, from which the image
                // folders are built.
                bool publishImages = await LorsaRa.Common.Helper.ProcessAsync<bool, string>(LuminaireDataSource.LockedPath, PublishImages,
                    AppInitialization<BuildingDesignInitialization>.Instance.BackgroundTaskScheduler, false);
                success &= publishImages;
            }

            // Cleared before the outcome is shown, so both commands are enabled again even when an
            // error box follows.
            this.PublishingStatus = null;
            this.IsLoading = false;

            if (!success)
            {
                NavigationService.Current.ShowErrorMessageBox(BuildingDesign.Properties.Resources.PublicationFailed);
            }
            else
            {
                // True is passed only after a fully successful publish, while Cancel passes false.
                NavigateBack(true);
            }
        }

        /// <summary>
        /// Returns true without any network call when the message is null, empty or only
        /// whitespace, so a blank language field counts as success. Otherwise the new message,
        /// stamped with the local time and the supplier name, is placed first, followed by the
        /// existing remote messages, and the whole array is uploaded back. For example, two remote
        /// messages give an upload of three, with the new message at index 0.
        /// </summary>
        private async Task<bool> PublishMessage(string message, CultureInfo culture)
        {
            if (string.IsNullOrEmpty(message))
                return true;

            message = message.Trim();
            if (string.IsNullOrEmpty(message))
                return true;

            // Get remote messages
            List<Message> messages = new List<Message>();
            messages.Add(new Message(SupplierName, message, DateTime.Now, null));

            Message[] remoteMessages = await BuildingDesign.Helper.LoadMessages(DeploymentManager.RemoteDataPathStable, culture);

            // A null result is treated as no existing messages, so the upload then holds only the
            // new one.
            if (remoteMessages != null)
            {
                messages.AddRange(remoteMessages);
            }

            return await BuildingDesign.Helper.UploadMessages(messages.ToArray(), DeploymentManager.RemoteDataDirectoryNameStable, culture);
        }

        private bool OnCanCancel() => !IsLoading;

        private void OnCancel() => NavigateBack(false);

        /// <summary>
        /// Copies a producer's images: each listed file is downloaded through the web client into a
        /// temp folder and then uploaded over FTP into the stable data directory. Returns true when
        /// there is nothing to copy. Returns false if any download or upload fails or any step
        /// throws, and exceptions are logged rather than rethrown.
        /// </summary>
        private static bool PublishImages(string producerId)
        {
            string tempImagesFolder = null;
            try
            {
                FTP ftpDownload = new FTP(DeploymentManager.ImagesFtpPath, "images@publisher.example", "<FTP_PASSWORD>", false, DeploymentManager.Instance.Proxy);

                // Get source images
                string localPath = Path.Combine(DeploymentManager.Instance.ApplicationName, "Velnora", "Data", producerId,
                    "Images");
                string remotePath = Path.Combine(DeploymentManager.RemoteDataDirectoryNameStable, "Velnora", "Data", producerId,
                    "Images");

                // This is a fixed folder name, and the finally block deletes it with everything
                // inside after every run, including one that returned early.
                tempImagesFolder = Path.Combine(Path.GetTempPath(), "VelnoraLuminaireImages");

                string[] filesToDownload = ftpDownload.GetFiles(localPath);

                // No listed files means nothing to replace, so the remote images are left
                // untouched.
                if (filesToDownload.IsNullOrEmpty())
                    return true;

                DirectoryInfo tmpDirectoryInfo = new DirectoryInfo(tempImagesFolder);
                if (!tmpDirectoryInfo.Exists)
                {
                    tmpDirectoryInfo.Create();
                }

                bool success = true;
                // Only files that downloaded are collected, so a failed download is never
                // uploaded.
                List<string> localFiles = new List<string>(filesToDownload.Length);

                using (var webClient = DeploymentManager.Instance.CreateWebClient())
                {
                    foreach (string fileToDownload in filesToDownload)
                    {
                        string remoteFile = FileProvider.GetRemotePath("Velnora",
                            new Uri(Path.Combine(producerId, "Images", fileToDownload), UriKind.Relative));
                        string localFile = Path.Combine(tempImagesFolder, fileToDownload);

                        try
                        {
                            webClient.DownloadFile(remoteFile, localFile, 3);
                            localFiles.Add(localFile);
                        }
                        catch (Exception e)
                        {
                            ApplicationLog.Instance.AddException(e);
                            success = false;
                        }
                    }
                }

                // Delete old remote images
                ftpDownload.CreateDirectory(remotePath);

                // Old remote images are deleted only when every download succeeded. After a
                // partial download the new files are still uploaded alongside the existing set.
                if (success)
                {
                    string[] files = ftpDownload.GetFiles(remotePath);
                    foreach (string file in files)
                    {
                        ftpDownload.DeleteFile(Path.Combine(remotePath, file), 3);
                    }
                }

                // Upload new images
                foreach (string localFile in localFiles)
                {
                    // Each file keeps its name under remotePath. A false result marks failure, but
                    // the loop goes on with the remaining files.
                    if (!ftpDownload.UploadFile(Path.Combine(remotePath, Path.GetFileName(localFile)), localFile, 3))
                        success = false;
                }

                return success;
            }
            catch (Exception e)
            {
                ApplicationLog.Instance.AddException(e);
                return false;
            }
            finally
            {
                if (tempImagesFolder != null)
                {
                    // Cleanup errors, including a folder that was never created, are swallowed so
                    // they cannot replace the method's result.
                    try
                    {
                        Directory.Delete(tempImagesFolder, true);
                    }
                    catch
                    {
                    }
                }
            }
        }

        #endregion
    }
}
