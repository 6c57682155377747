/*
 * Pairs a string id and a multi-culture name with a plugin, which must not be null.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;

namespace BuildingDesign
{
	public class Method : IId<string>
	{
		private string _id;

		private IMultiCulture<string> _name;

		private BuildingDesign.Plugin.IPlugin _plugin;

		public Method(BuildingDesign.Plugin.IPlugin plugin, string id, IMultiCulture<string> name)
		{
			ValidationHelper.ValidateNonNullArgument(plugin, "plugin");
			_plugin = plugin;
			_id = id;
			_name = name;
		}

		public string Id => _id;

		public IMultiCulture<string> Name => _name;

		public BuildingDesign.Plugin.IPlugin Plugin => _plugin;

		/// <summary>
		/// Equality compares only Id, ordinally, and ignores name and plugin; a null other gives
		/// false.
		/// </summary>
		public bool Equals(IId<string> other)
		{
			if (!TypeHelper.IsNull(other))
			{
				return string.Equals(other.Id, Id);
			}
			return false;
		}
	}
}
