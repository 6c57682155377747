using System;
using System.Collections.Generic;

namespace LorsaRa.Common.PropertyDefinitions
{
	/// <summary>
	/// A provider valid for given items that tells their available properties.
	/// </summary>
	public abstract class AvailablePropertiesProvider : PropertyProvider
	{
	}

	/// <summary>
	/// Orders properties by the rank given to their own names in <see cref="PropertyMap"/> (0 for
	/// the others; a sub property ranks as its innermost child), then by their display names.
	/// </summary>
	public class PropertiesNameComparer : IComparer<IProperty>
	{
		/// <summary>
		/// The comparer of the property tables of the application: the one of
		/// <see cref="PropertiesGroupNameComparer.Instance"/>, so that both share one map.
		/// </summary>
		public static PropertiesNameComparer Instance { get; } = PropertiesGroupNameComparer.Instance;

		/// <summary>
		/// The ranks of properties by name; lower ranks come first.
		/// </summary>
		public Dictionary<string, int> PropertyMap { get; } = new Dictionary<string, int>();

		public virtual int Compare(IProperty x, IProperty y)
		{
			if (ReferenceEquals(x, y))
			{
				return 0;
			}
			if (x == null || y == null)
			{
				return x == null ? -1 : 1;
			}
			int result = Rank(PropertyMap, x.OwnName()).CompareTo(Rank(PropertyMap, y.OwnName()));
			return result != 0 ? result : string.Compare(x.NameWithMetadata(), y.NameWithMetadata(), StringComparison.CurrentCulture);
		}

		protected static int Rank(Dictionary<string, int> map, string key)
		{
			return key != null && map.TryGetValue(key, out int rank) ? rank : 0;
		}
	}

	/// <summary>
	/// Orders properties by the rank of their group in <see cref="GroupOrderMap"/> (0 for the
	/// others), then by their group texts, then as <see cref="PropertiesNameComparer"/>.
	/// </summary>
	public class PropertiesGroupNameComparer : PropertiesNameComparer
	{
		public static PropertiesGroupNameComparer Instance { get; } = new PropertiesGroupNameComparer();

		/// <summary>
		/// The ranks of groups by their texts; lower ranks come first.
		/// </summary>
		public Dictionary<string, int> GroupOrderMap { get; } = new Dictionary<string, int>();

		public override int Compare(IProperty x, IProperty y)
		{
			if (x != null && y != null)
			{
				string xGroup = x.GetGroupText() ?? string.Empty;
				string yGroup = y.GetGroupText() ?? string.Empty;
				int result = Rank(GroupOrderMap, xGroup).CompareTo(Rank(GroupOrderMap, yGroup));
				if (result == 0)
				{
					result = string.Compare(xGroup, yGroup, StringComparison.CurrentCulture);
				}
				if (result != 0)
				{
					return result;
				}
			}
			return base.Compare(x, y);
		}
	}
}
