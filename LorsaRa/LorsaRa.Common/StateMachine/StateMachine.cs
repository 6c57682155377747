using System;
using System.Collections.Generic;
using LorsaRa.Common.Events;

namespace LorsaRa.Common.StateMachine
{
	/// <summary>
	/// A sequence of named states walked forward and backward, from the first state to the last.
	/// </summary>
	public class StateMachine : NotifyPropertyChange
	{
		string[] _states;
		int _index;

		public StateMachine(IEnumerable<string> states)
		{
			ValidationHelper.ValidateNonNullArgument(states, nameof(states));
			_states = new List<string>(states).ToArray();
			if (_states.Length == 0)
			{
				throw new ArgumentException("A state machine needs at least one state.", nameof(states));
			}
		}

		/// <summary>
		/// Raised after each change of <see cref="State"/> with the old and the new state.
		/// </summary>
		public event Action<string, string> StateChanged;

		public string State => _states[_index];

		public bool IsInFirstState => _index == 0;

		public bool IsInLastState => _index == _states.Length - 1;

		/// <summary>
		/// Moves to the next state; false in the last state.
		/// </summary>
		public bool MoveStateForward()
		{
			return _index < _states.Length - 1 && MoveTo(_index + 1);
		}

		/// <summary>
		/// Moves to the previous state; false in the first state.
		/// </summary>
		public bool MoveStateBackward()
		{
			return _index > 0 && MoveTo(_index - 1);
		}

		/// <summary>
		/// Moves to the state named <paramref name="state"/>; false when there is no such state.
		/// </summary>
		public bool MoveTo(string state)
		{
			int index = Array.IndexOf(_states, state);
			return index >= 0 && MoveTo(index);
		}

		/// <summary>
		/// Goes back to the first state.
		/// </summary>
		public void Reset()
		{
			MoveTo(0);
		}

		/// <summary>
		/// Replaces the states and goes back to the first one, without raising a change.
		/// </summary>
		public void SetStates(IEnumerable<string> states)
		{
			ValidationHelper.ValidateNonNullArgument(states, nameof(states));
			_states = new List<string>(states).ToArray();
			_index = 0;
		}

		bool MoveTo(int index)
		{
			if (index == _index)
			{
				return false;
			}
			string oldState = State;
			_index = index;
			OnPropertyChanged(nameof(State), State, oldState);
			StateChanged?.Invoke(oldState, State);
			return true;
		}
	}
}
