/*
 * Shows the progress of a computation in a fixed-size tool window, owned by the main window when
 * there is one. The window and its view model both listen to the computation, and the window
 * closes itself when the computation completes.
 */
using System;
using System.Windows;
using LorsaRa.Common.Computations;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// A small window showing the progress of a computation: its content is a
	/// <see cref="ComputationProgressViewModel"/> (shown with <see cref="System.Windows.Controls.ContentControl.ContentTemplate"/>),
	/// and it closes when the computation completes.
	/// </summary>
	public class ComputationProgressWindow : Window
	{
		readonly ComputationProgressViewModel _viewModel = new ComputationProgressViewModel();

		public ComputationProgressWindow()
		{
			SizeToContent = SizeToContent.WidthAndHeight;
			ResizeMode = ResizeMode.NoResize;
			WindowStyle = WindowStyle.ToolWindow;
			ShowInTaskbar = false;
			Owner = Application.Current?.MainWindow;
			WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
			Content = _viewModel;
		}

		public object Header
		{
			get => _viewModel.Header;
			set
			{
				_viewModel.Header = value;
				// The title mirrors the header's text, and is null when the header is null.
				Title = value?.ToString();
			}
		}

		public IComputation Computation
		{
			get => _viewModel.Computation;
			set
			{
				// Only one computation is watched at a time: the handler on the old one is removed
				// before the view model takes the new one.
				if (_viewModel.Computation != null)
				{
					_viewModel.Computation.ComputationCompleted -= OnComputationCompleted;
				}
				_viewModel.Computation = value;
				if (value != null)
				{
					value.ComputationCompleted += OnComputationCompleted;
				}
			}
		}

		void OnComputationCompleted(object sender, ComputationCompletedEventArgs e)
		{
			((IComputation)sender).ComputationCompleted -= OnComputationCompleted;
			// Close is queued on the window's dispatcher rather than called inside the handler, so
			// it runs on the window's thread after the handler returns.
			Dispatcher.BeginInvoke(new Action(Close));
		}

		protected override void OnClosed(EventArgs e)
		{
			// Setting null detaches both the window's and the view model's handlers before the
			// view model is cleared.
			Computation = null;
			_viewModel.Clear();
			base.OnClosed(e);
		}
	}
}
