/*
 * Runs a tutorial as a timed slideshow over the main application while keeping the user's input
 * away from it. A one-shot thread-pool timer fires after each StepDuration and hands off to the
 * dispatcher. There OnTimerTick may hold the step back for a camera animation or narration, then
 * advances the model, performs the step, refreshes the neighbouring chapters and re-arms the
 * timer. Setting CurrentStepCommentary maps each comment to an mp3 file and plays the files in
 * sequence. A second timer every 25 ms claims newly opened windows, swallowing their mouse buttons
 * and turning Escape, Space and Right into Stop, Play/Pause and FastForward. Clear undoes all of
 * it and restores the main window geometry cached by SetMainWindowSize.
 */
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Modelling;
using BuildingDesign.Project;
using BuildingDesign.Services;
using global::LorsaRa.Modelling.Scene.Animations;
using global::LorsaRa.Modelling.Scene.Nodes;
using NAudio.Wave;
using System.Threading;
using System.Windows.Threading;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ViewModelBase = LorsaRa.UI.WPF.MVVM.ViewModelBase<BuildingDesign.Tutorials.Tutorial>;
using BuildingDesign.Properties;
using LorsaRa.UI.WPF;
using LorsaRa.Modelling.Scene;
using LorsaRa.Math.LinearAlgebra;
using System.Windows.Media.Animation;
using Duration = System.Windows.Duration;
using LorsaRa.Common.Collections;

namespace BuildingDesign.Tutorials
{
	public class ViewModel : ViewModelBase
	{
		/// <summary>
		/// Its change callback turns the new commentary list into narration files and starts them,
		/// so assigning this property is what starts a step's audio; like any dependency property,
		/// re-assigning the same list instance raises no callback.
		/// </summary>
		public static readonly DependencyProperty CurrentStepCommentaryProperty =
			DependencyProperty.Register(nameof(CurrentStepCommentary),
										typeof(IList<string>),
										typeof(ViewModel),
										new PropertyMetadata(OnCurrentChapterCommentaryChanged));

		public static readonly DependencyProperty IsPlayingProperty =
			DependencyProperty.Register(nameof(IsPlaying), typeof(bool), typeof(ViewModel),
										new PropertyMetadata(false));

		public static readonly DependencyProperty CurrentChapterProperty = 
			DependencyProperty.Register(nameof(CurrentChapter),
										typeof(Chapter), typeof(ViewModel), new PropertyMetadata());

		public static readonly DependencyProperty NextChapterProperty = 
			DependencyProperty.Register(nameof(NextChapter), typeof(Chapter), typeof(ViewModel), new PropertyMetadata(null));
		
		public static readonly DependencyProperty PreviousChapterProperty =
			DependencyProperty.Register(nameof(PreviousChapter), typeof(Chapter), typeof(ViewModel), new PropertyMetadata(null));

		/// <summary>
		/// Step interval in milliseconds, 1500 by default; its change callback zeroes _stepDuration
		/// and copies the value to the cursor animation duration.
		/// </summary>
		public static readonly DependencyProperty StepDurationProperty = 
			DependencyProperty.Register(nameof(StepDuration), typeof(int), typeof(ViewModel), new PropertyMetadata(1500, OnStepDurationChanged));

		/// <summary>
		/// Queue of narration files still to play; StartPlayingNextFile removes the head as it
		/// opens it.
		/// </summary>
		private List<string> _playList;
		private Mp3FileReader _currentFile;
		private WaveOut _player;
		/// <summary>
		/// Left, Top, Width, Height, WindowState, ActualWidth and ActualHeight of the main window
		/// before SetMainWindowSize moved it; Clear restores the first five.
		/// </summary>
		private Tuple<double, double, double, double, WindowState, double, double> _cachedWindowData;
		/// <summary>
		/// Windows whose input is currently swallowed; set to null by ReenableWindowInputEvents,
		/// after which DisableWindowInputEvents does nothing.
		/// </summary>
		private HashSet<Window> _windows;
		private Timer _timer;
		private Timer _windowsInputEventsTimer;
		private DispatcherOperation _dispatcherAction;
		private DispatcherOperation _windowsInputEventsDispatcherAction;
		/// <summary>
		/// StepDuration from before a fast-forward, or 0 when none is active; a nonzero value
		/// blocks another fast-forward and is restored when a chapter ends.
		/// </summary>
		private int _stepDuration;
		private readonly IHashService _hashService;

