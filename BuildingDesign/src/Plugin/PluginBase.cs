using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorsaRa.Common;
using LorsaRa.Common.Colors;
using LorsaRa.Common.Documents;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Bugs;
using BuildingDesign.Computations;
using BuildingDesign.Project;
using BuildingDesign.Tutorials;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingDesign.Plugin
{
	/// <summary>
	/// Base of the plugins: describes the plugin, initializes it once (its properties, settings,
	/// templates, icons, methods and commands) and joins it to each project it is active in
	/// (factories, node and clipboard events).
	/// </summary>
	public abstract class PluginBase : IPlugin, ISerializable
	{
		#region Fields

		/// <summary>
		/// The state the plugin declares for its release: Enabled and Beta plugins are free, the
		/// others are used once registered.
		/// </summary>
		private readonly State _releaseState;

		private readonly Dictionary<string, List<IndexedCommandsNames>> _coreCommands = new Dictionary<string, List<IndexedCommandsNames>>();

		private readonly Dictionary<DocumentType, Func<Stream, IDocument>> _importDocumentTypes = new Dictionary<DocumentType, Func<Stream, IDocument>>();

		private readonly List<INamedUri> _helpItems = new List<INamedUri>();

		private Method[] _methods = new Method[0];

		private IComputationMethod[] _computationMethods = new IComputationMethod[0];

		private bool _initialized;

		private bool _oneTimeLoaded;

		private bool _purchased;

		private DateTime _dateOfLastUse;

		#endregion

		#region Constructors

		protected PluginBase()
			: this(State.Released)
		{
		}

		protected PluginBase(State releaseState)
		{
			_releaseState = releaseState;
		}

		#endregion

		#region Description

		public abstract string Id { get; }

		public abstract string Name { get; }

		public abstract string Description { get; }

		public abstract string ShortDescription { get; }

		public abstract IColor Color { get; }

		public virtual string InfoPath => null;

		public virtual string Group => null;

		public virtual Version Version => GetType().Assembly.GetName().Version ?? new Version(1, 0, 0, 0);

		public virtual IEnumerable<string> Prerequisities => Enumerable.Empty<string>();

		public virtual IEnumerable<string> RequiredRoomAditionalPropertyGroups => Enumerable.Empty<string>();

		public bool IsFree => _releaseState == State.Enabled || _releaseState == State.Beta;

		public bool Equals(IId<string> other) => other != null && other.Id == Id;

		#endregion

		#region Licence

		public string CertificationKey { get; set; }

		/// <summary>
		/// A free plugin keeps the state it declares; any other is registered only with a valid
		/// certification key.
		/// </summary>
		public State State
		{
			get
			{
				if (IsFree)
					return _releaseState;
				if (DeploymentManager.Instance != null && DeploymentManager.Instance.IsCertificationKeyValid(CertificationKey, Id, Version))
					return State.Registered;
				return _purchased ? State.Purchased : State.Installed;
			}
		}

		/// <summary>
		/// A plugin works when it is free or registered.
		/// </summary>
		public virtual bool IsEnabled => IsFree || State == State.Registered;

		public DateTime DateOfLastUse => _dateOfLastUse;

		/// <summary>
		/// No trial is granted without the registration server.
		/// </summary>
		public int RemainingTrialDays => 0;

		public virtual void OnPurchased()
		{
			_purchased = true;
		}

		public void ClearRegistration()
		{
			CertificationKey = null;
		}

		/// <summary>
		/// The server did not recognize the registration: the key is dropped until the next check.
		/// </summary>
		public void RecheckRegistration()
		{
			CertificationKey = null;
		}

		#endregion

		#region Contents

		public Dictionary<string, List<IndexedCommandsNames>> CoreCommands => _coreCommands;

		public virtual Dictionary<DocumentType, Func<Stream, IDocument>> ImportDocumentTypes => _importDocumentTypes;

		/// <summary>
		/// The folder of the plugin's own data, under the plugins' data folder.
		/// </summary>
		public string DataPath => GetDataPath(Id);

		/// <summary>
		/// The folder of the data of the plugin <paramref name="pluginId"/>.
		/// </summary>
		public static string GetDataPath(string pluginId) => Path.Combine(DeploymentManager.Instance.PluginDataDirectory, pluginId);

		public Method[] Methods => _methods;

		public IComputationMethod[] ComputationMethods => _computationMethods;

		public IList<INamedUri> HelpItems => _helpItems;

		public PluginInfo GetBugReportInfo() => new PluginInfo(this);

		#endregion

		#region Loading

		/// <summary>
		/// Runs once, before the plugin is first loaded.
		/// </summary>
		public void Initialize()
		{
			if (_initialized)
				return;
			_initialized = true;
			CallStaticConstructors();
			InitPropertiesComparer();
			InitApplicationSettings();
			InitProperties();
			InitIcons();
			InitTemplates();
			InitNavigationService(NavigationService.Current);
			_methods = InitMethods() ?? new Method[0];
			_computationMethods = InitComputationMethods() ?? new IComputationMethod[0];
			FillCoreCommands();
			InitHelpItems(_helpItems);
		}

		public void OnLoaded(PluginHost host)
		{
			_dateOfLastUse = DateTime.Now;
			if (!_oneTimeLoaded)
			{
				_oneTimeLoaded = true;
				OnOneTimeLoaded();
			}
			ApplicationSettings.Instance.PropertyChanged += OnApplicationSettingsPropertyChanged;
			DoOnLoaded();
		}

		public void OnUnLoaded(PluginHost host)
		{
			ApplicationSettings.Instance.PropertyChanged -= OnApplicationSettingsPropertyChanged;
			DoOnUnLoaded();
		}

		/// <summary>
		/// Lets the plugin be initialized and loaded again, as after a new start.
		/// </summary>
		public virtual void ___Deinitialize()
		{
			_initialized = false;
			_oneTimeLoaded = false;
			_coreCommands.Clear();
			_helpItems.Clear();
		}

		protected virtual void CallStaticConstructors()
		{
		}

		protected virtual void InitPropertiesComparer()
		{
		}

		protected virtual void InitApplicationSettings()
		{
		}

		protected virtual void InitProperties()
		{
		}

		protected virtual void InitIcons()
		{
		}

		protected virtual void InitTemplates()
		{
		}

		protected virtual void InitNavigationService(INavigationService navigationService)
		{
		}

		protected virtual Method[] InitMethods() => new Method[0];

		protected virtual IComputationMethod[] InitComputationMethods() => new IComputationMethod[0];

		protected virtual void FillCoreCommands()
		{
		}

		protected virtual void InitHelpItems(IList<INamedUri> helpItems)
		{
		}

		protected virtual void OnOneTimeLoaded()
		{
		}

		protected virtual void DoOnLoaded()
		{
		}

		protected virtual void DoOnUnLoaded()
		{
		}

		protected virtual void OnApplicationSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
		}

		public virtual void InitServices(ServiceCollection serviceCollection)
		{
		}

		public virtual void OnUpdating(PluginVersion version)
		{
		}

		public virtual void AddTutorials(IList<Tutorial> tutorials)
		{
		}

		#endregion

		#region Projects

		/// <summary>
		/// The plugin became active in the project: its factories are registered and it follows the
		/// nodes created and pasted and the copies to the clipboard.
		/// </summary>
		public virtual void OnActivated(ProjectViewModel projectViewModel)
		{
			RegisterFactories(projectViewModel);
			projectViewModel.NodeCreated += OnProjectNodeCreated;
			projectViewModel.NodePasted += OnProjectNodePasted;
			projectViewModel.ClipboardCopy += OnClipboardCopy;
		}

		public virtual void OnDeactivated(ProjectViewModel projectViewModel, Project.Project project)
		{
			projectViewModel.NodeCreated -= OnProjectNodeCreated;
			projectViewModel.NodePasted -= OnProjectNodePasted;
			projectViewModel.ClipboardCopy -= OnClipboardCopy;
			UnRegisterFactories(project);
		}

		/// <summary>
		/// Registers the host's factories of rooms, areas, building geometries and evaluated points,
		/// which the wizards and the tutorials find in the project; a factory whose Id is already
		/// registered is skipped by <see cref="Project.Project.Register"/>.
		/// </summary>
		protected virtual void RegisterFactories(ProjectViewModel projectViewModel)
		{
			var project = projectViewModel.Model;
			foreach (var factory in new LorsaRa.Common.Factories.IFactory[]
			{
				new Room.Factories.CuboidFactory(), new Room.Factories.LShapedFactory(), new Room.Factories.SlantCornerFactory(),
				new Room.Factories.InteractiveCuboidFactory(), new Room.Factories.InteractivePolygonFactory(),
				new Room.Factories.CADCuboidFactory(), new Room.Factories.CADPolygonFactory(), new Room.Factories.CADPolylineFactory(),
				new Area.Factories.RectangleFactory(), new Area.Factories.InteractiveRectangleFactory(), new Area.Factories.InteractivePolygonFactory(),
				new Area.Factories.CADRectangleFactory(), new Area.Factories.CADPolygonFactory(),
				new Building.Factories.CuboidBuildingGeometryNodeFactory(), new Building.Factories.LShapedBuildingGeometryNodeFactory(),
				new Building.Factories.EllipseBuildingGeometryNodeFactory(), new Building.Factories.InteractiveCuboidBuildingGeometryNodeFactory(),
				new Building.Factories.InteractiveEllipseBuildingGeometryNodeFactory(), new Building.Factories.InteractivePolygonBuildingGeometryFactory(),
				new Building.Factories.CADCuboidBuildingGeometryNodeFactory(), new Building.Factories.CADPolygonBuildingGeometryNodeFactory(),
				new Building.Factories.CADPolylineBuildingGeometryNodeFactory(),
				new EvaluatedPoints.Factories.InteractiveFactory(), new EvaluatedPoints.Factories.CoordinatesFactory(), new EvaluatedPoints.Factories.CADFactory()
			})
			{
				project.Register(factory);
			}
			// The pages of the computation summary and the items its settings page lists, once a
			// project (their factories have no Id that Register would skip them by).
			var owner = projectViewModel.BaseAndHostPropertiesProvider;
			foreach (var factory in new LorsaRa.Common.Factories.IFactory[]
			{
				new LorsaRa.Common.Factories.DelegateFactory<Computations.Summary.ISumarryPageViewModel>("SummaryResultsPage", () => new Computations.Summary.Results.ViewModel()),
				new LorsaRa.Common.Factories.DelegateFactory<Computations.Summary.ISumarryPageViewModel>("SummarySettingsPage", () => new Computations.Summary.Settings.ViewModel()),
				new LorsaRa.Common.Factories.DelegateFactory<Computations.Summary.ISumarryPageViewModel>("SummaryValidationPage", () => new Computations.Summary.Validation.ViewModel()),
				new LorsaRa.Common.Factories.DelegateFactory<Computations.Summary.Settings.ItemsProviderBase>("RoomsItemsProvider", () => new Computations.Summary.Settings.AreaItemsProvider(Properties.Resources.Rooms, "Level", "Room", owner)),
				new LorsaRa.Common.Factories.DelegateFactory<Computations.Summary.Settings.ItemsProviderBase>("EvaluatedPointsGroupItemsProvider", () => new Computations.Summary.Settings.EvaluatedPointsGroupItemsProvider(owner)),
			}.Where(f => project.FactoryProvider.Factories.All(r => r.Name != f.Name)))
			{
				project.Register(factory);
			}
		}

		protected virtual void UnRegisterFactories(Project.Project project)
		{
		}

		protected virtual void OnProjectNodeCreated(object sender, SceneNodeEventArgs e)
		{
		}

		protected virtual void OnProjectNodePasted(object sender, SceneNodePastedEventArgs e)
		{
		}

		protected virtual void OnClipboardCopy(object sender, EventArgs e)
		{
		}

		public virtual Task SetupReportItems(ProjectViewModel project) => Task.CompletedTask;

		public virtual void GetUsedMethods(Project.Project project, IList<Method> methods)
		{
		}

		public virtual bool CanExecuteManipulator(IList<ISceneNode<Vector3>> selectedNodes) => true;

		public virtual void AddContextMenuCommands(HashSet<ContextMenuCommandItemData> contextMenuCommands, Project.Project project)
		{
		}

		public virtual void FillPluginCommands(Dictionary<string, List<ToolBarCommands>> pluginCommands, ProjectViewModel projectViewModel)
		{
		}

		#endregion

		#region Commands

		/// <summary>
		/// Shows the project's commands of the given names in the menu group, each on its own button.
		/// </summary>
		protected void AddCoreCommands(string menuGroupId, params string[] commandsNames)
		{
			int index = NextCoreCommandIndex(menuGroupId);
			AddCoreCommands(menuGroupId, commandsNames.Select(name => new IndexedCommandsNames(index++, name)).ToArray());
		}

		/// <summary>
		/// Shows the project's commands in the menu group, a button for each entry.
		/// </summary>
		protected void AddCoreCommands(string menuGroupId, params IndexedCommandsNames[] commands)
		{
			if (!_coreCommands.TryGetValue(menuGroupId, out List<IndexedCommandsNames> list))
			{
				list = new List<IndexedCommandsNames>();
				_coreCommands.Add(menuGroupId, list);
			}
			foreach (IndexedCommandsNames command in commands)
			{
				if (!list.Contains(command))
					list.Add(command);
			}
		}

		protected void AddCoreCommand(string menuGroupId, int index, string commandName)
		{
			AddCoreCommands(menuGroupId, new IndexedCommandsNames(index, commandName));
		}

		/// <summary>
		/// The index of the button of the menu group that shows the command; int.MaxValue when none does.
		/// </summary>
		protected int GetCoreCommandIndex(string menuGroupId, string commandName)
		{
			if (_coreCommands.TryGetValue(menuGroupId, out List<IndexedCommandsNames> list))
			{
				foreach (IndexedCommandsNames command in list)
				{
					if (command.CommandsNames != null && command.CommandsNames.Contains(commandName))
						return command.Index;
				}
			}
			return int.MaxValue;
		}

		/// <summary>
		/// The buildings with their areas and levels, their rooms (also redrawn from CAD), ceilings and
		/// roofs, the import of a drawing (DXF or PDF) and
		/// the map.
		/// </summary>
		protected void AddBuildingGroupCommands()
		{
			AddCoreCommands(MenuGroup.BuildingGroupId,
				new IndexedCommandsNames(0, "AddBuilding", "AddBuildingGeometry", "AddArea", "AddLevel"),
				new IndexedCommandsNames(10, "AddRoom", "RedrawRoomFromCAD"),
				new IndexedCommandsNames(20, "AddCeiling"),
				new IndexedCommandsNames(30, "AddRoof"),
				new IndexedCommandsNames(40, "DxfImport", "PdfImport"),
				new IndexedCommandsNames(50, "AddMapNode"));
		}

		/// <summary>
		/// The openings in walls and ceilings.
		/// </summary>
		protected void AddOpeningCommands()
		{
			AddCoreCommands(MenuGroup.OpeningGroupId,
				new IndexedCommandsNames(0, "AddRectangleOpening", "AddEllipseOpening", "AddPolygonOpening", "AddCADRectangleOpening"),
				new IndexedCommandsNames(10, "AddRectangleOpeningToWall", "AddRectangleOpeningToCeiling"),
				new IndexedCommandsNames(20, "AddOpeningOverEntireWall"));
		}

		/// <summary>
		/// Adds the plugin's own commands to the menu group, each on its own button after the
		/// buttons already there.
		/// </summary>
		protected static void AddPluginCommands(Dictionary<string, List<ToolBarCommands>> pluginCommands, string menuGroupId, params RelayCommandBase[] commands)
		{
			List<ToolBarCommands> list = PluginCommandsOf(pluginCommands, menuGroupId);
			foreach (RelayCommandBase command in commands)
				list.Add(new ToolBarCommands(command));
		}

		/// <summary>
		/// Adds the plugin's own command to the button of the menu group at the index.
		/// </summary>
		protected static void AddPluginCommand(Dictionary<string, List<ToolBarCommands>> pluginCommands, string menuGroupId, int index, RelayCommandBase command)
		{
			PluginCommandsOf(pluginCommands, menuGroupId).Add(new ToolBarCommands(index, command, null));
		}

		private static List<ToolBarCommands> PluginCommandsOf(Dictionary<string, List<ToolBarCommands>> pluginCommands, string menuGroupId)
		{
			if (!pluginCommands.TryGetValue(menuGroupId, out List<ToolBarCommands> list))
			{
				list = new List<ToolBarCommands>();
				pluginCommands.Add(menuGroupId, list);
			}
			return list;
		}

		private int NextCoreCommandIndex(string menuGroupId)
		{
			return _coreCommands.TryGetValue(menuGroupId, out List<IndexedCommandsNames> list) && list.Count > 0 ? list.Max(c => c.Index) + 1 : 0;
		}

		#endregion

		#region Serialization

		/// <summary>
		/// A project keeps its plugins by their ids.
		/// </summary>
		public void Serialize(ISerializationData data)
		{
			data.Add(Id, nameof(Id));
		}

		/// <summary>
		/// Gives the loaded plugin of the stored id, or null when that plugin is not loaded.
		/// </summary>
		public class Activator : IObjectActivator
		{
			public static readonly Activator Instance = new Activator();

			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				string id = data.GetPropertyValue<string>(nameof(Id), null);
				return AppInitialization<BuildingDesignInitialization>.Instance?.PluginHost?.LoadedPlugins.FirstOrDefault(p => p.Id == id);
			}

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}

		#endregion
	}
}
