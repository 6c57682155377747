using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Actions;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.Factories;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Reports;
using LorsaRa.Common.WPF;
using LorsaRa.Common.XML;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.UI.WPF.Reports;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Reflection;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using BuildingDesign.Computations;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Node;
using BuildingDesign.Node.Factories;
using BuildingDesign.Opening;
using BuildingDesign.Plugin;
using BuildingDesign.Project.Tree;
using BuildingDesign.Project.ViewMode;
using BuildingDesign.Properties;
using BuildingDesign.Report;
using BuildingDesign.Roof;

namespace BuildingDesign.Project
{
	/// <summary>
	/// This component implements the project based on the default project functionality.
	/// </summary>
	public class Project : LorsaRa.Data.Project.Project, IDeserializable
	{
		#region Constants
		/// <summary>
		/// Gets all predefined scene layers of the application.
		/// </summary>
		public static readonly List<SceneNodeLayer> AllLayers = new List<SceneNodeLayer>();
		/// <summary>
		/// Gets the layer of evaluated points.
		/// </summary>
		public static readonly Guid EvaluatedPointsLayerId = new Guid("{BB9FAABB-7FB9-4398-BD28-F8C5FACCD7BC}");
		/// <summary>
		/// Gets the layer of walls.
		/// </summary>
		public static readonly Guid WallsLayerId = new Guid("{26F8742F-CF09-48FF-A84D-BE09E1831EBC}");
		/// <summary>
		/// Gets the layer of general objects.
		/// </summary>
		public static readonly Guid GeneralObjectsLayerId = new Guid("{F3689306-E9E7-4C47-8E9C-6FBA3D9C8279}");
		/// <summary>
		/// Gets the layer of building geometries.
		/// </summary>
		public static readonly Guid BuildingGeometriesLayerId = new Guid("{857ee5c3-321e-435f-9413-0102923c81ac}");
		/// <summary>
		/// Gets the layer of openings.
		/// </summary>
		public static readonly Guid OpeningsLayerId = new Guid("{A439F970-F9B8-4A8B-B66E-13A7FDB515D3}");
		/// <summary>
		/// Gets the layer of solar tubes.
		/// </summary>
		public static readonly Guid SolarTubesLayerId = new Guid("{AFB3607E-9EBE-42FA-81C0-E0025E0E54A2}");
		/// <summary>
		/// Gets the layer of roofs.
		/// </summary>
		public static readonly Guid RoofsLayerId = new Guid("{DB3C545C-85DE-4A4E-A364-D1D69A06B076}");
		/// <summary>
		/// Gets the layer of text.
		/// </summary>
		public static readonly Guid TextLayerId = new Guid("{17A4F87C-96AC-4847-95CC-604E2338420F}");
		#endregion Constants

		#region Static Vaiables
		/// <summary>
		/// Gets the property name definition for the <see cref="BuildingDesign.Project.Project.Address"/> property.
		/// </summary>
		public static readonly IProperty AddressProperty;
		/// <summary>
		/// Gets the property name definition for the <see cref="BuildingDesign.Project.Project.ContractNumber"/> property.
		/// </summary>
		public static readonly IProperty ContractNumberProperty;

		/// <summary>
		/// Gets the property name definition for the <see cref="BuildingDesign.Project.Project.PrivateMemo"/> property.
		/// </summary>
		public static readonly IProperty PrivateMemoProperty;

		/// <summary>
		/// Gets the property name definition for the <see cref="BuildingDesign.Project.Project.UsedCADFiles"/> property.
		/// </summary>
		public static readonly IProperty UsedCADFilesProperty;

		/// <summary>
		/// Names of properties whose changes are not recorded in the action stack.
		/// </summary>
		private static HashSet<string> _skippedProperties;
		#endregion

		#region Variables
		/// <summary>
		/// Holds the value of the <see cref="BuildingDesign.Project.Project.Address"/>.
		/// </summary>
		private AddressWithCountry _address;

		private string _contractNumber;

		private IList<NamedUri> _usedCADFiles;

		private string _privateMemo;

		/// <summary>
		/// Holds the value of the <see cref="BuildingDesign.Project.Project.SceneLayers"/> property.
		/// </summary>
		private INotifyChangedList<ISceneNodeLayer> _sceneLayers;
		/// <summary>
		/// Holds the value of the <see cref="BuildingDesign.Project.Project.ReportSettings"/> property.
		/// </summary>
		private ReportSettings _reportSettings;
		/// <summary>
		/// Holds the value of the <see cref="BuildingDesign.Project.Project.FactoryProvider"/> property.
		/// </summary>
		private FactoryProvider _factoryProvider;
		/// <summary>
		/// Holds the value of the <see cref="BuildingDesign.Project.Project.SelectedItems"/> property.
		/// </summary>
		private NotifyChangeList<object> _selectedItems;
		/// <summary>
		/// Holds the value of the <see cref="BuildingDesign.Project.Project.SemanticNames"/> property.
		/// </summary>
		private Dictionary<string, string> _semanticNames;
		/// <summary>
		/// Holds the value of the <see cref="Project.SemanticPriorities"/> property.
		/// </summary>
		private Dictionary<string, int> _semanticPriorities;
		/// <summary>
		/// Holds the value of the <see cref="Project.GroupedSemantics"/> property.
		/// </summary>
		private List<string> _groupedSemantics;
		/// <summary>
		/// Holds the value of the <see cref="BuildingDesign.Project.Project.TreeViewItem"/> property.
		/// </summary>
		private ProjectItem _projectItem;
		/// <summary>
		/// Holds the value of the <see cref="BuildingDesign.Project.Project.ActionStack"/> property.
		/// </summary>
		private ActionStack _actionStack;
		/// <summary>
		/// Holds the value of the <see cref="BuildingDesign.Project.Project.NodeToTextMethods"/> property.
		/// </summary>
		private Dictionary<string, Func<ISceneNode<Vector3>, Project, string, string>> _nodeToTextMethods;
		#endregion Variables

