using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Factories;
using LorsaRa.Common.MVVM;
using LorsaRa.Data;
using LorsaRa.Data.FTP;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Products.Electrical;
using BuildingDesign.CAD;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Plugin;
using BuildingDesign.Project;
using BuildingDesign.Services;
using BuildingDesign.Velnora.DatabaseEditor;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using BuildingDesign.Velnora.LuminaireGroups;
using BuildingDesign.Velnora.Room;
using BuildingDesign.Velnora.UsedLuminairesWizard;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingDesign.Velnora;

/// <summary>
/// The commands of the plugin: those of its menus and of the context menus of the nodes.
/// </summary>
public partial class Velnora
{
	private const string LuminairesMenuGroupId = "Luminaires";

	/// <summary>
	/// The length of a new road.
	/// </summary>
	private const double NewRoadLength = 60;

	/// <summary>
	/// The width of a new crosswalk.
	/// </summary>
	private const double NewCrosswalkWidth = 4;

	public override void FillPluginCommands(Dictionary<string, List<ToolBarCommands>> pluginCommands, ProjectViewModel projectViewModel)
	{
		base.FillPluginCommands(pluginCommands, projectViewModel);
		AddPluginCommands(pluginCommands, MenuGroup.BuildingGroupId,
			new PluginCommand(projectViewModel, OnAddCompleteVelnoraRoom, null, "AddCompleteVelnoraRoom", Properties.Resources.AddCompleteVelnoraRoom),
			new PluginCommand(projectViewModel, OnAddRoad, null, "AddRoad", Properties.Resources.AddRoad),
			new PluginCommand(projectViewModel, OnAddCrosswalk, p => p.FindSuitableParent(Helper.CrosswalkSemantic) != null, "AddCrosswalk", Properties.Resources.AddCrosswalk));
		AddPluginCommands(pluginCommands, LuminairesMenuGroupId,
			new PluginCommand(projectViewModel, p => StartLuminaireGroupFactory(p, null, 0), p => p.FindSuitableParent(Helper.LuminaireGroupSemantic) != null, "AddLuminaireGroup", Properties.Resources.AddLuminaireGroup),
			new PluginCommand(projectViewModel, OnShowLuminaireDatabaseEditor, null, "ShowLuminaireDatabaseEditor", Properties.Resources.ShowLuminaireDatabaseEditor),
			new PluginCommand(projectViewModel, p => NavigationService.Current.NavigateTo(new UpdateDatabasesViewModel(false), false), null, "UpdateDatabases", Properties.Resources.UpdateDatabases),
			new PluginCommand<IList<object>>(projectViewModel, OnReplenishMissingEvaluatedPointsGroups, null, "ReplenishMissingEvaluatedPointsGroups", BuildingDesign.Properties.Resources.ReplenishMissingEvaluatedPointsGroups),
			new PluginCommand<IList<object>>(projectViewModel, OnToGridLuminaireGroup, null, "ToGridLuminaireGroup", Properties.Resources.ToGridLuminaireGroup),
			new PluginCommand<IList<object>>(projectViewModel, OnToCustomLuminaireGroup, null, "ToCustomLuminaireGroup", Properties.Resources.ToNonGridLuminaireGroup),
			new PluginCommand<IList<object>>(projectViewModel, OnToBindingLuminaireGroup, null, "ToBindingLuminaireGroup", Properties.Resources.ToBindingLuminaireGroup),
			new PluginCommand<IList<object>>(projectViewModel, OnExportLuminairesToCAD, null, "ExportLuminairesToCAD", Properties.Resources.ExportLuminairesToCAD),
			new PluginCommand<IList<object>>(projectViewModel, OnImportLuminairesFromCAD, null, "ImportLuminairesFromCAD", Properties.Resources.ImportLuminairesFromCAD),
			new PluginCommand<IList<object>>(projectViewModel, OnSetComputationModeValue, null, "SetComputationModeValue", Properties.Resources.SetComputationModeValues));
	}

