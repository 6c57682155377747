using System;
using System.Threading;
using System.Threading.Tasks;

namespace LorsaRa.Common.MVVM
{
	/// <summary>
	/// Shows that a task runs in the background (its header is the model); the view closes when
	/// the task ends, and a cancellation source lets the user cancel the task.
	/// </summary>
	public class BackgroundTaskViewModel : WindowViewModelBase<string>
	{
		readonly CancellationTokenSource _cancellationTokenSource;

		protected BackgroundTaskViewModel(Task task, string title, string header, CancellationTokenSource cancellationTokenSource = null)
			: base(header)
		{
			Task = task;
			WindowTitle = title;
			_cancellationTokenSource = cancellationTokenSource;
		}

		/// <summary>
		/// The task shown.
		/// </summary>
		public Task Task { get; }

		/// <summary>
		/// Starts the not yet started <paramref name="task"/> on <paramref name="backgroundScheduler"/>
		/// and gives the view model that shows it until it ends.
		/// </summary>
		public static BackgroundTaskViewModel Create(ref Task task, string title, string header, CancellationTokenSource cancellationTokenSource, TaskScheduler backgroundScheduler, TaskScheduler mainThreadScheduler)
		{
			var viewModel = new BackgroundTaskViewModel(task, title, header, cancellationTokenSource);
			viewModel.Start(backgroundScheduler, mainThreadScheduler);
			return viewModel;
		}

		/// <summary>
		/// Starts the not yet started <paramref name="task"/> on <paramref name="backgroundScheduler"/>
		/// and gives the view model that shows it until it ends.
		/// </summary>
		public static BackgroundTaskViewModel Create<T>(ref Task<T> task, string title, string header, CancellationTokenSource cancellationTokenSource, TaskScheduler backgroundScheduler, TaskScheduler mainThreadScheduler)
		{
			var viewModel = new BackgroundTaskViewModel(task, title, header, cancellationTokenSource);
			viewModel.Start(backgroundScheduler, mainThreadScheduler);
			return viewModel;
		}

		void Start(TaskScheduler backgroundScheduler, TaskScheduler mainThreadScheduler)
		{
			Task.ContinueWith(t => NavigateBack(t.Status == TaskStatus.RanToCompletion), CancellationToken.None, TaskContinuationOptions.None, mainThreadScheduler ?? TaskScheduler.Default);
			if (Task.Status == TaskStatus.Created)
			{
				Task.Start(backgroundScheduler ?? TaskScheduler.Default);
			}
		}

		protected override void InitCommands()
		{
			Commands.AddCloseCommand(() => NavigateBack(Task.Status == TaskStatus.RanToCompletion), () => Task.IsCompleted);
			if (_cancellationTokenSource != null)
			{
				Commands.AddCancelCommand(() => _cancellationTokenSource.Cancel(), () => !_cancellationTokenSource.IsCancellationRequested && !Task.IsCompleted);
			}
		}
	}
}
