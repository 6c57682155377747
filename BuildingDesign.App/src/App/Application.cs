/*
 * Starts the desktop app and manages its process-wide lifetime. Main first moves an older per-user
 * settings file into the current settings folder, then shows the splash, sets up application info
 * and deployment, and runs the app through a single-instance helper. Init holds a named mutex
 * until OnExit disposes it. File arguments from a later start are passed to the welcome page's
 * Drop command.
 */
using BuildingDesign.Bugs;
using BuildingDesign.Plugin;
using LorsaRa.Common;

using System;
using System.IO;
using System.Linq;
using System.Threading;
  using System.Windows;
using System.Configuration;
using LorsaRa.UI.WPF;

namespace BuildingDesign.App
{
	public class Application : ApplicationBase
	{
		Mutex _mutex;

		public Application()
		{
			ShutdownMode = ShutdownMode.OnMainWindowClose;
		}
     
		[STAThread]
		public static void Main(string[] args)
		{
			try
			{
				// copy user settings from another possible folder
				var path = Path.GetDirectoryName(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath);
				// The old file is two folders above the current settings folder, under a folder
				// named from the app name and a fixed suffix, then a version subfolder.
				var oldUserConfigPath = Path.Combine(Path.Combine(Path.Combine(Directory.GetParent(Directory.GetParent(path).FullName).FullName, nameof(BuildingDesign) + ".App.exe_StrongName_hdabh0vxj5l2e54u0rb1ueof1ollitcc"), "1.0.0.0"), @"user.config");
				var newUserConfigPath = Path.Combine(path, @"user.config");
				if (File.Exists(oldUserConfigPath))
				{
					// File.Copy fails if the target folder is missing, and it may not exist before
					// the first save.
					Directory.CreateDirectory(path);
					File.Copy(oldUserConfigPath, newUserConfigPath, overwrite: true);
					// Deleting the source after copying means the move runs only once.
					File.Delete(oldUserConfigPath);
				}
			}
			catch (Exception ex)
			{
				// Failures are logged and swallowed, so startup goes on with default settings.
				ApplicationLog.Instance.AddException(ex);
			}

			SplashWindow.ShowSplash();

			ApplicationInfo.Init(args);

			DeploymentManager.Instance = new DeploymentManager();

			new SingleInstanceApplicationHelper(new Application(), args).Run();
		}

		protected override AppInitialization CreateInitializationClass()
		{
			return new BuildingDesignInitialization(new BugSnagIssueReporter(), new PluginRepository());
		}

		protected override void OnCultureChanged(System.Globalization.CultureInfo oldCulture, System.Globalization.CultureInfo newCulture)
		{
			// The executable path is wrapped in double quotes before it is passed to the restart
			// helper.
			LorsaRa.UI.WPF.Helper.RestartCurrentProcessWithQuestion(ApplicationInfo.Instance.Name, null, "\"" + ApplicationInfo.Instance.Path + "\"");
		}

		protected override void Init()
		{
			// Asks for initial ownership of a named mutex and discards whether it was newly
			// created.
			_mutex = new Mutex(true, "BuildingDesign", out var _);

			base.Init();

			StartupUri = new Uri("pack://application:,,,/BuildingDesign.App;component/MainWindow.xaml", UriKind.RelativeOrAbsolute);
		}
    
		protected override void OnNextInstanceStarted(string[] args)
		{
			base.OnNextInstanceStarted(args);
			// The project files given to a second start open here, as files dropped on the main page.
			AppInitialization<BuildingDesignInitialization>.Instance.WelcomePage.ExecuteCommand("Drop", args.Where(File.Exists).ToArray());
		}

		protected override void OnExit(ExitEventArgs e)
		{
			// The welcome page keeps its settings before the user settings are saved.
			AppInitialization<BuildingDesignInitialization>.Instance?.WelcomePage?.Clear();
			base.OnExit(e);

			// The null check and reset stop a second exit from disposing the mutex twice.
			if (_mutex != null)
			{
				_mutex.Dispose();
				_mutex = null;
			}
		}
  }
}
