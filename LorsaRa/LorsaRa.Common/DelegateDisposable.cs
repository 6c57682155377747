using System;

namespace LorsaRa.Common
{
	/// <summary>
	/// Runs an action once when disposed.
	/// </summary>
	internal sealed class DelegateDisposable : IDisposable
	{
		Action _action;

		public DelegateDisposable(Action action)
		{
			_action = action;
		}

		public void Dispose()
		{
			var action = _action;
			_action = null;
			action?.Invoke();
		}
	}
}
