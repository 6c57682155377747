/*
 * Adds daylight features to a building-design project through the plugin hooks of PluginBase.
 * Loading registers resources, the Openings menu group and the daylight view-mode items on the
 * global lists. Activating a project adds property providers and a property processor, adds view
 * items and daylight defaults for openings, and sets a default computation mode. Other hooks
 * register commands, factories, editor templates, application settings and the CAD wizard
 * navigation. Solar tube drawing runs in three stages: OnAddSolarTube takes over the ellipse
 * factory, AddSolarTubeNode puts each drawn ellipse into the current room, and
 * OnSolarTubeFactoryModellingFinished turns that ellipse into a SolarTube. The factory's original
 * AddNodeToEditor is kept in the modelling helper under the key "SolarTubeFactory.AddNodeToEditor"
 * and is restored when the factory is disabled.
 */
#nullable enable
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.Factories;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Data.Project;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.MVVM;
using static LorsaRa.UI.WPF.Reports.Metadata;
using BuildingDesign.Computations;
using BuildingDesign.Computations.Summary.Settings;
using BuildingDesign.Daylight.SolarTubes;
using BuildingDesign.EvaluatedPointsGroups.Factories;
using BuildingDesign.Opening;
using BuildingDesign.Plugin;
using BuildingDesign.Project;
using BuildingDesign.Project.ViewMode;
using BuildingDesign.PropertyProviders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using ProjectsViewModel = LorsaRa.Data.Project.ProjectsViewModel;

namespace BuildingDesign.Daylight;

/// <summary>
/// Concrete daylight plugins derive from this class; every member here either overrides a
/// PluginBase hook or supports the solar tube drawing tool.
/// </summary>
public abstract class DaylightPluginBase : PluginBase
{
	static DaylightPluginBase()
	{
		// Registers resources in the static constructor too, so localized strings resolve before
		// any instance loads.
		LorsaRa.Common.Collections.ResourceValue<string>.AddResourceSet(BuildingDesign.Daylight.Properties.Resources.ResourceManager);
	}

	/// <summary>
	/// Passes the Enabled state to PluginBase, so the plugin starts enabled.
	/// </summary>
	public DaylightPluginBase()
		: base(global::BuildingDesign.Plugin.State.Enabled)
	{
	}

	public override string Group => BuildingDesign.Properties.Resources.LightingPluginGroup;

	/// <summary>
	/// Because this is an iterator, the four resource strings are read each time the sequence is
	/// enumerated, so the current culture's values are returned.
	/// </summary>
	public override IEnumerable<string> RequiredRoomAditionalPropertyGroups
	{
		get
		{
			yield return BuildingDesign.Properties.Resources.Group_Maintenance;
			yield return BuildingDesign.Properties.Resources.Floor;
			yield return BuildingDesign.Properties.Resources.Ceiling;
			yield return BuildingDesign.Properties.Resources.Walls;
		}
	}

	public override void OnUpdating(PluginVersion version)
	{
	}

	/// <summary>
	/// The base deactivation runs first, and then the light scene listener stops following this
	/// project's scene.
	/// </summary>
	public override void OnDeactivated(ProjectViewModel projectViewModel, global::BuildingDesign.Project.Project project)
	{
		base.OnDeactivated(projectViewModel, project);
		projectViewModel.LightSceneListener.UnRegisterProjectSceneChanges(project.Scene());
	}