		#region Constructors
		/// <summary>
		/// Initializes static members of the <see cref="BuildingDesign.Project.Project"/> class.
		/// </summary>
		static Project()
		{
			// Default values
			LorsaRa.Common.WPF.Metadata.ValidationRule[Project.NameProperty.Metadata] = MultiCultureStringValidationRule.NonEmptyValueValidation;

			IProperty TempAddressProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Project>(nameof(Address), false, false, new ResourceValue<string>("ProjectAddress"), null);
			AddressProperty = TempAddressProperty;
			// The address is disabled in general but enabled in the Report context.
			LorsaRa.Common.Metadata.IsEnabled[AddressProperty.Metadata] = false;
			var groupAddressKey = new ResourceValue<string>("Group_General");
			LorsaRa.Common.Metadata.IsEnabled.SetValue(BuildingDesign.Project.Project.AddressProperty.Metadata, true, null, "Report");
			LorsaRa.Common.Metadata.Group.SetValue(BuildingDesign.Project.Project.AddressProperty.Metadata, groupAddressKey);
			LorsaRa.UI.WPF.Reports.Metadata.ParagraphAllocator[TempAddressProperty.Metadata] = v => {
				// Non-address values produce no paragraph. Street, then postcode with city on the
				// same line (or city alone), then country name each go on their own line, and a
				// line break is added only after earlier content.
				if (!(v is AddressWithCountry address))
					return null;

				Paragraph ret = new Paragraph();

				if (!string.IsNullOrEmpty(address.Street.Current))
					ret.Inlines.Add(address.Street.Current);

				if (!string.IsNullOrEmpty(address.ZipCode))
				{
					if (ret.Inlines.Count > 0)
						ret.Inlines.Add(new LineBreak());
					ret.Inlines.Add(address.ZipCode);
				}

				if (!string.IsNullOrEmpty(address.City.Current))
				{
					if (!string.IsNullOrEmpty(address.ZipCode))
						ret.Inlines.Add(" " + address.City.Current);
					else
					{
						if (ret.Inlines.Count > 0)
							ret.Inlines.Add(new LineBreak());
						ret.Inlines.Add(address.City.Current);
					}
				}

				if (!string.IsNullOrEmpty(address.CountryCode))
				{
					if (ret.Inlines.Count > 0)
						ret.Inlines.Add(new LineBreak());
					ret.Inlines.Add(AddressWithCountry.CountryCodeToCountryName(address.CountryCode));
				}

				return ret;
			};
			ContractNumberProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Project>(nameof(ContractNumber), true, false, new ResourceValue<string>("ContractNumber"), null);
			LorsaRa.Common.Metadata.Group.SetValue(ContractNumberProperty.Metadata, groupAddressKey);

			PrivateMemoProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Project>(nameof(PrivateMemo), true, false, new ResourceValue<string>("PrivateMemo"), null);
			LorsaRa.Common.Metadata.Group.SetValue(PrivateMemoProperty.Metadata, groupAddressKey);

			UsedCADFilesProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Project>(nameof(UsedCADFiles), true, true, new ResourceValue<string>("UsedCADFiles"), null);
			LorsaRa.Common.Metadata.IsReadOnly[UsedCADFilesProperty.Metadata] = true;
			LorsaRa.Common.Metadata.Group.SetValue(UsedCADFilesProperty.Metadata, groupAddressKey);

			// These property names change often or are derived or view-only values, so recording
			// them would fill the 25-step undo history with entries the user did not make.
			_skippedProperties = new HashSet<string>();
			_skippedProperties.Add("Current");
			_skippedProperties.Add("GlobalTransformation");
			_skippedProperties.Add("Container");
			_skippedProperties.Add("IsVisibleInStructure");
			_skippedProperties.Add("IsEnabledInStructure");
			_skippedProperties.Add("Item[CultureInfo]");
			_skippedProperties.Add("UsePolarSnapPoints");
			_skippedProperties.Add("HitTestPredicate");
			_skippedProperties.Add("HitTestSceneNodes");
			_skippedProperties.Add("SnapToSceneNodes");
			_skippedProperties.Add("ChildrenCount");
			_skippedProperties.Add("FarPlaneDistance");
			_skippedProperties.Add("NearPlaneDistance");
			_skippedProperties.Add("FlowIlluminance");
			_skippedProperties.Add(nameof(AvailableProperties));
			_skippedProperties.Add("NeedsUpdate");
			_skippedProperties.Add("TransparencySpectrum");
			_skippedProperties.Add("DirectMaintenanceFactor");
			_skippedProperties.Add("RequiredLuminaireCount");
			_skippedProperties.Add("ProjectSpecificationsData");
			_skippedProperties.Add("Parent");


			// Scene layers
			AllLayers.Add(new SceneNodeLayer(BuildingDesign.Project.Project.EvaluatedPointsLayerId, Resources.EvaluatedPointsGroups, true){ Tag = nameof(BuildingDesign) } );
			AllLayers.Add(new SceneNodeLayer(BuildingDesign.Project.Project.WallsLayerId, Resources.Walls, true){ Tag = nameof(BuildingDesign) } );
			AllLayers.Add(new SceneNodeLayer(BuildingDesign.Project.Project.GeneralObjectsLayerId, Resources.GeneralObjects, true){ Tag = nameof(BuildingDesign) } );
			AllLayers.Add(new SceneNodeLayer(BuildingDesign.Project.Project.OpeningsLayerId, Resources.Openings, true){ Tag = nameof(BuildingDesign) } );
			AllLayers.Add(new SceneNodeLayer(BuildingDesign.Project.Project.RoofsLayerId, Resources.Roof, true){ Tag = nameof(BuildingDesign) } );
			AllLayers.Add(new SceneNodeLayer(BuildingDesign.Project.Project.BuildingGeometriesLayerId, Resources.BuildingGeometry, true){ Tag = nameof(BuildingDesign) } );
		}


		/// <summary>
		/// Initializes a new instance of the <see cref="BuildingDesign.Project.Project"/> class.
		/// </summary>
		public Project()
		{
			_actionStack = new ActionStack(25);
			// Only changes to properties named in _skippedProperties are left out of the undo
			// history. The stack holds 25 actions.
			_actionStack.SkipPropertyChangePredicate = p => _skippedProperties.Contains(p);
			_factoryProvider = new FactoryProvider();

			_sceneLayers = new NotifyChangeList<ISceneNodeLayer>() { };
			_selectedItems = new NotifyChangeList<object>();
			_selectedItems.CollectionChanged += OnSelectedItemsChanged;
			_semanticNames = new Dictionary<string,string>();
			_nodeToTextMethods = new Dictionary<string, Func<ISceneNode<Vector3>, Project, string, string>>();
			_semanticPriorities = new Dictionary<string, int>();
			_groupedSemantics = new List<string>();
			_usedCADFiles = new NotifyChangeList<NamedUri>();
			InitSemanticNames();
			InitSemanticPriorities();
			InitGroupedSemantics();
			InitNodeToTextMethods();
		}
		#endregion Constructors

		#region Properties
		/// <summary>
		/// Gets or sets the PrivateMemo of the object.
		/// </summary>
		/// <value>
		/// The PrivateMemo of object - a <see cref="System.String"/>.
		/// </value>
		public string PrivateMemo
		{
			get => _privateMemo;
			
			set
			{
				SetValue(nameof(PrivateMemo),
					_privateMemo != value,
					value,
					ref _privateMemo, true);
			}
		}
		

		/// <summary>
		/// Gets or sets the <see cref="BuildingDesign.Report.ReportSettings"/> object of the project.
		/// </summary>
		/// <value>
		/// The report settings.
		/// </value>
		public ReportSettings ReportSettings
		{
			get => _reportSettings;
			
			set
			{
				SetValue(nameof(ReportSettings),
					(_reportSettings != value),
					value,
					ref _reportSettings, true);
			}
		}
		

		/// <summary>
		/// Gets all used computation methods of the active plugins.
		/// </summary>
		/// <value>
		/// The used method.
		/// </value>
		public IList<Method> UsedMethods
		{
			get
			{
				var ret = new List<Method>();
				var plugins = this.ActivePlugins();
				if (plugins.IsNullOrEmpty())
					return ret;
				foreach (var plugin in plugins)
					plugin.GetUsedMethods(this, ret);
				return ret;
			}
		}
		/// <summary>
		/// Reads the list of methods that files of former versions kept: the methods now come from
		/// the active plugins (<see cref="UsedMethods"/>), so the list read is empty.
		/// </summary>
		public static object MethodListActivator(IDeserializationData data)
		{
			return new List<Method>();
		}

		/// <summary>
		/// Gets the project selected items.
		/// </summary>
		public NotifyChangeList<object> SelectedItems => _selectedItems;

		/// <summary>
		/// Gets the internationalization table of semantics.
		/// </summary>
		public Dictionary<string, string> SemanticNames => _semanticNames;
		/// <summary>
		/// Gets the priority set of semantics.
		/// </summary>
		public Dictionary<string, int> SemanticPriorities => _semanticPriorities;

		/// <summary>
		/// Gets the list of semantics that are grouped in the CAD export dialog.
		/// </summary>
		/// <value>
		/// The list of grouped semantics for dxf export.
		/// </value>
		public List<string> GroupedSemantics => _groupedSemantics;

		/// <summary>
		/// Gets the treeview item for this project.
		/// </summary>
		public ProjectItem TreeViewItem
		{
			get
			{
				if (_projectItem.IsNull())
					_projectItem = new ProjectItem(this);
				return _projectItem;
			}
		}

		/// <summary>
		/// Gets or sets the project address.
		/// </summary>
		public AddressWithCountry Address
		{
			get => _address;
			set { SetValue(nameof(Address),
				(_address !=value),
				value,
				ref _address, true);}
		}

		/// <summary>
		/// Contract number to customer
		/// </summary>
		public string ContractNumber
		{ 
			get { return _contractNumber; }
			// Unlike the other setters, this one passes no inequality check and passes false as
			// the last argument.
			set { SetValue(nameof(ContractNumber), value, ref _contractNumber, false); }
		}

