/*
 * Backs a WPF project tree. Scene nodes are turned into tree items by converter functions chosen
 * by each node's semantic. The tree's selection and the project's selection are kept in step in
 * both directions. A delayed text search rebuilds the tree as a filtered view, and dragged nodes
 * are moved or reparented as undoable actions. A change to Query or AlsoSearchDisabledItems
 * restarts a 500 ms timer. When it fires, the search functions fill QueryResult, the matches'
 * ancestors fill ItemsFilter, and resetting Model rebuilds the roots through FillRootItems and
 * Convert. Selection syncing stays idle until OnTreeViewLoaded has supplied the tree control.
 */
using LorsaRa.UI.WPF.MVVM;
using LorsaRa.Common;
using LorsaRa.Common.Actions;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.Factories;
using LorsaRa.Common.IO;
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Roof;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Helper = BuildingDesign.Helper;
using Resources = BuildingDesign.Properties.Resources;

namespace BuildingDesign.Project.Tree
{
    public class TreeViewModel : SimpleViewModelBase<Project>, IWeakEventListener, IDragDropTarget
    {
        #region Enums

        /// <summary>
        /// Result of classifying a drag. None rejects it, Move reorders a node among its siblings
        /// or hands it to an added or removed part, and Insert makes the dragged node a child of
        /// the target.
        /// </summary>
        public enum DropType
        {
            None,
            Move,
            Insert
        }
        #endregion

        #region Fields

        //dependency props
        private LorsaRa.UI.WPF.TreeViewEx _treeView;
        /// <summary>
        /// Re-entrancy guard for the two selection handlers. While one copies changes into the
        /// other collection, the notification that copying raises is ignored instead of being
        /// echoed back.
        /// </summary>
        private bool _skipSelectedItemsChanged;
        private bool _isEnabled;
        private bool _alsoSearchDisabledItems;
        /// <summary>
        /// The project's selection, which holds scene nodes. The tree control's own selection holds
        /// Item wrappers, and the two are translated through Item.Tag.
        /// </summary>
        private NotifyChangeList<object> _selectedItems;
        private IEnumerable<Item> _itemsSource;

        private ProjectViewModel _projectViewModel;
        /// <summary>
        /// Keyed by semantic string. A converter may return null to keep a node out of the tree,
        /// and semantics with no entry fall back to DefaultNodeToItem in Convert.
        /// </summary>
        private readonly Dictionary<string, Func<ISceneNode<Vector3>, Item, Item>> _convertFunctions;
        private string _query;
        /// <summary>
        /// Search delay timer. It is null whenever no search is pending, is created in
        /// DoOnPropertyChanged and is disposed in ClearTimer.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Items gathered when a drag starts; reset on drop and in Clear.
        /// </summary>
        private Item[] _draggedItems;
        #endregion

        #region Constructors

        public TreeViewModel(ProjectViewModel projectViewModel)
        {
            _projectViewModel = projectViewModel;
            _convertFunctions = new Dictionary<string, Func<ISceneNode<Vector3>, Item, Item>>();
            //overrides
            _convertFunctions["EvaluatedPointsGroup"] = (node, parent) => { return new EvaluatedPointsGroupItem(parent, node, GetIconName(node)); };
            // Individual evaluated points are shown as items built with the children flag false.
            _convertFunctions["EvaluatedPoint"] = DefaultNodeToItemWithoutChildren;
            _convertFunctions["SolarTube"] = (node, parent) => { return new NodeItem(parent, node, GetIconName(node), false, Helper.IsBlock(node) || node.GetType() == typeof(LorsaRa.Modelling.Scene.Nodes.Factories.D3.GridNodeFactory)); };
            _convertFunctions["Object"] = (node, parent) => { return new NodeItem(parent, node, GetIconName(node), false, true, node is CSGNode); };
            _convertFunctions["RemovedPart"] = RemovedOrAddedPartToItem;
            _convertFunctions["AddedPart"] = RemovedOrAddedPartToItem;
            _convertFunctions["Dxf"] = DefaultNodeToItemWithoutChildren;
            _convertFunctions["Map"] = DefaultNodeToItemWithoutChildren;
            // Returning null makes Convert return null, so decoration geometry gets no tree item.
            _convertFunctions["DecorationGeometry"] = (node, parent) => { return null; };

            _isEnabled = true;
            _alsoSearchDisabledItems = true;

            // QueryResult holds the nodes that matched. ItemsFilter later holds those nodes plus
            // every ancestor of each, so Convert can keep the path from the root down to each
            // match.
            QueryResult = new HashSet<ISceneNode<Vector3>>();
            ItemsFilter = new HashSet<ISceneNode<Vector3>>();

            // Every function receives the query, the project and the shared result set, and
            // OnTimerElapsed runs all of them in list order into QueryResult.
            SearchFunctions = new List<Action<string, Project, HashSet<ISceneNode<Vector3>>>>();
            
            //by name
            SearchFunctions.Add((query, project, result) =>
            {
                // Case-insensitive substring match on node names over the scene and all its
                // descendants; nodes without a name never match.
                foreach (var child in Helper.Scene(project).ThisAndAllChildren())
                {
                    if (AlsoSearchDisabledItems || child.IsEnabled)
                    {
                        string name = child.Name;
                        if (name != null && name.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0)
                        {
                            result.Add(child);
                        }
                    }
                }
            });
            //by position
            SearchFunctions.Add((query, project, result) =>
            {
                // Because query is passed by reference, a prefix consumed or the null set on a
                // full match in one top-level child carries over to the siblings searched after
                // it. Query itself is untouched because the lambda parameter is a separate
                // variable.
                foreach (ISceneNode<Vector3> child in Helper.Scene(project).Children)
                {
                    DoSearchByPosition(ref query, result, child, AlsoSearchDisabledItems);
                }
            });

            //by test point name
            SearchFunctions.Add((query, project, result) =>
            {
                var scene = Helper.Scene(project);
                HashSet<ISceneNode<Vector3>> testPointGroupNodes = new HashSet<ISceneNode<Vector3>>();
                // Collects the nodes that Helper.FindSemanticPath finds for the
                // EvaluatedPointsGroup semantic into a fresh set.
                Helper.FindSemanticPath(scene, "EvaluatedPointsGroup", testPointGroupNodes);
                foreach (var item in testPointGroupNodes)
                {
                    // Matches on the name of the group's observed value rather than the node's own
                    // name. A group whose observed value is null is skipped, and the group node
                    // itself is what gets added.
                    string name = (item as IEvaluatedPointsGroup).ObservedValue?.Name;
                    if (name != null && name.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        result.Add(item);
                    }
                }
            });
            // Ties command state to Query, which OnCanClearQuery reads.
            RefreshCommandsOnPropertyChange("Query");
        }