	public override void OnActivated(ProjectViewModel projectViewModel)
	{
		base.OnActivated(projectViewModel);
		// The solar tube geometry provider is wrapped in a grid node factory provider and appended
		// to the group's provider list. The delegate added next receives an item and its property
		// list and edits that list in place.
		BaseAndHostPropertiesProvider baseAndHostPropertiesProvider = projectViewModel.BaseAndHostPropertiesProvider;
		((GroupPropertiesProvider)baseAndHostPropertiesProvider).PropertyProviders.Add((IPropertyProvider)new GridNodeFactoryPropertiesProvider((PropertyProvider)new SolarTubeGeometryPropertiesProvider()));
		((List<Action<object, List<IProperty>>>)baseAndHostPropertiesProvider.PropertiesProcessors).Add(delegate(object item, List<IProperty> properties)
		{
			// Items that are not scene nodes become null here, so they fail the semantic test and
			// their list is left untouched.
			ISceneNode<Vector3>? node = item as ISceneNode<Vector3>;
			// Adjusts the property list only for opening nodes; a factory is inspected through its
			// template so the shown properties match what it will create.
			if (((node == null) ? null : node.Semantic()) == "Opening")
			{
				SceneNodeFactory<Vector3>? nodeFactory = node as SceneNodeFactory<Vector3>;
				if (nodeFactory != null)
				{
					node = nodeFactory.Template;
				}
				OpeningFrame openingFrame = ((IHaveDynamicProperties)node).Value<OpeningFrame>(global::BuildingDesign.Opening.Helper.OpeningFrameProperty);
				// A real frame fixes the construction reduction factor, so a read-only clone
				// replaces it in place, keeping its position in the list.
				if (openingFrame != null && !openingFrame.IsNoFrame())
				{
					// IndexOf looks for the shared property instance; an index of -1 means the
					// property is not shown, and the list stays as it is.
					int index = properties.IndexOf((IProperty)global::BuildingDesign.Opening.Helper.ConstructionReductionFactorProperty.Property);
					if (index >= 0)
					{
						// Read-only is set on the clone rather than on the shared definition, and
						// the clone then takes the original's slot.
						IProperty readOnlyProperty = global::LorsaRa.Common.PropertyDefinitions.Helper.CloneWithForcedMetadata((IProperty)global::BuildingDesign.Opening.Helper.ConstructionReductionFactorProperty.Property);
						global::LorsaRa.Common.Metadata.IsReadOnly[readOnlyProperty.Metadata] = true;
						properties[index] = readOnlyProperty;
					}
				}
				// Without glass the glass count and glass reduction factor carry no meaning and
				// are hidden.
				if (((IHaveDynamicProperties)node).Value<GlassType>(Helper.GlassTypeProperty) == GlassType.Empty)
				{
					// List.Remove returns false and changes nothing when the property is not in
					// the list, so neither removal needs a prior check.
					properties.Remove((IProperty)Helper.GlassCountProperty.Property);
					properties.Remove((IProperty)Helper.GlassReductionFactorProperty.Property);
				}
			}
		});
		// The view model's Model is the project that the rest of this activation configures.
		global::BuildingDesign.Project.Project project = ((SimpleViewModelBase<global::BuildingDesign.Project.Project>)projectViewModel).Model;
		ViewMode3D viewMode3D = project.ViewMode3D();
		// Illumination view is switched on only when new view items were actually added, so an
		// existing user choice of view is not overridden.
		if (DaylightViewMode3D.AddViewModeItems(viewMode3D.ViewModeItems, viewMode3D.AdditionalViewModeItems, viewMode3D.HiddenViewModeItems))
		{
			viewMode3D.SetViewIllumination();
		}
		global::BuildingDesign.Opening.Helper.InitOpeningProperties(project);
		// Openings already in the project get daylight defaults, matching what
		// OnProjectNodeCreated does for new ones.
		foreach (ISceneNode<Vector3> openingNode in global::BuildingDesign.Project.Helper.FindSemanticPath(project.Scene(), "Opening", false))
		{
			Helper.SetDefaultOpeningWdlsValues(openingNode);
		}
		global::BuildingDesign.Computations.Helper.InitDefaultComputationMode(project);
	}

	/// <summary>
	/// The context menu gets the commands for adding evaluated-point groups and exporting points.
	/// Because this is a HashSet, a command instance that the base already added is not added a
	/// second time.
	/// </summary>
	public override void AddContextMenuCommands(HashSet<ContextMenuCommandItemData> contextMenuCommands, global::BuildingDesign.Project.Project project)
	{
		base.AddContextMenuCommands(contextMenuCommands, project);
		contextMenuCommands.Add(global::BuildingDesign.Project.ProjectViewModel.AddEvaluatedPointsGroupCommandItem);
		contextMenuCommands.Add(global::BuildingDesign.Project.ProjectViewModel.ExportEvaluatedPointsToCADCommandItem);
		contextMenuCommands.Add(global::BuildingDesign.Project.ProjectViewModel.ExportEvaluatedPointsToDXFCommandItem);
	}

	public override void FillPluginCommands(Dictionary<string, List<BuildingDesign.Project.ToolBarCommands>> pluginCommands, ProjectViewModel projectViewModel)
	{
		// Looks up the position of the core AddOpeningOverEntireWall command in the opening group;
		// the solar tube command is placed at that index.
		int coreCommandIndex = GetCoreCommandIndex(global::BuildingDesign.Project.MenuGroup.OpeningGroupId, "AddOpeningOverEntireWall");
		// The PluginCommand runs OnAddSolarTube and uses OnCanAddSolarTube to decide whether the
		// command is currently available.
		AddPluginCommand(pluginCommands, global::BuildingDesign.Project.MenuGroup.OpeningGroupId, coreCommandIndex, (RelayCommandBase)new PluginCommand(projectViewModel, new Action<ProjectViewModel>(OnAddSolarTube), new Func<ProjectViewModel, bool>(OnCanAddSolarTube), "AddSolarTube", BuildingDesign.Daylight.Properties.Resources.AddSolarTube, (string)null));
	}

