/*
 * Sets up the building design application in stages. The static constructor builds shared
 * rotations, converters and a style. OnInit registers factories, CAD interops and global rendering
 * and meshing limits, and creates ProjectsViewModel and WelcomePage. OnInit must run before
 * OnInitUI, because OnInitUI relies on both objects. OnInitUI merges themes, loads plugins, calls
 * InitAfterPluginsLoaded to read user and application settings, closes the splash window and runs
 * the network update check. The writer and reader hooks register serializers and activators so
 * stored user settings can round-trip through XML.
 */
using LorsaRa.Common;
using LorsaRa.Common.Bugs;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Documents;
using LorsaRa.Common.Factories;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.Reports;
using LorsaRa.Common.UserSettings;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Common.XML;
using LorsaRa.Data;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.IO.WWCAD;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using LorsaRa.Modelling.WPF.Scene;
using LorsaRa.Products;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.XML;
using BuildingDesign.CAD;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Plugin;
using BuildingDesign.Project;
using BuildingDesign.Project.ViewMode;
using BuildingDesign.Roof;
using BuildingDesign.Services;
using Microsoft.Extensions.DependencyInjection;
using SharpDX.Direct3D9;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BuildingDesign
{
    public partial class BuildingDesignInitialization : AppInitialization<BuildingDesignInitialization>, INotifyPropertyChanged
    {
        /// <summary>
        /// A quarter turn backwards about the first axis, used by CadPositionConverter to map
        /// application positions into CAD coordinates. FromCadRotation turns the same angle the
        /// other way, so applying one after the other returns the original point.
        /// </summary>
        public static readonly MatrixD3 ToCadRotation;

        public static readonly MatrixD3 FromCadRotation;

        /// <summary>
        /// Two-way converter for Vector3 values: one delegate applies ToCadRotation and the other
        /// applies FromCadRotation. Any value that is not a Vector3 fails the cast.
        /// </summary>
        public static readonly DelegateConverter CadPositionConverter;

        /// <summary>
        /// One-way converter from a list of reflectances to text. Each value uses the format 0.##,
        /// so 0.456 becomes 0.46 and 0.5 stays 0.5, and "; " is passed as the separator between
        /// values.
        /// </summary>
        public static readonly DelegateConverter ReflectanceArrayConverter;

        /// <summary>
        /// One-way converter that copies the R, G, B and A channels of a SolidColorBrush into a
        /// ColorSRGB. Any other brush, or null, gives null.
        /// </summary>
        public static readonly DelegateConverter BrushConverter;

        /// <summary>
        /// Style with no target type whose single setter collapses the element. It is built once in
        /// the static constructor.
        /// </summary>
        public static Style CollapsedClearButtonStyle;

        /// <summary>
        /// SharpDXLogData returns this list itself rather than a copy, so entries added through the
        /// property land here.
        /// </summary>
        private IList<string> _sharpDXLogData = new List<string>();

        private DataTemplate? _reportSettingsTemplate;

        /// <summary>
        /// Exposed by reference through SupportedMultiSampleTypes in the same way as the log list.
        /// </summary>
        private IList<MultisampleMode> _supportedMultisampleModes = new List<MultisampleMode>();

        /// <summary>
        /// Replaced by the instance passed to the constructor, and later handed to
        /// PluginHost.LoadPlugins in OnInitUI.
        /// </summary>
        private PluginRepository _pluginRepository = new PluginRepository();

        private Company? _defaultSupplier;

        private IInputElement? _focusedElement;

        /// <summary>
        /// Filled lazily by the PluginHost property from the service provider.
        /// </summary>
        private PluginHost? _pluginHost;

        public DataTemplate? Vector3EditorTemplate { get; private set; }

        public DataTemplate? Vector3XZEditorTemplate { get; private set; }

        public DataTemplate? NumberOfDecimalPlacesTemplate { get; private set; }

        public WelcomePage WelcomePage { get; private set; }

        public ProjectsViewModel ProjectsViewModel { get; private set; }

        public PluginHost? PluginHost
        {
            get
            {
                // The ??= caches the first non-null service. If the provider returns null, the
                // lookup is repeated on the next access.
                return this._pluginHost ??= this.ServiceProvider.GetService<PluginHost>();
            }
        }

        public IList<string> SharpDXLogData
        {
            get
            {
                return this._sharpDXLogData;
            }
        }

        public IList<MultisampleMode> SupportedMultiSampleTypes
        {
            get
            {
                return this._supportedMultisampleModes;
            }
        }

        public bool ApplicationSettingsParsed { get; private set; }

        /// <summary>
        /// Runs once, before the first use of any static member, so the rotations exist before any
        /// converter delegate can read them.
        /// </summary>
        static BuildingDesignInitialization()
        {
            ToCadRotation = MatrixD3.Rotation(Vector3.E1, -double.Pi / 2.0);
            FromCadRotation = MatrixD3.Rotation(Vector3.E1, double.Pi / 2.0);
            CadPositionConverter = new DelegateConverter((object value) => ToCadRotation.TransformPoint((Vector3)value), (object value) => FromCadRotation.TransformPoint((Vector3)value));
            ReflectanceArrayConverter = new DelegateConverter((object value) => ((IList<double>)value).ToText((double reflectance) => reflectance.ToString("0.##"), "; "));
            BrushConverter = new DelegateConverter((object brush) => brush is SolidColorBrush solid ? new LorsaRa.Common.Colors.ColorSRGB(solid.Color.R, solid.Color.G, solid.Color.B, solid.Color.A) : null);
            CollapsedClearButtonStyle = new Style();
            CollapsedClearButtonStyle.Setters.Add(new Setter
            {
                Property = UIElement.VisibilityProperty,
                Value = Visibility.Collapsed
            });
        }

        /// <summary>
        /// Keeps the injected plugin repository, schedules background work on the default
        /// thread-pool scheduler, and subscribes OnBeforeServiceProviderBuild to the base class
        /// event.
        /// </summary>
        public BuildingDesignInitialization(IssueReporter issueReporter, PluginRepository pluginRepository)
            : base(issueReporter)
        {
            _pluginRepository = pluginRepository;
            BackgroundTaskScheduler = TaskScheduler.Default;
            BeforeServiceProviderBuild += OnBeforeServiceProviderBuild;
        }

        /// <summary>
        /// Steps up to CheckPluginFolderAccess run synchronously on the UI thread, so the splash
        /// window stays open until plugins, settings and the render window factory are ready. The
        /// proxy and update check, the plugin registration check, command-line processing and
        /// welcome messages then continue across awaits. Because the method is async void, the base
        /// class cannot await its completion.
        /// </summary>
        public override async void OnInitUI()
        {
            base.OnInitUI();
            // Clearing first makes Escape the only gesture of the close command.
            CommandHelper.CloseCommand.InputGestures.Clear();
            CommandHelper.CloseCommand.InputGestures.Add(new KeyGesture(Key.Escape));
            // Shortcuts are resolved from application settings each time one is requested. The
            // first item whose CommandName matches wins; a missing setting or no match gives null.
            LorsaRa.UI.WPF.MVVM.CommandInputBindings.Instance.GetCommandShortCut = (string commandName) => ApplicationSettings.Instance.GetValue<List<KeyboardShortCutItem>>(Helper.KeyboardShortCutsProperty)?.FirstOrDefault((KeyboardShortCutItem s) => s.CommandName == commandName)?.ShortCut;
            // The library theme is merged before the application theme. WPF searches merged
            // dictionaries from the last one added, so application resources with the same key
            // take precedence.
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/LorsaRa.UI.WPF;component/Themes/Generic.xaml")
            });
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/BuildingDesign;component/Themes/Generic.xaml")
            });
            LorsaRa.UI.WPF.Helper.RegisterCloseHandlers(setupShutdownMode: true, Application.Current, ProjectsViewModel);
            InitIcons();
            // Only the first DocumentFactory in the model's factories, if there is one, reports
            // missing plugins to OnMissingPlugins.
            DocumentFactory? documentFactory = ProjectsViewModel.Model.Factories.OfType<DocumentFactory>().FirstOrDefault();
            if (documentFactory != null)
            {
                documentFactory.MissingPluginsEvent += OnMissingPlugins;
            }
            InitQualities(this);
            InitTemplates();
            InitPropertyTemplates();
            InitNavigationService();
            LoadRecentFiles();
            // Plugins load before InitAfterPluginsLoaded, because that method asks every enabled
            // plugin to add its tutorials.
            PluginHost.LoadPlugins(_pluginRepository);
            InitAfterPluginsLoaded();
            InitRenderWindowFactory();
            SplashWindow.CloseSplash();
            CheckPluginFolderAccess();
            // A failed proxy resolution gives Invalid whatever the settings say. A resolved proxy
            // with update checks switched off gives CheckDisabled. Otherwise the check below
            // decides the state.
            bool proxyResolved = await DeploymentManager.Instance.ResolveProxy();
            if (proxyResolved && ApplicationSettings.Instance.GetValue<bool>(Helper.CheckForUpdatesProperty))
            {
                IApplicationUpdateService service = base.ServiceProvider.GetService<IApplicationUpdateService>();
                // Updating is published while the check runs. The local copy then becomes Invalid
                // on an exception, UpdatesAvailable when an update object exists, or Valid when
                // none came back and nothing failed. The result is published once at the end; for
                // example, a service that returns null without throwing ends in Valid.
                ServerDataState serverDataState = ServerDataState.Updating;
                DeploymentManager.Instance.ServerDataState = serverDataState;
                try
                {
                    WelcomePage.ApplicationUpdate = await service.CheckForUpdates(DeploymentManager.Instance.BuildingDesignVersion);
                }
                catch (Exception ex)
                {
                    ApplicationLog.Instance.AddException(ex);
                    serverDataState = ServerDataState.Invalid;
                }
                if (WelcomePage.ApplicationUpdate != null)
                {
                    serverDataState = ServerDataState.UpdatesAvailable;
                    // The prompt appears only when the update asks for it and no debugger is
                    // attached. Only a Yes answer runs the Update command on the welcome page.
                    if (WelcomePage.ApplicationUpdate.AskUserToUpdate && !System.Diagnostics.Debugger.IsAttached && LorsaRa.Common.MVVM.Helper.ShowMessageBox(LorsaRa.Common.MVVM.NavigationService.Current, global::BuildingDesign.Properties.Resources.ShouldUpdate, ApplicationInfo.Instance.Name, LorsaRa.Common.MVVM.BradazaMessageBoxButton.YesNo, LorsaRa.Common.MVVM.BradazaMessageBoxImage.Question, LorsaRa.Common.MVVM.BradazaMessageBoxResult.None) == LorsaRa.Common.MVVM.BradazaMessageBoxResult.Yes)
                    {
                        AppInitialization<BuildingDesignInitialization>.Instance.WelcomePage.ExecuteCommand("Update", null);
                    }
                }
                else if (serverDataState != ServerDataState.Invalid)
                {
                    serverDataState = ServerDataState.Valid;
                }
                DeploymentManager.Instance.ServerDataState = serverDataState;
            }
            else if (proxyResolved)
            {
                ApplicationLog.Instance.AddEntry("Checking for updates is disabled.");
                DeploymentManager.Instance.ServerDataState = ServerDataState.CheckDisabled;
            }
            else
            {
                ApplicationLog.Instance.AddEntry("Proxy resolving failed.");
                DeploymentManager.Instance.ServerDataState = ServerDataState.Invalid;
            }
            await PluginHost.CheckPluginRegistrations();
            // Command-line processing starts only after the awaited plugin registration check has
            // finished.
            ProjectsViewModel.ProcessCommandLine();
            WelcomePage? welcomePage = WelcomePage;
            if (welcomePage != null)
            {
                // The messages source is assigned before the update call so UpdateMessagesAsync
                // has something to read from.
                welcomePage.MessagesSource = global::BuildingDesign.WelcomePage.CreateMessagesSource();
                await welcomePage.UpdateMessagesAsync();
            }
            // Backup projects open last, after the command line and the welcome messages have been
            // handled.
            OpenBackupProjects();
        }

        /// <summary>
        /// Settings are read in a fixed order. The serialized user settings string comes first,
        /// then application settings, from which qualities and number formats are set. Keyboard
        /// shortcut defaults are created only when the current default is null or empty, so an
        /// existing default is kept.
        /// </summary>
        public void InitAfterPluginsLoaded()
        {
            base.ParseUserSettings(global::LorsaRa.UI.WPF.Properties.Settings.Default.SerializedUserSettings);
            ReadApplicationSettingsString();
            InitQualitiesFromApplicationSettings();
            InitNumberFormatFromApplicationSettings();
            if (LorsaRa.Common.Collections.Helper.IsNullOrEmpty<KeyboardShortCutItem>(Helper.KeyboardShortCutsProperty.DefaultValue as List<KeyboardShortCutItem>))
            {
                Helper.KeyboardShortCutsProperty.SetDefaultValue(Helper.CreateDefaultKeyboardShortCuts());
            }
            ReadUserLoginData();
            // Subscribing before NotifyPropertyChanged lets OnApplicationSettingsChanged react to
            // the values just read.
            ApplicationSettings.Instance.PropertyChanged += OnApplicationSettingsChanged;
            ApplicationSettings.Instance.NotifyPropertyChanged();
            // The loaded plugins put their tutorials on the welcome page, which sorts them with the user settings.
            foreach (PluginBase plugin in PluginHost.EnabledPlugins.OfType<PluginBase>())
                plugin.AddTutorials(WelcomePage.Tutorials);
            LorsaRa.Common.UserSettings.Helper.LoadUserSettings(WelcomePage);
            // Refreshed after ReadUserLoginData, so the button text reflects the login data just
            // loaded.
            WelcomePage.UpdateLoginButtonText();
        }

        /// <summary>
        /// Creates the models and global configuration that OnInitUI depends on; base.OnInit
        /// completes first.
        /// </summary>
        protected override async Task OnInit()
        {
            await base.OnInit();
            LorsaRa.UI.WPF.Helper.InitAppInfo();
            InitResources();
            // Registers a named factory, so WebClient instances are produced by
            // DeploymentManager.CreateWebClient.
            LorsaRa.Common.Factories.Helper.Register(new DelegateFactory<WebClient>("WebClientFactory", () => DeploymentManager.Instance.CreateWebClient()));
            GeometryViewer<Vector3>.MeshCachePredicate = MeshCachePredicate;
            GeometryViewer<Vector3>.MeshCachePredicate = MeshCachePredicate;
            InitProperties();
            global::BuildingDesign.Project.Helper.AddDefaultSemanticPaths();
            CurveDashStyles.Init(10.0, 3.0);
            LorsaRa.Math.LinearAlgebra.Geometry.Helper.BaricentricTolerance = 1E-06;
            // ProjectsViewModel is created before WelcomePage because the page takes it and shares
            // its Recent list. The ! asserts that UserSettingsDirectory is already set.
            ProjectsViewModel = new ProjectsViewModel(base.ServiceProvider.GetService<IProjectBackupService>());
            ProjectsViewModel.Model.Factories.Add(new DocumentFactory(new ProjectPrivateMemoService(DeploymentManager.Instance.UserSettingsDirectory!)));
            // At most 15 recent projects are kept.
            ProjectsViewModel.Model.RecentMaxCount = 15;
            // Reading PluginHost here resolves and caches the host from the service provider.
            WelcomePage = new WelcomePage(ProjectsViewModel, PluginHost, base.ServiceProvider.GetService<IUserService>());
            WelcomePage.RecentProjects = ProjectsViewModel.Model.Recent;
            CADProvider.Init();
            Dwg.SetLicence();
            CallStaticConstructors();
            InitDefaultSupplier();
            ViewMode3D.FillAvailableModeItems();
            // The trailing separator matters. When relative shader paths are resolved against a
            // base URI without it, the base's last segment is replaced instead of being kept as a
            // folder.
            StaticBaseAndDefaultUriContainer<SharpDX.Direct3D9.Effect>.StaticBaseUri = new Uri(ApplicationInfo.Instance.Folder + "\\Shaders\\");
            InitPropertiesComparer();
            InitMenuGroups();
            InitApplicationSettings();
            // Leaves one processor free but never drops below one thread: 8 processors give 7
            // threads, and a single processor gives 1.
            Radiosity.MaxThreads = System.Math.Max(1, Environment.ProcessorCount - 1);
            // The same minimum mesh step of 12 is set for both 2D and 3D meshes.
            MeshParameters<LorsaRa.Math.LinearAlgebra.Vector2>.MinMeshStep = 12;
            MeshParameters<Vector3>.MinMeshStep = 12;
            // A single measurement instance is shared by 2D and 3D text nodes.
            TextMeasurement textMeasurement = new TextMeasurement("Calibri");
            TextNode<Vector3>.TextMeasurement = textMeasurement;
            TextNode<LorsaRa.Math.LinearAlgebra.Vector2>.TextMeasurement = textMeasurement;
            // Each interop pairs a display name with an identifier string. The first loop adds
            // five versioned entries; for 15, the name ends in 15 and the identifier ends in
            // .15.0. The second loop adds ten, with identifiers ending in the bare number.
            CADProvider.Instance.AvailableInterops.Add(new CADInterop("BricsCAD", "BricscadApp.AcadApplication"));
            for (int versionNumber = 15; versionNumber < 20; versionNumber++)
            {
                CADProvider.Instance.AvailableInterops.Add(new CADInterop("BricsCAD" + versionNumber, $"BricscadApp.AcadApplication.{versionNumber}.0"));
            }
            for (int versionNumber2 = 16; versionNumber2 < 26; versionNumber2++)
            {
                CADProvider.Instance.AvailableInterops.Add(new CADInterop("AutoCAD" + versionNumber2, $"AutoCAD.Application.{versionNumber2}"));
            }
            CADProvider.Instance.AvailableInterops.Add(new CADInterop("ZWCAD", "ZWCAD.Application"));
            CADProvider.Instance.AvailableInterops.Add(new CADInterop("Gcad", "Gcad.Application"));
            CADProvider.Instance.AvailableInterops.Add(new CADInterop("DraftSight", "DraftSight.Application"));
            // Several entries share one display name and differ only in the spelling or suffix of
            // the identifier, so each variant is registered separately.
            CADProvider.Instance.AvailableInterops.Add(new CADInterop("DraftSight", "DraftSight.Application.1"));
            CADProvider.Instance.AvailableInterops.Add(new CADInterop("DraftSight", "Draftsight.Application"));
            CADProvider.Instance.AvailableInterops.Add(new CADInterop("DraftSight", "Draftsight.Application.1"));
            CADProvider.Instance.AvailableInterops.Add(new CADInterop("MicroStation", "MicroStation.Application"));
            CADProvider.Instance.AvailableInterops.Add(new CADInterop("MicroStation", "MicroStation.Application.1"));
            CADProvider.Instance.AvailableInterops.Add(new CADInterop("MicroStation", "MicroStationDGN.Application"));
            CADProvider.Instance.AvailableInterops.Add(new CADInterop("MicroStation", "MicroStationDGN.Application.1"));
            // Both roof kinds register under the Roof base type with a localized display name and
            // a key. The cylinder roof is created with 2.0 as its constructor argument.
            LorsaRa.Common.Factories.Helper.Register<Roof.Roof>(new DelegateFactory<PolygonRoof>(global::BuildingDesign.Properties.Resources.PolygonRoof, () => new PolygonRoof(), "PolygonRoof"));
            LorsaRa.Common.Factories.Helper.Register<Roof.Roof>(new DelegateFactory<CylinderRoof>(global::BuildingDesign.Properties.Resources.CylinderRoof, () => new CylinderRoof(2.0), "CylinderRoof"));
            // Reports offer exactly these five page sizes, in this order.
            ReportSettingsData.SupportedPageSizes = new PageSizeWithName[5]
            {
                new PageSizeWithName(PageMediaSizeName.ISOA3),
                new PageSizeWithName(PageMediaSizeName.ISOA4),
                new PageSizeWithName(PageMediaSizeName.NorthAmerica11x17),
                new PageSizeWithName(PageMediaSizeName.NorthAmerica8x11),
                new PageSizeWithName(PageMediaSizeName.NorthAmerica5x7)
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Base writer setup runs first, then enum writers and XML serializers are added for each
        /// library and for the application. The ! asserts that the base created UserSettingsWriter.
        /// </summary>
        protected override void InitializeUserSettingsWriter()
        {
            base.InitializeUserSettingsWriter();
            LorsaRa.Common.XML.Helper.AddEnumXmlWriter<VATRegistrationNumber>(UserSettingsWriter!);
            LorsaRa.Common.XML.Helper.AddEnumXmlWriter<CompanyRegistrationNumber>(UserSettingsWriter!);
            LorsaRa.Common.XML.Helper.AddEnumXmlWriter<WebSite>(UserSettingsWriter!);
            LorsaRa.Common.XML.Helper.AddEnumXmlWriter<Email>(UserSettingsWriter!);
            LorsaRa.Common.XML.Helper.AddEnumXmlWriter<PhoneNumber>(UserSettingsWriter!);
            LorsaRa.Common.XML.Helper.AddEnumXmlWriter<Address>(UserSettingsWriter!);
            LorsaRa.Common.XML.Helper.AddEnumXmlWriter<LorsaRa.Common.ProxySettings.ProxyMode>(UserSettingsWriter!);
            LorsaRa.Common.Helper.AddXMLSerializators(UserSettingsWriter!);
            LorsaRa.UI.WPF.Helper.AddXMLSerializators(UserSettingsWriter!);
            LorsaRa.Common.XML.Helper.AddEnumXmlWriter<MultisampleType>(UserSettingsWriter!);
            LorsaRa.Lighting.Helper.AddXMLSerializators(UserSettingsWriter!);
            LorsaRa.Modelling.Helper.AddXMLSerializators(UserSettingsWriter!);
            LorsaRa.Math.Helper.AddXMLSerializators(UserSettingsWriter!);
            global::BuildingDesign.Helper.AddXMLSerializators(UserSettingsWriter!);
            LorsaRa.Common.XML.Helper.AddEnumXmlWriter<ConfigurationType>(UserSettingsWriter!);
        }

        /// <summary>
        /// Instead of registering directly, adds an initializer delegate that receives the reader.
        /// It fills that reader's Activators and XmlParsers, passing the reader's own Version to
        /// each library helper.
        /// </summary>
        protected override void InitializeUserSettingsReader()
        {
            base.InitializeUserSettingsReader();
            UserSettingsReader!.Initializators.Add(delegate(IReader reader)
            {
                LorsaRa.Common.Helper.AddXMLActivators(reader.Version!, reader.Activators, reader.XmlParsers);
                LorsaRa.Data.Helper.AddXMLActivators(reader.Version!, reader.Activators, reader.XmlParsers);
                LorsaRa.UI.WPF.Helper.AddXMLActivators(reader.Version!, reader.Activators, reader.XmlParsers);
                LorsaRa.Lighting.Helper.AddXMLActivators(reader.Version!, reader.Activators, reader.XmlParsers);
                LorsaRa.Modelling.Helper.AddXMLActivators(reader.Version!, reader.Activators, reader.XmlParsers);
                LorsaRa.Math.Helper.AddXMLActivators(reader.Version!, reader.Activators, reader.XmlParsers);
                LorsaRa.Products.Helper.AddXMLActivators(reader.Version!, reader.Activators, reader.XmlParsers);
                global::BuildingDesign.Helper.AddXMLActivators(reader.Version!, reader.Activators, reader.XmlParsers);
                // The indexer assignments below replace any entry that the helper calls above
                // stored under the same key, so the application's activators win.
                reader.Activators.Add(typeof(ValueUserSettings<IMultiCulture<string>>).ToString(), new ValueUserSettings<IMultiCulture<string>>.Activator());
                reader.Activators.Add(typeof(ValueUserSettings<IList<IContact>>).ToString(), new ValueUserSettings<IList<IContact>>.Activator());
                reader.Activators[typeof(ValueUserSettings<Address>).ToString()] = new ValueUserSettings<Address>.Activator();
                reader.Activators[typeof(ValueUserSettings<bool>).ToString()] = new ValueUserSettings<bool>.Activator();
                reader.Activators[typeof(ValueUserSettings<string[]>).ToString()] = new ValueUserSettings<string[]>.Activator();
                reader.Activators[typeof(ValueUserSettings<DateTime>).ToString()] = new ValueUserSettings<DateTime>.Activator();
                reader.Activators[typeof(ValueUserSettings<Uri>).ToString()] = new ValueUserSettings<Uri>.Activator();
                reader.Activators[typeof(ValueUserSettings<string>).ToString()] = new ValueUserSettings<string>.Activator();
                reader.Activators[typeof(ValueUserSettings<int[]>).ToString()] = new ValueUserSettings<int[]>.Activator();
                reader.Activators[typeof(ValueUserSettings<List<object>>).ToString()] = new ValueUserSettings<List<object>>.Activator();
                // One ApplicationSettings activator serves both the literal name and the runtime
                // type name, so either key in a file resolves to the same activator.
                IObjectActivator objectActivator = new ApplicationSettings.Activator();
                reader.Activators["BuildingDesign.ApplicationSettings"] = objectActivator;
                reader.Activators[typeof(ApplicationSettings).ToString()] = objectActivator;
                reader.Activators[typeof(ConfigurationData).ToString()] = new ConfigurationData.Activator();
                LorsaRa.Common.XML.Helper.AddEnumParser<ConfigurationType>(reader.XmlParsers!);
                // The nested Item type is registered under its runtime type name and a literal
                // name. Its generic list is registered under the list's CLR type name and again
                // through AddListActivator.
                objectActivator = new ApplicationSettings.Item.Activator();
                reader.Activators[typeof(ApplicationSettings.Item).ToString()] = objectActivator;
                reader.Activators["BuildingDesign.ApplicationSettings+Item"] = objectActivator;
                reader.Activators["System.Collections.Generic.List`1[BuildingDesign.ApplicationSettings+Item]"] = LorsaRa.Common.XML.Helper.CreateListActivator<ApplicationSettings.Item>();
                LorsaRa.Common.XML.Helper.AddListActivator<ApplicationSettings.Item>(reader.Activators);
                LorsaRa.Common.XML.Helper.AddNotifyChangeListActivator<string>(reader.Activators);
                // FullName and ToString give the same namespace-qualified name for these
                // non-generic types.
                reader.Activators[typeof(LorsaRa.Common.ProxySettings).FullName] = new LorsaRa.Common.ProxySettings.Activator();
                // Stored BitmapImage entries are read back through PngImageSourceActivator.
                reader.Activators[typeof(System.Windows.Media.Imaging.BitmapImage).FullName] = new PngImageSourceActivator();
                LorsaRa.Common.XML.Helper.AddEnumParser<LorsaRa.Common.ProxySettings.ProxyMode>(reader.XmlParsers!);
                LorsaRa.Common.XML.Helper.AddEnumParser<MultisampleType>(reader.XmlParsers!);
                // MultisampleMode gets its own activator, next to the enum parser for
                // MultisampleType registered just above.
                reader.Activators[typeof(MultisampleMode).ToString()] = new MultisampleMode.Activator();
                LorsaRa.Common.XML.Helper.AddArrayActivator<int>(reader.Activators);
                LorsaRa.Common.XML.Helper.AddListActivator<object>(reader.Activators);
            });
        }

    }
}
