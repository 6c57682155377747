using LorsaRa.Common;
using LorsaRa.Common.Actions;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.Factories;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Products;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.MVVM;
using LorsaRa.UI.WPF.UserSettings;
using LorsaRa.UI.WPF.Wizard;
using BuildingDesign.Building.Wizard;
using BuildingDesign.Computations;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Evtatec.Easat;
using BuildingDesign.Evtatec.Easat.Wizard;
using BuildingDesign.Evtatec.Properties;
using BuildingDesign.Evtatec.Report;
using BuildingDesign.Plugin;
using BuildingDesign.Project;
using BuildingDesign.Project.ViewMode;
using BuildingDesign.Services;
using BuildingDesign.Tutorials;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using EASATWizardData = BuildingDesign.Evtatec.Easat.Wizard.Data;
using BuildingWizardData = BuildingDesign.Building.Wizard.Data;

namespace BuildingDesign.Evtatec
{
  /// <de>
  /// Hlavná trieda pluginu pre navrhovanie bleskozvodov.
  /// </de>
  /// <en>
  /// Main plugin class for designing lightning rods.
  /// </en>
  public class Evtatec : BuildingDesign.Plugin.PluginBase
  {
    #region static
    /// <summary>
    /// Static constructor initializing plugin resources.
    /// </summary>
    static Evtatec()
    {
      // Resources are registered in the static constructor so that ResourceValue lookups work
      // before any instance loads. OnOneTimeLoaded registers them again.
      InitResources();
    }
    /// <summary>
    /// Gets the plugin instance.
    /// </summary>
    public static Evtatec Instance
    {
      /// <de>
      /// Získa inštanciu pluginu.
      /// </de>
      /// <en>
      /// Gets the plugin instance.
      /// </en>
      get => AppInitialization<BuildingDesignInitialization>.Instance.PluginHost.LoadedPlugins.FirstOrDefault(p => p.Id == "Evtatec") as Evtatec;
    }
    #endregion

    #region public
    /// <summary>
    /// Initializes a new instance of the <see cref="Evtatec"/> class.
    /// </summary>
    public Evtatec()
      : base(Plugin.State.Released)
    {
      _evtatecMethod = new Method(this, "Evtatec_Method", new ResourceValue<string>("Evtatec_MethodName"));
    }
    /// <summary>
    /// Gets the color associated with the plugin.
    /// </summary>
    public override LorsaRa.Common.Colors.IColor Color => new LorsaRa.Common.Colors.ColorSRGB(185, 149, 201);
    /// <summary>
    /// Gets the unique identifier of the plugin.
    /// </summary>
    public override string Id => "Evtatec";
    /// <summary>
    /// Gets the name of the plugin.
    /// </summary>
    public override string Name => Properties.Resources.EvtatecName;
    /// <summary>
    /// Gets the description of the plugin.
    /// </summary>
    public override string Description => Properties.Resources.EvtatecDescription;
    /// <summary>
    /// Gets the short description of the plugin.
    /// </summary>
    public override string ShortDescription => Properties.Resources.EvtatecShortDescription;
    /// <summary>
    /// Gets the path to the plugin's information resource.
    /// </summary>
    public override string InfoPath => "http://www.distributor.example/?seolink=software-aktivne-bleskozvody";
    /// <summary>
    /// Gets the group of the plugin.
    /// </summary>
    public override string Group => Properties.Resources.EvtatecShortDescription;
    /// <summary>
    /// Gets the remote image path prefix for the plugin.
    /// </summary>
    public string RemoteImagePathPrefix => Path.Combine("http://images.studio.example/", DeploymentManager.Instance.ApplicationName, "Evtatec", "Data");
    /// <summary>
    /// Setup whole reports items from existing items.
    /// Adds given items to report settings if not already initialized in settings.
    /// </summary>
    /// <param name="projectViewModel">Project view model.</param>
    public override async Task SetupReportItems(ProjectViewModel projectViewModel)
    {
      await base.SetupReportItems(projectViewModel);

      /// <de>
      /// Pridajú sa všetky položky s dátami podľa definície zhrnutí špecifikácií.
      /// </de>
      /// <en>
      /// Adds all items with data according to the definition of specification summaries.
      /// </en>
      Project.Project project = projectViewModel.Model;
      LorsaRa.Common.Collections.Helper.AddNotContained(project.ReportSettings.PageBorderKeys, Report.Helper.PageBorderTemplateKey);

      /// <de>
      /// Špecifikácie prislušenstva ochrany - bleskozvod (matérie, príchytky, rozperky, spony, ...).
      /// </de>
      /// <en>
      /// SACO. Specifications of protection accessories.
      /// </en>
      NotifyChangeList<SpecificationData> specificationsData = project.Value(Helper.ProjectSpecificationsDataProperty);

      BuildingDesign.Report.Item ItemSpecificationsData = project.ReportSettings.Items.FirstOrDefault(i => i.Id == "ProjectSpecificationsData");
      if (ItemSpecificationsData == null)
      {
        ItemSpecificationsData = new BuildingDesign.Report.Item(project, "ProjectSpecificationsData", true, false, true);
        // A new report item is enabled only when there is data. Existing items keep the enabled
        // state the user chose. Name, data and template are refreshed on every call.
        ItemSpecificationsData.IsEnabled = !specificationsData.IsNullOrEmpty();
        project.ReportSettings.Items.Add(ItemSpecificationsData);
      }

      ItemSpecificationsData.Name = Properties.Resources.SpecificationsData;
      ItemSpecificationsData.Data = specificationsData;
      ItemSpecificationsData.DataTemplate = Report.Helper.ProjectSpecificationsDataReportTemplate;

      /// <de>
      /// Model 3D.
      /// </de>
      /// <en>
      /// Model 3D.
      /// </en>
      ISceneNode<Vector3> scene = Project.Helper.Scene(project);
      var area = Project.Helper.FindDirectSemanticChildren(scene, "Area").FirstOrDefault();

      /// <de>
      /// Tabuľka s body chránenými podľa metódy ochranného kužeľa alebo metódy valiacej sa gule.
      /// </de>
      /// <en>
      /// Table with evaluated points protected by protective cone or rolling sphere.
      /// </en>
      var defaultPoints = Project.Helper.FindSemanticChildren(scene, "EvaluatedPoint", false);

      BuildingDesign.Report.Item itemEvaluatedPoints = project.ReportSettings.Items.FirstOrDefault(i => i.Id == "EvaluatedPointsTable");
      if (itemEvaluatedPoints == null)
      {
        itemEvaluatedPoints = new BuildingDesign.Report.Item(project, "EvaluatedPointsTable", true, false, false);
        itemEvaluatedPoints.IsEnabled = !defaultPoints.IsNullOrEmpty();
        project.ReportSettings.Items.Add(itemEvaluatedPoints);
      }

      // The sort indexes 110, 120 and 130 fix the evaluated points table, then the isolation
      // distances, then the 3D view, in the report.
      itemEvaluatedPoints.SortIndex = 110;
      itemEvaluatedPoints.Name = Properties.Resources.EvaluatedPointsTable;

      ProtectionLevels areaProtectionLevel = ProtectionLevels.I;
      double areaLightningSphereDimension = 0;
      if (!(area is null))
      {
        areaProtectionLevel = area.Value(Helper.ProtectionLevelProperty);
        areaLightningSphereDimension = area.Value(Helper.RollingSphereRadiusProperty);
      }

      // The table receives the points together with the area's level and radius as one tuple. The
      // report template expects this shape.
      itemEvaluatedPoints.Data = Tuple.Create(defaultPoints, areaProtectionLevel, areaLightningSphereDimension);
      itemEvaluatedPoints.DataTemplate = Report.Helper.EvaluatedPointsTableReportTemplate;

      /// <de>
      /// Tabuľka s bodmi s nedostatočnými odstupovými vzdialenosťami.
      /// </de>
      /// <en>
      /// Table with evaluated points with insufficient unacceptable spacing distance.
      /// </en>
      NotifyChangeList<SafeIsolationDistance> safeIsolationDistances = project.Value(Helper.SafeIsolationDistancesProperty);

      BuildingDesign.Report.Item itemSafeIsolationDistances = project.ReportSettings.Items.FirstOrDefault(i => i.Id == "SafeIsolationDistances");
      if (itemSafeIsolationDistances == null)
      {
        itemSafeIsolationDistances = new BuildingDesign.Report.Item(project, "SafeIsolationDistances", true, false, true);
        itemSafeIsolationDistances.IsEnabled = !safeIsolationDistances.IsNullOrEmpty();
        project.ReportSettings.Items.Add(itemSafeIsolationDistances);
      }

      itemSafeIsolationDistances.Name = Properties.Resources.SafeIsolationDistances;
      itemSafeIsolationDistances.Data = safeIsolationDistances;
      itemSafeIsolationDistances.DataTemplate = Report.Helper.SafeIsolationDistancesReportTemplate;
      itemSafeIsolationDistances.SortIndex = 120;

      /// <de>
      /// Základný pohľad 3D.
      /// </de>
      /// <en>
      /// Base 3D view.
      /// </en>
      BuildingDesign.Report.Item itemScene = project.ReportSettings.Items.FirstOrDefault(i => i.Id == "Scene");
      if (itemScene == null)
      {
        itemScene = new BuildingDesign.Report.Item(project, "Scene", true, false, true);
        project.ReportSettings.Items.Add(itemScene);
      }

      itemScene.Name = LorsaRa.Modelling.Properties.Resources.Model;
      itemScene.Data = scene;
      itemScene.DataTemplate = Report.Helper.SceneReportTemplate;
      itemScene.SortIndex = 130;
    }
    #endregion