		public ViewModel(IHashService hashService)
		{
			_hashService = hashService;
			// No due time is given, so this timer stays idle until Start or OnPlay arms it, each
			// time for a single shot (period -1).
			_timer = new Timer(OnTimerTick);
			if (Application.Current != null)
			{
				_windowsInputEventsTimer = new Timer(OnDisableWindowsTimerTick, null, 0, 25);
			}

			_windows = new HashSet<Window>();

			if (Application.Current != null)
			{
				try
				{
					// If the audio device cannot be opened the error is only logged; _player stays
					// null and every narration path then skips playback.
					_player = new WaveOut();
					_player.PlaybackStopped += OnPlaybackStopped;
				}
				catch (Exception ex)
				{
					ApplicationLog.Instance.AddException(ex);
				}
			}
		}

		public event EventHandler Tick;

		public Chapter CurrentChapter
		{
			get => (Chapter)GetValue(CurrentChapterProperty);
			set => SetValue(CurrentChapterProperty, value);
		}

		public Chapter NextChapter
		{
			get => (Chapter)GetValue(NextChapterProperty);
			set => SetValue(NextChapterProperty, value);
		}

		public Chapter PreviousChapter
		{
			get => (Chapter)GetValue(PreviousChapterProperty);
			set => SetValue(PreviousChapterProperty, value);
		}

		public bool IsPlaying
		{
			get => (bool)GetValue(IsPlayingProperty);
			set => SetValue(IsPlayingProperty, value);
		}

		public int StepDuration
		{
			get => (int)GetValue(StepDurationProperty);
			set => SetValue(StepDurationProperty, value);
		}

		public IList<string> CurrentStepCommentary
		{
			get => (IList<string>)GetValue(CurrentStepCommentaryProperty);
			set => SetValue(CurrentStepCommentaryProperty, value);
		}

		public static double TutorialWindowWidth => 300;

		/// <summary>
		/// Target rect example: a work area at (0,0) of height 1040 with a maximized width of 1936
		/// gives (-10, 0, 1636, 1047), leaving 300 units on the right for the tutorial window.
		/// </summary>
		public Rect SetMainWindowSize(Window window, out Storyboard storyBoard)
		{
			var workArea = SystemParameters.WorkArea;
			var screenRect = new Rect(workArea.Left - 10, workArea.Top,
									  SystemParameters.MaximizedPrimaryScreenWidth - TutorialWindowWidth,
									  workArea.Height + 7);

			var oldPosition = new Point(window.Left, window.Top);
			_cachedWindowData = Tuple.Create(oldPosition.X, oldPosition.Y, window.Width, window.Height, window.WindowState, window.ActualWidth, window.ActualHeight);
			var wasMaximized = window.WindowState == WindowState.Maximized;
			// For a maximized window, oldPosition is moved along with the window, so the animation
			// starts from the un-maximized geometry rather than the maximized one.
			if (wasMaximized)
			{
				oldPosition.X = window.Left = screenRect.Left;
				oldPosition.Y = window.Top = screenRect.Top;
				window.Width = workArea.Width;
				window.Height = screenRect.Height;
				window.MinHeight = screenRect.Height;
			}

			window.WindowState = WindowState.Normal;

			if (wasMaximized)
			{
				oldPosition.X = window.Left = screenRect.Left;
				oldPosition.Y = window.Top = screenRect.Top;
				window.Width = workArea.Width;
				window.Height = screenRect.Height;
				window.MinHeight = screenRect.Height;
			}

			// The animation goes 3 units taller than the returned rect.
			storyBoard = CreateWindowPositionAnimation(oldPosition.X, oldPosition.Y, window.ActualWidth, window.ActualHeight,
													   screenRect.Left, screenRect.Top, screenRect.Width, screenRect.Height + 3);
			return screenRect;
		}

		public void Start()
		{
			// After Clear the timer is disposed and null, so a cleared instance cannot be started
			// again.
			if (Model == null || _timer == null ) return;

			var culture = Helper.GetNeutralCulture(CultureInfo.CurrentCulture);
			CurrentStepCommentary = Model.GetCurrentStepCommentary(culture);

			// Arms the first tick one StepDuration from now.
			_timer.Change(StepDuration, -1);
			DisableWindowInputEvents();
			Helper.CursorPositionAnimationDuration = StepDuration;

			IsPlaying = true;
			UpdateChapters();
		}

