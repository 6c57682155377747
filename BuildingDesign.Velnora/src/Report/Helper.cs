using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using BuildingDesign.Report;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using BuildingDesign.Velnora.UsedLuminairesWizard;
using Metadata = LorsaRa.Common.Metadata;

namespace BuildingDesign.Velnora.Report
{
	/// <summary>
	/// The report of the artificial lighting: its settings, templates, and the items of the rooms
	/// and outdoor areas with their luminaires and evaluated points.
	/// </summary>
	public static class Helper
	{
		/// <summary>
		/// Whether the catalogue sheets of the luminaires show their UGR tables.
		/// </summary>
		public static readonly DynamicProperty ShowUGRTableProperty;

		/// <summary>
		/// Whether the rooms show the table of the positions of their luminaires.
		/// </summary>
		public static readonly DynamicProperty ShowLuminairePositionsTableProperty;

		public static readonly EnumToTextConverter LampsChangingToTextConverter = EnumToTextConverter.Create<LampsChanging>(Properties.Resources.LampsChanging_Individual, Properties.Resources.LampsChanging_Group);

		static Helper()
		{
			ShowUGRTableProperty = DynamicProperty.Register<bool>(name: "ShowUGRTable", defaultValue: false);
			Metadata.Name.SetValue(ShowUGRTableProperty.Metadata, new ResourceValue<string>("ShowUGRTable"), default, default);
			ShowLuminairePositionsTableProperty = DynamicProperty.Register<bool>(name: "ShowLuminairePositionsTable", defaultValue: true);
			Metadata.Name.SetValue(ShowLuminairePositionsTableProperty.Metadata, new ResourceValue<string>("ShowLuminairePositionsTable"), default, default);
		}

		public static DataTemplate LuminaireListReportTemplate => LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(Velnora), "LuminaireListReportTemplate");

		public static DataTemplate UsedLuminairesInRoomsReportTemplate => LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(Velnora), "UsedLuminairesInRoomsReportTemplate");

		public static DataTemplate LuminairesReportTemplate => LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(Velnora), "LuminairesReportTemplate");

		public static DataTemplate LuminairePositionsReportTemplate => LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(Velnora), "LuminairePositionsReportTemplate");

		/// <summary>
		/// The room and area types of the enabled rooms and areas of the project, each once.
		/// </summary>
		public static BuildingDesign.Room.RoomType[] GetRoomTypes(BuildingDesign.Project.Project project)
		{
			var scene = project.Scene();
			return scene.FindSemanticPath("Room").Concat(scene.FindSemanticPath("Area"))
				.Where(n => n.IsEnabledInStructure)
				.Select(n => n.RoomType())
				.Where(t => t != null)
				.Distinct()
				.ToArray();
		}

		/// <summary>
		/// The items of the rooms of a level: the header and floor plan, the luminaires used in the
		/// room and the evaluated points of artificial light.
		/// </summary>
		public static void AddRoomReportItems(ProjectViewModel projectViewModel, ISceneNode<Vector3> level, IList<Item> parentChildren, List<LuminaireData> usedLuminaires)
		{
			AddItems(projectViewModel, level.FindSemanticPath("Room"), parentChildren, usedLuminaires);
		}

		/// <summary>
		/// The items of the outdoor areas of the scene, as of the rooms.
		/// </summary>
		public static void AddAreaReportItems(ProjectViewModel projectViewModel, ISceneNode<Vector3> scene, IList<Item> parentChildren, List<LuminaireData> usedLuminaires)
		{
			AddItems(projectViewModel, scene.FindSemanticPath("Area"), parentChildren, usedLuminaires);
		}

		private static void AddItems(ProjectViewModel projectViewModel, IEnumerable<ISceneNode<Vector3>> roomsOrAreas, IList<Item> parentChildren, List<LuminaireData> usedLuminaires)
		{
			var project = projectViewModel.Model;
			foreach (var roomNode in roomsOrAreas.Where(r => r.IsEnabledInStructure))
			{
				Item roomItem = BuildingDesign.Report.Helper.SetupAreaHeaderAndFloorPlanItem(roomNode, parentChildren, projectViewModel);
				BuildingDesign.Report.Helper.RemoveDeletedOrDisabledSceneNodeItems(roomItem.Children, roomNode);

				var groups = roomNode.FindSemanticPath(BuildingDesign.Velnora.Helper.LuminaireGroupSemantic).OfType<LuminaireGroups.ILuminaireGroup>().Where(g => g.IsEnabledInStructure).ToList();
				var luminairesInRoom = usedLuminaires?.Where(l => groups.Any(g => g.Luminaire.EqualsWithOther(l.Luminaire))).ToList();
				var positionsItem = roomItem.Children.FirstOrDefault(i => i.Id == "LuminairePositions");
				if (!luminairesInRoom.IsNullOrEmpty() && ApplicationSettings.Instance.GetValue<bool>(ShowLuminairePositionsTableProperty))
				{
					if (positionsItem == null)
					{
						positionsItem = new Item(project, "LuminairePositions", true);
						roomItem.Children.Add(positionsItem);
					}
					positionsItem.Name = Properties.Resources.ShowLuminairePositionsTable;
					positionsItem.Data = Tuple.Create(roomNode, luminairesInRoom);
					positionsItem.DataTemplate = LuminairePositionsReportTemplate;
					positionsItem.SortIndex = Item.GetIndexOfNodeItem(roomNode, 140);
				}
				else if (positionsItem != null)
				{
					roomItem.Children.Remove(positionsItem);
				}

				BuildingDesign.Report.Helper.AddEvaluatedPointsGroups(roomNode, roomItem, project,
					node => (node as IEvaluatedPointsGroup)?.ObservedValue is VelnoraIlluminationValue or GlareRatingBase or RoadBrightness or EvaluatedPoints.ObservedValues.IlluminationNormal);
			}
		}
	}
}
