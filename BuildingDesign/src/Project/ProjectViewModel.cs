/*
 * Runs the editing screen of one building project: setting a project as the model builds a scene
 * editor, the manipulators and node factories, the tree, the light computation objects and the
 * plugin services, and hooks the selection and scene events, while the previous project is
 * unhooked first. Named commands registered in InitCommands route to handlers that either run a
 * wizard through StartFactory or add nodes inside an action-stack transaction, then call
 * OnNodeCreated so the node's changes are followed and the layers and current nodes are refreshed.
 * Manipulators share one observer list; StopManipulators turns off all of them but the trackball,
 * snapper and selector, and UpdateEnabledSnapTypes picks what the snapper may snap to from which
 * of them are on. The current area, building, level, room and room-or-area are kept as notifying
 * properties that feed the status bar, the results overview and the view mode editor.
 */
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Properties;
using LorsaRa.Common;
using LorsaRa.Common.Actions;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.WPF;
using LorsaRa.Modelling.IO;
using LorsaRa.Modelling.Scene.Animations;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.PropertyDefinitions;
using BuildingDesign.CAD;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using BuildingDesign.Computations;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.Plugin;
using BuildingDesign.Project.Tree;
using BuildingDesign.PropertyProviders;
using BuildingDesign.Services;

using ncs = System.Collections.Specialized;
using sw = System.Windows;

namespace BuildingDesign.Project;

public partial class ProjectViewModel : SimpleViewModelBase<Project>, IWeakEventListener 
{
    #region Constants and static data

    /// <summary>
    /// Duration of the camera and node animations, in milliseconds.
    /// </summary>
    public const int LongAnimationTime = 500;

    /// <summary>
    /// Delays, in milliseconds, after which the dimensions, the overlay and the results overview
    /// are rebuilt; a burst of changes within the delay rebuilds them once.
    /// </summary>
    public static int DimensionsRegenerationDelay { get; set; } = 300;
    /// <summary>
    /// These delays are static and settable, so a new value applies to every project view model at
    /// once, including ones made later.
    /// </summary>
    public static int OverlayUpdateDelay { get; set; } = 300;
    public static int ResultsOverviewRegenerationDelay { get; set; } = 500;

    #region Command names
    /// <summary>
    /// Each constant holds its own identifier through nameof, so the key used to register a command
    /// in InitCommands and the key used to find it elsewhere always match; renaming a constant
    /// changes the command's key.
    /// </summary>
    public const string AddRoom = nameof(AddRoom);
    public const string AddArea = nameof(AddArea);
    public const string AddBuilding = nameof(AddBuilding);
    public const string AddLevel = nameof(AddLevel);
    public const string AddApartment = nameof(AddApartment);
    public const string AddBuildingGeometry = nameof(AddBuildingGeometry);
    public const string AddRoof = nameof(AddRoof);
    public const string AddCeiling = nameof(AddCeiling);
    public const string AddEvaluatedPointsGroup = nameof(AddEvaluatedPointsGroup);
    public const string AddEvaluatedPoint = nameof(AddEvaluatedPoint);
    public const string AddRectangleOpeningToWall = nameof(AddRectangleOpeningToWall);
    public const string AddRectangleOpeningToCeiling = nameof(AddRectangleOpeningToCeiling);
    public const string Compute = nameof(Compute);
    public const string ShowComputationOverview = nameof(ShowComputationOverview);
    public const string Print = nameof(Print);
    public const string ZoomSelectedNodes = nameof(ZoomSelectedNodes);
    public const string SetCameraViewFront = nameof(SetCameraViewFront);
    public const string SetCameraViewRight = nameof(SetCameraViewRight);
    public const string SetCameraViewTop = nameof(SetCameraViewTop);
    public const string CreateGridNodeObject = nameof(CreateGridNodeObject);
    public const string ConvertToRoomObject = nameof(ConvertToRoomObject);
    public const string ConvertToRoomCutout = nameof(ConvertToRoomCutout);
    public const string ConvertToRemovedPart = nameof(ConvertToRemovedPart);
    #endregion

    /// <summary>
    /// Context menu entries the plugins offer on rooms, areas and evaluated points groups.
    /// </summary>
    public static readonly ContextMenuCommandItemData AddEvaluatedPointsGroupCommandItem =
        ContextMenuCommandItemData.CreateForNode(node => node.IsRoomOrArea(), AddEvaluatedPointsGroup, "EvaluatedPointsGroup", false);
    /// <summary>
    /// Unlike the add-group entry, which offers itself only on rooms and areas, these four entries
    /// use IsEvaluatedPointsHolder, so they also appear on groups and on single evaluated points;
    /// they also pass true as the last argument where the add-group entry passes false.
    /// </summary>
    public static readonly ContextMenuCommandItemData ExportEvaluatedPointsToCADCommandItem =
        ContextMenuCommandItemData.CreateForNode(IsEvaluatedPointsHolder, "ExportEvaluatedPointsToCAD", "EvaluatedPointsGroup", true);
    public static readonly ContextMenuCommandItemData ExportEvaluatedPointsToDXFCommandItem =
        ContextMenuCommandItemData.CreateForNode(IsEvaluatedPointsHolder, "ExportEvaluatedPointsToDXF", "EvaluatedPointsGroup", true);
    public static readonly ContextMenuCommandItemData FindEvaluatedPointsWithLowValuesCommandItem =
        ContextMenuCommandItemData.CreateForNode(IsEvaluatedPointsHolder, "FindEvaluatedPointsWithLowValues", "EvaluatedPointsGroup", true);
    public static readonly ContextMenuCommandItemData FindEvaluatedPointsWithHighValuesCommandItem =
        ContextMenuCommandItemData.CreateForNode(IsEvaluatedPointsHolder, "FindEvaluatedPointsWithHighValues", "EvaluatedPointsGroup", true);

    /// <summary>
    /// Semantics of generated nodes that may still be dragged in the tree, and whose properties
    /// may still be edited.
    /// </summary>
    public static readonly HashSet<string> DragableWhenGeneratedSemantics = new HashSet<string>();
    public static readonly HashSet<string> EditableWhenGeneratedSemantics = new HashSet<string>();

    /// <summary>
    /// The offset by which a node of a semantic is moved when it is pasted beside the copied one.
    /// </summary>
    public static readonly Dictionary<string, Vector3> CopyPasteOffsets = new Dictionary<string, Vector3>();

    /// <summary>
    /// These sets use the default string comparer, so a semantic matches only by exact,
    /// case-sensitive spelling.
    /// </summary>
    static readonly HashSet<string> _canCreateBlockSemantics = new HashSet<string> { "Object" };
    static readonly HashSet<string> _semanticsAllowedToAddManipulationPoints = new HashSet<string>
        { "Room", "BuildingGeometry", "Object", "Opening", "EvaluatedPointsGroup", "RemovedPart", "AddedPart" };

    /// <summary>
    /// Matches the node's semantic against four exact strings; any other semantic, including a null
    /// one, gives false. For example a "Wall" node gives false and an "EvaluatedPoint" node gives
    /// true.
    /// </summary>
    static bool IsEvaluatedPointsHolder(ISceneNode<Vector3> node)
    {
        var semantic = node.Semantic();
        return semantic is "EvaluatedPointsGroup" or "EvaluatedPoint" or "Room" or "Area";
    }

    #endregion

    #region Fields

    /// <summary>
    /// The services handed to the constructor, kept for the whole life of the view model across
    /// every project it shows.
    /// </summary>
    ICADDrawingService _cadDrawingService;
    IModelImportService _modelImportService;
    IModelExportService _modelExportService;
    IClipboardService _clipboardService;
    IEvaluatedPointsGroupsExportService _evaluatedPointsGroupsExportService;
    IRoomLookupService _roomLookupService;