		public override void Clear()
		{
			// A missing model makes Clear a no-op, so calling it again (for example from OnStop
			// and then from the tick) does nothing more.
			if (Model == null ) return;

			// Timers are stopped before handlers are removed, so no pending tick can claim windows
			// again.
			ClearTimer();

			ClearDisableWindowTimer();
			
			ReenableWindowInputEvents();

			if(Model != null )
			{
				Model.Clear();
				Model = null;
			}

			PreviousChapter = null;
			CurrentChapter = null;
			NextChapter = null;
			base.NavigateBack(null);
			AdornerManager.Instance.RemoveAdorner();
			base.Clear();
			LorsaRa.UI.WPF.MVVM.Helper.SetWPFImplementations(LorsaRa.Common.MVVM.NavigationService.Current);

			// WindowState is restored before the bounds, and the minimum sizes raised during the
			// tutorial are reset to 0.
			if (Application.Current?.MainWindow != null && _cachedWindowData != null)
			{
				var mainWindow = Application.Current.MainWindow;
				mainWindow.WindowState = _cachedWindowData.Item5;
				mainWindow.Left = _cachedWindowData.Item1;
				mainWindow.Top = _cachedWindowData.Item2;
				mainWindow.Width = _cachedWindowData.Item3;
				mainWindow.Height = _cachedWindowData.Item4;
				mainWindow.MinWidth = 0;
				mainWindow.MinHeight = 0;
			}

			if( _player != null )
			{
				_player.Dispose();
				_player = null;
			}

			if( _currentFile != null )
			{
				_currentFile.Dispose();
				_currentFile = null;
			}

			IsPlaying = false;
		}

		private void ClearTimer()
		{
			if (_timer == null) return;

			// A tick already queued on the dispatcher is aborted so it cannot run after the timer
			// is gone.
			if( _dispatcherAction != null )
			{
				_dispatcherAction.Abort();
				_dispatcherAction = null;
			}

			_timer.Change(-1, -1);
			_timer.Dispose();
			_timer = null;
		}

		private void ReenableWindowInputEvents()
		{
			if (_windows == null) return;
			foreach (Window window in _windows)
			{
				RegisterWindowHandlers(window, false);
			}
			_windows.Clear();
			_windows = null;
		}

		private void ClearDisableWindowTimer()
		{
			if( _windowsInputEventsDispatcherAction != null )
			{
				_windowsInputEventsDispatcherAction.Abort();
				_windowsInputEventsDispatcherAction = null;
			}

			if( _windowsInputEventsTimer != null )
			{
				_windowsInputEventsTimer.Change(-1, -1);
				_windowsInputEventsTimer.Dispose();
				_windowsInputEventsTimer = null;
			}
		}

		protected override void InitCommands()
		{
			Commands.Add(OnPlay, OnCanPlay, "Play", Resources.Play, null);
			Commands.Add(OnPause, OnCanPause, "Pause", Resources.Pause, null);
			Commands.Add(OnStop, OnCanStop, "Stop", Resources.Stop, null);
			Commands.Add(OnFastForward, OnCanFastForward, "FastForward", "→", null);
		}

		private void RegisterWindowHandlers(Window window, bool register)
		{
			ValidationHelper.ValidateNonNullArgument(window, nameof(window));
			// Handlers are always detached first, so a window never gets them twice; passing false
			// only detaches them.
			window.PreviewKeyDown -= OnKeyboardEvent;
			window.PreviewKeyUp -= OnKeyboardEvent;
			window.PreviewMouseDown -= OnMouseEvent;
			window.PreviewMouseUp -= OnMouseEvent;
			if (register)
			{
				window.PreviewKeyDown += OnKeyboardEvent;
				window.PreviewKeyUp += OnKeyboardEvent;
				window.PreviewMouseDown += OnMouseEvent;
				window.PreviewMouseUp += OnMouseEvent;
			}
		}

		private void OnMouseEvent(object sender, MouseButtonEventArgs e)
		{
			// Every mouse button press and release on a claimed window is swallowed in the preview
			// phase, before any control sees it.
			e.Handled = true;
		}

