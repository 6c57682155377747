/*
 * Turns a property-changed event into an undoable step. Create returns a list action when the
 * owner is a list and the event tells of an indexed item change, a dynamic property action, or a
 * reflection setter action, and returns null when the old value cannot be set back. Each action
 * keeps two closures over the values the event carried, so undo and redo replay those values and
 * do not read the owner again. Undo and Redo log a failure and return false, and Equals lets
 * ActionStack fold a run of changes into one step.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;

namespace LorsaRa.Common.Actions
{
	/// <summary>
	/// A recorded change of a property value or of a list item, undone by setting the old value back.
	/// </summary>
	[DebuggerDisplay("{Name}")]
	internal class PropertyChangeAction : IAction
	{
		/// <summary>
		/// _owner and _propertyName are kept only for Equals; for list actions the owner is the
		/// list itself.
		/// </summary>
		readonly object _owner;
		readonly string _propertyName;
		readonly Action _undo;
		readonly Action _redo;

		PropertyChangeAction(object owner, string propertyName, Action undo, Action redo)
		{
			_owner = owner;
			_propertyName = propertyName;
			_undo = undo;
			_redo = redo;
			Name = ActionStack.FormatPropertyChangedActionName(propertyName);
		}

		public string Name { get; }

		/// <summary>
		/// The action of the change <paramref name="e"/> of <paramref name="owner"/>; null when the
		/// change cannot be set back: it carries no values, the property has no setter or the list
		/// was reset.
		/// </summary>
		public static IAction Create(object owner, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (owner == null)
			{
				return null;
			}

			if (e is IndexedItemsChangedEventArgs<int> items && owner is IList list)
			{
				return CreateListAction(list, items);
			}

			// A change whose old and new values are both null carries nothing to set back, so
			// nothing is recorded.
			if (!(e is Events.PropertyChangedEventArgs change) || (change.NewValue == null && change.OldValue == null) || string.IsNullOrEmpty(change.PropertyName))
			{
				return null;
			}

			if (change is DynamicProperties.PropertyChangedEventArgs dynamicChange && owner is DynamicProperties dynamicProperties)
			{
				var property = dynamicChange.Property;
				return new PropertyChangeAction(owner, change.PropertyName,
					() => dynamicProperties.SetValue(property, change.OldValue),
					() => dynamicProperties.SetValue(property, change.NewValue));
			}

			// Non-public properties and private setters are found too, so a property with a
			// private set is still undone; an indexer is refused because the event keeps no index
			// for it.
			var propertyInfo = owner.GetType().GetProperty(change.PropertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			var setter = propertyInfo?.GetSetMethod(true);
			if (setter == null || propertyInfo.GetIndexParameters().Length != 0)
			{
				return null;
			}
			return new PropertyChangeAction(owner, change.PropertyName,
				() => setter.Invoke(owner, new[] { change.OldValue }),
				() => setter.Invoke(owner, new[] { change.NewValue }));
		}

		static IAction CreateListAction(IList list, IndexedItemsChangedEventArgs<int> e)
		{
			switch (e.Change)
			{
				case ItemsChanges.Add:
					return new PropertyChangeAction(list, e.PropertyName, () => list.RemoveAt(e.NewIndex), () => list.Insert(e.NewIndex, e.NewValue));
				case ItemsChanges.Remove:
					return new PropertyChangeAction(list, e.PropertyName, () => list.Insert(e.OldIndex, e.OldValue), () => list.RemoveAt(e.OldIndex));
				case ItemsChanges.ValueChanged:
					// The same slot, NewIndex, is written in both directions.
					return new PropertyChangeAction(list, e.PropertyName, () => list[e.NewIndex] = e.OldValue, () => list[e.NewIndex] = e.NewValue);
				case ItemsChanges.Move:
					// For an item moved from 2 to 5, undo takes the item at 5 and inserts it at 2,
					// and redo moves it from 2 to 5 again.
					return new PropertyChangeAction(list, e.PropertyName, () => Move(list, e.NewIndex, e.OldIndex), () => Move(list, e.OldIndex, e.NewIndex));
				default:
					return null;
			}
		}

		static void Move(IList list, int from, int to)
		{
			object item = list[from];
			list.RemoveAt(from);
			list.Insert(to, item);
		}

		public bool Undo()
		{
			try
			{
				_undo();
				return true;
			}
			catch (Exception ex) when (ex is TargetInvocationException || ex is ArgumentException || ex is InvalidOperationException)
			{
				ApplicationLog.Instance.AddException(ex);
				return false;
			}
		}

		public bool Redo()
		{
			try
			{
				_redo();
				return true;
			}
			catch (Exception ex) when (ex is TargetInvocationException || ex is ArgumentException || ex is InvalidOperationException)
			{
				ApplicationLog.Instance.AddException(ex);
				return false;
			}
		}

		/// <summary>
		/// Changes of one property of one owner combine, such as the steps of a drag.
		/// </summary>
		public bool Equals(IAction otherAction)
		{
			// List actions never combine, so each added or removed item stays a step of its own
			// unless a transaction groups them.
			return otherAction is PropertyChangeAction other && !(_owner is IList) && ReferenceEquals(_owner, other._owner) && _propertyName == other._propertyName;
		}
	}
}