    /// <summary>
    /// Made anew in OnModelChanged for each project and null until the first one is set, which is
    /// why the properties reading from it use null-conditional access.
    /// </summary>
    ProjectSceneEditor _sceneEditor;
    /// <summary>
    /// The trackball and every manipulator live in this list; its changes raise OnObserversChanged,
    /// hooked in the constructor, and StopManipulators and UpdateEnabledSnapTypes read it.
    /// </summary>
    readonly NotifyChangeList<ObserverBase<Vector3>> _observers = new NotifyChangeList<ObserverBase<Vector3>>();
    Trackball _trackball;
    Translator _translator;
    Snapper _snapper;
    ISceneNode<Vector3> _axisNode;
    /// <summary>
    /// One manager for the view model's whole life; its added and done events are hooked once in
    /// the constructor.
    /// </summary>
    readonly AnimationManager _animationManager = new AnimationManager();

    ActionStack.NewTransactionRecord _actionTransaction;
    ActionStack.NewTransactionRecord _factoryAction;
    /// <summary>
    /// Holds the handle returned by SuppressBVHRegeneration on the scene manager of the current
    /// editor; it is assigned in OnModelChanged.
    /// </summary>
    IDisposable _bvhRegenerationSuppressHelper;

    /// <summary>
    /// As hash sets, adding a node that is already present changes nothing, so repeated changes to
    /// one building or opening leave a single entry.
    /// </summary>
    readonly HashSet<ISceneNode<Vector3>> _buildingsToRegenerate = new HashSet<ISceneNode<Vector3>>();
    readonly HashSet<ISceneNode<Vector3>> _openingsToRegenerate = new HashSet<ISceneNode<Vector3>>();
    readonly HashSet<GridNodeOnSurfaceFactory> _manipulatedGridNodeOnSurfaceFactories = new HashSet<GridNodeOnSurfaceFactory>();
    readonly HashSet<ISceneNode<Vector3>> _hiddenFillNodes = new HashSet<ISceneNode<Vector3>>();
    readonly HashSet<string> _hiddenSemantics = new HashSet<string>();
    readonly List<ISceneNode<Vector3>> _ignoredNodesCache = new List<ISceneNode<Vector3>>();
    /// <summary>
    /// Maps a node semantic to a list of handlers, each called with this view model, the changed
    /// node and the change arguments, so several handlers can serve one semantic.
    /// </summary>
    readonly Dictionary<string, List<Action<ProjectViewModel, ISceneNode<Vector3>, PropertyChangedEventArgs>>> _propertyChangedHandlers =
        new Dictionary<string, List<Action<ProjectViewModel, ISceneNode<Vector3>, PropertyChangedEventArgs>>>();

    Vector2? _cursorPosition;
    IBoundingBox<Vector3> _cameraZoomBoundingBox;
    ISceneNode<Vector3> _lastSelectedNode;
    bool _disableZoomAnimation;
    bool _skipManipulatorPropertyChange;
    bool _skipManipulationNodesUpdate;
    bool _skipSelectedNodesChange;
    bool _canExecuteManipulator;
    bool _canRemoveSelectedItems;
    bool _canExportEvaluatedPointsGroupToCad;

    Dictionary<MenuGroup, List<ToolBarCommands>> _commandGroups = new Dictionary<MenuGroup, List<ToolBarCommands>>();
    readonly List<ContextMenuCommandItemData> _contextMenuCommands = new List<ContextMenuCommandItemData>();
    readonly List<IViewModel> _statusBarViewModels = new List<IViewModel>();
    SelectedItemsViewModel _selectedItemsViewModel;
    AreaSizeViewModel _currentAreaSizeViewModel;
    AreaCursorPositionViewModel _currentAreaPositionViewModel;
    ResultsOverviewViewModel _resultsViewModel;
    ViewModeEditorViewModel _viewModeEditorViewModel;

    LightCalculator _lightCalculator;
    LightSceneListener _lightSceneListener;
    DispatcherTimer _propertiesControlValueTimer;

    /// <summary>
    /// One cancellation source per delayed job (message clearing, dimensions, overlay and results
    /// overview), so each kind of job can be cancelled without touching the others.
    /// </summary>
    CancellationTokenSource _messageClearCancellationTokenSource;
    CancellationTokenSource _dimensionsCancellationTokenSource;
    CancellationTokenSource _overlayUpdateCancellationTokenSource;
    CancellationTokenSource _resultsOverviewCancellationTokenSource;

    object _selectedItem;
    bool _isManipulatingOn;
    string _manipulatorMessage;
    ObservableWithStateMachine<Vector3> _activeFactory;
    ISceneNode<Vector3> _currentArea;
    ISceneNode<Vector3> _currentBuilding;
    ISceneNode<Vector3> _currentLevel;
    Room.Room _currentRoom;
    ISceneNode<Vector3> _currentRoomOrArea;
    object _propertiesControlSelectedItem;
    bool _propertiesControlReadOnly;
    Computations.ComputationProgressViewModel _computationViewModel;
    bool _isDrawingWindow;
    TreeViewModel _treeViewModel;

    #endregion

    #region Constructors

    /// <summary>
    /// The services come from the application's service provider; the view model is made once
    /// for each open project, which is then set as its <see cref="SimpleViewModelBase{T}.Model"/>.
    /// </summary>
    public ProjectViewModel(ICADDrawingService cadDrawingService, IModelImportService modelImportService, IModelExportService modelExportService,
        IClipboardService clipboardService, IEvaluatedPointsGroupsExportService evaluatedPointsGroupsExportService, IRoomLookupService roomLookupService)
    {
        // The services may be null: the CAD drawing service and the CAD provider instance are
        // checked below before their events are hooked.
        _cadDrawingService = cadDrawingService;
        _modelImportService = modelImportService;
        _modelExportService = modelExportService;
        _clipboardService = clipboardService;
        _evaluatedPointsGroupsExportService = evaluatedPointsGroupsExportService;
        _roomLookupService = roomLookupService;

        // The property has only a getter, so it can be set only here; it is made once, with its
        // default providers, and kept across projects.
        BaseAndHostPropertiesProvider = new BaseAndHostPropertiesProvider();
        BaseAndHostPropertiesProvider.AddDefaultProviders();
        // Hooked before AddManipulators runs in OnModelChanged, so OnObserversChanged sees the
        // trackball and every manipulator as each is added.
        _observers.CollectionChanged += OnObserversChanged;
        _animationManager.AnimationDone += OnAnimationDone;
        _animationManager.AnimationAdded += OnAnimationAdded;
        // The view model listens to its own NodePasted event; subscribed here first, this handler
        // runs before any handler added later, since a multicast event calls its handlers in the
        // order they were added.
        NodePasted += OnNotePastedWhenMultiselect;

        // Made here but not started; once started it ticks every 100 milliseconds and calls
        // OnPropertiesControlValueTimer.
        _propertiesControlValueTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _propertiesControlValueTimer.Tick += OnPropertiesControlValueTimer;

        // The three status-bar view models are made once and outlive any project: OnModelChanged
        // only swaps the project of the selection view model, and CurrentRoomOrArea sets the area
        // of the other two.
        _selectedItemsViewModel = new SelectedItemsViewModel();
        _currentAreaSizeViewModel = new AreaSizeViewModel();
        _currentAreaPositionViewModel = new AreaCursorPositionViewModel();
        _statusBarViewModels.Add(_selectedItemsViewModel);
        _statusBarViewModels.Add(_currentAreaSizeViewModel);
        _statusBarViewModels.Add(_currentAreaPositionViewModel);

        // Hooked only when a CAD drawing service was given; without it the view model gets no
        // drawing-change notices.
        if (_cadDrawingService != null)
            _cadDrawingService.CADDrawingChanged += OnCADDrawingChanged;
        if (CADProvider.Instance != null)
            CADProvider.Instance.Attached += OnCadProviderAttached;
        // The weak event manager keeps the static settings object from holding this view model
        // alive; the empty property name subscribes to every property change, which arrives
        // through IWeakEventListener.ReceiveWeakEvent.
        PropertyChangedEventManager.AddListener(ApplicationSettings.Instance, this, string.Empty);
    }