	/// <summary>
	/// The scene nodes among <paramref name="items"/>, else among the selected items.
	/// </summary>
	private static ISceneNode<Vector3>[] SelectedNodes(ProjectViewModel projectViewModel, IList<object> items)
	{
		return (items ?? (IList<object>)projectViewModel.Model.SelectedItems).OfType<ISceneNode<Vector3>>().ToArray();
	}

	private static void OnAddCompleteVelnoraRoom(ProjectViewModel projectViewModel)
	{
		_isCompleteRoom = true;
		try
		{
			projectViewModel.ExecuteCommand(ProjectViewModel.AddRoom, null);
		}
		finally
		{
			_isCompleteRoom = false;
		}
	}

	private static void OnReplenishMissingEvaluatedPointsGroups(ProjectViewModel projectViewModel, IList<object> items)
	{
		using (projectViewModel.Model.ActionStack.BeginTransaction(BuildingDesign.Properties.Resources.ReplenishMissingEvaluatedPointsGroups))
		{
			foreach (var room in FindRoomsForReplenishMissingEvaluatedPointsGroups(SelectedNodes(projectViewModel, items)))
				AddEvaluatedPointsGroup(projectViewModel, room);
		}
	}

	/// <summary>
	/// A grid of illuminance points over the floor of the room, as the evaluated points group
	/// wizard lays it out.
	/// </summary>
	private static void AddEvaluatedPointsGroup(ProjectViewModel projectViewModel, ISceneNode<Vector3> room)
	{
		var group = GridEvaluatedPointsGroupInRoom.CreateInitialized(EvaluatedPoints.ObservedValues.IlluminationNormal.CreateInitialized(), projectViewModel.Model.GetLayer(Project.Project.EvaluatedPointsLayerId));
		room.Children.Add(group);
		group.SurfaceNode = (room as BuildingDesign.Room.Room)?.GetFirstFloorNode();
		group.Configure(ApplicationSettings.Instance.GetValue<ConfigurationData>(BuildingDesign.Helper.EvaluatedPointsGroupConfigurationProperty));
		group.Height = ApplicationSettings.Instance.GetValue<double>(BuildingDesign.Helper.EvaluatedPointsGroupHeightProperty);
		projectViewModel.OnNodeCreated(group);
	}

	#region Luminaire groups

	/// <summary>
	/// Puts <paramref name="newGroup"/> in the place of <paramref name="group"/> and selects it.
	/// </summary>
	private static void ReplaceLuminaireGroup(ProjectViewModel projectViewModel, ISceneNode<Vector3> group, ISceneNode<Vector3> newGroup, string actionName)
	{
		using (projectViewModel.Model.ActionStack.BeginTransaction(actionName))
		{
			var parent = group.Parent;
			newGroup.Name = group.Name;
			parent.Children.Insert(parent.Children.IndexOf(group), newGroup);
			parent.Children.Remove(group);
			projectViewModel.Model.SelectedItems.SetFrom(newGroup);
		}
	}

	/// <summary>
	/// The luminaire of the group laid out in a grid over the floor of its room.
	/// </summary>
	private static void OnToGridLuminaireGroup(ProjectViewModel projectViewModel, IList<object> items)
	{
		if (SelectedNodes(projectViewModel, items).OfType<CustomLuminaireGroup>().FirstOrDefault() is not { } custom)
			return;
		var grid = GridLuminaireGroupInRoom.CreateInitialized(custom.Layer);
		ReplaceLuminaireGroup(projectViewModel, custom, grid, Properties.Resources.ToGridLuminaireGroup);
		grid.Luminaire = custom.Luminaire;
	}

	/// <summary>
	/// The luminaires of the grid, each to be moved on its own.
	/// </summary>
	private static void OnToCustomLuminaireGroup(ProjectViewModel projectViewModel, IList<object> items)
	{
		if (SelectedNodes(projectViewModel, items).OfType<GridLuminaireGroupInRoom>().FirstOrDefault() is not { } grid)
			return;
		var custom = new CustomLuminaireGroup(grid.Name, grid.Layer) { Transformation = grid.Transformation, Template = grid.Template };
		foreach (var child in grid.Children)
		{
			var luminaire = (ISceneNode<Vector3>)child.Clone(SceneNodeCloningContext.with(false));
			luminaire.SetIsGenerated(false);
			custom.Children.Add(luminaire);
		}
		ReplaceLuminaireGroup(projectViewModel, grid, custom, Properties.Resources.ToNonGridLuminaireGroup);
	}

