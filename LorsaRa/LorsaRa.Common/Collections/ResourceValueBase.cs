using System.Collections.Generic;
using System.Globalization;
using System.Resources;

namespace LorsaRa.Common.Collections
{
	/// <summary>
	/// A value named by a resource key; its text is looked up in the resource sets that the program
	/// registers, in the culture asked for.
	/// </summary>
	public abstract class ResourceValueBase<T>
	{
		static readonly List<ResourceManager> _resourceSets = new List<ResourceManager>();

		protected ResourceValueBase(string name)
		{
			Name = name;
		}

		public string Name { get; }

		/// <summary>
		/// The value in the current UI culture.
		/// </summary>
		public T Current => this[CultureInfo.CurrentUICulture, Name];

		/// <summary>
		/// The manager asked first; the registered sets follow.
		/// </summary>
		protected virtual ResourceManager ResourceManager => null;

		/// <summary>
		/// The value of <paramref name="key"/> in <paramref name="culture"/>, the default of T when no
		/// registered set holds it.
		/// </summary>
		public T this[CultureInfo culture, string key]
		{
			get
			{
				var own = ResourceManager;
				if (own != null && own.GetObject(key, culture) is T ownValue)
				{
					return ownValue;
				}

				lock (_resourceSets)
				{
					foreach (var resourceSet in _resourceSets)
					{
						if (resourceSet.GetObject(key, culture) is T value)
						{
							return value;
						}
					}
				}

				return default;
			}
		}

		public static void AddResourceSet(ResourceManager resourceManager)
		{
			lock (_resourceSets)
			{
				if (!_resourceSets.Contains(resourceManager))
				{
					_resourceSets.Add(resourceManager);
				}
			}
		}

		public override string ToString() => Current?.ToString() ?? Name;
	}
}