		/// <summary>
		/// Gets list of CAD files used in project.
		/// </summary>
		/// <value>
		/// The list of named URIs - these can be paths or urls.
		/// </value>
		public IList<NamedUri> UsedCADFiles
		{
			get { return _usedCADFiles; }
		}

		


		/// <summary>
		/// Gets the <see cref="LorsaRa.Common.Actions.ActionStack"/> object used for undo/redo operations.
		/// </summary>
		/// <value>
		/// The action stack.
		/// </value>
		public ActionStack ActionStack => _actionStack;


		/// <summary>
		/// Gets the dictionary of methods to create text for an instance of <see cref="LorsaRa.Modelling.Scene.Nodes.ISceneNode{Vector}"/> based on the semantic.
		/// </summary>
		/// <value>
		/// The dictionary of node to text methods.
		/// </value>
		public Dictionary<string, Func<ISceneNode<Vector3>, Project, string, string>> NodeToTextMethods => _nodeToTextMethods;


		/// <summary>
		/// Get all defined properties.
		/// </summary>
		/// <value>
		/// The  all properties.
		/// </value>
		public override IEnumerable<IProperty> AvailableProperties
		{
			get
			{
				return base.AvailableProperties.Concat(new IProperty[] { ContractNumberProperty, AddressProperty,  PrivateMemoProperty, UsedCADFilesProperty });
			}
		}

		/// <summary>
		/// Gets the <see cref="LorsaRa.Common.Factories.FactoryProvider"/> object, which provides all registered factories.
		/// </summary>
		/// <value>
		/// The factory provider.
		/// </value>
		public FactoryProvider FactoryProvider => _factoryProvider;
		#endregion Properties

		#region Methods
		/// <summary>
		/// Gets an instance of a registered factory of the specified type. The instant is a new instance each call.
		/// </summary>
		/// <typeparam name="T">Type of the created object.</typeparam>
		/// <param name="factoryName">Factory name. If too many instance of a factory matches the factory name, some of them are returned randomly.</param>
		/// <returns>Instance of a registered factory of the specified type and given name.</returns>
		public T CreateUsingFactory<T>(string factoryName)
		{
			// Names are compared by ordinal, case-sensitive equality. The first matching factory
			// is used, and an unknown name fails argument validation instead of returning null.
			IFactory factory = FactoryProvider.Factories.FirstOrDefault(f => string.Equals(f.Name, factoryName));
			ValidationHelper.ValidateNonNullArgument(factory, nameof(factory));
			return (T)factory.CreateObject();
		}

		/// <summary>
		/// Gets an instance of a registered factory of the specified type. The instant is a new instance each call.
		/// </summary>
		/// <typeparam name="T">Type of the created object.</typeparam>
		/// <returns>Instance of a registered factory of the specified type.</returns>
		public T CreateUsingFactory<T>()
		{
			// The first registered factory producing T is used. Without one, argument validation
			// fails.
			IFactory<T> factory = FactoryProvider.Factories.OfType<IFactory<T>>().FirstOrDefault();
			ValidationHelper.ValidateNonNullArgument(factory, nameof(factory));
			return factory.CreateObject();
		}

		/// <summary>
		/// Gets a registered factory of the specified type - this instance is used, not a new instance as <see cref="Project.CreateUsingFactory{T}()"/>.
		/// </summary>
		/// <typeparam name="T">Type of the the created objects.</typeparam>
		/// <param name="factoryName">Factory name. If too many instances of a factory matches the factory name, the first one is returned.</param>
		/// <returns>Instance of a registered factory of the specified type and given name.</returns>
		public IFactory<T> GetFactory<T>(string factoryName)
		{
			// Returns null both when no factory has the name and when the first factory with the
			// name does not produce T.
			return FactoryProvider.Factories.FirstOrDefault(f => string.Equals(f.Name, factoryName)) as IFactory<T>;
		}

		/// <summary>
		/// Gets the collection of factories that creates objects along specified semantic.
		/// </summary>
		/// <param name="semantic">The method's semantic.</param>
		/// <returns>Collection of factories along the specified semantic.</returns>
		public IEnumerable<Node.Factories.Factory> GetFactoriesAlongSemantic(string semantic)
		{
			// Factories for a semantic are ordered by ascending Preference.
			return FactoryProvider.Factories.OfType<BuildingDesign.Node.Factories.Factory>().Where(f => string.Equals(f.Semantic, semantic)).OrderBy(f => f.Preference);
		}

		/// <summary>
		/// Registers the specified factory in the project's factory provider.
		/// </summary>
		/// <param name="factory">Factory to register.</param>
		public void Register(IFactory factory)
		{
			// A factory is added only once. It is skipped if the same instance is already present,
			// and a node factory is also skipped if a node factory with the same Id is registered,
			// so the first one registered wins.
			IList<IFactory> temp = _factoryProvider.Factories as IList<IFactory>;
			if (temp.Any(f => f == factory))
				return;
			if (factory is Node.Factories.Factory)
			{
				Node.Factories.Factory nodeFactory = factory as Node.Factories.Factory;
				if (temp.OfType<Node.Factories.Factory>().Any(f => f.Id == nodeFactory.Id))
					return;
			}
			temp.Add(factory);
		}

		/// <summary>
		/// Unregisters the specified factory from the project's factory provider.
		/// </summary>
		/// <param name="factory">Factory to unregister.</param>
		public void UnRegister(IFactory factory)
		{
			(_factoryProvider.Factories as IList<IFactory>).Remove(factory);
		}

		/// <summary>
		/// Unregisters the specified factory using the specified predicate.
		/// </summary>
		/// <param name="factoryPredicate">The factory predicate.</param>
		public void UnRegister(Predicate<IFactory> factoryPredicate)
		{
			(_factoryProvider.Factories as IList<IFactory>).Remove(new Func<IFactory, bool>(factoryPredicate));
		}



		/// <summary>
		/// Gets the list of scene graph layers that appear in this project.
		/// </summary>
		/// <value>
		/// List of the project layers.
		/// </value>
		public INotifyChangedList<ISceneNodeLayer> SceneLayers => _sceneLayers;

		/// <summary>
		/// Updates the <see cref="BuildingDesign.Project.Project.SceneLayers"/> list of layers.
		/// </summary>
		public void UpdateSceneLayers()
		{
			// The layer list is rebuilt from the layers that scene nodes actually use, so layers
			// no node references are dropped. A project without a scene keeps its list unchanged.
			var scene = Helper.Scene(this);
			if (scene != null)
			{
				var nodeLayers = new HashSet<ISceneNodeLayer>();
				foreach (var sceneNode in scene.ThisAndAllChildren())
				{
					if (sceneNode.Layer != null)
						nodeLayers.Add(sceneNode.Layer);
				}
				_sceneLayers.Clear();
				_sceneLayers.Add(nodeLayers);
			}
		}

		/// <summary>
		/// Gets the project scene layer with the given ID. If the project doesn't contain layer with the given ID, a new one is added into to project's collection of scene layers.
		/// Use this method to get a layer by its ID, when the layer is used to initialize exactly one node. Don't use this method for nodes, that calculates from another node - for example
		/// roof generator creates roof nodes from the roof boundary polylines. In this case, the roof nodes have the same layer as the boundary polyline.
		/// </summary>
		/// <param name="layerId">The layer ID.</param>
		/// <returns>
		/// Layer with the given ID.
		/// </returns>
		public ISceneNodeLayer GetLayer(Guid layerId)
		{
			// The project's own layer instance is returned when it exists, so every node asking
			// for the same ID shares one layer. Otherwise a clone of the template is added once.
			// An unknown ID returns null and adds nothing.
			ISceneNodeLayer layer = SceneLayers.FirstOrDefault(l => l.Id == layerId);
			if (layer == null)
			{
				layer = AllLayers.FirstOrDefault(l => l.Id == layerId);
				if (layer != null)
				{
					layer = layer.Clone() as ISceneNodeLayer;
					_sceneLayers.Add(layer);
				}
			}
			return layer;
		}

