/*
 * Groups the scene nodes selected in a project by semantic and exposes them as a list of (display
 * name, count, semantic) entries. It also exposes visible, enabled and can-disable flags for the
 * chosen entry. Changes to the project's selection collection arrive through a weak
 * collection-changed listener and restart a 125 ms timer, so a burst of changes leads to one
 * regeneration on the tick. Choosing an entry rewrites the project's selection from a cached
 * snapshot. Setting the enabled or visible flag writes to the selected nodes inside one undo
 * transaction. Two skip flags stop these paths from re-triggering each other.
 */
#nullable enable

using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Modelling.Scene.Nodes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using BuildingDesign.Properties;
using LorsaRa.Common.Actions;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using System.Collections.Specialized;

namespace BuildingDesign.Project
{
    /// <summary>
    /// The model holds one tuple per entry: Item1 is the display name, Item2 the number of nodes,
    /// and Item3 the semantic key, which is empty for the All entry.
    /// </summary>
    public class SelectedItemsViewModel : SimpleViewModelBase<IList<Tuple<string, int, string>>>, IWeakEventListener
    {
        private bool _itemsAreEnabled;
        private bool _itemsAreVisible;
        private bool _canDisableItems;
        /// <summary>
        /// Set while RegenerateItems assigns Model, SelectedItem and the flags, so
        /// DoOnPropertyChanged does not treat those assignments as user choices that rewrite the
        /// selection or change nodes.
        /// </summary>
        private bool _skipSelectedItemChange;
        /// <summary>
        /// Set while a SelectedItem change rewrites Project.SelectedItems, so the
        /// collection-changed events it raises do not restart the timer and regenerate from the
        /// narrowed selection.
        /// </summary>
        private bool _skipSelectedItemsChange;
        /// <summary>
        /// Snapshot of the selected scene nodes taken at the last regeneration; SelectedItem
        /// handling rebuilds the selection from it after clearing Project.SelectedItems.
        /// </summary>
        private readonly List<ISceneNode<Vector3>> _selectedItemsCache = [];

        private DispatcherTimer _timer;
        private Project? _project;
        private Tuple<string, int, string> _selectedItem;

        public SelectedItemsViewModel()
        {
            _timer = new DispatcherTimer();
            // Debounce window of 125 ms between the last selection change and regeneration.
            _timer.Interval = new TimeSpan(0, 0, 0, 0, 125);
            _timer.Tick += OnTimerTick;

            // Empty placeholder so SelectedItem is non-null before the first regeneration.
            _selectedItem = Tuple.Create(string.Empty, 0, string.Empty);
            _canDisableItems = true;
        }

        public Project? Project
        {
            get { return _project; }
            // Compared by reference, so only assigning a different instance reaches the listener
            // swap in DoOnPropertyChanged.
            set { SetValue(nameof(Project), !ReferenceEquals(_project, value), value, ref _project); }
        }

        public Tuple<string, int, string> SelectedItem
        {
            get { return _selectedItem; }
            set { SetValue(nameof(SelectedItem), !ReferenceEquals(_selectedItem, value), value, ref _selectedItem); }
        }

        public bool ItemsAreEnabled
        {
            get { return _itemsAreEnabled; }
            set { SetValue(nameof(ItemsAreEnabled), _itemsAreEnabled != value, value, ref _itemsAreEnabled); }
        }

        public bool ItemsAreVisible
        {
            get { return _itemsAreVisible; }
            set { SetValue(nameof(ItemsAreVisible), _itemsAreVisible != value, value, ref _itemsAreVisible); }
        }

        public bool CanDisableItems
        {
            get { return _canDisableItems; }
            set { SetValue(nameof(CanDisableItems), _canDisableItems != value, value, ref _canDisableItems); }
        }

        /// <summary>
        /// True while a regeneration is pending, when Model and the flags may not yet reflect the
        /// current selection.
        /// </summary>
        public bool WillRegenerate => _timer is not null && _timer.IsEnabled;

        public bool ReceiveWeakEvent(Type managerType, object? sender, EventArgs e)
        {
            if (_skipSelectedItemsChange)
            {
                return true;
            }
            // Stopping and starting restarts the interval, so each change pushes the regeneration
            // another 125 ms later.
            _timer.Stop();
            _timer.Start();
            return true;
        }

        public override void Clear()
        {
            base.Clear();
            // Cancels a pending regeneration so a later tick does not repopulate the cleared
            // model.
            _timer.Stop();
        }

        protected override void InitCommands()
        {
        }

