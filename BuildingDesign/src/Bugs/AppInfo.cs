/*
 * Captures a snapshot of application state for bug reports: the user's name from the user service,
 * the deployed version, the active CAD interop and one info entry per loaded plugin. Every value
 * is read once in the constructor, so a report shows the state when the object was built.
 * WriteToText adds these entries after the base class's entries.
 */
using LorsaRa.Common;
using LorsaRa.Common.Bugs;
using BuildingDesign.CAD;
using BuildingDesign.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;

namespace BuildingDesign.Bugs
{
    public class AppInfo : LorsaRa.Common.Bugs.AppInfo
    {
        public AppInfo()
        {
            // Resolving the user service needs the initialization's service provider; the issue
            // reporter checks that it exists before building this class.
            UserName = AppInitialization<BuildingDesignInitialization>.Instance.ServiceProvider
                .GetService<IUserService>().UserName;

            BuildingDesignVersion = DeploymentManager.Instance.BuildingDesignVersion.ToString();

            // An empty string, not null, stands for a missing or inactive CAD provider.
            if (CADProvider.Instance != null && CADProvider.Instance.IsActive)
                ActiveCADInterop = CADProvider.Instance.ActiveInterop.Name;
            else
                ActiveCADInterop = string.Empty;

            List<PluginInfo> pluginList = new List<PluginInfo>();
            foreach (BuildingDesign.Plugin.IPlugin plugin in AppInitialization<BuildingDesignInitialization>.Instance.PluginHost.LoadedPlugins)
            {
                pluginList.Add(plugin.GetBugReportInfo());
            }

            _plugins = pluginList.ToArray();
        }

        public string UserName { get; private set; }

        public string BuildingDesignVersion { get; private set; }

        public string ActiveCADInterop { get; private set; }

        private PluginInfo[] _plugins;
        public PluginInfo[] Plugins
        {
            get { return _plugins; }
        }

        #region IBugInfo Members
        public override void WriteToText(TextReportBuilder builder)
        {
            base.WriteToText(builder);

            builder.AddEntry("User name", UserName);
            builder.AddEntry("BuildingDesign version", BuildingDesignVersion);
            builder.AddEntry("Active CAD interop", ActiveCADInterop);

            foreach (PluginInfo info in Plugins)
                builder.AddEntry("Plugin", info);
        }

        #endregion
    }
}
