using System;
using System.Collections.Generic;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;

namespace LorsaRa.Common.Qualities
{
	/// <summary>
	/// A unit of measure. Each quality made is known by its context and shortcut, so that a quality
	/// read from a file or from the settings is the same object as the one the program made.
	/// </summary>
	public class Quality<T> : IQuality<T>, ISerializable, IEquatable<Quality<T>>
	{
		static readonly Dictionary<string, Quality<T>> _known = new Dictionary<string, Quality<T>>();

		readonly Func<T, T> _toCoherent;
		readonly Func<T, T> _fromCoherent;

		/// <summary>
		/// Creates a quality of the quantity <paramref name="context"/>.
		/// </summary>
		/// <param name="context">The quantity.</param>
		/// <param name="shortcut">The symbol of the unit.</param>
		/// <param name="toCoherent">Converts a value of this unit to the coherent SI unit.</param>
		/// <param name="fromCoherent">Converts a value of the coherent SI unit to this unit.</param>
		public Quality(MultiCultureContext<string> context, string shortcut, Func<T, T> toCoherent, Func<T, T> fromCoherent)
		{
			ValidationHelper.ValidateNonNullArgument(context, nameof(context));
			ValidationHelper.ValidateNonNullArgument(shortcut, nameof(shortcut));
			ValidationHelper.ValidateNonNullArgument(toCoherent, nameof(toCoherent));
			ValidationHelper.ValidateNonNullArgument(fromCoherent, nameof(fromCoherent));

			Context = context;
			Shortcut = shortcut;
			_toCoherent = toCoherent;
			_fromCoherent = fromCoherent;

			lock (_known)
			{
				_known.TryAdd(Key(context.Id, shortcut), this);
			}
		}

		public MultiCultureContext<string> Context { get; }

		public string Shortcut { get; }

		public T ToCoherent(T value) => _toCoherent(value);

		public T FromCoherent(T value) => _fromCoherent(value);

		/// <summary>
		/// The quality made with the context <paramref name="contextId"/> and the shortcut
		/// <paramref name="shortcut"/>, null when there is none.
		/// </summary>
		public static Quality<T> Find(string contextId, string shortcut)
		{
			Helper.InitKnownQualities();
			lock (_known)
			{
				return _known.TryGetValue(Key(contextId, shortcut), out Quality<T> quality) ? quality : null;
			}
		}

		static string Key(string contextId, string shortcut) => contextId + "|" + shortcut;

		public bool Equals(Quality<T> other)
		{
			return other is not null && Context.Id == other.Context.Id && Shortcut == other.Shortcut;
		}

		public override bool Equals(object obj) => Equals(obj as Quality<T>);

		public override int GetHashCode() => HashCode.Combine(Context.Id, Shortcut);

		public override string ToString() => Shortcut;

		public void Serialize(ISerializationData data)
		{
			data.Add(Context.Id, nameof(Context));
			data.Add(Shortcut, nameof(Shortcut));
		}

		/// <summary>
		/// Reads a quality back as the known quality of the same context and shortcut.
		/// </summary>
		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				string contextId = data.GetPropertyValue<string>(nameof(Context));
				string shortcut = data.GetPropertyValue<string>(nameof(Shortcut));
				return Find(contextId, shortcut) ?? throw new Reader.DeserializationException($"The quality '{shortcut}' of '{contextId}' is not known.");
			}

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}
}