	/// <summary>
	/// The luminaires of the group bound by symmetries.
	/// </summary>
	private static void OnToBindingLuminaireGroup(ProjectViewModel projectViewModel, IList<object> items)
	{
		if (SelectedNodes(projectViewModel, items).OfType<CustomLuminaireGroup>().FirstOrDefault() is not { } custom)
			return;
		var binding = new BindingLuminaireGroup(custom.Name, custom.Layer) { Transformation = custom.Transformation, Template = custom.Template };
		var luminaires = custom.Children.ToArray();
		custom.Children.Clear();
		binding.Children.Add(luminaires);
		ReplaceLuminaireGroup(projectViewModel, custom, binding, Properties.Resources.ToBindingLuminaireGroup);
	}

	/// <summary>
	/// The computation modes the selected luminaires light in, and how much.
	/// </summary>
	private static void OnSetComputationModeValue(ProjectViewModel projectViewModel, IList<object> items)
	{
		var luminaires = SelectedNodes(projectViewModel, items).Where(n => n.Semantic() is Helper.LuminaireSemantic or Helper.LuminaireGroupSemantic).ToArray();
		if (luminaires.Length == 0)
			return;
		var modesViewModel = new ModesViewModel { ProjectViewModel = projectViewModel, SelectedLuminaires = luminaires };
		modesViewModel.RegenerateAsync();
		NavigationService.Current.NavigateTo(modesViewModel, true);
	}

	#endregion

	#region CAD

	/// <summary>
	/// Inserts the ElproCAD block of each luminaire in or under the selected nodes at its place
	/// in the CAD drawing.
	/// </summary>
	private static void OnExportLuminairesToCAD(ProjectViewModel projectViewModel, IList<object> items)
	{
		if (!CADProvider.Instance.TryAttach(out var disposable))
			return;
		using (disposable)
		{
			var cad = CADProvider.Instance.ActiveInterop;
			foreach (var luminaire in SelectedNodes(projectViewModel, items).SelectMany(n => n.FindSemanticChildren(Helper.LuminaireSemantic)).Distinct())
			{
				if (luminaire.Tag is Luminaire { } data && Helper.ElproCADBlockProperty[data, null] is string block && !string.IsNullOrEmpty(block))
				{
					var matrix = luminaire.GlobalTransformation.ToMatrixD3();
					var direction = Vector3.E1;
					matrix.TransformVector(ref direction);
					cad.InsertBlock(cad.CreateCADPoint(matrix.Offset, true), block, 1, 1, 1, System.Math.Atan2(-direction.X3, direction.X1));
				}
			}
			cad.SwitchToCad();
		}
	}

	/// <summary>
	/// The luminaires of the ElproCAD blocks within the room or area in the CAD drawing: a group of
	/// each luminaire used in the project whose block the first field of the block's attribute
	/// names.
	/// </summary>
	private static void OnImportLuminairesFromCAD(ProjectViewModel projectViewModel, IList<object> items)
	{
		if (SelectedNodes(projectViewModel, items).FirstOrDefault(n => n.IsRoomOrArea()) is not { } room || !CADProvider.Instance.TryAttach(out var disposable))
			return;
		using (disposable)
		{
			var blocks = GetLuminairesDataFromCAD(room.GlobalBoundingBox, new CancellationTokenSource());
			if (!blocks.Item1)
				return;
			var luminaires = LuminaireData.GetUsedLuminaires(projectViewModel.Model, false, false).Select(d => d.Luminaire).ToList();
			using (projectViewModel.Model.ActionStack.BeginTransaction(Properties.Resources.ImportLuminairesFromCAD))
			{
				foreach (var blocksOfLuminaire in blocks.Item2.GroupBy(b => b.Item2[0]))
				{
					var luminaire = luminaires.FirstOrDefault(l => Helper.ElproCADBlockProperty[l, null] as string == blocksOfLuminaire.Key);
					if (luminaire == null)
					{
						NavigationService.Current.ShowErrorMessageBox($"{Properties.Resources.LuminaireBlockIsNotInDatabase} {blocksOfLuminaire.Key}");
						continue;
					}
					var group = new CustomLuminaireGroup(luminaire.Name.CurrentOrDefault(), projectViewModel.Model.GetLayer(Helper.LuminaireLayerId)) { Luminaire = luminaire };
					room.Children.Add(group);
					foreach (var block in blocksOfLuminaire)
						group.AddLuminaire(room.InverseGlobalTransformation?.Prepend(block.Item1) ?? block.Item1);
					projectViewModel.OnNodeCreated(group);
				}
			}
		}
	}