	protected override void OnOneTimeLoaded()
	{
		base.OnOneTimeLoaded();
		// Registers the same resource manager that the static constructor registers.
		LorsaRa.Common.Collections.ResourceValue<string>.AddResourceSet(BuildingDesign.Daylight.Properties.Resources.ResourceManager);
	}

	protected override void DoOnLoaded()
	{
		// The Openings group sorts immediately after GeneralObjects; for example, if
		// GeneralObjects has sort index 3, Openings gets 4.
		global::BuildingDesign.Project.MenuGroup.RegisterMenuGroup(global::BuildingDesign.Project.MenuGroup.GetSortIndex("GeneralObjects") + 1, "Openings", global::BuildingDesign.Properties.Resources.Openings, (string)null);
		// This call fills the global lists of available items, while OnActivated fills one
		// project's lists; the returned flag is not needed here.
		DaylightViewMode3D.AddViewModeItems(ViewMode3D.AvailableViewModeItems, ViewMode3D.AvailableAdditionalViewModeItems, ViewMode3D.AvailableHiddenViewModeItems);
	}

	protected override void OnProjectNodeCreated(object sender, SceneNodeEventArgs e)
	{
		base.OnProjectNodeCreated(sender, e);
		global::BuildingDesign.Project.Project project = ((SimpleViewModelBase<global::BuildingDesign.Project.Project>)(sender as ProjectViewModel)).Model;
		ISceneNode<Vector3> sceneNode = e.SceneNode;
		// The semantic string decides the handling: openings get daylight defaults,
		// evaluated-point groups may get a computation mode, and any other node is left unchanged.
		string semantic = sceneNode.Semantic();
		if (semantic == "Opening")
		{
			Helper.SetDefaultOpeningWdlsValues(sceneNode);
		}
		else
		{
			// Only evaluated-point groups lacking a computation mode get one; every other node and
			// groups that already have a mode are left as they are.
			if (!(semantic == "EvaluatedPointsGroup") || ((IHaveDynamicProperties)sceneNode).DP.Contains(global::BuildingDesign.Computations.Helper.ComputationModeProperty))
			{
				return;
			}
			// When ComputationModes returns null, no mode value is written to the group.
			NotifyChangeListWithCurrent<global::BuildingDesign.Computations.Mode> computationModes = project.ComputationModes();
			if (computationModes != null)
			{
				global::BuildingDesign.Computations.Mode mode = computationModes.Current;
				// Falls back to the first mode when none is current; with an empty list the value
				// set is null.
				if (mode == null && ((NotifyChangeList<global::BuildingDesign.Computations.Mode>)computationModes).Count > 0)
				{
					mode = ((NotifyChangeList<global::BuildingDesign.Computations.Mode>)computationModes)[0];
				}
				((IHaveDynamicProperties)sceneNode).DP.SetValueFast(global::BuildingDesign.Computations.Helper.ComputationModeProperty, (object)mode);
			}
		}
	}

	/// <summary>
	/// Writes into the map of the shared PropertiesGroupNameComparer instance. Assigning through
	/// the indexer replaces any earlier sort key for the same property name.
	/// </summary>
	protected override void InitPropertiesComparer()
	{
		// Sort keys for the property grid: glass and reduction factors come first in order 0 to 5,
		// the pollution factor always last, and the solar tube factors at -4 to -1 so they precede
		// all of them.
		Dictionary<string, int> propertyMap = ((PropertiesNameComparer)PropertiesGroupNameComparer.Instance).PropertyMap;
		propertyMap[Helper.GlassTypeProperty.Name] = 0;
		propertyMap[Helper.GlassCountProperty.Name] = 1;
		propertyMap[Helper.GlassReductionFactorProperty.Name] = 2;
		propertyMap[global::BuildingDesign.Opening.Helper.ConstructionReductionFactorProperty.Name] = 3;
		propertyMap[Helper.RegulationReductionFactorProperty.Name] = 4;
		propertyMap[Helper.BuildingReductionFactorProperty.Name] = 5;
		propertyMap[Helper.OpeningPolutionFactorProperty.Name] = int.MaxValue;
		propertyMap[Helper.SolarTubeTopReductionFactorProperty.Name] = -4;
		propertyMap[Helper.SolarTubeReductionFactor.Name] = -3;
		propertyMap[Helper.SolarTubeShieldingFactorProperty.Name] = -2;
		propertyMap[Helper.SolarTubeBottomReductionFactorProperty.Name] = -1;
	}

	protected override void DoOnUnLoaded()
	{
	}