		/// <summary>
		/// Gets a clone of the project scene layer with the given ID from the current project. If the project doesn't contain layer with the given ID, a new one is added into to project's collection
		/// of scene layers. Use this method to get a layer by its ID, when the layer is used to initialize exactly one node. Don't use this method for nodes, that calculates from another node -
		/// for example roof generator creates roof nodes from the roof boundary polylines. In this case, the roof nodes have the same layer as the boundary polyline.
		/// </summary>
		/// <param name="layerId">The layer ID.</param>
		/// <returns>
		/// Layer with the given ID.
		/// </returns>
		public static ISceneNodeLayer GetLayerFromCurrentProject(Guid layerId)
		{
			// With no current project a detached clone of the template is returned, or null for an
			// unknown ID, and no project list is changed.
			Project currentProject = BuildingDesignInitialization.Instance?.ProjectsViewModel.GetCurrentProject() as Project;
			if (currentProject != null)
				return currentProject.GetLayer(layerId);
			else
				return AllLayers.FirstOrDefault(l => l.Id == layerId).CloneOrDefault();
		}


		/// <summary>
		/// Gets object version as int.
		/// </summary>
		/// <value>
		/// The object version.
		/// </value>
		public int Version { get; private set; }

		/// <summary>
		/// Creates a new initialized project.
		/// </summary>
		/// <param name="activePlugins">The plugins to be activated.</param>
		/// <param name="projectCountryCode">Country code of the project.</param>
		public static Project CreateInitialized(IEnumerable<IPlugin> activePlugins, string projectCountryCode)
		{
			var project = new Project();
			// Suppressing the stack keeps building the new project from appearing as undoable
			// edits.
			using (project.ActionStack.Suppress())
			{
				project.Date = DateTime.Now;
				project.Supplier = User.CreateFromSettings();
				project.Customer = new LorsaRa.Data.Company
				{
					Name = new MultiCulture<string>(),
					Address = CreateInitializedAddress(projectCountryCode),
					PhoneNumber = new LorsaRa.Data.PhoneNumber(),
					Email = new LorsaRa.Data.Email(),
					WebSite = new LorsaRa.Data.WebSite(),
					ContactPerson = new LorsaRa.Data.Person()
				};
				// The logo entry is added with a null value so the customer always has the
				// property. The version 10 and 33 upgrades add it the same way to older files.
				LorsaRa.Common.Collections.Helper.SetValue(project.Customer, BuildingDesign.Helper.LogoProperty, (ImageSource)null);
				project.Name = new MultiCulture<string>(LorsaRa.Common.Properties.Resources.NewProject);
				project.Description = new MultiCulture<string>();
				project.Address = CreateInitializedAddress(projectCountryCode);


				Helper.SetScene(project, new SceneNode<LorsaRa.Math.LinearAlgebra.Vector3>());
				BuildingDesign.Project.ViewMode.ViewMode3D viewMode3D = BuildingDesign.Project.ViewMode.ViewMode3D.CreateInitialized();
				viewMode3D.SetViewGeometry();
				Helper.SetViewMode3D(project, viewMode3D);
				PluginList pluginList = new PluginList();
				// The empty plugin list is set before plugins are added, so the project refers to
				// the same list that gets filled.
				project.SetValue(Helper.ActivePluginsProperty, pluginList);

				if (activePlugins != null)
				{
					pluginList.Add(activePlugins);
				}

				project.ReportSettings = new BuildingDesign.Report.ReportSettings()
				{
					PageSize = PageSize.Default,
					PageMargin = Margin.Default,
					PageOrientation = PageOrientation.Landscape,
				};

				// The initial camera is zoomed to fit a 10 by 5 by 10 box at the origin.
				var camera = new PerspectiveCameraNode(Vector3.E2, Vector3.E2Negated, Vector3.E3Negated, 45, 0.125, 1000.0);
				camera.Zoom(new BoundingBox(Vector3.Zero, new Vector3(10.0, 5.0, 10.0)), Vector3.Zero, SizeModes3D.X | SizeModes3D.Y | SizeModes3D.Z, 1.0);
				Helper.SetCameraFast(project, camera);
				Helper.SetSnapperSettings(project, new SnapperSettings());
				Helper.SetWorkingPlaneFast(project, new LorsaRa.Modelling.Scene.Nodes.D3.WorkingPlane(new LorsaRa.Modelling.WorkingPlane.D3.Plane()
				{
					SnapPointsStep = 0.05,
					AngleSnappingStep = AngleHelper.DegreeToRadian(5.0)
				}));
				Helper.SetUserSceneViews(project, new NotifyChangeList<UserSceneView>(true));
			}
			return project;
		}
		#endregion Methods

		#region IXmlSerializable implementation
		/// <summary>
		/// Serializes item properties using the specified serialization data.
		/// </summary>
		/// <param name="data">Serialization data.</param>
		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.Add(ReportSettings, nameof(ReportSettings));
			data.Add(Address, nameof(Address));
			data.Add(ContractNumber, nameof(ContractNumber));
			data.AddArray(UsedCADFiles.ToArray(), nameof(UsedCADFiles), true);
			data.AddArray(_selectedItems, nameof(SelectedItems), true);
			if (!_projectItem.IsNull())
				data.AddReferenceType(_projectItem, "ProjectItem");
		}

