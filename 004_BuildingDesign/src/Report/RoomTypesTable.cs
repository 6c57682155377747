using BuildingDesign.Project;
using System.Windows;

namespace BuildingDesign.Report
	{
	/// <summary>
	/// Room types table.
	/// </summary>
	/// <seealso cref="System.Windows.Documents.Section" />
	/// <seealso cref="LorsaRa.UI.WPF.Reports.IReportControl" />
	public class RoomTypesTable : System.Windows.Documents.Section, LorsaRa.UI.WPF.Reports.IReportControl
		{
		public static readonly DependencyProperty ProjectProperty =
			DependencyProperty.Register("Project", typeof(Project.Project),
				typeof(RoomTypesTable), new PropertyMetadata(null));

		public Project.Project Project
			{
			get => (Project.Project) GetValue(ProjectProperty);
			set => SetValue(ProjectProperty, value);
			}

		public void OnFlowDocumentReady()
			{
			// The room lookup result is not used further here.
			var allRooms = BuildingDesign.Project.Helper.FindSemanticPath(
				BuildingDesign.Project.Helper.Scene(Project), "Room", "Area", false);
			}

		public void OnPageConnected()
			{
			}

		public void OnPageDisconnected()
			{
			}
		}
	}