	protected override void FillCoreCommands()
	{
		// Each AddCoreCommands call adds core command names to the work planes menu group, after
		// which the building group and opening commands are added.
		AddCoreCommands(global::BuildingDesign.Project.MenuGroup.WorkPlanesGroupId, new string[1] { "ShowComputationOverview" });
		AddCoreCommands(global::BuildingDesign.Project.MenuGroup.WorkPlanesGroupId, new IndexedCommandsNames(1, "Compute", "ComputeArtificialIllumination", "ComputeDaylight", "ComputeInsolation"));
		AddCoreCommands(global::BuildingDesign.Project.MenuGroup.WorkPlanesGroupId, "AddEvaluatedPointsGroup", "AddEvaluatedPoint", "ExportEvaluatedPointsToCAD", "ExportEvaluatedPointsToDXF", "DisableHiddenPoints", "FindEvaluatedPointsWithLowValues", "FindEvaluatedPointsWithHighValues", "FindEvaluatePointsWithValuesLowerThanSpecified", "FindEvaluatePointsWithValuesHigherThanSpecified", "FindEvaluatedPointsCloseToTheWalls");
		AddBuildingGroupCommands();
		AddOpeningCommands();
	}

	protected override void OnProjectNodePasted(object sender, SceneNodePastedEventArgs e)
	{
		base.OnProjectNodePasted(sender, e);
		ProjectViewModel projectViewModel = sender as ProjectViewModel;
		// Pasted rooms and areas lose their computed values, since the results belong to the
		// source position.
		IEnumerable<ISceneNode<Vector3>> enumerable = e.PastedNode.ThisAndAllChildren<ISceneNode<Vector3>>((Predicate<ISceneNode<Vector3>>)((ISceneNode<Vector3> n) => n.IsRoomOrArea()));
		// The predicate limits the pasted node and its descendants to rooms and areas, so only
		// those nodes have their results cleared.
		foreach (ISceneNode<Vector3> item in enumerable)
		{
			projectViewModel.LightCalculator.ClearComputedValues(item, (ISceneNode<Vector3>)null);
		}
	}

	protected override void InitIcons()
	{
		// Links the icon name ExportToCAD with the command name ExportEvaluatedPointsToCAD; the
		// next line does the same for the DXF export.
		IconProvider.Instance.AddAliases("ExportToCAD", "ExportEvaluatedPointsToCAD");
		IconProvider.Instance.AddAliases("ExportToDXF", "ExportEvaluatedPointsToDXF");
	}

	protected override void InitNavigationService(INavigationService navigationService)
	{
		// Navigating to CADWizardData opens a modal window that hosts a wizard over that data, and
		// the handler returns the dialog result.
		navigationService.SetNavigation<global::BuildingDesign.Opening.CADWizard.CADWizardData>((Func<global::BuildingDesign.Opening.CADWizard.CADWizardData, bool?>)((global::BuildingDesign.Opening.CADWizard.CADWizardData data) =>
		{
			global::LorsaRa.UI.WPF.Wizard.Wizard wizard = new global::LorsaRa.UI.WPF.Wizard.Wizard
			{
				Data = (IWizardData)data,
				WizardControlTemplate = System.Windows.Application.Current.FindResource((object)global::BuildingDesign.Helper.DefaultWizardControlsTemplateKey) as DataTemplate
			};
			System.Windows.Window window = global::BuildingDesign.Helper.CreateWindow(global::BuildingDesign.Properties.Resources.Opening, string.Empty, false, true, true);
			window.ResizeMode = ResizeMode.NoResize;
			window.Content = wizard;
			// ShowDialog blocks until the window closes. GetValueOrDefault turns a null dialog
			// result into false.
			return window.ShowDialog().GetValueOrDefault();
		}));
	}

	protected override void InitApplicationSettings()
	{
		// Lists these daylight defaults under the Computation settings section. The declared array
		// size of 8 must equal the number of entries, or the code will not compile.
		ApplicationSettings.Instance.AddProperties("Computation", new DynamicProperty[8]
		{
			Helper.GlassCountProperty,
			Helper.GlassReductionFactorProperty,
			global::BuildingDesign.Opening.Helper.ConstructionReductionFactorProperty,
			Helper.RegulationReductionFactorProperty,
			Helper.BuildingReductionFactorProperty,
			Helper.GlassTypeProperty,
			Helper.SkyTypeProperty,
			Helper.OpeningDivisionFactorProperty
		});
		// The number of decimal places for the daylight ratio goes under the general
		// ApplicationSettings section.
		ApplicationSettings.Instance.AddProperties("ApplicationSettings", new DynamicProperty[1] { Helper.DaylightRatioNormalNumberOfDecimalPlacesProperty });
		// The default opening height and sill height are listed under the Materials section.
		ApplicationSettings.Instance.AddProperties("Materials", new DynamicProperty[2]
		{
			global::BuildingDesign.Opening.Helper.DefaultOpeningHeightProperty,
			global::BuildingDesign.Opening.Helper.DefaultOpeningSillHeightProperty
		});
	}