		/// <summary>
		/// Activator's delegate to create an instance of the type, fill it's properties.
		/// Called after served objects deserialization.
		/// </summary>
		/// <param name="reader">Reader object (context).</param>
		public void OnActivated(IReader reader)
		{
			// Each block below runs only for files saved before its version number, so a file
			// saved at version 10 gets every upgrade from 12 upward in order. The blocks are not
			// in strict numeric order (22 before 21), so a new upgrade that depends on another
			// should be placed after it.
			Version = reader.Version;
			if (reader.Version < 8)
			{
				// Nodes that are disabled but cannot be disabled are enabled again.
				foreach (ISceneNode<Vector3> item in Helper.Scene(this).ThisAndAllChildren())
				{
					if (!item.IsEnabled && !item.CanBeDisabled())
						item.IsEnabled = true;
				}
			}

			if (reader.Version < 10)
			{
				if (Customer != null && !Customer.Contains(BuildingDesign.Helper.LogoProperty))
					LorsaRa.Common.Collections.Helper.SetValue(Customer, BuildingDesign.Helper.LogoProperty, (ImageSource)null);
				if (Supplier != null && !Supplier.Contains(BuildingDesign.Helper.LogoProperty))
					LorsaRa.Common.Collections.Helper.SetValue(Supplier, BuildingDesign.Helper.LogoProperty, (ImageSource)null);

				ISceneNode<Vector3> scene = Helper.Scene(this);
				// Top-level buildings that are not inside an area are moved into one new area
				// node.
				ISceneNode<Vector3>[] buildings = Helper.FindDirectSemanticChildren(scene, "Building").Where(b => Helper.Area(b).IsNull()).ToArray();
				if (buildings.Length != 0)
				{
					ISceneNode<Vector3> area = Helper.CreateAreaNode(scene);
					area.Children.Add(buildings);
					scene.Children.Add(area);
				}

				foreach (IGeometryNode<Vector3> geometryNode in scene.ThisAndAllChildren().OfType<IGeometryNode<Vector3>>())
				{
					PolygonMesh illuminatedMesh = geometryNode.Value<PolygonMesh>(LorsaRa.Lighting.Scene.Nodes.Helper.IlluminatedMeshProperty);
					if (illuminatedMesh != null)
					{
						Channel<string, Vector3> channel = new Channel<string, Vector3>(Helper.CompoundIlluminationChannel.Name, new List<Vector3>());
						Channel<string, Vector3> daylightChannel = new Channel<string, Vector3>(Helper.DaylightChannel.Name, new List<Vector3>());

						// The compound channel starts as a copy of the illumination values, and
						// the daylight channel gets one zero vector per point so both match the
						// point count. An existing channel of either name is kept as it is.
						foreach (Vector3 item2 in (illuminatedMesh.PointsChannels.Channel(Helper.IlluminationChannel.Name) as Channel<string, Vector3>).Data)
						{
							channel.Data.Add(item2);
							daylightChannel.Data.Add(Vector3.Zero);
						}
						if (illuminatedMesh.PointsChannel<Vector3>(Helper.CompoundIlluminationChannel.Name) == null)
						{
							illuminatedMesh.PointsChannels.Add(channel);
						}
						if (illuminatedMesh.PointsChannel<Vector3>(Helper.DaylightChannel.Name) == null)
						{
							illuminatedMesh.PointsChannels.Add(daylightChannel);
						}
					}
				}
			}
			if (reader.Version < 12)
			{
				ISceneNode<Vector3> scene = Helper.Scene(this);
				List<ISceneNode<Vector3>> usedSurfaceNodes = new List<ISceneNode<Vector3>>();
				foreach (GridNodeOnSurfaceFactory factory in scene.AllChildren(n => n is GridNodeOnSurfaceFactory).OfType<GridNodeOnSurfaceFactory>())
				{
					// The surface node's transformation is made relative to the factory parent.
					// usedSurfaceNodes keeps a surface shared by several factories from being
					// transformed twice.
					if (factory.SurfaceNode != null && factory.Parent != null && factory.SurfaceNode.Parent == null && factory.Parent.InverseGlobalTransformation != null && !usedSurfaceNodes.Contains(factory.SurfaceNode) && factory.SurfaceNode.Transformation != null)
					{
						factory.SurfaceNode.Transformation = factory.Parent.InverseGlobalTransformation.Prepend(factory.SurfaceNode.Transformation);
						usedSurfaceNodes.Add(factory.SurfaceNode);
					}
				}
			}
			if (reader.Version < 16)
			{
				foreach (SceneNodeFactory<Vector3> item3 in Helper.Scene(this).ThisAndAllChildren().OfType<SceneNodeFactory<Vector3>>())
				{
					Helper.CopyItemTemplatePropertiesToNodeFactory(item3.Template, item3);
				}
			}
			if (reader.Version < 22)
			{
				var luminaireGroupsLayer = GetLayer(new Guid("{692351D4-A30F-42CE-BCB6-B02224C7E7E6}"));
				foreach (var node in Helper.Scene(this).ThisAndAllChildren())
				{
					if (Helper.Semantic(node) == "LuminaireGroup")
						node.Layer = luminaireGroupsLayer;
				}
			}
			if (reader.Version < 21)
			{
				var objectsLayer = GetLayer(GeneralObjectsLayerId);
				var path = Helper.FindSemanticPath(Helper.Scene(this), "Object");
				foreach (var node in path)
				{
					if (node is GridNodeFactory<Vector3>)
						node.Layer = objectsLayer;
				}
			}
			if (reader.Version < 23)
			{
				var buildingsGeometryLayer = GetLayer(BuildingGeometriesLayerId);
				var path = Helper.FindSemanticPath(Helper.Scene(this), "BuildingGeometry");
				foreach (var node in path)
				{
					node.Layer = buildingsGeometryLayer;
				}
			}
			if (reader.Version < 30)
			{
				// Clearing the cached tree item makes TreeViewItem build it again from the
				// upgraded scene. The same is done in later steps that change the node structure.
				_projectItem = null;
			}
			if (reader.Version < 31)
			{
				var mode = BuildingDesign.Computations.Helper.ComputationModes(this)?.Current;
				var viewIds = Helper.UserSceneViews(this);
				if (mode != null && viewIds != null)
				{
					foreach (var view in viewIds)
					{
						if (view.ComputationMode == null)
							view.ComputationMode = mode;
					}
				}
			}
			if (reader.Version < 33)
			{
				if (this.Customer != null && !this.Customer.Contains(BuildingDesign.Helper.LogoProperty))
				{
					this.Customer.SetValueFast(BuildingDesign.Helper.LogoProperty, null);
				}
				if (this.Supplier != null && !this.Supplier.Contains(BuildingDesign.Helper.LogoProperty))
				{
					this.Supplier.SetValueFast(BuildingDesign.Helper.LogoProperty, null);
				}
			}
			if (reader.Version < 39)
			{
				foreach (var geom in Helper.Scene(this).ThisAndAllChildren().OfType<IGeometryNode<Vector3>>())
				{
					var mat = geom.Material as SurfaceMaterial<Vector3>;
					// Remove obsolete required channels
					if (mat != null)
						mat.MeshParameters.RequiredSurfaceChannels.Remove("IsInside");
				}
			}
			if (reader.Version < 40)
			{
				foreach (var room in Helper.FindSemanticPath(Helper.Scene(this), "Room"))
				{
					if (room.DP.Contains("OpeningDivisionFactor"))
					{
						var divisionFactorProperty = room.DP.Properties.FirstOrDefault(p => p.Name == "OpeningDivisionFactor");
						// Division factors below 30 are raised to 30, and larger values are left
						// alone.
						if (room.DP.Value<double>(divisionFactorProperty) < 30.0)
							room.DP.SetValueFast(divisionFactorProperty, 30.0);
					}
				}
			}
			if (reader.Version < 41)
			{
				foreach (var geomNode in Helper.FindSemanticPath(Helper.Scene(this), "BuildingGeometry").OfType<BuildingDesign.Roof.RoofNode>())
				{
					var globalDomain = geomNode.GlobalBoundingBox;
					if (globalDomain != null)
					{
						Vector3 center = globalDomain.Position;
						// Roofs whose bounding box center lies more than 1e6 from the origin
						// rebuild their geometry.
						if (center.Norm > 1e6)
						{
							geomNode.UpdateGeometry();
						}
					}
				}
			}
			if (reader.Version < 44)
			{
				// Convert non-planar extruded polygon geometries to height map geometries
				var geometryNodes = Helper.Scene(this)!.AllChildren().OfType<IGeometryNode<Vector3>>().ToArray();
				bool wasChanged = false;
				foreach (var geometryNode in geometryNodes)
				{
					var semantic = Helper.Semantic(geometryNode);
					if (semantic == "Object" || semantic == "BuildingGeometry")
					{
						if (geometryNode.Geometry is ExtrudedGeometryVector extrudedGeomVector && extrudedGeomVector.Base is Polygon basePolygon && basePolygon.Points.Count >= 3)
						{
							Vector3 planeNormal = basePolygon.PlaneNormal;
							double planeD = basePolygon.PlaneD;
							// Check if any of the polygon's points lies off its plane
							if (basePolygon.Points.Any(p => System.Math.Abs(LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane.PointDistance(planeNormal, planeD, p)) > 0.01))
							{
								var newGeom = new HeightMap();
								newGeom.BoundaryPoints.Add(basePolygon.Points);
								newGeom.Height = extrudedGeomVector.Height;
								var newNode = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(newGeom, geometryNode.Material);
								newNode.IsEnabled = geometryNode.IsEnabled;
								newNode.IsVisible = geometryNode.IsVisible;
								newNode.Layer = geometryNode.Layer;
								newNode.Transformation = geometryNode.Transformation;
								newNode.Name = geometryNode.Name;
								newNode.Description = geometryNode.Description;
								newNode.Tag = geometryNode.Tag;
								geometryNode.DP.CopyTo(newNode);
								int oldNodeIndex = (geometryNode.Parent as ISceneNode<Vector3>).Children.IndexOf(geometryNode);
								(geometryNode.Parent as ISceneNode<Vector3>).Children[oldNodeIndex] = newNode;
								wasChanged = true;
							}
						}
					}
				}
				if (wasChanged)
					_projectItem = null;
			}

			if (reader.Version < 45)
			{
				// MeshParameters is set through reflection because it is replaced on the material
				// object here, not through a public setter. Every surface mesh parameter set gets
				// the fixed-count mesher and keeps its required channels.
				PropertyInfo dp = typeof(SurfaceMaterial<Vector3>).GetProperty(nameof(SurfaceMaterial<Vector3>.MeshParameters));
				var mesher = SimpleMesher.FixedCount(Helper.ElementsCount, Helper.DefaultMeshStep);
				var geometryNodes = Helper.Scene(this)!.AllChildren().OfType<IGeometryNode<Vector3>>().ToArray();
				foreach (var geometryNode in geometryNodes)
				{
					var sufaceMaterial = geometryNode.Material as SurfaceMaterial<Vector3>;
					var meshParameters = sufaceMaterial?.MeshParameters;
					if (meshParameters is SurfaceMeshParameters<Vector3>)
					{
						var existingMeshParameters = meshParameters as SurfaceMeshParameters<Vector3>;
						dp.SetValue(sufaceMaterial, new SurfaceMeshParameters<Vector3>(mesher, mesher, existingMeshParameters.RequiredCurveChannels, existingMeshParameters.RequiredSurfaceChannels, 100.0));
					}
				}
			}
			if (reader.Version < 46)
			{
				var geometryNodes = Helper.Scene(this)!.AllChildren().OfType<IGeometryNode<Vector3>>().ToArray();
				foreach (var geometryNode in geometryNodes)
				{
					var semantic = Helper.Semantic(geometryNode);
					if (semantic == "Object" || semantic == "BuildingGeometry")
					{
						if (geometryNode.Geometry is ExtrudedGeometryVector extrudedGeomVector)
						{
							var normal = extrudedGeomVector.Bottom.PlaneNormal;
							// Flip the base so that the extrusion faces point in the right direction
							if (normal.DotProduct(extrudedGeomVector.ExtrusionVector) > 0)
							{
								extrudedGeomVector.Base.Flip();
							}
						}
					}
				}
			}
			if (reader.Version < 48)
			{
				var dxfNodes = Helper.FindSemanticPath(Helper.Scene(this), "Dxf");
				// The DXF nodes are optimized in parallel, one DXF subtree per task.
				Parallel.ForEach(dxfNodes, dxf =>
				{
					var geomToRemove = new HashSet<IGeometryNode<Vector3>>();
					var textToRemove = new HashSet<TextNode<Vector3>>();
					BuildingDesign.Helper.OptimizeDxfContent(dxf, geomToRemove, textToRemove);
				});
			}
			if (reader.Version < 49)
			{
				// The tree item is built before checking for roads and is then dropped when roads
				// exist, so it gets rebuilt.
				_ = TreeViewItem;
				var roadNodes = Helper.FindSemanticPath(Helper.Scene(this), "Road");
				if (roadNodes.Count > 0)
				{
					_projectItem = null;
				}
			}
			if (reader.Version < 51)
			{
				var evaluatedPointsGroups = Helper.FindSemanticPath(Helper.Scene(this), "EvaluatedPointsGroup", "Room").OfType<IEvaluatedPointsGroup>().ToList();

				// Only insolation groups are upgraded here. The old IncludeWallAngleLimit value,
				// which the reader could not apply and kept as an exception, becomes a horizontal
				// angle limit: true gives 25 degrees in radians, false gives 0. Groups without
				// such a value keep their current setting.
				evaluatedPointsGroups.RemoveAll((g) => g.ObservedValue?.Id != "Insolation"
																&& g.ObservedValue?.Id != "InsolationBalance");

				if (evaluatedPointsGroups.Count > 0)
				{
					var includeAngleLimit = DynamicProperty.FromName("HorizontalAngleLimit", typeof(DynamicProperties), false);
					var exceptions = reader.Exceptions.OfType<LorsaRa.Common.XML.Reader.DynamicPropertydeserializationException>();
					foreach (var group in evaluatedPointsGroups)
					{
						var exception = exceptions.FirstOrDefault(e => e.PropertyName == "IncludeWallAngleLimit" && e.Owner == group);
						if (exception != null &&
							exception.Value is bool)
						{
							if ((bool)exception.Value)
								group.DP.SetValueFast(includeAngleLimit, AngleHelper.DegreeToRadian(25.0));
							else
								group.DP.SetValueFast(includeAngleLimit, 0.0);
						}

					}
				}
			}
			if (reader.Version < 52)
			{
				// Report summary
				var reportSummary = ReportSettings.Items.FirstOrDefault(i => i.Id == "ComputationOverview");
				if (reportSummary != null && !reportSummary.Contains(BuildingDesign.Report.Helper.ComputationOverviewSummaryProperty))
				{
					reportSummary.SetValueFast(BuildingDesign.Report.Helper.ComputationOverviewSummaryProperty, string.Empty);
				}
				var areas = Helper.FindSemanticPath(Helper.Scene(this), "Area");
				foreach (var area in areas)
				{
					foreach (var group in Helper.FindSemanticPath(area, "LuminaireGroup"))
					{
						if (group.GetType().Name == "RoadLuminaireGroup")
						{
							foreach (var roadLuminaire in group.Children)
							{
								Helper.SetSemanticFast(roadLuminaire, "LuminairePole");
							}
						}
					}
				}

				using (ActionStack.Suppress())
				{
					foreach (var area in areas)
					{
						if (Helper.FindSemanticPath(area, "Road").Count != 0)
						{
							foreach (var group in Helper.FindSemanticPath(area, "LuminaireGroup"))
							{
								var groupType = group.GetType();
								if (groupType.Name == "RoadLuminaireGroup")
								{
									foreach (var luminaire in group.Children)
									{
										Helper.SetSemanticFast(luminaire, "LuminairePole");
									}
									continue;
								}
								else if (groupType.Name == "CrosswalkLuminaireGroup")
								{
									// A crosswalk group is moved into the crosswalk's parent
									// children. Change notifications are suppressed while this
									// happens.
									var oldCrosswalk = groupType.GetProperty("Crosswalk").GetValue(group) as ISceneNode<Vector3>;
									if (oldCrosswalk != null)
									{
										using (oldCrosswalk.Parent.SuppressChangeNotifications())
										{
											oldCrosswalk.Parent.Children.Add(group);
										}
									}
								}
							}


							var evaluatedPointsGroups = Helper.FindDirectSemanticChildren(area, "EvaluatedPointsGroup").ToArray();
							DynamicProperty ownerProperty = DynamicProperty.FromName("EvaluatedPointsGroupRoadOwner", typeof(DynamicProperties), false, true);
							foreach (var group in evaluatedPointsGroups)
							{
								var ownerGeometry = group.DP.Value<ISceneNode<Vector3>>(ownerProperty);
								if (ownerGeometry != null)
								{
									// Evaluated points groups owned by a road or crosswalk are
									// removed from the scene.
									if (Helper.Semantic(ownerGeometry) == "Road" || Helper.Semantic(ownerGeometry) == "Crosswalk")
									{
										LorsaRa.Modelling.Scene.Nodes.Helper.RemoveFromParent(group);
									}
								}
							}
						}
					}
				}
				_projectItem = null;
			}
			if (reader.Version < 59)
			{
				var mesher = SimpleMesher.FixedCount(Helper.ElementsCount, Helper.DefaultMeshStep);
				var geometryNodes = Helper.Scene(this)!.AllChildren().OfType<IGeometryNode<Vector3>>();
				PropertyInfo dp = typeof(SurfaceMaterial<Vector3>).GetProperty(nameof(SurfaceMaterial<Vector3>.MeshParameters));
				foreach (var geometry in geometryNodes)
				{
					var sufaceMaterial = geometry.Material as SurfaceMaterial<Vector3>;
					var meshParameters = sufaceMaterial?.MeshParameters;
					if (meshParameters is SurfaceMeshParameters<Vector3>)
					{
						var existingMeshParameters = meshParameters as SurfaceMeshParameters<Vector3>;
						// Unlike the version 45 step, only surfaces already meshed by a
						// SimpleMesher get the new mesher.
						if (existingMeshParameters.SurfaceMesher is SimpleMesher)
							dp.SetValue(sufaceMaterial, new SurfaceMeshParameters<Vector3>(mesher, mesher, existingMeshParameters.RequiredCurveChannels, existingMeshParameters.RequiredSurfaceChannels, 100.0));
					}
				}
			}
			if (reader.Version < 60)
			{
				UpdateSceneLayers();
				foreach (var node in Helper.FindSemanticPath(Helper.Scene(this), "Dxf"))
				{
					foreach (var innerNode in node.ThisAndAllChildren())
					{
						if (innerNode.Layer != null)
						{
							using (innerNode.Layer.SuppressChangeNotifications())
							{
								// Each layer used inside a DXF subtree is tagged with that DXF
								// node, and predefined layers are tagged with the application
								// name. Notifications are suppressed so the tagging does not mark
								// the layers as changed.
								innerNode.Layer.Tag = node;
							}

						}
					}
				}
				var projectIds = new HashSet<Guid>(AllLayers.Select(l => l.Id));
				foreach (var layer in SceneLayers)
				{
					if (projectIds.Contains(layer.Id))
					{
						using (layer.SuppressChangeNotifications())
						{
							layer.Tag = nameof(BuildingDesign);
						}
					}
				}
			}
			if (reader.Version < 61)
			{
				var scene = Helper.Scene(this);
				var openings = new HashSet<ISceneNode<Vector3>>();
				Helper.FindSemanticPath(scene, "Opening", null, openings, false, true);
				foreach (var node in openings)
				{
					BuildingDesign.Opening.Helper.InitGlassToParapetDistance(node as IGeometryNode<Vector3>);

				}
			}
			if (reader.Version < 62)
			{
				using (Helper.Camera(this).SuppressChangeNotifications())
				{
					FixCameraTransformation(Helper.Camera(this), null);
				}
				foreach (var view in Helper.UserSceneViews(this))
				{
					using (view.SuppressChangeNotifications())
					{
						FixCameraTransformation(view.Camera, Helper.Scene(this)?.BoundingBox);
					}
				}
			}
			if (reader.Version < 63)
			{
				foreach (var view in Helper.UserSceneViews(this))
				{
					using (view.SuppressChangeNotifications())
					{
						FixCameraTransformation(view.Camera, Helper.Scene(this)?.BoundingBox);
					}
				}
			}
			if (reader.Version < 65)
			{
				foreach (var item in ReportSettings.Items)
				{
					foreach (var reportItem in item.ThisAndAllChildren())
					{
						using (reportItem.SuppressChangeNotifications())
						{
							var oldValue = reportItem.Value<IList<ISceneNodeLayer>>(BuildingDesign.Report.Helper.VisibleLayersProperty);
							if (oldValue != null)
								oldValue.Remove(l => !Helper.IsBuildingDesignLayer(l));
						}
					}
				}
			}
			if (reader.Version < 66)
			{
				foreach (var item in ReportSettings.Items)
				{
					foreach (var reportItem in item.ThisAndAllChildren())
					{
						using (reportItem.SuppressChangeNotifications())
						{
							var oldValue = reportItem.Value<IList<ISceneNodeLayer>>(BuildingDesign.Report.Helper.VisibleLayersProperty);
							if (oldValue != null)
							{
								for (var index = 0; index < oldValue.Count; index++)
									oldValue[index] = oldValue[index].CloneOrDefault();
							}
						}
					}
				}
			}
			// From here on the steps run for every loaded file whatever its version. An opening
			// whose frame is an equal copy, not the same instance as a configured frame, is
			// pointed back to the configured instance so that both share one object.
			IList<OpeningFrame> frames = this.Value<IList<OpeningFrame>>(BuildingDesign.Opening.Helper.OpeningFrameConfigurationsProperty);
			if (frames != null)
			{
				HashSet<ISceneNode<Vector3>> openings = new HashSet<ISceneNode<Vector3>>();
				Helper.FindSemanticPath(Helper.Scene(this), "Opening", null, openings, false, true);
				foreach (var opening in openings)
				{
					OpeningFrame frame = opening.Value<BuildingDesign.Opening.OpeningFrame>(BuildingDesign.Opening.Helper.OpeningFrameProperty);
					if (frame != null)
					{
						if (!frames.Contains(frame))
						{
							int index = frames.IndexOf(frame, OpeningFrame.ValueEquals);
							if (index > -1)
							{
								opening.SetValue(BuildingDesign.Opening.Helper.OpeningFrameProperty, frames[index]);
							}
						}
					}
				}
			}
			// A camera view matrix holding NaN values cannot be drawn, so the view is rebuilt.
			ICameraNode<Vector3> camera = Helper.Camera(this);
			if (camera != null)
			{
				var vals1 = camera.View.ToMatrixD3().IsNaN;
				if (vals1)
				{
					Helper.SetCameraView(camera);
				}
			}
			// Files saved before these view mode items existed lack them, so they are added when
			// missing, which also keeps repeated loads from adding duplicates.
			var viewMode3D = Helper.ViewMode3D(this);
			if (!viewMode3D.AdditionalViewModeItems.Any(i => i.Id == "ViewPositions"))
			{
				ViewMode3D.AddViewPositionsItem(viewMode3D.AdditionalViewModeItems);
			}
			if (!viewMode3D.AdditionalViewModeItems.Any(i => i.Id == "CoordinatesOrigin"))
			{
				ViewMode3D.AddCoordinatesOriginItem(viewMode3D.AdditionalViewModeItems);
			}
			// The migrations above change the scene while loading, so the undo history is cleared
			// here to keep them from being undone as user edits.
			ActionStack.Clear();
		}