    #endregion

    #region Events

    /// <summary>
    /// NodeCreated, NodeRemoving and NodePasted are raised by OnNodeCreated, OnNodeRemoving and
    /// OnNodePasted, each after the node's semantic changes are registered or unregistered.
    /// </summary>
    public event EventHandler<SceneNodeEventArgs> NodeCreated;
    public event EventHandler<SceneNodeEventArgs> NodeRemoving;
    public event EventHandler<SceneNodePastedEventArgs> NodePasted;
    public event EventHandler<WizardEventArgs> WizardFinished;
    public event EventHandler<GeneratingDimensionsEventArgs> GeneratingDimensions;
    public event EventHandler ClipboardCopy;
    public event EventHandler<ValueEventArgs<IEvaluatedPointsGroup>> EvaluatedPointsGroupExportedToCAD;

    #endregion

    #region Properties

    public ProjectSceneEditor SceneEditor => _sceneEditor;

    /// <summary>
    /// Null while no project is set, as the editor is.
    /// </summary>
    public ISceneManager<Vector3> SceneManager => _sceneEditor?.SceneManager;

    public IList<ObserverBase<Vector3>> Observers => _observers;

    public Snapper Snapper => _snapper;

    public Translator Translator => _translator;

    public AnimationManager AnimationManager => _animationManager;

    public LightCalculator LightCalculator => _lightCalculator;

    public LightSceneListener LightSceneListener => _lightSceneListener;

    public BaseAndHostPropertiesProvider BaseAndHostPropertiesProvider { get; }

    public ResultsOverviewViewModel ResultsOverviewViewModel => _resultsViewModel;

    /// <summary>
    /// Switches the items of the project's view mode.
    /// </summary>
    public ViewModeEditorViewModel ViewModeEditorViewModel => _viewModeEditorViewModel;

    public SelectedItemsViewModel SelectedItemsViewModel => _selectedItemsViewModel;

    /// <summary>
    /// The view models shown in the status bar: the selection, and the size of and the cursor in
    /// the current room or area.
    /// </summary>
    public IList<IViewModel> StatusBarViewModels => _statusBarViewModels;

    public Dictionary<MenuGroup, List<ToolBarCommands>> CommandGroups => _commandGroups;

    public HashSet<string> CommandsNotAddedToMenus { get; } = new HashSet<string>();

    public List<string> ModelFactoryCommands { get; } = new List<string>();

    public IList<ContextMenuCommandItemData> ContextMenuCommands => _contextMenuCommands;

    /// <summary>
    /// The services of the project: the node validation and what the active plugins add.
    /// </summary>
    public ServiceCollection ServiceCollection { get; private set; }

    public IServiceProvider ServiceProvider { get; private set; }

    public TreeViewModel TreeViewModel
    {
        get { return _treeViewModel; }
        // The second argument tells SetValue whether the value differs: by reference for objects,
        // and by value for the bools and strings of the other properties, since C# compares
        // strings by content.
        set { SetValue(nameof(TreeViewModel), _treeViewModel != value, value, ref _treeViewModel); }
    }

    public object SelectedItem
    {
        get { return _selectedItem; }
        set { SetValue(nameof(SelectedItem), _selectedItem != value, value, ref _selectedItem); }
    }

    public bool IsManipulatingOn
    {
        get { return _isManipulatingOn; }
        set { SetValue(nameof(IsManipulatingOn), _isManipulatingOn != value, value, ref _isManipulatingOn); }
    }

    public string ManipulatorMessage
    {
        get { return _manipulatorMessage; }
        set { SetValue(nameof(ManipulatorMessage), _manipulatorMessage != value, value, ref _manipulatorMessage); }
    }

    /// <summary>
    /// The factory or state machine manipulator now working; one that got disabled meanwhile is
    /// dropped when asked for.
    /// </summary>
    public ObservableWithStateMachine<Vector3> ActiveFactory
    {
        get
        {
            // Reading this property can change it: a factory that is no longer enabled is cleared
            // through the setter, so a change notice fires from inside the getter and the caller
            // gets null.
            if (_activeFactory != null && !_activeFactory.IsEnabled)
                ActiveFactory = null;
            return _activeFactory;
        }
        set { SetValue(nameof(ActiveFactory), _activeFactory != value, value, ref _activeFactory); }
    }

    public ISceneNode<Vector3> CurrentArea
    {
        get { return _currentArea; }
        set
        {
            // The old value is read before SetValue overwrites the field, so OnCurrentAreaChanged
            // receives both; it runs only when SetValue reports that the value was set.
            var oldValue = _currentArea;
            if (SetValue(nameof(CurrentArea), oldValue != value, value, ref _currentArea))
                OnCurrentAreaChanged(oldValue, value);
        }
    }

    public ISceneNode<Vector3> CurrentBuilding
    {
        get { return _currentBuilding; }
        set { SetValue(nameof(CurrentBuilding), _currentBuilding != value, value, ref _currentBuilding); }
    }

    public ISceneNode<Vector3> CurrentLevel
    {
        get { return _currentLevel; }
        set { SetValue(nameof(CurrentLevel), _currentLevel != value, value, ref _currentLevel); }
    }

    public Room.Room CurrentRoom
    {
        get { return _currentRoom; }
        set
        {
            // Same pattern as CurrentArea: the old room is captured first and OnCurrentRoomChanged
            // runs only on a real change.
            var oldValue = _currentRoom;
            if (SetValue(nameof(CurrentRoom), oldValue != value, value, ref _currentRoom))
                OnCurrentRoomChanged(oldValue, value);
        }
    }

    /// <summary>
    /// The current room, else the current area: the place new objects go, the status bar and the
    /// results overview show and the computations run in.
    /// </summary>
    public ISceneNode<Vector3> CurrentRoomOrArea
    {
        get { return _currentRoomOrArea; }
        set
        {
            // Only on a real change are the size and cursor view models and the results overview
            // pointed at the new node; each is null-checked, and the results view model exists
            // only once a project has been set.
            if (SetValue(nameof(CurrentRoomOrArea), _currentRoomOrArea != value, value, ref _currentRoomOrArea))
            {
                if (_currentAreaSizeViewModel != null)
                    _currentAreaSizeViewModel.Area = value;
                if (_currentAreaPositionViewModel != null)
                    _currentAreaPositionViewModel.Area = value;
                if (_resultsViewModel != null)
                    _resultsViewModel.Model = value;
            }
        }
    }

    /// <summary>
    /// What the properties control shows: the selected item, a proxy of several, or an editor.
    /// </summary>
    public object PropertiesControlSelectedItem
    {
        get { return _propertiesControlSelectedItem; }
        set { SetValue(nameof(PropertiesControlSelectedItem), _propertiesControlSelectedItem != value, value, ref _propertiesControlSelectedItem); }
    }

    public bool PropertiesControlReadOnly
    {
        get { return _propertiesControlReadOnly; }
        set { SetValue(nameof(PropertiesControlReadOnly), _propertiesControlReadOnly != value, value, ref _propertiesControlReadOnly); }
    }

    /// <summary>
    /// The progress of the running computation; null when none runs.
    /// </summary>
    public Computations.ComputationProgressViewModel ComputationViewModel
    {
        get { return _computationViewModel; }
        set { SetValue(nameof(ComputationViewModel), _computationViewModel != value, value, ref _computationViewModel); }
    }

    /// <summary>
    /// True while an opening is drawn in a wall.
    /// </summary>
    public bool IsDrawingWindow
    {
        get { return _isDrawingWindow; }
        set { SetValue(nameof(IsDrawingWindow), _isDrawingWindow != value, value, ref _isDrawingWindow); }
    }

    public bool WillUpdateOverlay { get; set; }

