/*
 * Dialog view model over a finished Tutorial; its close command navigates back.
 */
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.UI.WPF;
using BuildingDesign.Computations.Summary;
using BuildingDesign.Project;
using BuildingDesign.Project.Tree;
using BuildingDesign.Properties;
using System.Windows;

namespace BuildingDesign.Tutorials
{
	public class TutorialDoneViewModel : WindowViewModelBase<Tutorial>
	{
		protected override void InitCommands()
		{
			Commands.AddCloseCommand(OnClose);
		}

		private void OnClose()
		{
			NavigateBack();
		}
	}
}