		private void OnKeyboardEvent(object sender, KeyEventArgs e)
		{
			// All keys are swallowed; only key-down of Escape, Space and Right is turned into a
			// command.
			e.Handled = true;
			if (e.IsUp)
				return;
			if (e.Key == Key.Escape)
			{
				ExecuteCommand("Stop", null);
			}
			else if (e.Key == Key.Space)
			{
				if (IsPlaying)
					ExecuteCommand("Pause", null);
				else
					ExecuteCommand("Play", null);
			}
			else if (e.Key == Key.Right)
			{
				ExecuteCommand("FastForward", null);
			}
		}

		private bool OnCanFastForward()
		{
			// Fast-forward is allowed only while playing, when there is a chapter after the
			// current one and no fast-forward is already running.
			if (!IsPlaying || NextChapter == null)
				return false;
			if (_stepDuration > 0)
				return false;
			return true;
		}

		private void OnFastForward()
		{
			var duration = StepDuration;
			StepDuration /= 3;
			_stepDuration = duration;
			CommandManager.InvalidateRequerySuggested();
		}

		#region Play

		private bool OnCanPlay()
		{
			return !IsPlaying;
		}

		private void OnPlay()
		{
			IsPlaying = true;
			_timer.Change(StepDuration, -1);
			// Only narration that was paused is resumed; a stopped or finished player is left
			// alone.
			if (_player != null && _player.PlaybackState == PlaybackState.Paused)
			{
				_player.Play();
			}
			CommandManager.InvalidateRequerySuggested();
		}

		#endregion

		#region Pause

		private bool OnCanPause()
		{
			return IsPlaying;
		}

		private void OnPause()
		{
			IsPlaying = false;
			_timer.Change(-1, -1);
			if (_player != null)
			{
				_player.Pause();
			}
			CommandManager.InvalidateRequerySuggested();
		}

		#endregion

		#region Stop

		private bool OnCanStop()
		{
			return true;
		}

		private void OnStop()
		{
			if (_timer == null) return;
			IsPlaying = false;
			_timer.Change(-1, -1);
			Clear();
		}

		#endregion

		private void OnTimerTick(object state)
		{
			// Runs on a thread-pool thread, so the step is marshalled to the dispatcher; the
			// operation is kept so ClearTimer can abort it.
			_dispatcherAction = Dispatcher.BeginInvoke(new Action(() => OnTimerTick()));
		}

		private void OnDisableWindowsTimerTick(object state)
		{
			// Sent at Send priority every 25 ms so windows opened by a step are claimed almost at
			// once.
			_windowsInputEventsDispatcherAction =
				Dispatcher.BeginInvoke(new Action(() =>
				{
					DisableWindowInputEvents();
					_windowsInputEventsDispatcherAction = null;
				}), DispatcherPriority.Send);
		}

		private void UpdateChapters()
		{
			var chapters = Model?.Chapters;
			if (chapters == null) return;
			var index = Model.ChapterIndex;
			// Out-of-range indexes give null. Example: index 0 of three chapters gives Previous
			// null, Current chapters[0], Next chapters[1].
			PreviousChapter = GetChapter(chapters, index - 1);
			CurrentChapter = GetChapter(chapters, index);
			NextChapter = GetChapter(chapters, index + 1);
		}

		private Chapter GetChapter(IList<Chapter> chapters, int index)
		{
			if (index >= 0 && index < chapters.Count)
				return chapters[index];
			return null;
		}

