/*
 * Wraps one tutorial action that reports success as a bool. An Action is adapted so that it always
 * reports true.
 */
using System;
using LorsaRa.Common;

namespace BuildingDesign.Tutorials
{
	/// <summary>
	/// A single step of a tutorial
	/// </summary>
	public class Step : IStep
	{
		private bool _uiOnly;
		private Func<Chapter, bool> _action;

		public Step(bool uiOnly, Func<Chapter, bool> action)
		{
			ValidationHelper.ValidateNonNullArgument(action, nameof(action));
			_uiOnly = uiOnly;
			_action = action;
		}

		public Step(bool uiOnly, Action<Chapter> action)
		{
			ValidationHelper.ValidateNonNullArgument(action, nameof(action));
			_uiOnly = uiOnly;
			_action = chapter =>
			          {
				          action(chapter);
				          return true;
			          };
		}

		public bool DoTheStep(Chapter chapter)
		{
			// Because && binds tighter than ||, a UI-only step returns true without running when
			// there is no WPF Application; otherwise the action's result is returned.
			return _uiOnly && System.Windows.Application.Current == null || _action(chapter);
		}

		
	}
}
