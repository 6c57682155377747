using System;

namespace LorsaRa.Common
{
	/// <summary>
	/// A kind of metadata: its values are set in the <see cref="MetadataCollection"/> of a property,
	/// for all owners or an owner type, for all contexts or a context.
	/// </summary>
	public interface IMetadataKey<TContext, TValue>
	{
		string Name { get; }

		/// <summary>
		/// The key under which the values are held in a <see cref="MetadataCollection"/>.
		/// </summary>
		object Key { get; }

		TValue DefaultValue { get; }

		/// <summary>
		/// The value for all owners and contexts.
		/// </summary>
		TValue this[MetadataCollection metadata] { get; set; }

		void SetValue(MetadataCollection metadata, TValue value, Type ownerType = null, TContext context = default);

		/// <summary>
		/// The value for <paramref name="owner"/> (an object or its type) in <paramref name="context"/>,
		/// the default value when none is set.
		/// </summary>
		TValue GetValue(MetadataCollection metadata, object owner = null, TContext context = default);

		bool TryGetValue(MetadataCollection metadata, object owner, TContext context, out TValue value);

		void ClearValue(MetadataCollection metadata, Type ownerType = null, TContext context = default);
	}

	/// <summary>
	/// A metadata key with a name and a default value.
	/// </summary>
	public class MetadataKey<TContext, TValue> : IMetadataKey<TContext, TValue>
	{
		public MetadataKey(string name, TValue defaultValue)
		{
			Name = name;
			DefaultValue = defaultValue;
		}

		public string Name { get; }

		public object Key => this;

		public TValue DefaultValue { get; }

		public TValue this[MetadataCollection metadata]
		{
			get => GetValue(metadata);
			set => SetValue(metadata, value);
		}

		public void SetValue(MetadataCollection metadata, TValue value, Type ownerType = null, TContext context = default)
		{
			ValidationHelper.ValidateNonNullArgument(metadata, nameof(metadata));
			metadata.SetEntry(this, value, ownerType, context);
		}

		public TValue GetValue(MetadataCollection metadata, object owner = null, TContext context = default)
		{
			return TryGetValue(metadata, owner, context, out TValue value) ? value : DefaultValue;
		}

		public bool TryGetValue(MetadataCollection metadata, object owner, TContext context, out TValue value)
		{
			if (metadata != null && metadata.TryGetEntry(this, owner, context, out object stored) && stored is TValue typed)
			{
				value = typed;
				return true;
			}
			value = DefaultValue;
			return false;
		}

		public void ClearValue(MetadataCollection metadata, Type ownerType = null, TContext context = default)
		{
			metadata?.ClearEntry(this, ownerType, context);
		}

		public override string ToString() => Name;
	}

	/// <summary>
	/// A metadata key whose contexts are named by strings.
	/// </summary>
	public class StringMetadataKey<TValue> : MetadataKey<string, TValue>
	{
		public StringMetadataKey(string name, TValue defaultValue = default)
			: base(name, defaultValue)
		{
		}
	}
}