		private void OnTimerTick()
		{ 
			try
			{
				if (!IsPlaying || _timer == null)
				{
					return;
				}

				CommandManager.InvalidateRequerySuggested();

				var end = Model.StepForwardWillMoveToNextChapter();

				// The step is held back and the timer re-armed while the camera animates, or while
				// narration plays and the next step would open a new chapter.
				if (WaitBecauseOfCameraAnimation() || WaitBecauseOfPlayer(end))
				{
					_timer.Change(StepDuration, -1);
					return;
				}

				// At a chapter end the adorner is removed and any fast-forward ends by restoring
				// the saved duration.
				if (end)
				{
					AdornerManager.Instance.RemoveAdorner();
					if (_stepDuration > 0)
					{
						StepDuration = _stepDuration;
						_stepDuration = 0;
					}
				}

				bool cancel = false;
				bool lastStep = false;
				var stepToPlay = Model.GetStepToPlay();

				if (stepToPlay != null)
				{
					// A false return means the last step; it is still performed, then the tutorial
					// ends.
					if (Model.StepForward())
					{
						var culture = Helper.GetNeutralCulture(CultureInfo.CurrentCulture);
						CurrentStepCommentary = Model.GetCurrentStepCommentary(culture);
					}
					else
					{
						cancel = true;
						lastStep = true;
					}

					// With no application the timer is paused while the step runs, so the next
					// interval counts from the step's end. Otherwise it is re-armed first.
					if (Application.Current == null) // designer mode, no main window - means no dispatcher
					{
						_timer.Change(-1, -1);
						// A step that fails is undone in the model and the exit is cancelled, so
						// the next tick tries the same step again.
						if (!stepToPlay.DoTheStep(CurrentChapter))
						{
							cancel = false;
							Model.StepBackward();
						}
						_timer.Change(StepDuration, -1);
					}
					else
					{
						_timer.Change(StepDuration, -1);
						if (!stepToPlay.DoTheStep(CurrentChapter))
						{
							cancel = false;
							Model.StepBackward();
						}
					}
				}
				else
				{
					cancel = true;
					lastStep = true;
				}

				if (Tick != null)
					Tick(this, EventArgs.Empty);

				if (cancel)
				{
					// Timers and input capture are released before navigating to the completion
					// view, which is titled with the tutorial name, and Clear then tears down the
					// rest.
					if (lastStep)
					{
						ClearDisableWindowTimer();
						ClearTimer();
						ReenableWindowInputEvents();
						var newModel = new TutorialDoneViewModel();
						newModel.WindowTitle = Model?.Name ?? string.Empty;
						NavigationService.Current.NavigateTo(newModel, true);
					}
					Clear();
					return;
				}

				// The step or a Tick handler may have cleared the view model, which nulls _timer.
				if (_timer == null)
				{
					return;
				}

				UpdateChapters();
				DisableWindowInputEvents();

				_dispatcherAction = null; //mark this async operation as completed
			}
			catch (Exception exc)
			{
				// Any failure during a tick is logged and ends the tutorial.
				ApplicationLog.Instance.AddException(exc);
				Clear();
			}
		}

		private bool WaitBecauseOfCameraAnimation()
		{
			var pvm = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.CurrentProjectViewModel as ProjectViewModel;
			if(pvm != null)
			{
				// The camera of the current project's render window; any animation registered for
				// it makes the tutorial wait.
				ICameraNode<Vector3> camera = ((SceneViewerHost<Vector3>)pvm.SceneEditor)?.CurrentRenderWindow?.SceneViewer?.Camera;
				if (camera != null && pvm.AnimationManager.GetObjectAnimation<IObjectAnimation>(camera) != null )
					return true;
			}
			return false;
		}

		private bool WaitBecauseOfPlayer(bool willChangeChapter)
		{
			if (_player != null)
			{
				// Narration never delays steps within a chapter, only the move into the next
				// chapter.
				if (willChangeChapter && _player.PlaybackState == PlaybackState.Playing)
				{
					return true;
				}
			}
			return false;
		}

		private void DisableWindowInputEvents()
		{
			if (Application.Current == null || _windows == null) return;
			foreach (Window window in Application.Current.Windows.OfType<Window>())
			{
				// Only windows not yet claimed and not part of the tutorial get the handlers; each
				// is focused once so keys reach a window with handlers.
				if (!Helper.IsTutorialWindow(window) && !_windows.Contains(window))
				{
					_windows.Add(window);

					RegisterWindowHandlers(window, true);
					window.Focus();
				}
			}
		}

		private void StartCommentPlayback(IList<string> commentSoundFiles)
		{
			// An empty list returns before Stop, so narration already playing is not interrupted.
			if (commentSoundFiles.IsNullOrEmpty() || _player == null)
				return;

			_player.Stop();
			// The list is copied because playback consumes it from the front.
			_playList = commentSoundFiles.ToList();
			StartPlayingNextFile();
			if (_currentFile != null)
				_player.Play();
		}