    #region public override
    /// <summary>
    /// Vráti metódy použité v pluginu.
    /// </summary>
    /// <param name="project">Projekt.</param>
    /// <param name="methods">Zoznam metód.</param>
    public override void GetUsedMethods(Project.Project project, IList<Method> methods)
    {
      methods.Add(_evtatecMethod);
    }
    /// <summary>
    /// Zavolá sa pri upgrade pluginu.
    /// </summary>
    /// <param name="version">Verzia pluginu.</param>
    public override void OnUpdating(Plugin.PluginVersion version)
    {
      /* Nothing */
    }
    /// <summary>
    /// Pridajú sa videonávody.
    /// </summary>
    /// <param name="tutorials"></param>
    public override void AddTutorials(IList<Tutorial> tutorials)
    {
    }
    /// <summary>
    /// Zavolá sa po aktivácii pluginu.
    /// </summary>
    /// <param name="projectViewModel">Projekt viewmodel.</param>
    public override void OnActivated(ProjectViewModel projectViewModel)
    {
      base.OnActivated(projectViewModel);
      // The handlers and the tree item of the rods that OnDeactivated removes, and the properties of the rods.
      projectViewModel.AddNodePropertyChangedHandler("EvaluatedPoint", OnEvaluatedPointPropertyChanged);
      projectViewModel.AddNodePropertyChangedHandler(Helper.EasatSemantic, OnEasatPropertyChanged);

      projectViewModel.TreeViewModel.ConvertFunctions[Helper.EasatSemantic] = BuildingDesign.Project.Tree.TreeViewModel.DefaultNodeToItemWithoutChildren;
      projectViewModel.BaseAndHostPropertiesProvider.PropertyProviders.Add(new EasatPropertyProvider());
      // The protected space and the point and name viewers in the project's view mode.
      var viewMode3D = Project.Helper.ViewMode3D(projectViewModel.Model);
      EvtatecViewMode3D.AddViewModeItems(viewMode3D.AdditionalViewModeItems, viewMode3D.HiddenViewModeItems);
    }
    /// <summary>
    /// Zavolá sa po deaktivácii pluginu.
    /// </summary>
    /// <param name="projectViewModel">Projekt viewmodel.</param>
    /// <param name="project">Projekt.</param>
    public override void OnDeactivated(ProjectViewModel projectViewModel, Project.Project project)
    {
      base.OnDeactivated(projectViewModel, project);
      // These removals mirror the node handlers that are registered for evaluated points and rods.
      // Each must use the same semantic and delegate to take effect.
      projectViewModel.RemoveNodePropertyChangedHandler("EvaluatedPoint", OnEvaluatedPointPropertyChanged);
      projectViewModel.RemoveNodePropertyChangedHandler(Helper.EasatSemantic, OnEasatPropertyChanged);

      projectViewModel.TreeViewModel.ConvertFunctions.Remove(Helper.EasatSemantic);
    }
    /// <summary>
    /// Refreshne kolekciu pluginových commands. Command
    /// je zaradený do toolbaru a príslušnej skupiny podľa parametrov.
    /// </summary>
    /// <param name="pluginCommands"></param>
    /// <param name="projectViewModel"></param>
    public override void FillPluginCommands(Dictionary<string, List<ToolBarCommands>> pluginCommands, ProjectViewModel projectViewModel)
    {
      AddPluginCommands(pluginCommands, "Easats",
          new PluginCommand(projectViewModel, OnAddEasat, OnCanAddEasat, "AddEasat", Properties.Resources.AddEasat),
          new PluginCommand<object>(projectViewModel, OnAddEvaluatedPoint, OnCanAddEvaluatedPoint, "AddEvaluatedPointWithWizard", Properties.Resources.AddEvaluatedPoint),
          new PluginCommand(projectViewModel, OnShowEvaluatedPoints, OnCanShowEvaluatedPoints, "ShowEvaluatedPoints", Properties.Resources.ShowEvaluatedPoints),
          new PluginCommand(projectViewModel, OnSafeIsolationDistances, OnCanSafeIsolationDistances, "SafeIsolationDistances", Properties.Resources.SafeIsolationDistances),
          new PluginCommand(projectViewModel, OnSpecificationDataEdit, OnCanSpecificationDataEdit, "SpecificationDataEdit", Properties.Resources.SpecificationDataEdit)
        );

      AddPluginCommands(pluginCommands, "Building",
          new PluginCommand(projectViewModel, OnAddCompleteBuildingGeometry, OnCanAddCompleteBuildingGeometry, "AddCompletedBuildingGeometry", Properties.Resources.AddCompletedBuildingGeometry)
        );
    }
    #endregion

