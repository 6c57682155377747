/*
 * Downloads the remote luminaire databases into local data folders and reports progress as it
 * goes. Construction starts the download at once, and the Download command runs the same sequence
 * again. For each supplier it stores the luminaires and luminaire info, then the lamps, into a
 * folder under either the free or the separate database root. The producers and luminaire groups
 * files follow. Every non-empty status string is collected and shown in one error box before
 * navigating back.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Data;
using LorsaRa.UI.WPF;
using BuildingDesign.Server;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;
using BuildingDesign.Properties;
using Helper = BuildingDesign.Velnora.Helper;
using BuildingDesign.Velnora.DatabaseEditor;

namespace BuildingDesign.Velnora
{
    public class UpdateDatabasesViewModel : CancelProgresViewModel
    {
        /// <summary>
        /// Set by Cancel and read only at the top of each supplier iteration in DownloadAll. Once
        /// it is set, DownloadAll returns without showing errors or navigating back.
        /// </summary>
        private bool _canceled;
        /// <summary>
        /// GetLocalFolders uses this to choose between paths relative to the working directory and
        /// the plugin data directory.
        /// </summary>
        private bool _downloadToSolutionFolders;
        private string _state;

        public UpdateDatabasesViewModel(bool downloadToSolutionFolders)
        {
            _downloadToSolutionFolders = downloadToSolutionFolders;

            Header = Resources.CheckingForUpdates;
            // The download begins during construction, and the constructor returns once
            // DownloadAll reaches its first await.
            DownloadAll();
        }

        /// <summary>
        /// Name of the supplier or database currently being downloaded. A change is raised only
        /// when the text differs.
        /// </summary>
        public string State
        {
            get { return _state; }
            set { SetValue(nameof(State), _state != value, value, ref _state); }
        }

        public override void Cancel()
        {
            // The flag is set before the base cancel runs, so the running loop stops when it
            // reaches its next supplier.
            _canceled = true;

            base.Cancel();
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            Commands.Add(DownloadAll, null, "Download", "Download");
        }

        private async Task<string> DownloadProducerDatabase(FTPLuminaireDataSource luminaireDataSource)
        {
            GetLocalFolders(out string velnoraFolder, out string velnoraDBFolder);

            // This file goes under the free data folder whatever the supplier's settings.
            var velnoraSubjectsFolder = Path.Combine(velnoraFolder, "Subjects", "Subjects.db");

            return await luminaireDataSource.StoreLuminairesProducersToFile(velnoraSubjectsFolder);
        }

        private async Task<string> OnDownloadLuminaireGroupsDatabase(FTPLuminaireDataSource luminaireDataSource)
        {
            GetLocalFolders(out string velnoraFolder, out string velnoraDBFolder);

            var velnoraLuminaireGroupsFile = Path.Combine(velnoraFolder, "Groups", "LuminaireGroups.db");

            return await luminaireDataSource.StoreLuminaireGroupsToFile(velnoraLuminaireGroupsFile);
        }

        private async Task<string> DownloadLampGroupsDatabase(FTPLuminaireDataSource luminaireDataSource)
        {
            GetLocalFolders(out string velnoraFolder, out string velnoraDBFolder);

            var velnoraLampGroupsFile = Path.Combine(velnoraFolder, "Groups", "LampGroups.db");

            return await luminaireDataSource.StoreLampGroupsToFile(velnoraLampGroupsFile);
        }

        private async void DownloadAll()
        {
            GetLocalFolders(out string velnoraFolder, out string velnoraDBFolder);

            var errors = new List<string>();
            var suppliers = Helper.GetAllLuminaireSuppliers();
            double progress = 0;
            // There are two steps per downloaded supplier (luminaires, then lamps) and two more
            // for producers and groups. With 3 suppliers each step is 100/8 = 12.5. Suppliers
            // skipped below still count in the divisor but add no step.
            double step = (double)100/(suppliers.Count*2+2);

            var luminaireDataSource = new DatabaseEditor.FTPLuminaireDataSource(DeploymentManager.RemoteDataDirectoryNameBeta, DeploymentManager.Instance.Proxy, null);

            foreach (var supplier in suppliers)
            {
                if (_canceled)
                    return;

                // Suppliers for user, recently used, project and custom upload luminaires are not
                // downloaded.
                if (Helper.IsUserProducer(supplier) || Helper.IsRecentlyUsedLuminairesProducer(supplier) || Helper.IsProjectLuminairesProducer(supplier) || Helper.IsCustomLuminaireUploadsProducer(supplier))
                    continue;

                var velnoraId = Helper.VelnoraId(supplier).ToString();

                State = supplier.Name.CurrentOrDefault();
                var folder = string.Empty;
                
                // One supplier's luminaires and lamps can sit under different roots, so the folder
                // is chosen twice: once by LuminairesAreInFreeDB and again by LampsAreInFreeDB.
                if (Helper.LuminairesAreInFreeDB(supplier))
                {
                    folder = Path.Combine(velnoraFolder, velnoraId);
                }
                else
                {
                    folder = Path.Combine(velnoraDBFolder, velnoraId);
                }

                // The folder is created if missing so that Luminaires.db and LuminairesInfo.db
                // have a directory to go into.
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // A non-empty returned string is a failure message. The loop keeps going, so one
                // failing supplier does not stop the others.
                var statusMessage = await luminaireDataSource.StoreLuminairesToFile(velnoraId, Path.Combine(folder, "Luminaires.db"));

                if (!string.IsNullOrEmpty(statusMessage))
                {
                    errors.Add(statusMessage);
                }

                statusMessage = await luminaireDataSource.StoreLuminairesInfoToFile(velnoraId, Path.Combine(folder, "LuminairesInfo.db"));
                
                if (!string.IsNullOrEmpty(statusMessage))
                {
                    errors.Add(statusMessage);
                }

                ReportProgress(ref progress, step);

                if (Helper.LampsAreInFreeDB(supplier))
                {
                    folder = Path.Combine(velnoraFolder, velnoraId);
                }
                else
                {
                    folder = Path.Combine(velnoraDBFolder, velnoraId);
                }

                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                statusMessage = await luminaireDataSource.StoreLampsToFile(velnoraId, Path.Combine(folder, "Lamps.db"));
                
                if (!string.IsNullOrEmpty(statusMessage))
                {
                    errors.Add(statusMessage);
                }

                ReportProgress(ref progress, step);
            }

            // After the suppliers, the shared producers and luminaire groups files are fetched,
            // and no cancel check happens from here on.
            State = BuildingDesign.Velnora.Properties.Resources.Producers;

            var downloadProducerStatus = await DownloadProducerDatabase(luminaireDataSource);

            if (!string.IsNullOrEmpty(downloadProducerStatus))
            {
                errors.Add(downloadProducerStatus);
            }

            ReportProgress(ref progress, step);

            State = BuildingDesign.Velnora.Properties.Resources.LuminaireGroups;
            var downloadGroupsStatus = await OnDownloadLuminaireGroupsDatabase(luminaireDataSource);

            if (!string.IsNullOrEmpty(downloadGroupsStatus))
            {
                errors.Add(downloadGroupsStatus);
            }

            ReportProgress(ref progress, step);

            // All collected messages are shown once, one per line.
            if (errors.Count > 0)
            {
                NavigationService.Current.ShowErrorMessageBox(errors.ToText(null, "\n"));
            }

            // This runs whether or not errors occurred, but not after a cancel.
            NavigateBack();
        }

        private void GetLocalFolders(out string velnoraFolder, out string velnoraDBFolder)
        {
            if (_downloadToSolutionFolders)
            {
                // These paths are resolved against the current working directory, four levels up,
                // into the solution's plugin projects.
                velnoraFolder = Path.GetFullPath("..\\..\\..\\..\\BuildingDesign.Velnora\\Velnora\\Data");
                velnoraDBFolder = Path.GetFullPath("..\\..\\..\\..\\BuildingDesign.VelnoraDB\\VelnoraDB\\Data");
            }
            else
            {
                velnoraFolder = System.IO.Path.Combine(DeploymentManager.Instance.PluginDataDirectory, "Velnora", "Data");
                velnoraDBFolder = System.IO.Path.Combine(DeploymentManager.Instance.PluginDataDirectory, "VelnoraDB", "Data");
            }
        }

        /// <summary>
        /// Progress accumulates as a double so fractional steps are kept between calls. Only the
        /// truncated integer is posted, so 12.5 shows as 12 and 25 shows as 25.
        /// </summary>
        private void ReportProgress(ref double progress, double step)
        {
            progress += step;

            // The value is truncated when it is queued, and ProgressPercentage is set later on the
            // current thread's dispatcher.
            Dispatcher.CurrentDispatcher.BeginInvoke((Action<object>)(input =>
                {
                    ProgressPercentage = (int)input;
                }), (int)progress);
        }
    }
}
