using BuildingDesign.Project;
using LorsaRa.Common.Collections;
using System.Linq;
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

		public RoomTypesTable()
			{
			LorsaRa.UI.WPF.Reports.Report.AddReportControl(this);
			}

		public Project.Project Project
			{
			get => (Project.Project) GetValue(ProjectProperty);
			set => SetValue(ProjectProperty, value);
			}

		public void OnFlowDocumentReady()
			{
			// A row each room type of the rooms (registered by the plugin that brings room types), its
			// columns the properties of the types. No path is forbidden: every path to a room passes
			// through Area, so forbidding it found no room.
			var roomTypeProperty = DynamicProperty.FromName("RoomType", typeof(Room.Room), false);
			if (Project is null || roomTypeProperty is null)
				return;
			var allRooms = BuildingDesign.Project.Helper.FindSemanticPath(
				BuildingDesign.Project.Helper.Scene(Project), "Room", (string) null, false);
			var roomTypes = allRooms.OfType<Room.Room>().Select(room => room.GetValue(roomTypeProperty, true) as Room.RoomType)
				.Where(roomType => roomType is not null).Distinct().ToArray();
			if (roomTypes.Length > 0)
				Blocks.Add(new LorsaRa.UI.WPF.Reports.ItemsPropertiesTable {
					Items = roomTypes, ItemsProperties = roomTypes.SelectMany(roomType => roomType.AvailableProperties).Distinct().ToArray() });
			}

		public void OnPageConnected()
			{
			}

		public void OnPageDisconnected()
			{
			}
		}
	}
