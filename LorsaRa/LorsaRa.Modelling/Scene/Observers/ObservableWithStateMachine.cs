using System;
using System.ComponentModel;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;

namespace LorsaRa.Modelling.Scene
{
	/// <summary>
	/// A tool that walks through states, one confirmed point each: the cursor moves the point
	/// (<see cref="PointMoved"/>), a click or Enter confirms it (<see cref="PointConfirmed"/>) and
	/// moves to the next state. Reaching <see cref="EndState"/> finishes the modelling.
	/// </summary>
	public abstract class ObservableWithStateMachine<V> : ObserverBase<V>
		where V : struct
	{
		public const string BeginState = "Begin";
		public const string EndState = "End";

		public static readonly IProperty EditorDataProperty;

		readonly bool _autoReset;
		readonly bool _disableOnFinish;
		readonly EditorData<V> _editorData;
		Common.StateMachine.StateMachine _stateMachine;

		static ObservableWithStateMachine()
		{
			EditorDataProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ObservableWithStateMachine<V>>(nameof(EditorData), false, false, new ResourceValue<string>(nameof(EditorData)));
		}

		/// <summary>
		/// A tool that stops (is disabled) when it finishes.
		/// </summary>
		protected ObservableWithStateMachine()
			: this(false, true)
		{
		}

		/// <param name="autoReset">True to start again from <see cref="BeginState"/> after finishing.</param>
		/// <param name="disableOnFinish">True to disable the tool after finishing.</param>
		protected ObservableWithStateMachine(bool autoReset, bool disableOnFinish)
		{
			_autoReset = autoReset;
			_disableOnFinish = disableOnFinish;
			_editorData = new EditorData<V>();
			_editorData.PropertyChanged += OnEditorDataPropertyChanged;
		}

		/// <summary>
		/// Raised when the last state is reached.
		/// </summary>
		public event EventHandler ModellingFinished;

		/// <summary>
		/// Raised when the user cancels the tool.
		/// </summary>
		public event EventHandler ModellingCanceled;

		public Common.StateMachine.StateMachine StateMachine
		{
			get
			{
				if (_stateMachine == null)
				{
					_stateMachine = new Common.StateMachine.StateMachine(CreateStates());
					_stateMachine.StateChanged += OnStateMachineStateChanged;
				}
				return _stateMachine;
			}
		}

		public EditorData<V> EditorData => _editorData;

		#region States

		/// <summary>
		/// The states, from <see cref="BeginState"/> to <see cref="EndState"/>.
		/// </summary>
		protected abstract string[] CreateStates();

		/// <summary>
		/// What the user is asked for in <paramref name="state"/>.
		/// </summary>
		protected virtual string GetMessage(string state) => null;

		/// <summary>
		/// The states the tool walks through from its enabling.
		/// </summary>
		protected virtual string[] StatesOnEnable() => CreateStates();

		/// <summary>
		/// Called after each change of state.
		/// </summary>
		protected virtual void OnStateChanged(string oldState, string newState)
		{
		}

		/// <summary>
		/// Rebuilds the states (after they came to depend on something else) and goes back to
		/// <see cref="BeginState"/>.
		/// </summary>
		protected void ResetStates()
		{
			StateMachine.SetStates(CreateStates());
			_editorData.Reset();
			Message = IsEnabled ? GetMessage(StateMachine.State) : null;
			NotifyAvailablePropertiesChanged();
		}

		void OnStateMachineStateChanged(string oldState, string newState)
		{
			_editorData.Reset();
			if (IsEnabled)
			{
				Message = GetMessage(newState);
			}
			OnStateChanged(oldState, newState);
			// The values offered for typing in depend on the state.
			NotifyAvailablePropertiesChanged();
			if (newState == EndState && StateMachine.IsInLastState)
			{
				Finish();
			}
		}

		#endregion

		#region Points

		/// <summary>
		/// Called when the cursor moves; the tool updates <see cref="EditorData"/> and its preview.
		/// </summary>
		protected virtual void PointMoved()
		{
		}

		/// <summary>
		/// Called when <paramref name="point"/> (the position of <see cref="EditorData"/>) is
		/// confirmed, before the state moves on.
		/// </summary>
		protected virtual void PointConfirmed(V point)
		{
			_editorData.Confirm(point);
		}

		/// <summary>
		/// True when the state moves on after a confirmed point.
		/// </summary>
		protected virtual bool MoveStateForwardAfterPointConfirmed() => true;

		/// <summary>
		/// Called when a value of <see cref="EditorData"/> changes; a typed position moves the
		/// point as the cursor would.
		/// </summary>
		protected virtual void OnEditorDataPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (IsEnabled && e.PropertyName == nameof(EditorData<V>.Position) && _editorData.IsPositionFixed)
			{
				PointMoved();
			}
		}

