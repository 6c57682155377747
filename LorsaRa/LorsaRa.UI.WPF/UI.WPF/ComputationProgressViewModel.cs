using System;
using LorsaRa.Common.Computations;
using LorsaRa.Common.MVVM;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// Follows a computation: the progress and message it reports, a header telling what is
	/// computed, and the cancelling of it. It is shown in a window of its own that does not block,
	/// so that the computation runs meanwhile; when the computation completes or is cancelled the
	/// window closes and completion is handed to <see cref="OnComputationCompleted(object, EventArgs)"/>.
	/// </summary>
	public class ComputationProgressViewModel : SimpleViewModelBase<object>
	{
		IComputation _computation;
		object _header;
		double _progress;
		string _message;
		bool _allowCancel = true;
		bool _preparingProgress;

		public ComputationProgressViewModel()
		{
			NavigationConfiguration.NavigationType = NavigationType.NewWindow;
			RefreshCommandsOnPropertyChange(nameof(AllowCancel));
			RefreshCommandsOnPropertyChange(nameof(Computation));
		}

		public IComputation Computation
		{
			get => _computation;
			set
			{
				var oldValue = _computation;
				if (SetValue(nameof(Computation), !ReferenceEquals(oldValue, value), value, ref _computation))
				{
					OnComputationChanged(oldValue, value);
				}
			}
		}

		public object Header
		{
			get => _header;
			set => SetValue(nameof(Header), !Equals(_header, value), value, ref _header);
		}

		/// <summary>
		/// The progress in percent.
		/// </summary>
		public double Progress
		{
			get => _progress;
			set => SetValue(nameof(Progress), _progress != value, value, ref _progress);
		}

		public string Message
		{
			get => _message;
			set => SetValue(nameof(Message), _message != value, value, ref _message);
		}

		public bool AllowCancel
		{
			get => _allowCancel;
			set => SetValue(nameof(AllowCancel), _allowCancel != value, value, ref _allowCancel);
		}

		/// <summary>
		/// True until the computation reports its first progress, and while it is cancelled.
		/// </summary>
		public bool PreparingProgress
		{
			get => _preparingProgress;
			set => SetValue(nameof(PreparingProgress), _preparingProgress != value, value, ref _preparingProgress);
		}

		protected override void InitCommands()
		{
			Commands.AddCancelCommand(Cancel, () => AllowCancel && Computation != null);
		}

		public virtual void Cancel()
		{
			var computation = Computation;
			if (computation != null)
			{
				AllowCancel = false;
				computation.CancelAsync();
			}
		}

		protected virtual void OnComputationChanged(IComputation oldValue, IComputation newValue)
		{
			if (oldValue != null)
			{
				oldValue.ProgressChanged -= OnProgressChanged;
				oldValue.ComputationCompleted -= OnCompleted;
			}
			if (newValue != null)
			{
				newValue.ProgressChanged += OnProgressChanged;
				newValue.ComputationCompleted += OnCompleted;
				Progress = 0;
				Message = null;
				AllowCancel = true;
				PreparingProgress = true;
			}
		}

		protected virtual void OnComputationCompleted(object sender, EventArgs e)
		{
			Computation = null;
		}

		public override void Clear()
		{
			Computation = null;
			base.Clear();
		}

		void OnProgressChanged(object sender, ComputationProgressEventArgs e)
		{
			if (AllowCancel)
			{
				PreparingProgress = false;
			}
			Progress = e.Progress;
			Message = e.Message;
		}

		void OnCompleted(object sender, ComputationCompletedEventArgs e)
		{
			NavigateBack();
			OnComputationCompleted(sender, e);
		}
	}
}