	#endregion

	#region Roads

	/// <summary>
	/// A new road in the current area: a road way, the poles with the luminaire chosen from the
	/// database along it, and the points of its luminance.
	/// </summary>
	private static void OnAddRoad(ProjectViewModel projectViewModel)
	{
		var project = projectViewModel.Model;
		using (project.ActionStack.BeginTransaction(Properties.Resources.AddRoad))
		{
			if (projectViewModel.CurrentArea == null)
				Project.Helper.AddArea(projectViewModel);
			var road = new SceneNode<Vector3> { Name = Properties.Resources.NewRoad };
			road.SetSemantic(Helper.RoadSemantic);
			var roadWay = new GeometryNode<Rectangle>(null, Project.Helper.CreateGeneralObjectIlluminationMaterial()) { Name = Properties.Resources.Roadway };
			roadWay.SetSemantic(Helper.RoadWaySemantic);
			// Each lane's traffic direction, by which a crosswalk's poles stand.
			roadWay.DP.SetValueFast((DynamicProperty)Helper.TraficDirectionsProperty, Enumerable.Repeat(Roads.TraficDirection.Rightward, roadWay.Value(Helper.RoadLinesCountProperty)).ToArray());
			var surface = new Rectangle(new Size2(NewRoadLength, roadWay.Value(Helper.RoadLinesCountProperty) * roadWay.Value(Helper.RoadLineWidthProperty)), OriginLocation.BottomLeft);
			surface.Transform(MatrixD3.Rotation(Vector3.E1, -System.Math.PI / 2));
			roadWay.Geometry = surface;
			road.Children.Add(roadWay);
			var group = new RoadLuminaireGroup { Name = Properties.Resources.RoadLuminaireGroup, Layer = project.GetLayer(Helper.LuminaireLayerId) };
			group.SetSemantic(Helper.LuminaireGroupSemantic);
			road.Children.Add(group);
			projectViewModel.CurrentArea.Children.Add(road);
			var brightness = GridEvaluatedPointsGroupOnSurface.CreateInitialized(new RoadBrightness(), project.GetLayer(Project.Project.EvaluatedPointsLayerId),
				ApplicationSettings.Instance.GetValue<ConfigurationData>(BuildingDesign.Helper.EvaluatedPointsGroupConfigurationProperty), roadWay);
			roadWay.Children.Add(brightness);
			brightness.UpdateTransformationFromSurfaceNode();
			group.Luminaire = ChooseLuminaire(projectViewModel);
			project.SelectedItems.SetFrom(road);
			projectViewModel.OnNodeCreated(road);
		}
	}

