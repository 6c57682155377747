/*
 * Registers this plugin's context-menu commands, builds the wizard that adds a luminaire group,
 * and fills the report on setup. The menu commands cover luminaire groups, evaluated points
 * groups, CAD export and import, and computation modes. On report setup each fixed report item is
 * looked up by id and created only if missing. Every item then gets its name, data, template and
 * sort index refreshed. Enabled buildings and levels are then walked to add room items, and area
 * items are added last. Deinitializing clears the remembered room and area choices so the next
 * session starts fresh.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Data.Project;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF;
using BuildingDesign.Computations;
using BuildingDesign.Node;
using BuildingDesign.Node.Factories;
using BuildingDesign.Plugin;
using BuildingDesign.Project;
using BuildingDesign.Report;
using BuildingDesign.Room;
using BuildingDesign.Velnora.Computations;
using BuildingDesign.Velnora.LuminaireGroups;
using BuildingDesign.Velnora.Report;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using BuildingDesign.Velnora.UsedLuminairesWizard;
using static BuildingDesign.Velnora.UsedLuminairesWizard.UsedLuminairesInRoomViewModel;

namespace BuildingDesign.Velnora;

/// <summary>
/// Provides a velnora plugin.
/// </summary>
public partial class Velnora : PluginBase {

  #region Methods

  /// <inheritdoc />
  public override void AddContextMenuCommands(HashSet<ContextMenuCommandItemData> contextMenuCommands, Project.Project project) {
    // Base commands go in first, so this plugin's commands are added to the same set.
    base.AddContextMenuCommands(contextMenuCommands, project);

    // Group keys shared by several commands below, so related commands are grouped together.
    var evaluatedPointsGroupMenuGroup = "EvaluatedPointsGroup";
    var luminaireGroupMenuGroup = "LuminaireGroup";

    contextMenuCommands.Add(ContextMenuCommandItemData.CreateForNode(node => node.IsRoomOrArea(), "AddLuminaireGroup", luminaireGroupMenuGroup, false));
    contextMenuCommands.Add(ProjectViewModel.AddEvaluatedPointsGroupCommandItem);
    contextMenuCommands.Add(ProjectViewModel.FindEvaluatedPointsWithLowValuesCommandItem);
    contextMenuCommands.Add(ProjectViewModel.FindEvaluatedPointsWithHighValuesCommandItem);
    contextMenuCommands.Add(new ContextMenuCommandItemData(
      instance => {
        // The project itself always passes. A scene node passes only if its semantic is Level or
        // Building, so a Room node gives false. Anything else, null included, gives false.
        if (!(instance is Project.Project)) {
          if (instance is ISceneNode<Vector3> node) {
            var semantic = node.Semantic();
            if (semantic != "Level" && semantic != "Building")
              return false;
          }
          else
            return false;
        }
        return true;
      },
      "AddCompleteVelnoraRoom", "Building", usableWithMultipleItems: false));

    // Offered only when at least one room in or under the node lacks an evaluated points group.
    // The type pattern also rejects a null result.
    contextMenuCommands.Add(ContextMenuCommandItemData.CreateForNode(
      (node) => node != null && FindRoomsForReplenishMissingEvaluatedPointsGroups([node]) is ISceneNode<Vector3>[] rooms && rooms.Any(),
      "ReplenishMissingEvaluatedPointsGroups", evaluatedPointsGroupMenuGroup, true));

    // The conversions apply only to groups that are not generated: custom to grid or binding, and
    // grid in room to custom.
    contextMenuCommands.Add(ContextMenuCommandItemData.CreateForNode(node => node.Semantic() == "LuminaireGroup" && node is CustomLuminaireGroup && !node.IsGenerated(), "ToGridLuminaireGroup", luminaireGroupMenuGroup, false));
    contextMenuCommands.Add(ContextMenuCommandItemData.CreateForNode(node => node.Semantic() == "LuminaireGroup" && node is GridLuminaireGroupInRoom && !node.IsGenerated(), "ToCustomLuminaireGroup", luminaireGroupMenuGroup, false));
    contextMenuCommands.Add(ContextMenuCommandItemData.CreateForNode(node => node.Semantic() == "LuminaireGroup" && node is CustomLuminaireGroup && !node.IsGenerated(), "ToBindingLuminaireGroup", luminaireGroupMenuGroup, false));
    // Export works from a group, area or room, but import only into an area or room.
    contextMenuCommands.Add(ContextMenuCommandItemData.CreateForNode(node => node.Semantic() is "LuminaireGroup" or "Area" or "Room", "ExportLuminairesToCAD", luminaireGroupMenuGroup, true));
    contextMenuCommands.Add(ContextMenuCommandItemData.CreateForNode(node => node.Semantic() is "Area" or "Room", "ImportLuminairesFromCAD", luminaireGroupMenuGroup, false));

    contextMenuCommands.Add(ProjectViewModel.ExportEvaluatedPointsToCADCommandItem);
    contextMenuCommands.Add(ProjectViewModel.ExportEvaluatedPointsToDXFCommandItem);

    contextMenuCommands.Add(ContextMenuCommandItemData.CreateForNode(node => node.Semantic() == "Luminaire", "SetComputationModeValue", BuildingDesign.Properties.Resources.ComputationModes, true));
    // Per-mode assign commands appear only with two or more modes. The view model comes from an
    // 'as' cast, so it is null when the current project view model is not a ProjectViewModel, and
    // each command receives it as is.
    var modes = project.ComputationModes();
    if (modes.Count > 1) {
      var viewModel = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.CurrentProjectViewModel as ProjectViewModel;
      foreach (var mode in modes) {
        contextMenuCommands.Add(new ContextMenuCommandItemData(new AssignLuminaireToComputationModeCommand(viewModel, mode), BuildingDesign.Properties.Resources.ComputationModes, usableWithMultipleItems: true));
      }
    }
  }

  /// <inheritdoc />
  public override void ___Deinitialize() {
    base.___Deinitialize();
    _isCompleteRoom = false;
    _lastRoomType = null;
    _lastAreaType = null;
  }

  /// <summary>
  /// Gives the rooms in and under <paramref name="nodes"/> that hold no evaluated points group yet.
  /// </summary>
  private static ISceneNode<Vector3>[] FindRoomsForReplenishMissingEvaluatedPointsGroups(IEnumerable<ISceneNode<Vector3>> nodes) {
    // ThisAndAllChildren includes the node itself. Only direct children are checked for an
    // evaluated points group. Distinct drops a room that is reached twice, for example when both a
    // level and its room are passed in.
    return nodes.SelectMany(n => n.ThisAndAllChildren()).Where(n => n.Semantic() == "Room" && !n.Children.Any(c => c.Semantic() == "EvaluatedPointsGroup")).Distinct().ToArray();
  }

  /// <summary>
  /// Builds the luminaire group wizard: the page of the factories of luminaire groups, then the base page.
  /// </summary>
  private static BuildingDesign.Node.Wizard.Data CreateLuminaireGroupWizard(ProjectViewModel projectViewModel, Factory luminaireGroupFactory, int startingPageIndex) {
    // Every factory for the LuminaireGroup semantic is listed on the factory page, together with
    // the factory passed in.
    var factories = projectViewModel.Model.GetFactoriesAlongSemantic("LuminaireGroup").ToArray();
    var data = new LuminaireGroupWizardData(projectViewModel, projectViewModel.FindSuitableParent("LuminaireGroup"));
    // startingPageIndex picks the opening page: 0 opens the factory page and 1 opens the base
    // page.
    data.SetPages(startingPageIndex, new IViewModel[] {
      new BuildingDesign.Node.Wizard.NodeFactoryPageData(data, factories, luminaireGroupFactory),
      new BuildingDesign.Node.Wizard.NodeBasePageData(data, projectViewModel.BaseAndHostPropertiesProvider)
    });
    return data;
  }

  private sealed class LuminaireGroupWizardData(ProjectViewModel projectViewModel, ISceneNode<Vector3> nodeParent) : BuildingDesign.Node.Wizard.Data(projectViewModel, nodeParent) {
    public override string Context => "LuminaireGroup";

    /// <summary>
    /// The group made takes the place of the one made before in its room or area, its luminaires
    /// hung as the height of the room and their hanging height give.
    /// </summary>
    protected override void OnNodeChanged(ISceneNode<Vector3> oldValue, ISceneNode<Vector3> newValue) {
      base.OnNodeChanged(oldValue, newValue);
      var factory = NodeFactoryPage?.NodeFactory;
      // Without a parent or a chosen factory there is nowhere to place the group, so nothing
      // happens.
      if (NodeParent == null || factory == null)
        return;
      // The earlier group is removed first, so switching factories leaves only one wizard-made
      // group in the parent.
      if (oldValue != null)
        factory.RemoveNodeFromParent(NodeParent, oldValue);
      if (newValue == null)
        return;
      factory.AddNodeToParent(NodeParent, newValue);
      if (newValue is CustomLuminaireGroup custom) {
        // A custom group is reset to exactly one luminaire.
        custom.Children.Clear();
        custom.AddLuminaire();
      }
      else if (newValue is GridLuminaireGroup grid && grid.Luminaire != null)
        grid.Transformation = LorsaRa.Math.LinearAlgebra.MatrixD3.Translation(0, CustomLuminaireGroup.GetInitialLuminaireHeight(NodeParent, LorsaRa.Products.Helper.HangingHeight(grid.Luminaire)), 0);
      else if (newValue is GridLuminaireGroupOnSurface onSurface && onSurface.Luminaire != null) {
        // A surface group rests on the parent's first floor node and gets the same initial height.
        onSurface.SurfaceNode = NodeParent.GetFirstFloorNode();
        onSurface.Height = CustomLuminaireGroup.GetInitialLuminaireHeight(NodeParent, LorsaRa.Products.Helper.HangingHeight(onSurface.Luminaire));
      }
      ProjectViewModel.OnNodeCreated(newValue);
    }
  }

  /// <summary>
  /// Starts the Add Luminaire Group wizard for the specific LuminaireGroup type.
  /// </summary>
  public static void StartLuminaireGroupFactory(ProjectViewModel projectViewModel, Factory luminaireGroupFactory, int startingPageIndex) {
    projectViewModel.StartFactory(CreateLuminaireGroupWizard(projectViewModel, luminaireGroupFactory, startingPageIndex), Properties.Resources.AddLuminaireGroup);
  }

  /// <inheritdoc />
  public override async Task SetupReportItems(ProjectViewModel projectViewModel) {

    // Base items, the computation overview and the table of contents are set up before this
    // plugin's own items.
    await base.SetupReportItems(projectViewModel);

    var project = projectViewModel.Model;

    await projectViewModel.AddComputationOverviewItem();

    BuildingDesign.Report.Helper.AddTableOfContentItem(project);

    var computationModes = project.ComputationModes();
    var usedLuminaires = LuminaireData.GetUsedLuminaires(project, true, true);

    UsedLuminairesInRoomViewModel.CreateUsedLuminairesInRoomReportProperties(project);

    //---- Luminaires

    var luminairesItem = project.ReportSettings.Items.FirstOrDefault(i => i.Id == "LuminaireList");
    // When created, the item is inserted at the front and enabled only if more than one luminaire
    // is used, so a null or single-entry list leaves it off. An item that already exists keeps its
    // own enabled state.
    if (luminairesItem == null) {
      luminairesItem = new(project, "LuminaireList", isEnabled: usedLuminaires != null && usedLuminaires.Count > 1) {
        StartAtNewPage = false,
        NeedsWholePage = false
      };
      project.ReportSettings.Items.Insert(0, luminairesItem);
    }
    // Name, data, template and sort index are reset on every run, so the item shows current data
    // even when it already existed.
    luminairesItem.Name = Properties.Resources.ShowUsedLuminaires;
    luminairesItem.Data = usedLuminaires;
    luminairesItem.DataTemplate = Report.Helper.LuminaireListReportTemplate;
    luminairesItem.SortIndex = 10;

    //---- Luminaires in rooms
    var usedLuminairesInRoomsTupleForEveryModes = computationModes.Select(mode => {
      // One tuple per mode holds the mode name, that mode's rooms with a sum appended, and whether
      // there are several modes. With modes A and B this gives two tuples, each flagged true.
      return Tuple.Create(mode.Name, AppendRoomsSum(CreateUsedLuminairesInRooms(project, usedLuminaires, [mode])), computationModes.Count > 1);
    }).ToArray();

    var usedLuminairesInRoomsItem = project.ReportSettings.Items.FirstOrDefault(i => i.Id == "UsedLuminairesInRooms");
    if (usedLuminairesInRoomsItem == null) {
      usedLuminairesInRoomsItem = new(project, "UsedLuminairesInRooms", isEnabled: usedLuminaires != null && usedLuminaires.Count > 1) {
        StartAtNewPage = false,
        NeedsWholePage = false
      };
      // Inserted at the front after the luminaire list, so a new item sits before it in the list.
      // Sort indexes 10 and 11 still order the two items.
      project.ReportSettings.Items.Insert(0, usedLuminairesInRoomsItem);
    }
    usedLuminairesInRoomsItem.Name = Properties.Resources.UsedLuminairesInRooms;
    usedLuminairesInRoomsItem.Data = usedLuminairesInRoomsTupleForEveryModes;
    usedLuminairesInRoomsItem.DataTemplate = Report.Helper.UsedLuminairesInRoomsReportTemplate;
    usedLuminairesInRoomsItem.SortIndex = 11;

    //---- Luminaires Catalog Lists
    var luminaires = usedLuminaires;

    var luminairesCatalogListsItem = project.ReportSettings.Items.FirstOrDefault(i => i.Id == "LuminairesItem");
    if (luminairesCatalogListsItem == null) {
      // The catalog lists are enabled when any luminaire is used, and each starts on a new page
      // and needs a whole page.
      luminairesCatalogListsItem = new(project, "LuminairesItem", isEnabled: !luminaires.IsNullOrEmpty()) {
        StartAtNewPage = true,
        NeedsWholePage = true
      };
      // The UGR table defaults to off. The same default is added to an existing item only when it
      // lacks the property, so a value the user chose stays.
      luminairesCatalogListsItem.SetValueFast(Report.Helper.ShowUGRTableProperty, false);
      project.ReportSettings.Items.Add(luminairesCatalogListsItem);
    } else if (!luminairesCatalogListsItem.DP.Contains(Report.Helper.ShowUGRTableProperty))
      luminairesCatalogListsItem.SetValueFast(Report.Helper.ShowUGRTableProperty, false);
    luminairesCatalogListsItem.Name = Properties.Resources.LuminairesCatalogLists;
    luminairesCatalogListsItem.Data = luminaires;
    luminairesCatalogListsItem.DataTemplate = Report.Helper.LuminairesReportTemplate;
    luminairesCatalogListsItem.SortIndex = 12;

    //---- Computation modes

    var computationModesItem = project.ReportSettings.Items.FirstOrDefault(i => i.Id == "ComputationModesItem");
    if (computationModesItem == null) {
      // Enabled only when there are two or more computation modes.
      var visible = computationModes.Count > 1;
      computationModesItem = new(project, "ComputationModesItem", isEnabled: visible) {
        StartAtNewPage = true
      };
      project.ReportSettings.Items.Add(computationModesItem);
    }
    computationModesItem.Name = BuildingDesign.Properties.Resources.ComputationModes;
    computationModesItem.SortIndex = 13;
    
    var modesViewModel = new ReportModesViewModel {
      ProjectViewModel = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.CurrentProjectViewModel as ProjectViewModel
    };
    // Regenerated first, so Items and ItemsProperties hold current values when they are read
    // below.
    await modesViewModel.RegenerateAsync();


    computationModesItem.Data = Tuple.Create(modesViewModel.Items, modesViewModel.ItemsProperties);
    computationModesItem.DataTemplate = LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(Velnora), "ComputationModesReportTemplate");


    //---- Used room types

    var roomTypes = Report.Helper.GetRoomTypes(project);
    // With no room types the item is neither created nor refreshed, and an existing one is left
    // untouched.
    if (roomTypes.Length > 0) {
      var roomTypesItem = project.ReportSettings.Items.FirstOrDefault(i => i.Id == "RoomTypesItem");
      if (roomTypesItem == null) {
        var visible = roomTypes.Length > 1;
        roomTypesItem = new(project, "RoomTypesItem", isEnabled: visible) {
          StartAtNewPage = true
        };
        project.ReportSettings.Items.Add(roomTypesItem);
      }
      roomTypesItem.Name = Properties.Resources.UsedRoomTypes;
      roomTypesItem.SortIndex = 15;
      roomTypesItem.Data = roomTypes;
      roomTypesItem.DataTemplate = LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(Velnora), "RoomTypesItemTemplate");
    }

    //---- Buildings
    var scene = project.Scene();
    var buildings= scene.FindSemanticPath("Building");
    // Items for deleted or disabled nodes are pruned before rebuilding. The last argument is 1
    // here and for building children, and 2 for level children.
    BuildingDesign.Report.Helper.RemoveDeletedOrDisabledSceneNodeItems(project.ReportSettings.Items, null, 1);
    // Disabled buildings and levels are skipped, so items pruned above are not created again.
    foreach (var building in buildings.Where(b => b.IsEnabledInStructure)) {
      var buildingItem = BuildingDesign.Report.Helper.SetupBuildingItem(project, building);
      BuildingDesign.Report.Helper.RemoveDeletedOrDisabledSceneNodeItems(buildingItem.Children, building, 1);
      //---- Levels
      foreach (var level in building.FindSemanticPath("Level").Where(l => l.IsEnabledInStructure)) {
        var levelItem = BuildingDesign.Report.Helper.EnsureLevelItem(project, buildingItem, level);
        BuildingDesign.Report.Helper.RemoveDeletedOrDisabledSceneNodeItems(levelItem.Children, level, 2);
        //==== Rooms
        Report.Helper.AddRoomReportItems(projectViewModel, level, levelItem.Children, usedLuminaires);
      }
    }

    // Areas are handled after the building walk and are searched across the whole scene.
    Report.Helper.AddAreaReportItems(projectViewModel, scene, project.ReportSettings.Items, usedLuminaires);
  }
  #endregion
}
