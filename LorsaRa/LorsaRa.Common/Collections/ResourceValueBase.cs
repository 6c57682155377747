using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using LorsaRa.Common.XML;

namespace LorsaRa.Common.Collections
{
	/// <summary>
	/// A value named by a resource key; its text is looked up in the resource sets that the program
	/// registers, in the culture asked for.
	/// </summary>
	public abstract class ResourceValueBase<T> : IMultiCulture<T>, ISerializable
	{
		static readonly List<ResourceManager> _resourceSets = new List<ResourceManager>();
		static readonly Dictionary<string, ResourceManager> _namedResourceSets = new Dictionary<string, ResourceManager>();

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
		/// The value in the invariant culture.
		/// </summary>
		public T Invariant => this[CultureInfo.InvariantCulture, Name];

		/// <summary>
		/// Not known for resources.
		/// </summary>
		public CultureInfo[] Cultures => null;

		public T this[CultureInfo culture] => this[culture, Name];

		public bool Contains(CultureInfo culture) => this[culture, Name] != null;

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

		/// <summary>
		/// Adds the set under <paramref name="name"/>; a set added before under the same name is
		/// replaced by it.
		/// </summary>
		public static void AddResourceSet(string name, ResourceManager resourceManager)
		{
			lock (_resourceSets)
			{
				if (_namedResourceSets.TryGetValue(name, out var old))
				{
					_resourceSets.Remove(old);
				}
				_namedResourceSets[name] = resourceManager;
				if (!_resourceSets.Contains(resourceManager))
				{
					_resourceSets.Add(resourceManager);
				}
			}
		}

		public object Clone() => MemberwiseClone();

		public override bool Equals(object obj) => obj is ResourceValueBase<T> other && other.GetType() == GetType() && other.Name == Name;

		public override int GetHashCode() => Name?.GetHashCode() ?? 0;

		public override string ToString() => Current?.ToString() ?? Name;

		public static string operator +(ResourceValueBase<T> value, string text) => value?.ToString() + text;

		public void Serialize(ISerializationData data)
		{
			data.Add(Name, nameof(Name));
		}

		/// <summary>
		/// Builds resource values from their saved name.
		/// </summary>
		public abstract class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data) => DoCreateObject(data.GetPropertyValue<string>(nameof(Name)));

			public void FillProperties(IDeserializationData data, object item)
			{
			}

			protected abstract ResourceValueBase<T> DoCreateObject(string name);
		}
	}
}
