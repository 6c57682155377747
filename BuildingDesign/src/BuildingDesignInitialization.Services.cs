using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Navigation;
using System.Xml.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Actions;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.UserSettings;
using LorsaRa.Common.XML;
using LorsaRa.Data.FTP;
using LorsaRa.Modelling.IO;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.MVVM;
using BuildingDesign.Plugin;
using BuildingDesign.Project;
using BuildingDesign.Report;
using BuildingDesign.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingDesign
{
	/// <summary>
	/// The services of the application and the start-up steps of <see cref="OnInit"/> and
	/// <see cref="OnInitUI"/>: resources, static properties, settings, menu groups, icons,
	/// templates, navigation, recent files, backups and the login kept from the last run.
	/// </summary>
	public partial class BuildingDesignInitialization
	{
		private const string UserLoginSettingsId = nameof(WelcomePage);

		private const string ApplicationSettingsFileName = "ApplicationSettings.xml";

		private const string RecentFilesFileName = "RecentFiles.xml";

		#region Services

		/// <summary>
		/// The services of the application, resolved by the start-up, the welcome page, the projects
		/// and the plugins.
		/// </summary>
		private void AddServices(ServiceCollection services)
		{
			services.AddSingleton<PluginHost>();
			services.AddSingleton<IHashService>(_ => new HashService(DeploymentManager.Instance.ApplicationName));
			services.AddSingleton<IUserService, UserService>();
			services.AddSingleton<IApplicationUpdateService, ApplicationUpdateService>();
			services.AddSingleton<IPluginRegistrationService, PluginRegistrationService>();
			services.AddSingleton<IPluginConfigurationService, PluginConfigurationService>();
			services.AddSingleton<IProjectBackupService, ProjectBackupService>();
			services.AddSingleton<IClipboardService, ClipboardService>();
			// Each project watches the files of its own drawings.
			services.AddTransient<ICADDrawingService, CADDrawingService>();
			services.AddSingleton<IPDFDrawingService, PDFDrawingService>();
			services.AddSingleton<IModelImportService, ModelImportService>();
			services.AddSingleton<IModelExportService, ModelExportService>();
			services.AddSingleton<IEvaluatedPointsGroupsExportService, EvaluatedPointsGroupsExportService>();
			services.AddSingleton<IRoomLookupService, RoomLookupService>();
			services.AddSingleton<Tutorials.ISoundsDownloadService, Tutorials.SoundsDownloadService>();
			services.AddSingleton<LorsaRa.Common.IO.IAccessToFilesService, LorsaRa.Common.IO.AccessToFilesService>();
			services.AddSingleton<LorsaRa.Common.Factories.IPropertyValueSuggestionsServiceFactory, LorsaRa.Common.Factories.PropertyValueSuggestionsServiceFactory>();
			// The files of the installations server; its address is a setting.
			services.AddSingleton<IFTPBasedFileTransferService>(_ => new FTPBasedFileTransferService(
				new FTPSettings(DeploymentManager.InstallationsFtpPath, null, null, false, DeploymentManager.Instance.Proxy)));
			// A project view model for each open project.
			services.AddTransient<ProjectViewModel>();
		}

		#endregion

		#region OnInit

		/// <summary>
		/// Registers the texts of this assembly and of the luminaires library with the resource
		/// values.
		/// </summary>
		private static void InitResources()
		{
			ResourceValue<string>.AddResourceSet(global::BuildingDesign.Properties.Resources.ResourceManager);
			ResourceValue<string>.AddResourceSet(LorsaRa.Products.Electrical.Properties.Resources.ResourceManager);
		}

		/// <summary>
		/// Registers the dynamic properties of the helpers before any setting or document is read.
		/// </summary>
		private static void CallStaticConstructors()
		{
			foreach (Type type in new[]
			{
				typeof(Helper), typeof(Project.Helper), typeof(Computations.Helper), typeof(Room.Helper), typeof(Opening.Helper),
				typeof(EvaluatedPointsGroups.Helper), typeof(Report.Helper), typeof(CAD.Helper), typeof(User), typeof(Project.Project)
			})
			{
				RuntimeHelpers.RunClassConstructor(type.TypeHandle);
			}
		}

		/// <summary>
		/// The supplier of new projects: the user's company of the settings.
		/// </summary>
		private void InitDefaultSupplier()
		{
			_defaultSupplier = User.CreateFromSettings();
		}

		/// <summary>
		/// Names, descriptions and placement come first in the property tables.
		/// </summary>
		private static void InitPropertiesComparer()
		{
			var map = PropertiesNameComparer.Instance.PropertyMap;
			map[SceneItem.NameProperty.Name] = -100;
			map[SceneItem.DescriptionProperty.Name] = -99;
			map[SceneNode.TransformationProperty.Name] = -98;
		}

		/// <summary>
		/// The groups of the project's menu, in their order.
		/// </summary>
		private static void InitMenuGroups()
		{
			MenuGroup.RegisterMenuGroup(0, MenuGroup.FileGroupId, LorsaRa.UI.WPF.Properties.Resources.File);
			MenuGroup.RegisterMenuGroup(10, MenuGroup.EditGroupId, LorsaRa.Common.Properties.Resources.Edit);
			MenuGroup.RegisterMenuGroup(20, MenuGroup.CameraGroupId, ResourceValue<string>.GetValue("Camera"));
			MenuGroup.RegisterMenuGroup(30, MenuGroup.ManipulationGroupId, global::BuildingDesign.Properties.Resources.Manipulation);
			MenuGroup.RegisterMenuGroup(40, MenuGroup.BuildingGroupId, global::BuildingDesign.Properties.Resources.Building);
			MenuGroup.RegisterMenuGroup(50, MenuGroup.OpeningGroupId, global::BuildingDesign.Properties.Resources.Opening);
			MenuGroup.RegisterMenuGroup(60, MenuGroup.GeneralObjectsGroupId, global::BuildingDesign.Properties.Resources.GeneralObjects);
			MenuGroup.RegisterMenuGroup(70, MenuGroup.WorkPlanesGroupId, global::BuildingDesign.Properties.Resources.WorkPlanes);
		}

		/// <summary>
		/// The settings of the application the user edits, by group.
		/// </summary>
		private static void InitApplicationSettings()
		{
			Helper.AddApplicationSettings(ApplicationSettings.Instance);
			ApplicationSettings.Instance.AddProperties("CAD", CAD.Helper.CadExportRatioProperty);
		}

		#endregion

		#region OnInitUI

		/// <summary>
		/// The icons of the application's resources, found by their keys.
		/// </summary>
		private static void InitIcons()
		{
			IconProvider.Instance.InitResourceIcons(Application.Current.Resources, -1);
		}

		/// <summary>
		/// The templates of the reports, the conditions and the intervals, and the editors the code
		/// asks for.
		/// </summary>
		private void InitTemplates()
		{
			// A vector is edited through its view model, whose components a binding can set.
			Vector3EditorTemplate = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<LorsaRa.Math.LinearAlgebra.Vector3, Vector3ViewModel>(LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "Vector3EditorTemplate"), ValueControl.CreateAssigningEditorBinding());
			Vector3XZEditorTemplate = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<LorsaRa.Math.LinearAlgebra.Vector3, Vector3ViewModel>(LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "Vector3XZEditorTemplate"), ValueControl.CreateAssigningEditorBinding());
			NumberOfDecimalPlacesTemplate = LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "NumberOfDecimalPlacesTemplate");
			InitReportTemplates();
			InitConditionTemplates();
			AddIntervalTemplates();
		}

		/// <summary>
		/// The transformation of scene nodes is edited in the CAD axes, the position of a node and the
		/// drawing offset are picked in the CAD program; the project's active plugins are added from a
		/// group of plugins; the CAD files the project was drawn from are listed, each to be removed.
		/// </summary>
		private static void InitPropertyTemplates()
		{
			if (Application.Current.TryFindResource(new ComponentResourceKey(typeof(BuildingDesignInitialization), "TransformationEditorTemplate")) != null)
				LorsaRa.Common.WPF.Metadata.AssigningEditorTemplate[SceneNode.TransformationProperty.Metadata] = Helper.CreateTransformationTemplate("TransformationEditorTemplate");
			LorsaRa.Common.WPF.Metadata.EditorTemplate[Helper.CADPositionProperty.Metadata] = LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "CADPositionEditorTemplate");
			LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[Helper.CADPositionProperty.Metadata] = true;
			LorsaRa.Common.WPF.Metadata.EditorTemplate[Helper.CADDrawingOffsetProperty.Property.Metadata] = LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "CADDrawingOffsetEditorTemplate");
			LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[Helper.CADDrawingOffsetProperty.Property.Metadata] = true;
			// The points of a CAD object, an opening and a CAD building geometry are picked in the CAD
			// program: an outline, a rectangle's two corners or an opening's two points.
			foreach (var (property, template) in new[] { (CAD.CADObjectWizardData.PointsIProperty, "CADPolygonEditorTemplate"), (CAD.CADObjectWizardData.CornersIProperty, "CADTwoCornersEditorTemplate"),
				(Opening.CADWizard.CADWizardData.WallOpeningPointsIProperty, "CADTwoPointsEditorTemplate"), (Opening.CADWizard.CADWizardData.CeilingOpeningPointsIProperty, "CADTwoPointsEditorTemplate"),
				(Building.Factories.CADPolygonBuildingGeometryNodeFactory.PointsProperty, "CADPolygonEditorTemplate"), (Building.Factories.CADCuboidBuildingGeometryNodeFactory.CornersProperty, "CADTwoCornersEditorTemplate") })
			{
				LorsaRa.Common.WPF.Metadata.EditorTemplate[property.Metadata] = LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), template);
				LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[property.Metadata] = true;
			}
			LorsaRa.Common.WPF.Metadata.AssigningEditorTemplate[Project.Helper.ActivePluginsProperty.Metadata] =
				LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<PluginList, PluginsSelectorViewModel>(null, ValueControl.CreateAssigningEditorBinding());
			LorsaRa.Common.WPF.Metadata.ViewerTemplate[Project.Project.UsedCADFilesProperty.Metadata] =
				LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<IList<NamedUri>>(null, ValueControl.CreateAssigningEditorBinding(), (host, files) => new UsedCADFilesViewModel(files));
			// The materials are edited in their view models: an illumination material learns the item and
			// property it is edited for (a node, the nodes selected together, the room wizard), the
			// others (also how evaluated points show their values) edit their value alone.
			ResourceDictionary resources = Application.Current.Resources;
			resources.Add(LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<LorsaRa.Lighting.Materials.IlluminationMaterial>(null, (host, material) =>
			{
				var propertyControl = host.FindParent<LorsaRa.UI.WPF.PropertyDefinitions.PropertyControl>();
				var viewModel = new IlluminationMaterialViewModel { Model = material, PropertyControlItem = propertyControl?.Item };
				viewModel.Setup(propertyControl?.Item, propertyControl?.Property);
				return viewModel;
			}), ValueControl.AssigningEditorContext, typeof(LorsaRa.Lighting.Materials.IlluminationMaterial));
			resources.Add(LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<LorsaRa.Modelling.Scene.Materials.SurfaceMaterial<LorsaRa.Math.LinearAlgebra.Vector3>, SurfaceMaterialViewModel>(null, ValueControl.CreateAssigningEditorBinding()),
				ValueControl.AssigningEditorContext, typeof(LorsaRa.Modelling.Scene.Materials.SurfaceMaterial<LorsaRa.Math.LinearAlgebra.Vector3>));
			resources.Add(LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<LorsaRa.Modelling.Scene.Materials.TextMaterial<LorsaRa.Math.LinearAlgebra.Vector3>, TextMaterialViewModel>(null, ValueControl.CreateAssigningEditorBinding()),
				ValueControl.AssigningEditorContext, typeof(LorsaRa.Modelling.Scene.Materials.TextMaterial<LorsaRa.Math.LinearAlgebra.Vector3>));
			resources.Add(LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<EvaluatedPoints.EvaluatedPointValueMaterial, EvaluatedPointValueMaterialEditorViewModel>(null, ValueControl.CreateAssigningEditorBinding()),
				ValueControl.AssigningEditorContext, typeof(EvaluatedPoints.EvaluatedPointValueMaterial));
			// The observed value of an evaluated points group is chosen among the values compatible with
			// the group (the one of the properties or of the wizard page), its settings edited apart; the
			// normal of an illuminance is edited by its direction. A grid of points on a surface rotates
			// only, and its points are padded inside the surface.
			LorsaRa.Common.WPF.Metadata.AssigningEditorTemplate[EvaluatedPointsGroups.Helper.ObservedValueProperty.Metadata] = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<EvaluatedPoints.ObservedValues.IEvaluatedPointValue>(null,
				(host, value) => EvaluatedPointValueSelector.EnsureEvaluatedPointsGroup(host) is { } group ? new EvaluatedPointValueSelector(group, true) : null);
			LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[EvaluatedPointsGroups.Helper.ObservedValueProperty.Metadata] = true;
			LorsaRa.Common.WPF.Metadata.AssigningEditorTemplate[EvaluatedPoints.ObservedValues.IlluminationNormal.NormalProperty.Metadata] = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<LorsaRa.Math.LinearAlgebra.Vector3>(null,
				(host, normal) => new EvaluatedPoints.ObservedValues.DirectionEditorViewModel { EvaluatedPointsGroupTransformation = (LorsaRa.UI.WPF.MVVM.Helper.FindParentViewModel<ObjectPropertiesViewModel>(host)?.Tag as ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>)?.Transformation, Model = normal });
			LorsaRa.Common.WPF.Metadata.AssigningEditorTemplate.SetValue(SceneNode.TransformationProperty.Metadata,
				LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<LorsaRa.Math.LinearAlgebra.ITransformation<LorsaRa.Math.LinearAlgebra.Vector3, double>, RotationEditorViewModel>(null, ValueControl.CreateAssigningEditorBinding()), typeof(GridNodeOnSurfaceFactory), null);
			LorsaRa.Common.WPF.Metadata.EditorTemplate[EvaluatedPointsGroups.Helper.PointsProperty.Metadata] =
				LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<GridNodeOnSurfaceFactory, PointsConfigurationViewModel>(null, ValueControl.CreateAssigningEditorBinding());
			LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[EvaluatedPointsGroups.Helper.PointsProperty.Metadata] = true;
			// An opening's lining angles and frame are chosen from the project's presets, whose editor
			// the selector opens; a project without presets has no selector.
			LorsaRa.Common.WPF.Metadata.AssigningEditorTemplate[Opening.Helper.LiningAnglesConfigurationProperty.Metadata] = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<Opening.LiningInclination>(null,
				(host, value) => CurrentProjectPresets<Opening.LiningInclination>(Opening.Helper.LiningAnglesConfigurationsProperty) is { } presets ? new Opening.LiningConfigurationSelectorViewModel(presets, value) : null);
			LorsaRa.Common.WPF.Metadata.AssigningEditorTemplate[Opening.Helper.OpeningFrameProperty.Metadata] = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<Opening.OpeningFrame>(null,
				(host, value) => CurrentProjectPresets<Opening.OpeningFrame>(Opening.Helper.OpeningFrameConfigurationsProperty) is { } presets ? new Opening.OpeningFrameSelectorViewModel(presets, value) : null);
			LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[Opening.Helper.LiningAnglesConfigurationProperty.Metadata] = true;
			LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[Opening.Helper.OpeningFrameProperty.Metadata] = true;
		}

		private static IList<T> CurrentProjectPresets<T>(DynamicProperty presetsProperty)
		{
			return (Instance?.ProjectsViewModel.GetCurrentProject() as Project.Project)?.Value<IList<T>>(presetsProperty);
		}

		/// <summary>
		/// The report viewer shown in the main window takes over its closing, and clears the report
		/// when it is left.
		/// </summary>
		private void InitNavigationService()
		{
			LorsaRa.Common.MVVM.NavigationService.Current.Navigating += OnNavigating;
		}

		private void OnNavigating(object sender, ValueEventArgs<IViewModel> e)
		{
			if (!(e.Value is ReportViewViewModel) || !(Application.Current?.MainWindow is NavigationWindow window))
				return;
			NavigatedEventHandler handler = null;
			handler = (s, args) =>
			{
				window.Navigated -= handler;
				if (args.Content is System.Windows.Controls.Page page && page.Content is ViewHost host)
				{
					host.Loaded += OnReportViewerLoaded;
					host.Unloaded += OnReportViewerUnloaded;
					page.Unloaded += ClearReportAndRecreateViewMode;
				}
			};
			window.Navigated += handler;
		}

		/// <summary>
		/// The recent files of the last run; the list is kept again whenever it changes.
		/// </summary>
		private void LoadRecentFiles()
		{
			var recent = ProjectsViewModel.Model.Recent;
			string path = Path.Combine(DeploymentManager.Instance.UserSettingsDirectory, RecentFilesFileName);
			try
			{
				if (File.Exists(path))
				{
					foreach (XElement file in XDocument.Load(path).Root.Elements("File"))
					{
						if (Uri.TryCreate(file.Value, UriKind.Absolute, out Uri uri) && !recent.Contains(uri))
							recent.Add(uri);
					}
				}
			}
			catch (Exception exception)
			{
				ApplicationLog.Instance.AddException(exception);
			}
			recent.CollectionChanged += (s, e) =>
			{
				try
				{
					new XDocument(new XElement("RecentFiles", recent.Select(uri => new XElement("File", uri.OriginalString)))).Save(path);
				}
				catch (Exception exception)
				{
					ApplicationLog.Instance.AddException(exception);
				}
			};
		}

		/// <summary>
		/// Offers to open the projects backed up by a run that did not end; the backups are then
		/// cleared.
		/// </summary>
		private void OpenBackupProjects()
		{
			IProjectBackupService backupService = ServiceProvider.GetService<IProjectBackupService>();
			string[] files = backupService?.GetBackupFiles();
			if (files == null || files.Length == 0)
				return;
			if (LorsaRa.Common.MVVM.Helper.ShowMessageBox(LorsaRa.Common.MVVM.NavigationService.Current, global::BuildingDesign.Properties.Resources.BackupFilesFound, ApplicationInfo.Instance.Name,
				BradazaMessageBoxButton.YesNo, BradazaMessageBoxImage.Question, BradazaMessageBoxResult.None) == BradazaMessageBoxResult.Yes)
			{
				ProjectsViewModel.Model.Open(false, files.Select(f => new Uri(f)));
			}
			backupService.ClearBackupDirectory();
		}

		/// <summary>
		/// A document needs plugins that are not enabled: the user is told which, and may stop the
		/// opening.
		/// </summary>
		private void OnMissingPlugins(object sender, DocumentFactory.MissingPluginsArgs e)
		{
			string message = global::BuildingDesign.Properties.Resources.MissingPluginsMessage + Environment.NewLine + string.Join(", ", e.MissingPluginIds);
			e.Cancel = LorsaRa.Common.MVVM.Helper.ShowMessageBox(LorsaRa.Common.MVVM.NavigationService.Current, message, global::BuildingDesign.Properties.Resources.MissingPlugins,
				BradazaMessageBoxButton.YesNo, BradazaMessageBoxImage.Warning, BradazaMessageBoxResult.None) != BradazaMessageBoxResult.Yes;
		}

		#endregion

		#region Settings

		/// <summary>
		/// Reads the application settings kept by the last run; later changes are kept again.
		/// </summary>
		private void ReadApplicationSettingsString()
		{
			string path = Path.Combine(DeploymentManager.Instance.UserSettingsDirectory, ApplicationSettingsFileName);
			try
			{
				if (File.Exists(path))
				{
					Reader reader = UserSettingsReader ?? new Reader();
					reader.Read(XDocument.Load(path));
					reader.Deserialize();
					foreach (Exception exception in reader.Exceptions)
						ApplicationLog.Instance.AddException(exception);
					ApplicationSettingsParsed = true;
				}
			}
			catch (Exception exception)
			{
				ApplicationLog.Instance.AddException(exception);
			}
			ApplicationSettings.Instance.PropertyChanged += (s, e) => WriteApplicationSettingsString(path);
		}

		private void WriteApplicationSettingsString(string path)
		{
			try
			{
				(UserSettingsWriter ?? new Writer()).Serialize(ApplicationSettings.Instance).Save(path);
			}
			catch (Exception exception)
			{
				ApplicationLog.Instance.AddException(exception);
			}
		}

		/// <summary>
		/// The user signed in at the last run, and the user's company from the settings.
		/// </summary>
		private void ReadUserLoginData()
		{
			IUserService userService = ServiceProvider.GetService<IUserService>();
			if (userService == null)
				return;
			if (LorsaRa.Common.UserSettings.Helper.Settings.TryGetValue(UserLoginSettingsId, out IEnumerable<IUserSettings> settings))
				userService.UserName = settings.GetSettingsValue<string>(nameof(IUserService.UserName), null);
			User.FillFromSettings(userService.User);
		}

		#endregion

		#region Action stack

		/// <summary>
		/// Keeps the changes made until the result is disposed out of the history of the project
		/// being edited.
		/// </summary>
		public static IDisposable SuppressCurrentActionStack()
		{
			return ActionStack.SuppressCurrent();
		}

		/// <summary>
		/// Gathers the changes made until the result is disposed into one undo step named
		/// <paramref name="name"/> of the project being edited; nothing is gathered when no project is open.
		/// </summary>
		public static IDisposable BeginTransactionOnCurrentActionStack(string name)
		{
			// With no project open, SuppressCurrent gives a disposable that does nothing.
			return (IDisposable)ActionStack.Current?.BeginTransaction(name) ?? ActionStack.SuppressCurrent();
		}

		#endregion

		#region Properties

		/// <summary>
		/// The grid of evaluated points of type <typeparamref name="T"/> lays out its points itself:
		/// the counts, steps and item rotation of the grid are not edited.
		/// </summary>
		private static void DisableGridNodeFactoryProperties<T>()
		{
			DisableProperty<T>(GridNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3>.WidthCountProperty.Metadata);
			DisableProperty<T>(GridNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3>.DepthCountProperty.Metadata);
			DisableProperty<T>(GridNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3>.WidthStepProperty.Metadata);
			DisableProperty<T>(GridNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3>.DepthStepProperty.Metadata);
		}

		#endregion
	}
}
