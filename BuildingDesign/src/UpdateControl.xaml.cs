/*
 * Shows the release date and change list of an available update and, when its Update command runs,
 * downloads the setup file and starts it as the application shuts down. The constructor copies the
 * UpdateData values into dependency properties for the control template and binds UpdateCommand to
 * OnUpdate. OnUpdate closes the hosting window, prepares the temp directory and starts an
 * asynchronous download of the one setup URL to the local update path, with
 * OnFileDownloadCompleted as the callback. On success that callback records the installer path,
 * hooks Application.Exit and asks the process to close, and OnApplicationExit then starts the
 * installer. On an error or a cancel the temp directory is cleared instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using LorsaRa.Common;
using LorsaRa.UI.WPF;

using BuildingDesign.Properties;
using BuildingDesign.Services;

namespace BuildingDesign
{
    public class UpdateControl : Control
    {
        #region Static data members

        static UpdateControl()
        {
            // Makes WPF look up the default style keyed by this type, so the control's visuals
            // come from a theme style rather than from code here.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(UpdateControl),
                new FrameworkPropertyMetadata(typeof(UpdateControl)));
        }

        public static readonly DependencyProperty ChangesProperty =
            DependencyProperty.Register(nameof(Changes), typeof(string[]), typeof(UpdateControl), new PropertyMetadata(null));

        /// <summary>
        /// The DateTime.Today default is evaluated once, when the property is registered, but the
        /// constructor always replaces it with the release date from UpdateData.
        /// </summary>
        public static readonly DependencyProperty ReleaseDateProperty =
            DependencyProperty.Register(nameof(ReleaseDate), typeof(DateTime), typeof(UpdateControl),
                new PropertyMetadata(DateTime.Today));

        public static readonly RoutedUICommandEx UpdateCommand = new RoutedUICommandEx(BuildingDesign.Properties.Resources.Update, null, "Update", typeof(UpdateControl));

        #endregion

        #region Constructor

        public UpdateControl(UpdateData updateData)
        {            
            _updateData = updateData;

            Changes = _updateData.Changes;
            ReleaseDate = _updateData.ReleaseDate;
            
            // The binding sits on the control itself, so UpdateCommand raised from any element
            // inside its template is handled by OnUpdate.
            CommandBindings.Add(new CommandBinding(UpdateCommand, OnUpdate));
        }

        #endregion

        #region Public properties

        public DateTime ReleaseDate
        {
            get { return (DateTime)GetValue(ReleaseDateProperty); }
            set { SetValue(ReleaseDateProperty, value); }
        }

        public string[] Changes
        {
            get { return (string[])GetValue(ChangesProperty); }
            set { SetValue(ChangesProperty, value); }
        }

        #endregion

        #region Private methods

        private void OnUpdate(object sender, ExecutedRoutedEventArgs e)
        {
            // Close parent window
            LorsaRa.UI.WPF.Helper.CloseParentWindow(sender as Control);
            
            // Fill urls to list of items which should be downloaded
            var urls = new List<Uri>();
            var fileNames = new List<string>();
            
            urls.Add(new Uri(_updateData.SetupFileURL));
            // The two lists are index-aligned: the URL at position 0 is saved under the file name
            // at position 0, and the same local path is used again after the download to pick out
            // the installer.
            fileNames.Add(DeploymentManager.Instance.GetLocalBuildingDesignUpdateFilePath());
            
            // Download items to tmp directory
            if (DeploymentManager.Instance.PrepareTempDirectory(true) == false)
            {
                // A failed preparation is only logged; the window is already closed and no
                // download starts.
                ApplicationLog.Instance.AddEntry("Preparing tmp folder failed.");
                return;
            }
            
            DeploymentManager.Instance.DownloadFilesAsync(urls, fileNames, BuildingDesign.Properties.Resources.DownloadingUpdateFiles, OnFileDownloadCompleted);
        }

        private void OnFileDownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Detach handler
            (sender as WebClientEx).DownloadFileCompleted -= OnFileDownloadCompleted;
            (sender as WebClientEx).Dispose();

            // Check for errors
            if (e.Error == null && !e.Cancelled)
            {
                // Scan which instalator should be started
                var installerPaths = Directory.EnumerateFiles(DeploymentManager.Instance.TempDirectory, "*.exe").ToArray();
                // Array.IndexOf compares the strings exactly, so the local update path must have
                // the same form that EnumerateFiles returns for that file.
                var indexInstaller = Array.IndexOf(installerPaths, DeploymentManager.Instance.GetLocalBuildingDesignUpdateFilePath());
                
                _buildingDesignInstalatorPath = installerPaths[indexInstaller];
                
                // Exit application
                Application.Current.Exit += OnApplicationExit;
                // The Exit handler is attached before the close request, so the installer is
                // started from it during shutdown rather than while the application is still
                // running.
                ProcessHelper.CloseCurrentProcess();
            }
            else
            {
                if (e.Error != null)
                {
                    ApplicationLog.Instance.AddException(e.Error);
                }
                // Downloaded files are discarded on both failure paths; a cancel without an error
                // leaves no log entry.
                DeploymentManager.Instance.ClearTempDirectoryAsync();
            } 
        }

        private void OnApplicationExit(object sender, ExitEventArgs e)
        {
            // Starts the setup file found in the temp directory with fixed command-line switches,
            // using the path recorded by OnFileDownloadCompleted.
            Process.Start(new ProcessStartInfo(_buildingDesignInstalatorPath, "/Silent /NoCancel /overrideIfAlreadyInstalled y"));
        }
       
        #endregion

        #region Private data members

        /// <summary>
        /// Set only after a successful download and read by OnApplicationExit; null until then.
        /// </summary>
        private string _buildingDesignInstalatorPath;
        private UpdateData _updateData;
        
        #endregion
    }
}