        #endregion

        #region Properties

        public NotifyChangeList<object> SelectedItems
        {
            get => _selectedItems;
            // Moves the weak collection-changed listener from the old list to the new one. Only
            // the current project's selection then reaches OnSelectedItemsChanged through
            // ReceiveWeakEvent.
            private set
            {
                if (value == _selectedItems)
                    return;
                if (_selectedItems != null)
                    CollectionChangedEventManager.RemoveListener(_selectedItems, this);
                _selectedItems = value;
                if (_selectedItems != null)
                    CollectionChangedEventManager.AddListener(_selectedItems, this);
            }
        }

        /// <summary>
        /// Null until OnTreeViewLoaded has stored the tree control.
        /// </summary>
        public object WpfTreeSelectedItem => _treeView?.SelectedItems.FirstOrDefault();

        public Dictionary<string, Func<ISceneNode<Vector3>, Item, Item>> ConvertFunctions => _convertFunctions;

        public IEnumerable<Item> ItemsSource
        {
            get => _itemsSource;
            set => SetValue(nameof(ItemsSource), _itemsSource != value, value, ref _itemsSource);
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetValue(nameof(IsEnabled), _isEnabled != value, value, ref _isEnabled);
        }

        public bool AlsoSearchDisabledItems
        {
            get => _alsoSearchDisabledItems;
            set => SetValue(nameof(AlsoSearchDisabledItems), _alsoSearchDisabledItems != value, value, ref _alsoSearchDisabledItems);
        }

        /// <summary>
        /// A change is handled in DoOnPropertyChanged, which restarts the search delay and sets
        /// WillSearch.
        /// </summary>
        public string Query
        {
            get => _query;
            set
            {
                SetValue(nameof(Query), _query != value, value, ref _query);
            }
        }

        public HashSet<ISceneNode<Vector3>> QueryResult { get; }

        public HashSet<ISceneNode<Vector3>> ItemsFilter { get; }

        public List<Action<string, Project, HashSet<ISceneNode<Vector3>>>> SearchFunctions { get; }

        /// <summary>
        /// True from a Query or AlsoSearchDisabledItems change until OnTimerElapsed has finished
        /// the search.
        /// </summary>
        public bool WillSearch { get; private set; }

        /// <summary>
        /// Looked up by the names registered in InitCommands; the result is null if a name or
        /// generic type does not match.
        /// </summary>
        public RelayCommand<DragDropEventArgs> DragEnterCommand => Commands.FirstOrDefault("DragEnter") as RelayCommand<DragDropEventArgs>;

        public RelayCommand<DragDropEventArgs> DragLeaveCommand => Commands.FirstOrDefault("DragLeave") as RelayCommand<DragDropEventArgs>;

        public RelayCommand<DragDropData> DragDropCommand => Commands.FirstOrDefault("DragDrop") as RelayCommand<DragDropData>;

        public RelayCommand<DragDropEventArgs> DragOverCommand => Commands.FirstOrDefault("DragOver") as RelayCommand<DragDropEventArgs>;
        #endregion

        #region Methods

        /// <summary>
        /// Converts a WPF drag event into DragDropData only when the payload is an Item array. The
        /// target is the DataContext of the nearest enclosing TreeViewItem, or null when the drop
        /// lands outside any item, and the index is always -1. Both paths mark the event handled.
        /// </summary>
        public DragDropData CreateDragDropData(EventArgs e)
        {
            DragEventArgs dragEventArgs = e as DragEventArgs;
            if (!(dragEventArgs.OriginalSource is DependencyObject dep))
                return null;

            if (dragEventArgs.Data.GetDataPresent(typeof(Item[])))
            {
                DataContainer dataContainer = dragEventArgs.Data.Convert();

                // Walks up the visual tree from the element under the pointer to the TreeViewItem
                // that contains it.
                TreeViewItem treeViewItem = LorsaRa.UI.WPF.Helper.FindParent(dep, p => p is TreeViewItem) as TreeViewItem;
                if (treeViewItem != null)
                {
                    dragEventArgs.Handled = true;
                    return new DragDropData(dataContainer, treeViewItem.DataContext, -1);
                }
                else
                {
                    dragEventArgs.Handled = true;
                    return new DragDropData(dataContainer, null, -1);
                }
            }
            return null;
        }

        /// <summary>
        /// Counts as active as soon as Query is non-empty, even before the delayed search has run.
        /// </summary>
        public bool IsSearchFilterActive()
        {
            return !string.IsNullOrEmpty(Query);
        }

        /// <summary>
        /// Builds the tree item for one child node. While filtering, a node outside ItemsFilter is
        /// dropped only when its parent item is gray. Gray marks a path-only ancestor, so under a
        /// match its direct children still appear. Example: matching room R under building B keeps
        /// R but drops B's other rooms, and R's walls show.
        /// </summary>
        public Item Convert(Item parentTreeViewItem, ISceneNode<Vector3> sceneNode)
        {
            bool isSearchFilterActive = IsSearchFilterActive();
            if (isSearchFilterActive)
            {
                if (!ItemsFilter.Contains(sceneNode))
                {
                    if (parentTreeViewItem.IsGray)
                    {
                        return null;
                    }
                }
            }

            // A null semantic, or one with no registered converter, uses DefaultNodeToItem.
            string semantic = Helper.Semantic(sceneNode);
            Func<ISceneNode<Vector3>, Item, Item> toItemFunc = null;
            if (semantic != null)
                ConvertFunctions.TryGetValue(semantic, out toItemFunc);

            if (toItemFunc == null)
                toItemFunc = DefaultNodeToItem;

            Item item = toItemFunc(sceneNode, parentTreeViewItem);
            if (item != null)
            {
                if (isSearchFilterActive)
                {
                    // Non-matches are expanded and gray, so the path down to a match opens
                    // automatically, while matches start collapsed and normal. A child of a match
                    // is itself gray, so its own children outside ItemsFilter are pruned.
                    item.IsExpanded = !QueryResult.Contains(sceneNode);
                    item.IsGray = item.IsExpanded;
                }
            }
            return item;
        }