    public bool WillRegenerateDimensions { get; set; }

    public bool WillUpdateMinMaxIllumination { get; set; }

    #endregion

    #region Model

    /// <summary>
    /// Shows the new project: the scene editor with its render window, the manipulators and
    /// factories, the tree, the light computation and the plugins of the project.
    /// </summary>
    protected override void OnModelChanged(Project newValue, Project oldValue)
    {
        base.OnModelChanged(newValue, oldValue);
        // The old project is unhooked before anything of the new one is built: its two selection
        // handlers, the weak plugin listener, its scene registration (RegisterSceneChanges with
        // false) and the DXF file watchers, so it stops driving this view model.
        if (oldValue != null)
        {
            oldValue.SelectedItems.CollectionChanged -= OnSelectedItemsChanged;
            oldValue.SelectedItems.CollectionChanged -= OnSelectionChanged;
            if (oldValue.ActivePlugins() is PluginList oldPlugins)
                CollectionChangedEventManager.RemoveListener(oldPlugins, this);
            RegisterSceneChanges(oldValue, false);
            _selectedItemsViewModel.Project = null;
            _cadDrawingService?.ClearDxfWatchers();
        }
        // With no new project the method ends here, and the editor, manipulators and light objects
        // of the old project stay in their fields.
        if (newValue == null)
            return;

        // The light calculator, the light scene listener and the results overview are made fresh
        // for each project; the listener's three events are hooked to handlers of this view model.
        _lightCalculator = new LightCalculator(this);
        _lightSceneListener = new LightSceneListener();
        _lightSceneListener.MarkNodeComputationObsolete += OnLightSceneListenerMarkNodeComputationObsolete;
        _lightSceneListener.ClearNodeComputation += OnLightSceneListenerClearNodeComputation;
        _lightSceneListener.UpdateViewModeMinMaxIllumination += OnLightSceneListenerUpdateViewModeMinMaxIllumination;
        _resultsViewModel = new ResultsOverviewViewModel(newValue);
        _selectedItemsViewModel.Project = newValue;

        _sceneEditor = new ProjectSceneEditor(this);
        // The project's view mode takes this editor as its host and, from now on, rebuilds itself
        // when its items are switched (the plugins' items added below too).
        newValue.ViewMode3D().ProjectViewModel = this;
        // The working plane comes from the project; only when it is a scene node does it get an
        // axis node.
        _sceneEditor.WorkingPlane = newValue.WorkingPlane();
        if (_sceneEditor.WorkingPlane is ISceneNode<Vector3> workingPlane)
            AddWorkingPlaneAxisNode(workingPlane);
        // Right and middle button releases share one handler; the left button's press and release
        // and the right button's press each have their own.
        _sceneEditor.SceneViewerMouseLeftButtonUp += OnSceneViewerMouseLeftButtonUp;
        _sceneEditor.SceneViewerMouseLeftButtonDown += OnSceneViewerMouseLeftButtonDown;
        _sceneEditor.SceneViewerMouseRightButtonUp += OnSceneViewerMouseButtonUp;
        _sceneEditor.SceneViewerMouseMiddleButtonUp += OnSceneViewerMouseButtonUp;
        _sceneEditor.SceneViewerMouseRightButtonDown += OnSceneViewerMouseRightButtonDown;
        _sceneEditor.PropertyChanged += OnSceneViewerPropertyChanged;
        // From here on, selection and highlighting in the scene manager are followed; the same
        // selected-nodes collection is what the translator is given to move in AddManipulators.
        _sceneEditor.SceneManager.SelectedNodes.CollectionChanged += OnSelectedNodesChanged;
        _sceneEditor.SceneManager.HighlightedNodes.CollectionChanged += OnHighlightedNodesChanged;
        // The handle is kept in a field so the suppression stays tied to this editor's scene
        // manager.
        _bvhRegenerationSuppressHelper = _sceneEditor.SceneManager.SuppressBVHRegeneration();

        // _snapper is assigned inside AddManipulators, so the snapper lines below must follow this
        // call; before it the field is null for the first project.
        AddManipulators();
        _snapper.PropertyChanged += OnSnapperPropertyChanged;
        // The snapper takes its node selection index and its hit-test filter from methods of this
        // view model.
        _snapper.SceneNodeIndexGetter = GetNodeSelectionIndex;
        _snapper.Settings.HitTestPredicate = SnapperHitTestPredicate;
        AddNodeFactories();
        AddToggleViewModeItemsCommands();

        // The tree is made after the editor, manipulators and factories, with the new project as
        // its model; assigning TreeViewModel raises a change notice for the view.
        TreeViewModel = new TreeViewModel(this) { Model = newValue };

        // The walls, floors, ceilings, openings, rooms, apartments and building geometry share one
        // handler; levels, removed and added room parts, evaluated points groups and drawings each
        // get their own.
        AddNodePropertyChangedHandler("Room", OnSceneNodePropertyChanged);
        AddNodePropertyChangedHandler("Apartment", OnSceneNodePropertyChanged);
        AddNodePropertyChangedHandler("Wall", OnSceneNodePropertyChanged);
        AddNodePropertyChangedHandler("Floor", OnSceneNodePropertyChanged);
        AddNodePropertyChangedHandler("Ceiling", OnSceneNodePropertyChanged);
        AddNodePropertyChangedHandler("Opening", OnSceneNodePropertyChanged);
        AddNodePropertyChangedHandler("BuildingGeometry", OnSceneNodePropertyChanged);
        AddNodePropertyChangedHandler("Level", OnLevelPropertyChanged);
        AddNodePropertyChangedHandler("RemovedPart", OnRoomPartPropertyChanged);
        AddNodePropertyChangedHandler("AddedPart", OnRoomPartPropertyChanged);
        AddNodePropertyChangedHandler("EvaluatedPointsGroup", OnEvaluatedPointsGroupPropertyChanged);
        AddNodePropertyChangedHandler("Dxf", OnDXFNodePropertyChanged);
        // The DXF drawings of the project are offered for reloading when their files change (the
        // PDF drawings share their semantic, but the DXF reader can't read them again).
        foreach (var dxfNode in Helper.FindSemanticPath(newValue.Scene(), "Dxf", false).Where(n => !string.Equals(System.IO.Path.GetExtension(n.Tag as string), ".pdf", StringComparison.OrdinalIgnoreCase)))
            _cadDrawingService?.StartObservingDxfFile(dxfNode);

        // Handlers run in the order they were added, so on each selection change
        // OnSelectedItemsChanged runs before OnSelectionChanged.
        newValue.SelectedItems.CollectionChanged += OnSelectedItemsChanged;
        newValue.SelectedItems.CollectionChanged += OnSelectionChanged;

        // The plugins already active are replayed as one Add of all of them, with true as the
        // second argument; later changes to the list reach the view model through the weak
        // collection listener.
        var activePlugins = newValue.ActivePlugins();
        if (activePlugins != null)
        {
            CollectionChangedEventManager.AddListener(activePlugins, this);
            OnProjectActivePluginsChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, activePlugins.ToList()), true);
        }
        AddComputationCommands();
        // The services are built once for the view model: a second project keeps the provider made
        // for the first.
        if (ServiceProvider == null)
            InitServices();

        // The current nodes are set before the view mode is rebuilt and before the view mode
        // editor reads CurrentRoomOrArea, which tells it whether the current place is a room
        // (false when there is none).
        UpdateCurrentNodes();
        // Its items were set (or read) before it was joined, so its viewers are built once here.
        newValue.ViewMode3D().ReCreateViewMode();
        _viewModeEditorViewModel = new ViewModeEditorViewModel(CurrentRoomOrArea?.IsRoom() ?? false) { Model = newValue.ViewMode3D() };
        // The results overview is refreshed through a delayed call rather than immediately.
        RegenerateResultsOverviewAfterWhile();
    }

    /// <summary>
    /// Makes the commands of the project: the menus of the file, edit and camera groups, and the
    /// commands that the plugins place in their menus by name.
    /// </summary>
    protected override void InitCommands()
    {
        // The base commands come first, then the command bindings, then the named commands; each
        // Add ties a handler, an optional can-execute test (null gives none) and the name other
        // code looks the command up by, as AddManipulators does with StopManipulating.
        base.InitCommands();
        InitCommandBindings();

        Commands.Add(OnStopManipulating, OnCanStopManipulating, "StopManipulating", Resources.Manipulating_Stop);
        Commands.Add<object>(OnShowComputationOverview, OnCanShowComputationOverview, ShowComputationOverview, Resources.ShowComputationOverview);
        Commands.Add(OnCompute, OnCanCompute, Compute, Resources.StartComputation);
        // The three kinds of computation share OnCanCompute with Compute, so they are enabled and
        // disabled together.
        Commands.Add(OnComputeArtificialIllumination, OnCanCompute, "ComputeArtificialIllumination", Resources.StartArtificialIlluminationCalculation);
        Commands.Add(OnComputeDaylight, OnCanCompute, "ComputeDaylight", Resources.StartDaylightCalculation);
        Commands.Add(OnComputeInsolation, OnCanCompute, "ComputeInsolation", Resources.StartInsolationCalculation);
        Commands.Add(OnToggleResultsOverview, null, "ToggleResultsOverview", Resources.ShowResultsOverview);

        // Most add commands share OnCanAdd; roofs and ceilings have their own tests.
        Commands.Add<object>(OnAddArea, OnCanAdd, AddArea, Resources.AddArea);
        Commands.Add<object>(OnAddBuilding, OnCanAdd, AddBuilding, Resources.AddBuilding);
        Commands.Add<object>(OnAddLevel, OnCanAdd, AddLevel, Resources.AddLevel);
        Commands.Add<object>(OnAddApartment, OnCanAdd, AddApartment, Resources.AddApartment);
        Commands.Add<object>(OnAddBuildingGeometry, OnCanAdd, AddBuildingGeometry, Resources.AddBuildingGeometry);
        Commands.Add<object>(OnAddRoom, OnCanAdd, AddRoom, Resources.AddRoom);
        Commands.Add<object>(OnAddRoof, OnCanAddRoof, AddRoof, Resources.CreateRoof);
        Commands.Add<object>(OnAddCeiling, OnCanAddCeiling, AddCeiling, Resources.CreateCeiling);
        Commands.Add(OnAddMapNode, OnCanAddMapNode, "AddMapNode", Resources.AddMapNode);
        // The imports and the catalog are refused while a manipulator is at work; export depends
        // only on at least one scene node being among the selected items.
        Commands.Add(OnDxfImport, () => !IsManipulatingOn, "DxfImport", Resources.DxfImport);
        Commands.Add(OnPdfImport, () => !IsManipulatingOn, "PdfImport", Resources.PdfImport);
        Commands.Add(OnModelImport, () => !IsManipulatingOn, "ModelImport", Resources.ModelImport);
        Commands.Add(OnModelExport, () => Model.SelectedItems.OfType<ISceneNode<Vector3>>().Any(), "ModelExport", Resources.ModelExport);
        Commands.Add(OnShowModelCatalog, () => !IsManipulatingOn, "ShowModelCatalog", Resources.ModelCatalog);

        // Every opening command, including the one that redraws a room from CAD's neighbour,
        // shares OnCanAddOpening except the redraw command, which has its own test.
        Commands.Add(OnAddRectangleOpeningToWall, OnCanAddOpening, AddRectangleOpeningToWall, Resources.AddOpeningToWall);
        Commands.Add(OnAddRectangleOpeningToCeiling, OnCanAddOpening, AddRectangleOpeningToCeiling, Resources.AddOpeningToCeiling);
        Commands.Add(OnAddRectangleOpening, OnCanAddOpening, "AddRectangleOpening", Resources.AddRectangleOpening);
        Commands.Add(OnAddEllipseOpening, OnCanAddOpening, "AddEllipseOpening", Resources.AddEllipseOpening);
        Commands.Add(OnAddPolygonOpening, OnCanAddOpening, "AddPolygonOpening", Resources.AddPolygonOpening);
        Commands.Add(OnAddCADRectangleOpening, OnCanAddOpening, "AddCADRectangleOpening", Resources.AddOpening);
        Commands.Add(OnAddOpeningOverEntireWall, OnCanAddOpening, "AddOpeningOverEntireWall", Resources.AddOpeningOverEntireWall);
        Commands.Add(OnRedrawRoomFromCAD, OnCanReDrawRoomFromCAD, "RedrawRoomFromCAD", Resources.RedrawFromCAD);

        Commands.Add<object>(OnAddEvaluatedPointsGroup, OnCanAdd, AddEvaluatedPointsGroup, Resources.AddEvaluatedPointsGroup);
        Commands.Add<object>(OnAddEvaluatedPoint, OnCanAdd, AddEvaluatedPoint, Resources.AddEvaluatePoint);
        Commands.Add(OnExportEvaluatedPointsToCAD, OnCanExportEvaluatedPointsToCAD, "ExportEvaluatedPointsToCAD", Resources.ExportEvaluatedPointsToCAD);
        Commands.Add(OnExportEvaluatedPointsToDXF, OnCanExportEvaluatedPointsToCAD, "ExportEvaluatedPointsToDXF", Resources.ExportEvaluatedPointsToDXF);
        Commands.Add(OnDisableHiddenPoints, OnCanDisableHiddenPoints, "DisableHiddenPoints", Resources.DisableHiddenPoints);
        // Finding points close to the walls is enabled by the same test as disabling hidden
        // points.
        Commands.Add(OnFindEvaluatedPointsCloseToTheWalls, OnCanDisableHiddenPoints, "FindEvaluatedPointsCloseToTheWalls", Resources.FindEvaluatedPointsCloseToTheWalls);

        Commands.Add<object>(OnRegeneratePositions, OnCanRegeneratePositions, "RegeneratePositions", Resources.RegeneratePositions);
        Commands.Add(OnSetSupplierDataFromApplicationSettings, null, "SetSupplierDataFromApplicationSettings", Resources.SetSupplierDataFromApplicationSettings);
        Commands.Add(OnMoveToBeginningOfCoordinates, OnCanMoveToBeginningOfCoordinates, "MoveToBeginningOfCoordinates", Resources.MoveToBeginningOfCoordinates);
        Commands.Add<object>(OnHelp, null, "Help", Resources.Help_Manual);
        Commands.Add(OnHideMessages, null, "HideMessages", Resources.HideMessages);
        Commands.Add(OnSearch, null, "Search", LorsaRa.UI.WPF.Properties.Resources.Search);
        Commands.Add(OnClear, null, "Clear", LorsaRa.UI.WPF.Properties.Resources.Clear);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Tells the project, the plugins and the scene that <paramref name="sceneNode"/> was added:
    /// its changes are followed, the layers and current nodes are updated, and the building is
    /// regenerated when its walls are affected.
    /// </summary>
    public void OnNodeCreated(ISceneNode<Vector3> sceneNode)
    {
        // Nothing happens without a node or an open project.
        if (sceneNode == null || Model == null)
            return;

        // A fresh visited set is passed for each call; true registers the node's changes, while
        // OnNodeRemoving passes false to unregister them.
        RegisterSceneNodeSemanticChanges(true, sceneNode, new HashSet<ISceneNode<Vector3>>());
        Model.UpdateSceneLayers();
        UpdateCurrentNodes();
        // The building of the node is regenerated only when the node's semantic affects the
        // geometry mesh, and only once the running transaction ends.
        if (AffectsGeometryMesh(sceneNode.Semantic()))
            RegenerateBuildingAfterTransactionEnds(sceneNode, sceneNode.Building());
        // The event fires after the scene bookkeeping, so subscribers already see the updated
        // layers and current nodes.
        NodeCreated?.Invoke(this, new SceneNodeEventArgs(sceneNode));
        RegenerateResultsOverviewAfterWhile();
    }

    void OnNodeRemoving(ISceneNode<Vector3> sceneNode)
    {
        // The node's changes stop being followed before subscribers hear of the removal.
        RegisterSceneNodeSemanticChanges(false, sceneNode, new HashSet<ISceneNode<Vector3>>());
        NodeRemoving?.Invoke(this, new SceneNodeEventArgs(sceneNode));
    }

    void OnNodePasted(ISceneNode<Vector3> copiedNode, ISceneNode<Vector3> pastedNode)
    {
        // Only the pasted node is registered here; the copied node is passed to subscribers
        // through the event as it is.
        RegisterSceneNodeSemanticChanges(true, pastedNode, new HashSet<ISceneNode<Vector3>>());
        NodePasted?.Invoke(this, new SceneNodePastedEventArgs(copiedNode, pastedNode));
    }

    /// <summary>
    /// Tells that the points of <paramref name="evaluatedPointsGroup"/> were written into a CAD drawing.
    /// </summary>
    void OnExportEvaluationPointGrouptoCAD(IEvaluatedPointsGroup evaluatedPointsGroup)
    {
        EvaluatedPointsGroupExportedToCAD?.Invoke(this, new ValueEventArgs<IEvaluatedPointsGroup>(evaluatedPointsGroup));
    }

    /// <summary>
    /// Tells who waits for a wizard of the project that it is finished, with its result.
    /// </summary>
    public void OnWizardFinished(IWizardData wizard, bool success)
    {
        WizardFinished?.Invoke(this, new WizardEventArgs(wizard, success));
    }

    /// <summary>
    /// Stops every manipulator and factory at work.
    /// </summary>
    public void StopManipulators()
    {
        // The loop walks a snapshot of the list, so it is not disturbed if the list changes while
        // observers are being disabled.
        foreach (var observer in _observers.ToArray())
        {
            // The trackball, the library's snapper and selector types are left as they are; every
            // other observer that is enabled is turned off.
            if (observer is not (Trackball or LorsaRa.Modelling.Scene.D3.Snapper or LorsaRa.Modelling.Scene.D3.Selector) && observer.IsEnabled)
                observer.IsEnabled = false;
        }
        // Cleared even when no observer was enabled.
        IsManipulatingOn = false;
    }

    /// <summary>
    /// Moves the keyboard focus to the render window of the project.
    /// </summary>
    public void Focus()
    {
        (_sceneEditor?.CurrentRenderWindow?.Host as UIElement)?.Focus();
    }

    /// <summary>
    /// The scene nodes among <paramref name="items"/>, or among the selected items of the project
    /// when there are none.
    /// </summary>
    ISceneNode<Vector3>[] GetSelectedNodes(IList<object> items, Project project)
    {
        // A null items list falls back to the project's selection, and a null project as well
        // gives an empty array, never null. For example, items holding one node and one string
        // give a one-node array.
        return (items ?? (IList<object>)project?.SelectedItems)?.OfType<ISceneNode<Vector3>>().ToArray() ?? Array.Empty<ISceneNode<Vector3>>();
    }

    /// <summary>
    /// Runs <paramref name="wizardData"/>: what it creates is one undoable step, selected when the
    /// wizard is finished and taken out again when it is cancelled. Returns the node created.
    /// </summary>
    public ISceneNode<Vector3> StartFactory(BuildingDesign.Node.Wizard.Data wizardData, string actionName)
    {
        // Other tools are stopped before the wizard opens, so no manipulator acts on the scene
        // meanwhile.
        StopManipulators();
        var project = Model;
        // The transaction opens before the wizard, so every node the wizard creates lands in one
        // undo step.
        var transaction = project.ActionStack.BeginTransaction(actionName);
        // Opened past the factory page, the wizard takes the node its interactive factory made.
        if (wizardData.CurrentPage is BuildingDesign.Node.Wizard.NodeBasePageData)
            wizardData.CreateNodeIfFactoryIsInteractive();
        // NavigateTo gives a nullable bool; both false and null are handled as a cancel below.
        bool? result = NavigationService.Current.NavigateTo(wizardData, false);
        var node = wizardData.Node;
        if (result != true)
        {
            // On cancel the created node is detached from its parent, failure is reported and the
            // transaction is discarded instead of kept.
            if (node?.Parent != null)
                node.Parent.Children.Remove(node);
            node = null;
            OnWizardFinished(wizardData, false);
            transaction.Discard();
        }
        else
        {
            // On success the selection is set from the new node, success is reported, and
            // disposing the transaction keeps the work as one step.
            if (node != null)
                project.SelectedItems.SetFrom(node);
            OnWizardFinished(wizardData, true);
            transaction.Dispose();
        }
        // The wizard data is cleared in both cases, after its node was read; the caller gets that
        // node, or null after a cancel.
        wizardData.Clear();
        return node;
    }

    /// <summary>
    /// Runs the room wizard from <paramref name="startingPageIndex"/>; an interactive factory comes
    /// back with the room it drew on the page after the factories.
    /// </summary>
    public void StartRoomFactory(BuildingDesign.Room.Factories.Factory factory, int startingPageIndex = 1)
    {
        StartFactory(CreateRoomWizardData(factory, startingPageIndex), Resources.AddRoom);
    }

    public void StartEvaluatedPointFactory(BuildingDesign.EvaluatedPoints.Factories.Factory factory, string title, int startingPageIndex = 0)
    {
        // The title is handed to the wizard data and also names the undo step.
        StartFactory(CreateEvaluatedPointWizardData(factory, title, startingPageIndex), title);
    }

    /// <summary>
    /// Runs the evaluated points group wizard with <paramref name="factory"/> chosen; the group
    /// made goes into the layer <paramref name="layerId"/>.
    /// </summary>
    public void StartEvaluatedPointsGroupFactory(BuildingDesign.Node.Factories.Factory factory, Guid layerId)
    {
        // The wizard always starts from page 1 here; the layer is set only when the wizard left it
        // empty, and StartFactory returns null after a cancel, which skips this.
        var node = StartFactory(CreateEvaluatedPointsGroupWizardData(factory, 1), Resources.AddEvaluatedPointsGroup);
        if (node != null && node.Layer == null)
            node.Layer = Model.GetLayer(layerId);
    }

    public Task AddComputationOverviewItem()
    {
        // Hands the work to the report helper and returns its task without awaiting it.
        return Report.Helper.AddComputationOverviewItem(this);
    }

    /// <summary>
    /// Adds an imported drawing to the scene and selects it.
    /// </summary>
    void AddDxfNode(ISceneNode<Vector3> dxfNode)
    {
        // Adds the node under the scene root, selects it and then runs OnNodeCreated; both
        // callers, the drawing import and the model import, wrap this in their own transaction.
        var project = Model;
        project.Scene().Children.Add(dxfNode);
        project.SelectedItems.SetFrom(dxfNode);
        OnNodeCreated(dxfNode);
    }

    void DoSetWorkingPlaneTransformation(ITransformation<Vector3, double> transformation)
    {
        // Does nothing without an editor or a working plane; otherwise the new transformation is
        // set through ModifyWorkingPlane.
        var workingPlane = _sceneEditor?.WorkingPlane;
        if (workingPlane == null)
            return;
        ModifyWorkingPlane(() => workingPlane.Transformation = transformation);
    }

    void RebuildServiceProvider()
    {
        // Builds a new provider from the collection as it stands; services added to the collection
        // later are seen only after another rebuild, and the new provider does not share the
        // earlier one's singletons.
        ServiceProvider = ServiceCollection.BuildServiceProvider();
    }

    /// <summary>
    /// A command parameter of a factory and the page the wizard starts from, as the interactive
    /// factories pass them back; otherwise the first factory of the project and the first page.
    /// </summary>
    (T Factory, int StartingPageIndex) GetFactoryParameter<T>(object parameter) where T : class
    {
        // Only an exact Tuple<T, int> matches; a value tuple or a bare factory falls through to
        // the project's first factory of type T, or null with page 0 when there is none. For
        // example Tuple.Create(factory, 2) gives (factory, 2).
        if (parameter is Tuple<T, int> tuple)
            return (tuple.Item1, tuple.Item2);
        return (Model.FactoryProvider.Factories.OfType<T>().FirstOrDefault(), 0);
    }

    void OnSelectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        var selectedItems = Model?.SelectedItems;
        // Removal needs a non-empty selection whose every item passes CanRemoveItem; an empty
        // selection gives false, where All alone would give true.
        _canRemoveSelectedItems = selectedItems != null && selectedItems.Count > 0 && selectedItems.All(CanRemoveItem);
        // Export to CAD is allowed when the selection yields at least one evaluated points group.
        _canExportEvaluatedPointsGroupToCad = GetEvaluatedPointsGroupFromSelectedItems().Length > 0;
        // The manipulator availability, the last selected nodes and the current nodes are then
        // refreshed in that order.
        UpdateCanExecuteManipulator();
        UpdateLastSelectedNodes();
        UpdateCurrentNodes();
    }

    #endregion

    #region Command handlers

    void OnAddArea(object parameter)
    {
        // Without a factory the helper adds an area directly, with no wizard; with one, the area
        // wizard runs from the given page.
        var (factory, startingPageIndex) = GetFactoryParameter<BuildingDesign.Area.Factories.Factory>(parameter);
        if (factory == null)
            Helper.AddArea(this);
        else
            StartFactory(CreateAreaWizardData(factory, startingPageIndex), Resources.AddArea);
    }

    void OnAddBuilding(object parameter)
    {
        var project = Model;
        // One undo step: when there is no current area, one is added first within the same step;
        // this relies on Helper.AddArea setting CurrentArea, which the next lines use.
        using (project.ActionStack.BeginTransaction(Resources.AddBuilding))
        {
            if (CurrentArea == null)
                Helper.AddArea(this);
            var building = Helper.CreateBuildingNode(CurrentArea);
            CurrentArea.Children.Add(building);
            project.SelectedItems.SetFrom(building);
            OnNodeCreated(building);
        }
    }

    void OnAddLevel(object parameter)
    {
        var project = Model;
        // Missing parents are built through OnAddBuilding, whose own transaction opens inside this
        // one and may add an area too.
        using (project.ActionStack.BeginTransaction(Resources.AddLevel))
        {
            if (CurrentBuilding == null)
                OnAddBuilding(null);
            var level = Helper.CreateLevelNode(CurrentBuilding);
            CurrentBuilding.Children.Add(level);
            project.SelectedItems.SetFrom(level);
            OnNodeCreated(level);
        }
    }

    void OnAddApartment(object parameter)
    {
        // Missing parents are built the same way; on an empty project this adds an area, a
        // building, a level and then the apartment, each selected in turn, ending with the
        // apartment selected.
        var project = Model;
        using (project.ActionStack.BeginTransaction(Resources.AddApartment))
        {
            if (CurrentLevel == null)
                OnAddLevel(null);
            var apartment = Helper.CreateApartmentNode(CurrentLevel);
            CurrentLevel.Children.Add(apartment);
            project.SelectedItems.SetFrom(apartment);
            OnNodeCreated(apartment);
        }
    }

    void OnAddBuildingGeometry(object parameter)
    {
        // Does nothing when no factory is passed and the project has none of this type.
        var (factory, startingPageIndex) = GetFactoryParameter<BuildingDesign.Building.Factories.BuildingGeometryNodeFactory>(parameter);
        if (factory != null)
            StartFactory(CreateBuildingGeometryWizardData(factory, startingPageIndex), Resources.AddBuildingGeometry);
    }

    void OnAddEvaluatedPointsGroup(object parameter)
    {
        var (factory, startingPageIndex) = GetFactoryParameter<BuildingDesign.EvaluatedPointsGroups.Factories.Factory>(parameter);
        if (factory != null)
            StartFactory(CreateEvaluatedPointsGroupWizardData(factory, startingPageIndex), Resources.AddEvaluatedPointsGroup);
    }

    void OnAddEvaluatedPoint(object parameter)
    {
        var (factory, startingPageIndex) = GetFactoryParameter<BuildingDesign.EvaluatedPoints.Factories.Factory>(parameter);
        if (factory != null)
            StartEvaluatedPointFactory(factory, Resources.AddEvaluatePoint, startingPageIndex);
    }

    /// <summary>
    /// Imports a CAD drawing chosen by the user into the scene as one undoable step.
    /// </summary>
    void OnDxfImport()
    {
        StopManipulators();
        var paths = NavigationService.Current.ShowOpenDialog(new OpenDialogData(ApplicationInfo.Instance.Name, Resources.DxfFiles, false));
        // Only one file is taken; a cancelled dialog or an empty first path ends the import.
        if (paths == null || paths.Length == 0 || string.IsNullOrEmpty(paths[0]))
            return;

        // A null node from the import ends it before any transaction is opened.
        var dxfNode = _cadDrawingService.ImportCADDrawing(paths[0], null, CreateColorFactory());
        if (dxfNode == null)
            return;
        // Only adding the node is undoable; watching the file for changes starts after the
        // transaction closes.
        using (Model.ActionStack.BeginTransaction(Resources.DxfImport))
        {
            AddDxfNode(dxfNode);
        }
        _cadDrawingService.StartObservingDxfFile(dxfNode);
    }

    /// <summary>
    /// Opens the model catalog: its list and models on the installations server (a setting), the
    /// models kept in the "Models" folder of the program's data.
    /// </summary>
    void OnShowModelCatalog()
    {
        StopManipulators();
        // The catalog reads models from the "Models" folder under the plugin data directory and
        // from the installations FTP path, through the deployment manager's proxy.
        NavigationService.Current.NavigateTo(new ModelImport.CatalogViewModel(new ModelImport.ModelCatalogDataSource(
            System.IO.Path.Combine(DeploymentManager.Instance.PluginDataDirectory, "Models"), DeploymentManager.Instance.RemoteDataDirectoryName,
            new LorsaRa.Data.FTP.FTPSettings(DeploymentManager.InstallationsFtpPath, null, null, false, DeploymentManager.Instance.Proxy)), _modelImportService));
    }

    /// <summary>
    /// Imports the models of the files chosen by the user, as the import dialog made them, into
    /// the scene as one general object, in one undoable step.
    /// </summary>
    void OnModelImport()
    {
        StopManipulators();
        var paths = NavigationService.Current.ShowOpenDialog(new OpenDialogData(ApplicationInfo.Instance.Name, Resources.ModelFiles, true));
        // Several files may be chosen and all are passed on, but only the first path is checked
        // for being empty.
        if (paths == null || paths.Length == 0 || string.IsNullOrEmpty(paths[0]))
            return;

        var node = _modelImportService.ImportModel(paths);
        if (node == null)
            return;
        using (Model.ActionStack.BeginTransaction(Resources.ModelImport))
        {
            // The semantic and the general objects layer are set before the node is added, so
            // OnNodeCreated already sees them.
            node.SetSemantic("Object");
            node.Layer = Model.GetLayer(Project.GeneralObjectsLayerId);
            AddDxfNode(node);
        }
    }

    /// <summary>
    /// Writes the selected nodes to the model file chosen by the user.
    /// </summary>
    void OnModelExport()
    {
        // The project's name is offered as the default file name; a cancelled dialog or an empty
        // path ends the export.
        var fileData = NavigationService.Current.ShowSaveDialog(new SaveDialogData(ApplicationInfo.Instance.Name, Resources.ModelFiles, Model.Name.CurrentOrDefault()));
        if (fileData == null || string.IsNullOrEmpty(fileData.Path))
            return;
        try
        {
            // Any exception from the export is logged and reported in an error message box rather
            // than passed on.
            _modelExportService.ExportModel(fileData.Path, Model.SelectedItems.OfType<ISceneNode<Vector3>>().ToArray());
        }
        catch (Exception e)
        {
            ApplicationLog.Instance.AddException(e);
            NavigationService.Current.ShowErrorMessageBox(Resources.ExportFailed);
        }
    }

    #endregion

    private void AddManipulators()
    {
        // Toolbar commands gathered here go into the "Manipulation" group at the end; the
        // trackball is added straight to the observer list and stays enabled, while the snapper
        // and guide lines keep their default state and the others start disabled.
        List<ToolBarCommands> commands = new List<ToolBarCommands>();
        //Trackball
        _trackball = new Trackball(Vector3.Zero, Vector3.E2)
        {
            UseStepSize = false,
            IsEnabled = true
        };
        // The trackball is added directly, not through AddManipulator, so it gets no toolbar
        // command and no manipulator property handler.
        _trackball.TransformChanged += OnTrackballTransformChanged;
        _observers.Add(_trackball);

        InitSelector();

        //Translator
        _translator = new Translator()
        {
            IsEnabled = false,
            TranslatedNodes = _sceneEditor.SceneManager.SelectedNodes
        };
        // TranslatedNodes is set to the scene manager's selected-nodes collection.
        AddManipulator(_translator, commands);

        //Rotator
        var rotator = new Rotator()
        {
            IsEnabled = false,
            EllipseMaterial = new SurfaceMaterial<Vector3>(SurfaceModes.Interior, new ColorBrush(DefaultMaterials.RotatorBackgroundColor, 0.4)),
            ArcMaterial = Helper.CreateSurfaceMaterial(DefaultMaterials.RotatorArcColor, DefaultMaterials.RotatorArcBorderColor, 4, 0.6),
            TickMaterial = Helper.CreatePointMaterial(DefaultMaterials.ManipulationPointsColor, 7),
            AngleFormatter = (angle) => LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatPropertyValue(angle, EditorData<Vector3>.AngleProperty) as string,
            TickTextMaterial = Helper.CreateTextMaterial(LorsaRa.Common.Colors.Colors.Black, 250),
        };
        // Angles on the rotator are formatted like the editor's angle property; the command is
        // enabled by OnCanRotator.
        AddManipulator(rotator, commands, OnCanRotator);

        //DirectionPointRotator
        var directionPointRotator = new DirectionPointRotator()
        {
            IsEnabled = false
        };
        AddManipulator(directionPointRotator, commands, OnCanDirectionPointRotator);

        //CenterTranslator
        CenterTranslator centerTranslator = new CenterTranslator()
        {
            IsEnabled = false
        };
        AddManipulator(centerTranslator, commands, OnCanCenterTranslator);

        //AlignTranslator
        AlignTranslator alignTranslator = new AlignTranslator()
        {
            IsEnabled = false
        };
        AddManipulator(alignTranslator, commands, OnCanManipulator);

        //GridNodeItemsRotator
        GridNodeItemsRotator gridNodeItemsRotator = new GridNodeItemsRotator()
        {
            IsEnabled = false
        };
        AddManipulator(gridNodeItemsRotator, commands, OnCanGridNodeItemsRotation);

        //Snapper
        _snapper = new Snapper();
        AddManipulator(_snapper, commands);

        //GuideLines
        GuideLinesInteractor guideLinesInteractor = new GuideLinesInteractor(this);
        AddManipulator(guideLinesInteractor, commands);

        //XY selector (rectangle/faces)
        AddManipulator(new PlanarGeometrySelector()
        {
            IsEnabled = false
        }, null, null);

        // Like the planar selector above and the stairs selector below, this one gets no commands
        // list, so it is only added to the observers and hooked for property changes; it is given
        // the Wall, Ceiling and Floor semantics.
        AddManipulator(new Opening.SemanticSelector(this, ["Wall", "Ceiling", "Floor"])
        {
            IsEnabled = false
        }, null, null);

        //Stairs selector (stairs evaluated points groups)
        AddManipulator(new StairsSelector()
        {
            IsEnabled = false
        }, null, null);

        //DistanceMeasurement
        DistanceMeasurement distanceMeasurement = new DistanceMeasurement()
        {
            IsEnabled = false,
        };
        // Distance and angle measurement share OnCanMeasureManipulator.
        AddManipulator(distanceMeasurement, commands, OnCanMeasureManipulator);

        //AngleMeasurement
        AngleMeasurement angleMeasurement = new AngleMeasurement()
        {
            IsEnabled = false
        };
        AddManipulator(angleMeasurement, commands, OnCanMeasureManipulator);

        //SetOrigin
        OriginSelector originSelector = new OriginSelector(this)
        {
            IsEnabled = false
        };
        AddManipulator(originSelector, commands, OnCanSetOrigin);

        //CadDrawingSynchronizer
        CadDrawingSynchronizer cadDrawingSynchronizer = new CadDrawingSynchronizer(this)
        {
            IsEnabled = false
        };
        AddManipulator(cadDrawingSynchronizer, commands);

        // StopManipulating must already be registered by InitCommands; it is looked up by name and
        // placed last in the Manipulation group.
        IRelayCommand stopManipulatingcommand = base.Commands.FirstOrDefault("StopManipulating");
        commands.Add(new ToolBarCommands(stopManipulatingcommand));
        AddCommands("Manipulation", commands.ToArray());

    }

    /// <summary>
    /// The observer always joins the list and its property changes are followed; a command, named
    /// after the observer's type and labelled with its Name, is made only when a commands list is
    /// given, with OnCanManipulator as the default test.
    /// </summary>
    public void AddManipulator(ObserverBase<Vector3> observer, IList<ToolBarCommands> commands = null, Predicate<ObserverBase<Vector3>> canExecute = null)
    {
        _observers.Add(observer);
        observer.PropertyChanged += OnManipulatorPropertyChanged;
        if (canExecute == null)
        {
            canExecute = OnCanManipulator;
        }
        if (commands != null)
        {
            RelayCommand<ObserverBase<Vector3>> manipulateCommand = Commands.Add<ObserverBase<Vector3>>(OnManipulatorCommand, new Func<ObserverBase<Vector3>, bool>(canExecute), observer.GetType().Name, observer.Name);
            commands.Add(new ToolBarCommands(manipulateCommand, observer));
        }
    }

    private void UpdateEnabledSnapTypes()
    {
        if (IsManipulatingOn)
        {
            // With a planar or semantic selector on, snapping is switched off entirely.
            if (Observers.Where(o => o.IsEnabled).Any(o => o is BuildingDesign.Opening.SemanticSelector || o is PlanarGeometrySelector))
            {
                _snapper.EnabledSnapTypes = SnapPointType.None;
            }
            else if (Translator.IsEnabled && Translator.TranslatedNodes.IsNullOrEmpty() == false && Translator.TranslatedNodes.All(n => n.IsFactoryManipulationNode()))
            {
                // Translating only factory manipulation nodes snaps to everything but data points;
                // the emptiness check matters because All is true for an empty collection.
                _snapper.EnabledSnapTypes = SnapPointType.All & ~SnapPointType.Data;
            }
            else
            {
                // Any other manipulation snaps to every point type.
                _snapper.EnabledSnapTypes = SnapPointType.All;
            }
        }
        else
        {
            // When idle, data points are snapped to only if a factory manipulation node is a
            // direct child of the root; deeper nodes are not checked.
            if (SceneEditor.SceneManager.Root.Children.Any(n => n.IsFactoryManipulationNode()))
            {
                _snapper.EnabledSnapTypes = SnapPointType.Data;
            }
            else
            {
                // Otherwise no snapping while idle.
                _snapper.EnabledSnapTypes = SnapPointType.None;
            }
        }
    }
}
