using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace LorsaRa.Common.Computations
{
	/// <summary>
	/// Runs <see cref="RunFunction"/> on the compute scheduler and reports progress and completion on
	/// the report scheduler. Without schedulers it computes on the thread pool and reports on the
	/// synchronization context of the thread that starts it.
	/// </summary>
	public class Computation : IComputation
	{
		/// <summary>
		/// The work of a computation: whether it completed and its result.
		/// </summary>
		public delegate Tuple<bool, object> RunFunctionDelegate(object argument);

		readonly TaskScheduler _computeScheduler;
		readonly TaskScheduler _reportScheduler;
		TaskScheduler _currentReportScheduler;
		bool _disposed;

		public Computation(RunFunctionDelegate runFunction)
			: this(null, null, runFunction)
		{
		}

		public Computation(TaskScheduler computeScheduler, TaskScheduler reportScheduler, RunFunctionDelegate runFunction = null)
		{
			_computeScheduler = computeScheduler;
			_reportScheduler = reportScheduler;
			RunFunction = runFunction;
		}

		public RunFunctionDelegate RunFunction { get; set; }

		public ComputationState State { get; } = new ComputationState();

		public bool IsBusy { get; private set; }

		public bool CancelationPending => State.CancelationPending;

		public event EventHandler<ComputationProgressEventArgs> ProgressChanged;

		public event Action<object, ComputationCompletedEventArgs> ComputationCompleted;

		public void ComputeAsync(object argument = null)
		{
			if (_disposed)
			{
				throw new ObjectDisposedException(GetType().Name);
			}
			if (IsBusy)
			{
				throw new InvalidOperationException("The computation is already running.");
			}
			if (RunFunction == null)
			{
				throw new InvalidOperationException("The computation has no run function.");
			}

			IsBusy = true;
			State.Reset();
			_currentReportScheduler = _reportScheduler ?? (SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default);
			var runFunction = RunFunction;

			Task.Factory.StartNew(() => runFunction(argument), CancellationToken.None, TaskCreationOptions.LongRunning, _computeScheduler ?? TaskScheduler.Default)
				.ContinueWith(task =>
				{
					var e = task.IsFaulted
						? new RunWorkerCompletedEventArgs(null, task.Exception.InnerException, false)
						: new RunWorkerCompletedEventArgs(task.Result, null, false);
					OnBackgroundWorkerRunWorkerCompleted(this, e);
				}, CancellationToken.None, TaskContinuationOptions.None, _currentReportScheduler);
		}

		public void CancelAsync() => State.Cancel();

		/// <summary>
		/// Sends the progress in percent and a message to the report scheduler.
		/// </summary>
		/// <returns>False when the computation is asked to stop.</returns>
		public bool ReportProgress(double progress, string message)
		{
			var handler = ProgressChanged;
			if (handler != null)
			{
				var e = new ComputationProgressEventArgs(progress, message);
				Task.Factory.StartNew(() => handler(this, e), CancellationToken.None, TaskCreationOptions.None, _currentReportScheduler ?? TaskScheduler.Default);
			}
			return !CancelationPending;
		}

		/// <summary>
		/// Called on the report scheduler when the run function has returned or thrown; raises
		/// <see cref="ComputationCompleted"/>. A run that did not complete, or threw, completes as cancelled.
		/// </summary>
		protected virtual void OnBackgroundWorkerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			IsBusy = false;

			bool canceled;
			object result;
			if (e.Error != null)
			{
				canceled = true;
				result = e.Error;
			}
			else
			{
				var runResult = e.Result as Tuple<bool, object>;
				canceled = runResult == null || !runResult.Item1;
				result = runResult?.Item2;
			}

			ComputationCompleted?.Invoke(this, new ComputationCompletedEventArgs(canceled, result));
		}

		public virtual void Dispose()
		{
			_disposed = true;
			State.Cancel();
			ProgressChanged = null;
			ComputationCompleted = null;
			RunFunction = null;
		}
	}
}