		/// <summary>
		/// Gets the semantic name defined in the xaml resources or semantic if resource wasn't found.
		/// </summary>
		/// <param name="semantic">The semantic.</param>
		/// <returns>
		/// The semantic name defined in the xaml resources or semantic if resource wasn't found.
		/// </returns>
		public string GetSemanticName(string semantic)
		{
			// A null semantic is looked up as the empty string, and an unknown semantic returns
			// itself.
			if (semantic == null)
				semantic = string.Empty;
			string ret = string.Empty;
			if (!SemanticNames.TryGetValue(semantic, out ret))
				ret = semantic;
			return ret;
		}

		/// <summary>
		/// Gets the node text for the given scene node. If the scene node has no semantic, this method returns <see cref="LorsaRa.Modelling.Scene.ISceneItem.Name"/>.
		/// </summary>
		/// <param name="sceneNode">The scene node.</param>
		/// <param name="context">The context.</param>
		/// <returns>
		/// Node text to be displayed in the project referenced scene and in the treeview for the item.
		/// </returns>
		public string GetNodeText(ISceneNode<Vector3> sceneNode, string context = null)
		{
			if (sceneNode == null)
				return null;
			// Nodes with no semantic, or a semantic without a text method, show their Name.
			var semantic = sceneNode.Semantic();
			if (string.IsNullOrEmpty(semantic))
				return sceneNode.Name;
			Func<ISceneNode<Vector3>, Project, string, string> method;
			if (NodeToTextMethods.TryGetValue(semantic, out method))
				return method(sceneNode, this, context);
			return sceneNode.Name;
		}

