using LorsaRa.Common.Events;
using LorsaRa.Common.XML;

namespace LorsaRa.Common.Conditions
{
	/// <summary>
	/// Base of the conditions: notifies the changes of its settings and writes them.
	/// </summary>
	public abstract class Condition<T> : NotifyPropertyChange, ICondition<T>, ISerializable
	{
		public abstract bool IsAlwaysSatisfied();

		public abstract bool IsSatisfied(T item);

		bool ICondition.IsSatisfied(object item) => item is T value ? IsSatisfied(value) : item == null && IsSatisfied(default(T));

		/// <summary>
		/// Sets the condition back so that it lets every item pass.
		/// </summary>
		public virtual void Clear()
		{
		}

		public virtual void Serialize(ISerializationData data)
		{
		}

		/// <summary>
		/// Base of the activators of the conditions.
		/// </summary>
		public abstract class Activator : IObjectActivator
		{
			public virtual bool CanFillProperties => false;

			public abstract object CreateObject(IDeserializationData data);

			public virtual void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}

	/// <summary>
	/// A condition that holds an inner condition, such as one applied to a property of the items.
	/// </summary>
	public abstract class ConditionWithCondition<T, TInner> : Condition<T>
	{
		readonly string _conditionPropertyName;
		ICondition<TInner> _condition;

		/// <param name="condition">The inner condition.</param>
		/// <param name="conditionPropertyName">The name the changes of the inner condition are passed on under.</param>
		protected ConditionWithCondition(ICondition<TInner> condition, string conditionPropertyName)
		{
			_conditionPropertyName = conditionPropertyName;
			Condition = condition;
		}

		public ICondition<TInner> Condition
		{
			get => _condition;
			set => SetValue(_conditionPropertyName, _condition != value, value, ref _condition, true);
		}

		public override bool IsAlwaysSatisfied() => Condition == null || Condition.IsAlwaysSatisfied();

		public override void Clear() => (Condition as Condition<TInner>)?.Clear();

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.Add(Condition, nameof(Condition));
		}
	}
}