		private void StartPlayingNextFile()
		{
			if( _playList.Count == 0 || _player == null )
			{
				return;
			}

			// The previous reader is disposed before the next file is opened.
			_currentFile?.Dispose();

			try
			{
				_currentFile = new Mp3FileReader(_playList[0]);
			}
			catch (Exception ex)
			{
				// A narration that was not downloaded is not played, nor the rest of its step's; the tour goes on.
				ApplicationLog.Instance.AddException(ex);
				_currentFile = null;
				_playList.Clear();
				return;
			}
			_playList.RemoveAt(0);
			// When this file finishes, PlaybackStopped calls back here for the next one, so the
			// queue plays in order until empty.
			_player.Init(_currentFile);
			_player.Play();
		}

		private void OnPlaybackStopped(object sender, StoppedEventArgs e)
		{
			StartPlayingNextFile();
		}

		/// <summary>
		/// Six 500 ms cubic ease-out animations on position, size and minimum size;
		/// FillBehavior.Stop makes each property fall back to its local value at the end, so the
		/// animation alone does not leave the window at the target.
		/// </summary>
		private static Storyboard CreateWindowPositionAnimation(double oldLeft, double oldTop, double oldWidth, double oldHeight,
																double left, double top, double width, double height)
		{
			Duration duration = new Duration(new TimeSpan(0, 0, 0, 0, 500));
			CubicEase easing = new CubicEase { EasingMode = EasingMode.EaseOut };

			DoubleAnimation animationX = new DoubleAnimation(oldLeft, left, duration, FillBehavior.Stop) { EasingFunction = easing };
			DoubleAnimation animationY = new DoubleAnimation(oldTop, top, duration, FillBehavior.Stop) { EasingFunction = easing };
			DoubleAnimation animationW = new DoubleAnimation(oldWidth, width, duration, FillBehavior.Stop) { EasingFunction = easing };
			DoubleAnimation animationH = new DoubleAnimation(oldHeight, height, duration, FillBehavior.Stop) { EasingFunction = easing };
			DoubleAnimation animationMinW = new DoubleAnimation(oldWidth, width, duration, FillBehavior.Stop) { EasingFunction = easing };
			DoubleAnimation animationMinH = new DoubleAnimation(oldHeight, height, duration, FillBehavior.Stop) { EasingFunction = easing };

			Storyboard.SetTargetProperty(animationX, new PropertyPath(Window.LeftProperty));
			Storyboard.SetTargetProperty(animationY, new PropertyPath(Window.TopProperty));
			Storyboard.SetTargetProperty(animationW, new PropertyPath(Window.WidthProperty));
			Storyboard.SetTargetProperty(animationH, new PropertyPath(Window.HeightProperty));
			Storyboard.SetTargetProperty(animationMinW, new PropertyPath(Window.MinWidthProperty));
			Storyboard.SetTargetProperty(animationMinH, new PropertyPath(Window.MinHeightProperty));

			Storyboard storyboard = new Storyboard();
			storyboard.Children.Add(animationX);
			storyboard.Children.Add(animationY);
			storyboard.Children.Add(animationW);
			storyboard.Children.Add(animationH);
			storyboard.Children.Add(animationMinW);
			storyboard.Children.Add(animationMinH);
			return storyboard;
		}

		private static void OnCurrentChapterCommentaryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var viewModel = d as ViewModel;
			List<string> fileNames = new List<string>();
			var commentary = viewModel.CurrentStepCommentary;
			var modelId = viewModel.Model?.Id;
			if (commentary != null && !string.IsNullOrEmpty(modelId))
			{
				// Each comment is hashed to a file name and stored as an mp3 under a folder for
				// the tutorial id and neutral culture; with no commentary or id the list stays
				// empty and playback is not started.
				var prefix = Helper.CreateLocalFolderPath($"{modelId}", Helper.GetNeutralCulture(CultureInfo.CurrentCulture));
				foreach (var comment in commentary)
				{
					fileNames.Add(Path.Combine(prefix, viewModel._hashService.HashStringWithoutApplicationNameSufix(comment) + ".mp3"));
				}
			}
			viewModel.StartCommentPlayback(fileNames);
		}

		private static void OnStepDurationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as ViewModel)._stepDuration = 0;
			Helper.CursorPositionAnimationDuration = (d as ViewModel).StepDuration;
		}
	}
}
