using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LorsaRa.Common.XML;

namespace LorsaRa.Common.Collections
{
	/// <summary>
	/// A value given in several cultures.
	/// </summary>
	public interface IMultiCulture<T> : ICloneable
	{
		/// <summary>
		/// The value in the current UI culture or its nearest parent culture; the default of T when
		/// none is given.
		/// </summary>
		T Current { get; }

		/// <summary>
		/// The value of the invariant culture.
		/// </summary>
		T Invariant { get; }

		/// <summary>
		/// The cultures of the values; null when they are not known.
		/// </summary>
		CultureInfo[] Cultures { get; }

		/// <summary>
		/// The value in <paramref name="culture"/> or its nearest parent culture.
		/// </summary>
		T this[CultureInfo culture] { get; }

		/// <summary>
		/// The value in <paramref name="culture"/> or its nearest parent culture; <paramref name="defaultValue"/>
		/// when there is none.
		/// </summary>
		T this[CultureInfo culture, T defaultValue]
		{
			get
			{
				T value = this[culture];
				return value == null ? defaultValue : value;
			}
		}

		bool Contains(CultureInfo culture);
	}

	/// <summary>
	/// A value given in several cultures.
	/// </summary>
	public class MultiCulture<T> : IMultiCulture<T>, ISerializable, IEquatable<MultiCulture<T>>
	{
		readonly Dictionary<CultureInfo, T> _values = new Dictionary<CultureInfo, T>();

		public MultiCulture()
		{
		}

		/// <summary>
		/// A value with only the invariant culture.
		/// </summary>
		public MultiCulture(T invariant)
		{
			_values[CultureInfo.InvariantCulture] = invariant;
		}

		/// <summary>
		/// Values given as pairs of a culture and its value.
		/// </summary>
		public MultiCulture(params object[] cultureValuePairs)
		{
			ValidationHelper.ValidateNonNullArgument(cultureValuePairs, nameof(cultureValuePairs));
			if (cultureValuePairs.Length % 2 != 0)
			{
				throw new ArgumentException("Cultures and values must come in pairs.", nameof(cultureValuePairs));
			}
			for (int i = 0; i < cultureValuePairs.Length; i += 2)
			{
				var culture = cultureValuePairs[i] as CultureInfo ?? CultureInfo.GetCultureInfo(cultureValuePairs[i]?.ToString() ?? string.Empty);
				_values[culture] = (T)cultureValuePairs[i + 1];
			}
		}

		public MultiCulture(IDictionary<CultureInfo, T> values)
		{
			foreach (var pair in values)
			{
				_values[pair.Key] = pair.Value;
			}
		}

		public T Current => this[CultureInfo.CurrentUICulture];

		public T Invariant
		{
			get => _values.TryGetValue(CultureInfo.InvariantCulture, out T value) ? value : default;
			set => _values[CultureInfo.InvariantCulture] = value;
		}

		public CultureInfo[] Cultures => _values.Keys.ToArray();

		public T this[CultureInfo culture]
		{
			get
			{
				for (var c = culture ?? CultureInfo.InvariantCulture; ; c = c.Parent)
				{
					if (_values.TryGetValue(c, out T value))
					{
						return value;
					}
					if (c.Equals(CultureInfo.InvariantCulture))
					{
						return default;
					}
				}
			}
			set => _values[culture ?? CultureInfo.InvariantCulture] = value;
		}

		public bool Contains(CultureInfo culture) => culture != null && _values.ContainsKey(culture);

		/// <summary>
		/// The value with only the invariant culture when this one has only that culture; this
		/// value otherwise.
		/// </summary>
		public IMultiCulture<T> ToInvariantIfInvariant()
		{
			return _values.Count == 1 && _values.ContainsKey(CultureInfo.InvariantCulture) ? new InvariantValue<T>(Invariant) : this;
		}

		public object Clone() => new MultiCulture<T>(_values);

		public bool Equals(MultiCulture<T> other)
		{
			return other != null && other._values.Count == _values.Count
				&& _values.All(p => other._values.TryGetValue(p.Key, out T value) && EqualityComparer<T>.Default.Equals(p.Value, value));
		}

		public override bool Equals(object obj) => Equals(obj as MultiCulture<T>);

		public override int GetHashCode() => _values.Count;

		public override string ToString() => this.CurrentOrDefault()?.ToString() ?? string.Empty;

		public void Serialize(ISerializationData data)
		{
			foreach (var pair in _values)
			{
				data.Add(pair.Value, pair.Key.Name);
			}
		}

		/// <summary>
		/// Builds <see cref="MultiCulture{T}"/> values.
		/// </summary>
		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				var result = new MultiCulture<T>();
				foreach (string name in ((DeserializationData)data).PropertyNames)
				{
					result._values[CultureInfo.GetCultureInfo(name)] = data.GetPropertyValue<T>(name);
				}
				return result;
			}

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}

		/// <summary>
		/// Builds <see cref="MultiCulture{T}"/> values from the documents of former versions, which
		/// hold the same culture values.
		/// </summary>
		public class OldBDActivator : Activator
		{
		}
	}

	/// <summary>
	/// A value that is the same in all cultures.
	/// </summary>
	public class InvariantValue<T> : IMultiCulture<T>, ISerializable
	{
		public InvariantValue(T value)
		{
			Invariant = value;
		}

		public T Current => Invariant;

		public T Invariant { get; }

		public CultureInfo[] Cultures => new[] { CultureInfo.InvariantCulture };

		public T this[CultureInfo culture] => Invariant;

		public bool Contains(CultureInfo culture) => CultureInfo.InvariantCulture.Equals(culture);

		public object Clone() => new InvariantValue<T>(Invariant);

		public override bool Equals(object obj) => obj is InvariantValue<T> other && EqualityComparer<T>.Default.Equals(Invariant, other.Invariant);

		public override int GetHashCode() => Invariant?.GetHashCode() ?? 0;

		public override string ToString() => Invariant?.ToString() ?? string.Empty;

		public void Serialize(ISerializationData data)
		{
			data.Add(Invariant, nameof(Invariant));
		}

		/// <summary>
		/// Builds <see cref="InvariantValue{T}"/> values.
		/// </summary>
		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data) => new InvariantValue<T>(data.GetPropertyValue<T>(nameof(Invariant)));

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}

	/// <summary>
	/// A context, such as a port of a product, with its display name.
	/// </summary>
	public class MultiCultureContext<T>
	{
		public MultiCultureContext(T id, IMultiCulture<string> name)
		{
			Id = id;
			Name = name;
		}

		public T Id { get; }

		public IMultiCulture<string> Name { get; }

		public override string ToString() => Id?.ToString() ?? string.Empty;
	}
}
