using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LorsaRa.Common.Events;

namespace LorsaRa.Common.Actions
{
	/// <summary>
	/// The undo and redo history. Actions are added one by one, or gathered in a transaction that is
	/// undone as one step. Nothing is recorded while the stack is suppressed or while it undoes or
	/// redoes. The history keeps at most the capacity given at construction.
	/// </summary>
	public partial class ActionStack : NotifyPropertyChangeSimple
	{
		readonly int _capacity;
		readonly LinkedList<IAction> _undoActions = new LinkedList<IAction>();
		readonly LinkedList<IAction> _redoActions = new LinkedList<IAction>();
		readonly List<NewTransactionRecord> _openRecords = new List<NewTransactionRecord>();
		Transaction _transaction;
		bool _transactionIsInHistory;
		int _suppressCount;
		bool _undoInProgress;
		bool _redoInProgress;

		public ActionStack(int capacity)
		{
			ValidationHelper.ValidateArgument(capacity, 0, ComparisonOperators.Greater, nameof(capacity));
			_capacity = capacity;
		}

		#region Current

		/// <summary>
		/// The action stack of the document being edited.
		/// </summary>
		public static ActionStack Current { get; set; }

		/// <summary>
		/// Suppresses the <see cref="Current"/> stack, if any, until the result is disposed.
		/// </summary>
		public static IDisposable SuppressCurrent() => Current?.Suppress() ?? new DelegateDisposable(null);

		#endregion

		#region State

		/// <summary>
		/// Tells for a property name whether its changes are left out of the history.
		/// </summary>
		public Func<string, bool> SkipPropertyChangePredicate { get; set; }

		/// <summary>
		/// The actions that can be undone, the last done first.
		/// </summary>
		public IEnumerable<IAction> UndoActions => _undoActions;

		/// <summary>
		/// The actions that can be done again, the last undone first.
		/// </summary>
		public IEnumerable<IAction> RedoActions => _redoActions;

		public bool CanUndo => _undoActions.Count > 0 && !IsTransactionInProgress && !_undoInProgress && !_redoInProgress;

		public bool CanRedo => _redoActions.Count > 0 && !IsTransactionInProgress && !_undoInProgress && !_redoInProgress;

		public string CurrentUndoActionName => _undoActions.First?.Value.Name;

		public string CurrentRedoActionName => _redoActions.First?.Value.Name;

		public bool IsTransactionInProgress => _openRecords.Count > 0;

		public bool IsSuppresed => _suppressCount > 0;

		public bool IsUndoInProgress() => _undoInProgress;

		public bool IsRedoInProgress() => _redoInProgress;

		bool IsRecording => _suppressCount == 0 && !_undoInProgress && !_redoInProgress;

		public event EventHandler UndoCompleted;

		public event EventHandler RedoCompleted;

		/// <summary>
		/// Raised when the outermost open transaction ends.
		/// </summary>
		public event EventHandler TransactionEnd;

		#endregion

		#region Recording

		/// <summary>
		/// Leaves changes out of the history until the result is disposed.
		/// </summary>
		public IDisposable Suppress()
		{
			_suppressCount++;
			return new DelegateDisposable(() => _suppressCount--);
		}

		/// <summary>
		/// Records <paramref name="action"/>, which is already done: into the open transaction, or as
		/// a new step. An action that the last step says it combines with joins that step.
		/// </summary>
		public void Add(IAction action)
		{
			ValidationHelper.ValidateNonNullArgument(action, nameof(action));
			if (!IsRecording)
			{
				return;
			}

			if (_transaction != null)
			{
				_transaction.Add(action);
			}
			else if (_undoActions.First?.Value is IAction last && last.Equals(action))
			{
				if (last is CombinedActions combined)
				{
					combined.Add(action);
				}
				else
				{
					combined = new CombinedActions(last.Name);
					combined.Add(last);
					combined.Add(action);
					_undoActions.First.Value = combined;
				}
			}
			else
			{
				PushUndo(action);
			}
			_redoActions.Clear();
			OnHistoryChanged();
		}

