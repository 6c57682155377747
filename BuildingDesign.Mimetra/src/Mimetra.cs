/*
 * Connects the insolation plugin to the host application, which calls its overrides. The
 * constructor creates the insolation computation method and the insolation value method once.
 * InitComputationMethods and InitMethods hand those same instances to the host, and GetUsedMethods
 * reuses the value method. OnActivated fills in the view mode items, the project's sun defaults
 * and the building defaults, then subscribes to scene editor events that OnDeactivated
 * unsubscribes. SetupReportItems keeps one insolation table item per project and rebinds it to the
 * enabled apartments. RegisterFactories registers the insolation observed value and the room
 * insolation group under a shared description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Computations;
using BuildingDesign.Computations.Summary.Validation;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Geolocation;
using BuildingDesign.Plugin;
using BuildingDesign.Project;
using BuildingDesign.Tutorials;
using BuildingDesign.Mimetra.EvaluatedPoints.ObservedValues;
using BuildingDesign.Mimetra.EvaluatedPointsGroups;
using BuildingDesign.Mimetra.Properties;
using BuildingDesign.Mimetra.Report;
using Microsoft.Extensions.DependencyInjection;
using Item = BuildingDesign.Report.Item;

namespace BuildingDesign.Mimetra;

/// <summary>
/// The Mimetra plugin: the insolation of the rooms (on their openings) and of the apartments (their
/// insolated floor area), computed by its insolation method, checked by its node validation and
/// reported in the insolation table.
/// </summary>
public class Mimetra : PluginBase
{
	/// <summary>
	/// Key for finding the insolation table among the project's report items, so repeated report
	/// setups reuse one item instead of adding another.
	/// </summary>
	private const string InsolationTableItemId = "MimetraInsolationTable";

	/// <summary>
	/// Both methods live as long as the plugin instance. The method the computation uses and the
	/// one reported as used are therefore the same objects the host received at initialisation.
	/// </summary>
	private readonly IComputationMethod _insolationMethod;
	private readonly Method _insolationValueMethod;

	static Mimetra()
	{
		// Registers the resource sets before any instance exists, so ResourceValue<string> lookups
		// such as the method description built in the constructor can resolve.
		InitResources();
	}

	public Mimetra()
	{
		_insolationMethod = new Computations.InsolationMethod();
		_insolationValueMethod = new Method(this, "MimetraInsolationValue_Method", new ResourceValue<string>(nameof(Resources.MimetraShortDescription)));
	}

	public override IColor Color => new ColorSRGB(253, 203, 110);
	public override string Id => "Mimetra";
	public override string Name => Resources.MimetraName;
	public override string Description => Resources.MimetraDescription;
	public override string ShortDescription => Resources.MimetraShortDescription;
	public override string Group => Resources.MimetraShortDescription;
	public override string InfoPath => Resources.MimetraInfoPath;

	public override void AddTutorials(IList<Tutorial> tutorials)
	{
		RoomObjectTutorial.Add(tutorials);
		CeilingTutorial.Add(tutorials);
		RemovedGeometryPartTutorial.Add(tutorials);
		MapNodeTutorial.Add(tutorials);
	}

	public override void InitServices(ServiceCollection serviceCollection)
	{
		base.InitServices(serviceCollection);
		// The openings of the rooms are checked for the size and height the insolation asks for.
		serviceCollection.AddTransient<INodeValidationService, Computations.Summary.Validation.NodeValidationService>();
	}

	public override void GetUsedMethods(Project.Project project, IList<Method> methods)
	{
		var scene = project.Scene();
		if (scene is null)
			return;

		// The value method counts as used only if some evaluated points group observes Insolation,
		// InsolationBalance or InsolationArea; a project without such groups adds nothing.
		if (scene.FindSemanticPath("EvaluatedPointsGroup", true).OfType<IEvaluatedPointsGroup>()
			.Any(g => g.ObservedValue is EvaluatedPoints.ObservedValues.Insolation or InsolationBalance or InsolationArea))
		{
			methods.Add(_insolationValueMethod);
		}
	}

	public override void OnActivated(ProjectViewModel projectViewModel)
	{
		base.OnActivated(projectViewModel);

		var project = projectViewModel.Model;
		var viewMode3D = project.ViewMode3D();
		MimetraViewMode3D.AddViewModeItems(viewMode3D.ViewModeItems, viewMode3D.AdditionalViewModeItems, viewMode3D.HiddenViewModeItems);
		InitProjectProperties(project);

		// Buildings that already exist get their defaults here; buildings created later get them
		// in OnProjectNodeCreated.
		foreach (ISceneNode<Vector3> buildingNode in project.Scene().FindSemanticPath("Building"))
		{
			buildingNode.InitDefaultBuildingProperties();
		}

		// These subscriptions must stay paired with the removals in OnDeactivated, or each
		// reactivation would add one more handler to the same events.
		projectViewModel.SceneEditor.OverlayUpdated += OnOverlayUpdated;
		projectViewModel.SceneEditor.RenderWindowAdded += OnRenderWindowAdded;
		// Covers the render window open now; windows added later are handled by
		// OnRenderWindowAdded.
		Insolation.Helper.EnsureArrowNode(projectViewModel.SceneEditor);
	}

	public override void OnDeactivated(ProjectViewModel projectViewModel, Project.Project project)
	{
		base.OnDeactivated(projectViewModel, project);
		projectViewModel.SceneEditor.RenderWindowAdded -= OnRenderWindowAdded;
		projectViewModel.SceneEditor.OverlayUpdated -= OnOverlayUpdated;
	}

	/// <summary>
	/// The report gets the results overview, the contents and the insolation table of the
	/// project's apartments.
	/// </summary>
	public override async Task SetupReportItems(ProjectViewModel projectViewModel)
	{
		var project = projectViewModel.Model;
		await base.SetupReportItems(projectViewModel);
		await BuildingDesign.Report.Helper.AddComputationOverviewItem(projectViewModel);
		BuildingDesign.Report.Helper.AddTableOfContentItem(project);

		// When the item is reused, its name, data and template are still replaced below, so every
		// setup reflects the current scene.
		Item item = project.ReportSettings.Items.FirstOrDefault(i => i.Id == InsolationTableItemId);
		if (item is null)
		{
			// The apartments are found again each time, so they are not stored with the project.
			item = new Item(project, InsolationTableItemId, storeData: false);
			// Right after the results overview (50).
			item.SortIndex = 60;
			project.ReportSettings.Items.Add(item);
		}

		item.Name = Insolation.Properties.Resources.Insolation;
		// Only apartments enabled in the structure are listed, taken at setup time as a new list;
		// apartments changed afterwards appear after the next setup.
		item.Data = project.Scene().FindSemanticPath("Apartment", true).Where(a => a.IsEnabledInStructure).ToList();
		var table = new FrameworkElementFactory(typeof(InsolationReportTable));
		// The table's Apartments property follows Item.Data one way only, so the table never
		// writes back into the item.
		table.SetBinding(InsolationReportTable.ApartmentsProperty, new Binding(nameof(Item.Data)) { Mode = BindingMode.OneWay });
		item.DataTemplate = new DataTemplate { VisualTree = table };
	}

	public override void FillPluginCommands(Dictionary<string, List<ToolBarCommands>> pluginCommands, ProjectViewModel projectViewModel)
	{
		base.FillPluginCommands(pluginCommands, projectViewModel);
		AddPluginCommands(pluginCommands, "Camera", new PluginCommand(projectViewModel, Insolation.Helper.RotateCameraToNorth, null, "RotateCameraToNorth", Insolation.Properties.Resources.RotateCameraToNorth));
	}

	protected override void OnProjectNodeCreated(object sender, SceneNodeEventArgs e)
	{
		base.OnProjectNodeCreated(sender, e);

		if (e.SceneNode.Semantic() == "Building")
		{
			e.SceneNode.InitDefaultBuildingProperties();
		}
	}

	protected override void CallStaticConstructors()
	{
		// Reading these static properties runs the static constructors that register them.
		if (Helper.IsBuildingSecludedProperty is null || Insolation.Helper.AngleToNorthProperty is null)
		{
			// Reached only if reading either property yields null, meaning its registration did
			// not take place.
			throw new InvalidOperationException("Static constructor exception.");
		}
	}

	protected override IComputationMethod[] InitComputationMethods()
	{
		return new[] { _insolationMethod };
	}

	protected override Method[] InitMethods()
	{
		return new[] { _insolationValueMethod };
	}

	protected override void InitProperties()
	{
		// The groups of rooms and apartments keep their observed value and transformation.
		LorsaRa.Common.Metadata.IsEnabled.SetValue(BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueProperty.Metadata, false, typeof(ApartmentInsolationGroup), null);
		LorsaRa.Common.Metadata.IsEnabled.SetValue(BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueProperty.Metadata, false, typeof(RoomInsolationGroup), null);
		LorsaRa.Common.Metadata.IsEnabled.SetValue(SceneNode<Vector3>.TransformationProperty.Metadata, false, typeof(ApartmentInsolationGroup), null);
		LorsaRa.Common.Metadata.IsEnabled.SetValue(SceneNode<Vector3>.TransformationProperty.Metadata, false, typeof(RoomInsolationGroup), null);
	}

	protected override void FillCoreCommands()
	{
		base.FillCoreCommands();
		// The buildings and openings that the insolation is computed on, and the apartments whose
		// insolated area is judged.
		AddBuildingGroupCommands();
		AddOpeningCommands();
		AddCoreCommand(MenuGroup.BuildingGroupId, 35, "AddApartment");
		AddCoreCommands(MenuGroup.WorkPlanesGroupId, new string[1] { "ShowComputationOverview" });
		AddCoreCommands(MenuGroup.WorkPlanesGroupId, new IndexedCommandsNames(1, "Compute", "ComputeArtificialIllumination", "ComputeDaylight", "ComputeInsolation"));
		AddCoreCommands(MenuGroup.WorkPlanesGroupId, "AddEvaluatedPointsGroup");
	}

	public override void AddContextMenuCommands(HashSet<ContextMenuCommandItemData> contextMenuCommands, Project.Project project)
	{
		base.AddContextMenuCommands(contextMenuCommands, project);
		contextMenuCommands.Add(ProjectViewModel.AddEvaluatedPointsGroupCommandItem);
	}

	protected override void OnOneTimeLoaded()
	{
		base.OnOneTimeLoaded();
		InitResources();
		// Lets the project reader create this plugin's types when a document is loaded.
		DocumentFactory.Instance.Reader.Initializators.Add(Helper.AddXMLActivators);
		MimetraViewMode3D.AddViewModeItems(BuildingDesign.Project.ViewMode.ViewMode3D.AvailableViewModeItems,
			BuildingDesign.Project.ViewMode.ViewMode3D.AvailableAdditionalViewModeItems, BuildingDesign.Project.ViewMode.ViewMode3D.AvailableHiddenViewModeItems);
	}

	protected override void RegisterFactories(ProjectViewModel projectViewModel)
	{
		base.RegisterFactories(projectViewModel);
		var p = projectViewModel.Model;

		string insolationDescription = Insolation.Properties.Resources.Insolation;

		// Another plugin's insolation of the same name is told apart by the plugin name.
		if (p.FactoryProvider.Factories.Any(f => f.Name == "Insolation_EN17037"))
		{
			// The description becomes the insolation name, a space and the plugin name. Both the
			// factory and the room group factory registered below receive that longer name.
			insolationDescription += " " + Resources.MimetraName;
		}

		// Inside a room the insolation is observed by the room insolation group only.
		p.Register(new EvaluatedPointValueFactory("Insolation", insolationDescription,
			() => EvaluatedPoints.ObservedValues.Insolation.CreateInitialized(insolationDescription), null,
			(f, parent) => !parent.IsRoom() || f is RoomInsolationGroupFactory, preference: 21));

		// The room group factory is the only factory the filter above admits for insolation inside
		// a room.
		p.Register(new RoomInsolationGroupFactory(insolationDescription) { Preference = 130 });
	}

	/// <summary>
	/// The place, orientation and date the sun is computed for, where the project has none yet:
	/// latitude 50°, longitude 15°, north up, 1 March of this year.
	/// </summary>
	private static void InitProjectProperties(Project.Project project)
	{
		// The coordinates and the meridian convergence are set only together. A project that
		// already has a location keeps its stored convergence.
		if (!project.Contains(Insolation.Helper.GPSCoordinatesProperty))
		{
			project.SetValueFast(Insolation.Helper.GPSCoordinatesProperty, new GPSCoordinates(50, 15));
			// The convergence is derived from the default longitude of 15°, converted to radians.
			project.SetValueFast(Insolation.Helper.MeridianConvergenceProperty, Insolation.Helper.GetMeridianConvergence(AngleHelper.DegreeToRadian(15)));
		}

		if (!project.Contains(Insolation.Helper.AngleToNorthProperty))
		{
			project.SetValueFast(Insolation.Helper.AngleToNorthProperty, 0.0);
		}

		if (!project.Contains(Insolation.Helper.InsolationDateProperty))
		{
			// The year comes from the clock when the project is first activated without a date, so
			// the default moves with the year the project is opened in.
			project.SetValueFast(Insolation.Helper.InsolationDateProperty, new DateTime(DateTime.Today.Year, 3, 1));
		}
	}

	private static void InitResources()
	{
		ResourceValue<string>.AddResourceSet(Resources.ResourceManager);
		ResourceValue<string>.AddResourceSet(Insolation.Properties.Resources.ResourceManager);
	}

	private void OnRenderWindowAdded(object sender, EventArgs e)
	{
		Insolation.Helper.EnsureArrowNode(sender as ProjectViewModel.ProjectSceneEditor);
	}

	private void OnOverlayUpdated(object sender, EventArgs e)
	{
		// Recomputes the north arrow's placement each time the editor's overlay is updated, so the
		// arrow follows the view.
		Insolation.Helper.UpdateNorthArrowTransformation((sender as ProjectViewModel.ProjectSceneEditor).ProjectViewModel);
	}
}
