/*
 * Shows progress for a task that has not yet started and closes itself on the main thread when the
 * task ends. Clear also clears the deployment temp directory.
 */
using System.Threading.Tasks;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;

namespace BuildingDesign
{
	public class InstallationViewModel : BackgroundTaskViewModel
	{
		private InstallationViewModel(Task task, string title, string header)
			: base(task, title, header)
		{
		}

		public static InstallationViewModel CreateInstallationViewModel(Task task, string header)
		{
			InstallationViewModel viewModel = new InstallationViewModel(task, ApplicationInfo.Instance.Name, header);
			task.ContinueWith(delegate
			{
				viewModel.ExecuteCommand("Close", null);
			}, AppInitialization.Instance.MainThreadTaskScheduler);
			// The task must not have been started yet. The close continuation runs whatever the
			// task's outcome.
			task.Start(AppInitialization.Instance.BackgroundTaskScheduler);
			return viewModel;
		}

		public override void Clear()
		{
			base.Clear();
			DeploymentManager.Instance.ClearTempDirectoryAsync();
		}
	}
}