		/// <summary>
		/// Records the change that <paramref name="e"/> tells of, raised by <paramref name="sender"/>
		/// or by one of its sub objects: a changed property that can be set back, or an added, removed,
		/// moved or replaced item of a list. Other changes are not recorded.
		/// </summary>
		public void AddActionFromEvent(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (!IsRecording || e == null)
			{
				return;
			}

			var inner = e.LastSubArguments() as System.ComponentModel.PropertyChangedEventArgs;
			if (inner == null)
			{
				return;
			}
			var skip = SkipPropertyChangePredicate;
			if (skip != null && (skip(inner.PropertyName) || skip(e.PropertyName)))
			{
				return;
			}

			object owner = e.SubSenders().LastOrDefault() ?? sender;
			var action = PropertyChangeAction.Create(owner, inner);
			if (action != null)
			{
				Add(action);
			}
		}

		/// <summary>
		/// Removes the last step from the history without undoing it.
		/// </summary>
		public void RemoveLastUndoAction()
		{
			if (_undoActions.Count > 0)
			{
				_undoActions.RemoveFirst();
				OnHistoryChanged();
			}
		}

		/// <summary>
		/// Forgets the whole history.
		/// </summary>
		public void Clear()
		{
			_undoActions.Clear();
			_redoActions.Clear();
			OnHistoryChanged();
		}

		void PushUndo(IAction action)
		{
			_undoActions.AddFirst(action);
			while (_undoActions.Count > _capacity)
			{
				_undoActions.RemoveLast();
			}
		}

		/// <summary>
		/// The name of the action that changes the property <paramref name="propertyName"/>.
		/// </summary>
		public static string FormatPropertyChangedActionName(string propertyName)
		{
			return string.Format(CultureInfo.CurrentCulture, "Change of {0}", propertyName);
		}

		#endregion

		#region Undo and redo

		/// <summary>
		/// Undoes the last step; false when there is none or it could not be fully undone.
		/// </summary>
		public bool Undo()
		{
			if (!CanUndo)
			{
				return false;
			}
			var action = _undoActions.First.Value;
			_undoActions.RemoveFirst();
			bool result;
			_undoInProgress = true;
			try
			{
				result = action.Undo();
			}
			finally
			{
				_undoInProgress = false;
			}
			_redoActions.AddFirst(action);
			OnHistoryChanged();
			UndoCompleted?.Invoke(this, EventArgs.Empty);
			return result;
		}

		/// <summary>
		/// Does the last undone step again; false when there is none or it could not be fully done.
		/// </summary>
		public bool Redo()
		{
			if (!CanRedo)
			{
				return false;
			}
			var action = _redoActions.First.Value;
			_redoActions.RemoveFirst();
			bool result;
			_redoInProgress = true;
			try
			{
				result = action.Redo();
			}
			finally
			{
				_redoInProgress = false;
			}
			PushUndo(action);
			OnHistoryChanged();
			RedoCompleted?.Invoke(this, EventArgs.Empty);
			return result;
		}

		#endregion

		#region Transactions

		/// <summary>
		/// Opens a transaction named <paramref name="name"/>; the actions added until it is disposed are
		/// undone as one step. Inside an open transaction it opens a nested part of it.
		/// </summary>
		public NewTransactionRecord BeginTransaction(string name)
		{
			if (_transaction == null)
			{
				_transaction = new Transaction(name);
				_transactionIsInHistory = false;
			}
			return OpenRecord();
		}

		/// <summary>
		/// Opens the last step of the history as a transaction, so that the actions added until the
		/// result is disposed are undone together with it.
		/// </summary>
		public NewTransactionRecord BeginTransactionFromLastAction()
		{
			if (_transaction != null || _undoActions.Count == 0)
			{
				return BeginTransaction(_undoActions.First?.Value.Name);
			}
			var last = _undoActions.First.Value;
			if (!(last is Transaction transaction) || last is CombinedActions)
			{
				transaction = new Transaction(last.Name);
				transaction.Add(last);
				_undoActions.First.Value = transaction;
			}
			return ResumeTransaction(transaction);
		}