        /// <summary>
        /// For a null semantic and the generic geometry semantics, the icon name is derived from
        /// the node type. Roofs map to Roof, geometry nodes to their geometry's type name or an
        /// empty string, grid factories to a method name, and group nodes to Block. Every other
        /// semantic is its own icon name, and a node matching none of these type tests returns its
        /// semantic unchanged.
        /// </summary>
        public static string GetIconName(ISceneNode<Vector3> sceneNode)
        {
            string semantics = Helper.Semantic(sceneNode);
            if (semantics == null || semantics == "Object" || semantics == "BuildingGeometry" || semantics == "RoomObject" || semantics == "RoomCutout" || semantics == "RemovedPart" || semantics == "AddedPart")
            {
                if (sceneNode is RoofNode)
                    return nameof(Roof);
                if (sceneNode is IGeometryNode<Vector3>)
                {
                    IGeometry<Vector3> geometryNode = (sceneNode as IGeometryNode<Vector3>).Geometry;
                    if (geometryNode != null)
                        return geometryNode.GetType().Name;

                    return String.Empty;
                }
                if (sceneNode is LorsaRa.Modelling.Scene.Nodes.Factories.D3.GridNodeFactory)
                    return nameof(LorsaRa.Modelling.Scene.Nodes.Factories.D3.GridNodeFactory.CreateGridNodeObject);

                if (sceneNode is GroupNode<Vector3>) //csg operations block
                    return "Block";
            }
            return semantics;
        }

        /// <summary>
        /// Semantics missing from SemanticPriorities count as priority 0. Example: with Wall mapped
        /// to 2 and Door unlisted, comparing Wall with Door gives 2 against 0, a positive result.
        /// </summary>
        public static int CompareSemantics(Project project, string a, string b)
        {
            if (!project.SemanticPriorities.TryGetValue(a, out int aval))
                aval = 0;
            if (!project.SemanticPriorities.TryGetValue(b, out int bval))
                bval = 0;
            return aval.CompareTo(bval);
        }

        /// <summary>
        /// All dragged items must yield the same drop type and the same direction, and any None or
        /// disagreement rejects the whole drag. Example: two items both moving up give Move with
        /// draggingUp true, while one moving up and one moving down give None. An empty array gives
        /// None.
        /// </summary>
        public static DropType GetDropType(Item[] draggedItems, Item targetItem, out bool draggingUp)
        {
            ValidationHelper.ValidateNonNullArgument(draggedItems, nameof(draggedItems));
            ValidationHelper.ValidateNonNullArgument(targetItem, nameof(targetItem));
            DropType dropType = DropType.None;
            draggingUp = false;
            foreach (var item in draggedItems)
            {
                bool draggingUpPart;
                DropType dropTypePart = GetDropType(item, targetItem, out draggingUpPart);
                if (dropTypePart == DropType.None)
                {
                    dropType = DropType.None;
                    break;
                }
                if (dropType == DropType.None)
                {
                    dropType = dropTypePart;
                    draggingUp = draggingUpPart;
                }
                else if (dropTypePart != dropType || draggingUp != draggingUpPart)
                {
                    dropType = DropType.None;
                    break;
                }
            }
            return dropType;
        }

        /// <summary>
        /// Does nothing when the tree is empty, when the room has no tree item or when it is
        /// already current. Otherwise every Area and Room node found in the scene loses its current
        /// flag before the new item gets it, so only one is marked.
        /// </summary>
        public void UpdateCurrentRoom(ISceneNode<Vector3> currentRoom)
        {
            if (ItemsSource.IsNullOrEmpty())
                return;
            Item newCurrentRoomItem = FindTreeViewItem(currentRoom);
            if (newCurrentRoomItem == null || newCurrentRoomItem.IsCurrent)
                return;

            ISceneNode<Vector3> scene = Helper.Scene(Model);
            if (scene != null)
            {
                HashSet<ISceneNode<Vector3>> nodes = new HashSet<ISceneNode<Vector3>>();
                Helper.FindSemanticPath(scene, "Area", nodes);
                Helper.FindSemanticPath(scene, "Room", nodes);
                foreach (var node in nodes)
                {
                    Item item = FindTreeViewItem(node);
                    if (item != null)
                        item.IsCurrent = false;
                }
            }
            newCurrentRoomItem.IsCurrent = true;
        }

