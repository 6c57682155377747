/*
 * Builds the rows of the results overview for the scene node in Model, with one row for each
 * enabled evaluated points group found under it. Regenerate runs whenever Model or IsEnabled
 * changes, and whenever a computation for this view model's project completes or is cleared. Each
 * row is filled by its group's values provider, which also lists the property columns for that
 * row. Rows are then grouped by their node's text. IsEnabled persists through user settings: the
 * constructor loads it and Clear stores it, and Clear also drops the messenger registrations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.UserSettings;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Common.Collections;
using BuildingDesign.Project;
using CommunityToolkit.Mvvm.Messaging;
using BuildingDesign.Room;
using LorsaRa.Common.PropertyDefinitions;
using BuildingDesign.EvaluatedPointsGroups;
using ISceneNode = LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>;

namespace BuildingDesign.Computations.Summary.Results
{
    public class ResultsOverviewViewModel : SimpleViewModelBase<ISceneNode>, IHaveUserSettings
    {
        public ResultsOverviewViewModel(Project.Project project)
        {
            // The project is required because Regenerate and the header text both read node text
            // and computation modes from it.
            ValidationHelper.ValidateNonNullArgument(project, nameof(project));
                
            _project = project;
            _isEnabled = true;

            LorsaRa.Common.UserSettings.Helper.LoadUserSettings(this);

           // The messenger keeps only weak references to this object, and the handlers ignore
           // messages whose project differs from _project.
           WeakReferenceMessenger.Default.Register<ComputationCompletedMessage>(this, OnComputationCompleted);
           WeakReferenceMessenger.Default.Register<ComputationClearedMessage>(this, OnComputationCleared);            
        }

        private ISceneNode _selectedEvaluatedPointsGroup;
        private bool _isEnabled;
        private string _header;
        private Project.Project _project;
        private Item[] _items;

        public string Header
        {
            get => _header;
            set => SetValue(nameof(Header), _header != value, value, ref _header, true);
        }
        
        public Item[] Items
        {
            get => _items;
            // Regenerate replaces the whole array instead of changing rows in place, so bindings
            // see a single change per rebuild.
            private set => SetValue(nameof(Items), _items != value, value, ref _items, true);
        }
        public bool IsEnabled      
        {
            get => _isEnabled;
            // DoOnPropertyChanged regenerates on this name, so setting false empties Items, and
            // setting true rebuilds them.
            set => SetValue(nameof(IsEnabled), _isEnabled != value, value, ref _isEnabled, true);
        }
        public ISceneNode SelectedEvaluatedPointsGroup
        {
            get => _selectedEvaluatedPointsGroup;
            set => SetValue(nameof(SelectedEvaluatedPointsGroup), _selectedEvaluatedPointsGroup != value, value, ref _selectedEvaluatedPointsGroup, true);
        }

        public string Id => "ResultsOverviewViewModel";


        /// <summary>
        /// Unregistering first stops late computation messages from calling Regenerate while
        /// _project is being set to null, and settings are stored while IsEnabled still holds its
        /// value.
        /// </summary>
        public override void Clear()
        {
            WeakReferenceMessenger.Default.Unregister<ComputationCompletedMessage>(this);
            WeakReferenceMessenger.Default.Unregister<ComputationClearedMessage>(this);

            LorsaRa.Common.UserSettings.Helper.StoreSettings(this);

            base.Clear();

            _project = null;
            Items = null;
        }

        public void Regenerate()
        {
            // When the overview is disabled or nothing is selected, Items becomes null rather than
            // an empty array.
            if (IsEnabled && Model != null)
            {
                // A room node is searched for groups with the single-step path; any other node
                // uses the path that also includes "Room".
                var groups = BuildingDesign.Project.Helper.IsRoom(Model) ? Model.FindSemanticPath("EvaluatedPointsGroup") :
                   Model.FindSemanticPath("EvaluatedPointsGroup", "Room");
                NotifyChangeListWithCurrent<Mode> modes = Helper.ComputationModes(_project);
                List<Item> items = new List<Item>();
                List<IProperty> properties = new List<IProperty>();
                foreach (var group in groups)
                {
                    // One list is reused for every group; each row gets its own copy through
                    // ToArray, so clearing the list here does not change earlier rows.
                    properties.Clear();
                    // The context column is added only when there are two or more computation
                    // modes; with zero or one mode, every row would show the same context.
                    if (modes != null && modes.Count > 1)
                    {
                        properties.Add(Item.ContextProperty);
                    }

                    AddItemsFromEvaluatedPointsGroup(items, properties, group);
                }
                foreach (Item item in items)
                {
                    // Groups are assigned after all rows exist, and each takes its heading from
                    // the project's text for the row's SceneNode, which
                    // SummaryItemGroupDescription then turns into the shown name.
                    item.Group = new ItemGroup(item.SceneNode, _project.GetNodeText(item.SceneNode));
                }
                Items = items.ToArray();               
            }
            else
            {
                Items = null;
            }
        }

        public void GetUserSettings(List<IUserSettings> userSettings)
        {
            userSettings.Add(LorsaRa.Common.UserSettings.Helper.ToValueUserSettings(IsEnabled, nameof(IsEnabled)));
        }

        public void ProcessUserSettings(IEnumerable<IUserSettings> userSettings)
        {
            // When no stored value exists, the overview starts enabled.
            IsEnabled = LorsaRa.Common.UserSettings.Helper.GetSettingsValue(userSettings, nameof(IsEnabled), true);
        }

        /// <summary>
        /// Rows are rebuilt before the header, and a null Model clears both.
        /// </summary>
        protected override void OnModelChanged(ISceneNode newValue, ISceneNode oldValue)
        {
            base.OnModelChanged(newValue, oldValue);

            Regenerate();
            if (Model != null)
            {
                Header = _project.GetNodeText(Model);
            }
            else
            {
                Header = null;
            }
            
        }

        protected override void InitCommands()
        {
           // The close command only sets IsEnabled to false, and the property-change path then
           // empties Items.
           Commands.Add(OnDisableResultsOverview, name : "DisableResultsOverview", iconStr: LorsaRa.Common.Properties.Resources.Close);
        }
        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            if (propertyName == nameof(IsEnabled))
            {
                Regenerate();
            }
        }

        private void OnDisableResultsOverview()
        {
            IsEnabled = false;
        }
        private void OnComputationCompleted(object sender, ComputationCompletedMessage args)
        {
            // Only computations of this project matter, compared by reference.
            if (args.Value.Project == _project)
            {
                Regenerate();
            }
        }
        private void OnComputationCleared(object sender, ComputationClearedMessage args)
        {
            if (args.Value.Project == _project)
            {
                Regenerate();
            }
        }

        /// <summary>
        /// No row is added when the node is not an IEvaluatedPointsGroup, when it is disabled in
        /// the structure, or when it has no observed value or values provider.
        /// </summary>
        private static void AddItemsFromEvaluatedPointsGroup(IList<Item> items, List<IProperty> properties, ISceneNode node)
        {
            var group = node as IEvaluatedPointsGroup;
            if (group.IsNull() || !group.IsEnabledInStructure)
            {
                return;
            }
            
            var valuesProvider = group.ObservedValue?.ValuesProvider;           
            if (valuesProvider == null)
            {
                return;
            }
            
            // The row's context is the name of the group's computation mode, or null when the
            // group has none.
            Mode mode = Helper.ComputationMode(group);
            string context;
            context = mode == null ? null : mode.Name.CurrentOrDefault();
            ISceneNode roadOwner = null;           
           
            // A road owner stored as a dynamic property becomes the row's parent node; otherwise
            // the parent is null.
            if (group.DP.Contains("EvaluatedPointsGroupRoadOwner"))
            {               
                roadOwner = group.DP["EvaluatedPointsGroupRoadOwner"] as ISceneNode;
            }
            Item item = new Item(EvaluatedPointsGroups.Helper.GetFormatedName(group), context, roadOwner, group);
            // The provider writes the values into the row and appends its own columns to the
            // shared properties list after any context column.
            valuesProvider.AddValues(item, properties, group);

            // The snapshot fixes this row's columns before the caller clears the list for the next
            // group.
            item.ItemProperties = properties.ToArray();
            items.Add(item);
        }
        
        /// <summary>
        /// A summary item that also carries the property columns its own values provider declared.
        /// </summary>
        public class Item : Summary.Item
        {
            public Item(string name, string context, ISceneNode parentNode, ISceneNode node) : base(name, context, parentNode, node)
            { }

            public IProperty[] ItemProperties
            {
                get => _propertyName;
                set => SetValue(nameof(ItemProperties), _propertyName != value, value, ref _propertyName, true);
            }
            private IProperty[] _propertyName;
        }
    }
}
