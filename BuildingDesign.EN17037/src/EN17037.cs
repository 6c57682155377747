/*
 * Registers the EN 17037 daylight, insolation and view evaluation plugin with the BuildingDesign
 * host, which calls the overridden Init*, Register* and Fill* hooks and the per-project activation
 * hooks. OnActivated prepares room, area, evaluated-points-group and project properties and
 * subscribes to the project, its address, its time interval and the scene editor; OnDeactivated
 * removes those subscriptions. Scene changes made later (pasted or created nodes, group property
 * edits, a new country code, a new or edited time interval) recompute desired daylight values or
 * clear computed results. SetupReportItems builds the report tree from buildings, levels, rooms
 * and areas.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Common.Containments;
using LorsaRa.Common.Documents;
using LorsaRa.Common.Events;
using LorsaRa.Common.Factories;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Lighting;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.PropertyDefinitions;
using BuildingDesign.Computations;
using BuildingDesign.Daylight;
using BuildingDesign.Daylight.SolarTubes;
using BuildingDesign.EN17037.Computations;
using BuildingDesign.EN17037.EvaluatedPoints.ObservedValues;
using BuildingDesign.EN17037.EvaluatedPointsGroups;
using BuildingDesign.EN17037.Properties;
using BuildingDesign.EN17037.Tutorials;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Geolocation;
using BuildingDesign.Insolation;
using BuildingDesign.Node.Wizard;
using BuildingDesign.Plugin;
using BuildingDesign.Project;
using BuildingDesign.Project.ViewMode;
using BuildingDesign.Report;
using BuildingDesign.Room;
using BuildingDesign.Tutorials;
using CommunityToolkit.Mvvm.Messaging;
using Item = BuildingDesign.Report.Item;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;

namespace BuildingDesign.EN17037;

/// <summary>
/// Plugin entry point. The three Method descriptors created in the constructor are reused by
/// InitMethods, GetUsedMethods and AddRoomOrAreaReportItems, so they are compared by reference.
/// </summary>
public class EN17037 : DaylightPluginBase
{
    /// <summary>
    /// Computation methods returned by InitComputationMethods; the view method is included only in
    /// beta deployments.
    /// </summary>
    private IComputationMethod _daylightMethod;
    private IComputationMethod _insolationMethod;
    private IComputationMethod _viewMethod;
    /// <summary>
    /// Method descriptors returned by InitMethods. GetUsedMethods adds them to a project's
    /// used-method list, and AddRoomOrAreaReportItems checks that list for _daylightValueMethod.
    /// </summary>
    private Method _daylightValueMethod;
    private Method _insolationValueMethod;
    private Method _viewValueMethod;

    /// <summary>
    /// The resource sets are registered here because C# runs the static constructor before the
    /// first instance constructor, so the ResourceValue keys created there can be resolved.
    /// </summary>
    static EN17037()
    {
        InitResources();
    }

    public EN17037()
    {
        // Each plugin instance gets its own computation method objects.
        _daylightMethod = new DaylightMethod();
        _insolationMethod = new InsolationMethod();
        _viewMethod = new ViewMethod();
        // The descriptions are passed as resource keys wrapped in ResourceValue rather than as
        // fixed text.
        _daylightValueMethod = new Method(this, "DaylightValue_Method", new ResourceValue<string>("DaylightMethodDescription"));
        _insolationValueMethod = new Method(this, "InsolationValue_Method", new ResourceValue<string>("InsolationMethodDescription"));
        _viewValueMethod = new Method(this, "ViewValue_Method", new ResourceValue<string>("ViewMethodDescription"));
    }

    /// <summary>
    /// Fixed sRGB colour for this plugin, returned as a new object on every read.
    /// </summary>
    public override IColor Color => new ColorSRGB(0, 184, 148);
    public override string Id => "EN17037";
    public override string Name => Resources.EN17037Name;

    /// <summary>
    /// Joins the current names of the base class's Methods list with line breaks, one name per
    /// line.
    /// </summary>
    public override string Description
        => Methods.ToText(m => m.Name.Current, "\n");

    public override string ShortDescription => Resources.EN17037ShortDescription;
    public override string InfoPath => Resources.EN17037InfoPath;

    /// <summary>
    /// Adds the plugin's tutorials to the shared list in the order shown.
    /// </summary>
    public override void AddTutorials(IList<Tutorial> tutorials)
    {
        DaylightComputationTutorial.Add(tutorials);
        InsolationComputationTutorial.Add(tutorials);
        RoomObjectTutorial.Add(tutorials);
        EvaluatedPointsGroupsTutorial.Add(tutorials);
        CeilingTutorial.Add(tutorials);
        RemovedGeometryPartTutorial.Add(tutorials);
        MapNodeTutorial.Add(tutorials);
    }

    /// <summary>
    /// Adds a value method to the list only when at least one evaluated points group in the scene
    /// observes a matching value id. The list is not cleared here, and the view value method is not
    /// added by this override.
    /// </summary>
    public override void GetUsedMethods(Project.Project project, IList<Method> methods)
    {
        // A project without a scene leaves the list unchanged.
        var scene = project.Scene();

        if (scene is null) return;

        // Gathers the observed-value id of every group found below the scene, with duplicates
        // removed, so each id test below is a simple membership check.
        IEnumerable<string> ids = scene.FindSemanticPath("EvaluatedPointsGroup", true)
            .OfType<IEvaluatedPointsGroup>().Select(g => g.ObservedValue).Select(v => v.Id).ToArray().Distinct();

        // Either daylight variant adds the daylight method. A scene holding both variants still
        // adds it once, because each branch runs at most once.
        if (ids.Any(id => id is "DaylightRatioNormal_EN17037" or "DaylightNormal_EN17037"))
        {
            methods.Add(_daylightValueMethod);
        }

        if (ids.Any(id => id is "Insolation_EN17037"))
        {
            methods.Add(_insolationValueMethod);
        }
    }

    /// <summary>
    /// Runs when the plugin becomes active for a project. It adds the view-mode items, subscribes
    /// to events, and fills in plugin properties on existing nodes and on the project itself.
    /// </summary>
    public override void OnActivated(ProjectViewModel projectViewModel)
    {
        base.OnActivated(projectViewModel);

        var project = projectViewModel.Model;
        // Adds this plugin's items to the project's own 3D view-mode lists; OnOneTimeLoaded adds
        // them to the global available lists.
        var viewMode3D = project.ViewMode3D();
        EN17037ViewMode3D.AddViewModeItems(viewMode3D.ViewModeItems, viewMode3D.AdditionalViewModeItems, viewMode3D.HiddenViewModeItems);
        // Both scene editor handlers keep the north arrow node present and oriented. OnDeactivated
        // removes them.
        projectViewModel.SceneEditor.OverlayUpdated += OnOverlayUpdated;
        projectViewModel.SceneEditor.RenderWindowAdded += OnRenderWindowAdded;
        Helper.UpdateMedianExternalDiffuseIlluminance(project);
        // Subscribed before the time interval is handled below, so any later replacement of the
        // interval is seen by OnProjectPropertyChanged.
        project.PropertyChanged += OnProjectPropertyChanged;
        var scene = project.Scene();

        // Every room gets the shared daylight defaults first and then the EN 17037 room
        // properties.
        foreach (ISceneNode<Vector3> roomNode in scene.FindSemanticPath("Room"))
        {
            BuildingDesign.Daylight.Helper.SetDefaultRoomDaylightValues(roomNode as BuildingDesign.Room.Room);
            Helper.InitRoomProperties(roomNode);
        }

        foreach (ISceneNode<Vector3> areaNode in scene.FindSemanticPath("Area"))
        {
            Helper.InitAreaProperties(areaNode);
        }

        // Groups loaded with the project get their plugin properties here; groups created later
        // are handled in OnProjectNodeCreated.
        foreach (ISceneNode<Vector3> pointsGroupNode in scene.FindSemanticPath("EvaluatedPointsGroup"))
        {
            Helper.InitEvaluatedPointsGroupProperties(pointsGroupNode);
        }

        Helper.InitProjectProperties(project);

        // When the project has no time interval yet, the default interval is stored. When it
        // already has one, that instance is observed so that edits to it clear computed values.
        if (!project.Contains(Insolation.Helper.TimeIntervalProperty))
        {
            project.SetValue(Insolation.Helper.TimeIntervalProperty, Insolation.Helper.DefaultTimeInterval);
        }
        else
        {
            ObserveTimeIntervalPropertyChange(true, project.Value<Interval<double>>(Insolation.Helper.TimeIntervalProperty));
        }

        // The minimal sun height angle is taken from application settings only when the project
        // does not already contain it. InitApplicationSettings registers that setting.
        BuildingDesign.Helper.SetFromSettingsIfNotContained(project, Insolation.Helper.MinimalSunHeightAngleProperty);

        // Group property changes are routed to OnEvaluatedPointsGroupPropertyChanged, which keeps
        // desired values in step with room requirements.
        projectViewModel.AddNodePropertyChangedHandler("EvaluatedPointsGroup", OnEvaluatedPointsGroupPropertyChanged);
        Insolation.Helper.EnsureArrowNode(projectViewModel.SceneEditor);
        // The address handler reacts to country code changes and is removed first in
        // OnDeactivated.
        project.Address.PropertyChanged += OnProjectAdressPropertyChanged;
    }

    /// <summary>
    /// Reverses the subscriptions made in OnActivated. The current time interval is read back from
    /// the project so that the handler can be detached from the same instance that was observed.
    /// </summary>
    public override void OnDeactivated(ProjectViewModel projectViewModel, Project.Project project)
    {
        base.OnDeactivated(projectViewModel, project);
        project.Address.PropertyChanged -= OnProjectAdressPropertyChanged;
        project.PropertyChanged -= OnProjectPropertyChanged;
        projectViewModel.SceneEditor.RenderWindowAdded -= OnRenderWindowAdded;
        projectViewModel.SceneEditor.OverlayUpdated -= OnOverlayUpdated;
        // If the project holds no interval, ObserveTimeIntervalPropertyChange receives null and
        // does nothing.
        Interval<double> interval = project.Value<Interval<double>>(Insolation.Helper.TimeIntervalProperty);
        ObserveTimeIntervalPropertyChange(false, interval);
    }

    /// <summary>
    /// Rebuilds the report tree step by step: overview, table of contents, top-level pruning, then
    /// each enabled building with its enabled levels and rooms, then the building's point groups,
    /// and last the areas at scene level.
    /// </summary>
    public override async Task SetupReportItems(ProjectViewModel projectViewModel)
    {
        var project = projectViewModel.Model;
        await base.SetupReportItems(projectViewModel);
        await Report.Helper.AddComputationOverviewItem(projectViewModel);
        Report.Helper.AddTableOfContentItem(project);
        var scene = project.Scene();
        // Items whose scene nodes were deleted or disabled are removed before new items are added.
        // Each nested level below prunes its own children in the same way.
        Report.Helper.RemoveDeletedOrDisabledSceneNodeItems(project.ReportSettings.Items, null);

        // Only buildings enabled in the structure are reported, and the same filter applies to
        // levels, rooms and areas further down.
        foreach (ISceneNode<Vector3> buildingNode in scene.FindSemanticPath("Building").Where(b => b.IsEnabledInStructure))
        {
            Item buildingItem = Report.Helper.SetupBuildingItem(project, buildingNode);
            Report.Helper.RemoveDeletedOrDisabledSceneNodeItems(buildingItem.Children, buildingNode);

            // Rooms are reported under their level item. Levels that are disabled keep no items,
            // because the filter skips them before EnsureLevelItem runs.
            foreach (ISceneNode<Vector3> levelNode in buildingNode.FindSemanticPath("Level").Where(l => l.IsEnabledInStructure))
            {
                Item levelItem = Report.Helper.EnsureLevelItem(project, buildingItem, levelNode);
                Report.Helper.RemoveDeletedOrDisabledSceneNodeItems(levelItem.Children, levelNode, 2);
                AddRoomOrAreaReportItems(projectViewModel, levelNode, levelItem.Children, "Room");
            }

            // Building-level groups go through the same predicate as room groups, so only daylight
            // groups appear in the report.
            Report.Helper.AddBuildingEvaluatedPointGroups(projectViewModel, project, buildingNode, EvaluatedPointsGroupPredicate);
        }

        // Areas are searched from the whole scene and added to the top-level items.
        // AddRoomOrAreaReportItems returns early unless the daylight value method is in use.
        AddRoomOrAreaReportItems(projectViewModel, scene, project.ReportSettings.Items, "Area");
    }

    /// <summary>
    /// Adds a camera command that turns the view to north and a work-plane command that sets the
    /// compliant isoline. The second command is enabled only when SetCanCompliantIsolineValue
    /// returns true.
    /// </summary>
    public override void FillPluginCommands(Dictionary<string, List<ToolBarCommands>> pluginCommands, ProjectViewModel projectViewModel)
    {
        base.FillPluginCommands(pluginCommands, projectViewModel);
        AddPluginCommands(pluginCommands, "Camera", new PluginCommand(projectViewModel, OnRotateCameraToNorth, null, "RotateCameraToNorth", Insolation.Properties.Resources.RotateCameraToNorth));
        AddPluginCommands(pluginCommands, MenuGroup.WorkPlanesGroupId,
            new PluginCommand(projectViewModel, OnSetCompliantIsolineValue, SetCanCompliantIsolineValue, "SetCompliantIsolineValue", BuildingDesign.Properties.Resources.SetCompliantIsolineValue));
    }

    /// <summary>
    /// A pasted daylight group inside a room gets desired values from that room's requirement, the
    /// country code and the room's openings. A pasted area refreshes the median external diffuse
    /// illuminance.
    /// </summary>
    protected override void OnProjectNodePasted(object sender, SceneNodePastedEventArgs e)
    {
        base.OnProjectNodePasted(sender, e);
        var projectViewModel = sender as ProjectViewModel;
        var project = projectViewModel.Model;

        // Groups outside a room, and groups whose observed value is neither daylight variant, are
        // left unchanged.
        if (e.PastedNode is IEvaluatedPointsGroup group)
        {
            ISceneNode<Vector3> room = group.Room();

            if (room is not null && group.ObservedValue is DaylightNormal or DaylightRatioNormal)
            {
                Helper.UpdateDesiredValues(new List<IEvaluatedPointsGroup> { group },
                    room.Value<DaylightLevel>(Helper.DaylightRequirementProperty), projectViewModel.Model?.Address.CountryCode, DaylightRatioNormal.RoomHasOnlyHorizontalOpenings(room));
            }
        }
        else if (e.PastedNode.Semantic() == "Area")
        {
            // The median is recomputed from the project as a whole, so adding one more area
            // changes the project-wide value.
            Helper.UpdateMedianExternalDiffuseIlluminance(project);
        }
    }

    /// <summary>
    /// Prepares newly created nodes by semantic. Rooms and areas get their properties and then a
    /// notification that their available properties changed, so editors pick up the new entries.
    /// </summary>
    protected override void OnProjectNodeCreated(object sender, SceneNodeEventArgs e)
    {
        base.OnProjectNodeCreated(sender, e);
        var projectViewModel = sender as ProjectViewModel;
        var project = projectViewModel.Model;
        ISceneNode<Vector3> node = e.SceneNode;
        string semantic = node.Semantic();

        // Properties are initialised before the daylight defaults here, the reverse of the order
        // used in OnActivated.
        if (semantic == "Room")
        {
            Helper.InitRoomProperties(node);
            BuildingDesign.Daylight.Helper.SetDefaultRoomDaylightValues(node as BuildingDesign.Room.Room);
            node.DP.NotifyAvailablePropertiesChanged();
        }
        else if (semantic == "Area")
        {
            // The median is refreshed before the area's own properties are initialised.
            Helper.UpdateMedianExternalDiffuseIlluminance(project);
            Helper.InitAreaProperties(node);
            node.DP.NotifyAvailablePropertiesChanged();
        }
        else if (semantic == "EvaluatedPointsGroup")
        {
            Helper.InitEvaluatedPointsGroupProperties(node);
        }
        else if (semantic == "Opening")
        {
            // A new opening is matched to the currently selected room, not to a parent node of the
            // opening.
            Room.Room room = projectViewModel.CurrentRoom;

            // With no current room there is nothing to update.
            if (TypeHelper.IsNull(room))
            {
                return;
            }

            // Only DaylightRatioNormal groups directly under the room are collected, because
            // adding an opening can change the result of RoomHasOnlyHorizontalOpenings, which is
            // passed to the desired-value update.
            var groups = new List<IEvaluatedPointsGroup>();

            foreach (var child in room.Children)
            {
                if (child.Semantic() != "EvaluatedPointsGroup")
                {
                    continue;
                }

                // Children that have the group semantic but another observed value, such as
                // DaylightNormal, are skipped.
                if (child is IEvaluatedPointsGroup { ObservedValue: DaylightRatioNormal } g)
                {
                    groups.Add(g);
                }
            }

            // With no matching group, the room's requirement is not read at all.
            if (groups.IsNullOrEmpty())
            {
                return;
            }

            DaylightLevel daylightLevel = room.Value<DaylightLevel>(Helper.DaylightRequirementProperty);
            Helper.UpdateDesiredValues(groups, daylightLevel, projectViewModel.Model?.Address.CountryCode, DaylightRatioNormal.RoomHasOnlyHorizontalOpenings(room));
        }
    }

    /// <summary>
    /// Keeps number formats in step with application settings. For example, an angle-decimals
    /// setting of 2 gives the format string "F2" for the angle-to-north property.
    /// </summary>
    protected override void OnApplicationSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        base.OnApplicationSettingsPropertyChanged(sender, e);
        DaylightRatioNormal.SetNumberFormat();
        var f = "F" + ApplicationSettings.Instance.GetValue<int>(BuildingDesign.Helper.AngleDecimalNumbersProperty);
        LorsaRa.Common.Metadata.NumberFormat[Insolation.Helper.AngleToNorthProperty.Metadata] = f;
    }

    /// <summary>
    /// Reading these two static properties forces their owning types to run their static
    /// initialisers. A null value from either is reported as an InvalidOperationException.
    /// </summary>
    protected override void CallStaticConstructors()
    {
        if (Insolation.Helper.AngleToNorthProperty is null || View.ViewDesiredMinimalHorizontalViewAngleProperty is null)
        {
            throw new InvalidOperationException("Static constructor exception.");
        }
    }

    protected override void InitApplicationSettings()
    {
        // The default minimal sun height angle is 13 degrees, stored in radians under the
        // "Computation" settings group.
        ApplicationSettings.Instance.AddProperty("Computation", Insolation.Helper.MinimalSunHeightAngleProperty, AngleHelper.DegreeToRadian(13));
    }

    /// <summary>
    /// Beta deployments get three computation methods; all other deployments get only daylight and
    /// insolation.
    /// </summary>
    protected override IComputationMethod[] InitComputationMethods()
    {
        if (DeploymentManager.Instance.IsBeta())
        {
            return new[] { _daylightMethod, _insolationMethod, _viewMethod };
        }

        return new[] { _daylightMethod, _insolationMethod };
    }

    /// <summary>
    /// Adds the "SetFromAddress" and "SetFromDateAndCoordinates" aliases to the "Refresh" icon.
    /// </summary>
    protected override void InitIcons()
    {
        base.InitIcons();
        IconProvider.Instance.AddAliases("Refresh", "SetFromAddress");
        IconProvider.Instance.AddAliases("Refresh", "SetFromDateAndCoordinates");
    }

    /// <summary>
    /// Returns the same three descriptors created in the constructor, so reference checks elsewhere
    /// match.
    /// </summary>
    protected override Method[] InitMethods()
    {
        return new[]
        {
            _daylightValueMethod,
            _insolationValueMethod,
            _viewValueMethod
        };
    }

    protected override void InitNavigationService(INavigationService navigationService)
    {
    }

    /// <summary>
    /// Turns off editing of the observed value and of the transformation for the two insolation
    /// group types, in every context.
    /// </summary>
    protected override void InitProperties()
    {
        LorsaRa.Common.Metadata.IsEnabled.SetValue(BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueProperty.Metadata, false, typeof(ApartmentInsolationGroup), null);
        LorsaRa.Common.Metadata.IsEnabled.SetValue(BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueProperty.Metadata, false, typeof(RoomInsolationGroup), null);
        LorsaRa.Common.Metadata.IsEnabled.SetValue(SceneNode<Vector3>.TransformationProperty.Metadata, false, typeof(ApartmentInsolationGroup), null);
        LorsaRa.Common.Metadata.IsEnabled.SetValue(SceneNode<Vector3>.TransformationProperty.Metadata, false, typeof(RoomInsolationGroup), null);
    }

    /// <summary>
    /// Runs global setup once: resources, XML reader activators, XML writer serializers, and the
    /// view-mode items available to every project.
    /// </summary>
    protected override void OnOneTimeLoaded()
    {
        base.OnOneTimeLoaded();
        InitResources();
        // The activators are added as an initializer on the shared reader, while the serializers
        // are written into the shared writer right away.
        DocumentFactory.Instance.Reader.Initializators.Add(Helper.AddXMLActivators);
        Helper.AddXMLSerializators(DocumentFactory.Instance.Writer);
        EN17037ViewMode3D.AddViewModeItems(BuildingDesign.Project.ViewMode.ViewMode3D.AvailableViewModeItems,
            BuildingDesign.Project.ViewMode.ViewMode3D.AvailableAdditionalViewModeItems, BuildingDesign.Project.ViewMode.ViewMode3D.AvailableHiddenViewModeItems);
    }

    /// <summary>
    /// Registers WPF templates in the application resources. Each selector pairs a ComboBox editor
    /// with a TextBlock viewer, and the same viewer template also renders the ComboBox items.
    /// </summary>
    protected override void InitTemplates()
    {
        base.InitTemplates();
        // Templates added to Application.Current.Resources apply application-wide, not per
        // project.
        ResourceDictionary dictionary = Application.Current.Resources;

        // DaylightLevel Selector in the Properties Editor 
        DataTemplate template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(ComboBox.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
        // The option list comes from the PropertyControl ancestor's Item, so the same editor
        // offers group options or room options depending on what is being edited.
        template.VisualTree.SetBinding(ItemsControl.ItemsSourceProperty,
            new Binding("Item")
            {
                Mode = BindingMode.OneWay,
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(PropertyControl), 1),
                Converter = new DelegateConverter(v =>
                {
                    // Matches an existing group, or a node-factory page that creates groups,
                    // before any group node exists. Anything else, such as a room, gets the room
                    // options.
                    if (v is IEvaluatedPointsGroup || ((v as NodeBasePageData)?.NodeFactory.Semantic == "EvaluatedPointsGroup"))
                    {
                        return DaylightLevel.EvaluatedPointsGroupsOptions;
                    }

                    return DaylightLevel.RoomsOptions;
                })
            });

        // OneTime binding: the text is set once from the value and does not follow later changes.
        DataTemplate viewTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty,
            new Binding
            {
                Mode = BindingMode.OneTime,
                Converter = new DelegateConverter(v =>
                {
                    if (v is DaylightLevel level)
                    {
                        return level.Name;
                    }

                    // Any value that is not a DaylightLevel, null included, is shown as the "by
                    // room" text.
                    return BuildingDesign.Properties.Resources.ByRoom;
                })
            });

        template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, viewTemplate);
        // One template is registered for editing and one for viewing, both keyed by the
        // DaylightLevel type.
        LorsaRa.UI.WPF.Helper.Add(dictionary, template, ValueControl.AssigningEditorContext, typeof(DaylightLevel));
        LorsaRa.UI.WPF.Helper.Add(dictionary, viewTemplate, ValueControl.ViewerContext, typeof(DaylightLevel));

        // ViewLevel Selector in the Properties Editor 
        template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(ComboBox.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
        // ViewLevel options form a fixed list, and each option is displayed by its Name.
        template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, ViewLevel.Options);
        viewTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding("Name") { Mode = BindingMode.OneTime });
        template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, viewTemplate);
        LorsaRa.UI.WPF.Helper.Add(dictionary, template, ValueControl.AssigningEditorContext, typeof(ViewLevel));
        LorsaRa.UI.WPF.Helper.Add(dictionary, viewTemplate, ValueControl.ViewerContext, typeof(ViewLevel));

        // ViewLevel VisibleLayers Viewing in the Properties 
        viewTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty,
            new Binding { Mode = BindingMode.OneTime, Converter = new DelegateConverter(v => v is string[] ? (v as string[]).ToText(null, "\n") : null) });

        // Visible layers are shown one per line. For example, ["A","B"] is shown as "A\nB", and a
        // value that is not a string array is shown as nothing.
        LorsaRa.Common.WPF.Metadata.ViewerTemplate[View.ViewVisibleLayersProperty.Metadata] = viewTemplate;

        // OpeningsType Selector in the Properties Editor 
        template = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(ComboBox.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
        // The editor lists every OpeningsType enum value, and EnumToTextConverter turns each into
        // display text.
        template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(OpeningsType)));
        viewTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty,
            new Binding { Mode = BindingMode.OneTime, Converter = EnumToTextConverter.Create(typeof(OpeningsType)) });
        template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, viewTemplate);
        LorsaRa.UI.WPF.Helper.Add(dictionary, template, ValueControl.AssigningEditorContext, typeof(OpeningsType));
        LorsaRa.UI.WPF.Helper.Add(dictionary, viewTemplate, ValueControl.ViewerContext, typeof(OpeningsType));

        // MinimalSunHeightAngle template 
        LorsaRa.UI.WPF.PropertyDefinitions.Metadata.EditorTemplateAllocator[Insolation.Helper.MinimalSunHeightAngleProperty.Metadata] =
            input => CreateMinimalSunHeightAngleViewModelTemplate(input);

        // GPSCoordinates template
        DataTemplate template1 = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<GPSCoordinates, GPSCoordinatesViewModel>(null, ValueControl.CreateAssigningEditorBinding());
        // The GPS coordinates editor hosts a GPSCoordinatesViewModel through the assigning editor
        // binding. Above it, the minimal sun height angle property gets its template per input
        // through CreateMinimalSunHeightAngleViewModelTemplate.
        LorsaRa.UI.WPF.Helper.Add(dictionary, template1, ValueControl.AssigningEditorContext, typeof(GPSCoordinates));
    }

    /// <summary>
    /// Registers the EN 17037 point-value factories and the room insolation group factory. When a
    /// factory with the same name or id is already registered, the plugin name is added to the
    /// description, for example "Insolation" becomes "Insolation EN17037", so users can tell them
    /// apart.
    /// </summary>
    protected override void RegisterFactories(ProjectViewModel projectViewModel)
    {
        base.RegisterFactories(projectViewModel);
        var p = projectViewModel.Model;

        string insolationDescription = Insolation.Properties.Resources.Insolation;

        // The check runs before registration, so it sees only the factories already registered.
        if (p.FactoryProvider.Factories.Any(f => f.Name == "Insolation"))
        {
            insolationDescription += " " + Resources.EN17037Name;
        }

        // The insolation value is offered only for groups with no Room ancestor. The last lambda
        // accepts a parent that is not a room, or any parent when the factory is
        // RoomInsolationGroupFactory.
        p.Register(new EvaluatedPointValueFactory("Insolation_EN17037", insolationDescription,
            () => EvaluatedPoints.ObservedValues.Insolation.CreateInitialized(insolationDescription), group => group.FindSemanticParent("Room") is null,
            (f, parent) => !parent.IsRoom() || f is RoomInsolationGroupFactory, preference: 21));

        string daylightDescription = Daylight.Properties.Resources.Daylight;

        if (p.FactoryProvider.Factories.Any(f => f.Name == "DaylightNormal"))
        {
            daylightDescription += " " + Resources.EN17037Name;
        }

        // Both daylight values require the group to have a Room ancestor, which is the opposite of
        // the insolation value.
        p.Register(new EvaluatedPointValueFactory("DaylightNormal_EN17037", daylightDescription, () => DaylightNormal.CreateInitialized(daylightDescription),
            group => group.FindSemanticParent("Room") is not null, preference: 23));

        string daylightRatiodescription = Daylight.Properties.Resources.DaylightRatio;

        if (p.FactoryProvider.Factories.Any(f => f.Name == "DaylightRatioNormal"))
        {
            daylightRatiodescription += " " + Resources.EN17037Name;
        }

        p.Register(new EvaluatedPointValueFactory("DaylightRatioNormal_EN17037", daylightRatiodescription,
            () => DaylightRatioNormal.CreateInitialized(daylightRatiodescription), group => group.FindSemanticParent("Room") is not null, preference: 20));

        // The view value factory is registered only in beta, matching InitComputationMethods.
        if (DeploymentManager.Instance.IsBeta())
        {
            p.Register(new EvaluatedPointValueFactory("View", Resources.View, () => new View(), group => group.FindSemanticParent("Room") is not null, preference: 22));
        }

        string roomInsolationDescription = Insolation.Properties.Resources.Insolation;

        // This check looks for the room group factory by id among BuildingDesign group factories,
        // not by name as the checks above do.
        if (p.FactoryProvider.Factories.OfType<BuildingDesign.EvaluatedPointsGroups.Factories.Factory>().Any(f => f.Id == "RoomInsolationGroupFactory"))
        {
            roomInsolationDescription += " " + Resources.EN17037Name;
        }

        p.Register(new RoomInsolationGroupFactory(roomInsolationDescription) { Preference = 130 });
    }

    /// <summary>
    /// Adds the "AddApartment" core command to the building menu group.
    /// </summary>
    protected override void FillCoreCommands()
    {
        base.FillCoreCommands();
        AddCoreCommand(MenuGroup.BuildingGroupId, 35, "AddApartment");
    }

    /// <summary>
    /// Creates or updates report items for each enabled room or area under parent: the header and
    /// floor plan, openings, walls and ceilings, solar tubes, and daylight point groups. Existing
    /// items are found by Id or Data and reused, so settings a user made on them are kept.
    /// </summary>
    private void AddRoomOrAreaReportItems(ProjectViewModel projectViewModel, ISceneNode<Vector3> parent, IList<Item> parentChildren, string semantic)
    {
        var project = projectViewModel.Model;

        // Area items are produced only when the project uses the daylight value method. Rooms are
        // not subject to this check.
        if (semantic == "Area" && !project.UsedMethods.Contains(_daylightValueMethod))
        {
            return;
        }

        var roomsOrAreas = parent.FindSemanticPath(semantic);
        // The openings template is looked up once for all rooms in this call.
        var openingsTemplate = LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(DaylightPluginBase), "WallOpeningsReportTemplate");

        foreach (var roomNode in roomsOrAreas.Where(r => r.IsEnabledInStructure))
        {
            // The header item is the parent under which all further items for this room or area
            // are kept.
            Item roomOrAreaItem = Report.Helper.SetupAreaHeaderAndFloorPlanItem(roomNode, parentChildren, projectViewModel);
            Report.Helper.RemoveDeletedOrDisabledSceneNodeItems(roomOrAreaItem.Children, roomNode);

            /* Room openings */

            if (roomNode.IsRoom())
            {
                // Openings are listed only for real rooms. An empty result removes an old
                // "RoomOpenings" item instead of leaving stale data.
                List<ISceneNode<Vector3>> openings = Daylight.Report.Helper.FindOpeningsForReport(roomNode);

                if (openings.Count == 0)
                {
                    roomOrAreaItem.Children.Remove(i => i.Id == "RoomOpenings");
                }
                else
                {
                    // An existing openings item is reused, and its name, data, template and sort
                    // index are refreshed on every run.
                    Item item = roomOrAreaItem.Children.FirstOrDefault(i => i.Id == "RoomOpenings");

                    if (item is null)
                    {
                        item = new Item(project, "RoomOpenings", true);
                        roomOrAreaItem.Children.Add(item);
                    }

                    // The fixed sort index 999 keeps openings in one place relative to the other
                    // children.
                    item.SortIndex = 999;
                    item.Name = BuildingDesign.Properties.Resources.Openings;
                    item.Data = openings;
                    item.DataTemplate = openingsTemplate;
                }
            }

            /* Room walls */

            foreach (ISceneNode<Vector3> wall in roomNode.FindDirectSemanticChildren("Wall", "Ceiling"))
            {
                // Wall items are matched to walls by reference through Data, so a wall keeps its
                // item across report rebuilds.
                Item wallItem = roomOrAreaItem.Children.FirstOrDefault(i => i.Data == wall);

                if (wallItem is null)
                {
                    // A new wall or ceiling item is included by default only when it has at least
                    // one opening that is both enabled and visible. Items that already exist keep
                    // their include state.
                    bool includeByDefault = wall.FindSemanticChildren("Opening", false)
                        .Any(n => n.IsEnabledInStructure && n.IsVisibleInStructure());

                    wallItem = new Item(project, "WallItem", includeByDefault) { Data = wall };
                    wallItem.SetValueFast(Report.Helper.ViewModeProperty, ViewModes.Values);
                    wallItem.SetValueFast(Report.Helper.RoomDimensionSemanticsProperty, new NotifyChangeList<string>());
                    wallItem.SetValueFast(Report.Helper.ShowDescriptionProperty, true);
                    roomOrAreaItem.Children.Add(wallItem);
                }

                // Template, name and sort index are reapplied on every run, so a renamed wall
                // shows its current name.
                wallItem.DataTemplate = Daylight.Report.Helper.WallReportTemplate;
                wallItem.Name = wall.Name;
                wallItem.SortIndex = Item.GetIndexOfNodeItem(wall, 1000);
            }

            /* Solar tubes */

            if (roomNode.IsRoom())
            {
                // Collects enabled SolarTube nodes from each direct "SolarTube" child and its
                // whole subtree.
                SolarTube[] solarTubes = roomNode.FindDirectSemanticChildren("SolarTube")
                    .SelectMany(n => n.ThisAndAllChildren().OfType<SolarTube>())
                    .Where(s => s.IsEnabled).ToArray();

                // With no enabled tubes, any old solar-tube item is removed.
                if (solarTubes.Length == 0)
                {
                    roomOrAreaItem.Children.Remove(i => i.Id == "SolarTubesItem");
                }
                else
                {
                    Item item = roomOrAreaItem.Children.FirstOrDefault(i => i.Id == "SolarTubesItem");

                    if (item is null)
                    {
                        item = new Item(project, "SolarTubesItem", true, false, true);
                        roomOrAreaItem.Children.Add(item);
                    }

                    item.Data = solarTubes;
                    item.Name = BuildingDesign.Properties.Resources.SolarTubes;
                    item.DataTemplate = BuildingDesign.Daylight.Report.Helper.SolarTubesReportTemplate;
                    // The sort index comes from the first tube found, with 400 passed as the
                    // second argument.
                    item.SortIndex = Item.GetIndexOfNodeItem(solarTubes[0], 400);
                }
            }

            /* Room evaluated point groups */

            Report.Helper.AddEvaluatedPointsGroups(roomNode, roomOrAreaItem, project, EvaluatedPointsGroupPredicate);
        }
    }

    /// <summary>
    /// Report filter for point groups: only DaylightNormal or DaylightRatioNormal observed values
    /// pass, so insolation and view groups are left out of the report.
    /// </summary>
    private static bool EvaluatedPointsGroupPredicate(ISceneNode<Vector3> node)
    {
        BuildingDesign.EvaluatedPoints.ObservedValues.IEvaluatedPointValue observedValue = (node as IEvaluatedPointsGroup).ObservedValue;
        return observedValue is DaylightNormal or DaylightRatioNormal;
    }

    /// <summary>
    /// Clears the current project's computed light values, but only when the interval passed in is
    /// the one the current project still holds.
    /// </summary>
    private void ClearComputedValuesOnTimeIntervalChanged(INotifyPropertyChanged timeInterval)
    {
        if (timeInterval is null)
        {
            return;
        }

        // Only the project shown at the moment is considered, not every open project.
        var projectViewModel = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.CurrentProjectViewModel as ProjectViewModel;

        if (TypeHelper.IsNull(projectViewModel))
        {
            return;
        }

        // Reference comparison: a notification from an interval the project no longer holds does
        // not clear anything.
        if (timeInterval == projectViewModel.Model?.GetValue(Insolation.Helper.TimeIntervalProperty, true))
        {
            projectViewModel.LightCalculator.ClearComputedValues();
        }
    }

    /// <summary>
    /// Attaches or detaches the change handler on one interval instance. A null interval is ignored
    /// in both directions.
    /// </summary>
    private void ObserveTimeIntervalPropertyChange(bool start, Interval<double> interval)
    {
        // Capture computation diggest changes that invalidates the computed values
        if (interval is not null)
        {
            if (start)
            {
                interval.PropertyChanged += OnTimeIntervalPropertyChanged;
            }
            else
            {
                interval.PropertyChanged -= OnTimeIntervalPropertyChanged;
            }
        }
    }

    /// <summary>
    /// Keeps a daylight group in step with its room. A change of parent, requirement or openings
    /// type recomputes desired values, clears the group's computed results and announces the
    /// clearing. A change of observed value re-initialises the group's properties.
    /// </summary>
    private void OnEvaluatedPointsGroupPropertyChanged(ProjectViewModel projectViewModel, ISceneNode<Vector3> sender, PropertyChangedEventArgs e)
    {
        string propertyName = e.SinglePropertyName();
        var project = projectViewModel.Model;

        // "Parent" is included because moving a group to another room changes the requirement it
        // inherits.
        if (propertyName == "Parent" || propertyName == "DaylightRequirement" || propertyName == "OpeningsType")
        {
            var group = sender as IEvaluatedPointsGroup;
            ISceneNode<Vector3> room = group.Room();

            // Groups outside a room, and non-daylight groups, are left unchanged.
            if (room is not null && group.ObservedValue is DaylightNormal or DaylightRatioNormal)
            {
                Helper.UpdateDesiredValues(new List<IEvaluatedPointsGroup> { group },
                    room.Value<DaylightLevel>(Helper.DaylightRequirementProperty), projectViewModel.Model?.Address?.CountryCode,
                    DaylightRatioNormal.RoomHasOnlyHorizontalOpenings(room));
                // Desired values are updated first and the results cleared afterwards, so the
                // ComputationClearedMessage goes out after both.
                group.ObservedValue.Clear(group, false);
                WeakReferenceMessenger.Default.Send(new ComputationClearedMessage(project, group));
            }
        }
        else if (propertyName == "ObservedValue")
        {
            // A new observed value can need a different set of plugin properties on the group.
            Helper.InitEvaluatedPointsGroupProperties(sender);
        }
    }

    /// <summary>
    /// A single handler serves every activated project's address, so the project is found by
    /// matching its Address reference to the sender.
    /// </summary>
    private void OnProjectAdressPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only a country code change is handled, since it affects the median illuminance and the
        // daylight requirements.
        if (e.SinglePropertyName() == "CountryCode")
        {
            ProjectsViewModel projectsViewModel = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel;

            foreach (IDocument doc in projectsViewModel.Model)
            {
                // Skips documents that are not projects and projects whose address is not the
                // sender.
                if (doc.Data is not Project.Project item) continue;

                if (item.Address != sender) continue;

                var projectViewModel = projectsViewModel.GetProjectViewModel(item) as ProjectViewModel;
                projectViewModel.LightCalculator.ClearComputedValues();
                Helper.UpdateMedianExternalDiffuseIlluminance(item);
                ISceneNode<Vector3> sceneNode = item.Scene();
                // Room nodes are gathered into a set, so each room is passed once to the
                // requirement update.
                var roomNodes = new HashSet<ISceneNode<Vector3>>();
                sceneNode.FindSemanticPath("Room", roomNodes);
                Helper.UpdateEvaluatedPointsGroupsFromDaylightRequirement(item.Address.CountryCode, roomNodes);
            }
        }
    }

    /// <summary>
    /// When the project's time interval is replaced, the observer moves from the old instance to
    /// the new one, and then the computed values are cleared.
    /// </summary>
    private void OnProjectPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == Insolation.Helper.TimeIntervalProperty.Name)
        {
            // Old and new values are available only when the event args are the LorsaRa subtype.
            // With plain args both are null, and the observe calls do nothing.
            var oldInterval = (e as LorsaRa.Common.Events.PropertyChangedEventArgs)?.OldValue as Interval<double>;
            ObserveTimeIntervalPropertyChange(false, oldInterval);
            var newInterval = (e as LorsaRa.Common.Events.PropertyChangedEventArgs)?.NewValue as Interval<double>;
            ObserveTimeIntervalPropertyChange(true, newInterval);
            // Replacing the interval clears results just as editing it in place does through
            // OnTimeIntervalPropertyChanged.
            ClearComputedValuesOnTimeIntervalChanged(newInterval);
        }
    }

    private void OnRotateCameraToNorth(ProjectViewModel projectViewModel)
    {
        Insolation.Helper.RotateCameraToNorth(projectViewModel);
    }

    /// <summary>
    /// Enables the compliant-isoline command only when no manipulation is in progress and the
    /// selected item is a GridNodeOnSurfaceFactory group observing DaylightRatioNormal_EN17037 with
    /// a stored maximum value above zero.
    /// </summary>
    private bool SetCanCompliantIsolineValue(ProjectViewModel projectViewModel)
    {
        if (projectViewModel is null)
        {
            return false;
        }

        // A selection that is not a group becomes null and is rejected below.
        var group = projectViewModel.SelectedItem as IEvaluatedPointsGroup;

        if (projectViewModel.IsManipulatingOn || TypeHelper.IsNull(group))
        {
            return false;
        }

        // A zero or negative maximum ratio value disables the command.
        if (!TypeHelper.IsNull(group.ObservedValue) &&
            group.ObservedValue.Id == "DaylightRatioNormal_EN17037" &&
            group is GridNodeOnSurfaceFactory &&
            group.Value<double>(DaylightRatioNormal.DaylightRatioNormalMaxValueProperty) > 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Replaces the selected DaylightRatioNormal group's isolines with a single compliant value,
    /// rounded to two decimals.
    /// </summary>
    private void OnSetCompliantIsolineValue(ProjectViewModel projectViewModel)
    {
        if (projectViewModel is null)
        {
            return;
        }

        var group = projectViewModel.SelectedItem as IEvaluatedPointsGroup;

        // For example, a found value of 2.347 becomes 2.35, while anything that rounds to 0 (below
        // 0.005) leaves the isolines unchanged.
        double compliantIsolineValue = Math.Round(Helper.FindCompliantIsolineValue(group), 2);

        if (compliantIsolineValue == 0)
        {
            return;
        }

        // The cast and its check come after the value is computed, so a group with another
        // observed value is left untouched.
        var observedValue = group.ObservedValue as DaylightRatioNormal;

        if (TypeHelper.IsNull(observedValue))
        {
            return;
        }

        // Clearing first leaves exactly one isoline.
        observedValue.IsoValues.Clear();
        observedValue.IsoValues.Add(compliantIsolineValue);
    }

    /// <summary>
    /// Every new render window gets the north arrow node.
    /// </summary>
    private void OnRenderWindowAdded(object sender, EventArgs e)
    {
        Insolation.Helper.EnsureArrowNode(sender as ProjectViewModel.ProjectSceneEditor);
    }

    /// <summary>
    /// Edits to the observed interval instance go through the same check against the current
    /// project as a replacement of the interval.
    /// </summary>
    private void OnTimeIntervalPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        ClearComputedValuesOnTimeIntervalChanged(sender as INotifyPropertyChanged);
    }

    /// <summary>
    /// Re-orients the north arrow whenever the overlay is updated.
    /// </summary>
    private void OnOverlayUpdated(object sender, EventArgs e)
    {
        Insolation.Helper.UpdateNorthArrowTransformation((sender as ProjectViewModel.ProjectSceneEditor).ProjectViewModel);
    }

    /// <summary>
    /// Registers this plugin's resources and the insolation resources, so
    /// ResourceValue&lt;string&gt; keys can be looked up in both.
    /// </summary>
    private static void InitResources()
    {
        ResourceValue<string>.AddResourceSet(Resources.ResourceManager);
        ResourceValue<string>.AddResourceSet(Insolation.Properties.Resources.ResourceManager);
    }

    /// <summary>
    /// Builds the editor template for the minimal sun height angle. The step comes from metadata,
    /// or from the quality when metadata has none; if still NaN it is 0, otherwise it is converted
    /// to display-quality units. A quality viewer is added when requested, and the value is bound
    /// either through the assigning editor binding or through a two-way path binding with a
    /// validation rule.
    /// </summary>
    private static DataTemplate CreateMinimalSunHeightAngleViewModelTemplate(DataTemplateInput input, bool handlesEnter = true)
    {
        MetadataCollection metadata = input.Property.Metadata;
        var numberFormat = (string)LorsaRa.Common.Metadata.NumberFormat.GetValue(metadata, input.Owner, input.Context);
        var propertyStep = (double) LorsaRa.Common.Metadata.StepChange.GetValue(metadata, input.Owner, input.Context);
        metadata.GetQualityAndDisplayQuality(input.Owner, input.Context, out IQuality quality, out IQuality displayQuality);

        // A NaN step from metadata means no explicit step is set, so the quality's default step is
        // tried next.
        if (double.IsNaN(propertyStep) && quality is not null)
        {
            propertyStep = UpDownDoubleViewModel.GetStepChange(quality as IQuality<double>);
        }

        // No usable step gives 0. Only a real step is converted between the stored quality and the
        // display quality.
        if (double.IsNaN(propertyStep))
        {
            propertyStep = 0;
        }
        else
        {
            propertyStep = UpDownViewModel<double>.ConvertStep(quality as IQuality<double>, displayQuality as IQuality<double>, propertyStep);
        }

        DataTemplate qualityTemplate = null;
        Binding itemsBinding = null;

        // The quality viewer shows the display quality when there is one, and otherwise the stored
        // quality.
        if (input.ShowQuality && quality is not null)
        {
            qualityTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<QualifiedValueViewer>(QualifiedValueViewer.ValueProperty, new Binding { Mode = BindingMode.OneWay });
            qualityTemplate.VisualTree.SetValue(QualifiedValueViewer.QualityProperty, displayQuality ?? quality);
        }

        IValueConverter converter = null;

        // The converter is needed only when the display quality differs from the stored one.
        if (displayQuality is not null)
        {
            converter = new QualifiedValueConverter(quality, displayQuality);
        }

        string path = input.GetBindingPath();

        // An empty binding path means the value is edited in place through the assigning editor
        // binding. A path adds two-way binding and, when present, a validation rule.
        if (string.IsNullOrEmpty(path))
        {
            itemsBinding = ValueControl.CreateAssigningEditorBinding(converter: converter);
        }
        else
        {
            itemsBinding = new Binding(path) { Mode = BindingMode.TwoWay, Converter = converter };
            ValidationRule rule = LorsaRa.Common.WPF.Metadata.ValidationRule.GetValue(metadata, input.Owner, input.Context);

            if (rule is not null)
            {
                itemsBinding.ValidationRules.Add(rule);
            }
        }

        // The view model is created for each host when the template is applied, and it holds the
        // owning project (null if the owner is not a project).
        return
            LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<double>(qualityTemplate, itemsBinding,
                (host, v) =>
                {
                    // HandlesEnter takes the optional argument, which is true for the allocator
                    // registered in InitTemplates.
                    var viewModel = new MinimalSunHeightAngleViewModel(input.Owner as Project.Project) { HandlesEnter = handlesEnter };
                    viewModel.Model = v;
                    viewModel.Step = propertyStep;
                    viewModel.StringFormat = numberFormat;
                    return viewModel;
                });
    }
}