		/// <summary>
		/// Clears this project. Sets all inner references to null.
		/// </summary>
		public void Clear()
		{
			// The public setters run first so that change notifications are raised. The fields are
			// cleared afterwards, which leaves the instance unusable, since many members
			// dereference them.
			this.Supplier = null;
			this.Customer = null;
			this.Address = null;

			_address = null;
			_sceneLayers = null;
			ReportSettings = null;
			_factoryProvider = null;
			_selectedItems = null;
			_semanticNames = null;
			_semanticPriorities = null;
			_groupedSemantics = null;
			_projectItem = null;
			_actionStack = null;
			_nodeToTextMethods = null;
			_usedCADFiles = null;
		}

		/// <summary>
		/// Called when a property is changed.
		/// </summary>
		/// <param name="e">The <see cref="System.ComponentModel.PropertyChangedEventArgs"/> instance containing the event data.</param>
		protected override void DoOnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
		{
			base.DoOnPropertyChanged(e);
			// While the stack is suppressed (for example during CreateInitialized or some
			// migrations), changes are only raised and not recorded.
			if (_actionStack.IsSuppresed)
				return;
			// Changes coming from report settings, the 3D view mode or the plugin list are not
			// recorded, because recording them resets the history and a later Redo crashes.
			var sender = (e as SubPropertyChangedEventArgs)?.Sender;
			if (sender == _reportSettings ||
				sender is ViewMode3D ||
				sender is PluginList)
				return; // Resets history => crash when using Redo
			// Adding or removing a scene node is recorded as its own list action on the innermost
			// scene node parent. An add stores the node's current index in the parent, and a
			// remove stores the index it had before removal, so undo can put the node back in
			// place.
			IndexedItemsChangedEventArgs<int> subArgs = e.LastSubArguments() as IndexedItemsChangedEventArgs<int>;
			if (subArgs != null)
			{
				if (subArgs.Change == ItemsChanges.Add || subArgs.Change == ItemsChanges.Remove)
				{
					if (subArgs.NewValue is ISceneNode<Vector3> || subArgs.OldValue is ISceneNode<Vector3>)
					{
						ISceneNode<Vector3> parent = null;
						// The loop keeps the last scene node among the sub-senders, which is the
						// closest parent of the changed list.
						foreach (object item in e.SubSenders())
						{
							if (item is ISceneNode<Vector3>)
							{
								parent = item as ISceneNode<Vector3>;
							}
						}
						if (parent != null)
						{
							if (subArgs.Change == ItemsChanges.Add)
							{
								_actionStack.Add(new SceneNodeListChangeAction(parent, subArgs.NewValue as ISceneNode<Vector3>, parent.Children.IndexOf(subArgs.NewValue as ISceneNode<Vector3>), true));
							}
							else
							{
								_actionStack.Add(new SceneNodeListChangeAction(parent, subArgs.OldValue as ISceneNode<Vector3>, subArgs.OldIndex, false));
							}
							return;
						}
					}
				}
			}
			// Any other change, including a node list change with no scene node parent found,
			// falls back to a generic action built from the event.
			_actionStack.AddActionFromEvent(this, e);
		}

