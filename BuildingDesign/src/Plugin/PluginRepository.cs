using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using LorsaRa.Common;

namespace BuildingDesign.Plugin
{
	/// <summary>
	/// The plugins that ship beside the program: the assemblies BuildingDesign.*.dll of the
	/// program's folder, with an instance of each plugin type they hold.
	/// </summary>
	public class PluginRepository
	{
		private readonly List<IPlugin> _plugins = new List<IPlugin>();

		private readonly string _folder;

		public PluginRepository()
			: this(AppContext.BaseDirectory)
		{
		}

		public PluginRepository(string folder)
		{
			_folder = folder;
		}

		public IList<IPlugin> Plugins => _plugins;

		/// <summary>
		/// Finds the plugin types in the assemblies of the folder and makes one plugin of each; an
		/// assembly or a plugin that fails is logged and left out.
		/// </summary>
		public void LoadPlugins()
		{
			if (string.IsNullOrEmpty(_folder) || !Directory.Exists(_folder))
				return;

			string host = typeof(PluginBase).Assembly.GetName().Name;
			foreach (string path in Directory.EnumerateFiles(_folder, "BuildingDesign.*.dll").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
			{
				Type[] types;
				try
				{
					AssemblyName name = AssemblyName.GetAssemblyName(path);
					if (name.Name == host)
						continue;
					Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name)
						?? AssemblyLoadContext.Default.LoadFromAssemblyName(name);
					types = assembly.GetTypes();
				}
				catch (Exception exception)
				{
					ApplicationLog.Instance.AddException(exception);
					continue;
				}

				foreach (Type type in types.Where(t => t.IsClass && !t.IsAbstract && typeof(IPlugin).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
				{
					if (_plugins.Any(p => p.GetType() == type))
						continue;
					try
					{
						_plugins.Add((IPlugin)Activator.CreateInstance(type));
					}
					catch (Exception exception)
					{
						ApplicationLog.Instance.AddException(exception);
					}
				}
			}
		}
	}
}