	protected override void RegisterFactories(ProjectViewModel projectViewModel)
	{
		base.RegisterFactories(projectViewModel);
		global::BuildingDesign.Project.Project project = ((SimpleViewModelBase<global::BuildingDesign.Project.Project>)projectViewModel).Model;
		// The factories registered below create evaluated-points groups (grid in room, stairs,
		// custom) and interactive and CAD rectangle, polygon, selector and circle shapes.
		project.Register((IFactory)new GridEvaluatedPointsGroupInRoomFactory());
		project.Register((IFactory)new InteractiveRectangleFactory());
		project.Register((IFactory)new InteractivePolygonFactory());
		project.Register((IFactory)new InteractiveSelectorFactory());
		project.Register((IFactory)new InteractiveCircleFactory());
		project.Register((IFactory)new StairsEvaluatedPointsGroupFactory());
		// The custom factory's Preference is set to 220 before the factory is registered.
		global::BuildingDesign.EvaluatedPointsGroups.Factories.CustomFactory customFactory = new global::BuildingDesign.EvaluatedPointsGroups.Factories.CustomFactory();
		((global::LorsaRa.Common.Factories.Factory<ISceneNode<Vector3>>)customFactory).Preference = 220;
		project.Register((IFactory)customFactory);
		project.Register((IFactory)new CADRectangleFactory());
		project.Register((IFactory)new CADPolygonFactory());
		// The lambda captures projectViewModel, so the items provider is built from that view
		// model's BaseAndHostPropertiesProvider when the delegate runs.
		project.Register((IFactory)new DelegateFactory<ItemsProviderBase>("SolarTubesItemsProvider", () => new SolarTubesItemsProvider(projectViewModel.BaseAndHostPropertiesProvider), (string)null, 1));
		// Registered only when no other plugin has added an openings provider, to avoid a
		// duplicate.
		if (project.GetFactory<ItemsProviderBase>("OpeningsItemsProvider") == null)
		{
			project.Register((IFactory)new DelegateFactory<ItemsProviderBase>("OpeningsItemsProvider", () => new OpeningsItemsProvider(projectViewModel.BaseAndHostPropertiesProvider), (string)null, 1));
		}
	}

	protected override void UnRegisterFactories(global::BuildingDesign.Project.Project project)
	{
		base.UnRegisterFactories(project);
		// Only the solar tubes provider is removed by name. The openings provider, whether this
		// plugin registered it or found one already present, stays registered.
		project.UnRegister((Predicate<IFactory>)((IFactory f) => ((INameDescription)f).Name == "SolarTubesItemsProvider"));
	}