        /// <summary>
        /// For a scene node, walks the path from the scene down, matching each level's item by Tag.
        /// When a level has no item for the next node, it descends into a grouping item whose Tag
        /// is that node's semantic string, without consuming the path entry. Example: for path B,
        /// R, W, B is found, then the Room group, then R, then W. Any other object is searched for
        /// by Tag in every subtree.
        /// </summary>
        public Item FindTreeViewItem(object item)
        {
            IEnumerable<Item> items = ItemsSource;
            if (items == null || item == null)
                return null;
            if (item is ISceneNode<Vector3>)
            {
                //remove root item
                if (items.Count() == 1 && items.ElementAt(0) is ProjectItem)
                    items = (items.ElementAt(0) as ProjectItem).Children;

                // Reversed so the outermost ancestor comes first; the scene is then dropped
                // because the top-level items correspond to its children.
                List<ISceneNode<Vector3>> path = (item as ISceneNode<Vector3>).WithParents().Reverse().ToList();
                path.RemoveAt(0); //remove Scene from path
                while (path.Count > 0)
                {
                    bool found = false;
                    foreach (var child in items)
                    {
                        if (child.Tag == path[0])
                        {
                            path.RemoveAt(0); //remove this from path
                            if (path.Count == 0)
                                return child;

                            items = child.Children;
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        // Floors and ceilings sit in the same group as walls.
                        string semantics = Helper.Semantic(path[0]);
                        if (semantics == "Floor" || semantics == "Ceiling")
                            semantics = "Wall";
                        foreach (var child in items)
                        {
                            if (string.Equals(child.Tag as string, semantics))
                            {
                                items = child.Children;
                                found = true;
                                break;
                            }
                        }
                    }
                    // Fails when neither a node item nor a group matched, or when the matched item
                    // has no Children collection.
                    if (!found || items == null)
                        return null;
                }
            }
            else
            {
                foreach (var child in items)
                {
                    // Non-node objects are matched by reference against each item's Tag, across
                    // the whole subtree.
                    var result = child.ThisAndAllChildren().FirstOrDefault(i => i.Tag == item);
                    if (result != null)
                        return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Picks the item to select after removal. This is the previous sibling, else the second
        /// child when the removed item is first, else the parent, and a semantic group is replaced
        /// by its parent. A candidate whose Tag is also being removed is rejected and the next
        /// removed item is tried. Example: removing B from A, B, C gives A, but removing both A and
        /// B gives null.
        /// </summary>
        public Item FindItemToSelect(IList<object> removedItems)
        {
            Item newSelectedItem = null;
            foreach (var removedItem in removedItems)
            {
                Item treeViewItem = FindTreeViewItem(removedItem);
                if (!treeViewItem.IsNull())
                {
                    Item parent = treeViewItem.Parent;
                    if (!parent.IsNull())
                    {
                        int index = parent.Children.IndexOf(treeViewItem);
                        if (index > 0)
                            newSelectedItem = parent.Children[index - 1];
                        else if (parent.Children.Count > 1)
                            newSelectedItem = parent.Children[1];
                        else
                            newSelectedItem = parent;
                        if (newSelectedItem is SemanticNodeItem)
                            newSelectedItem = newSelectedItem.Parent;
                    }
                }
                if (newSelectedItem != null && !removedItems.Contains(newSelectedItem.Tag))
                    break;
                else
                    newSelectedItem = null;
            }
            return newSelectedItem;
        }

        /// <summary>
        /// Routes by sender identity: tree selection changes flow into the project selection, and
        /// project selection changes flow into the tree. The event is always reported as handled.
        /// </summary>
        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            if (_treeView != null && sender == _treeView.SelectedItems)
            {
                OnTreeViewSelectedItemsChanged(sender, e as NotifyCollectionChangedEventArgs);
            }
            else if (sender == SelectedItems)
            {
                OnSelectedItemsChanged(sender, e as NotifyCollectionChangedEventArgs);
            }
            return true;
        }

        /// <summary>
        /// Only children held in a SemanticChildrenCollection can be refreshed; other items are
        /// left alone.
        /// </summary>
        public void RefreshChildren(ISceneNode<Vector3> sceneNode)
        {
            Item item = FindTreeViewItem(sceneNode);
            if (item != null && item.Children is SemanticChildrenCollection)
                (item.Children as SemanticChildrenCollection).Refresh();
        }

        /// <summary>
        /// Drops any pending search and detaches from the tree control before the base clears, so a
        /// later OnTreeViewLoaded binds afresh.
        /// </summary>
        public override void Clear()
        {
            ClearTimer();
            if (_treeView != null)
            {
                _treeView.PreviewMouseRightButtonDown -= OnPreviewMouseRightButtonDown;
                _treeView.FindParents = null;
                _treeView = null;
            }
            _draggedItems = null;
            base.Clear();
        }

        #endregion

        #region Item Factory Methods

        public static Item DefaultNodeToItem(ISceneNode<Vector3> node, Item parent)
        {
            // Default converter: builds a NodeItem with only the parent, node and icon name.
            return new NodeItem(parent, node, GetIconName(node));
        }

        public static Item DefaultNodeToItemExpanded(ISceneNode<Vector3> node, Item parent)
        {
            // Same as the default with an extra true flag.
            return new NodeItem(parent, node, GetIconName(node), true);
        }

        public static Item DefaultNodeToItemWithoutChildren(ISceneNode<Vector3> node, Item parent)
        {
            // Same as the default with two false flags; used for nodes shown without children.
            return new NodeItem(parent, node, GetIconName(node), false, false);
        }

        #endregion

        #region Overrides

        /// <summary>
        /// The names registered here are the ones the Drag*Command properties look up, so the names
        /// and parameter types must match.
        /// </summary>
        protected override void InitCommands()
        {
            Commands.Add(OnClearQuery, OnCanClearQuery, "Clear", LorsaRa.UI.WPF.Properties.Resources.Clear);
            Commands.Add(OnSearch, null, "Search", LorsaRa.UI.WPF.Properties.Resources.Search);
            Commands.Add(OnZoomSelectedNodes, null, "ZoomSelectedNodes", Resources.ZoomSelectedNodes);
            Commands.Add<object>(OnSelectParentItem, null, "SelectParentItem", Resources.SelectParentItem);
            // The view raises this once the tree exists, and the handler stores the control.
            Commands.Add<RoutedEventArgs>(OnTreeViewLoaded, null, "TreeViewLoaded", "TreeViewLoaded");
            //drag & drop
            Commands.Add<object>(OnStartDrag, OnCanStartDrag, "DragStart", "DragStart");
            Commands.Add<DragDropEventArgs>(OnDragEnter, null, "DragEnter", "DragEnter");
            Commands.Add<DragDropEventArgs>(OnDragLeave, null, "DragLeave", "DragLeave");
            Commands.Add<DragDropData>(OnDragDrop, null, "DragDrop", "DragDrop");
            Commands.Add<DragDropEventArgs>(OnDragOver, null, "DragOver", "DragOver");
        }

        /// <summary>
        /// A Model change rebinds SelectedItems to the new project's list and rebuilds the roots. A
        /// Query or AlsoSearchDisabledItems change only schedules a search, so typing does not
        /// refilter on every keystroke.
        /// </summary>
        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            //filter when Model changes
            if (propertyName == nameof(Model))
            {
                if (Model.IsNull())
                    SelectedItems = null;
                else
                    SelectedItems = Model.SelectedItems;

                Item rootItem = FillRootItems();
                //SelectedItems
                if (rootItem != null && _treeView != null)
                    _treeView.SelectedItems.SetFrom(rootItem);
                return;
            }
            else if (propertyName == nameof(Query) || propertyName == nameof(AlsoSearchDisabledItems))
            {
                if (_timer == null)
                {
                    // The first change creates a one-shot 500 ms timer. Its SynchronizingObject
                    // comes from the registered ISynchronizeInvoke factory, so Elapsed is
                    // marshalled through that object, and validation throws if no such factory
                    // exists.
                    _timer = new Timer(500);
                    _timer.Elapsed += OnTimerElapsed;
                    _timer.AutoReset = false;
                    IFactory factory = FactoryProvider.Instance.FactoriesFor(typeof(ISynchronizeInvoke), false).FirstOrDefault();
                    ValidationHelper.ValidateNonNullArgument(factory, nameof(factory));
                    _timer.SynchronizingObject = factory.CreateObject() as ISynchronizeInvoke;
                    _timer.Start();
                }
                else
                {
                    // Later changes restart the countdown. Typing four characters quickly
                    // therefore gives one search, 500 ms after the last one.
                    _timer.Stop();
                    _timer.Start();
                }
                WillSearch = true;
            }
        }

        #endregion

        #region Protected - Methods

        /// <summary>
        /// With a search active, a fresh gray ProjectItem becomes the only root, so Convert builds
        /// a filtered tree, and an empty result clears the tree. Without a search, the project's
        /// own TreeViewItem is reused as the root.
        /// </summary>
        protected virtual Item FillRootItems()
        {
            if (IsSearchFilterActive())
            {
                if (QueryResult.Count == 0 || Model == null)
                {
                    ItemsSource = null;
                    return null;
                }
                // Gray is what lets Convert prune the root's children that lie outside
                // ItemsFilter.
                ProjectItem root = new ProjectItem(Model) { TreeViewModel = this, IsGray = true };
                ItemsSource = new ProjectItem[] { root };
                return root;
            }
            else
            {
                Project model = Model;
                if (model == null)
                {
                    ItemsSource = null;
                    return null;
                }
                List<Item> itemsSource = new List<Item>();

                itemsSource.Add(model.TreeViewItem);

                model.TreeViewItem.TreeViewModel = this;

                ItemsSource = itemsSource;

                return model.TreeViewItem;
            }
        }

        #endregion

        #region Private - Methods

        #region Drag & drop

        /// <summary>
        /// Draws the drop indicator for the item under the pointer. It uses a child marker for
        /// Insert and a line above or below the target for Move, and shows nothing when GetDropType
        /// rejects the drag.
        /// </summary>
        private void TryStartDrag(DragDropEventArgs args, DependencyObject source)
        {
            AdornerManager.Instance.RemoveAdorner();
            Item[] draggedItems = args.Data.GetData(typeof(Item[])) as Item[];
            if (draggedItems.IsNullOrEmpty())
                return;

            TreeViewItem treeViewItem = LorsaRa.UI.WPF.Helper.FindParent(source, p => p is TreeViewItem) as TreeViewItem;
            Item dropTarget = treeViewItem?.DataContext as Item;
            if (treeViewItem == null)
                return;

            DropType dropType = GetDropType(draggedItems, dropTarget, out bool draggingUp);
            if (dropType == DropType.None)
                return;

            UIElement hookElement = treeViewItem as UIElement;
            // Attaches to the template's PART_Header when it exists, so the marker lines up with
            // the header row rather than the whole expanded subtree.
            if (treeViewItem is Control control)
            {
                if (control.Template.FindName("PART_Header", treeViewItem) is UIElement header)
                    hookElement = header;
            }
            if (dropType == DropType.Insert)
            {
                AdornerManager.Instance.SetAdorner(new DnDAdorner(hookElement, DnDAdorner.Placement.TargetChild) { Pen = BuildingDesign.Helper.DnDPen });
                return;
            }
            // A node dragged up from below the target is marked at the top edge of the target, and
            // one dragged down is marked at the bottom edge.
            DnDAdorner.Placement placement = draggingUp ? DnDAdorner.Placement.Top : DnDAdorner.Placement.Bottom;
            AdornerManager.Instance.SetAdorner(new DnDAdorner(hookElement, placement) { Pen = BuildingDesign.Helper.DnDPen });

        }
        #endregion
        #endregion

        #region Event Handler Methods

        /// <summary>
        /// Applies a drop. The dragged items' nodes are gathered, and the drop target itself and
        /// any node that may not be dragged are removed. The drop type is then worked out from the
        /// full item list, and all changes happen in one ActionStack transaction. Its name joins
        /// the dragged names with newlines, then uses -&gt; for Insert or || for Move, e.g. "A
        /// -&gt; Room". Afterwards the project selection becomes the dragged nodes.
        /// </summary>
        private void OnDragDrop(DragDropData args)
        {
            _draggedItems = null;
            AdornerManager.Instance.RemoveAdorner();
            Item[] draggedItems = args.Data.GetData(typeof(Item[]).ToString()) as Item[];
            if (draggedItems.IsNullOrEmpty())
                return;

            List<ISceneNode<Vector3>> draggedNodes = new List<ISceneNode<Vector3>>();
            foreach (Item item in draggedItems)
            {
                draggedNodes.AddNotNull((item as NodeItem)?.Tag);
            }
            NodeItem dropItem = args.Item as NodeItem;
            ISceneNode<Vector3> dropNode = dropItem?.Tag;
            draggedNodes.Remove(dropNode);
            draggedNodes.Remove(node => !CanDragNode(node));
            if (draggedNodes.Count == 0 || dropNode == null)
                return;

            DropType dropType = GetDropType(draggedItems, dropItem, out bool draggingUp);
            if (dropType == DropType.None)
                return;

            string draggedNames = draggedNodes.ToText(node => GetNodeName(node, Model), "\n");
            string dropName = GetNodeName(dropNode, Model);
            string actionName;
            if (dropType == DropType.Insert)
                actionName = $"{draggedNames} -> {dropName}";
            else //Move
                actionName = $"{draggedNames} || {dropName}";

            using (Model.ActionStack.BeginTransaction(actionName))
            {
                foreach (var draggedNode in draggedNodes)
                {
                    // Reorders among siblings by moving to the target's index. Example: dragging D
                    // in A, B, C, D onto B moves index 3 to index 1. A target missing from the
                    // list ends the whole drop, leaving the selection unchanged.
                    if (dropType == DropType.Move && draggedNode.Parent == dropNode.Parent)
                    {
                        int oldIndex = draggedNode.Parent.Children.IndexOf(draggedNode);
                        int newIndex = draggedNode.Parent.Children.IndexOf(dropNode);
                        if (newIndex < 0)
                            return;
                        if (oldIndex != newIndex)
                            draggedNode.Parent.Children.Move(oldIndex, newIndex);
                    }
                    else if (dropType == DropType.Move && draggedNode.Parent == dropNode)
                    {
                        int oldIndex = draggedNode.Parent.Children.IndexOf(draggedNode);
                        if (oldIndex > 0) //first item
                            draggedNode.Parent.Children.Move(oldIndex, 0);
                    }
                    else if (dropType == DropType.Insert)
                    {
                        // A node that is already a child of the target is left where it is.
                        if (dropNode != draggedNode.Parent)
                        {
                            // Reparenting across semantics keeps the node's world position. For a
                            // CSG target, the node's semantic is also set to AddedPart, with a
                            // ConvertToRoomObjectAction added to the transaction before and after
                            // that change.
                            if ((draggedNode.Parent == null ? null : Helper.Semantic(draggedNode.Parent)) != Helper.Semantic(dropNode))
                            {
                                if (dropNode is CSGNode)
                                {
                                    // prejacing item shouldn't be CSG, instead it should be another node under this node (that is why we do conversion to room object)
                                    Model.ActionStack.Add(new ProjectViewModel.ConvertToRoomObjectAction(_projectViewModel, draggedNode));
                                    Helper.SetSemantic(draggedNode, "AddedPart");
                                    Model.ActionStack.Add(new ProjectViewModel.ConvertToRoomObjectAction(_projectViewModel, draggedNode));
                                }

                                // Compares only the offset of the global transformation before and
                                // after reparenting. Example: a node at (5,0,0) that would land at
                                // (7,0,0) is translated by (-2,0,0). Differences with a squared
                                // length of 1e-6 or less are ignored.
                                Vector3 oldGlobalPosition = draggedNode.GlobalTransformation.ToMatrixD3().Offset;
                                dropNode.Children.Add(draggedNode);
                                Vector3 newGlobalPosition = draggedNode.GlobalTransformation.ToMatrixD3().Offset;
                                Vector3 localPartDistance = oldGlobalPosition - newGlobalPosition;
                                if (localPartDistance.NormSquared > 1e-6) //phisically not movable
                                    draggedNode.Transform(MatrixD3.Translation(localPartDistance));
                            }
                            else
                                dropNode.Children.Add(draggedNode);
                        }
                    }
                    else if (dropType == DropType.Move)
                    {
                        // A move onto an added or removed part gives the node that part's semantic
                        // and makes it a sibling of the part. Other Move cases that reach here
                        // change nothing.
                        string semantic = Helper.Semantic(dropNode);
                        if (semantic == "AddedPart" || semantic == "RemovedPart")
                        {
                            Model.ActionStack.Add(new ProjectViewModel.ConvertToRoomObjectAction(_projectViewModel, draggedNode));
                            Helper.SetSemantic(draggedNode, semantic);

                            Model.ActionStack.Add(new ProjectViewModel.ConvertToRoomObjectAction(_projectViewModel, draggedNode));
                            dropNode.Parent.Children.Add(draggedNode);
                        }
                    }
                }
            }
            // Selecting the dragged nodes afterwards also updates the tree through
            // OnSelectedItemsChanged.
            Model.SelectedItems.Clear();
            foreach (var node in draggedNodes)
            {
                Model.SelectedItems.Add(node);
            }
        }

        /// <summary>
        /// Sync TreeViewModel.SelectedItems with Model.SelectedItems
        /// </summary>
        private void OnSelectedItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Does nothing before the tree control is loaded, while no project is bound, or while
            // the other handler is copying.
            if (_skipSelectedItemsChanged || _treeView == null || SelectedItems == null)
                return;

            _skipSelectedItemsChanged = true;
            // Replace pairs OldItems and NewItems by index. A selected old node's item is swapped
            // in place, or removed when the new node has no tree item, and otherwise the new
            // node's item is appended.
            if (e.Action == NotifyCollectionChangedAction.Replace)
            {
                for (int i = 0; i < e.OldItems.Count; i++)
                {
                    object oldItem = e.OldItems[i];
                    int indexInTreeViewModel = _treeView.SelectedItems.IndexOf((item) => item is Item && (item as Item).Tag == oldItem);
                    if (indexInTreeViewModel >= 0)
                    {
                        var newTreeViewItem = FindTreeViewItem(e.NewItems[i]);
                        if (newTreeViewItem != null)
                        {
                            _treeView.SelectedItems[indexInTreeViewModel] = newTreeViewItem;
                        }
                        else
                        {
                            _treeView.SelectedItems.RemoveAt(indexInTreeViewModel);
                        }
                    }
                    else
                    {
                        var newTreeViewItem = FindTreeViewItem(e.NewItems[i]);
                        if (newTreeViewItem != null)
                        {
                            _treeView.SelectedItems.Add(newTreeViewItem);
                        }
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // Reset rebuilds the tree selection from the whole project selection, silently
                // skipping nodes that have no tree item.
                _treeView.SelectedItems.Clear();
                foreach (Item selectedItem in SelectedItems.Select(i => FindTreeViewItem(i)).NonNull())
                {
                    _treeView.SelectedItems.Add(selectedItem);
                }
            }
            else
            {
                // Add, Remove and Move remove the items tagged with the old nodes, then add the
                // items for the new ones.
                if (e.OldItems != null)
                {
                    foreach (var oldItem in e.OldItems)
                    {
                        _treeView.SelectedItems.Remove(item => item is Item && (item as Item).Tag == oldItem);
                    }
                }
                if (e.NewItems != null)
                {
                    foreach (var newItem in e.NewItems)
                    {
                        var newTreeViewItem = FindTreeViewItem(newItem);
                        if (newTreeViewItem != null)
                        {
                            _treeView.SelectedItems.Add(newTreeViewItem);
                        }
                    }
                }
            }

            _skipSelectedItemsChanged = false;
        }

        /// <summary>
        /// Sync Model.SelectedItems with TreeViewModel.SelectedItems
        /// </summary>
        private void OnTreeViewSelectedItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Ignores the echo of changes that OnSelectedItemsChanged is writing into the tree.
            if (_skipSelectedItemsChanged)
                return;

            if (SelectedItems == null)
                return;

            _skipSelectedItemsChanged = true;

            IList<object> list = sender as IList<object>;
            bool asReset = e.Action == NotifyCollectionChangedAction.Reset;
            // The project selection's count plus added items minus removed items must equal the
            // tree's count after the change. Example: 2 selected, 1 added, tree now holds 3, so
            // the change is applied incrementally; if the tree holds 4, everything is
            // resynchronised.
            if (!asReset)
            {
                //check if not out of sync
                int listCount = list.Count;
                int countBefore = SelectedItems.Count;
                if (e.NewItems != null)
                    countBefore += e.NewItems.Count;
                if (e.OldItems != null)
                    countBefore -= e.OldItems.Count;
                if (countBefore != listCount)
                    asReset = true; //tree view items are out of sync
            }

            if (asReset)
            {
                // Rebuilds silently, then raises one reset, so other listeners see a single change
                // instead of one per item.
                using (SelectedItems.SuppressChangeNotifications())
                {
                    SelectedItems.Clear();

                    foreach (Item treeViewItem in list.OfType<Item>())
                    {
                        SelectedItems.Add(treeViewItem.Tag);
                    }
                }
                SelectedItems.OnItemsReset();
            }
            else if (e.Action == NotifyCollectionChangedAction.Replace)
            {
                // Pairs old and new tags by index, assuming both lists hold the same number of
                // Items.
                var oldItems = e.OldItems.OfType<Item>().Select(i => i.Tag).ToArray();
                var newItems = e.NewItems.OfType<Item>().Select(i => i.Tag).ToArray();

                for (int i = 0; i < oldItems.Length; i++)
                {
                    object oldItem = oldItems[i];
                    object newItem = newItems[i];
                    int indexInModelSelection = SelectedItems.IndexOf(oldItems[i]);
                    if (indexInModelSelection >= 0)
                    {
                        SelectedItems[indexInModelSelection] = newItems[i];
                    }
                    else
                    {
                        SelectedItems.Add(newItems[i]);
                    }
                }
            }
            else //add and/or remove
            {
                if (e.OldItems != null)
                {
                    foreach (Item oldItem in e.OldItems.OfType<Item>())
                    {
                        SelectedItems.Remove(oldItem.Tag);
                    }
                }
                if (e.NewItems != null)
                {
                    foreach (Item newItem in e.NewItems.OfType<Item>())
                    {
                        // Skips tags already selected, so the project selection holds each node
                        // once.
                        SelectedItems.AddNotContained(newItem.Tag);
                    }
                }
            }
            _skipSelectedItemsChanged = false;
        }

        private bool OnCanStartDrag(object parameter)
        {
            // Accepts any Item; OnStartDrag then also requires a NodeItem whose node may be
            // dragged.
            return parameter is Item;
        }

        /// <summary>
        /// Starts a drag with the grabbed item first, then the tree items of the other selected
        /// nodes. Only the grabbed node is checked with CanDragNode here, and the others are
        /// filtered at drop. Selected nodes without a tree item are left out.
        /// </summary>
        private void OnStartDrag(object parameter)
        {
            ISceneNode<Vector3> dragNode = (parameter as NodeItem)?.Tag;
            if (dragNode == null || !CanDragNode(dragNode))
                return;

            //selection
            List<Item> draggedItems = new List<Item>();
            draggedItems.Add(parameter as Item);
            foreach (object selectedItem in SelectedItems)
            {
                if (selectedItem != dragNode)
                {
                    Item treeItem = FindTreeViewItem(selectedItem);
                    draggedItems.AddNotNull(treeItem);
                }
            }
            _draggedItems = draggedItems.ToArray();
            NavigationService.Current.DragStart(new DataContainer(typeof(Item[]), _draggedItems), DragDropOperation.Move);
        }

        private void OnDragEnter(DragDropEventArgs args)
        {
            // Each newly entered item clears the previous marker and draws its own; nothing
            // updates while the pointer stays over one item.
            AdornerManager.Instance.RemoveAdorner();
            if (!(args.OriginalSource is DependencyObject dep))
                return;

            TryStartDrag(args, dep);
        }

        private void OnDragLeave(DragDropEventArgs args)
        {
            AdornerManager.Instance.RemoveAdorner();
        }

        private void OnDragOver(DragDropEventArgs parameter)
        {

        }

        /// <summary>
        /// Returns the item's ancestors ordered from the root down, excluding the item itself. It
        /// returns null for a root or a non-Item, and the tree control receives it as FindParents.
        /// </summary>
        private List<object> FindItemParents(object item)
        {
            Item curItem = item as Item;
            if (curItem == null || curItem.Parent == null)
                return null;
            List<object> parents = new List<object>();
            while (curItem.Parent != null)
            {
                parents.Add(curItem.Parent);
                curItem = curItem.Parent;
            }
            parents.Reverse();
            return parents;
        }

        /// <summary>
        /// initializes the tree
        /// </summary>
        private void OnTreeViewLoaded(RoutedEventArgs e)
        {
            // Only the first load binds the control. It then listens to the tree's selection and
            // pushes the current project selection into it through a synthesized Reset.
            if (_treeView != null)
                return;
            _treeView = e.Source as LorsaRa.UI.WPF.TreeViewEx;
            CollectionChangedEventManager.AddListener(_treeView.SelectedItems, this);
            _treeView.FindParents = FindItemParents;

            OnSelectedItemsChanged(SelectedItems, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            //causes weird selections after using context menu
            e.Handled = true;
        }

        private void OnZoomSelectedNodes()
        {
            // Delegates to the project view model's command of the same name.
            _projectViewModel.ExecuteCommand("ZoomSelectedNodes");
        }

        private void OnSelectParentItem(object parameter)
        {
            // Needs the tree control loaded, as it writes the parent into the tree's selection.
            Item parent = (parameter as Item)?.Parent;
            if (parent == null)
                return;
            _treeView.SelectedItems.SetFrom(parent);
        }

        private void OnSearch()
        {
            // Moves keyboard focus to the child named _searchQueryTextBox in the view hosting this
            // view model.
            LorsaRa.UI.WPF.Helper.FocusChild((DependencyObject)LorsaRa.UI.WPF.Helper.FindViewHost(this, true), "_searchQueryTextBox");
        }

        private bool OnCanClearQuery()
        {
            return !string.IsNullOrEmpty(Query);
        }

        private void OnClearQuery()
        {
            // Clearing Query schedules a search run that rebuilds the tree unfiltered.
            Query = null;
        }

        /// <summary>
        /// Runs when the delay ends, through the timer's synchronizing object. An empty query
        /// rebuilds the unfiltered tree and restores the previous selection. Otherwise all search
        /// functions run, every ancestor of each match goes into ItemsFilter, the tree is rebuilt
        /// filtered, and the matches become the selection with their items shown normal.
        /// </summary>
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            ItemsFilter.Clear();
            QueryResult.Clear();
            if (string.IsNullOrEmpty(Query) || Model == null)
            {
                // The selection is copied before the model is reset and written back afterwards,
                // because the reset rebinds SelectedItems.
                object[] selected = SelectedItems?.ToArray();
                var model = Model; //causes refresh of items in tree view
                Model = null;
                Model = model;
                SelectedItems?.SetFrom(selected, 50);
            }
            else
            {
                foreach (var search in SearchFunctions)
                {
                    search(Query, Model, QueryResult);
                }

                foreach (var item in QueryResult)
                {
                    // Adds the match and all its ancestors, so Convert keeps the whole path to it.
                    foreach (var itemToPass in item.WithParents())
                    {
                        ItemsFilter.Add(itemToPass);
                    }
                }

                //causes refresh of items in tree view
                var mod = Model;
                Model = null;
                Model = mod;
                Model.SelectedItems.Clear();

                foreach (var item in QueryResult)
                {
                    Model.SelectedItems.Add(item);
                    Item treeItem = FindTreeViewItem(item);
                    // Matches are shown normal even when they were built as children of a gray
                    // parent.
                    if (treeItem != null)
                        treeItem.IsGray = false;
                }
            }
            // The timer is one-shot and is disposed here, so the next Query change creates a new
            // one.
            ClearTimer();
            WillSearch = false;
        }

        private void ClearTimer()
        {
            if (_timer != null)
            {
                // Unsubscribing before stopping and disposing keeps a late Elapsed from reaching
                // OnTimerElapsed.
                _timer.Elapsed -= OnTimerElapsed;
                _timer.Stop();
                _timer.SynchronizingObject = null;
                _timer.Dispose();
                _timer = null;
            }
        }

        #endregion

        #region Static - Methods

        /// <summary>
        /// Falls back from the node's name to the project's display name for its semantic, then to
        /// DefaultName. An empty name with no semantic stays empty, since only null falls through
        /// to DefaultName.
        /// </summary>
        private static string GetNodeName(ISceneNode<Vector3> draggedNode, Project project)
        {
            string name = draggedNode.Name;
            if (string.IsNullOrEmpty(name))
            {
                string semantic = Helper.Semantic(draggedNode);
                if (semantic != null)
                    name = project.GetSemanticName(semantic);
            }
            if (name == null)
                name = draggedNode.DefaultName;
            return name;
        }

        /// <summary>
        /// Gives the scene node under which a move would keep the dragged item. For siblings, or a
        /// drop on the item's own parent, this is the parent's node; for a semantic group, the
        /// group's parent node; for the project root, the scene. Otherwise the target, or its
        /// parent when the target's semantic differs, qualifies only if its semantic equals the
        /// dragged item's parent's. It returns null when none applies.
        /// </summary>
        static ISceneNode<Vector3> DropParentNode(Item draggedItem, Item dropItem)
        {
            Item draggedParent = draggedItem.Parent;
            if (dropItem.Parent == draggedParent || draggedParent == dropItem)
            {
                if (draggedParent is NodeItem)
                    return (draggedParent as NodeItem).Tag;
                if (draggedParent is SemanticNodeItem)
                    return (draggedParent as SemanticNodeItem).Parent.Tag;
                if (draggedParent is ProjectItem)
                    return Helper.Scene((draggedParent as ProjectItem).Tag);
                return null;
            }
            else
            {
                NodeItem dd = draggedItem as NodeItem;
                NodeItem dt = dropItem as NodeItem;
                if (dd != null && dt != null)
                {
                    var ddp = dd.Parent as NodeItem;
                    if (ddp != null)
                    {
                        if (dt.Semantic != ddp.Semantic)
                            dt = dt.Parent as NodeItem;
                        if (dt != null && dt.Semantic == ddp.Semantic)
                            return dt.Tag;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Checks in order. Differing semantics that Helper.CanInsert accepts give Insert, unless
        /// the node is already the target's child. Object or BuildingGeometry onto a CSG node of
        /// those semantics gives Insert. Such geometry onto an added or removed part gives Move.
        /// Otherwise it is Move only when DropParentNode returns the dragged node's parent.
        /// </summary>
        private static DropType GetDropType(Item draggedItem, Item targetItem, out bool draggingUp)
        {
            draggingUp = false;

            ISceneNode<Vector3> dropTarget = (targetItem as NodeItem)?.Tag;
            ISceneNode<Vector3> draggedNode = (draggedItem as NodeItem)?.Tag;
            if (draggedNode == null || dropTarget == null)
                return DropType.None;

            string semantics1 = Helper.Semantic(dropTarget);
            string semantics2 = Helper.Semantic(draggedNode);
            if (semantics1 != semantics2 && Helper.CanInsert(semantics1, semantics2))
            {
                if (draggedNode.Parent == dropTarget)
                    return DropType.None;
                return DropType.Insert;
            }

            //special undetermined csg
            if (dropTarget is CSGNode)
            {
                if (semantics1 == "Object" || semantics1 == "BuildingGeometry")
                {
                    if (semantics2 == "Object" || semantics2 == "BuildingGeometry")
                    {
                        return DropType.Insert;
                    }
                }
            }

            if (semantics1 == "RemovedPart" || semantics1 == "AddedPart")
            {
                if (semantics2 == "Object" || semantics2 == "BuildingGeometry")
                {
                    return DropType.Move;
                }
            }

            //can't be dropped, will move
            ISceneNode<Vector3> parent = DropParentNode(draggedItem, targetItem);

            if (draggedNode.Parent == null)
                return DropType.None;

            if (draggedNode.Parent == parent)
            {
                int draggedIndex = draggedNode.Parent.Children.IndexOf(draggedNode);
                int dropIndex = draggedNode.Parent.Children.IndexOf(dropTarget);
                // Example: in A, B, C, dragging C onto A compares 2 with 0, so it moves up.
                // Dropping on the parent itself gives a target index of -1, which also counts as
                // up.
                draggingUp = draggedIndex > dropIndex;
                return DropType.Move;
            }
            return DropType.None;
        }

        /// <summary>
        /// Search by query type: X.x_name where x_name = semantic_name.node_name
        /// </summary>
        private static void DoSearchByPosition(ref string query, HashSet<ISceneNode<Vector3>> result, ISceneNode<Vector3> node, bool searchAlsoDisabledItems)
        {
            if (string.IsNullOrEmpty(query))
                return;
            if (!searchAlsoDisabledItems && !node.IsEnabled)
                return;

            string semanticName = node.Value<string>(Helper.PositionProperty);
            if (string.IsNullOrEmpty(semanticName))
            {
                //recursion
                foreach (ISceneNode<Vector3> child in node.Children)
                {
                    DoSearchByPosition(ref query, result, child, searchAlsoDisabledItems);
                }
            }
            else
            {
                if (query == semanticName)
                {
                    result.Add(node);
                    query = null; //success don't search anymore
                    return;
                }
                // The position must be followed by the separator, so "10.05" does not start with
                // "1". The next line removes the position and the separator.
                if (query.StartsWith(semanticName + "."))
                {
                    if (query.Length >= semanticName.Length + 1)
                        query = query.Remove(0, semanticName.Length + 1);
                    // A query ending in a dot, such as "2.", selects the node whose position it
                    // names; the now-empty query stops further matching.
                    if (string.IsNullOrEmpty(query))
                    {
                        result.Add(node);
                        return;
                    }
                    //succeed, search children
                    foreach (ISceneNode<Vector3> child in node.Children)
                    {
                        DoSearchByPosition(ref query, result, child, searchAlsoDisabledItems);
                    }
                }
            }
        }

        private static bool CanDragNode(ISceneNode<Vector3> draggedNode)
        {
            // Generated nodes can be dragged only when their semantic is in
            // ProjectViewModel.DragableWhenGeneratedSemantics; other nodes always can.
            return !draggedNode.IsGenerated() || ProjectViewModel.DragableWhenGeneratedSemantics.Contains(Helper.Semantic(draggedNode));
        }

        private static Item RemovedOrAddedPartToItem(ISceneNode<Vector3> node, Item parent)
        {
            // Same flags as the Object converter except that the last is false.
            return new NodeItem(parent, node, GetIconName(node), false, true, false);
        }
        #endregion
    }
}