    #region protected override
    /// <summary>
    /// Vygeneruje factories pre všetky používané objekty v pluginu.
    /// Zaradí ju do aktuálneho projektu.
    /// </summary>
    /// <param name="projectViewModel">Viewmodel projektu.</param>
    protected override void RegisterFactories(ProjectViewModel projectViewModel)
    {
      base.RegisterFactories(projectViewModel);

      projectViewModel.Model.Register(new DelegateFactory<EvaluatedPoints.ObservedValues.IEvaluatedPointValue>("EvtatecObservedValue", () => new ObservedValue(), Properties.Resources.ObservedValueName, 1));
    }
    /// <summary>
    /// Inicializuje šablóny buď vo formáte xaml alebo vlastných klasifikačných šablón.
    /// </summary>
    protected override void InitTemplates()
    {
      var resourceDict = Application.Current.Resources;

      /// <de>
      /// Editor pre <see cref="ProtectionLevels"/>
      /// </de>
      /// <en>
      /// Editor for <see cref="ProtectionLevels"/>
      /// </en>
      var protectionLevelEditor = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
      protectionLevelEditor.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(ProtectionLevels)));
      resourceDict.Add(protectionLevelEditor, ValueControl.AssigningEditorContext, typeof(ProtectionLevels));

      /// <de>
      /// Editor pre <see cref="SafeIsolationDistance.IsolationMaterials"/>
      /// </de>
      /// <en>
      /// Editor for <see cref="SafeIsolationDistance.IsolationMaterials"/>
      /// </en>
      var EASATIsolationMaterialsViewer = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding() { Mode = BindingMode.OneTime, Converter = LorsaRa.Common.WPF.Converters.EnumToTextConverter.Create<SafeIsolationDistance.IsolationMaterials>(name => new ResourceValue<string>(name)) });
      var EASATIsolationMaterialsEditor = LorsaRa.UI.WPF.Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, ValueControl.CreateAssigningEditorBinding());
      EASATIsolationMaterialsEditor.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(typeof(SafeIsolationDistance.IsolationMaterials)));
      EASATIsolationMaterialsEditor.VisualTree.SetValue(ItemsControl.ItemTemplateProperty, EASATIsolationMaterialsViewer);
      resourceDict.Add(EASATIsolationMaterialsEditor, ValueControl.AssigningEditorContext, typeof(SafeIsolationDistance.IsolationMaterials));
      resourceDict.Add(EASATIsolationMaterialsViewer, ValueControl.ViewerContext, typeof(SafeIsolationDistance.IsolationMaterials));

      /// <de>
      /// Editor pre <see cref="LorsaRa.Products.Product"/>.
      /// </de>
      /// <en>
      /// Editor for <see cref="LorsaRa.Products.Product"/>.
      /// </en>
      var easatEditor = LorsaRa.UI.WPF.Helper.CreateTemplate<FactoryDetailWindowButton>(FactoryDetailWindowButton.ResultProperty, ValueControl.CreateAssigningEditorBinding());
      easatEditor.VisualTree.SetValue(DetailWindowButton.SetButtonStyleProperty, Application.Current.FindResource(new ComponentResourceKey(typeof(Evtatec), "EasatDetailWindowSetButtonStyle")) as Style);
      easatEditor.VisualTree.SetValue(FactoryDetailWindowButton.FactoryProperty, EasatFactory.Instance);
      easatEditor.VisualTree.SetValue(DetailWindowButton.ClearButtonStyleProperty, FactoryDetailWindowButton.CollapsedClearButtonStyle);
      resourceDict.Add(easatEditor, ValueControl.AssigningEditorContext, typeof(Product));
    }
    /// <summary>
    /// Inicializuje exportovacie metódy.
    /// </summary>
    /// <returns>Zoznam metód.</returns>
    protected override Method[] InitMethods()
    {
      return new Method[]
      {
        _evtatecMethod
      };
    }
    /// <summary>
    /// Inicializuje plugin. Prihlási sa k udalostiam a inicializuje dátove šablóny.
    /// </summary>
    protected override void DoOnLoaded()
    {
      // This static event subscription is undone in DoOnUnLoaded. Keep the two paired so the
      // handler is not attached twice after a reload.
      Helper.ProtectionLevelProperty.PropertyChanged += OnProtectionLevelPropertyPropertyChanged;

      EvtatecViewMode3D.AddViewModeItems(ViewMode3D.AvailableAdditionalViewModeItems, ViewMode3D.AvailableHiddenViewModeItems);
      InitMenuGroups();

      /// <de>
      /// Inicializácia RenderWindowFactory pre report
      /// </de>
      /// <en>
      /// Initialization RenderWindowFactory for report
      /// </en>
      RenderWindowFactory<Vector3>.Instance.Implementations["EvtatecReportSceneViewer"] = (SceneViewer) =>
      {
        /// <de>
        /// Metóda vráti Renderwindow pre report. Nastaví viewmod 3d projektu pre report.
        /// </de>
        /// <en>
        /// Method return RenderWindow for report.  Greate Viewmode 3d project for report.
        /// </en>
        var viewMode = ViewMode3D.CreateInitialized();

        // The report view gets its own view mode with the plugin items added, wireframe geometry,
        // protected spaces and rod names. This is set up independently of the interactive view.
        EvtatecViewMode3D.AddViewModeItems(viewMode.AdditionalViewModeItems, viewMode.HiddenViewModeItems);

        viewMode.SetViewWireGeometry();
        viewMode.Enable("ProtectedSpace");
        viewMode.Enable("EasatNameViewer");

        return D3D9Helper.CreateReportRenderWindow(SceneViewer, viewMode);
      };
    }
    /// <summary>
    /// Deinicializuje plugin. Odhlási sa z udalostí.
    /// </summary>
    protected override void DoOnUnLoaded()
    {
      Helper.ProtectionLevelProperty.PropertyChanged -= OnProtectionLevelPropertyPropertyChanged;
    }
    /// <summary>
    /// Inicializuje roztriedenie parametrov v tabuľkách.
    /// </summary>
    protected override void InitProperties()
    {
      // Nothing to do.
    }
    /// <summary>
    /// Doplnenie včetkých prvkov bežného commandu pre projekt v pluginu.
    /// </summary>
    protected override void FillCoreCommands()
    {
      AddCoreCommands("Building", "AddBuilding", "AddRoof", "AddBuildingGeometry", "DxfImport", "PdfImport", "AddMapNode");
    }
    /// <summary>
    /// Zavolá sa pri inicializácii pluginu len počas jednej aplikačnej session.
    /// </summary>
    protected override void OnOneTimeLoaded()
    {
      base.OnOneTimeLoaded();
      InitResources();
      DocumentFactory.Instance.Reader.Initializators.Add(Helper.AddXmlActivators);

      Helper.AddXmlSerializators(DocumentFactory.Instance.Writer);

      // Rods are found under areas, and evaluated points groups under building geometry, through
      // these semantic paths.
      Project.Helper.AddSemanticPath("Area", Helper.EasatSemantic);
      Project.Helper.AddSemanticPath("BuildingGeometry", "EvaluatedPointsGroup"); // BuildingGeometry/EvaluatedPointsGroup
    }
    /// <summary>
    /// Úprava zoradenia sledovaných dynamických parametrov pre nastavovanie a editáciu.
    /// </summary>
    protected override void InitPropertiesComparer()
    {
      /// <de>
      /// Custom vlastnosti zaradené do tabuľky vlastností sa triedia podľa mena. Pole <see cref="PropertiesNameComparer.PropertyMap"/>
      /// obsahuje mená vlastností a ich index pre jednotné zotriedenie. Na konci pridáme vlastnosti, ktoré chceme mať vždy na konci.
      /// </de>
      /// <en>
      /// Custom properties added to table sorts by name. In <see cref="PropertiesNameComparer.PropertyMap"/> all defined sorted
      /// names of properties with indexes are stored. Here we can at the end add custom properties to control theirs order.
      /// </en>
      var map = PropertiesNameComparer.Instance.PropertyMap;
      // The values just below int.MaxValue push these five properties to the end of the property
      // tables, in this order, after all names sorted normally.
      map[Helper.OverHeightProperty.Name] = int.MaxValue - 4;
      map[Helper.ProtectedRadiusProperty.Name] = int.MaxValue - 3;
      map[Helper.RealRadiusProperty.Name] = int.MaxValue - 2;
      map[Helper.OverlapProperty.Name] = int.MaxValue - 1;
      map[Helper.IsProtectedProperty.Name] = int.MaxValue;
    }
    /// <summary>
    /// Zavolá sa v konštruktore aplikácie a predtým, ako sa používajú statické parametre.
    /// </summary>
    protected override void CallStaticConstructors()
    {
      // Nothing to do.
    }
    /// <summary>
    /// Inicializuje individuálne nastavenia programu.
    /// </summary>
    protected override void InitApplicationSettings()
    {
      /// <de>
      /// Prídáme aplikácii vlastné uživateľské nastavenia. Nastavovacie možnosti programu.
      /// </de>
      /// <en>
      /// Add custom application properties to <see cref="ApplicationSettings.Instance"/>
      /// </en>
      ApplicationSettings.Instance.AddProperties("Rendering", Helper.EvtatecPointSizeProperty);

      /// <de>
      /// Nastavovacie možnosti užívateľa.
      /// </de>
      /// <en>
      /// Add user settings to <see cref="AppInitialization.UserSettingsWriter"/>.
      /// </en>
      AppInitialization.Instance.UserSettingsReader.Initializators.Add(Helper.AddXmlActivators);
      Helper.AddXmlSerializators(AppInitialization.Instance.UserSettingsWriter);
    }
    /// <summary>
    /// Vracia <see cref="Computations.IComputationMethod"/> metódy.
    /// </summary>
    /// <returns>Zoznam metód.</returns>
    protected override IComputationMethod[] InitComputationMethods()
    {
      return new IComputationMethod[]
      {
      };
    }
    /// <summary>
    /// Obsluha vytvorenia uzlu.
    /// </summary>
    /// <param name="sender">Projekt viewmodel odosielateľ.</param>
    /// <param name="e">Argumenty.</param>
    protected override void OnProjectNodeCreated(object sender, Project.SceneNodeEventArgs e)
    {
      base.OnProjectNodeCreated(sender, e);
      var sceneNode = e.SceneNode;

      string semantic = Project.Helper.Semantic(sceneNode);
      if (semantic == "Area")
      {
        /// <de>
        /// Nastaví predvolené hodnoty oblasti.
        /// </de>
        /// <en>
        /// Initializes area defaults.
        /// </en>
        sceneNode.SetValue(Helper.ProtectionLevelProperty, ProtectionLevels.III);
        // New areas start at level III with a radius of 45. This matches the mapping in
        // OnProtectionLevelPropertyPropertyChanged. Keep both places in step if either changes.
        sceneNode.SetValue(Helper.RollingSphereRadiusProperty, 45d);
        // The values were set directly, so the property tables are told that the available
        // properties changed. Without this call they would not show the new properties.
        sceneNode.DP.NotifyAvailablePropertiesChanged();
      }
      else if (semantic == "EvaluatedPoint")
      {
        // A new evaluated point is expected to sit inside an evaluated points group whose observed
        // value is this plugin's ObservedValue. If the parent is not such a group, the group
        // update is skipped.
        var evaluatedPointsGroup = sceneNode.Parent as IEvaluatedPointsGroup;
        (evaluatedPointsGroup?.ObservedValue as ObservedValue)?.UpdateGroup(evaluatedPointsGroup);
        sceneNode.DP.NotifyAvailablePropertiesChanged();
      }
      else if (semantic == Helper.EasatSemantic)
      {
        // Adding a lightning rod changes the protected space for every point. So all groups in the
        // scene are re-evaluated.
        Helper.UpdateAllGroups(Project.Helper.Scene((sender as ProjectViewModel).Model));
      }
    }
    /// <summary>
    /// Obsluha kopírovania projektového uzlu.
    /// </summary>
    /// <param name="sender">Odosieljateľ operacie.</param>
    /// <param name="e">Parametre.</param>
    protected override void OnClipboardCopy(object sender, EventArgs e)
    {
      base.OnClipboardCopy(sender, e);

      /// <de>
      /// Clipboard je null, ak bol projekt vytvorený len cez PrividerData.
      /// </de>
      /// <en>
      /// Clipboard is nul if project has been created only by PrividerData.
      /// </en>
      var clipboardService = AppInitialization<BuildingDesignInitialization>.Instance.ServiceProvider.GetService(typeof(IClipboardService)) as IClipboardService;
      var clipboard = clipboardService.Clipboard;
      // Clipboard is null when the project was created only from provider data.
      if (clipboard != null)
      {
        /// <de>
        /// Výber obsahuje objekt, ktorý chceme skopírovať, ale zakážeme. Vyhodnotí sa
        /// ako kopírovanie nezmyslu.
        /// </de>
        /// <en>
        /// Selection contains objects which we want to copy, but copy action will be disabled.
        /// Would be evalueted as no matching copy.
        /// </en>
        if (clipboard.SceneNodes.Any(n => Project.Helper.IsArea(n)))
          clipboardService.Clipboard = null;
      }
    }
    /// <summary>
    /// Inicializuje nštruktážne dáta a reťazce
    /// </summary>
    protected override void InitHelpItems(IList<INamedUri> helpItems)
    {
      base.InitHelpItems(helpItems);
      helpItems.Add(new NamedUri(new UriContainer(new Uri("http://youtu.be/ALeZw-9g7hM", UriKind.Absolute)), BuildingDesign.Properties.Resources.VideoManual));
      helpItems.Add(new NamedUri(new UriContainer(new Uri("http://youtu.be/j7Wu1gf-GyI", UriKind.Absolute)), BuildingDesign.Properties.Resources.VideoManual + " 2"));
    }
    /// <summary>
    /// Inicializuje default navigation service preview pathes.
    /// </summary>
    /// <param name="navigationService"></param>
    protected override void InitNavigationService(INavigationService navigationService)
    {
      navigationService.SetNavigation<EASATWizardData>((d) =>
      {
        var wizardData = d;
        var wizard = new LorsaRa.UI.WPF.Wizard.Wizard() { Data = wizardData, WizardControlTemplate = Application.Current.FindResource(BuildingDesign.Helper.DefaultWizardControlsTemplateKey) as DataTemplate };
        var window = BuildingDesign.Helper.CreateWindow(Properties.Resources.NewEasat, string.Empty, false, true, true);
        window.ResizeMode = ResizeMode.NoResize;
        window.Content = wizard;
        // A closed dialog with no result counts as false, which OnAddEasat treats as a cancel.
        return window.ShowDialog().GetValueOrDefault();
      });

      navigationService.SetNavigation<DataSourceFilterViewModel>((d) =>
      {
        var filterData = d;
        var hostView = new ViewHost() { ViewModel = filterData };
        hostView.SetControlPath("LampFactory");

        hostView.ContentTemplate = Application.Current.FindResource(new ComponentResourceKey(typeof(Helper), "EasatSelectorTemplate")) as DataTemplate;
        var window = BuildingDesign.Helper.CreateWindow(Resources.Easats, string.Empty, false, true, true);
        window.Content = hostView;
        return window.ShowDialog();
      });
    }
    /// <summary>
    /// Načíta a nainicializuje ikony.
    /// </summary>
    protected override void InitIcons()
    {
      var resourceIcons = new ResourceDictionary() { Source = new Uri("pack://application:,,,/BuildingDesign.Evtatec;component/Themes/Icons.xaml") };
      IconProvider.Instance.InitResourceIcons(resourceIcons, -1);

      IconProvider.Instance.AddAliases("AddEasat", "Easat");
    }
    #endregion

    #region private
    #region add easat
    private bool OnCanAddEasat(ProjectViewModel projectViewModel)
    {
      return projectViewModel != null && !projectViewModel.IsManipulatingOn && projectViewModel.CurrentBuilding != null;
    }
    private void OnAddEasat(ProjectViewModel projectViewModel)
    {
      /// <de>
      /// Ukončíme rozpracované aktivity na scéne.
      ///</de>
      ///<en>
      /// Stop any manipulations.
      /// </en>
      projectViewModel.StopManipulators();

      Project.Project project = projectViewModel.Model;

      /// <de>
      /// Nakoľko to pôvodne nebol wizard, tak tu si robím akčný stack na zrušenie operácie.
      /// </de>
      /// <en>
      /// Combine action stack to provide cancel action because it was originally not wizard.
      /// </en>
      var transaction = project.ActionStack.BeginTransaction(Properties.Resources.AddEasat);

      EASATWizardData wizardData = null;
      try
      {
        wizardData = new EASATWizardData(projectViewModel.CurrentBuilding, projectViewModel.CurrentArea, project.SelectedItems);
      }
      catch
      {
        // If the wizard data cannot be built, the open transaction is closed here. Otherwise it
        // would stay open on the action stack.
        transaction.Dispose();
        return;
      }

      bool? result = NavigationService.Current.NavigateTo(wizardData, false);
      if (result != true)
      {
        // On cancel, a rod node the wizard already attached is removed before the transaction is
        // discarded.
        if (wizardData.EasatNode?.Parent != null)
          wizardData.EasatNode.Parent.Children.Remove(wizardData.EasatNode);

        projectViewModel.OnWizardFinished(wizardData, false);
        transaction.Discard();
      }
      else
      {
        project.SelectedItems.SetFrom(wizardData.EasatNode);

        projectViewModel.OnNodeCreated(wizardData.EasatNode);
        projectViewModel.OnWizardFinished(wizardData, true);
        transaction.Dispose();
      }

      // The wizard data is cleared on both paths, once the node has been selected and announced.
      wizardData.Clear();
    }
    #endregion

    #region safeisolationdistances
    private bool OnCanSafeIsolationDistances(ProjectViewModel projectViewModel)
    {
      return projectViewModel != null && !projectViewModel.IsManipulatingOn && projectViewModel.CurrentArea != null;
    }
    private void OnSafeIsolationDistances(ProjectViewModel projectViewModel)
    {
      projectViewModel.StopManipulators();

      var safeIsolationDistancesEditor = new SafeIsolationDistancesEditor(projectViewModel.Model, projectViewModel.CurrentArea);

      var window = BuildingDesign.Helper.CreateWindow(Properties.Resources.SafeIsolationDistances, "SafeIsolationDistances", true, true, true);
      window.Content = safeIsolationDistancesEditor;

      window.ShowDialog();
    }
    #endregion

    #region addevaluatedpoint
    private bool OnCanAddEvaluatedPoint(ProjectViewModel projectViewModel, object parameter)
    {
      return projectViewModel != null && !projectViewModel.IsManipulatingOn && projectViewModel.CurrentBuilding != null;
    }
    private void OnAddEvaluatedPoint(ProjectViewModel projectViewModel, object parameter)
    {
      Project.Project project = projectViewModel.Model;
      int layerIndex = 0;

      EvaluatedPoints.Factories.Factory factory = null;
      var tuple = parameter as Tuple<EvaluatedPoints.Factories.Factory, int>;
      if (tuple == null)
      {
        // Without a tuple parameter, the first evaluated point factory on layer 0 is used.
        factory = project.FactoryProvider.Factories.OfType<EvaluatedPoints.Factories.Factory>().FirstOrDefault();
        layerIndex = 0;
      }
      else
      {
        factory = tuple.Item1;
        layerIndex = tuple.Item2;
      }

      projectViewModel.StartEvaluatedPointFactory(factory, Properties.Resources.AddEvaluatedPoint, layerIndex);
    }
    #endregion

    #region showevaluatedpoints
    private bool OnCanShowEvaluatedPoints(ProjectViewModel projectViewModel)
    {
      return projectViewModel != null && !projectViewModel.IsManipulatingOn;
    }
    private void OnShowEvaluatedPoints(ProjectViewModel projectViewModel)
    {
      projectViewModel.StopManipulators();
      var evaluatedPointsTable = new EvaluatedPointsTable(projectViewModel.Model);
      var window = BuildingDesign.Helper.CreateWindow(Properties.Resources.ShowEvaluatedPoints, "ShowEvaluatedPoints", true, true, true);
      window.Content = evaluatedPointsTable;

      window.ShowDialog();
    }
    #endregion

    #region projectspecificationsdata
    /// <summary>
    /// Ak je command dostupný.
    /// </summary>
    /// <param name="projectViewModel">Viewmodel projektu.</param>
    /// <returns>True ak je dostupný.</returns>
    private bool OnCanSpecificationDataEdit(ProjectViewModel projectViewModel)
    {
      return projectViewModel != null && !projectViewModel.IsManipulatingOn;
    }
    /// <summary>
    /// Zakáže aktívny manipulátor a otvorí dialógové okno s editorom pre
    /// hodnoty špecifikácií príslušenstva ochrany.
    /// </summary>
    /// <param name="projectViewModel">Viewmodel projektu.</param>
    private void OnSpecificationDataEdit(ProjectViewModel projectViewModel)
    {
      /// <de>
      /// Ukončíme rozpracované aktivity na scéne.
      ///</de>
      ///<en>
      /// Stop any manipulations.
      /// </en>
      projectViewModel.StopManipulators();

      var viewModel = new SpecificationDataEditor(projectViewModel.Model);
      var window = BuildingDesign.Helper.CreateWindow(Properties.Resources.SpecificationDataEdit, "SpecificationDataEdit", true, true, true);
      window.Content = viewModel;

      window.ShowDialog();

      // Only items with a positive quantity are stored. If none remain, the project keeps its
      // previous list, so clearing every quantity does not empty the stored data.
      var projectSpecificationsData = new NotifyChangeList<SpecificationData>();

      if (!viewModel.SpecificationsData.IsNullOrEmpty())
      {
        foreach (var item in viewModel.SpecificationsData)
        {
          /// <de>
          /// Do projektu sa ukladajú len hodnoty kde počet prvkov je väčší ako 0;
          /// </de>
          /// <en>
          /// Add just values which quantity is greater than 0;
          /// </en>
          if (item.Quantity <= 0)
            continue;

          projectSpecificationsData.Add(item);
        }
      }

      if (!projectSpecificationsData.IsNullOrEmpty())
        projectViewModel.Model.SetValue(Helper.ProjectSpecificationsDataProperty, projectSpecificationsData);
    }
    #endregion
    #region addcompletebuildinggeometry
    private bool OnCanAddCompleteBuildingGeometry(ProjectViewModel projectViewModel)
    {
      return projectViewModel != null && !projectViewModel.IsManipulatingOn && projectViewModel.CanExecuteCommand("AddBuildingGeometry", projectViewModel);
    }
    private void OnAddCompleteBuildingGeometry(ProjectViewModel projectViewModel)
    {
      /// <de>
      /// Pripojíme sa na udalosti k viewmodelu, ktoré sa odohrajú po zavolaní commandu AddBuildingGeometry
      /// </de>
      /// <en>
      /// Connect to viewmodel events which are invoked after calling AddBuildingGeometry command.
      /// </en>
      projectViewModel.WizardFinished += OnProjectViewModelWizardFinished;

      /// <de>
      /// Provedieme command pre vyvolanie wizardu.
      /// </de>
      /// <en>
      /// Execute command to invoke Wizard.
      /// </en>
      projectViewModel.ExecuteCommand("AddBuildingGeometry", projectViewModel);
    }
    void OnProjectViewModelWizardFinished(object sender, WizardEventArgs e)
    {
      var projectViewModel = sender as ProjectViewModel;
      var buildingWizard = e.Wizard as BuildingWizardData;

      if (buildingWizard == null)
        return;

      // With no node yet, a successful interactive factory means the geometry will be placed
      // later. The handler stays subscribed for the later finish. Otherwise it unsubscribes so it
      // does not fire on unrelated wizards.
      if (buildingWizard.Node == null)
      {
        if (e.Result && buildingWizard.NodeBasePage.NodeFactory.IsInteractive)
          return;

        projectViewModel.WizardFinished -= OnProjectViewModelWizardFinished;
        return;
      }

      var project = projectViewModel.Model;

      // The handler is removed before processing, so it runs only once for this command.
      projectViewModel.WizardFinished -= OnProjectViewModelWizardFinished;

      var buildingGeometryNode = buildingWizard.Node as IGeometryNode<Vector3>;
      if (buildingGeometryNode == null)
        return;

      /// <de>
      /// Pridaj <see cref="CustomEvaluatedPointsGroup"/> s bodmi podla metódy ochranného kužeľa
      /// na základe charakteristického bodu podľa definície v publikáciách.
      /// </de>
      /// <en>
      /// Add <see cref="CustomEvaluatedPointsGroup"/> with <see cref="EvaluatedPoint"/>s
      /// based on method of protective cone.
      /// </en>
      var group = CreateEvaluatePointsGroupOnBuildingGeometry(buildingGeometryNode, project);
      // A non-empty group is created here without passing through the usual node-created event for
      // each point. So every child is announced by hand, and the group is updated once at the end.
      if (group != null)
      {
        // Forced notify of plugin handler event
        foreach (var child in group.Children)
          projectViewModel.OnNodeCreated(child);

        (group.ObservedValue as ObservedValue).UpdateGroup(group);
      }
    }
    #endregion

    #endregion

    #region private
    private void InitMenuGroups()
    {
      MenuGroup.RegisterMenuGroup(61, "Easats", Resources.Easats);
    }
    private static void OnProtectionLevelPropertyPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      var area = sender as SceneNode<Vector3>;
      if (area is null)
        return;

      var protectionLevel = area.Value(Helper.ProtectionLevelProperty);

      switch (protectionLevel)
      {

        case ProtectionLevels.I: area.SetValue(Helper.RollingSphereRadiusProperty, 20); break;
        case ProtectionLevels.II: area.SetValue(Helper.RollingSphereRadiusProperty, 30); break;
        case ProtectionLevels.III: area.SetValue(Helper.RollingSphereRadiusProperty, 45); break;
        case ProtectionLevels.IV: area.SetValue(Helper.RollingSphereRadiusProperty, 60); break;
      }

      // Any change of level or radius can alter which points are protected across the whole scene.
      // So every group under the root is recalculated, not only the points of this area.
      Helper.UpdateAllGroups(area.Root() as ISceneNode<Vector3>);
    }
    private static CustomEvaluatedPointsGroup CreateEvaluatePointsGroupOnBuildingGeometry(IGeometryNode<Vector3> buildingGeometryNode, Project.Project project)
    {
      var layer = project.GetLayer(Project.Project.EvaluatedPointsLayerId);
      var group = new CustomEvaluatedPointsGroup(project.CreateUsingFactory<EvaluatedPoints.ObservedValues.IEvaluatedPointValue>(), layer);

      var geometry = buildingGeometryNode.Geometry;
      if (geometry is ExtrudedGeometryVector)
      {
        var building = geometry as ExtrudedGeometryVector;
        var bottom = building.Bottom;

        if (bottom is Rectangle)
        {
          var rectangle = bottom as Rectangle;

          var corners = rectangle.Corners;
          foreach (var corner in corners)
          {
            var evaluatedPoint = new EvaluatedPoint(layer);

            // Order matters: translate to the corner, then apply the shape's own transformation,
            // then lift by the extrusion. Applying the transformation last would also rotate or
            // scale the extrusion offset.
            if (rectangle.HasTransformation)
            {
              evaluatedPoint.Transform(MatrixD3.Translation(corner));
              evaluatedPoint.Transform(rectangle.Transformation);
              evaluatedPoint.Transform(MatrixD3.Translation(building.ExtrusionVector));
            }
            else
            {
              evaluatedPoint.Transform(MatrixD3.Translation(corner));
              evaluatedPoint.Transform(MatrixD3.Translation(building.ExtrusionVector));
            }

            evaluatedPoint.Name = Project.Helper.GetDefaultName(group, "EvaluatedPoint", BuildingDesign.Properties.Resources.Point, true);
            group.Children.Add(evaluatedPoint);
          }
        }
        else if (bottom is Polygon)
        {
          var polygon = bottom as Polygon;

          var corners = polygon.Points;
          foreach (var point in corners)
          {
            // Polygon points get only the extrusion added, with no shape transformation. For
            // example, a point at (2, 3, 0) with extrusion (0, 0, 10) gives a point at (2, 3, 10).
            var position = point + building.ExtrusionVector;

            var evaluatedPoint = new EvaluatedPoint(layer);
            evaluatedPoint.Transformation = MatrixD3.Translation(position);
            evaluatedPoint.Name = Project.Helper.GetDefaultName(group, "EvaluatedPoint", BuildingDesign.Properties.Resources.Point, true);
            group.Children.Add(evaluatedPoint);
          }
        }
        else if (bottom is LShape)
        {
          var lShape = bottom as LShape;

          foreach (var point in lShape.Polygon.Points)
          {
            var evaluatedPoint = new EvaluatedPoint(layer);

            if (lShape.HasTransformation)
            {
              evaluatedPoint.Transform(MatrixD3.Translation(point));
              evaluatedPoint.Transform(lShape.Transformation);
              evaluatedPoint.Transform(MatrixD3.Translation(building.ExtrusionVector));
            }
            else
            {
              evaluatedPoint.Transform(MatrixD3.Translation(point));
              evaluatedPoint.Transform(MatrixD3.Translation(building.ExtrusionVector));
            }

            evaluatedPoint.Name = Project.Helper.GetDefaultName(group, "EvaluatedPoint", BuildingDesign.Properties.Resources.Point, true);
            group.Children.Add(evaluatedPoint);
          }
        }
      }
      else if (geometry is Cuboid)
      {
        // Skip(4) drops the first four transformed corners and keeps the rest as roof points. This
        // rests on the order in which Cuboid lists its corners. With eight corners, four points
        // are created.
        foreach (var corner in (geometry as Cuboid).TransformedCorners.Skip(4))
        {
          var evaluatedPoint = new EvaluatedPoint(layer);
          evaluatedPoint.Transformation = MatrixD3.Translation(corner);

          evaluatedPoint.Name = Project.Helper.GetDefaultName(group, "EvaluatedPoint", BuildingDesign.Properties.Resources.Point, true);
          group.Children.Add(evaluatedPoint);
        }
      }

      // The group is attached to the building only when it has points. An unsupported geometry
      // still returns an empty, detached group, and the caller iterates over that group without
      // harm.
      if (group.Children.Count > 0)
        buildingGeometryNode.Children.Add(group);

      return group;
    }
    private static void OnEvaluatedPointPropertyChanged(ProjectViewModel projectViewModel, ISceneNode<Vector3> evaluatedPoint, PropertyChangedEventArgs e)
    {
      // Points outside a group, or groups with another observed value type, are ignored.
      var observedValue = ((evaluatedPoint.Parent as IEvaluatedPointsGroup)?.ObservedValue as ObservedValue);
      observedValue?.UpdatePoint(evaluatedPoint);
    }
    private static void OnEasatPropertyChanged(ProjectViewModel projectViewModel, ISceneNode<Vector3> sceneNode, PropertyChangedEventArgs e)
    {
      var name = e.PropertyName;

      // Only height, placement, rod type and radius reduction change protection, so other property
      // changes skip the full scene update.
      if (name == "Geometry.Height" || name == "GlobalTransformation" || name == "Easat" || name == "ProtectedRadiusReduction")
        Helper.UpdateAllGroups(sceneNode.Root() as SceneNode<Vector3>);
    }
    private static void InitResources()
    {
      ResourceValue<string>.AddResourceSet(Properties.Resources.ResourceManager);
      ResourceValue<string>.AddResourceSet("BuildingDesign_Evtatec", Properties.Resources.ResourceManager);
    }
    #endregion

    #region fields
    private Method _evtatecMethod;
    #endregion
  }
}
