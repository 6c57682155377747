using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LorsaRa.Common;
using Settings = LorsaRa.UI.WPF.Properties.Settings;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// A WPF application started by its <see cref="AppInitialization"/>: the initialization
	/// runs at the start-up, before the main window is made; errors that nothing handles are
	/// logged and reported; the settings are saved at the exit.
	/// </summary>
	public abstract class ApplicationBase : Application
	{
		AppInitialization _initialization;

		protected ApplicationBase()
		{
			DispatcherUnhandledException += OnDispatcherUnhandledException;
			AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
			TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
			CultureSelector.CultureChanged += OnCultureSelectorCultureChanged;
		}

		/// <summary>
		/// The culture of the user interface.
		/// </summary>
		public CultureSelector CultureSelector => CultureSelector.Instance;

		/// <summary>
		/// The initialization of the application, made by <see cref="CreateInitializationClass"/>.
		/// </summary>
		public AppInitialization Initialization => _initialization;

		/// <summary>
		/// Makes the initialization of the application.
		/// </summary>
		protected abstract AppInitialization CreateInitializationClass();

		/// <summary>
		/// Called when the culture of the user interface changed.
		/// </summary>
		protected virtual void OnCultureChanged(CultureInfo oldCulture, CultureInfo newCulture)
		{
		}

		/// <summary>
		/// Called when another instance of the application was started with
		/// <paramref name="args"/>: brings the main window to the front.
		/// </summary>
		protected internal virtual void OnNextInstanceStarted(string[] args)
		{
			Window window = MainWindow;
			if (window == null)
			{
				return;
			}
			if (window.WindowState == WindowState.Minimized)
			{
				window.WindowState = WindowState.Normal;
			}
			window.Activate();
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
			Init();
		}

		/// <summary>
		/// Makes and runs the initialization; its work on the user interface thread is done when
		/// this returns.
		/// </summary>
		protected virtual void Init()
		{
			string culture = Settings.Default.Culture;
			if (!string.IsNullOrEmpty(culture))
			{
				try
				{
					CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(culture);
				}
				catch (CultureNotFoundException e)
				{
					ApplicationLog.Instance.AddException(e);
				}
			}
			_initialization = CreateInitializationClass();
			Task task = _initialization.Init();
			if (!task.IsCompleted)
			{
				var frame = new DispatcherFrame();
				task.ContinueWith(t => frame.Continue = false, TaskScheduler.Default);
				Dispatcher.PushFrame(frame);
			}
			task.GetAwaiter().GetResult();
		}

		/// <summary>
		/// Makes <paramref name="culture"/> the culture of the user interface, now and from the
		/// next start on.
		/// </summary>
		public void ChangeCulture(CultureInfo culture)
		{
			if (culture != null)
			{
				CultureSelector.Culture = culture;
			}
		}

		void OnCultureSelectorCultureChanged(object sender, LorsaRa.Common.Events.ValueEventArgs<CultureInfo> e)
		{
			CultureInfo culture = CultureSelector.Culture;
			Settings.Default.Culture = culture.Name;
			Settings.Default.Save();
			OnCultureChanged(e.Value, culture);
		}

		protected override void OnExit(ExitEventArgs e)
		{
			try
			{
				_initialization?.SaveUserSettings();
				Settings.Default.Save();
			}
			catch (Exception exception)
			{
				ApplicationLog.Instance.AddException(exception);
			}
			base.OnExit(e);
		}

		void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			Report(e.Exception);
			e.Handled = true;
		}

		void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Report(e.ExceptionObject as Exception);
		}

		void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			Report(e.Exception);
			e.SetObserved();
		}

		void Report(Exception exception)
		{
			if (exception == null)
			{
				return;
			}
			if (_initialization?.IssueReporter != null)
			{
				_initialization.IssueReporter.AddToLogAndSendReportAsync(exception);
			}
			else
			{
				ApplicationLog.Instance.AddException(exception);
			}
		}
	}
}
