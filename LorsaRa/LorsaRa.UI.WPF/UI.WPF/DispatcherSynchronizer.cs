using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// Runs the calls of a component that raises its events on other threads (a file system
	/// watcher, a timer) on the dispatcher of the application, so that its handlers may touch the
	/// user interface and the objects of the main thread.
	/// </summary>
	public class DispatcherSynchronizer : ISynchronizeInvoke
	{
		readonly Dispatcher _dispatcher;

		public DispatcherSynchronizer()
			: this(Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher)
		{
		}

		public DispatcherSynchronizer(Dispatcher dispatcher)
		{
			LorsaRa.Common.ValidationHelper.ValidateNonNullArgument(dispatcher, nameof(dispatcher));
			_dispatcher = dispatcher;
		}

		public bool InvokeRequired => !_dispatcher.CheckAccess();

		public IAsyncResult BeginInvoke(Delegate method, object[] args)
		{
			return _dispatcher.InvokeAsync(() => method.DynamicInvoke(args)).Task;
		}

		public object EndInvoke(IAsyncResult result)
		{
			return ((Task<object>)result).GetAwaiter().GetResult();
		}

		public object Invoke(Delegate method, object[] args)
		{
			return InvokeRequired ? _dispatcher.Invoke(() => method.DynamicInvoke(args)) : method.DynamicInvoke(args);
		}
	}
}
