using System;

namespace LorsaRa.Common.Computations
{
	/// <summary>
	/// A computation that runs in the background, reports its progress and tells when it completes.
	/// </summary>
	public interface IComputation : IDisposable
	{
		/// <summary>
		/// The progress, message and cancellation of the running computation.
		/// </summary>
		ComputationState State { get; }

		/// <summary>
		/// True from <see cref="ComputeAsync"/> until the computation completes.
		/// </summary>
		bool IsBusy { get; }

		bool CancelationPending { get; }

		/// <summary>
		/// Raised on the reporting thread with the progress in percent and the state message.
		/// </summary>
		event EventHandler<ComputationProgressEventArgs> ProgressChanged;

		/// <summary>
		/// Raised on the reporting thread once the computation has run, was cancelled or failed.
		/// </summary>
		event Action<object, ComputationCompletedEventArgs> ComputationCompleted;

		/// <summary>
		/// Starts the computation in the background with <paramref name="argument"/>.
		/// </summary>
		void ComputeAsync(object argument = null);

		/// <summary>
		/// Asks the running computation to stop; it completes as cancelled.
		/// </summary>
		void CancelAsync();
	}
}