	/// <summary>
	/// A new crosswalk across the selected road, in the middle of its length, and the group of the
	/// poles at its edges with the luminaire chosen from the database on them.
	/// </summary>
	private static void OnAddCrosswalk(ProjectViewModel projectViewModel)
	{
		var project = projectViewModel.Model;
		var road = projectViewModel.FindSuitableParent(Helper.CrosswalkSemantic);
		var boxes = road?.FindSemanticPath(Helper.RoadWaySemantic).Select(r => r.BoundingBox).ToArray();
		if (boxes == null || boxes.Length == 0)
			return;
		using (project.ActionStack.BeginTransaction(Properties.Resources.AddCrosswalk))
		{
			var crosswalk = new GeometryNode<Rectangle>(null, Project.Helper.CreateGeneralObjectIlluminationMaterial()) { Name = Properties.Resources.Crosswalk };
			crosswalk.SetSemantic(Helper.CrosswalkSemantic);
			var surface = new Rectangle(new Size2(NewCrosswalkWidth, boxes.Max(b => b.MaxCorner.X3) - boxes.Min(b => b.MinCorner.X3)), OriginLocation.BottomLeft);
			surface.Transform(MatrixD3.Rotation(Vector3.E1, -System.Math.PI / 2));
			var corner = new Vector3((boxes.Min(b => b.MinCorner.X1) + boxes.Max(b => b.MaxCorner.X1) - NewCrosswalkWidth) / 2, boxes.Max(b => b.MaxCorner.X2), boxes.Min(b => b.MinCorner.X3));
			surface.Transform(MatrixD3.Translation(corner - surface.BoundingBox.MinCorner));
			crosswalk.Geometry = surface;
			road.Children.Add(crosswalk);
			// The poles stand beside the road at both edges of the crosswalk, turned to light it.
			var group = new CrosswalkLuminaireGroup
			{
				Name = Properties.Resources.CrosswalkLuminaireGroup, Layer = project.GetLayer(Helper.LuminaireLayerId), Placement = CrosswalkLuminaireGroup.PlacementType.Both,
				LuminaireHeight = 6, CrosswalkEdgeDistance = 1, PoleToRoadDistance = 1, LuminaireToRoadOffset = 1, PoleBranchAngle = System.Math.PI / 2, PoleRotation = System.Math.PI
			};
			group.SetSemantic(Helper.LuminaireGroupSemantic);
			group.Luminaire = ChooseLuminaire(projectViewModel);
			group.Crosswalk = crosswalk;
			project.SelectedItems.SetFrom(crosswalk);
			projectViewModel.OnNodeCreated(crosswalk);
		}
	}

	/// <summary>
	/// The luminaire the user chooses from the database; null when none is chosen.
	/// </summary>
	private static Luminaire ChooseLuminaire(ProjectViewModel projectViewModel)
	{
		try
		{
			return projectViewModel.ServiceProvider.GetService<IFactory<Luminaire>>()?.CreateObject();
		}
		catch (UIFactoryCreateValueCanceledException)
		{
			return null;
		}
	}

	#endregion

	#region Database editor

	/// <summary>
	/// The producer the user chooses among the producers of the luminaire database that
	/// <paramref name="dataSource"/> reads; null when none is chosen.
	/// </summary>
	private static Company ChooseProducer(FTPLuminaireDataSource dataSource, IFTPBasedFileTransferService fileTransferService, IUserService userService)
	{
		var producerSelector = new ProducerSelectorViewModel("LuminaireProducerSelectorViewModel", fileTransferService, userService);
		// The remote catalog must be loaded into the selector before it is shown, or the list
		// would be empty.
		producerSelector.ExecuteCommandTask("LoadProducers", dataSource);
		var producer = NavigationService.Current.NavigateTo(producerSelector, false).GetValueOrDefault() ? producerSelector.SelectedItem : null;
		producerSelector.Clear();
		return producer;
	}

	/// <summary>
	/// The editor of the luminaires of the producer the user chooses, in the luminaire database
	/// being edited (beta).
	/// </summary>
	private static void OnShowLuminaireDatabaseEditor(ProjectViewModel projectViewModel)
	{
		var serviceProvider = AppInitialization<BuildingDesignInitialization>.Instance.ServiceProvider;
		var fileTransferService = serviceProvider.GetService<IFTPBasedFileTransferService>();
		var userService = serviceProvider.GetService<IUserService>();
		FTPLuminaireDataSource CreateDataSource() => new FTPLuminaireDataSource(DeploymentManager.RemoteDataDirectoryNameBeta, DeploymentManager.Instance.Proxy, fileTransferService);

		var dataSource = CreateDataSource();
		if (ChooseProducer(dataSource, fileTransferService, userService) is not { } producer)
			return;
		var editor = new LuminaireDatabaseEditorViewModel(userService.UserName, producer, dataSource, CreateDataSource);
		editor.ExecuteCommand("Refresh", null);
		NavigationService.Current.NavigateTo(editor, false);
	}

	#endregion
}
