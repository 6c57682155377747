using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorsaRa.Common;
using LorsaRa.Common.Documents;
using LorsaRa.Common.Events;
using BuildingDesign.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingDesign.Plugin
{
	/// <summary>
	/// Loads the plugins of the repository that may be used (free or registered), keeps the loaded
	/// ones and has their registrations checked.
	/// </summary>
	public class PluginHost : NotifyPropertyChange
	{
		private readonly List<IPlugin> _loadedPlugins = new List<IPlugin>();

		private PluginRepository _repository;

		/// <summary>
		/// The plugins loaded, in the order of loading.
		/// </summary>
		public IList<IPlugin> LoadedPlugins => new ReadOnlyCollection<IPlugin>(_loadedPlugins);

		/// <summary>
		/// The plugins of the repository, loaded or not (those to purchase among them).
		/// </summary>
		public IList<IPlugin> Plugins => _repository?.Plugins ?? LoadedPlugins;

		/// <summary>
		/// The loaded plugins that may be used now.
		/// </summary>
		public IEnumerable<IPlugin> EnabledPlugins => _loadedPlugins.Where(p => p.IsEnabled).ToArray();

		/// <summary>
		/// The enabled plugins that bring computation methods.
		/// </summary>
		public IEnumerable<IPlugin> EnabledPluginsWithMethods => EnabledPlugins.Where(p => p.Methods != null && p.Methods.Length > 0).ToArray();

		public bool HasEnabledPluginsWithMethods => EnabledPluginsWithMethods.Any();

		/// <summary>
		/// The document types the enabled plugins import, with their readers.
		/// </summary>
		public IEnumerable<KeyValuePair<DocumentType, Func<Stream, IDocument>>> ImportDocumentTypes => EnabledPlugins.SelectMany(p => p.ImportDocumentTypes);

		/// <summary>
		/// Loads the plugins of the repository that may be used, each after the plugins it needs.
		/// </summary>
		public void LoadPlugins(PluginRepository repository)
		{
			ValidationHelper.ValidateNonNullArgument(repository, nameof(repository));
			_repository = repository;
			if (repository.Plugins.Count == 0)
				repository.LoadPlugins();

			foreach (IPlugin plugin in OrderByPrerequisities(repository.Plugins))
			{
				if (plugin.IsEnabled)
					LoadPlugin(plugin);
			}
			UpdatePluginsLists();
		}

		/// <summary>
		/// Initializes and loads the plugin, once, then the plugins of the repository that it made
		/// enabled.
		/// </summary>
		public void LoadPlugin(IPlugin plugin)
		{
			if (plugin == null || _loadedPlugins.Contains(plugin))
				return;
			try
			{
				plugin.Initialize();
				_loadedPlugins.Add(plugin);
				plugin.OnLoaded(this);
				ApplicationLog.Instance.AddEntry("Plugin loaded: " + plugin.Id + " " + plugin.Version);
			}
			catch (Exception exception)
			{
				_loadedPlugins.Remove(plugin);
				ApplicationLog.Instance.AddException(exception);
			}
			// The plugins of the repository that need this one may be used now (the others, such as
			// one that failed to load, are not tried again).
			if (_repository != null && _loadedPlugins.Contains(plugin))
			{
				foreach (IPlugin next in OrderByPrerequisities(_repository.Plugins))
				{
					if (!_loadedPlugins.Contains(next) && next.Prerequisities?.Contains(plugin.Id) == true && next.IsEnabled)
						LoadPlugin(next);
				}
			}
			UpdatePluginsLists();
		}

		/// <summary>
		/// Tells the views that the plugins, their states or registrations changed.
		/// </summary>
		public void UpdatePluginsLists()
		{
			OnPropertyChanged(nameof(Plugins));
			OnPropertyChanged(nameof(LoadedPlugins));
			OnPropertyChanged(nameof(EnabledPlugins));
			OnPropertyChanged(nameof(EnabledPluginsWithMethods));
			OnPropertyChanged(nameof(HasEnabledPluginsWithMethods));
		}

		/// <summary>
		/// Has the registrations of all the plugins of the repository checked; the registered ones
		/// are loaded by the registration service.
		/// </summary>
		public async Task CheckPluginRegistrations()
		{
			IPlugin[] plugins = Plugins.ToArray();
			IPluginRegistrationService service = AppInitialization<BuildingDesignInitialization>.Instance?.ServiceProvider?.GetService<IPluginRegistrationService>();
			if (service == null || plugins.Length == 0)
				return;
			try
			{
				await service.RegisterPlugins(plugins);
			}
			catch (Exception exception)
			{
				ApplicationLog.Instance.AddException(exception);
			}
		}

		private static IEnumerable<IPlugin> OrderByPrerequisities(IEnumerable<IPlugin> plugins)
		{
			var ordered = new List<IPlugin>();
			var rest = plugins.ToList();
			while (rest.Count > 0)
			{
				// A plugin comes after the plugins of the repository it needs; needs that are not in
				// the repository or that cycle do not hold it back.
				IPlugin next = rest.FirstOrDefault(p => p.Prerequisities == null || p.Prerequisities.All(id => ordered.Any(o => o.Id == id) || !rest.Any(r => r.Id == id))) ?? rest[0];
				ordered.Add(next);
				rest.Remove(next);
			}
			return ordered;
		}
	}
}
