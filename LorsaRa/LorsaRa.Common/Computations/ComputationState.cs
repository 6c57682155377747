using System;
using System.Threading;

namespace LorsaRa.Common.Computations
{
	/// <summary>
	/// The progress of a computation counted in steps, its message and its cancellation. The steps
	/// may be counted from several threads at once.
	/// </summary>
	public class ComputationState
	{
		int _stepsDone;
		volatile bool _cancelationPending;

		/// <summary>
		/// The number of steps of the computation.
		/// </summary>
		public int StepsTotal { get; set; }

		public int StepsDone => _stepsDone;

		/// <summary>
		/// The steps done in percent of <see cref="StepsTotal"/>, 0 to 100.
		/// </summary>
		public double Progress => StepsTotal <= 0 ? 0 : System.Math.Min(100.0, 100.0 * _stepsDone / StepsTotal);

		public string StateMessage { get; set; }

		public bool CancelationPending => _cancelationPending;

		/// <summary>
		/// The exception that cancelled the computation, null when none did.
		/// </summary>
		public Exception Exception { get; private set; }

		/// <summary>
		/// Counts one step done.
		/// </summary>
		public void IncrementProgress() => Interlocked.Increment(ref _stepsDone);

		/// <summary>
		/// Asks the computation to stop.
		/// </summary>
		public void Cancel() => _cancelationPending = true;

		/// <summary>
		/// Asks the computation to stop because of <paramref name="exception"/>; the first exception is kept.
		/// </summary>
		public void Cancel(Exception exception)
		{
			if (Exception == null)
			{
				Exception = exception;
			}
			_cancelationPending = true;
		}

		/// <summary>
		/// Clears the steps done and the cancellation before a new run.
		/// </summary>
		internal void Reset()
		{
			_stepsDone = 0;
			_cancelationPending = false;
			Exception = null;
		}
	}
}
