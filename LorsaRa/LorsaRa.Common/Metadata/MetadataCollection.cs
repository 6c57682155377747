using System;
using System.Collections.Generic;
using System.Linq;

namespace LorsaRa.Common
{
	/// <summary>
	/// The metadata of a property: values by key, each given for all owners and contexts or for
	/// an owner type and a context. A collection made from a parent answers from the parent what
	/// it does not hold itself.
	/// </summary>
	public class MetadataCollection
	{
		sealed class Entry
		{
			public Type OwnerType;
			public object Context;
			public object Value;
		}

		readonly Dictionary<object, List<Entry>> _entries = new Dictionary<object, List<Entry>>(ReferenceEqualityComparer.Instance);

		public MetadataCollection()
		{
		}

		public MetadataCollection(MetadataCollection parent)
		{
			Parent = parent;
		}

		/// <summary>
		/// The collection asked for the keys this one does not hold.
		/// </summary>
		public MetadataCollection Parent { get; }

		/// <summary>
		/// Sets the value of <paramref name="key"/> for owners of <paramref name="ownerType"/> (all
		/// owners when null) in <paramref name="context"/> (all contexts when null).
		/// </summary>
		internal void SetEntry(object key, object value, Type ownerType, object context)
		{
			lock (_entries)
			{
				if (!_entries.TryGetValue(key, out List<Entry> entries))
				{
					entries = new List<Entry>();
					_entries.Add(key, entries);
				}
				var entry = entries.FirstOrDefault(e => e.OwnerType == ownerType && Equals(e.Context, context));
				if (entry == null)
				{
					entries.Add(new Entry { OwnerType = ownerType, Context = context, Value = value });
				}
				else
				{
					entry.Value = value;
				}
			}
		}

		/// <summary>
		/// Removes the value of <paramref name="key"/> set for <paramref name="ownerType"/> and
		/// <paramref name="context"/>.
		/// </summary>
		internal bool ClearEntry(object key, Type ownerType, object context)
		{
			lock (_entries)
			{
				return _entries.TryGetValue(key, out List<Entry> entries)
					&& entries.RemoveAll(e => e.OwnerType == ownerType && Equals(e.Context, context)) > 0;
			}
		}

		/// <summary>
		/// The value of <paramref name="key"/> for <paramref name="owner"/> in
		/// <paramref name="context"/>: a value set for the owner's type and the context first, then
		/// for the owner's type, then for the context, then for all. Among owner types the nearest
		/// base of the owner's type counts.
		/// </summary>
		internal bool TryGetEntry(object key, object owner, object context, out object value)
		{
			lock (_entries)
			{
				if (_entries.TryGetValue(key, out List<Entry> entries) && entries.Count > 0)
				{
					Type ownerType = owner as Type ?? owner?.GetType();
					Entry best = null;
					int bestRank = int.MaxValue;
					foreach (var entry in entries)
					{
						int contextRank;
						if (entry.Context == null)
						{
							contextRank = 1;
						}
						else if (context != null && Equals(entry.Context, context))
						{
							contextRank = 0;
						}
						else
						{
							continue;
						}
						int ownerRank;
						if (entry.OwnerType == null)
						{
							ownerRank = 1 << 16;
						}
						else if (ownerType != null && entry.OwnerType.IsAssignableFrom(ownerType))
						{
							ownerRank = Distance(ownerType, entry.OwnerType);
						}
						else
						{
							continue;
						}
						int rank = ownerRank * 2 + contextRank;
						if (rank < bestRank)
						{
							bestRank = rank;
							best = entry;
						}
					}
					if (best != null)
					{
						value = best.Value;
						return true;
					}
				}
			}
			if (Parent != null)
			{
				return Parent.TryGetEntry(key, owner, context, out value);
			}
			value = null;
			return false;
		}

		/// <summary>
		/// True when a value of <paramref name="key"/> is set here or in the parent.
		/// </summary>
		public bool Contains(object key)
		{
			lock (_entries)
			{
				if (_entries.TryGetValue(key, out List<Entry> entries) && entries.Count > 0)
				{
					return true;
				}
			}
			return Parent != null && Parent.Contains(key);
		}

		/// <summary>
		/// Removes all values of <paramref name="key"/>, for all owners and contexts.
		/// </summary>
		public void RemoveItemsForKey(object key)
		{
			lock (_entries)
			{
				_entries.Remove(key);
			}
		}

		/// <summary>
		/// Copies the values of this collection (not of its parent) into <paramref name="target"/>.
		/// </summary>
		public void CopyTo(MetadataCollection target)
		{
			ValidationHelper.ValidateNonNullArgument(target, nameof(target));
			lock (_entries)
			{
				foreach (var pair in _entries)
				{
					foreach (var entry in pair.Value)
					{
						target.SetEntry(pair.Key, entry.Value, entry.OwnerType, entry.Context);
					}
				}
			}
		}

		/// <summary>
		/// A copy holding the values of this collection and of its parents.
		/// </summary>
		public MetadataCollection Flatten()
		{
			var result = Parent?.Flatten() ?? new MetadataCollection();
			lock (_entries)
			{
				foreach (var pair in _entries)
				{
					foreach (var entry in pair.Value)
					{
						result.SetEntry(pair.Key, entry.Value, entry.OwnerType, entry.Context);
					}
				}
			}
			return result;
		}

		public void SetValue<TContext, TValue>(IMetadataKey<TContext, TValue> key, TValue value, Type ownerType = null, TContext context = default)
		{
			key.SetValue(this, value, ownerType, context);
		}

		public TValue GetValue<TContext, TValue>(IMetadataKey<TContext, TValue> key, object owner = null, TContext context = default)
		{
			return key.GetValue(this, owner, context);
		}

		static int Distance(Type type, Type baseType)
		{
			if (baseType.IsInterface)
			{
				return 1 << 12;
			}
			int distance = 0;
			for (var t = type; t != null && t != baseType; t = t.BaseType)
			{
				distance++;
			}
			return distance;
		}
	}
}
