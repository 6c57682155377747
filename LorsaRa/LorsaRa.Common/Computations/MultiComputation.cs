using System;
using System.Collections.Generic;

namespace LorsaRa.Common.Computations
{
	/// <summary>
	/// Runs computations one after another. The first that is cancelled or fails stops the rest,
	/// and the whole completes as cancelled with its result.
	/// </summary>
	public class MultiComputation : IComputation
	{
		readonly IComputation[] _computations;
		IComputation _current;
		object _argument;

		public MultiComputation(IComputation[] computations)
		{
			ValidationHelper.ValidateNonNullArgument(computations, nameof(computations));
			_computations = computations;
		}

		public IList<IComputation> Computations => _computations;

		/// <summary>
		/// The number of the running computation, counted from 1; 0 before the start.
		/// </summary>
		public int ComputationProgress { get; private set; }

		/// <summary>
		/// The progress of the whole in percent and the message of the running computation.
		/// </summary>
		public ComputationState State { get; } = new ComputationState();

		public bool IsBusy { get; private set; }

		public bool CancelationPending => State.CancelationPending;

		/// <summary>
		/// Raised when the next computation starts.
		/// </summary>
		public event EventHandler<ComputationProgressEventArgs> ComputationProgressChanged;

		public event EventHandler<ComputationProgressEventArgs> ProgressChanged;

		public event Action<object, ComputationCompletedEventArgs> ComputationCompleted;

		public void ComputeAsync(object argument = null)
		{
			if (IsBusy)
			{
				throw new InvalidOperationException("The computation is already running.");
			}
			IsBusy = true;
			State.Reset();
			_argument = argument;
			ComputationProgress = 0;
			StartNext();
		}

		void StartNext()
		{
			if (ComputationProgress == _computations.Length)
			{
				Complete(new ComputationCompletedEventArgs(false, null));
				return;
			}

			_current = _computations[ComputationProgress++];
			_current.ProgressChanged += OnCurrentProgressChanged;
			_current.ComputationCompleted += OnCurrentComputationCompleted;
			ComputationProgressChanged?.Invoke(this, new ComputationProgressEventArgs(OverallProgress(0), _current.State.StateMessage));
			_current.ComputeAsync(_argument);
		}

		double OverallProgress(double currentProgress) => ((ComputationProgress - 1) * 100.0 + currentProgress) / _computations.Length;

		void OnCurrentProgressChanged(object sender, ComputationProgressEventArgs e)
		{
			State.StateMessage = e.Message;
			ProgressChanged?.Invoke(this, new ComputationProgressEventArgs(OverallProgress(e.Progress), e.Message));
		}

		void OnCurrentComputationCompleted(object sender, ComputationCompletedEventArgs e)
		{
			Detach();
			if (e.Canceled || CancelationPending)
			{
				Complete(new ComputationCompletedEventArgs(true, e.Result));
				return;
			}
			StartNext();
		}

		void Detach()
		{
			if (_current != null)
			{
				_current.ProgressChanged -= OnCurrentProgressChanged;
				_current.ComputationCompleted -= OnCurrentComputationCompleted;
				_current = null;
			}
		}

		void Complete(ComputationCompletedEventArgs e)
		{
			IsBusy = false;
			ComputationCompleted?.Invoke(this, e);
		}

		public void CancelAsync()
		{
			State.Cancel();
			_current?.CancelAsync();
		}

		/// <summary>
		/// Lets the computations go; they are disposed by their owner.
		/// </summary>
		public void Dispose()
		{
			Detach();
			ComputationProgressChanged = null;
			ProgressChanged = null;
			ComputationCompleted = null;
		}
	}
}
