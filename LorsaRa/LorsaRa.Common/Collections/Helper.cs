using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LorsaRa.Common.PropertyDefinitions;

namespace LorsaRa.Common.Collections
{
	/// <summary>
	/// Dynamic property values, multi culture values and collections.
	/// </summary>
	public static class Helper
	{
		extension(DynamicProperties item)
		{
			/// <summary>
			/// The properties with a value set on the object.
			/// </summary>
			public IEnumerable<DynamicProperty> Properties => item.GetProperties();
		}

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
		public static dynamic Value(this IHaveDynamicProperties item, DynamicProperty property)
		{
			ValidationHelper.ValidateNonNullArgument(item, nameof(item));
			object value = item.DP.GetValue(property, true);
			return DynamicProperty.IsUnsetValue(value) ? null : value;
		}

		/// <summary>
		/// The value of <paramref name="property"/> of <paramref name="item"/>.
		/// </summary>
		public static T Value<T>(this IHaveDynamicProperties item, IReadOnlyProperty<T> property)
		{
			ValidationHelper.ValidateNonNullArgument(item, nameof(item));
			if (property is DynamicProperty dynamicProperty)
			{
				return item.DP.Value<T>(dynamicProperty);
			}
			return XML.Helper.TryConvert(property[item], out T value) ? value : default;
		}

		/// <summary>
		/// The value of <paramref name="property"/> of <paramref name="item"/>.
		/// </summary>
		public static T Value<T>(this IHaveDynamicProperties item, DynamicProperty<T> property)
		{
			ValidationHelper.ValidateNonNullArgument(item, nameof(item));
			return item.DP.Value<T>(property);
		}

		#region Typed dynamic properties

		public static P ActivateCloneBehavior<P>(this P property, DynamicProperty.CloneBehaviorModes cloneBehavior)
			where P : DynamicProperty
		{
			property.CloneBehavior = cloneBehavior;
			return property;
		}

		public static P SetSerializeValue<P>(this P property, bool serializeValue)
			where P : DynamicProperty
		{
			property.SerializeValue = serializeValue;
			return property;
		}

		/// <summary>
		/// Makes <paramref name="listener"/> hear the changes of the value on any owner and returns
		/// the property.
		/// </summary>
		public static P AttachPropertyChangedListener<P>(this P property, EventHandler<System.ComponentModel.PropertyChangedEventArgs> listener)
			where P : DynamicProperty
		{
			property.PropertyChanged += listener;
			return property;
		}

		#endregion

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

		/// <summary>
		/// Adds the items of <paramref name="items"/> to <paramref name="target"/>.
		/// </summary>
		public static void CopyTo<T>(this IEnumerable<T> items, ICollection<T> target)
		{
			foreach (T item in items)
			{
				target.Add(item);
			}
		}

		public static bool IsNullOrEmpty<T>(this IEnumerable<T> items)
		{
			return items == null || !items.Any();
		}

		/// <summary>
		/// The first item of <paramref name="items"/> that is a <typeparamref name="T"/>, or the
		/// default when there is none.
		/// </summary>
		public static T FirstOrDefault<T>(this System.Collections.IEnumerable items)
		{
			return items.OfType<T>().FirstOrDefault();
		}

		/// <summary>
		/// True when <paramref name="items"/> (a text, for one) has no item.
		/// </summary>
		public static bool IsEmpty<T>(this IEnumerable<T> items)
		{
			return !items.Any();
		}

		/// <summary>
		/// True for null and for a value with no text (or no value) in any culture.
		/// </summary>
		public static bool IsNullOrEmpty<T>(this IMultiCulture<T> value)
		{
			return value == null || IsEmpty(value.CurrentOrDefault());
		}