		/// <summary>
		/// Confirms the point of <see cref="EditorData"/>.
		/// </summary>
		protected void ConfirmPoint()
		{
			if (!IsEnabled)
			{
				return;
			}
			PointConfirmed(_editorData.Position);
			if (IsEnabled && MoveStateForwardAfterPointConfirmed())
			{
				StateMachine.MoveStateForward();
			}
		}

		/// <summary>
		/// Called when the left mouse button is released in the viewer: confirms the point.
		/// </summary>
		protected virtual void OnSceneEditorLeftMouseUp()
		{
			ConfirmPoint();
		}

		#endregion

		#region Commands

		/// <summary>
		/// Enter: confirms the point.
		/// </summary>
		public virtual void OnEnter()
		{
			ConfirmPoint();
		}

		public virtual bool OnCanBack() => IsEnabled && !StateMachine.IsInFirstState;

		/// <summary>
		/// Goes back to the previous state.
		/// </summary>
		public virtual void OnBack()
		{
			StateMachine.MoveStateBackward();
		}

		/// <summary>
		/// Stops the tool without finishing.
		/// </summary>
		public virtual void OnCancel()
		{
			if (!IsEnabled)
			{
				return;
			}
			Cancel();
			ModellingCanceled?.Invoke(this, EventArgs.Empty);
			IsEnabled = false;
		}

		/// <summary>
		/// True when the modelling may end in the present state.
		/// </summary>
		public virtual bool OnCanFinish() => IsEnabled && !StateMachine.IsInFirstState;

		/// <summary>
		/// Ends the modelling in the present state.
		/// </summary>
		public virtual void OnFinish()
		{
			if (IsEnabled)
			{
				StateMachine.MoveTo(EndState);
			}
		}

		/// <summary>
		/// Undoes what the tool did so far.
		/// </summary>
		protected virtual void Cancel()
		{
		}

		/// <summary>
		/// Called when <see cref="EndState"/> is reached, before <see cref="ModellingFinished"/>.
		/// </summary>
		protected virtual void OnModellingFinished()
		{
		}

		void Finish()
		{
			OnModellingFinished();
			ModellingFinished?.Invoke(this, EventArgs.Empty);
			if (_autoReset && IsEnabled)
			{
				StateMachine.Reset();
			}
			else if (_disableOnFinish)
			{
				IsEnabled = false;
			}
		}

		#endregion

		#region Subscription

		protected override void DoSubscribe(ISceneViewerHost<V> observable)
		{
			base.DoSubscribe(observable);
			observable.PropertyChanged += OnObservablePropertyChanged;
			observable.SceneViewerMouseLeftButtonUp += OnObservableMouseLeftButtonUp;
		}

		protected override void DoUnsubscribe(ISceneViewerHost<V> observable)
		{
			observable.PropertyChanged -= OnObservablePropertyChanged;
			observable.SceneViewerMouseLeftButtonUp -= OnObservableMouseLeftButtonUp;
			base.DoUnsubscribe(observable);
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			if (propertyName == nameof(IsEnabled))
			{
				if (IsEnabled)
				{
					_editorData.Reset();
					StateMachine.SetStates(StatesOnEnable());
					Message = GetMessage(StateMachine.State);
				}
				else
				{
					Message = null;
				}
			}
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
		}

		void OnObservablePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (IsEnabled && e.PropertyName == nameof(ISceneViewerHost<V>.CursorPositionInWorld))
			{
				PointMoved();
			}
		}

		void OnObservableMouseLeftButtonUp(object sender, EventArgs e)
		{
			if (IsEnabled)
			{
				OnSceneEditorLeftMouseUp();
			}
		}

		#endregion
	}
}
