/*
 * Starts the desktop application through a single-instance helper, which constructs and runs a new
 * Application. Once running, Init takes a named mutex before the base initialization. The class
 * also supplies its own initialization object, writes diagnostic details to the application log,
 * and restarts the process when the culture changes.
 */
using System;
using System.Windows;
using System.Threading;
using LorsaRa.Common;
using LorsaRa.DesignCenter;
using LorsaRa.UI.WPF;
using BuildingDesign.CAD;
using BuildingDesign.Plugin;

namespace BuildingDesign
{
    public class Application : LorsaRa.DesignCenter.App
    {
        #region Main

        [STAThread]
        public static new void Main(String[] args)
        {
            BuildingApplicationHelper singleInstanceApplicationHelper = new BuildingApplicationHelper();
            try
            {
                // The helper calls RunApplication to construct and run the app. If it cannot start
                // a single instance, the exception is caught and only a resource message is shown.
                singleInstanceApplicationHelper.Run(ApplicationInfo.ActivationArgs);
            }
            catch (Microsoft.VisualBasic.ApplicationServices.CantStartSingleInstanceException)
            {
                MessageBox.Show(BuildingDesign.Properties.Resources.BuildingAlreadyRunning);
            }
        }
        #endregion

        public override void AddApplicationInformationToLog()
        {
            ApplicationLog.Instance.AddEntry("Application information");
            // GetTotalMemory(true) forces a collection before measuring, and dividing by 1048576
            // (1024 × 1024) gives whole megabytes; for example, 52428800 bytes logs as 50 MB.
            ApplicationLog.Instance.AddEntry("Total Memory                   : " + string.Format("{0} MB", GC.GetTotalMemory(true) / 1048576L));
            ApplicationLog.Instance.AddEntry("BuildingDesignVersion          : " + DeploymentManager.Instance.BuildingDesignVersion);
            ApplicationLog.Instance.AddEntry("AvailableBuildingDesignVersion : " + DeploymentManager.Instance.AvailableBuildingDesignVersion);
            // The interop name is read only while the CAD provider reports itself active.
            if (CADProvider.Instance.IsActive)
            {
                ApplicationLog.Instance.AddEntry("Active CAD interopt : " + CADProvider.Instance.ActiveInterop.Name);
            }
            ApplicationLog.Instance.AddEntry("AvailableBuildingDesignVersion : " + DeploymentManager.Instance.AvailableBuildingDesignVersion);

            ApplicationLog.Instance.AddEntry("LoadedPlugins                  :");
            foreach (var plugin in PluginHost.Instance.LoadedPlugins)
                ApplicationLog.Instance.AddEntry(String.Format("{0} - Version : {1}, Enabled : {2}",
                    plugin.Name, plugin.Version, plugin.IsEnabled));

            // Copies the rendering log lines collected by the initialization singleton typed on
            // MainPage and BuildingDesignInitialization.
            foreach (String entry in LorsaRa.UI.WPF.AppInitialization<LorsaRa.DesignCenter.MainPage, BuildingDesignInitialization>.Instance.SharpDXLogData)
                ApplicationLog.Instance.AddEntry(entry);

            ApplicationLog.Instance.AddEntry(String.Empty);
            
        }

        protected override AppInitialization CreateInitializationClass()
        {
            return new BuildingDesignInitialization();
        }

        protected override void OnCultureChanged()
        {
            // The executable path is wrapped in quotes so a path containing spaces passes as one
            // argument.
            Helper.RestartCurrentProcessWithQuestion(ApplicationInfo.Instance.Name, null,
                                                            "\"" + ApplicationInfo.Instance.Path + "\"");
        }

        private static Mutex instanceMutex;

        protected override void Init()
        {
            bool createdNew;
            // The mutex is requested with initial ownership and kept in a static field, so the
            // reference lives as long as the class.
            instanceMutex = new Mutex(true, @"BuildingDesign", out createdNew);
            base.Init();
        }

        private class BuildingApplicationHelper : SingleInstanceApplicationHelper
        {
            protected override Type ApplicationType
            {
                // Reports this Application type to the base helper.
                get { return typeof(Application); }
            }

            protected override void RunApplication()
            {
                new Application().Run();
            }
        }
    }
}