	protected override void InitTemplates()
	{
		ResourceDictionary resources = System.Windows.Application.Current.Resources;
		// For GlassType, a combo box editor lists every enum value and shows each value through
		// the same viewer template that the read-only view uses. Both templates are stored in the
		// application resources, keyed by context and type.
		DataTemplate editorTemplate = global::LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, (BindingBase)ValueControl.CreateAssigningEditorBinding());
		editorTemplate.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, (object)global::System.Enum.GetValues(typeof(GlassType)));
		// The OneTime binding converts the value only once, turning each enum name into a
		// localized ResourceValue looked up by that name.
		DataTemplate viewerTemplate = global::LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, (BindingBase)new Binding
		{
			Mode = BindingMode.OneTime,
			Converter = (IValueConverter)EnumToTextConverter.Create<GlassType>((Func<string, ResourceValue<string>>)((string name) => new ResourceValue<string>(name)))
		});
		editorTemplate.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, (object)viewerTemplate);
		global::LorsaRa.UI.WPF.Helper.Add(resources, editorTemplate, (object)ValueControl.AssigningEditorContext, typeof(GlassType));
		global::LorsaRa.UI.WPF.Helper.Add(resources, viewerTemplate, (object)ValueControl.ViewerContext, typeof(GlassType));
		// The same editor and viewer setup is repeated for SkyType.
		editorTemplate = global::LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, (BindingBase)ValueControl.CreateAssigningEditorBinding());
		editorTemplate.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, (object)global::System.Enum.GetValues(typeof(SkyType)));
		viewerTemplate = global::LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, (BindingBase)new Binding
		{
			Mode = BindingMode.OneTime,
			Converter = (IValueConverter)EnumToTextConverter.Create<SkyType>((Func<string, ResourceValue<string>>)((string name) => new ResourceValue<string>(name)))
		});
		editorTemplate.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, (object)viewerTemplate);
		global::LorsaRa.UI.WPF.Helper.Add(resources, editorTemplate, (object)ValueControl.AssigningEditorContext, typeof(SkyType));
		global::LorsaRa.UI.WPF.Helper.Add(resources, viewerTemplate, (object)ValueControl.ViewerContext, typeof(SkyType));
		editorTemplate = global::LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, (BindingBase)ValueControl.CreateAssigningEditorBinding());
		// Offered opening division factors; the editor is a combo box of these fixed values.
		editorTemplate.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, (object)new double[7] { 10.0, 15.0, 25.0, 30.0, 40.0, 50.0, 60.0 });
		// The fixed division values are right-aligned in the combo box, which suits a numeric
		// column.
		editorTemplate.VisualTree.SetValue(Control.HorizontalContentAlignmentProperty, (object)HorizontalAlignment.Right);
		global::LorsaRa.Common.WPF.Metadata.AssigningEditorTemplate[Helper.OpeningDivisionFactorProperty.Metadata] = editorTemplate;
		// The editor for the solar tube reduction factor hosts a new
		// SolarTubeReductionFactorEditorViewModel; the lambda ignores both the host and the
		// current value m.
		editorTemplate = global::LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<double>((DataTemplate)null, (Func<ViewHost, double, IViewModel>)((ViewHost host, double m) => new global::BuildingDesign.Daylight.SolarTubes.SolarTubeReductionFactorEditorViewModel()));
		global::LorsaRa.Common.WPF.Metadata.AssigningEditorTemplate[Helper.SolarTubeReductionFactor.Metadata] = editorTemplate;
		// Templates are looked up by name among the resources tied to DaylightPluginBase.
		editorTemplate = global::LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(DaylightPluginBase), "OpeningPositionTemplate");
		// The same template is set for the report context and for the default context.
		ReportTemplate.SetValue(global::BuildingDesign.Daylight.Report.Helper.OpeningPositionProperty.Metadata, editorTemplate, (Type)null, "Report");
		ReportTemplate.SetValue(global::BuildingDesign.Daylight.Report.Helper.OpeningPositionProperty.Metadata, editorTemplate, (Type)null, (string)null);
		editorTemplate = global::LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(DaylightPluginBase), "OpeningRotationTemplate");
		ReportTemplate.SetValue(global::BuildingDesign.Daylight.Report.Helper.OpeningRotationProperty.Metadata, editorTemplate, (Type)null, "Report");
		ReportTemplate.SetValue(global::BuildingDesign.Daylight.Report.Helper.OpeningRotationProperty.Metadata, editorTemplate, (Type)null, (string)null);
		// The radius viewer template comes from BuildingDesignInitialization's resources and is
		// set only for the default context, not for the Report context.
		editorTemplate = global::LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "Size2RadiusViewerTemplate");
		ReportTemplate.SetValue(SolarTube.BaseSizeProperty.Metadata, editorTemplate, (Type)null, (string)null);
	}

	private bool OnCanAddSolarTube(ProjectViewModel projectViewModel)
	{
		// Drawing needs a room to hold the tube and must not start during another manipulation.
		return projectViewModel != null && !projectViewModel.IsManipulatingOn && projectViewModel.CurrentRoom != null;
	}

	private void OnAddSolarTube(ProjectViewModel projectViewModel)
	{
		// Picks the first EllipseNodeFactory on the scene editor. If there is none, FirstOrDefault
		// yields null, and the overload's argument validation receives that null.
		OnAddSolarTube(projectViewModel, ((SceneEditorHost<Vector3>)projectViewModel.SceneEditor).Factories.FirstOrDefault((global::LorsaRa.Modelling.Scene.Factories.SceneNodeFactory<Vector3> f) => f is EllipseNodeFactory));
	}

	private void OnShowSolarTubeReductionFactorEditor()
	{
		// Opens the solar tube reduction factor view through the current navigation service.
		NavigationService.Current.NavigateTo((IViewModel)new global::BuildingDesign.Daylight.SolarTubes.SolarTubeReductionFactorViewModel(), true);
	}

	private void OnAddSolarTube(ProjectViewModel projectViewModel, global::LorsaRa.Modelling.Scene.Factories.SceneNodeFactory<Vector3> factory)
	{
		ValidationHelper.ValidateNonNullArgument(projectViewModel, "projectViewModel");
		// After validation, the selection is cleared and the factory's current AddNodeToEditor is
		// pushed under a fixed key. Both handlers are attached before the delegate is replaced, so
		// disabling the factory later can always restore it.
		ValidationHelper.ValidateNonNullArgument(factory, "factory");
		((ICollection<ISceneNode<Vector3>>)((SceneViewerHost<Vector3>)projectViewModel.SceneEditor).SceneManager.SelectedNodes).Clear();
		((SceneEditorHost<Vector3>)projectViewModel.SceneEditor).ModellingHelper.PushValue<Action<ISceneNode<Vector3>, ISceneManager<Vector3>>>("SolarTubeFactory.AddNodeToEditor", factory.AddNodeToEditor);
		((NotifyPropertyChange)factory).PropertyChanged += OnSolarTubeFactoryPropertyChanged;
		((ObservableWithStateMachine<Vector3>)factory).ModellingFinished += OnSolarTubeFactoryModellingFinished;
		// While the tool is active, each drawn node goes through AddSolarTubeNode into the current
		// room instead of the factory's default handling.
		factory.AddNodeToEditor = delegate(ISceneNode<Vector3> sceneNode, ISceneManager<Vector3> sceneManager)
		{
			AddSolarTubeNode(sceneNode, sceneManager);
		};
		((ObserverBase<Vector3>)factory).IsEnabled = true;
	}

	private void AddSolarTubeNode(ISceneNode<Vector3> sceneNode, ISceneManager<Vector3> sceneManager)
	{
		// The current project view model is read from the application instance because the factory
		// delegate passes only the node and the scene manager.
		ProjectViewModel projectViewModel = ((ProjectsViewModel)AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel).CurrentProjectViewModel as ProjectViewModel;
		((SimpleViewModelBase<global::BuildingDesign.Project.Project>)projectViewModel).Model.ActionStack.BeginTransaction(BuildingDesign.Daylight.Properties.Resources.AddSolarTube);
		// The transaction begun on the line above stays open after this method returns;
		// OnSolarTubeFactoryModellingFinished discards it once drawing completes.
		global::LorsaRa.Modelling.Scene.Nodes.D3.IGeometryNode geometryNode = sceneNode as global::LorsaRa.Modelling.Scene.Nodes.D3.IGeometryNode;
		((IGeometryNode<Vector3>)geometryNode).Material = (IMaterial<Vector3>)global::BuildingDesign.Project.Helper.CreateLuminescentGeometryMaterial();
		((ICollection<ISceneNode<Vector3>>)((SceneNode<Vector3>)projectViewModel.CurrentRoom).Children).Add((ISceneNode<Vector3>)geometryNode);
		((IList<ISceneNode<Vector3>>)sceneManager.SelectedNodes).SetFrom<ISceneNode<Vector3>>((ISceneNode<Vector3>)geometryNode);
		projectViewModel.OnNodeCreated((ISceneNode<Vector3>)geometryNode);
	}

	private void OnSolarTubeFactoryPropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
	{
		global::LorsaRa.Modelling.Scene.Factories.SceneNodeFactory<Vector3> factory = sender as global::LorsaRa.Modelling.Scene.Factories.SceneNodeFactory<Vector3>;
		// Only the switch to disabled ends the drawing session; the handlers are detached and the
		// saved AddNodeToEditor is restored, pairing with the push in OnAddSolarTube.
		if (e.PropertyName == "IsEnabled" && !((ObserverBase<Vector3>)factory).IsEnabled)
		{
			// The current project view model supplies the modelling helper that holds the pushed
			// delegate.
			ProjectViewModel projectViewModel = ((ProjectsViewModel)AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel).CurrentProjectViewModel as ProjectViewModel;
			((NotifyPropertyChange)factory).PropertyChanged -= OnSolarTubeFactoryPropertyChanged;
			((ObservableWithStateMachine<Vector3>)factory).ModellingFinished -= OnSolarTubeFactoryModellingFinished;
			// PopValue with the same key returns the delegate that OnAddSolarTube pushed, and it
			// becomes the factory's AddNodeToEditor again.
			factory.AddNodeToEditor = ((SceneEditorHost<Vector3>)projectViewModel.SceneEditor).ModellingHelper.PopValue<Action<ISceneNode<Vector3>, ISceneManager<Vector3>>>("SolarTubeFactory.AddNodeToEditor");
		}
	}

	private void OnSolarTubeFactoryModellingFinished(object sender, EventArgs e)
	{
		global::LorsaRa.Modelling.Scene.Factories.SceneNodeFactory<Vector3> factory = sender as global::LorsaRa.Modelling.Scene.Factories.SceneNodeFactory<Vector3>;
		// Conversion requires the edited node to be an ellipse geometry node with a parent and a
		// non-null geometry.
		global::LorsaRa.Modelling.Scene.Nodes.D3.GeometryNode<Ellipse> ellipseNode = factory.EditedNode as global::LorsaRa.Modelling.Scene.Nodes.D3.GeometryNode<Ellipse>;
		// Each early return leaves the begun transaction and the ellipse as they are, without
		// building a solar tube.
		if (ellipseNode == null)
		{
			return;
		}
		ISceneNode<Vector3> sceneNode = ((IParent<ISceneNode<Vector3>>)factory.EditedNode).Parent;
		if (sceneNode == null)
		{
			return;
		}
		Ellipse geometry = ((GeometryNode<Ellipse, Vector3>)ellipseNode).Geometry;
		if (geometry == null)
		{
			return;
		}
		// When a global transformation exists, the plane normal is moved into global space, so the
		// test below sees its world direction.
		Vector3 planeNormal = geometry.PlaneNormal;
		if (((SceneNode<Vector3>)ellipseNode).GlobalTransformation != null)
		{
			((SceneNode<Vector3>)ellipseNode).GlobalTransformation.TransformVector(ref planeNormal);
		}
		// X2 is the vertical axis, the same axis used for the room height below. A positive X2
		// flips the ellipse geometry, and any other value negates the normal instead; for example,
		// (0, 1, 0) triggers Flip, while (0, -1, 0) becomes (0, 1, 0).
		if (planeNormal.X2 > 0.0)
		{
			geometry.Flip();
		}
		else
		{
			planeNormal.Negate();
		}
		ProjectViewModel projectViewModel = ((ProjectsViewModel)AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel).CurrentProjectViewModel as ProjectViewModel;
		global::BuildingDesign.Project.Project project = ((SimpleViewModelBase<global::BuildingDesign.Project.Project>)projectViewModel).Model;
		((ICollection<ISceneNode<Vector3>>)sceneNode.Children).Remove((ISceneNode<Vector3>)ellipseNode);
		// The detached ellipse is marked as luminescent geometry, matching the material assigned
		// to it below.
		global::BuildingDesign.Project.Helper.SetSemantic((ISceneNode<Vector3>)ellipseNode, "LuminescentGeometry");
		// The transaction opened when the ellipse was added is discarded and a fresh one started,
		// so undo removes the finished solar tube as one step rather than a bare ellipse.
		project.ActionStack.DiscardCurrentTransaction();
		project.ActionStack.BeginTransaction(BuildingDesign.Daylight.Properties.Resources.AddSolarTube);
		// The ellipse's placement is moved onto the SolarTube and the ellipse itself is reset to
		// identity, so the position is applied once, not twice.
		ITransformation<Vector3, double> transformation = ((SceneNode<Vector3>)ellipseNode).Transformation;
		((SceneNode<Vector3>)ellipseNode).Transformation = null;
		((GeometryNode<Ellipse, Vector3>)ellipseNode).Material = (IMaterial<Vector3>)global::BuildingDesign.Project.Helper.CreateLuminescentGeometryMaterial();
		SolarTube solarTube = new SolarTube(ellipseNode);
		((SceneItem)solarTube).Name = global::BuildingDesign.Project.Helper.GetDefaultName(sceneNode, "SolarTube", global::BuildingDesign.Properties.Resources.SolarTube, false);
		global::BuildingDesign.Project.Helper.SetSemantic((ISceneNode<Vector3>)solarTube, "SolarTube");
		((SceneNode<Vector3>)solarTube).Transformation = transformation;
		((SceneNode<Vector3>)solarTube).Layer = project.GetLayer(global::BuildingDesign.Project.Project.SolarTubesLayerId);
		// Default factors for a new tube: 0.95 for top, bottom and tube transmission, and 1.0
		// shielding, meaning no shading loss.
		global::LorsaRa.Common.Collections.Helper.SetValue<double>((IHaveDynamicProperties)solarTube, Helper.SolarTubeTopReductionFactorProperty, 0.95);
		global::LorsaRa.Common.Collections.Helper.SetValue<double>((IHaveDynamicProperties)solarTube, Helper.SolarTubeBottomReductionFactorProperty, 0.95);
		global::LorsaRa.Common.Collections.Helper.SetValue<double>((IHaveDynamicProperties)solarTube, Helper.SolarTubeReductionFactor, 0.95);
		global::LorsaRa.Common.Collections.Helper.SetValue<double>((IHaveDynamicProperties)solarTube, Helper.SolarTubeShieldingFactorProperty, 1.0);
		// The offset is read after the ellipse's former transformation has been given to the tube,
		// so it reflects where the ellipse was drawn. For example, with a room height of 2.8, an
		// offset whose X2 is 0 moves the tube by 2.8 along X2.
		Vector3 offset = ((SceneNode<Vector3>)solarTube).Transformation.ToMatrixD3().Offset;
		// An offset of zero height within 1E-12 means the tube sits on the floor plane; it is
		// lifted by the room height to the ceiling. This cast assumes the parent is a Room, and
		// fails with a null reference otherwise.
		if (offset.X2.Equal(0.0, 1E-12))
		{
			((SceneNode<Vector3>)solarTube).Transform((ITransformation<Vector3, double>)MatrixD3.Translation(new Vector3(0.0, (sceneNode as global::BuildingDesign.Room.Room).Geometry.Height, 0.0)));
		}
		((ICollection<ISceneNode<Vector3>>)sceneNode.Children).Add((ISceneNode<Vector3>)solarTube);
		((IList<object>)(NotifyChangeList<object>)project.SelectedItems).SetFrom<object>(solarTube);
		// The view model is notified of the SolarTube, which is also now the project's single
		// selected item.
		projectViewModel.OnNodeCreated((ISceneNode<Vector3>)solarTube);
		// Closes the transaction begun above; every path that reaches here has one open.
		project.ActionStack.EndTransaction();
	}
}