		private void OnSelectedItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
		}

		/// <summary>
		/// Initializes the grouped semantics for dxf export.
		/// </summary>
		private void InitGroupedSemantics()
		{
			_groupedSemantics.Add("Object");
			_groupedSemantics.Add("RoomObject");
			_groupedSemantics.Add("RoomCutout");
			_groupedSemantics.Add("EvaluatedPointsGroup");
			_groupedSemantics.Add("Wall");
			_groupedSemantics.Add("BuildingGeometry");
			_groupedSemantics.Add("RemovedPart");
			_groupedSemantics.Add("AddedPart");
			_groupedSemantics.Add("SolarTube");
			_groupedSemantics.Add("Text");
		}

		/// <summary>
		/// Init semantic name priority to display the scene graph in the right order.
		/// </summary>
		private void InitSemanticPriorities()
		{
			// Object sorts with the highest priority, and BuildingGeometry and Wall with the
			// lowest.
			_semanticPriorities["Object"] = int.MaxValue;
			_semanticPriorities["BuildingGeometry"] = int.MinValue;
			_semanticPriorities["Wall"] = int.MinValue;
			_semanticPriorities["EvaluatedPointsGroup"] = -10;
		}

		/// <summary>
		/// Init dictionary of semantic names.
		/// </summary>
		private void InitSemanticNames()
		{
			SemanticNames["Area"] = Resources.Areas;
			SemanticNames["Object"] = Resources.GeneralObjects;
			SemanticNames["EvaluatedPointsGroup"] = Resources.EvaluatedPointsGroups;
			SemanticNames["Wall"] = Resources.Walls;
			SemanticNames["Ceiling"] = Resources.Walls;
			SemanticNames["Floor"] = Resources.Walls;
			SemanticNames["EvaluatedPoint"] = Resources.EvaluatedPoints;
			SemanticNames["Room"] = Resources.Rooms;
			SemanticNames["BuildingGeometry"] = Resources.BuildingGeometry;
			SemanticNames["Building"] = Resources.Building;
			SemanticNames["Level"] = Resources.Level;
			SemanticNames["Opening"] = Resources.Openings;
			SemanticNames["SolarTube"] = Resources.SolarTubes;
			SemanticNames["RoomObject"] = Resources.RoomObjects;
			SemanticNames["RoomCutout"] = Resources.RoomCutouts;
			SemanticNames["Apartment"] = Resources.Apartments;
			SemanticNames["Text"] = Resources.Texts;
			SemanticNames["Dxf"] = "DXF";
			SemanticNames["AddedPart"] = Resources.AddedParts;
			SemanticNames["RemovedPart"] = Resources.RemovedParts;

		}

		/// <summary>
		/// Initializes the node to text methods.
		/// </summary>
		private void InitNodeToTextMethods()
		{
			NodeToTextMethods["EvaluatedPointsGroup"] = BuildingDesign.EvaluatedPointsGroups.Helper.GetFormatedName;
			NodeToTextMethods["Level"] = GetFormatedName;
			NodeToTextMethods["Room"] = GetFormatedName;
			NodeToTextMethods["Apartment"] = GetFormatedName;
			NodeToTextMethods["Building"] = GetFormatedName;
		}

		private static AddressWithCountry CreateInitializedAddress(string countryCode = null)
		{
			if (countryCode == null)
			{
				// When no country code is given, the address defaults to "CZ".
				countryCode = "CZ";
			}
			return new AddressWithCountry(new MultiCulture<string>(), new MultiCulture<string>(), null, countryCode);
		}

		private static string GetFormatedName(ISceneNode<Vector3> sceneNode, Project project, string context)
		{
			return BuildingDesign.Helper.GetNameWithPosition(sceneNode);
		}

		private static void FixCameraTransformation(ICameraNode<Vector3> camera, IBoundingBox<Vector3> boundingBox)
		{
			if (camera is PerspectiveCameraNode perspective)
			{
				// The view is set again from its own position and directions so the camera's
				// transformation is rebuilt. User views are also zoomed to the scene's XY extent
				// when a bounding box is given.
				perspective.SetView(perspective.Position, perspective.LookDirection, perspective.UpDirection);
				if (boundingBox != null)
				{
					perspective.Zoom(boundingBox, Vector3.Zero, SizeModes3D.XY, 1);
				}
			}
		}
		#endregion Methods

		/// <summary>
		/// Creates and fills instances of the <see cref="BuildingDesign.Project.Project"/> class during deserialization.
		/// </summary>
		public class Activator : LorsaRa.Data.Project.Project.Activator
		{
			/// <summary>
			/// Creates a new project instance.
			/// </summary>
			/// <param name="data">Deserialization data.</param>
			/// <returns>New project.</returns>
			public override object CreateObject(IDeserializationData data)
			{
				return new Project();
			}

			/// <summary>
			/// Fills the project properties from the deserialization data.
			/// </summary>
			/// <param name="data">Deserialization data.</param>
			/// <param name="item">The project to fill.</param>
			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				Project project = item as Project;
				project._reportSettings = data.GetPropertyValue<ReportSettings>(nameof(ReportSettings), null);
				// A missing or null saved address is replaced by a new default address, so Address
				// is never null after loading.
				AddressWithCountry address = data.GetPropertyValue<AddressWithCountry>(nameof(Address), CreateInitializedAddress());
				if (address != null)
					project._address = address;
				else
					project._address = CreateInitializedAddress();
				project._contractNumber = data.GetPropertyValue<string>(nameof(ContractNumber), null);
				object[] selectedItems = data.GetPropertyValue<object[]>(nameof(SelectedItems), null);
				if (!selectedItems.IsNull())
				{
					foreach (object selectedItem in selectedItems)
						project.SelectedItems.Add(selectedItem);
				}
				project._projectItem = data.GetPropertyValue<ProjectItem>("ProjectItem", null);
				NamedUri[] usedCADFiles = data.GetPropertyValue<NamedUri[]>(nameof(UsedCADFiles), null);
				if (!usedCADFiles.IsNullOrEmpty())
					project._usedCADFiles.Add(usedCADFiles);
				// The sub-change registrations let changes inside the report settings and the
				// address reach this project's change handling. The fields are set directly above,
				// which keeps the setters' change handling from running during loading.
				project.RegisterSubChange(true, project._reportSettings, nameof(ReportSettings));
				project.RegisterSubChange(true, project._address, nameof(Address));
			}
		}
	}
}
