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
		readonly ProjectsEditor _noProjectsEditor = new ProjectsEditor();

		/// <summary>
		/// The editors of the open projects shown in the page; while the page shows none (or not
		/// yet), an empty one, which has no current project editor.
		/// </summary>
		public ProjectsEditor ProjectsEditor => this.FindChild<ProjectsEditor>() ?? _noProjectsEditor;
	}

	/// <summary>
	/// The editors of the open projects, one tab each; the selected tab shows the editor of the
	/// current project.
	/// </summary>
	public class ProjectsEditor : TabControl
	{
		/// <summary>
		/// The editor of the project shown, null when none is open.
		/// </summary>
		public ProjectEditor GetCurrentProjectEditor()
		{
			return this.FindChild<ProjectEditor>();
		}
	}

	/// <summary>
	/// The editor of a project: its view above a status bar.
	/// </summary>
	public abstract class ProjectEditor : Control
	{
		public abstract object Project { get; }

		public abstract StatusBar StatusBar { get; }
	}
}