		/// <summary>
		/// The index of the first item equal to <paramref name="item"/> by <paramref name="equals"/>;
		/// -1 when none is.
		/// </summary>
		public static int IndexOf<T>(this IList<T> items, T item, EqualityComparison<T> equals)
		{
			for (int i = 0; i < items.Count; i++)
			{
				if (equals(items[i], item))
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// The index of the first item (with <paramref name="fromStart"/>, else the last) that matches
		/// <paramref name="match"/>; -1 when none does.
		/// </summary>
		public static int IndexOf<T>(this IList<T> items, Func<T, bool> match, bool fromStart = true)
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

		/// <summary>
		/// Moves the item at <paramref name="oldIndex"/> to <paramref name="newIndex"/>; an observable
		/// collection or a <see cref="NotifyChangeList{T}"/> reports it as one move.
		/// </summary>
		public static void Move<T>(IList<T> items, int oldIndex, int newIndex)
		{
			ValidationHelper.ValidateNonNullArgument(items, nameof(items));
			if (oldIndex == newIndex)
			{
				return;
			}
			switch (items)
			{
				case System.Collections.ObjectModel.ObservableCollection<T> observable:
					observable.Move(oldIndex, newIndex);
					break;
				case NotifyChangeList<T> list:
					list.Move(oldIndex, newIndex);
					break;
				default:
					T item = items[oldIndex];
					items.RemoveAt(oldIndex);
					items.Insert(newIndex, item);
					break;
			}
		}

		/// <summary>
		/// The indices from <paramref name="first"/> to <paramref name="last"/>, both included;
		/// none when <paramref name="last"/> is below <paramref name="first"/>.
		/// </summary>
		public static IEnumerable<int> GenerateIndices(int first, int last)
		{
			for (int i = first; i <= last; i++)
			{
				yield return i;
			}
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

		/// <summary>
		/// Adds <paramref name="item"/> unless the collection holds an item that
		/// <paramref name="comparer"/> finds equal; true when it was added.
		/// </summary>
		public static bool AddNotContained<T>(this ICollection<T> items, T item, IEqualityComparer<T> comparer)
		{
			if (Enumerable.Contains(items, item, comparer ?? EqualityComparer<T>.Default))
			{
				return false;
			}
			items.Add(item);
			return true;
		}

		/// <summary>
		/// Adds each of <paramref name="added"/> that the collection does not hold.
		/// </summary>
		public static void AddNotContained<T>(this ICollection<T> items, IEnumerable<T> added)
		{
			foreach (var item in added.ToList())
			{
				AddNotContained(items, item);
			}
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
		/// Replaces the items of <paramref name="items"/> by those of <paramref name="newItems"/>,
		/// which are items of another type.
		/// </summary>
		public static void SetFromWithCast<T, TSource>(this ICollection<T> items, IEnumerable<TSource> newItems)
		{
			items.SetFrom(newItems?.Cast<T>().ToArray() ?? Array.Empty<T>());
		}

		/// <summary>
		/// The nearest parent of <paramref name="item"/> that matches <paramref name="match"/>; null when none does.
		/// </summary>
		public static IParent<T> FindParent<T>(this IParent<T> item, Func<IParent<T>, bool> match)
			where T : class
		{
			for (IParent<T> parent = item?.Parent as IParent<T>; parent != null; parent = parent.Parent as IParent<T>)
			{
				if (match(parent))
				{
					return parent;
				}
			}
			return null;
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

		/// <summary>
		/// Sets each item of <paramref name="items"/> to what <paramref name="create"/> gives for its index.
		/// </summary>
		public static void Fill<T>(this IList<T> items, Func<int, T> create)
		{
			for (int i = 0; i < items.Count; i++)
			{
				items[i] = create(i);
			}
		}

		/// <summary>
		/// Replaces the items of <paramref name="items"/> by those of <paramref name="newItems"/>.
		/// </summary>
		public static void SetFrom<T>(this ICollection<T> items, IEnumerable<T> newItems)
		{
			items.SetFrom(newItems.ToArray());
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

		/// <summary>
		/// The items that are none of <paramref name="removed"/>, in their order, repeats kept.
		/// </summary>
		public static IEnumerable<T> Except<T>(IEnumerable<T> items, IEnumerable<T> removed)
		{
			var set = new HashSet<T>(removed);
			return items.Where(i => !set.Contains(i));
		}

		public static bool Contains<T>(IEnumerable<T> items, T item, IEqualityComparer<T> comparer)
		{
			return Enumerable.Contains(items, item, comparer ?? EqualityComparer<T>.Default);
		}

		/// <summary>
		/// True when both hold the same items (compared by <paramref name="equals"/>, or by their
		/// equality when null); with <paramref name="sameOrder"/> also in the same order.
		/// </summary>
		public static bool AreEqual<T>(this IEnumerable<T> first, IEnumerable<T> second, EqualityComparison<T> equals, bool sameOrder = false)
		{
			if (ReferenceEquals(first, second))
			{
				return true;
			}
			if (first == null || second == null)
			{
				return false;
			}
			equals ??= EqualityComparer<T>.Default.Equals;
			var rest = second.ToList();
			if (sameOrder)
			{
				var items = first.ToList();
				return items.Count == rest.Count && items.Zip(rest, (a, b) => equals(a, b)).All(e => e);
			}
			foreach (var item in first)
			{
				int index = rest.FindIndex(i => equals(i, item));
				if (index < 0)
				{
					return false;
				}
				rest.RemoveAt(index);
			}
			return rest.Count == 0;
		}

		/// <summary>
		/// True when all items are equal to each other, as <paramref name="equals"/> tells.
		/// </summary>
		public static bool AreEqual<T>(this IEnumerable<T> items, EqualityComparison<T> equals)
		{
			using (var enumerator = items.GetEnumerator())
			{
				if (!enumerator.MoveNext())
				{
					return true;
				}
				T first = enumerator.Current;
				while (enumerator.MoveNext())
				{
					if (!equals(first, enumerator.Current))
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// The items that are not null.
		/// </summary>
		public static IEnumerable<T> NonNull<T>(this IEnumerable<T> items)
		{
			return items.Where(i => i != null);
		}

		/// <summary>
		/// The texts of the items joined by <paramref name="separator"/>; the items' own texts when
		/// <paramref name="toText"/> is null.
		/// </summary>
		public static string ToText<T>(this IEnumerable<T> items, Func<T, string> toText = null, string separator = ", ")
		{
			return string.Join(separator, items.Select(i => toText != null ? toText(i) : i?.ToString()));
		}

		/// <summary>
		/// Adds <paramref name="item"/> unless it is null; true when it was added.
		/// </summary>
		public static bool AddNotNull<T>(this ICollection<T> items, T item)
		{
			if (item == null)
			{
				return false;
			}
			items.Add(item);
			return true;
		}

		/// <summary>
		/// Adds <paramref name="item"/> and returns its index.
		/// </summary>
		public static int AddAndFindIndex<T>(this IList<T> items, T item)
		{
			items.Add(item);
			return items.Count - 1;
		}

		/// <summary>
		/// Adds <paramref name="added"/> unless it is null.
		/// </summary>
		public static void TryAddRange<T>(this ICollection<T> items, IEnumerable<T> added)
		{
			if (added != null)
			{
				Add(items, added);
			}
		}

		/// <summary>
		/// The item with the least <paramref name="key"/>; the default of T when there is none.
		/// </summary>
		public static T MinItem<T>(this IEnumerable<T> items, Func<T, double> key)
		{
			T result = default;
			double min = double.PositiveInfinity;
			bool any = false;
			foreach (var item in items)
			{
				double value = key(item);
				if (!any || value < min)
				{
					min = value;
					result = item;
					any = true;
				}
			}
			return result;
		}

		/// <summary>
		/// The index of the last item that matches <paramref name="match"/>; -1 when none does.
		/// </summary>
		public static int IndexOfLast<T>(this IEnumerable<T> items, Func<T, bool> match)
		{
			int result = -1;
			int index = 0;
			foreach (var item in items)
			{
				if (match(item))
				{
					result = index;
				}
				index++;
			}
			return result;
		}

		/// <summary>
		/// Removes the items from <paramref name="index"/> to the end.
		/// </summary>
		public static void RemoveToEnd<T>(this IList<T> items, int index)
		{
			if (items is NotifyChangeList<T> list)
			{
				list.RemoveToEnd(index);
				return;
			}
			if (items is List<T> plain)
			{
				if (index < plain.Count)
				{
					plain.RemoveRange(index, plain.Count - index);
				}
				return;
			}
			for (int i = items.Count - 1; i >= index; i--)
			{
				items.RemoveAt(i);
			}
		}

		/// <summary>
		/// The index of the first item that matches <paramref name="match"/>; -1 when none does.
		/// </summary>
		public static int IndexOfFirst<T>(this IEnumerable<T> items, Func<T, bool> match)
		{
			int index = 0;
			foreach (var item in items)
			{
				if (match(item))
				{
					return index;
				}
				index++;
			}
			return -1;
		}

		/// <summary>
		/// True when the collection holds <paramref name="item"/> itself.
		/// </summary>
		public static bool ContainsReference<T>(this IEnumerable<T> items, T item)
		{
			return items.Any(i => ReferenceEquals(i, item));
		}

		/// <summary>
		/// Removes the items one after the other from the last, so that each removal is notified.
		/// </summary>
		public static void ClearOneByOne<T>(this IList<T> items)
		{
			for (int i = items.Count - 1; i >= 0; i--)
			{
				items.RemoveAt(i);
			}
		}

		/// <summary>
		/// Removes each item equal to the item before it.
		/// </summary>
		public static void RemoveSucceedingDuplicates<T>(this IList<T> items)
		{
			var comparer = EqualityComparer<T>.Default;
			for (int i = items.Count - 1; i > 0; i--)
			{
				if (comparer.Equals(items[i], items[i - 1]))
				{
					items.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Exchanges the items at <paramref name="index1"/> and <paramref name="index2"/>.
		/// </summary>
		public static void Swap<T>(this IList<T> items, int index1, int index2)
		{
			if (items is NotifyChangeList<T> list)
			{
				list.Swap(index1, index2);
				return;
			}
			T item = items[index1];
			items[index1] = items[index2];
			items[index2] = item;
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
		public static void Reverse<T>(this INotifyChangeList<T> items)
		{
			Reverse((IList<T>)items);
		}

		/// <summary>
		/// Reverses the order of the items in place.
		/// </summary>
		public static void Reverse<T>(IList<T> items)
		{
			var reversed = Enumerable.Reverse(items).ToList();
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
		/// The item and its descendants for which <paramref name="predicate"/> holds, depth first.
		/// </summary>
		public static IEnumerable<T> ThisAndAllChildren<T>(this T item, Predicate<T> predicate)
			where T : IChildren<T>
		{
			return ThisAndAllChildren(item).Where(i => predicate(i));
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
