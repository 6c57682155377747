using System;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Containments;
using LorsaRa.Common.PropertyDefinitions;

namespace LorsaRa.Common.Conditions
{
	/// <summary>
	/// A condition given by a predicate.
	/// </summary>
	public class PredicateCondition<T> : Condition<T>
	{
		readonly Func<T, bool> _predicate;

		public PredicateCondition(Func<T, bool> predicate)
		{
			ValidationHelper.ValidateNonNullArgument(predicate, nameof(predicate));
			_predicate = predicate;
		}

		public override bool IsAlwaysSatisfied() => false;

		public override bool IsSatisfied(T item) => _predicate(item);
	}

	/// <summary>
	/// Lets pass the values within an interval.
	/// </summary>
	public class IntervalCondition<T> : Condition<T>
		where T : IComparable<T>
	{
		IInterval<T> _interval;

		public IntervalCondition(IInterval<T> interval)
		{
			ValidationHelper.ValidateNonNullArgument(interval, nameof(interval));
			Interval = interval;
		}

		public IInterval<T> Interval
		{
			get => _interval;
			set => SetValue(nameof(Interval), _interval != value, value, ref _interval, true);
		}

		public override bool IsAlwaysSatisfied() => false;

		public override bool IsSatisfied(T item) => Interval.Contains(item);
	}

	/// <summary>
	/// Lets pass the values held by a containment, such as an interval; with none, every value.
	/// </summary>
	public class ContainmentCondition<T> : Condition<T>
	{
		IContainment<T> _containment;

		public ContainmentCondition(IContainment<T> containment)
		{
			Containment = containment;
		}

		public IContainment<T> Containment
		{
			get => _containment;
			set => SetValue(nameof(Containment), _containment != value, value, ref _containment, true);
		}

		public override bool IsAlwaysSatisfied() => Containment == null;

		public override bool IsSatisfied(T item) => Containment == null || Containment.Contains(item);

		public override void Clear() => Containment = null;
	}

	/// <summary>
	/// Lets pass the items whose value of a property satisfies the inner condition.
	/// </summary>
	public class PropertyCondition<T, TValue> : ConditionWithCondition<T, TValue>
	{
		public PropertyCondition(IProperty property, ICondition<TValue> condition)
			: base(condition, nameof(Condition))
		{
			ValidationHelper.ValidateNonNullArgument(property, nameof(property));
			Property = property;
		}

		public IProperty Property { get; }

		public override bool IsSatisfied(T item)
		{
			if (Condition == null)
			{
				return true;
			}
			object value = item != null && Property.TryGetValue(item, out object v) ? v : null;
			return value is TValue typed ? Condition.IsSatisfied(typed) : value == null && Condition.IsSatisfied(default(TValue));
		}
	}

	/// <summary>
	/// Lets pass the multi culture values whose value in some culture satisfies the inner condition.
	/// </summary>
	public class MultiCultureValueCondition<T> : ConditionWithCondition<IMultiCulture<T>, T>
	{
		public MultiCultureValueCondition(ICondition<T> condition)
			: base(condition, nameof(Condition))
		{
		}

		public override bool IsSatisfied(IMultiCulture<T> item)
		{
			if (Condition == null)
			{
				return true;
			}
			if (item == null)
			{
				return Condition.IsSatisfied(default(T));
			}
			if (Condition.IsSatisfied(item.CurrentOrDefault()))
			{
				return true;
			}
			foreach (var culture in item.Cultures ?? Array.Empty<System.Globalization.CultureInfo>())
			{
				if (Condition.IsSatisfied(item[culture]))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Reads the condition back with the inner condition it was written with.
		/// </summary>
		public new class Activator : Condition<IMultiCulture<T>>.Activator
		{
			public override object CreateObject(XML.IDeserializationData data)
			{
				return new MultiCultureValueCondition<T>(data.GetPropertyValue<ICondition<T>>(nameof(Condition)));
			}
		}
	}
}
