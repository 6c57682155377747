using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace LorsaRa.Common.Actions
{
	/// <summary>
	/// An action done and undone by two functions.
	/// </summary>
	[DebuggerDisplay("{Name}")]
	public class DelegateAction : IAction
	{
		readonly Func<bool> _redo;
		readonly Func<bool> _undo;

		public DelegateAction(string name, Func<bool> redo, Func<bool> undo)
		{
			ValidationHelper.ValidateNonNullArgument(redo, nameof(redo));
			ValidationHelper.ValidateNonNullArgument(undo, nameof(undo));
			Name = name;
			_redo = redo;
			_undo = undo;
		}

		public string Name { get; }

		public bool Undo() => _undo();

		public bool Redo() => _redo();

		public bool Equals(IAction otherAction) => false;
	}

	/// <summary>
	/// An action that changes nothing: it only marks in the history that something was done, such as
	/// a sort or the removal of <see cref="Item"/>.
	/// </summary>
	[DebuggerDisplay("{Name}")]
	public class EmptyAction : IAction
	{
		public EmptyAction(string name, object item = null)
		{
			Name = name;
			Item = item;
		}

		public string Name { get; }

		/// <summary>
		/// The object the action was done on, null when none.
		/// </summary>
		public object Item { get; }

		public bool Undo() => true;

		public bool Redo() => true;

		public bool Equals(IAction otherAction) => false;
	}

	/// <summary>
	/// Actions undone and done again as one step: undone from the last to the first.
	/// </summary>
	[DebuggerDisplay("{Name} ({ActionsCount})")]
	public class Transaction : IAction
	{
		readonly List<IAction> _actions = new List<IAction>();

		public Transaction(string name)
		{
			Name = name;
		}

		public string Name { get; }

		public int ActionsCount => _actions.Count;

		public IReadOnlyList<IAction> Actions => _actions;

		public void Add(IAction action)
		{
			ValidationHelper.ValidateNonNullArgument(action, nameof(action));
			_actions.Add(action);
		}

		public void Insert(int index, IAction action)
		{
			ValidationHelper.ValidateNonNullArgument(action, nameof(action));
			_actions.Insert(index, action);
		}

		internal void RemoveFrom(int index) => _actions.RemoveRange(index, _actions.Count - index);

		/// <summary>
		/// Undoes the actions from the last down to <paramref name="index"/>.
		/// </summary>
		internal bool UndoFrom(int index)
		{
			bool result = true;
			for (int i = _actions.Count - 1; i >= index; i--)
			{
				result &= _actions[i].Undo();
			}
			return result;
		}

		public bool Undo() => UndoFrom(0);

		public bool Redo()
		{
			bool result = true;
			foreach (var action in _actions)
			{
				result &= action.Redo();
			}
			return result;
		}

		public bool Equals(IAction otherAction) => false;
	}
}
