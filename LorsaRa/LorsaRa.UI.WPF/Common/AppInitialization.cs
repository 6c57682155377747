using System;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorsaRa.Common.Bugs;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.XML;
using LorsaRa.UI.WPF.MVVM;
using Microsoft.Extensions.DependencyInjection;
using Settings = LorsaRa.UI.WPF.Properties.Settings;

namespace LorsaRa.Common
{
	/// <summary>
	/// The start of an application: its services, task schedulers, user settings reader and
	/// writer and issue reporter, made in <see cref="OnInit"/>, then its user interface in
	/// <see cref="OnInitUI"/>.
	/// </summary>
	public abstract partial class AppInitialization
	{
		IServiceProvider _serviceProvider;

		protected AppInitialization(IssueReporter issueReporter)
		{
			IssueReporter = issueReporter;
			Instance = this;
		}

		/// <summary>
		/// The initialization of the running application.
		/// </summary>
		public static AppInitialization Instance { get; private set; }

		public IssueReporter IssueReporter { get; }

		/// <summary>
		/// The services of the application, built in <see cref="OnInit"/>.
		/// </summary>
		public IServiceProvider ServiceProvider => _serviceProvider;

		/// <summary>
		/// Raised before the service provider is built, so that the services can be added.
		/// </summary>
		public event EventHandler<ServiceCollection> BeforeServiceProviderBuild;

		/// <summary>
		/// Where the background work runs.
		/// </summary>
		public TaskScheduler BackgroundTaskScheduler { get; set; } = TaskScheduler.Default;

		/// <summary>
		/// Where the work that touches the user interface runs.
		/// </summary>
		public TaskScheduler MainThreadTaskScheduler { get; set; }

		/// <summary>
		/// Device pixels per device independent unit of the main window.
		/// </summary>
		public double DpiRatio
		{
			get
			{
				Visual visual = Application.Current?.MainWindow;
				return visual != null ? VisualTreeHelper.GetDpi(visual).PixelsPerDip : 1.0;
			}
		}

		/// <summary>
		/// The page shown in the main window.
		/// </summary>
		public Page MainPage { get; internal set; }

		/// <summary>
		/// Reads the user settings; <see cref="InitializeUserSettingsReader"/> makes it.
		/// </summary>
		public Reader UserSettingsReader { get; private set; }

		/// <summary>
		/// Writes the user settings; <see cref="InitializeUserSettingsWriter"/> makes it.
		/// </summary>
		public Writer UserSettingsWriter { get; private set; }

		protected virtual void InitializeUserSettingsReader()
		{
			UserSettingsReader = new Reader();
			UserSettingsReader.Activators[typeof(LorsaRa.UI.WPF.UserSettings.GridSettings).ToString()] = new LorsaRa.UI.WPF.UserSettings.GridSettings.Activator();
			UserSettingsReader.Activators[typeof(LorsaRa.UI.WPF.UserSettings.ToolBarTraySettings).ToString()] = new LorsaRa.UI.WPF.UserSettings.ToolBarTraySettings.Activator();
		}

		protected virtual void InitializeUserSettingsWriter()
		{
			UserSettingsWriter = new Writer();
		}

		/// <summary>
		/// Runs <see cref="OnInit"/> and then <see cref="OnInitUI"/>.
		/// </summary>
		public async Task Init()
		{
			await OnInit();
			OnInitUI();
		}

		/// <summary>
		/// Makes the services, the task schedulers, the navigation and the user settings reader
		/// and writer.
		/// </summary>
		protected virtual Task OnInit()
		{
			MainThreadTaskScheduler ??= TaskScheduler.FromCurrentSynchronizationContext();
			// Timers and watchers of the views raise their events on the main thread through it.
			LorsaRa.Common.Factories.Helper.Register<System.ComponentModel.ISynchronizeInvoke>(new LorsaRa.Common.Factories.DelegateFactory<LorsaRa.UI.WPF.DispatcherSynchronizer>(nameof(LorsaRa.UI.WPF.DispatcherSynchronizer), () => new LorsaRa.UI.WPF.DispatcherSynchronizer()));
			NavigationService.Current.SetWPFImplementations();
			BuildServiceProvider();
			InitializeUserSettingsReader();
			InitializeUserSettingsWriter();
			return Task.CompletedTask;
		}

		/// <summary>
		/// Makes the user interface of the application.
		/// </summary>
		public virtual void OnInitUI()
		{
		}

		void BuildServiceProvider()
		{
			var services = new ServiceCollection();
			services.AddSingleton(this);
			services.AddSingleton(GetType(), this);
			services.AddSingleton(NavigationService.Current);
			BeforeServiceProviderBuild?.Invoke(this, services);
			_serviceProvider = services.BuildServiceProvider();
		}

		/// <summary>
		/// Keeps the user settings of the application for its next start.
		/// </summary>
		public void SaveUserSettings()
		{
			DoSaveUserSettings();
		}

		partial void DoSaveUserSettings();

		/// <summary>
		/// A client of the mail server of the settings.
		/// </summary>
		public SmtpClient CreateSmtpClient()
		{
			return new SmtpClient(Settings.Default.SmtpHost, Settings.Default.SmtpPort);
		}

		#region Metadata

		/// <summary>
		/// Leaves the property out of the reports.
		/// </summary>
		protected static void DisablePropertyInReport(MetadataCollection metadata)
		{
			Metadata.IsEnabled.SetValue(metadata, false, null, "Report");
		}

		/// <summary>
		/// Leaves the property of <typeparamref name="T"/> out of the reports.
		/// </summary>
		protected static void DisablePropertyInReport<T>(MetadataCollection metadata)
		{
			Metadata.IsEnabled.SetValue(metadata, false, typeof(T), "Report");
		}

		/// <summary>
		/// Hides the property of <typeparamref name="T"/>.
		/// </summary>
		protected static void DisableProperty<T>(MetadataCollection metadata)
		{
			Metadata.IsEnabled.SetValue(metadata, false, typeof(T));
		}

		#endregion
	}

	/// <summary>
	/// The initialization of an application of type <typeparamref name="T"/>.
	/// </summary>
	public abstract class AppInitialization<T> : LorsaRa.UI.WPF.AppInitialization<LorsaRa.DesignCenter.MainPage, T> where T : AppInitialization<T>
	{
		protected AppInitialization(IssueReporter issueReporter)
			: base(issueReporter)
		{
		}
	}
}

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// The initialization of an application of type <typeparamref name="T"/> whose main page
	/// is a <typeparamref name="TPage"/>.
	/// </summary>
	public abstract class AppInitialization<TPage, T> : LorsaRa.Common.AppInitialization where TPage : Page where T : LorsaRa.Common.AppInitialization
	{
		protected AppInitialization(IssueReporter issueReporter)
			: base(issueReporter)
		{
		}

		public static new T Instance => LorsaRa.Common.AppInitialization.Instance as T;

		/// <summary>
		/// The main page, when it is a <typeparamref name="TPage"/>.
		/// </summary>
		public TPage Page => MainPage as TPage;
	}
}
