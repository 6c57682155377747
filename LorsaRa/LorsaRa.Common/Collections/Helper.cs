using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LorsaRa.Common.Collections
{
	/// <summary>
	/// Dynamic property values, multi culture values and collections.
	/// </summary>
	public static class Helper
	{
		#region Dynamic properties

		/// <summary>
		/// The value of <paramref name="property"/> of <paramref name="item"/> as a T.
		/// </summary>
		public static T Value<T>(this IHaveDynamicProperties item, DynamicProperty property)
		{
			ValidationHelper.ValidateNonNullArgument(item, nameof(item));
			return item.DP.Value<T>(property);
		}

		/// <summary>
		/// The value of <paramref name="property"/> of <paramref name="item"/>.
		/// </summary>
		public static object Value(this IHaveDynamicProperties item, DynamicProperty property)
		{
			ValidationHelper.ValidateNonNullArgument(item, nameof(item));
			object value = item.DP.GetValue(property, true);
			return DynamicProperty.IsUnsetValue(value) ? null : value;
		}

		public static void SetValue<T>(this IHaveDynamicProperties item, DynamicProperty property, T value)
		{
			ValidationHelper.ValidateNonNullArgument(item, nameof(item));
			item.DP.SetValue(property, value);
		}

		public static void ClearValue(this IHaveDynamicProperties item, DynamicProperty property)
		{
			ValidationHelper.ValidateNonNullArgument(item, nameof(item));
			item.DP.ClearValue(property);
		}

		#endregion

		#region Multi culture values

		/// <summary>
		/// <paramref name="value"/> as the value of the invariant culture.
		/// </summary>
		public static MultiCulture<string> Invariant(this string value)
		{
			return new MultiCulture<string>(value);
		}

		/// <summary>
		/// The value in the current culture, else the invariant value, else the value of any
		/// culture; the default of T for null.
		/// </summary>
		public static T CurrentOrDefault<T>(this IMultiCulture<T> value)
		{
			if (value == null)
			{
				return default;
			}
			T current = value.Current;
			if (!IsEmpty(current))
			{
				return current;
			}
			T invariant = value.Invariant;
			if (!IsEmpty(invariant))
			{
				return invariant;
			}
			foreach (var culture in value.Cultures ?? Array.Empty<CultureInfo>())
			{
				T other = value[culture];
				if (!IsEmpty(other))
				{
					return other;
				}
			}
			return current;
		}

		static bool IsEmpty<T>(T value) => value == null || (value is string text && text.Length == 0);

		/// <summary>
		/// The multi culture text of <paramref name="format"/> filled with the texts of
		/// <paramref name="args"/> in each culture.
		/// </summary>
		public static IMultiCulture<string> MultiCultureFormat(string format, params IMultiCulture<string>[] args)
		{
			return new FormattedMultiCulture(format, args);
		}

		sealed class FormattedMultiCulture : IMultiCulture<string>
		{
			readonly string _format;
			readonly IMultiCulture<string>[] _args;

			public FormattedMultiCulture(string format, IMultiCulture<string>[] args)
			{
				_format = format;
				_args = args ?? Array.Empty<IMultiCulture<string>>();
			}

			public string Current => this[CultureInfo.CurrentUICulture];

			public string Invariant => this[CultureInfo.InvariantCulture];

			public CultureInfo[] Cultures => _args.Where(a => a?.Cultures != null).SelectMany(a => a.Cultures).Distinct().ToArray();

			public string this[CultureInfo culture] => string.Format(culture, _format, _args.Select(a => (object)(a?[culture] ?? a?.CurrentOrDefault())).ToArray());

			public bool Contains(CultureInfo culture) => _args.All(a => a == null || a.Contains(culture));

			public object Clone() => this;

			public override string ToString() => Current;
		}

		#endregion

		#region Collections

		public static bool IsNullOrEmpty<T>(this IEnumerable<T> items)
		{
			return items == null || !items.Any();
		}

		/// <summary>
		/// True for null and for a value with no text (or no value) in any culture.
		/// </summary>
		public static bool IsNullOrEmpty<T>(this IMultiCulture<T> value)
		{
			return value == null || IsEmpty(value.CurrentOrDefault());
		}

		/// <summary>
		/// The index of the first item (with <paramref name="fromStart"/>, else the last) that matches
		/// <paramref name="match"/>; -1 when none does.
		/// </summary>
		public static int IndexOf<T>(this IList<T> items, Func<T, bool> match, bool fromStart)
		{
			for (int i = 0; i < items.Count; i++)
			{
				int index = fromStart ? i : items.Count - 1 - i;
				if (match(items[index]))
				{
					return index;
				}
			}
			return -1;
		}

		public static bool IsNullOrEmpty(this IEnumerable items)
		{
			if (items == null)
			{
				return true;
			}
			var enumerator = items.GetEnumerator();
			return !enumerator.MoveNext();
		}

		/// <summary>
		/// Adds <paramref name="item"/> unless the collection holds it; true when it was added.
		/// </summary>
		public static bool AddNotContained<T>(this ICollection<T> items, T item)
		{
			if (items.Contains(item))
			{
				return false;
			}
			items.Add(item);
			return true;
		}

		public static void Add<T>(this ICollection<T> items, IEnumerable<T> added)
		{
			foreach (var item in added.ToList())
			{
				items.Add(item);
			}
		}

		public static void Remove<T>(this ICollection<T> items, IEnumerable<T> removed)
		{
			foreach (var item in removed.ToList())
			{
				items.Remove(item);
			}
		}

		/// <summary>
		/// Removes the items that match <paramref name="match"/>; the number removed.
		/// </summary>
		public static int Remove<T>(this ICollection<T> items, Func<T, bool> match)
		{
			var removed = items.Where(match).ToList();
			foreach (var item in removed)
			{
				items.Remove(item);
			}
			return removed.Count;
		}

		/// <summary>
		/// Replaces the items of <paramref name="items"/> by <paramref name="newItems"/>.
		/// </summary>
		public static void SetFrom<T>(this ICollection<T> items, params T[] newItems)
		{
			if (items is NotifyChangeList<T> list)
			{
				list.SetFrom(newItems);
				return;
			}
			items.Clear();
			foreach (var item in newItems)
			{
				items.Add(item);
			}
		}

		public static IEnumerable<T> Concat<T>(this IEnumerable<T> items, params T[] added)
		{
			return Enumerable.Concat(items ?? Enumerable.Empty<T>(), added);
		}

		/// <summary>
		/// The texts that are not empty, joined with commas.
		/// </summary>
		public static string Concat(params string[] texts)
		{
			return string.Join(", ", texts.Where(t => !string.IsNullOrEmpty(t)));
		}

		public static IEnumerable<T> Except<T>(this IEnumerable<T> items, T item)
		{
			var comparer = EqualityComparer<T>.Default;
			return items.Where(i => !comparer.Equals(i, item));
		}

		public static bool Contains<T>(this IEnumerable<T> items, T item, IEqualityComparer<T> comparer)
		{
			return Enumerable.Contains(items, item, comparer ?? EqualityComparer<T>.Default);
		}

		/// <summary>
		/// True when both hold items that <paramref name="equal"/> finds equal; with <paramref name="sameOrder"/>
		/// also in the same order.
		/// </summary>
		public static bool AreEqual<T>(this IEnumerable<T> first, IEnumerable<T> second, EqualityComparison<T> equal, bool sameOrder)
		{
			return AreEqual(first, second, ComparisonHelper.ToEqualityComparer(equal), sameOrder);
		}

		/// <summary>
		/// True when both hold the same items; with <paramref name="sameOrder"/> also in the same order.
		/// </summary>
		public static bool AreEqual<T>(IEnumerable<T> first, IEnumerable<T> second, IEqualityComparer<T> comparer, bool sameOrder)
		{
			if (ReferenceEquals(first, second))
			{
				return true;
			}
			if (first == null || second == null)
			{
				return false;
			}
			comparer ??= EqualityComparer<T>.Default;
			if (sameOrder)
			{
				return first.SequenceEqual(second, comparer);
			}
			var rest = second.ToList();
			foreach (var item in first)
			{
				int index = rest.FindIndex(i => comparer.Equals(i, item));
				if (index < 0)
				{
					return false;
				}
				rest.RemoveAt(index);
			}
			return rest.Count == 0;
		}

		/// <summary>
		/// The indexes of the items that match <paramref name="match"/>.
		/// </summary>
		public static IEnumerable<int> IndexesOf<T>(this IEnumerable<T> items, Func<T, bool> match)
		{
			return items.Select((item, index) => (item, index)).Where(p => match(p.item)).Select(p => p.index).ToList();
		}

		/// <summary>
		/// Reverses the order of the items in place.
		/// </summary>
		public static void Reverse<T>(IList<T> items)
		{
			var reversed = items.Reverse().ToList();
			if (items is NotifyChangeList<T> list)
			{
				list.SetFrom(reversed);
				return;
			}
			for (int i = 0; i < reversed.Count; i++)
			{
				items[i] = reversed[i];
			}
		}

		#endregion

		#region Trees

		/// <summary>
		/// The item and all its descendants, depth first.
		/// </summary>
		public static IEnumerable<T> ThisAndAllChildren<T>(this T item)
			where T : IChildren<T>
		{
			if (item == null)
			{
				yield break;
			}
			yield return item;
			foreach (var child in item.AllChildren())
			{
				yield return child;
			}
		}

		/// <summary>
		/// All descendants of the item, depth first.
		/// </summary>
		public static IEnumerable<T> AllChildren<T>(this T item)
			where T : IChildren<T>
		{
			var stack = new Stack<IEnumerator<T>>();
			var children = item?.Children;
			if (children == null)
			{
				yield break;
			}
			stack.Push(children.ToList().GetEnumerator());
			while (stack.Count > 0)
			{
				var enumerator = stack.Peek();
				if (!enumerator.MoveNext())
				{
					stack.Pop();
					continue;
				}
				var child = enumerator.Current;
				yield return child;
				var grandChildren = child?.Children;
				if (grandChildren != null)
				{
					stack.Push(grandChildren.ToList().GetEnumerator());
				}
			}
		}

		#endregion
	}
}
