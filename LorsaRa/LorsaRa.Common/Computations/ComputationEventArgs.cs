using System;

namespace LorsaRa.Common.Computations
{
	public class ComputationCompletedEventArgs : EventArgs
	{
		public ComputationCompletedEventArgs(bool canceled, object result)
		{
			Canceled = canceled;
			Result = result;
		}

		/// <summary>
		/// True when the computation was cancelled or failed.
		/// </summary>
		public bool Canceled { get; }

		/// <summary>
		/// The result of the computation; the exception when it failed.
		/// </summary>
		public object Result { get; }
	}

	public class ComputationProgressEventArgs : EventArgs
	{
		public ComputationProgressEventArgs(double progress, string message)
		{
			Progress = progress;
			Message = message;
		}

		/// <summary>
		/// The progress in percent.
		/// </summary>
		public double Progress { get; }

		public string Message { get; }
	}
}
