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
		/// <summary>
		/// The editors of the open projects shown in the page, null while the page shows none.
		/// </summary>
		public ProjectsEditor ProjectsEditor => this.FindChild<ProjectsEditor>();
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
