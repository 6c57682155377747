using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// The icons of the application by name (of a command, a node semantic, a window): the image
	/// sources of resource dictionaries, each under its key, and other names for them.
	/// </summary>
	public class IconProvider
	{
		private readonly Dictionary<string, List<KeyValuePair<int, ImageSource>>> _icons = new Dictionary<string, List<KeyValuePair<int, ImageSource>>>(StringComparer.Ordinal);

		private readonly Dictionary<string, string> _aliases = new Dictionary<string, string>(StringComparer.Ordinal);

		public static IconProvider Instance { get; } = new IconProvider();

		/// <summary>
		/// Takes the image sources of <paramref name="resources"/> (and of its merged dictionaries)
		/// under their string keys, for the pixel size <paramref name="size"/>; -1 reads the size
		/// from a key "Name_Size", else the icon serves every size.
		/// </summary>
		public void InitResourceIcons(ResourceDictionary resources, int size)
		{
			if (resources == null)
				return;
			foreach (DictionaryEntry entry in resources)
			{
				if (entry.Key is string key && entry.Value is ImageSource image)
				{
					string name = key;
					int iconSize = size;
					int separator = key.LastIndexOf('_');
					if (size == -1 && separator > 0 && int.TryParse(key.Substring(separator + 1), out int keySize))
					{
						name = key.Substring(0, separator);
						iconSize = keySize;
					}
					Add(name, iconSize, image);
				}
			}
			foreach (ResourceDictionary merged in resources.MergedDictionaries)
				InitResourceIcons(merged, size);
		}

		/// <summary>
		/// Lets the icon <paramref name="iconName"/> be found also under <paramref name="aliases"/>.
		/// </summary>
		public void AddAliases(string iconName, params string[] aliases)
		{
			foreach (string alias in aliases)
				_aliases[alias] = iconName;
		}

		/// <summary>
		/// The icon of the name nearest to <paramref name="size"/> pixels (the smallest larger one, else
		/// the largest); <paramref name="defaultIcon"/> when there is none.
		/// </summary>
		public ImageSource GetIcon(string name, int size, ImageSource defaultIcon = null)
		{
			if (string.IsNullOrEmpty(name))
				return defaultIcon;
			if (!_icons.TryGetValue(name, out List<KeyValuePair<int, ImageSource>> icons) && _aliases.TryGetValue(name, out string iconName))
				_icons.TryGetValue(iconName, out icons);
			if (icons == null || icons.Count == 0)
				return defaultIcon;
			KeyValuePair<int, ImageSource> any = icons.FirstOrDefault(i => i.Key == -1);
			KeyValuePair<int, ImageSource> larger = icons.Where(i => i.Key >= size).OrderBy(i => i.Key).FirstOrDefault();
			if (larger.Value != null)
				return larger.Value;
			return any.Value ?? icons.OrderByDescending(i => i.Key).First().Value;
		}

		private void Add(string name, int size, ImageSource image)
		{
			if (!_icons.TryGetValue(name, out List<KeyValuePair<int, ImageSource>> icons))
			{
				icons = new List<KeyValuePair<int, ImageSource>>();
				_icons.Add(name, icons);
			}
			icons.RemoveAll(i => i.Key == size);
			icons.Add(new KeyValuePair<int, ImageSource>(size, image));
		}
	}
}