		/// <summary>
		/// Opens again <paramref name="transaction"/>, a step of the history, so that the actions added
		/// until the result is disposed join it.
		/// </summary>
		public NewTransactionRecord ResumeTransaction(Transaction transaction)
		{
			ValidationHelper.ValidateNonNullArgument(transaction, nameof(transaction));
			if (_transaction != null)
			{
				throw new InvalidOperationException("Another transaction is in progress.");
			}
			_transaction = transaction;
			_transactionIsInHistory = true;
			return OpenRecord();
		}

		/// <summary>
		/// Closes the innermost open transaction and keeps its actions.
		/// </summary>
		public void EndTransaction()
		{
			if (_openRecords.Count > 0)
			{
				Close(_openRecords[_openRecords.Count - 1]);
			}
		}

		/// <summary>
		/// Undoes the actions of the innermost open transaction and closes it.
		/// </summary>
		public void DiscardCurrentTransaction()
		{
			if (_openRecords.Count > 0)
			{
				Discard(_openRecords[_openRecords.Count - 1]);
			}
		}

		NewTransactionRecord OpenRecord()
		{
			var record = new NewTransactionRecord(this, _transaction.ActionsCount);
			_openRecords.Add(record);
			OnHistoryChanged();
			return record;
		}

		void Close(NewTransactionRecord record)
		{
			int index = _openRecords.IndexOf(record);
			if (index < 0)
			{
				return;
			}
			_openRecords.RemoveRange(index, _openRecords.Count - index);
			if (_openRecords.Count > 0)
			{
				return;
			}

			var transaction = _transaction;
			_transaction = null;
			if (!_transactionIsInHistory && transaction.ActionsCount > 0)
			{
				PushUndo(transaction);
			}
			OnHistoryChanged();
			TransactionEnd?.Invoke(this, EventArgs.Empty);
		}

		void Discard(NewTransactionRecord record)
		{
			if (!_openRecords.Contains(record))
			{
				return;
			}
			_undoInProgress = true;
			try
			{
				_transaction.UndoFrom(record.StartIndex);
			}
			finally
			{
				_undoInProgress = false;
			}
			_transaction.RemoveFrom(record.StartIndex);
			Close(record);
		}

		void OnHistoryChanged()
		{
			OnPropertyChanged(nameof(CanUndo));
			OnPropertyChanged(nameof(CanRedo));
			OnPropertyChanged(nameof(CurrentUndoActionName));
			OnPropertyChanged(nameof(CurrentRedoActionName));
			OnPropertyChanged(nameof(UndoActions));
			OnPropertyChanged(nameof(IsTransactionInProgress));
		}

		/// <summary>
		/// An open part of a transaction. Disposing it keeps the actions added since it was opened;
		/// <see cref="Discard"/> undoes them.
		/// </summary>
		public sealed class NewTransactionRecord : IDisposable
		{
			readonly ActionStack _stack;

			internal NewTransactionRecord(ActionStack stack, int startIndex)
			{
				_stack = stack;
				StartIndex = startIndex;
			}

			/// <summary>
			/// The number of actions the transaction held when this part was opened.
			/// </summary>
			internal int StartIndex { get; }

			public void Discard() => _stack.Discard(this);

			public void Dispose() => _stack.Close(this);
		}

		/// <summary>
		/// Actions recorded one after another that said they combine, undone as one step.
		/// </summary>
		sealed class CombinedActions : Transaction, IAction
		{
			public CombinedActions(string name)
				: base(name)
			{
			}

			public new bool Equals(IAction otherAction) => Actions[Actions.Count - 1].Equals(otherAction);
		}

		#endregion
	}
}
