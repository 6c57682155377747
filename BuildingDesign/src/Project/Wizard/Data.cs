/*
 * Supplies the data for the new-project wizard. The constructor picks plugins from the enabled
 * ones that have methods, narrows them to those saved from the last run, and builds an initialized
 * project with the saved country code and the default memo. Clear saves the project's active
 * plugins and country code under "ProjectWizard" for the next run and then drops the project.
 * CanFinish checks that the project has a name and at least one active plugin with methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.UserSettings;
using LorsaRa.UI.WPF.Wizard;
using BuildingDesign.PropertyProviders;
using BuildingDesign.Plugin;

namespace BuildingDesign.Project.Wizard
{
	public class Data : SimpleOnePageWizardDataBase
    {
		private Project _project;
		private ProjectPropertyProvider _propertyProvider;

		public Data()
			: base(null)
		{
			IEnumerable<IPlugin> plugins = AppInitialization<BuildingDesignInitialization>.Instance.PluginHost.EnabledPluginsWithMethods;
			var lastSettings = AppInitialization<BuildingDesignInitialization>.Instance.TryGetUserSettings("ProjectWizard");
			string countryCode = null;
			if (lastSettings != null)
			{
				var lastProjectPlugins = lastSettings.GetSettings<ValueUserSettings<string[]>>("LastProjectActivePlugins")?.Value;
				if (lastProjectPlugins != null && lastProjectPlugins.Length > 0)
				{
					plugins = plugins.Where(p => lastProjectPlugins.Contains(p.Id)).ToArray();
					// If none of the remembered plugins is still enabled, the full enabled list is
					// used instead.
					if (plugins.IsNullOrEmpty())
					{
						plugins = AppInitialization<BuildingDesignInitialization>.Instance.PluginHost.EnabledPluginsWithMethods;
					}
				}
				countryCode = lastSettings.GetSettings<ValueUserSettings<string>>("ProjectCountryCode")?.Value;
			}
			if (!plugins.IsNullOrEmpty())
			{
				// Keeps the first plugin and any later plugin in the same group. For example,
				// A(g1), B(g2), C(g1) becomes A, C.
				var pluginsWithTheSameGroup = new List<IPlugin> { plugins.FirstOrDefault() };
				foreach (var plugin in plugins.Skip(1).Where(p => p.Group == pluginsWithTheSameGroup[0].Group))
				{
					pluginsWithTheSameGroup.Add(plugin);
				}
				plugins = pluginsWithTheSameGroup;
			}
			_project = Project.CreateInitialized(plugins, countryCode);
			_project.Memo = ApplicationSettings.Instance.GetValue<IMultiCulture<string>>(Helper.DefaultProjectMemoProperty);

			_propertyProvider = new ProjectPropertyProvider();
        }

		public Project Project
		{
			get { return _project; }
		}

		public IPropertyProvider PropertyProvider
		{
			get { return _propertyProvider; }
		}

		public override void Clear()
		{
			// These settings are read back by the constructor on the next run. They are built from
			// _project, so this must happen before the field is cleared.
			var activePluginsSettings = new ValueUserSettings<string[]>("LastProjectActivePlugins",
				Helper.ActivePlugins(_project).Select(p => p.Id).ToArray());
			var countryCodeSettings = new ValueUserSettings<string>("ProjectCountryCode", _project.Address.CountryCode);
			AppInitialization<BuildingDesignInitialization>.Instance.UserSettings["ProjectWizard"] =
				new IUserSettings[] { activePluginsSettings, countryCodeSettings };

			_project = null;
			base.Clear();
		}

		public override bool CanFinish()
		{
			if (_project == null)
			{
				return false;
			}
			if (string.IsNullOrEmpty(_project.Name.CurrentOrDefault()))
			{
				return false;
			}
			var plugins = Helper.ActivePlugins(_project);
			// The wizard can finish only if at least one active plugin has a non-empty Methods
			// array. A null result from ActivePlugins also blocks finishing.
			if (plugins == null || !plugins.Any(p => p.Methods.Length > 0))
			{
				return false;
			}
			return base.CanFinish();
		}
    }
}