        protected override void DoOnPropertyChanged(string propertyName, object? newValue = null, object? oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            if (propertyName == nameof(Project))
            {
                if (oldValue is Project oldProject)
                {
                    // Detaching from the old project keeps its selection changes from reaching
                    // this view model after the switch.
                    CollectionChangedEventManager.RemoveListener(oldProject.SelectedItems, this);
                }
                if (newValue is Project newProject)
                {
                    CollectionChangedEventManager.AddListener(newProject.SelectedItems, this);
                }

                // Schedules a regeneration for the new project; with no project the tick clears
                // the cache and Model.
                _timer.Stop();
                _timer.Start();
            }
            else if (propertyName == nameof(SelectedItem))
            {
                if (_skipSelectedItemChange || Project is null)
                    return;

                _skipSelectedItemsChange = true;
                var selectedItems = Project.SelectedItems;
                // Clearing and rebuilding from the cache lets a narrowed selection widen again:
                // with 3 walls and 2 doors cached, picking the door entry leaves 2 nodes selected
                // and picking All restores all 5.
                selectedItems.Clear();

                string? semantic = SelectedItem.Item3;
                // An empty semantic marks the All entry, which restores every cached node.
                if (string.IsNullOrEmpty(semantic))
                {
                    foreach (var item in _selectedItemsCache)
                    {
                        selectedItems.Add(item);
                    }
                    CanDisableItems = _selectedItemsCache.Any(n => n.CanBeDisabled());
                }
                else
                {
                    var addItems = _selectedItemsCache.Where(n => GetSemantic(n) == semantic);
                    foreach (var item in addItems)
                    {
                        selectedItems.Add(item);
                    }
                    CanDisableItems = addItems.Any(n => n.CanBeDisabled());
                }
                _skipSelectedItemsChange = false;
            }
            else if (propertyName == nameof(ItemsAreEnabled))
            {
                if (_skipSelectedItemChange || Project is null)
                    return;

                // All node changes go into one transaction named after the IsEnabled property,
                // closed when the using scope ends.
                string? propName = LorsaRa.Common.PropertyDefinitions.Helper.NameWithMetadata(SceneNode<Vector3>.IsEnabledProperty, null, null);
                using var transaction = Project.ActionStack.BeginTransaction(ActionStack.FormatPropertyChangedActionName(propName));
                foreach (var item in Project.SelectedItems.OfType<ISceneNode<Vector3>>())
                {
                    // Nodes that cannot be disabled are skipped and keep their current state.
                    if (item.CanBeDisabled())
                    {
                        item.IsEnabled = (bool)newValue!;
                    }
                }
            }
            else if (propertyName == nameof(ItemsAreVisible))
            {
                if (_skipSelectedItemChange || Project is null)
                    return;

                string? propName = LorsaRa.Common.PropertyDefinitions.Helper.NameWithMetadata(SceneNode<Vector3>.IsVisibleProperty, null, null);
                using var transaction = Project.ActionStack.BeginTransaction(ActionStack.FormatPropertyChangedActionName(propName));
                // As for IsEnabled, but filtered by CanBeHidden and recorded under the IsVisible
                // property name.
                foreach (var item in Project.SelectedItems.OfType<ISceneNode<Vector3>>())
                {
                    if (item.CanBeHidden())
                    {
                        item.IsVisible = (bool)newValue!;
                    }
                }
            }
        }

        private void OnTimerTick(object? sender, EventArgs e)
        {
            // Stopping first makes each tick run one regeneration only.
            _timer.Stop();
            RegenerateItems();
        }

        private void RegenerateItems()
        {
            var project = Project;

            if (TypeHelper.IsNull(project))
            {
                _selectedItemsCache.Clear();
                Model = null;
            }
            else
            {
                _selectedItemsCache.Clear();
                // Only scene nodes are kept; other selected objects appear in no entry.
                _selectedItemsCache.Add(project.SelectedItems.OfType<ISceneNode<Vector3>>());

                // With fewer than two nodes no grouping is shown; the skip flag keeps property
                // changes raised during the reset from touching the selection.
                if (_selectedItemsCache.Count < 2)
                {
                    _skipSelectedItemChange = true;
                    Model = null;
                    _skipSelectedItemChange = false;
                }
                else
                {
                    // Floor and Ceiling nodes group under Wall through GetSemantic.
                    var groupedByType = _selectedItemsCache.GroupBy(n => GetSemantic(n));
                    var allItems = new List<Tuple<string, int, string>>();
                    // Nodes with a null semantic get no entry of their own but still count toward
                    // the All total.
                    foreach (var group in groupedByType.Where(gn => gn.Key is not null))
                    {
                        allItems.Add(Tuple.Create(project.GetSemanticName(group.Key), group.Count(), group.Key));
                    }

                    if (allItems.Count > 0)
                    {
                        // The All entry is added only when there are two or more groups; e.g. 3
                        // walls and 2 doors give (All, 5, ""), (wall name, 3, "Wall"), (door name,
                        // 2, "Door"), while only walls give just the wall entry.
                        if (allItems.Count > 1)
                        {
                            allItems.Insert(0, Tuple.Create(Resources.All, _selectedItemsCache.Count, string.Empty));
                        }
                        _skipSelectedItemChange = true;
                        // The flags are computed for the first entry, which is also the entry
                        // selected below.
                        string? semantic = allItems[0].Item3;
                        var allSelectedNodes = string.IsNullOrEmpty(semantic)
                            ? _selectedItemsCache
                            : _selectedItemsCache.Where(n => GetSemantic(n) == semantic);
                        // Each flag is true when at least one node in the entry has it.
                        ItemsAreVisible = allSelectedNodes.Any(n => n.IsVisible);
                        ItemsAreEnabled = allSelectedNodes.Any(n => n.IsEnabled);
                        CanDisableItems = allSelectedNodes.Any(n => n.CanBeDisabled());
                        Model = allItems;
                        SelectedItem = allItems[0];
                        _skipSelectedItemChange = false;
                    }
                }
            }
        }

        private static string? GetSemantic(ISceneNode<Vector3> sceneNode)
        {
            string? semantic = sceneNode.Semantic();
            // Floor and Ceiling map to Wall so they share one entry.
            if (semantic == "Floor" || semantic == "Ceiling")
                semantic = "Wall";
            return semantic;
        }
    }
}
