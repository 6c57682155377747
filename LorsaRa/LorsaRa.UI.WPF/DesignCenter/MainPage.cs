using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LorsaRa.UI.WPF;

namespace LorsaRa.DesignCenter
{
	/// <summary>
	/// The main page of a design center application: the editors of its open projects.
	/// </summary>
	public class MainPage : MainPageBase
	{
		public MainPage()
		{
			ProjectsEditor = new ProjectsEditor();
			Content = ProjectsEditor;
		}

		public ProjectsEditor ProjectsEditor { get; }
	}

	/// <summary>
	/// The editors of the open projects, one tab each.
	/// </summary>
	public class ProjectsEditor : TabControl
	{
		/// <summary>
		/// The editor of the project shown, null when none is open.
		/// </summary>
		public ProjectEditor GetCurrentProjectEditor()
		{
			return SelectedContent as ProjectEditor ?? SelectedItem as ProjectEditor;
		}
	}

	/// <summary>
	/// The editor of a project: its view above a status bar.
	/// </summary>
	public class ProjectEditor : DockPanel
	{
		public ProjectEditor(object project)
		{
			Project = project;
			StatusBar = new StatusBar();
			SetDock(StatusBar, Dock.Bottom);
			Children.Add(StatusBar);
		}

		public object Project { get; }

		public StatusBar StatusBar { get; }
	}
}
